/*
 * Runs an end-to-end probe of signed profile history in a throwaway temp folder, using a fresh
 * P-256 release key and a second, foreign key. It seeds a version store, a configuration store and
 * an acceptance journal from one starting profile. It then drives three signed transitions: two
 * updates, then a rollback to the starting package backed by a signed rollback approval. Each turn
 * accepts a manifest into the current journal, commits both stores under one binding pin, and
 * reads the old journal back as history that must grant no fresh authority. A negative corpus
 * follows, and every passed check appends its label while any failure throws.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static partial class SignedProfileHistoryChecks
{
    /// <summary>
    /// The optional consume callback is invoked once, after all three transitions and before the
    /// negative corpus, with the final configuration, the handoff receipts in turn order and the
    /// release key.
    /// </summary>
    internal static object Run(Action<ProfileUpdateConfiguration, ConfigurationHandoffReceipt[], ECDsa>? consume = null)
    {
        var checks = new System.Collections.Generic.List<string>();
        // The "N" GUID format gives 32 hex digits with no dashes, so each run gets its own folder,
        // which the finally block deletes recursively.
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-signed-history-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // The release key signs every manifest and the approval; the foreign key is only used
            // to show that readback under a different key is refused.
            using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var source = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // The base time is two days in the past and every signed window spans one minute
            // before it to five minutes after, so all journals are already expired by wall-clock
            // time when read back.
            DateTimeOffset at = DateTimeOffset.UtcNow.AddDays(-2);
            // These bytes are reused as the rollback package, so the rollback's target hash equals
            // the starting package hash.
            byte[] initial = Encoding.UTF8.GetBytes("initial");
            // Sequence 10 is the baseline; the three turns use 11, 12 and 13.
            var current = new ProfileVersion("cylavan.profile-version.v1", source,
                Path.Combine(root, "policy.json"), Sha(initial), "1.0.0", 10, Path.Combine(root, "initial"));
            UpdateContext context = new UpdateContext(source.TenantId, source.ProjectId, source.CampaignId,
                source.SourceId, new string('b', 64), current.PackageSha256, new Version(1, 0, 0), 10, "lab",
                "synthetic-release");
            var config = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", current,
                Path.Combine(root, "journal-initial.sqlite"), ProfileConfigurationStore.PublicKeyPin(release), context,
                "CONFIGURED_CAPTURE_PAUSED");
            string statePath = Path.Combine(root, "state.sqlite");
            string configPath = Path.Combine(root, "config.sqlite");
            // Both stores start from the same current version, which the commits below take as
            // their from-state.
            ProfileVersionStore.InitializeNew(statePath, config.Current); ProfileConfigurationStore.InitializeNew(configPath, config, () => { });
            UpdateAcceptanceJournal.Initialize(config.JournalPath, config.Context, release);
            var pairs = new System.Collections.Generic.List<ConfigurationHandoffReceipt>();
            var original = new System.Collections.Generic.List<HistoricalSignedUpdateAcceptance>();
            // Turn 0 yields version 1.1.0 at sequence 11, turn 1 yields 1.2.0 at 12, and turn 2
            // rolls back to 1.0.0 at 13 with the initial bytes.
            for (int turn = 0; turn < 3; turn++)
            {
                Guid id = Guid.NewGuid();
                bool rollback = turn == 2;
                byte[] package = rollback ? initial : Encoding.UTF8.GetBytes("update-" + turn);
                string version = rollback ? "1.0.0" : "1." + (turn + 1) + ".0";
                // Plain updates accept under the configuration's context; a rollback replaces it
                // with the context returned by verifying the signed approval.
                UpdateContext activeContext = config.Context;
                if (rollback)
                {
                    // The approval pins both the from-state (current hash, version, sequence) and
                    // the to-state (rollback hash, 1.0.0, 13), and 13 equals 11 + 2, the sequence
                    // the manifest carries on this turn.
                    byte[] approval = SignedRollbackApproval.Encode(new RollbackApprovalDocument(
                        "cylavan.rollback-approval.v1", Guid.NewGuid(), Guid.NewGuid(), new string('c', 64), Guid.NewGuid(), id,
                        source, config.Context.PolicySha256, config.Current.PackageSha256,
                        config.Current.Version, config.Current.Sequence, Sha(package), version, 13, "lab",
                        config.Context.TrustedKeyId, at.AddMinutes(-1), at.AddMinutes(5)));
                    // IEEE P1363 output for P-256 is the fixed 64-byte r||s concatenation, the
                    // same format used for manifest signatures.
                    var approvalSignature = release.SignData(approval, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                    activeContext = SignedRollbackApproval.Verify(approval, approvalSignature, release, config.Context, at)
                        .AuthorizedContext;
                }
                // from_package_sha256 is the state before this turn. policy_sha256 and key_id come
                // from the initial context, but they still match config.Context because each
                // advance changes only package, version and sequence.
                var manifest = new Dictionary<string, object?>
                {
                    ["protocol"] = "cylavan.update.v1", ["update_id"] = id.ToString("D"),
                    ["action"] = rollback ? "rollback" : "update", ["tenant_id"] = source.TenantId.ToString("D"), ["project_id"] = source.ProjectId.ToString("D"),
                    ["campaign_id"] = source.CampaignId.ToString("D"), ["source_id"] = source.SourceId.ToString("D"), ["policy_sha256"] = context.PolicySha256,
                    ["from_package_sha256"] = config.Current.PackageSha256, ["package_sha256"] = Sha(package), ["package_bytes"] = package.Length,
                    ["target_version"] = version, ["sequence"] = 11 + turn, ["ring"] = "lab", ["key_id"] = context.TrustedKeyId,
                    ["issued_at"] = Stamp(at.AddMinutes(-1)), ["expires_at"] = Stamp(at.AddMinutes(5))
                };
                // Only the rollback manifest carries the approval hash, which links it to the
                // verified approval.
                if (rollback) manifest["rollback_approval_sha256"] = activeContext.RollbackApprovalSha256;
                byte[] m = JsonSerializer.SerializeToUtf8Bytes(manifest);
                // The signature covers these exact serialized bytes, so the manifest hash in the
                // binding must be taken from the same array.
                byte[] s = release.SignData(m, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                // receiptPin is the SHA-256 of the serialized acceptance result. The binding and
                // the full readback both compare against it.
                string receiptPin = Sha(JsonSerializer.SerializeToUtf8Bytes(UpdateAcceptanceJournal.Accept(config.JournalPath, m, s, package, release, activeContext, at)));
                // The record copy keeps the source and protocol fields and swaps in the new
                // package hash, version, sequence and a per-turn directory.
                var next = config.Current with { PackageSha256 = Sha(package), Version = version, Sequence = 11 + turn,
                    Directory = Path.Combine(root, "package-" + turn) };
                // The binding ties the update id, manifest hash and receipt pin to both the
                // from-state and the to-state and to the release key hash. Its pin is the value
                // both stores record.
                var binding = new InstallationAttemptBinding("cylavan.installation-attempt-binding.v1", id, Sha(m), receiptPin,
                    source, context.PolicySha256, config.Current.PackageSha256, config.Current.Version,
                    next.PackageSha256, next.Version, next.Sequence, rollback ? "rollback" : "update", "lab",
                    context.TrustedKeyId, config.ReleaseKeySha256);
                // The next configuration gets a new journal file, so the journal that accepted
                // this turn remains as history of the previous configuration. Its context is
                // advanced so the next manifest's from-fields match.
                var nextConfig = config with { Current = next, JournalPath = Path.Combine(root, "journal-" + turn + ".sqlite"),
                    Context = config.Context with { CurrentPackageSha256 = next.PackageSha256, CurrentVersion = Version.Parse(next.Version), LastSequence = next.Sequence } };
                // A fresh journal is opened for the configuration that the next turn will read as
                // current.
                UpdateAcceptanceJournal.Initialize(nextConfig.JournalPath, nextConfig.Context, release);
                string pin = InstallationAttemptJournal.BindingPin(binding);
                // The version store and the configuration store are committed with the same update
                // id and binding pin, and that shared pin is what later correlates the two stores.
                ProfileVersionStore.Commit(statePath, config.Current, next, id, pin, () => {});
                var pair = ProfileConfigurationStore.Commit(configPath, config, nextConfig, id, pin, release, () => {});
                ProfileVersionStore.VerifyCompletion(statePath, config.Current, next, id, pin, () => {});
                // Hashing the journal before and after readback shows the signature-only readback
                // leaves the file byte-for-byte unchanged.
                string beforeReadback = Sha(File.ReadAllBytes(config.JournalPath));
                // config has not advanced yet, so the history is read with the context that was
                // active when this turn was accepted.
                var historical = UpdateAcceptanceReadback.ReadSignedOperation(config.JournalPath, id, release, config.Context);
                UninstallProfileHistory.RequireSignedAcceptance(pair, historical, release);
                Expect(beforeReadback == Sha(File.ReadAllBytes(config.JournalPath)) && historical.InstallAuthorization == "NOT_GRANTED" && historical.PackageVerification == "NOT_OBSERVED" && historical.RollbackAuthority == "NOT_GRANTED", "expired historical signed journal remains readonly without fresh package/rollback/install authority " + turn, ref checks);
                if (!rollback)
                {
                    // Full readback needs the package bytes, so it runs only for the two updates.
                    // It must reproduce the same receipt and receipt hash as the signature-only
                    // path.
                    var full = UpdateAcceptanceReadback.ReadExisting(config.JournalPath, id, Sha(m), receiptPin, package, release, config.Context);
                    Expect(full.Receipt == historical.Receipt && full.ReceiptSha256 == historical.ReceiptSha256, "existing full-package readback remains identical " + turn, ref checks);
                }
                // Advancing config last means every step above saw the pre-transition state.
                pairs.Add(pair); original.Add(historical); config = nextConfig;
            }
            // The final configuration is checked against the cleanup histories of both stores,
            // which by now hold all three transitions.
            UninstallProfileHistory.RequireComplete(config, ProfileVersionStore.ReadCleanupHistory(statePath, config.Current),
                ProfileConfigurationStore.ReadCleanupHistory(configPath, config));
            // Expect(true) only records the label; reaching this line means no earlier step threw.
            Expect(true, "three actual cross-store transitions correlate with real P256 signed journals including rollback", ref checks);
            consume?.Invoke(config, pairs.ToArray(), release);
            // The negative cases all use the first turn's handoff pair and its historical
            // readback.
            var p = pairs[0]; var h = original[0];
            void rejects(Action body, string label, string? expectedCode = null) => Rejects(body, label, expectedCode, ref checks);
            rejects(() => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, foreign, p.Previous.Context), "foreign release key refused");
            rejects(() => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context with { SourceId = Guid.NewGuid() }), "foreign source epoch refused");
            rejects(() => UpdateAcceptanceReadback.ReadSignedOperation(
                p.Previous.JournalPath, Guid.NewGuid(), release, p.Previous.Context), "missing operation refused");
            // Each of the six altered copies changes one pinned field, such as the receipt hash,
            // an authority flag, the original context sequence or the receipt's update sequence,
            // and each must be refused.
            foreach (var changed in new[] { h with { ReceiptSha256 = new string('9', 64) }, h with { InstallAuthorization = "GRANTED" }, h with { RollbackAuthority = "GRANTED" }, h with { PackageVerification = "VERIFIED" }, h with { OriginalContext = h.OriginalContext with { LastSequence = 999 } }, h with { Receipt = h.Receipt with { Update = h.Receipt.Update with { Sequence = 999 } } } })
                rejects(() => UninstallProfileHistory.RequireSignedAcceptance(p, changed, release), "altered pin context target or authority cannot replace historical binding");
            rejects(() => UninstallProfileHistory.RequireSignedAcceptance(p with { BindingSha256 = new string('9', 64) }, h, release), "actual attempt binding pin must be recomputed from signed receipt");
            // The original journal bytes are kept so every mutation below can be undone exactly.
            byte[] saved = File.ReadAllBytes(p.Previous.JournalPath);
            void mutateDb(string statement, byte[]? bytes = null, string? json = null)
            {
                // Disabling pooling lets the connection close fully on dispose, so the file is
                // released before its bytes are rewritten.
                var b = new SqliteConnectionStringBuilder { DataSource = p.Previous.JournalPath, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
                using var c = new SqliteConnection(b.ToString()); c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = statement;
                if (bytes is not null) cmd.Parameters.AddWithValue("$bytes", bytes);
                if (json is not null) cmd.Parameters.AddWithValue("$json", json); cmd.ExecuteNonQuery();
            }
            // The restore runs in finally, so a failed refusal check still leaves the journal
            // intact for the next case.
            void expect(Action mutate, Action inspect, string label, string? expectedCode = null)
            {
                try { mutate(); Rejects(inspect, label, expectedCode, ref checks); } finally { File.WriteAllBytes(p.Previous.JournalPath, saved); }
            }
            // The replacement signature has the correct 64-byte length, so it must be refused by
            // the signature check rather than a length check.
            expect(() => mutateDb("UPDATE accepted SET signature=$bytes;", bytes: new byte[64]), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "corrupt actual P256 signature denied");
            expect(() => mutateDb("UPDATE accepted SET receipt=$json;", json: JsonSerializer.Serialize(h.Receipt with { Update = h.Receipt.Update with { PackageSha256 = new string('9', 64) } })), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "receipt target cannot diverge from signed manifest");
            // Accepting one day after the base time falls outside the signed window, which ends
            // five minutes after it.
            expect(() => mutateDb("UPDATE accepted SET receipt=$json;", json: JsonSerializer.Serialize(h.Receipt with { AcceptedAt = at.AddDays(1) })), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "historical accepted time outside signed validity denied");
            expect(() => mutateDb($"UPDATE state SET active_update_id='{Guid.NewGuid():D}';"), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "different active operation cannot supply historical proof");
            // One second after the base time is inside the window, but re-serializing the receipt
            // changes its hash. It then no longer matches the receipt pin inside the first turn's
            // binding.
            expect(() => mutateDb("UPDATE accepted SET receipt=$json;", json: JsonSerializer.Serialize(h.Receipt with { AcceptedAt = at.AddSeconds(1) })), () => UninstallProfileHistory.RequireSignedAcceptance(p, UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), release), "changed valid-time receipt repins attempt and is denied");
            // 65537 characters is one more than 65536, and the refusal must carry the stored-bound
            // code rather than merely some parse error.
            expect(() => mutateDb("UPDATE accepted SET manifest_sha256=$json;", json: new string('a', 65537)), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "oversized manifest pin refused before text materialization", "update_readback_stored_bound");
            // The view calls an undefined SQL function, so the schema-bound code shows the
            // readback refused the schema without selecting from the view.
            expect(() => mutateDb("DROP TABLE accepted; CREATE VIEW accepted AS SELECT undefined_function() AS manifest_sha256, undefined_function() AS receipt, '" + p.UpdateId.ToString("D") + "' AS update_id;"), () => UpdateAcceptanceReadback.ReadSignedOperation(p.Previous.JournalPath, p.UpdateId, release, p.Previous.Context), "malformed schema refused before executing accepted view", "update_readback_schema_bound");
            // Every mutation above must have been reverted to the exact saved bytes.
            Expect(Sha(saved) == Sha(File.ReadAllBytes(p.Previous.JournalPath)), "negative corpus restores exact journal bytes", ref checks);
            // On non-Windows the call must throw PlatformNotSupportedException before touching its
            // null argument; returning normally throws "guard missing", and any other exception
            // propagates.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    NativeUninstallInventoryContext.FromEvidenceWindows(null!);
                    throw new Exception("guard missing");
                }
                catch (PlatformNotSupportedException)
                {
                    Expect(true, "actual private evidence context refuses Linux before input access", ref checks);
                }
            }
            // The summary lists every passed label and reports that no update, capture update or
            // rollback was executed.
            return new
            {
                result = "SIGNED_PROFILE_HISTORY_COMPONENT_PASS",
                validated_sources = checks,
                updates_and_rollback = "ACTUAL_P256_UPDATE_AND_ROLLBACK",
                binding = "ACTUAL_ACCEPTANCE_STATE_CONFIGURATION_JOURNALS",
                signed_journal = "NOT_OBSERVED_BY_SIGNATURE_ONLY_READBACK",
                update_execution = "NOT_RUN",
                capture_update = "NOT_GRANTED",
                rollback_execution = "NOT_RUN"
            };
        }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// A false condition throws with the label as message; otherwise the label is appended to the
    /// passed list.
    /// </summary>
    private static void Expect(bool ok, string label, ref System.Collections.Generic.List<string> c) { if (!ok) throw new Exception(label); c.Add(label); }
    /// <summary>
    /// Only InvalidDataException, JsonException or ContractException count as a refusal, with the
    /// exact code when one is given; returning normally throws with the label.
    /// </summary>
    private static void Rejects(Action body, string label, string? expectedCode, ref System.Collections.Generic.List<string> c)
    {
        // The when-filter lets any other exception, or one whose message differs from the expected
        // code, propagate unchanged.
        try { body(); }
        catch (Exception ex) when ((ex is InvalidDataException or JsonException or ContractException) && (expectedCode is null || ex.Message == expectedCode)) { c.Add(label); return; }
        throw new Exception(label);
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form as the hash strings compared throughout.
    /// </summary>
    internal static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Writes seven fractional digits and a literal Z without converting the offset, so the stamp
    /// is only accurate for values already in UTC, as those derived from UtcNow are.
    /// </summary>
    internal static string Stamp(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
}
