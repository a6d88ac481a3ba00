/*
 * Tests the control recovery planner and its namespace validator against a fixture supplied by
 * PackagePhaseControlChecks.Run. The test checks the planner's copy selection, determinism and
 * SQLite sidecar handling, and confirms that malformed or forged inputs raise
 * InvalidDataException. It then checks a temporary copy directory, and on non-Windows hosts
 * confirms that the native entry points refuse to run. Each passing case appends its label to one
 * shared list, which is returned with fixed evidence markers.
 */
using System.Reflection;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class ControlRecoveryChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        PackagePhaseControlChecks.Run((raw, observed) =>
        {
            // Deserializes the same raw bytes the planner consumes, so the expectations below
            // compare the plan against the document's own candidates and phase hash.
            var document = JsonSerializer.Deserialize<ControlRemovalIntents>(raw)!;
            var plan = NativeControlRecovery.PlanCore(raw, observed.Files);
            // The fixture is expected to yield exactly nine copies, with exactly one whose purpose
            // starts with SQLITE_DEPENDENCY.
            Check(plan.Copies.Length == 9 && plan.Copies.Count(
                c => c.Purpose.StartsWith("SQLITE_DEPENDENCY")) == 1,
                "incomplete resume database is dependency only while unrelated opaque files are excluded");
            Check(plan.Copies.All(c =>
                document.Candidates.Any(row => row.File == c.Original.File)
                || c.Original.Role == "PROFILE_RESUME_SQLITE"),
                "copies do not confer cleanup membership on unknown files");
            Check(plan.ControlIntentsSha256 == UninstallPackagePhase.Hash(raw)
                && plan.PackagePhaseSha256 == document.PackagePhaseSha256,
                "recovery manifest commits original canonical control intentions and terminal phase");
            Check(plan.RemovalAuthorization == "NOT_GRANTED"
                && plan.UninstallCompletion == "NOT_CONFIRMED"
                && plan.CaptureAuthorization == "NOT_GRANTED",
                "recovery metadata grants no deletion completion or capture");
            // Compares JSON serializations, so any field that varies with input order fails the
            // string equality.
            Check(JsonSerializer.Serialize(plan) == JsonSerializer.Serialize(
                NativeControlRecovery.PlanCore(raw, observed.Files.Reverse().ToArray())),
                "copy mapping deterministic regardless of observation ordering");

            var db = observed.Files.Single(r => r.Role == "PROFILE_RESUME_SQLITE");
            // Four suffixed copies of the database record get distinct synthetic file ids. Only
            // three suffixes are recognized sidecars, so the expected count rises by three and
            // "-unrelated" must be left out.
            var sidecars = new[] { "-wal", "-shm", "-journal", "-unrelated" }
                .Select(s => db with { File = db.File with { Path = db.File.Path + s,
                    FileId = "SYNTHETIC_SIDECAR" + s }, Role = "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED" })
                .ToArray();
            var expanded = observed.Files.Concat(sidecars).ToArray();
            var expandedPlan = NativeControlRecovery.PlanCore(raw, expanded);
            Check(expandedPlan.Copies.Length == plan.Copies.Length + 3,
                "only exact recognized SQLite sidecars copied");
            // Single also asserts that the database is copied exactly once; the match uses record
            // equality on the whole observation.
            var copiedDb = expandedPlan.Copies.Single(c => c.Original == db);
            // The suffix comes from slicing the sidecar path past the database path length. For
            // example, "x.db-wal" minus "x.db" leaves "-wal", which must also end the sidecar's
            // relative path.
            Check(sidecars.Take(3).All(s => expandedPlan.Copies.Single(c => c.Original == s)
                .RelativePath == copiedDb.RelativePath + s.File.Path[db.File.Path.Length..]),
                "copied SQLite DB WAL SHM and journal preserve family association");
            Check(expandedPlan.Copies.All(c => c.Original.File.Volume.StartsWith("SYNTHETIC")),
                "pure manifest retains historical tuples without fabricating actual copy identities");
            foreach (var role in new[] { "UPDATE_ACCEPTANCE_SQLITE",
                "HISTORICAL_UPDATE_ACCEPTANCE_SQLITE" })
            {
                // The path is suffixed with the role so the extra record does not collide with the
                // database path, which the duplicate case below rejects.
                var other = db with { Role = role, File = db.File with { Path = db.File.Path + role } };
                Check(NativeControlRecovery.PlanCore(raw, observed.Files.Append(other).ToArray()).Copies
                    .Any(c => c.Original == other && c.Purpose.StartsWith("SQLITE_DEPENDENCY")),
                    "signed history database dependencies selected " + role);
            }
            foreach (var role in new[] { "PROFILE_VERSION_STATE", "PROFILE_CONFIGURATION" })
            {
                // Single requires the fixture to hold exactly one record per listed role.
                var original = observed.Files.Single(r => r.Role == role);
                var wal = original with { Role = "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED",
                    File = original.File with { Path = original.File.Path + "-wal" } };
                var sidecarPlan = NativeControlRecovery.PlanCore(raw, observed.Files.Append(wal).ToArray());
                Check(sidecarPlan.Copies.Single(c => c.Original.File == wal.File).RelativePath ==
                    sidecarPlan.Copies.Single(c => c.Original.File == original.File).RelativePath + "-wal",
                    "typed profile SQLite history includes WAL family " + role);
            }
            // One appended newline byte makes the input differ from its canonical form.
            Throws(() => NativeControlRecovery.PlanCore(raw.Concat(new byte[] { 0x0A }).ToArray(),
                observed.Files), "noncanonical input denied");
            Throws(() => NativeControlRecovery.PlanCore(Array.Empty<byte>(), observed.Files),
                "empty input denied");
            Throws(() => NativeControlRecovery.PlanCore(raw, observed.Files.Append(observed.Files[0]).ToArray()),
                "duplicate original paths denied");
            Throws(() => NativeControlRecovery.PlanCore(raw, observed.Files.Where(r => r.Role != "P1_POLICY").ToArray()),
                "omitted original candidate denied");
            // Only records whose path ends in "-wal" lose their scopes, leaving the base files
            // scoped.
            Throws(() => NativeControlRecovery.PlanCore(raw, expanded.Select(r => r.File.Path.EndsWith("-wal")
                ? r with { Scopes = Array.Empty<SourceScope>() } : r).ToArray()),
                "sidecar scope mismatch denied");
            Throws(() => NativeControlRecovery.PlanCore(raw, observed.Files.Select(r =>
                r == db ? r with { Scopes = Array.Empty<SourceScope>() } : r).ToArray()),
                "unscoped database denied");
            // 2147483649 is two past int.MaxValue, so the byte count no longer fits a signed
            // 32-bit integer.
            var large = db with { File = db.File with { Bytes = 2147483649 } };
            Throws(() => NativeControlRecovery.PlanCore(raw, observed.Files.Select(r => r == db ? large : r).ToArray()),
                "oversized dependency denied");
            // Each variant changes one field, and the label includes the current check count so
            // the four labels stay distinct.
            foreach (var bad in new[] { document with { Protocol = "foreign" },
                document with { RemovalAuthorization = "GRANTED" },
                document with { UninstallCompletion = "CONFIRMED" },
                document with { CaptureAuthorization = "GRANTED" } })
                Throws(() => NativeControlRecovery.PlanCore(
                    JsonSerializer.SerializeToUtf8Bytes(bad), observed.Files), "forged recovery authority denied " + checks.Count);

            // A GUID in "N" format gives each run a fresh directory; the finally block below
            // removes it recursively.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-control-recovery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                foreach (var copy in expandedPlan.Copies)
                {
                    var path = Path.Combine(root, copy.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, []);
                }
                // The plan file sits beside the copies; the accepted case shows the validator
                // tolerates it.
                File.WriteAllBytes(Path.Combine(root, "control-plan.json"), []);
                NativeControlRecovery.RequireNamespaceCore(root, expandedPlan);
                Check(true, "exact bounded copy namespace accepted as metadata only");
                // The stray file is deleted after its case, so each later case tests a single
                // deviation.
                var foreign = Path.Combine(root, "foreign");
                File.WriteAllBytes(foreign, []);
                Throws(() => NativeControlRecovery.RequireNamespaceCore(root, expandedPlan), "foreign recovery file denied");
                File.Delete(foreign);
                // The first copy is removed and then recreated empty before the nested-directory
                // case.
                var missing = Path.Combine(root, expandedPlan.Copies[0].RelativePath);
                File.Delete(missing);
                Throws(() => NativeControlRecovery.RequireNamespaceCore(root, expandedPlan), "missing witness denied");
                File.WriteAllBytes(missing, []);
                var nested = Path.Combine(Path.GetDirectoryName(missing)!, "nested");
                Directory.CreateDirectory(nested);
                Throws(() => NativeControlRecovery.RequireNamespaceCore(root, expandedPlan), "nested foreign directory denied");
                Directory.Delete(nested);
                // The symbolic-link case runs only on non-Windows hosts.
                if (!OperatingSystem.IsWindows())
                {
                    File.Delete(missing);
                    // Replaces the copy with a link to the plan file, so the name exists but the
                    // entry is a reparse point.
                    File.CreateSymbolicLink(missing, Path.Combine(root, "control-plan.json"));
                    Throws(() => NativeControlRecovery.RequireNamespaceCore(root, expandedPlan), "reparse copy denied");
                    File.Delete(missing);
                }
            }
            finally { Directory.Delete(root, true); }
        });

        if (!OperatingSystem.IsWindows())
        {
            // Invokes every public static method with all-null arguments. Reflection wraps thrown
            // exceptions in TargetInvocationException, and any inner exception other than
            // PlatformNotSupportedException escapes and fails the run.
            foreach (var method in typeof(UninstallControlRecovery).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                var thrown = false;
                try { method.Invoke(null, new object?[method.GetParameters().Length]); }
                catch (TargetInvocationException error) when (error.InnerException is PlatformNotSupportedException) { thrown = true; }
                Check(thrown, "native API rejects Linux before reading paths " + method.Name);
            }
            var factoryRefused = false;
            try
            {
                // Called directly rather than by reflection, so the exception arrives unwrapped.
                NativeControlRecovery.OpenWindows(null!, null!, null!, null!, null!, false,
                    null!);
            }
            catch (PlatformNotSupportedException) { factoryRefused = true; }
            Check(factoryRefused, "private native recovery factory rejects Linux before inputs");
        }

        // The evidence fields are fixed strings; only Checks reflects what actually ran.
        return new
        {
            Component = "CONTROL_RECOVERY_COMPONENT_PASS",
            Checks = checks,
            WindowsSourceEvidence = "NOT_RUN",
            WindowsNamespaceEvidence = "NOT_RUN",
            WindowsUninstallEvidence = "NOT_IMPLEMENTED",
            ReleaseArtifactEvidence = "NOT_RUN",
        };

        // A failure throws with the case label, which ends the whole run; a pass records the
        // label.
        void Check(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            checks.Add(name);
        }

        // Only InvalidDataException counts as a denial. Other exceptions propagate, and returning
        // normally raises an exception with the label.
        void Throws(Action action, string name)
        {
            try { action(); }
            catch (InvalidDataException) { checks.Add(name); return; }
            throw new Exception(name);
        }
    }
}
