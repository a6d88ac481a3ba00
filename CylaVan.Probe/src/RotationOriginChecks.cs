/*
 * Builds real P-256 keys, an expired self-signed parent and candidate certificate, a CSR, a signed
 * and verified identity roster and a rotation journal. It then runs
 * RotationOriginInventory.Inspect, RequireReplay and MatchKey through cases that must be accepted
 * and cases that must be rejected. Check records a case name when its condition holds and throws
 * otherwise. Deny records a name only when the action throws one of five listed exception types,
 * so a silent success or any other exception stops the run. The local helpers share the fixture
 * values, so each variant differs from the baseline journal only in the field it changes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;

internal static class RotationOriginChecks
{
    internal static object Run()
    {
        // Passing case names collect here. The first failing case throws an Exception carrying its
        // name, so the returned count only ever reflects a run in which every case passed.
        var checks = new List<string>();
        var fixture = Path.Combine(Path.GetTempPath(), "ralbevia-origin-fixture");
        var profilePath = Path.Combine(fixture, "profile.json");
        var policyPath = Path.Combine(fixture, "policy.json");
        // All four scope identifiers are fresh GUIDs on each run, so the key id, certificate
        // subject and receipts never repeat between runs.
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var parentKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The parent's validity ended four days ago. Its lowercase SHA-256 thumbprint becomes the
        // profile's client certificate hash, which is later paired in the roster with the parent
        // key's SPKI hash.
        using var parent = new CertificateRequest("CN=synthetic parent", parentKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-5), DateTimeOffset.UtcNow.AddDays(-4));
        var parentSha = parent.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        var profile = new CylaVan.Windows.CollectorProfile("ralbevia.synthetic-lab.v1", scope, policyPath, Path.Combine(fixture, "issuer.pem"), parentSha, "parent.key", "https://localhost/v1/ingest/batches");
        var op = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var deadline = now.AddMinutes(10);
        using var newKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csr = new CertificateRequest("CN=RALBEVIA key rotation", newKey, HashAlgorithmName.SHA256).CreateSigningRequestPem();
        var spki = Convert.ToHexStringLower(SHA256.HashData(newKey.ExportSubjectPublicKeyInfo()));
        var id = $"ralbevia.{scope.TenantId:N}.{scope.ProjectId:N}.{scope.CampaignId:N}.{scope.SourceId:N}";
        using var cert = new CertificateRequest("CN=" + id, newKey, HashAlgorithmName.SHA256).CreateSelfSigned(now.AddDays(-4), now.AddDays(-3));
        var certSha = cert.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        // The "N" format gives 32 hex digits without hyphens, so the key id is "device." plus the
        // source id, ".r." and the operation id.
        var keyId = "device." + scope.SourceId.ToString("N") + ".r." + op.ToString("N");
        var prepared = new DeviceRotationPrepared(scope, op, profile.SourceKeyId, keyId, cert.ExportCertificatePem(), cert.ExportCertificatePem(), deadline, true);
        const string rosterStatus = "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT";
        // Entries are ordered ordinally by certificate hash before the roster is signed.
        var entries = new[]
        {
            new SourceCertificateIdentity(profile.SourceKeyId, profile.ClientCertificateSha256, Convert.ToHexStringLower(SHA256.HashData(parentKey.ExportSubjectPublicKeyInfo()))),
            new SourceCertificateIdentity(keyId, certSha, spki)
        }.OrderBy(c => c.CertificateSha256, StringComparer.Ordinal).ToArray();
        var rotations = new[]
        {
            new SourceRotationIdentity(op, profile.SourceKeyId, keyId, spki, certSha, "activated")
        };
        var requestHash = new string('b', 64);
        var request = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", Guid.NewGuid(), Guid.NewGuid(), requestHash, scope, new string('c', 64), profile.SourceKeyId, profile.ClientCertificateSha256);
        var roster = new SourceIdentityRoster("cylavan.source-identity-roster.v1", request, false, profile.SourceKeyId, entries, rotations, now.AddMinutes(-1), now.AddMinutes(20), rosterStatus);
        var bytes = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster, signerKey));
        // The roster is rebuilt from its own signed encoding, checked against that encoding's
        // SHA-256, the signer key and the original request. Later cases use this verified value.
        roster = SourceIdentityRosterProof.Verify(bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)), signerKey, request, now);
        var journal = new CylaVan.Installer.RotationOriginJournal(profilePath, profile, op, deadline, csr, prepared, Receipt(false), false);
        var pending = policyPath + ".rotation-pending";
        // For example, this yields "policy.json.rotation-pending.<op in N form>.completed" next to
        // the policy file.
        string ArchivePath(string outcome) => pending + "." + op.ToString("N") + "." + outcome;
        // With no arguments this inspects the serialized baseline journal against the
        // per-operation completed archive path and the verified roster. Each optional argument
        // swaps out exactly one of those inputs.
        CylaVan.Installer.RotationOriginValue Inspect(CylaVan.Installer.RotationOriginJournal? j = null, SourceIdentityRoster? r = null, string? path = null) => CylaVan.Installer.RotationOriginInventory.Inspect(RotationOriginChecks.JournalBytes(j ?? journal), path ?? ArchivePath("completed"), profilePath, profile, r ?? roster);
        var origin = Inspect();
        Check(origin.OperationId == op && origin.SpkiSha256 == spki && origin.CertificateSha256 == certSha && origin.SourceKeyId == keyId, "real signed roster CSR expired certificate and completed receipt reconcile");
        Check(origin.KeyName == "RALBEVIA-rotation-" + op.ToString("N") && origin.Status.EndsWith("NO_REMOVAL_GRANT", StringComparison.Ordinal), "deterministic producer key name is context not removal permission");
        // This is the older path with no operation id. It must produce the same canonical
        // plaintext hash as the per-operation archive.
        Check(Inspect(null, null, policyPath + ".rotation-pending.completed").CanonicalPlaintextSha256 == origin.CanonicalPlaintextSha256, "legacy latest and per-operation archive have identical plaintext provenance");
        var reordered = new JsonObject();
        // Each value is DeepCloned because a JsonNode that already has a parent cannot be added to
        // a second object.
        foreach (var entry in journal.Receipt.Reverse()) reordered.Add(entry.Key, entry.Value?.DeepClone());
        var replayed = Inspect(journal with { Receipt = reordered });
        // RequireReplay accepts the reversed receipt. The hash comparison that follows shows that
        // canonicalisation ignores the order of receipt keys.
        CylaVan.Installer.RotationOriginInventory.RequireReplay(origin, replayed);
        Check(origin.CanonicalPlaintextSha256 == replayed.CanonicalPlaintextSha256, "semantically identical producer receipt order preserves rotation history replay");
        Deny(() => CylaVan.Installer.RotationOriginInventory.RequireReplay(origin, origin with { CanonicalPlaintextSha256 = new string('e', 64) }), "conflicting same-operation plaintext history denied");
        Deny(() => CylaVan.Installer.RotationOriginInventory.RequireReplay(origin, origin with { OperationId = Guid.NewGuid() }), "different operation cannot replay same origin");
        var cancelled = journal with { CancellationRequested = true, Receipt = Receipt(true) };
        var cancelledRoster = roster with
        {
            Rotations = new[] { roster.Rotations[0] with { State = "cancelled_with_certificate" } }
        };
        Check(Inspect(cancelled, cancelledRoster, ArchivePath("cancelled")).CertificateSha256 == certSha, "cancelled issued candidate retains recorded certificate identity");
        // The candidate certificate is dropped from the roster, and the rotation records neither a
        // new key id nor a certificate hash.
        var unissuedRoster = roster with
        {
            Certificates = [roster.Certificates.Single(c => c.SourceKeyId == profile.SourceKeyId)],
            Rotations = new[] { new SourceRotationIdentity(op, profile.SourceKeyId, null, spki, null, "cancelled_without_certificate") }
        };
        Check(Inspect(cancelled with { Prepared = null }, unissuedRoster, ArchivePath("cancelled")).SourceKeyId is null, "unissued cancellation does not invent candidate server key id");
        // This models a journal saved before any CSR existed, so the SPKI binding cannot be
        // established.
        var noCsrCancelled = cancelled with { CsrPem = null, Prepared = null, Receipt = null };
        var noCsrOrigin = Inspect(noCsrCancelled, roster with { Rotations = [] }, ArchivePath("cancelled"));
        Check(noCsrOrigin.SpkiSha256 is null && noCsrOrigin.Status == "NO_CSR_BINDING_KEY_PRESENCE_OR_REMOTE_RECORD_UNPROVEN", "null CSR does not assert key absence after crash before CSR save");
        // The native key carries the derived key name and the real SPKI hash, so only the name or
        // only the key can be varied in the cases that follow.
        var native = new CylaVan.Installer.NativeKeyIdentity(new CylaVan.Installer.NativeKeyDescriptor(origin.KeyName, "ECDSA_P256", 0, 0), "unique", spki, 2, 0, "synthetic native key", null);
        Check(CylaVan.Installer.RotationOriginInventory.MatchKey(origin, [native]) == "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT", "actual CSR public identity matched to synthetic native name and SPKI");
        Check(CylaVan.Installer.RotationOriginInventory.MatchKey(origin, []) == "KEY_NOT_OBSERVED_NO_REMOVAL_ASSERTION", "missing retired key remains observation not deletion assertion");
        Check(CylaVan.Installer.RotationOriginInventory.MatchKey(noCsrOrigin, [native]) == "NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN", "intent name without CSR never proves live key ownership");
        Deny(() => CylaVan.Installer.RotationOriginInventory.MatchKey(origin, [native with { SpkiSha256 = new string('e', 64) }]), "same name with different actual public key denied");
        // The bare pending path, a ".tmp" suffix, a different operation id and an unknown outcome
        // must all be refused.
        Deny(() => Inspect(path: pending), "pending unknown temporary or different operation archive denied");
        Deny(() => Inspect(path: ArchivePath("completed") + ".tmp"), "pending unknown temporary or different operation archive denied");
        Deny(() => Inspect(path: pending + "." + Guid.NewGuid().ToString("N") + ".completed"), "pending unknown temporary or different operation archive denied");
        Deny(() => Inspect(path: pending + "." + op.ToString("N") + ".unknown"), "pending unknown temporary or different operation archive denied");
        // Each entry changes one field of the baseline. The ExecuteBefore case keeps the same
        // instant but changes the offset to +01:00, so that representation alone must cause
        // rejection.
        foreach (var wrong in new[]
        {
            journal with { ProfilePath = Path.Combine(fixture, "foreign.json") },
            journal with { OperationId = Guid.NewGuid() },
            journal with { ExecuteBefore = deadline.ToOffset(TimeSpan.FromHours(1)) },
            journal with { Original = profile with { Scope = scope with { SourceId = Guid.NewGuid() } } },
            journal with { Original = profile with { PolicyPath = Path.Combine(fixture, "other.json") } },
            journal with { Original = profile with { IssuerPublicKeyPath = Path.Combine(fixture, "other.pem") } },
            journal with { Original = profile with { SourceKeyId = "foreign.key" } },
            journal with { Original = profile with { ClientCertificateSha256 = new string('f', 64) } },
            journal with { CancellationRequested = true },
            journal with { Prepared = null },
            journal with { Receipt = null },
            journal with { CsrPem = null }
        })
            Deny(() => Inspect(wrong), "profile op UTC scope issuer parent or completed outcome mismatch denied");
        // Both cases keep the local journal unchanged and only weaken the remote rotation record.
        Deny(() => Inspect(null, roster with { Rotations = [] }), "local CSR without signed remote operation cannot prove origin association");
        Deny(() => Inspect(null, roster with { Rotations = [roster.Rotations[0] with { State = "expired" }] }), "completed local record requires activated remote state");
        Deny(() => Inspect(journal with { Prepared = prepared with { ClientQueueDrained = false } }), "undrained prepared record denied");
        Deny(() => Inspect(journal with { Prepared = prepared with { ExecuteBefore = deadline.AddSeconds(1) } }), "prepared deadline differs from durable intent denied");
        var badReceipt = Receipt(false);
        // The hash is overwritten after Receipt computed it, so the receipt no longer matches its
        // own commitment.
        badReceipt["receipt_hash"] = new string('e', 64);
        Deny(() => Inspect(journal with { Receipt = badReceipt }), "bad receipt commitment denied despite valid remote identity");
        var canonical = JournalBytes(journal);
        // One trailing newline is enough to make the plaintext differ from the canonical
        // serialization.
        var whitespace = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(canonical) + "\n");
        Deny(() => CylaVan.Installer.RotationOriginInventory.Inspect(whitespace, ArchivePath("completed"), profilePath, profile, roster), "noncanonical producer plaintext denied");
        var extra = JsonNode.Parse(canonical)!.AsObject();
        extra["verified"] = true;
        Deny(() => CylaVan.Installer.RotationOriginInventory.Inspect(JsonSerializer.SerializeToUtf8Bytes(extra), ArchivePath("completed"), profilePath, profile, roster), "caller verified flag cannot replace native origin proof");
        // An all-zero buffer one byte longer than Maximum must be rejected before any decoding is
        // attempted.
        Deny(() => CylaVan.Installer.RotationOriginInventory.Inspect(new byte[CylaVan.Installer.RotationOriginInventory.Maximum + 1], ArchivePath("completed"), profilePath, profile, roster), "plaintext bound enforced before decoding");
        // The try runs only on non-Windows hosts. On Windows this case is skipped and does not add
        // to the count.
        if (!OperatingSystem.IsWindows())
        try
        {
            // If OpenWindows returns instead of throwing PlatformNotSupportedException, the
            // explicit throw fails the run. Any other exception type also propagates.
            using var ignored = CylaVan.Installer.NativeRotationOriginInventory.OpenWindows(null, [], []);
            throw new Exception("native guard missing");
        }
        catch (PlatformNotSupportedException)
        {
            checks.Add("private native origin holder refuses Linux before draft dereference or I/O");
        }
        // Only the checks field is computed. The remaining fields are fixed strings returned once
        // every case has passed.
        return new { status = "ROTATION_ORIGIN_INVENTORY_COMPONENT_PASS", checks = checks.Count, cryptographic_boundary = "ACTUAL_P256_CSR_X509_SIGNED_ROSTER", target_read = "NOT_RUN", update_and_lab_change = "NOT_RUN", userspace_removal = "NOT_IMPLEMENTED", azure_or_domain = "NOT_GRANTED" };

        // Records the case name after the condition has been evaluated. A false condition throws
        // with the case name as the message.
        void Check(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            checks.Add(name);
        }

        // Accepts only InvalidDataException, ContractException, JsonException,
        // CryptographicException or ArgumentException as a valid rejection. If the action returns
        // normally, the method throws with the case name.
        void Deny(Action action, string name)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (ex is InvalidDataException or ContractException or JsonException or CryptographicException or ArgumentException)
            {
                checks.Add(name);
                return;
            }
            throw new Exception(name);
        }

        // Builds an activated receipt when cancel is false, or a cancellation receipt when true.
        // The two carry different field sets but share protocol, operation_id, scope, status and a
        // timestamp.
        JsonObject Receipt(bool cancel)
        {
            var receipt = new JsonObject();
            if (!cancel)
            {
                receipt["protocol"] = "ralbevia.device-key-rotation.v1";
                receipt["operation_id"] = op.ToString();
                receipt["scope"] = JsonSerializer.SerializeToNode(scope, PolicyVerifier.JsonOptions);
                receipt["key_id"] = keyId;
                receipt["fingerprint"] = cert.GetCertHashString(HashAlgorithmName.SHA256);
                receipt["status"] = "activated";
                receipt["activated_at"] = now.ToString("O");
            }
            else
            {
                receipt["protocol"] = "ralbevia.device-key-rotation-cancellation.v1";
                receipt["operation_id"] = op.ToString();
                receipt["scope"] = JsonSerializer.SerializeToNode(scope, PolicyVerifier.JsonOptions);
                receipt["parent_key_id"] = profile.SourceKeyId;
                receipt["spki_hash"] = spki;
                receipt["execute_before"] = deadline.ToString("O");
                receipt["status"] = "cancelled";
                receipt["cancelled_at"] = now.ToString("O");
            }
            receipt["receipt_hash"] = CanonicalJson.Hash(receipt);
            return receipt;
        }
    }
    /// <summary>
    /// Uses the same PolicyVerifier.JsonOptions as the receipt scope serialization, and its output
    /// is the plaintext that Inspect hashes and compares.
    /// </summary>
    internal static byte[] JournalBytes(CylaVan.Installer.RotationOriginJournal j) => JsonSerializer.SerializeToUtf8Bytes(j, PolicyVerifier.JsonOptions);
}
