/*
 * Tests recovery of an interrupted activation across a two-member installation set, using real
 * child processes that crash around a state-store commit. Request builds the recovery request with
 * member paths laid out under a temp root, and Run checks that its encoding is pinned to the
 * recorded set binding and refuses altered copies. Run then publishes the set journal with no
 * member progress and seeds each state store with its parent version. It launches a child that
 * runs Crash before and then after the commit of member 0. Afterwards it checks that the committed
 * receipt can be recovered and that the journal can then be advanced for both members. The temp
 * root is deleted whether Run passes or throws.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;

/// <summary>
/// Request is also reused by the handoff recovery checks to get the same per-member paths.
/// </summary>
internal static class InstallationActivationRecoveryChecks
{
    /// <summary>
    /// Builds the activation recovery request for a set attempt, with every member file under root
    /// in the same layout as the other installation checks; the callers create the set journal,
    /// configuration and state stores at these paths.
    /// </summary>
    internal static InstallationActivationRecoveryRequest Request(InstallationSetAttemptBinding binding, string root)
    {
        // Member i gets indexed state, configuration, manifest and signature paths, while
        // release.der and staged are shared; manifest and receipt hashes, and the attempt journal,
        // come from the recorded attempt.
        var members = binding.Members.Select((m, i) => new InstallationSetupMember(
            m.Profile.ProfilePath, Path.Combine(root, $"state{i}.sqlite"), Path.Combine(root, $"configuration{i}.sqlite"),
            Path.Combine(root, "release.der"), Path.Combine(root, $"manifest{i}.json"), m.Attempt.ManifestSha256,
            Path.Combine(root, $"sig{i}"), m.Attempt.ReceiptSha256, m.AttemptJournal, Path.Combine(root, "staged"))).ToArray();
        // The target package hash is taken from Members[0] alone, so the binding needs at least
        // one member; the fourth argument is a fixed filler value.
        var update = new InstallationSetupRequest("cylavan.setup-request.v1", binding.AttemptId, binding.VersionsRoot, binding.OwnerSid,
            new string('a', 64), Path.Combine(root, "package.zip"), binding.Members[0].Attempt.TargetPackageSha256,
            Path.Combine(root, "set.sqlite"), members);
        // The recovery request carries the set binding pin computed from the same binding, which
        // RequireBinding later compares.
        return new("cylavan.activation-recovery.v1", update, InstallationSetAttemptJournal.BindingPin(binding));
    }

    /// <summary>
    /// Child for --activation-recovery-crash: commits the fixture activation into the state store
    /// at output and exits 79 just before or just after the commit.
    /// </summary>
    public static void Crash(string phase, string output, string fixture)
    {
        var activation = JsonSerializer.Deserialize<ProfileActivationReceipt>(File.ReadAllBytes(fixture))!;
        // Only the callback that matches phase exits the process, so "before_commit" stops the
        // child before the store commits and "after_commit" stops it afterwards.
        ProfileVersionStore.Commit(output, activation.Previous, activation.Current, activation.UpdateId, activation.BindingSha256,
            () => { if (phase == "before_commit") Environment.Exit(79); }, () => { if (phase == "after_commit") Environment.Exit(79); });
        // Reached only when neither callback exited, for example when phase is some other string.
        throw new Exception("activation crash did not terminate");
    }

    public static object Run()
    {
        var checks = new List<string>();
        // A failed check throws with its label and ends the run; passing labels are collected for
        // the returned summary.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Only InvalidDataException, IOException or JsonException counts as a denial; any other
        // exception propagates, and a normal return fails with the label.
        void Denied(Action action, string label)
        {
            try { action(); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Relaunches the current executable with the crash flag; when the host is dotnet, the
        // assembly path has to come first.
        void CrashChild(string phase, string output, string fixture)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            foreach (var argument in new[] { "--activation-recovery-crash", phase, output, fixture }) start.ArgumentList.Add(argument);
            using var child = Process.Start(start)!;
            // Both output streams are drained asynchronously before waiting, so a child that fills
            // a pipe cannot block its own exit.
            var stdout = child.StandardOutput.ReadToEndAsync(); var stderr = child.StandardError.ReadToEndAsync();
            // After 30 seconds the whole process tree is killed and the run fails.
            if (!child.WaitForExit(30000)) { child.Kill(true); child.WaitForExit(); throw new Exception("owned activation child timed out"); }
            // The child must end with the 79 that Crash uses and write nothing, which shows it
            // stopped inside the commit callback and not through an error.
            Check(child.ExitCode == 79 && stdout.Result.Length == 0 && stderr.Result.Length == 0, "actual portable child exit79 at " + phase);
        }
        // A unique directory per run keeps stores from earlier runs out of the way; the finally
        // block removes it recursively.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-activation-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var binding = InstallationSetAttemptChecks.Fixture(root);
            var pin = InstallationSetAttemptJournal.BindingPin(binding);
            var request = Request(binding, root);
            var raw = InstallationActivationRecovery.Encode(request);
            Check(InstallationActivationRecovery.Decode(raw, Hash(raw)).SetBindingSha256 == pin, "closed activation recovery request pins the recorded set");
            // RequireBinding throws on any mismatch, so the Check(true) after it records only
            // success.
            InstallationActivationRecovery.RequireBinding(request, binding);
            Check(true, "update request matches every recorded member profile, attempt journal and target package");
            Denied(() => InstallationActivationRecovery.Decode(raw, new string('0', 64)), "wrong recovery document hash denied");
            // Appending one space byte and rehashing gives a pin that matches but a document that
            // is no longer canonical.
            byte[] spaced = [.. raw, 32];
            Denied(() => InstallationActivationRecovery.Decode(spaced, Hash(spaced)), "hash matching noncanonical recovery request denied");
            // [..^1] drops the last character of the JSON text, which the appended text treats as
            // the closing brace, and adds an extra Grant member.
            var unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw)[..^1] + ",\"Grant\":true}");
            Denied(() => InstallationActivationRecovery.Decode(unknown, Hash(unknown)), "unknown recovery grant field denied");
            // One byte over 1 MiB, all zeros, is not valid JSON, so passing the check requires a
            // rejection before decoding.
            var large = new byte[1024 * 1024 + 1];
            Denied(() => InstallationActivationRecovery.Decode(large, Hash(large)), "oversized recovery request denied before decoding");
            Denied(() => InstallationActivationRecovery.RequireBinding(request with { SetBindingSha256 = new string('0', 64) }, binding), "another set commitment denied");
            Denied(() => InstallationActivationRecovery.RequireBinding(request, binding with { AttemptId = Guid.NewGuid() }), "another installation attempt denied");
            // ToArray copies the members, so replacing member 1's journal leaves the original
            // request unchanged.
            var changed = request.Update.Members.ToArray();
            changed[1] = changed[1] with { AttemptJournal = Path.Combine(root, "other.attempt.sqlite") };
            Denied(() => InstallationActivationRecovery.RequireBinding(request with { Update = request.Update with { Members = changed } }, binding),
                "substituted member attempt journal denied");
            Denied(() => InstallationActivationRecovery.RequireBinding(request with { Update = request.Update with { TargetPackageSha256 = new string('0', 64) } }, binding),
                "another target package denied");

            // The set journal is published but no member is activated yet; each state store holds
            // its parent version.
            var journal = request.Update.SetAttemptJournal;
            // Null member index and activation record the set as started with no member activated.
            InstallationSetAttemptJournal.BeginCore(journal, binding, () => { });
            InstallationSetAttemptJournal.RecordCore(journal, pin, binding, null, null, () => { });
            var activations = new[] { InstallationSetAttemptChecks.Activation(binding, 0), InstallationSetAttemptChecks.Activation(binding, 1) };
            var states = request.Update.Members.Select(m => m.StatePath).ToArray();
            for (var i = 0; i < 2; i++) ProfileVersionStore.InitializeNew(states[i], activations[i].Previous);
            var fixture = Path.Combine(root, "activation.json");
            // The fixture holds member 0's activation, which the child process reads and commits.
            File.WriteAllBytes(fixture, JsonSerializer.SerializeToUtf8Bytes(activations[0]));
            var a = activations[0];
            CrashChild("before_commit", states[0], fixture);
            // After the early crash, no recoverable receipt exists and the stored version is still
            // the parent.
            Check(ProfileVersionStore.InspectRecoverableActivation(states[0], a.Previous, a.Current, a.UpdateId, a.BindingSha256) is null
                && ProfileVersionStore.Read(states[0], a.Previous.Scope, a.Previous.PolicyPath) == a.Previous,
                "crash before activation commit leaves the parent version without a receipt");
            // The second crash reuses the same state store, which still holds the parent after the
            // first one.
            CrashChild("after_commit", states[0], fixture);
            var recovered = ProfileVersionStore.InspectRecoverableActivation(states[0], a.Previous, a.Current, a.UpdateId, a.BindingSha256);
            // The state store now holds the exact receipt, while the set journal still shows
            // member 0 as not activated.
            Check(recovered == a && InstallationSetAttemptJournal.InspectRecovery(journal, pin).Members[0].Activation is null,
                "crash after activation commit leaves the exact receipt ahead of set journal progress");
            var other = activations[1];
            Denied(() => ProfileVersionStore.InspectRecoverableActivation(states[0], other.Previous, other.Current, other.UpdateId, other.BindingSha256),
                "another member's activation cannot be recovered from this state");
            Denied(() => ProfileVersionStore.InspectRecoverableActivation(states[0], a.Previous, a.Current, a.UpdateId, new string('0', 64)),
                "committed activation under another attempt pin denied");
            // This overload takes one callback; committing the same activation again returns the
            // stored receipt.
            Check(ProfileVersionStore.Commit(states[0], a.Previous, a.Current, a.UpdateId, a.BindingSha256, () => { }) == a,
                "retried activation after the committed crash returns the recorded receipt");
            // The recovered receipt, not a new commit, is what advances the journal for member 0.
            var progressed = InstallationSetAttemptJournal.RecordCore(journal, pin, binding, 0, recovered, () => { });
            Check(progressed.Members[0].Activation == a && progressed.Members[1].Activation is null, "set journal records the recovered activation for its member only");
            ProfileVersionStore.Commit(states[1], other.Previous, other.Current, other.UpdateId, other.BindingSha256, () => { });
            InstallationSetAttemptJournal.RecordCore(journal, pin, binding, 1, other, () => { });
            // Throws unless every member in the journal has an activation recorded.
            InstallationSetupHandoff.RequireActivated(InstallationSetAttemptJournal.InspectRecovery(journal, pin));
            Check(true, "resumed set reaches full two-profile activation");
            if (!OperatingSystem.IsWindows())
            {
                var refused = false;
                // The request path does not exist, so a refusal counts only if it is
                // PlatformNotSupportedException.
                try { InstallationActivationRecovery.RecoverWindows(Path.Combine(root, "missing.json"), Hash(raw)); }
                catch (PlatformNotSupportedException) { refused = true; }
                Check(refused, "native activation recovery rejects Linux before request IO");
            }
            // The summary lists the passed labels and reports that native publication did not run
            // and nothing was authorized.
            return new { checks, childCrashes = 2, output = "FIXTURE_ONLY_NOT_NATIVE_ACTIVATION", nativePublication = "NOT_RUN", installAuthorization = "NOT_GRANTED", captureAuthorization = "NOT_GRANTED" };
        }
        finally { Directory.Delete(root, true); }
    }
}
