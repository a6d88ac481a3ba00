/*
 * Self-check that builds a throwaway source/session tree under the temp directory and exercises
 * NativeRecoveredDataFrame's shape, namespace and absence checks against it. First, one accepted
 * inventory observation and removal plan are passed to ShapeCore, followed by single-field `with`
 * variants that must be refused. Then the real files on disk are changed one step at a time, and
 * NamespaceCore and AbsentCore must refuse each change. Each step restores the tree before the
 * next, so the cases depend on running in this order.
 */
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class CurrentRecoveredDataChecks
{
    /// <summary>
    /// Returns the list of passed case labels inside a fixed evidence object; the first failed case
    /// throws and ends the run, after the temp tree has been deleted.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own root, so
        // leftovers from an earlier run cannot collide with this one.
        string temp = Path.Combine(Path.GetTempPath(),
            "ralbevia-current-data-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(temp, "source");
        string session = Path.Combine(source, "0");
        Directory.CreateDirectory(session);
        try
        {
            // Only InvalidDataException counts as a refusal; any other exception escapes and fails
            // the whole run instead of passing the case.
            bool denies(Action run)
            {
                try { run(); }
                catch (InvalidDataException) { return true; }
            return false; }
            // Labels are added only after their condition holds, so the returned list is the
            // ordered record of cases that passed.
            void pass(bool ok, string label)
            { if (!ok) throw new Exception(label); checks.Add(label); }
            // Used as a Select overload, so the index gives each file a distinct 32-digit hex
            // identity; for example, index 2 ("capture.lock") becomes thirty zeros followed by
            // "03". Every file has size 0 and the SHA-256 of empty input.
            InventoryDataFile data(string name, int i) => new(Path.Combine(session, name), 0,
                Convert.ToHexStringLower(SHA256.HashData([])), new string('0', 16), (i + 1).ToString("x32"));
            var binding = new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1",
                Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), new string('b', 64),
                new string('c', 64), new string('d', 64), "S-1-5-21-101-102-103-1001", 1);
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var files = new[] { "queue.db", "queue-key.dpapi", "capture.lock" }
                .Select(data).ToArray();
            var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", binding,
                new string('e', 64), [files[0]], [.. files[1..].OrderBy(f => f.Path, StringComparer.Ordinal)]);
            var s = new InventoryDataSession(0, session, null, files);
            var profile = new InventoryProfileData(scope, source,
                "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE", [s]);
            var original = new UninstallDataInventoryObservation(
                "cylavan.uninstall-data-inventory-observation.v1", binding.InstallationId, binding.UninstallId,
                [profile], "SYNTHETIC_METADATA_ONLY",
                "NOT_GRANTED",
                "NOT_GRANTED",
                "NOT_GRANTED");
            // The unmodified observation and plan must pass, because each later case changes
            // exactly one thing from this baseline.
            NativeRecoveredDataFrame.ShapeCore(original, plan);
            pass(true, "closed typed partition accepts known names with symbolic identities; no native tuple proof");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original with
            { Profiles = [profile, profile] }, plan)), "duplicate source directory denied");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original with
            { Profiles = [profile with { Sessions = [s, s] }] }, plan)), "duplicate session denied");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original with
            { Profiles = [profile with { Sessions = [s with { Path = source }] }] }, plan)),
                "session cannot alias source directory");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original with
            { Profiles = [profile with { Status = "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION" }] }, plan)),
                "missing source cannot contain sessions");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original with
            { Profiles = [profile with { Status = "GRANTED" }] }, plan)), "unknown source status denied");
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(original, plan with { Preserved = [] })),
                "preserved file cannot disappear from plan");
            // The unknown name replaces queue.db in the session and also becomes the selected set,
            // so only the unrecognised name differs from the baseline.
            var unknown = files[0] with { Path = Path.Combine(session, "unknown") };
            var changed = original with
            { Profiles = [profile with { Sessions = [s with { Files = [unknown, files[1], files[2]] }] }] };
            pass(denies(() => NativeRecoveredDataFrame.ShapeCore(changed, plan with { Selected = [unknown] })),
                "unknown file cannot gain source cleanup membership");
            // Only the preserved files are created; queue.db is left absent, which matches a
            // selected file that has already been removed.
            foreach (var file in plan.Preserved) File.WriteAllBytes(file.Path, []);
            NativeRecoveredDataFrame.NamespaceCore(source, [session], true);
            NativeRecoveredDataFrame.NamespaceCore(session,
                [.. plan.Preserved.Select(f => f.Path)], false);
            // Passes only because queue.db was never written.
            NativeRecoveredDataFrame.AbsentCore(files[0].Path);
            pass(true, "actual temporary source/session enumeration accepts exact preserved names and selected absence");
            File.WriteAllBytes(files[0].Path, []);
            pass(denies(() => NativeRecoveredDataFrame.AbsentCore(files[0].Path)),
                "actual selected original reappearance denied");
            pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(session,
                [.. plan.Preserved.Select(f => f.Path)], false)),
                "reappeared selected file invalidates residual namespace");
            // The reappeared queue.db is swapped for a directory of the same name, so AbsentCore
            // must refuse any entry at that path, not just a file.
            File.Delete(files[0].Path);
            Directory.CreateDirectory(files[0].Path);
            pass(denies(() => NativeRecoveredDataFrame.AbsentCore(files[0].Path)),
                "selected original replaced by directory denied");
            Directory.Delete(files[0].Path);
            var foreign = Path.Combine(session, "foreign");
            File.WriteAllBytes(foreign, []);
            pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(session,
                [.. plan.Preserved.Select(f => f.Path)], false)), "extra actual session file denied");
            File.Delete(foreign);
            // keep is capture.lock. It is deleted, then replaced by a directory, and finally
            // restored as an empty file so the later cases and the closing survival check still
            // hold.
            string keep = plan.Preserved[0].Path;
            File.Delete(keep);
            pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(session,
                [.. plan.Preserved.Select(f => f.Path)], false)), "missing preserved original denied");
            Directory.CreateDirectory(keep);
            pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(session,
                [.. plan.Preserved.Select(f => f.Path)], false)), "preserved original becomes directory denied");
            Directory.Delete(keep);
            File.WriteAllBytes(keep, []);
            string sessionB = Path.Combine(source, "1");
            Directory.CreateDirectory(sessionB);
            // Adding a second numbered session directory alongside "0" must break the source
            // listing, which allows exactly one session.
            pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(source, [session], true)),
                "new actual session denied");
            Directory.Delete(sessionB);
            if (!OperatingSystem.IsWindows())
            {
                File.Delete(keep);
                // Swaps the preserved file for a symbolic link pointing at the source directory.
                File.CreateSymbolicLink(keep, source);
                pass(denies(() => NativeRecoveredDataFrame.NamespaceCore(session,
                    [.. plan.Preserved.Select(f => f.Path)], false)), "actual data symlink denied");
                File.Delete(keep);
                File.WriteAllBytes(keep, []);
                // Both Windows entry points are called with default arguments, so the case passes
                // only if they throw PlatformNotSupportedException before touching those
                // arguments.
                foreach (var act in new Action[]{
                    () => NativeRecoveredDataFrame.OpenWindows(default!, default!, default!),
                    () => InstallationUninstallCurrentRecoveredData.InspectWindows(default!, default!, default!)})
                {
                    bool refused = false;
                    try { act(); }
                    catch (PlatformNotSupportedException) { refused = true; }
                    // Adding checks.Count keeps the two labels distinct, because the count grows
                    // by one after the first pass.
                    pass(refused, "native data resource denies Linux before any input access " + checks.Count);
                }
            }
            // A path that never existed must be accepted as absent, but the same path must be
            // refused once a directory appears there.
            string missing = Path.Combine(temp, "not-provisioned");
            NativeRecoveredDataFrame.AbsentCore(missing);
            Directory.CreateDirectory(missing);
            pass(denies(() => NativeRecoveredDataFrame.AbsentCore(missing)),
                "unprovisioned source becoming a directory denied");
            Directory.Delete(missing);
            // On both branches the tree is back to its baseline here: both preserved files exist
            // and queue.db does not.
            pass(plan.Preserved.All(f => File.Exists(f.Path)) && !File.Exists(files[0].Path),
                "owned synthetic preserved data survives every denial");
        }
        finally
        {
            // Recursive delete runs on success and on failure alike, removing everything created
            // under the run's root.
            Directory.Delete(temp, true);
        }
        return new
        {
            evidence = "CURRENT_RECOVERED_DATA_SHAPE_AND_NAMESPACE_COMPONENT_PASS",
            cases = checks,
            scope = "ACTUAL_TEMPORARY_NAMES_TYPES_ABSENCE_ONLY",
            windows_implementation = "IMPLEMENTED_WINDOWS_NOT_RUN",
            windows_admission = "NOT_ADMITTED",
            windows_runtime = "NOT_RUN"
        };
    }
}
