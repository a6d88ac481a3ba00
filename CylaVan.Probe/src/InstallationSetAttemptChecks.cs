/*
 * Runs a self-contained check suite against the set-attempt journal and returns an anonymous
 * summary of the labels that passed. Fixture builds a two-member binding under a temporary root,
 * and Run drives one SQLite file through preparation, publication and activation. Along the way it
 * probes denials, damages copies of a template database and re-launches this executable so Crash
 * can exit mid-transaction. Crash depends on the binding JSON that Run writes before spawning, and
 * the probe names the crash point through its first argument. Any failed check throws, and the
 * temporary root is deleted whether or not the run succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;

/// <summary>Exercises the real journal: 1 MiB SQLite bounds, one existing-file constructor, committed progress, digest-pinned exact-byte retries, closed-root validation and actual process termination.</summary>
internal static class InstallationSetAttemptChecks
{
    /// <summary>
    /// Builds members "a" and "b", each with fresh random scope GUIDs, repeated-letter 64-character
    /// hex fields and a per-member attempt pin from InstallationAttemptJournal.BindingPin. The
    /// catalog lists the profiles in reverse member order, so catalog order (b, a) differs from
    /// member order (a, b). The group commitment is the lowercase hex SHA-256 of the encoded
    /// catalog.
    /// </summary>
    internal static InstallationSetAttemptBinding Fixture(string root)
    {
        var members = new List<InstallationSetAttemptMember>();
        foreach (string name in new[] { "a", "b" })
        {
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            string policy = Path.Combine(root, name + ".policy");
            var profile = new RegisteredInstallationProfile(scope, Path.Combine(root, name + ".profile"), policy, new string('a', 64));
            var attempt = new InstallationAttemptBinding("cylavan.installation-attempt-binding.v1", Guid.NewGuid(), new string('a', 64), new string('b', 64), scope, new string('c', 64), new string('d', 64), "1.0.0", new string('e', 64), "2.0.0", 11, "update", "lab", "fixture", new string('f', 64));
            members.Add(new InstallationSetAttemptMember(profile, attempt, Path.Combine(root, name + ".attempt.sqlite"), InstallationAttemptJournal.BindingPin(attempt)));
        }
        // Reversing here is what makes the check on CatalogProfiles[0] versus Members[0].Profile
        // hold, while Members keeps the a, b order that BindingPin accepts; reversed members are
        // denied further down.
        var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), Path.Combine(root, "versions"), "S-1-5-21-1-2-3-1001", members.Select(m => m.Profile).Reverse().ToArray());
        // Hashes the same Encode output that the catalog would store, so replacing this value with
        // zeros must make BindingPin reject the binding.
        string commitment = Convert.ToHexStringLower(SHA256.HashData(InstallationProfileCatalogStore.Encode(catalog, catalog.VersionsRoot, catalog.OwnerSid)));
        return new InstallationSetAttemptBinding("cylavan.installation-set-attempt.v1", Guid.NewGuid(), catalog.InstallationId, commitment, catalog.VersionsRoot, catalog.OwnerSid, catalog.Profiles, members.ToArray());
    }

    /// <summary>
    /// Builds an activation receipt for one member: current is the attempt's from-package at
    /// sequence 10, target copies it with the attempt's target hash, version and sequence, and both
    /// directories sit under VersionsRoot named by package hash. Ordinal must index Members, so
    /// only 0 and 1 exist for the fixture.
    /// </summary>
    internal static ProfileActivationReceipt Activation(InstallationSetAttemptBinding binding, int ordinal)
    {
        InstallationSetAttemptMember member = binding.Members[ordinal];
        InstallationAttemptBinding attempt = member.Attempt;
        var current = new ProfileVersion("cylavan.profile-version.v1", attempt.Scope, member.Profile.PolicyPath, attempt.FromPackageSha256, attempt.FromVersion, 10, Path.Combine(binding.VersionsRoot, attempt.FromPackageSha256));
        var target = current with { PackageSha256 = attempt.TargetPackageSha256, Version = attempt.TargetVersion, Sequence = attempt.Sequence, Directory = Path.Combine(binding.VersionsRoot, attempt.TargetPackageSha256) };
        return new ProfileActivationReceipt("cylavan.profile-activation.v1", attempt.UpdateId, member.AttemptSha256, current, target, "ACTIVATED_CAPTURE_PAUSED");
    }

    /// <summary>
    /// Child-process entry: replays the journal steps up to the requested phase and lets the
    /// failure hook end the process there. Bare phases hook BeginCore, "publication-" phases hook
    /// the first RecordCore, and any other phase runs preparation and an unhooked publication, then
    /// hooks the activation of member 0.
    /// </summary>
    public static void Crash(string phase, string path, string bindingFile)
    {
        var binding = JsonSerializer.Deserialize<InstallationSetAttemptBinding>(File.ReadAllBytes(bindingFile))!;
        Action<string> failure = point =>
        {
            if (phase == point)
            {
                // Exiting inside the hook stops the process before the journal call returns, and
                // 79 is the exit code Run requires from every child.
                Environment.Exit(79);
            }
        };
        if (phase is "reserved" or "before_commit" or "after_commit")
        {
            InstallationSetAttemptJournal.BeginCore(path, binding, () => { }, failure);
        }
        else
        {
            InstallationSetAttemptJournal.BeginCore(path, binding, () => { });
            string pin = InstallationSetAttemptJournal.BindingPin(binding);
            if (phase.StartsWith("publication-", StringComparison.Ordinal))
            {
                // The journal reports its own point name, and the prefix is added so it can match
                // phases such as "publication-after_commit".
                InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => { }, p => failure("publication-" + p));
            }
            else
            {
                InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => { }, null);
                InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 0), () => { }, p => failure("activation-" + p));
            }
        }
        // Reached only if no hook matched the phase, so a misspelled or skipped phase ends in an
        // exception instead of exit code 79.
        throw new Exception("requested journal crash did not terminate");
    }

    /// <summary>
    /// Check throws on false and otherwise records the label. Denied passes only if the action
    /// throws one of the four listed exception types. Any other exception propagates, and a silent
    /// success throws with the label, so both fail the run.
    /// </summary>
    public static object Run()
    {
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-set-attempt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var checks = new List<string>();
        void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        void Denied(Action action, string label)
        {
            try { action(); }
            catch (Exception exception) when (exception is InvalidDataException or IOException or JsonException or SqliteException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // The try's finally removes the whole temporary root, including every database and the
        // binding file, on success or failure.
        try
        {
            InstallationSetAttemptBinding binding = Fixture(root);
            string pin = InstallationSetAttemptJournal.BindingPin(binding);
            string path = Path.Combine(root, "set.sqlite");
            int fresh = 0;
            // fresh counts freshness-callback calls: 1 after preparation. The failing callback
            // further down throws instead of incrementing, so the two later publication calls
            // bring it to 3, which the retry check expects.
            InstallationSetAttemptReceipt prepared = InstallationSetAttemptJournal.BeginCore(path, binding, () => fresh++);
            Check(fresh == 1 && prepared.Status == "PREPARED_NOT_INSTALLED" && prepared.Members.Length == 2 && prepared.InstallAuthorization == "NOT_GRANTED", "actual SQLite preparation binds two distinct tenants/profiles and grants no installation");
            Check(prepared.Binding.CatalogProfiles[0] == binding.CatalogProfiles[0] && binding.CatalogProfiles[0] != binding.Members[0].Profile, "actual catalog byte order is pinned separately from sorted member progress");
            // Snapshot taken so the denied reinitialization can be proven to leave every byte
            // unchanged.
            byte[] original = File.ReadAllBytes(path);
            Denied(() => InstallationSetAttemptJournal.BeginCore(path, binding, () => { }), "existing set attempt cannot be overwritten");
            Check(((ReadOnlySpan<byte>)File.ReadAllBytes(path)).SequenceEqual(original), "denied reinitialization preserves exact original journal bytes");
            Denied(() => InstallationSetAttemptJournal.InspectRecovery(path, new string('0', 64)), "wrong expected group commitment denied");
            // These BindingPin calls take no path, so each malformed binding is rejected before
            // any journal file is touched.
            Denied(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = new[] { binding.Members[0] } }), "omitted catalog member denied before reservation");
            Denied(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = new[] { binding.Members[0], binding.Members[0] } }), "duplicate member cannot replace a registered profile");
            Denied(() => InstallationSetAttemptJournal.BindingPin(binding with { CatalogSha256 = new string('0', 64) }), "changed catalog commitment denied");
            Denied(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = binding.Members.Reverse().ToArray() }), "noncanonical progress order denied");
            Denied(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = new[] { binding.Members[0], binding.Members[1] with { AttemptSha256 = new string('0', 64) } } }), "wrong per-profile attempt commitment denied");
            // RequirePointer returns nothing and signals refusal only by throwing, so reaching the
            // next line is the pass condition recorded by Check(true).
            InstallationSetAttemptJournal.RequirePointer(prepared, binding.Members[0].Profile.Scope, binding.Members[0].AttemptJournal, binding.Members[0].AttemptSha256);
            Check(true, "bound representative journal and pin accepted");
            Denied(() => InstallationSetAttemptJournal.RequirePointer(prepared, binding.Members[0].Profile.Scope, binding.Members[1].AttemptJournal, binding.Members[0].AttemptSha256), "other profile journal cannot authorize representative mutation");
            Denied(() => InstallationSetAttemptJournal.RequirePointer(prepared, binding.Members[0].Profile.Scope, binding.Members[0].AttemptJournal, new string('0', 64)), "different representative attempt pin denied");
            // Nothing has been published yet, so member progress must be refused before the
            // publication record exists.
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 0), () => { }), "activation cannot precede native package evidence record");
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding with { AttemptId = Guid.NewGuid() }, null, null, () => { }), "stale group generation denied during mutation");
            // Throwing from the freshness callback, which runs just before commit, must leave the
            // journal at PREPARED_NOT_INSTALLED, as the next inspection confirms.
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => throw new InvalidDataException("expired")), "freshness failure immediately before commit rolls back publication state");
            Check(InstallationSetAttemptJournal.InspectRecovery(path, pin).Status == "PREPARED_NOT_INSTALLED", "failed publication transaction remains prepared");
            InstallationSetAttemptReceipt publication = InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => fresh++);
            Check(publication.Status == "PACKAGE_VERIFIED_PROFILES_PENDING" && publication.InstallAuthorization == "NOT_GRANTED", "actual publication metadata transaction keeps both activations pending");
            // A second identical publication is accepted as a retry but still calls the freshness
            // callback, which is why fresh reaches 3.
            InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => fresh++);
            Check(fresh == 3, "idempotent publication retry still checks freshness");
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 1), () => { }), "cross-profile activation receipt denied");
            // Only Current.Directory is moved outside VersionsRoot, so the denial rests on that
            // single field.
            ProfileActivationReceipt wrong = Activation(binding, 0) with { Current = Activation(binding, 0).Current with { Directory = Path.Combine(root, "wrong") } };
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, wrong, () => { }), "activation directory outside bound target denied");
            Denied(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 0), () => throw new InvalidDataException("expired")), "activation freshness failure rolls back member progress");
            InstallationSetAttemptReceipt partial = InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 0), () => { });
            Check(partial.Status == "PARTIAL_ACTIVATION_RECOVERY_REQUIRED" && partial.Members[1].Activation is null, "one committed activation is explicitly partial recovery, not completed installation");
            // Re-sending member 0 with a different receipt status returns the same partial status
            // instead of advancing the set.
            Check(InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, Activation(binding, 0) with { Status = "VERSION_VERIFIED_CAPTURE_PAUSED" }, () => { }).Status == partial.Status, "exact profile commit retry normalizes completion status without granting handoff");
            // Recording the second member completes all pointers, yet the status stays short of
            // handoff and authorization stays NOT_GRANTED.
            InstallationSetAttemptReceipt complete = InstallationSetAttemptJournal.RecordCore(path, pin, binding, 1, Activation(binding, 1), () => { });
            Check(complete.Status == "PROFILES_ACTIVATED_HANDOFF_PENDING" && complete.InstallAuthorization == "NOT_GRANTED", "all pointers committed still leave handoff, pause and installer completion pending");

            // A fresh prepared database serves as the clean source that each damaged copy starts
            // from.
            string template = Path.Combine(root, "template.sqlite");
            InstallationSetAttemptJournal.BeginCore(template, binding, () => { });
            string[] corruptions = {
                "CREATE TABLE extra(value TEXT);",
                "CREATE TRIGGER extra AFTER UPDATE ON member BEGIN SELECT 1; END;",
                "DELETE FROM member WHERE ordinal=1;",
                "UPDATE member SET receipt_json='unexpected' WHERE ordinal=0;",
                "UPDATE attempt SET package_verified='bad';",
                "UPDATE attempt SET binding_json=binding_json||' ';",
                "UPDATE attempt SET binding_json=replace(binding_json,'cylavan.installation-set-attempt.v1','unknown');",
                "UPDATE attempt SET binding_json=printf('%.*c',1048577,'x');"
            };
            foreach (string corruption in corruptions)
            {
                // checks.Count grows by two per iteration, through one Denied and one Check, so
                // each copy gets a distinct file name.
                string corrupt = Path.Combine(root, "corrupt" + checks.Count + ".sqlite");
                File.Copy(template, corrupt);
                // Pooling is off so disposing the connection releases the file before its bytes
                // are read and the journal reopens it.
                var cb = new SqliteConnectionStringBuilder { DataSource = corrupt, Pooling = false };
                using (var connection = new SqliteConnection(cb.ToString()))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "PRAGMA ignore_check_constraints=ON;" + corruption;
                    command.ExecuteNonQuery();
                }
                // Captured after the damage so the check can show that a denied inspection writes
                // nothing back.
                byte[] before = File.ReadAllBytes(corrupt);
                Denied(() => InstallationSetAttemptJournal.InspectRecovery(corrupt, pin), "closed recovery rejects altered journal: " + corruption);
                Check(((ReadOnlySpan<byte>)File.ReadAllBytes(corrupt)).SequenceEqual(before), "denied inspection does not repair corrupt database");
            }
            string expired = Path.Combine(root, "expired.sqlite");
            // The freshness failure leaves a reserved file behind, and the next line shows that
            // inspection refuses it instead of treating it as prepared.
            Denied(() => InstallationSetAttemptJournal.BeginCore(expired, binding, () => throw new InvalidDataException("expired")), "preparation freshness failure leaves non-authorizing reservation");
            Denied(() => InstallationSetAttemptJournal.InspectRecovery(expired, pin), "incomplete reserved journal cannot be inspected as prepared");
            string bindingFile = Path.Combine(root, "binding.json");
            // The child reads this file in Crash, so it must exist before any process is started.
            File.WriteAllBytes(bindingFile, JsonSerializer.SerializeToUtf8Bytes(binding));
            foreach (string point in new[] { "reserved", "before_commit", "after_commit", "publication-before_commit", "publication-after_commit", "activation-before_commit", "activation-after_commit" })
            {
                string dbPath = Path.Combine(root, "crash-" + point + ".sqlite");
                // Re-launches the current executable with redirected output. Under the dotnet
                // host, the assembly path must come first so the probe arguments reach this
                // program.
                var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                {
                    start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
                }
                foreach (string a in new[] { "--installation-set-journal-crash", point, dbPath, bindingFile })
                {
                    start.ArgumentList.Add(a);
                }
                using var child = Process.Start(start)!;
                // Waits at most 30 seconds, then kills the whole process tree so a hung child
                // cannot stall the run.
                if (!child.WaitForExit(30000))
                {
                    child.Kill(true);
                    throw new Exception("journal child timed out");
                }
                string stdout = child.StandardOutput.ReadToEnd();
                string stderr = child.StandardError.ReadToEnd();
                // Besides exit code 79, the child must print nothing, so a run that reached a
                // success path or an unhandled exception does not pass.
                Check(child.ExitCode == 79 && stdout == "" && stderr == "", "actual child terminates79 at " + point + " without success output");
                if (point.EndsWith("after_commit", StringComparison.Ordinal))
                {
                    // After a committed crash the journal must show the phase just committed. Bare
                    // points belong to preparation, so they expect PREPARED_NOT_INSTALLED.
                    string expectedAfter = point.StartsWith("activation-", StringComparison.Ordinal) ? "PARTIAL_ACTIVATION_RECOVERY_REQUIRED" : point.StartsWith("publication-", StringComparison.Ordinal) ? "PACKAGE_VERIFIED_PROFILES_PENDING" : "PREPARED_NOT_INSTALLED";
                    Check(InstallationSetAttemptJournal.InspectRecovery(dbPath, pin).Status == expectedAfter, "durable committed phase survives real process termination: " + point);
                }
                else
                {
                    // Before a commit the journal must still show the previous phase: activation
                    // points fall back to publication, and the others to preparation.
                    string expectedBefore = point.StartsWith("activation-", StringComparison.Ordinal) ? "PACKAGE_VERIFIED_PROFILES_PENDING" : "PREPARED_NOT_INSTALLED";
                    try
                    {
                        Check(InstallationSetAttemptJournal.InspectRecovery(dbPath, pin).Status == expectedBefore, "uncommitted phase does not advance after real crash: " + point);
                    }
                    catch (Exception exception) when (exception is InvalidDataException or SqliteException)
                    {
                        checks.Add("unresolved/hot crash journal fails closed without writable recovery: " + point);
                    }
                }
            }
            // On other platforms every native entry point must throw
            // PlatformNotSupportedException, and preparation must not create its file.
            if (!OperatingSystem.IsWindows())
            {
                bool rejected = false;
                try { InstallationSetAttemptJournal.BeginNewWindows(Path.Combine(root, "native.sqlite"), null, Guid.NewGuid(), Array.Empty<InstallationMemberAttemptPointer>()); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Check(rejected && !File.Exists(Path.Combine(root, "native.sqlite")), "native preparation rejects Linux before file reservation");
                rejected = false;
                try { NativeVersionPublisher.PublishWindows(null, "missing", "pin", null, "missing", "pin", "missing", "missing", "sid", "pin"); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Check(rejected, "new journal-bound publication requires native Windows before I/O");
                rejected = false;
                try { NativeVersionActivation.ActivateWindows(null, "missing", "pin", "missing", null, "missing", "pin", "missing", "sid", "pin"); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Check(rejected, "new journal-bound activation requires native Windows before I/O");
            }
            // The fixed strings record that this run used synthetic evidence and real child exits,
            // and that clock, network, handoff and installer steps were not run and no
            // authorization was produced.
            return new { status = "INSTALLATION_SET_JOURNAL_COMPONENT_PASS", checks, evidence = "SYNTHETIC_NOT_NATIVE_EVIDENCE", crash = "ACTUAL_CHILD_EXIT79", clock = "NOT_RUN", network = "NOT_RUN", handoff = "NOT_RUN", installer = "NOT_RUN", authorization = "NONE" };
        }
        finally { Directory.Delete(root, true); }
    }
}
