/*
 * Runs a fixed sequence of checks against the profile version store and the update acceptance
 * journal, all inside one throwaway temp directory, and returns the labels of the checks that
 * passed. The store is set up with a previous version and then activated to a target with Commit.
 * Before and after VerifyCompletion, it is probed for refusals, byte-identical rollback,
 * idempotent retries and recovery after a lost response. A successor journal anchored on the
 * verified target then accepts the next signed sequence. On non-Windows hosts, the native entry
 * points must refuse. The first failed expectation throws and aborts the run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class VersionCompletionChecks
{
    /// <summary>
    /// Any failed check throws an Exception carrying its label, so a return value means every check
    /// reached has passed; the temp directory is removed in the finally either way.
    /// </summary>
    public static object Run()
    {
        // Labels are appended in the order their checks pass; both local helpers below write to
        // this list.
        var checks = new List<string>();
        // A fresh GUID in "N" form gives each run its own directory, so runs never share database
        // or journal files.
        var directory = Path.Combine(Path.GetTempPath(), "ralbevia-version-completion-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "state.sqlite");
        // This marker's hash is taken once and compared later to show that completion, launcher
        // selection and journal work never touch its bytes.
        var pending = Path.Combine(directory, "policy.json.update-pending");
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var previous = new ProfileVersion("cylavan.profile-version.v1", scope, Path.Combine(directory, "policy.json"), new string('a', 64), "1.0.0", 10, Path.Combine(directory, "previous"));
        // The with-expression keeps the scope, policy path and protocol of the previous version
        // and only changes the package hash, version (1.0.0 to 1.1.0), sequence (10 to 11) and
        // directory.
        var target = previous with { PackageSha256 = new string('b', 64), Version = "1.1.0", Sequence = 11, Directory = Path.Combine(directory, "target") };
        var id = Guid.NewGuid();
        // The attempt binding is 64 characters, like the 'd' string used later as a mismatching
        // binding of the same length.
        var binding = new string('c', 64);
        try
        {
            File.WriteAllText(pending, "UNRESOLVED SYNTHETIC INTENT");
            var pendingHash = Hash(pending);
            ProfileVersionStore.InitializeNew(path, previous);
            // Completion is tried before Commit has activated the target and must fail with
            // profile_completion_current.
            Throws(() => ProfileVersionStore.VerifyCompletion(path, previous, target, id, binding, () => { }), "profile_completion_current", "unactivated target cannot be completed");
            ProfileVersionStore.Commit(path, previous, target, id, binding, () => { });
            // After Commit, the launcher still refuses the version until completion has been
            // verified.
            Throws(() => ProfileVersionStore.ReadLaunchable(path, scope, previous.PolicyPath), "profile_version_completion_required", "activation alone remains blocked for launcher selection");
            // Raw file hashes serve as the measure of "unchanged", so every refused completion
            // must leave the database bytes exactly equal.
            var beforeCompletion = Hash(path);
            var failedCompletion = false;
            // The callback passed last is made to throw; the exception must reach the caller and
            // the later hash comparison must find no change.
            try { ProfileVersionStore.VerifyCompletion(path, previous, target, id, binding, () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { failedCompletion = true; }
            Require(failedCompletion && Hash(path) == beforeCompletion, "pre-COMMIT completion refusal rolls back exact database bytes");
            // Each refusal changes a single input: the binding, then the update id, then the
            // project id inside the previous scope. Note that a scope mismatch reports
            // profile_completion_binding, not profile_completion_bound.
            Throws(() => ProfileVersionStore.VerifyCompletion(path, previous, target, id, new string('d', 64), () => { }), "profile_completion_binding", "wrong independent attempt binding refuses completion");
            Throws(() => ProfileVersionStore.VerifyCompletion(path, previous, target, Guid.NewGuid(), binding, () => { }), "profile_completion_bound", "unrecorded update cannot complete current target");
            Throws(() => ProfileVersionStore.VerifyCompletion(path, previous with { Scope = scope with { ProjectId = Guid.NewGuid() } }, target, id, binding, () => { }), "profile_completion_binding", "different recorded parent scope refuses completion");
            Require(Hash(path) == beforeCompletion, "all failed completion bindings leave activation database unchanged");
            var completion = ProfileVersionStore.VerifyCompletion(path, previous, target, id, binding, () => { });
            Require(
                completion.Current == target
                && completion.Status == "VERSION_VERIFIED_CAPTURE_PAUSED",
                "explicit version verification commits ready metadata without resuming capture");
            Require(ProfileVersionStore.ReadLaunchable(path, scope, previous.PolicyPath) == target, "launcher metadata selection accepts the exact verified current version");
            var committedCompletion = Hash(path);
            var revalidated = false;
            // A repeated completion must still invoke the callback (revalidated becomes true),
            // return a result equal to the first one and leave the file hash the same.
            Require(ProfileVersionStore.VerifyCompletion(path, previous, target, id, binding, () => revalidated = true) == completion && revalidated && Hash(path) == committedCompletion, "exact completion retry revalidates and performs no new writes");
            // Replaying Commit after completion must return the completion result, not reset the
            // status to the activation-only state.
            Require(ProfileVersionStore.Commit(path, previous, target, id, binding, () => { }) == completion, "activation lost-response retry preserves subsequent verification status");
            Require(Hash(pending) == pendingHash, "completion and launcher selection preserve pending pause marker bytes");
            // A second database, lost.sqlite, carries the same activation, so the lost-response
            // case runs without disturbing the first store.
            var response = Path.Combine(directory, "lost.sqlite");
            ProfileVersionStore.InitializeNew(response, previous);
            ProfileVersionStore.Commit(response, previous, target, id, binding, () => { });
            var failed = false;
            // The extra callback throws IOException. Because ReadLaunchable still returns the
            // target afterwards, the failure is shown to come after the completion was stored.
            try { ProfileVersionStore.VerifyCompletion(response, previous, target, id, binding, () => { }, () => throw new IOException("SYNTHETIC LOST RESPONSE")); } catch (IOException) { failed = true; }
            Require(failed && ProfileVersionStore.ReadLaunchable(response, scope, previous.PolicyPath) == target, "lost response after completion COMMIT preserves verified metadata");
            // The receipt recovered from lost.sqlite must equal the one produced by the first
            // store for the same previous, target, id and binding.
            Require(ProfileVersionStore.VerifyCompletion(response, previous, target, id, binding, () => { }) == completion, "lost response recovers exact durable version verification receipt");
            // One P-256 key both signs the update metadata and is handed to the journal, so the
            // signature checked by Accept matches this key.
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                // The context describes the verified target as current: its package hash, version
                // 1.1.0 and sequence 11.
                var context = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, new string('e', 64), target.PackageSha256, Version.Parse(target.Version), target.Sequence, "lab", "synthetic-release", null);
                var oldJournal = Path.Combine(directory, "old.sqlite");
                var nextJournal = Path.Combine(directory, "next.sqlite");
                var failedJournal = Path.Combine(directory, "failed.sqlite");
                // The old journal is anchored on the previous version (sequence 10); its hash
                // proves that later work on the successor journal leaves it untouched.
                UpdateAcceptanceJournal.Initialize(oldJournal, context with { CurrentPackageSha256 = previous.PackageSha256, CurrentVersion = Version.Parse(previous.Version), LastSequence = previous.Sequence }, key);
                var oldJournalHash = Hash(oldJournal);
                failed = false;
                // Initialization is aborted by the callback, and the check expects the reserved
                // file to remain on disk.
                try { UpdateAcceptanceJournal.Initialize(failedJournal, context, key, () => throw new OperationCanceledException()); }
                catch (OperationCanceledException) { failed = true; }
                Require(failed && File.Exists(failedJournal), "successor initialization refusal preserves its reserved file for explicit recovery");
                failed = false;
                // A second Initialize on that leftover file must throw IOException rather than
                // overwrite it.
                try { UpdateAcceptanceJournal.Initialize(failedJournal, context, key); }
                catch (IOException) { failed = true; }
                Require(failed, "retry cannot silently reset an interrupted successor journal");
                var revalidatedInitialization = false;
                UpdateAcceptanceJournal.Initialize(nextJournal, context, key, () => revalidatedInitialization = true);
                Require(revalidatedInitialization, "successor initialization revalidates before committing its anchor");
                var packageBytes = "SYNTHETIC NEXT PACKAGE"u8.ToArray();
                var now = DateTimeOffset.UtcNow;
                // The metadata chains from the target package to sequence 12, which is the
                // context's sequence 11 plus one. Its validity window runs from one minute before
                // `now` to five minutes after, the same `now` given to Accept.
                var metadata = new
                {
                    protocol = "cylavan.update.v1",
                    update_id = Guid.NewGuid().ToString("D"),
                    action = "update",
                    tenant_id = scope.TenantId.ToString("D"),
                    project_id = scope.ProjectId.ToString("D"),
                    campaign_id = scope.CampaignId.ToString("D"),
                    source_id = scope.SourceId.ToString("D"),
                    policy_sha256 = context.PolicySha256,
                    from_package_sha256 = target.PackageSha256,
                    package_sha256 = Convert.ToHexStringLower(SHA256.HashData(packageBytes)),
                    package_bytes = packageBytes.Length,
                    target_version = "1.2.0",
                    sequence = 12,
                    ring = "lab",
                    key_id = context.TrustedKeyId,
                    issued_at = now.AddMinutes(-1).UtcDateTime.ToString("O"),
                    expires_at = now.AddMinutes(5).UtcDateTime.ToString("O")
                };
                var metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata);
                // IEEE P1363 format gives the fixed-length r||s concatenation, 64 bytes for P-256,
                // rather than DER.
                var signature = key.SignData(metadataBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                var accepted = UpdateAcceptanceJournal.Accept(nextJournal, metadataBytes, signature, packageBytes, key, context, now);
                // Acceptance records the update, but InstallAuthorization must stay "NOT_GRANTED".
                Require(accepted.Update.Sequence == 12 && accepted.InstallAuthorization == "NOT_GRANTED", "successor anchor accepts the next signed sequence from the verified target without install authorization");
                Require(Hash(oldJournal) == oldJournalHash && Hash(pending) == pendingHash, "successor journal operations leave old history and capture pause marker unchanged");
                if (!OperatingSystem.IsWindows())
                {
                    var rejected = false;
                    // The arguments are placeholders; only a PlatformNotSupportedException counts
                    // as passing.
                    try { NativeVersionActivation.VerifyCompletionWindows("missing", null, "missing", "pin", "missing", "sid", "pin"); }
                    catch (PlatformNotSupportedException) { rejected = true; }
                    Require(rejected, "native version completion rejects Linux before filesystem mutation");
                    rejected = false;
                    try { NativeVersionActivation.PrepareSuccessorJournalWindows("missing", "missing", null, "missing", "pin", "missing", "sid", "pin"); }
                    catch (PlatformNotSupportedException) { rejected = true; }
                    Require(rejected, "native successor journal preparation has no Linux success fallback");
                }
                // The status fields are fixed strings and do not depend on the checks above.
                return new { checks, persistent_brokerless_positive_proof = "NOT_RUN", self_update_and_rollback_persistent_brokerless_positive_proof = "NOT_RUN", version_preparation_persistent_brokerless_positive_proof = "PREPARATION_COMPONENT_TESTED_CONFIG_PROMOTION_OPEN", activation_configuration_mutation = "NONE", launcher_cutover = "NONE", configuration_change_behavior_afterward_proof = "NOT_RUN" };
            }
        }
        finally { Directory.Delete(directory, true); }

        void Require(bool ok, string label)
        {
            if (!ok) { throw new Exception(label); }
            checks.Add(label);
        }

        // Only an InvalidDataException whose message equals the expected code counts. Other
        // exception types are not caught and end the run, and normal completion of the action
        // throws the label.
        void Throws(Action action, string code, string label)
        {
            try { action(); }
            catch (InvalidDataException error) when (error.Message == code) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }

    /// <summary>
    /// The whole file is read and hashed, producing 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
}
