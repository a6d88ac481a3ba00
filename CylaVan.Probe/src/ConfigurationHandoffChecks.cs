/*
 * Drives ProfileConfigurationStore.Commit through a real promotion from an old profile version to
 * a successor, inside a fresh temp directory. An ECDsa P-256 key made for this run signs both
 * configurations and supplies their release key pin. After seeding acceptance journals and a store
 * that holds the old configuration, the run checks the commit, an exact retry, refused replays,
 * and a pre-commit refusal on a second store. Req adds a label only after its condition holds.
 * Throws requires an InvalidDataException whose message equals the given code exactly. In crash
 * mode the run stops at the commit so a parent process can inspect what remains.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class ConfigurationHandoffChecks
{
    /// <summary>
    /// Checks the configuration handoff commit and returns the passed labels; any failed check
    /// throws. With crashMode set, the process is the child that ConfigurationHistoryRecoveryChecks
    /// starts: it leaves recovery.json and config.sqlite in fixtureRoot and exits 71 before or 72
    /// after the commit, printing nothing.
    /// </summary>
    public static object Run(string? crashMode = null, string? fixtureRoot = null)
    {
        var checks = new List<string>();
        // Without a caller root, a new random name under the temp prefix is used, which also
        // satisfies the check below.
        var root = fixtureRoot ?? Path.Combine(Path.GetTempPath(), "ralbevia-config-handoff-" + Guid.NewGuid().ToString("N"));
        // The finally block deletes the root recursively, so a caller-supplied root must be new and
        // sit under the temp "ralbevia-config-handoff-" prefix.
        if (fixtureRoot != null && (!Path.IsPathFullyQualified(root) || Path.Exists(root) || !Path.GetFullPath(root).StartsWith(
            Path.Combine(Path.GetTempPath(), "ralbevia-config-handoff-"), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
            throw new Exception("crash fixture requires a new owned temporary directory");
        Directory.CreateDirectory(root);
        // Its public key pin goes into the old configuration and both journals, so a commit signed
        // with any other key can be told apart.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        void Req(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        void Throws(Action action, string code, string label)
        {
            try { action(); }
            catch (InvalidDataException error) when (error.Message == code) { checks.Add(label); return; }
            // Reached when the action completes without throwing, which means the expected refusal
            // did not happen.
            throw new Exception(label);
        }
        string Sha(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
        try
        {
            // The four GUIDs feed, in order, the tenant, project, campaign and source ids used by
            // UpdateContext below.
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var oldV = new ProfileVersion("cylavan.profile-version.v1", scope, Path.Combine(root, "policy.json"), new string('a', 64), "1.0.0", 10, Path.Combine(root, "old"));
            var ctx = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, new string('b', 64), oldV.PackageSha256, Version.Parse(oldV.Version), oldV.Sequence, "lab", "synthetic-release");
            var old = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", oldV, Path.Combine(root, "old.sqlite"), ProfileConfigurationStore.PublicKeyPin(key), ctx, "CONFIGURED_CAPTURE_PAUSED");
            // The successor differs in package pin, version (1.0.0 to 1.1.0), sequence (10 to 11)
            // and directory. Policy path and scope are unchanged.
            var newV = oldV with { PackageSha256 = new string('c', 64), Version = "1.1.0", Sequence = 11, Directory = Path.Combine(root, "new") };
            // The successor context is advanced to match newV, so its package, version and last
            // sequence agree with Current.
            var next = old with { Current = newV, JournalPath = Path.Combine(root, "next.sqlite"), Context = ctx with { CurrentPackageSha256 = newV.PackageSha256, CurrentVersion = Version.Parse(newV.Version), LastSequence = 11 } };
            // Commit has to return exactly this record, including the update id and the binding
            // pin it was called with.
            var expected = new ConfigurationHandoffReceipt("cylavan.configuration-handoff.v1", Guid.NewGuid(), new string('d', 64), old, next, "CONFIGURATION_PROMOTED_CAPTURE_PAUSED");
            var path = Path.Combine(root, "config.sqlite");
            // Both journals and the store are created before any commit, with the store's current
            // configuration set to old.
            UpdateAcceptanceJournal.Initialize(old.JournalPath, ctx, key);
            UpdateAcceptanceJournal.Initialize(next.JournalPath, next.Context, key);
            ProfileConfigurationStore.InitializeNew(path, old, () => { });
            // Crash child: the receipt is written before the commit so the parent can recover from
            // it; reaching the throw means neither callback ended the process.
            if (crashMode != null)
            {
                File.WriteAllText(Path.Combine(root, "recovery.json"), JsonSerializer.Serialize(new { expectedReceipt = expected }));
                ProfileConfigurationStore.Commit(path, old, next, expected.UpdateId, expected.BindingSha256, key,
                    () => { if (crashMode == "before") Environment.Exit(71); }, () => { if (crashMode == "after") Environment.Exit(72); });
                throw new Exception("configuration crash fixture did not terminate");
            }
            bool before = false, after = false;
            // The callbacks only set flags, so the check below can see that each one ran.
            var receipt = ProfileConfigurationStore.Commit(path, old, next, expected.UpdateId, expected.BindingSha256, key, () => before = true, () => after = true);
            Req(before && after && receipt == expected && ProfileConfigurationStore.Read(path, scope, oldV.PolicyPath) == next
                && ProfileConfigurationStore.InspectRecovery(path, expected) == expected,
                "configuration handoff revalidates before and after commit and promotes the exact successor receipt");
            // Hash of the committed store file. Later refusals and the retry must leave it
            // unchanged.
            var committed = Sha(path);
            before = after = false;
            // A retry of the committed promotion still runs the pre-commit check but writes nothing.
            Req(ProfileConfigurationStore.Commit(path, old, next, expected.UpdateId, expected.BindingSha256, key, () => before = true, () => after = true) == expected
                && before && !after && Sha(path) == committed, "exact handoff retry revalidates and performs no rewrite");
            // Same update id but another binding pin: the committed update is recognised and the
            // replay is refused.
            Throws(() => ProfileConfigurationStore.Commit(path, old, next, expected.UpdateId, new string('e', 64), key, () => { }),
                "configuration_retry", "committed update cannot be replayed under another binding pin");
            // A new update id still names old as parent, but the store now holds next, so the
            // parent is stale.
            Throws(() => ProfileConfigurationStore.Commit(path, old, next, Guid.NewGuid(), expected.BindingSha256, key, () => { }),
                "configuration_stale_parent", "another update cannot promote from the replaced parent");
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Uses a new update id with a foreign key, and gets its own code,
            // configuration_target.
            Throws(() => ProfileConfigurationStore.Commit(path, old, next, Guid.NewGuid(), expected.BindingSha256, other, () => { }),
                "configuration_target", "handoff key must match the pinned release key");
            Req(Sha(path) == committed, "refused handoffs preserve the committed configuration bytes");
            // A refusal inside the write transaction rolls back the promotion and its receipt together.
            var refused = Path.Combine(root, "refused.sqlite");
            // A separate store is used so the committed one keeps its bytes.
            ProfileConfigurationStore.InitializeNew(refused, old, () => { });
            var pre = false;
            // The pre-commit callback throws. The exception reaches this catch unchanged, and pre
            // records that.
            try { ProfileConfigurationStore.Commit(refused, old, next, expected.UpdateId, expected.BindingSha256, key, () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { pre = true; }
            // Reads back what the refused store holds for this update: its current configuration
            // and any promotion receipt.
            var unpromoted = ProfileConfigurationStore.ReadRecovery(refused, oldV, newV, expected.UpdateId, expected.BindingSha256);
            Req(pre && unpromoted.Current == old && unpromoted.Promotion is null, "pre-commit refusal leaves the parent configuration without a receipt");
            // Every check passed; the labels are returned before the finally block deletes the
            // root.
            return new { checks };
        }
        finally { Directory.Delete(root, true); }
    }
}
