/*
 * Tests recovery of a set handoff that stopped after promoting the configuration of only the first
 * of two members. Run builds that state on disk: it re-pins the attempts to a fresh release key,
 * records both activations in the set journal and prepares each member's configuration, acceptance
 * journal and state stores. It promotes only member 0 and then checks the closed recovery request.
 * It checks that each member's configuration is recognized, as promoted or as not yet promoted,
 * only against its own attempt and successor journal. It then promotes member 1 and publishes the
 * global receipt through WriteOrRecover. Retries, conflicting files and child-process crashes must
 * each leave the receipt bytes unchanged.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Updates;

/// <summary>
/// Proves that an interrupted set handoff is recovered from its durable inputs: the closed request
/// binds the recorded set, promoted and unpromoted member configurations are both recognized, and
/// the global receipt is published or recovered without a second address.
/// </summary>
internal static class InstallationHandoffRecoveryChecks
{
    /// <summary>
    /// Lowercase hex SHA-256 of the given bytes, used as a document pin.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Child for --handoff-recovery-crash: the same receipt publication crash as the setup handoff.</summary>
    public static void Crash(string phase, string output, string fixture) =>
        CylaVan.Probe.InstallationSetupHandoffChecks.Crash(phase, output, fixture);

    public static object Run()
    {
        var checks = new List<string>();
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Same rule as the activation checks: only InvalidDataException, IOException or
        // JsonException counts as a denial.
        void Denied(Action action, string label)
        {
            try { action(); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        void CrashChild(string phase, string output, string fixture)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            foreach (var argument in new[] { "--handoff-recovery-crash", phase, output, fixture }) start.ArgumentList.Add(argument);
            using var child = Process.Start(start)!;
            // Streams are drained before waiting so a full pipe cannot stall the child.
            var stdout = child.StandardOutput.ReadToEndAsync(); var stderr = child.StandardError.ReadToEndAsync();
            if (!child.WaitForExit(30000)) { child.Kill(true); child.WaitForExit(); throw new Exception("owned handoff child timed out"); }
            // Exit code 79 with no output is the only accepted crash result.
            Check(child.ExitCode == 79 && stdout.Result.Length == 0 && stderr.Result.Length == 0, "actual portable child exit79 at " + phase);
        }
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-handoff-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // This run's release key signs the configuration commits and the acceptance journals,
            // and its pin replaces the fixture's.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var handoff0 = InstallationSetResolutionChecks.Fixture(root);
            // Every member attempt is re-pinned to this run's release key, as the configuration
            // commits below are signed with it.
            var binding = handoff0.Attempt.Binding with { Members = handoff0.Attempt.Binding.Members.Select(m =>
            {
                // Changing the attempt changes its pin, so AttemptSha256 is recomputed here; the
                // set pin on the next statement is taken after this, so it covers the re-pinned
                // members.
                var attempt = m.Attempt with { TrustedPublicKeySha256 = ProfileConfigurationStore.PublicKeyPin(key) };
                return m with { Attempt = attempt, AttemptSha256 = InstallationAttemptJournal.BindingPin(attempt) };
            }).ToArray() };
            var pin = InstallationSetAttemptJournal.BindingPin(binding);
            // Only the update part is used, for its journal and per-member store paths.
            var update = InstallationActivationRecoveryChecks.Request(binding, root).Update;
            InstallationSetAttemptJournal.BeginCore(update.SetAttemptJournal, binding, () => { });
            InstallationSetAttemptJournal.RecordCore(update.SetAttemptJournal, pin, binding, null, null, () => { });
            // After the loop, last holds the journal receipt that has both activations recorded.
            InstallationSetAttemptReceipt last = null!;
            var configurations = new List<(ProfileUpdateConfiguration Previous, ProfileUpdateConfiguration Current)>();
            for (var i = 0; i < 2; i++)
            {
                var member = binding.Members[i];
                var activation = InstallationSetAttemptChecks.Activation(binding, i);
                // Each recording returns the journal's updated receipt, so by the end of the loop
                // every member shows as activated.
                last = InstallationSetAttemptJournal.RecordCore(update.SetAttemptJournal, pin, binding, i, activation, () => { });
                var previous = handoff0.Members[i].Receipt.Previous with { ReleaseKeySha256 = ProfileConfigurationStore.PublicKeyPin(key) };
                // Current takes the same key pin as previous so the commit signed with key can
                // move from one to the other.
                var current = handoff0.Members[i].Receipt.Current with { ReleaseKeySha256 = previous.ReleaseKeySha256 };
                configurations.Add((previous, current));
                // Each member starts from its previous configuration, an acceptance journal for
                // the current context and a state store already committed to its activation.
                ProfileConfigurationStore.InitializeNew(update.Members[i].ConfigurationPath, previous, () => { });
                UpdateAcceptanceJournal.Initialize(current.JournalPath, current.Context, key, null);
                ProfileVersionStore.InitializeNew(update.Members[i].StatePath, activation.Previous, null);
                ProfileVersionStore.Commit(update.Members[i].StatePath, activation.Previous, activation.Current, member.Attempt.UpdateId, member.AttemptSha256, () => { });
            }
            // Commits member i's configuration from previous to current under its attempt, signed
            // with key, and returns the handoff receipt.
            ConfigurationHandoffReceipt Promote(int i) => ProfileConfigurationStore.Commit(update.Members[i].ConfigurationPath, configurations[i].Previous,
                configurations[i].Current, binding.Members[i].Attempt.UpdateId, binding.Members[i].AttemptSha256, key, () => { });
            // Only the first member is promoted: the handoff was interrupted between the two.
            var promoted = new List<InstallationSetHandoffMember> { new(binding.Members[0].Profile.ProfilePath, update.Members[0].ConfigurationPath, Promote(0)) };
            // Each handoff entry names the member profile and the journal of its current
            // configuration, which RequireConfiguration later uses as the next journal path.
            var plan = new InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1", update, Path.Combine(root, "handoff.json"),
                configurations.Select((c, i) => new InstallationSetupHandoffMember(binding.Members[i].Profile.ProfilePath, c.Current.JournalPath)).ToArray());
            var request = new InstallationHandoffRecoveryRequest("cylavan.handoff-recovery.v1", plan, pin);
            var raw = InstallationHandoffRecovery.Encode(request);
            Check(InstallationHandoffRecovery.Decode(raw, Hash(raw)).SetBindingSha256 == pin, "closed handoff recovery request pins the recorded set");
            InstallationHandoffRecovery.RequireBinding(request, binding);
            Check(true, "handoff request binds every recorded member in its exact spelling");
            Denied(() => InstallationHandoffRecovery.Decode(raw, new string('0', 64)), "wrong recovery document hash denied");
            byte[] spaced = [.. raw, 32];
            Denied(() => InstallationHandoffRecovery.Decode(spaced, Hash(spaced)), "hash matching noncanonical recovery request denied");
            var unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw)[..^1] + ",\"Grant\":true}");
            Denied(() => InstallationHandoffRecovery.Decode(unknown, Hash(unknown)), "unknown recovery grant field denied");
            var large = new byte[1024 * 1024 + 1];
            Denied(() => InstallationHandoffRecovery.Decode(large, Hash(large)), "oversized recovery request denied before decoding");
            Denied(() => InstallationHandoffRecovery.RequireBinding(request with { SetBindingSha256 = new string('0', 64) }, binding), "another set commitment denied");
            Denied(() => InstallationHandoffRecovery.RequireBinding(request, binding with { AttemptId = Guid.NewGuid() }), "another installation attempt denied");
            // Only the case of the first profile path changes, so the check passes only if
            // spelling is compared exactly.
            Denied(() => InstallationHandoffRecovery.RequireHandoffSpelling(request with { Handoff = plan with { Handoffs =
                [plan.Handoffs[0] with { ProfilePath = plan.Handoffs[0].ProfilePath.ToUpperInvariant() }, plan.Handoffs[1]] } }, binding),
                "differently spelled handoff member denied");
            for (var i = 0; i < 2; i++)
            {
                var activation = last.Members[i].Activation!;
                var member = binding.Members[i];
                // ReadRecovery reads the configuration store as it is, promoted or not, against
                // the activation recorded for this member.
                var state = ProfileConfigurationStore.ReadRecovery(update.Members[i].ConfigurationPath, activation.Previous, activation.Current,
                    member.Attempt.UpdateId, member.AttemptSha256);
                InstallationHandoffRecovery.RequireConfiguration(state, member, activation, plan.Handoffs[i].NextJournalPath);
                // Promotion is present for member 0 only, matching the interrupted state set up
                // above.
                Check((state.Promotion is not null) == (i == 0), "interrupted handoff recognizes " + (i == 0 ? "promoted" : "unpromoted") + " member configuration");
                Check(ProfileVersionStore.InspectRecoverableActivation(update.Members[i].StatePath, activation.Previous, activation.Current,
                    member.Attempt.UpdateId, member.AttemptSha256) == activation, "recorded activation still matches member state " + i);
                // 1 - i picks the other member, so each configuration is tried against the wrong
                // attempt.
                Denied(() => InstallationHandoffRecovery.RequireConfiguration(state, binding.Members[1 - i], activation, plan.Handoffs[i].NextJournalPath),
                    "another member attempt cannot recover this configuration " + i);
            }
            var promotedState = ProfileConfigurationStore.ReadRecovery(update.Members[0].ConfigurationPath, last.Members[0].Activation!.Previous,
                last.Members[0].Activation!.Current, binding.Members[0].Attempt.UpdateId, binding.Members[0].AttemptSha256);
            // Member 0's promoted state is tried against member 1's next journal path.
            Denied(() => InstallationHandoffRecovery.RequireConfiguration(promotedState, binding.Members[0], last.Members[0].Activation!, plan.Handoffs[1].NextJournalPath),
                "promotion toward another successor journal denied");

            // Recovery resumes with the unpromoted member, then publishes the global receipt.
            promoted.Add(new(binding.Members[1].Profile.ProfilePath, update.Members[1].ConfigurationPath, Promote(1)));
            // The receipt carries the set pin, the final journal receipt and both promotions; its
            // status fields record a paused capture and no install grant.
            var handoff = new InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1", pin, last, [.. promoted], "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
            var receipt = InstallationSetupHandoff.EncodeReceipt(handoff);
            // fresh counts calls to the freshness callback: the run requires at least three on the
            // first write and exactly two on a retry.
            var fresh = 0;
            InstallationSetupHandoff.WriteOrRecover(plan.ReceiptPath, handoff, () => fresh++);
            Check(fresh >= 3 && InstallationSetupHandoff.Inspect(plan.ReceiptPath, Hash(receipt)).InstallAuthorization == "NOT_GRANTED",
                "recovered global receipt records the full promoted set and grants no install");
            fresh = 0;
            InstallationSetupHandoff.WriteOrRecover(plan.ReceiptPath, handoff, () => fresh++);
            // The retry must leave the file byte for byte equal to the encoded receipt.
            Check(fresh == 2 && File.ReadAllBytes(plan.ReceiptPath).AsSpan().SequenceEqual(receipt), "exact lost-response retry is read-only and rechecks freshness");
            // The callback throwing InvalidDataException must stop the retry, and the exception
            // must reach Denied.
            Denied(() => InstallationSetupHandoff.WriteOrRecover(plan.ReceiptPath, handoff, () => throw new InvalidDataException("expired")),
                "expired freshness callback prevents receipt retry");
            var conflict = Path.Combine(root, "conflict.json");
            // An existing file with one extra trailing space is not the canonical receipt, so
            // WriteOrRecover must refuse it.
            byte[] conflicting = [.. receipt, 32];
            File.WriteAllBytes(conflict, conflicting);
            Denied(() => InstallationSetupHandoff.WriteOrRecover(conflict, handoff, () => { }), "noncanonical existing receipt cannot be replaced");
            Check(File.ReadAllBytes(conflict).AsSpan().SequenceEqual(conflicting), "refused recovery preserves conflicting bytes");
            var fixture = Path.Combine(root, "fixture.json");
            File.WriteAllBytes(fixture, receipt);
            foreach (var phase in new[] { "reserved", "after_flush" })
            {
                var path = Path.Combine(root, "crash-" + phase + ".json");
                // The crash child writes toward path, and the bytes it leaves are taken as the
                // baseline for the retry.
                CrashChild(phase, path, fixture);
                var before = File.ReadAllBytes(path);
                // A crash at "reserved" leaves a reservation the retry must refuse; after
                // "after_flush" the retry must succeed; in both cases the bytes must not change.
                if (phase == "reserved") Denied(() => InstallationSetupHandoff.WriteOrRecover(path, handoff, () => { }), "empty crash reservation refuses implicit repair");
                else InstallationSetupHandoff.WriteOrRecover(path, handoff, () => { });
                Check(File.ReadAllBytes(path).AsSpan().SequenceEqual(before), "actual " + phase + " crash retry preserves receipt bytes");
            }
            // Comparing the JSON serializations shows that nothing in this run changed the set
            // journal after the last activation was recorded.
            Check(JsonSerializer.Serialize(InstallationSetAttemptJournal.InspectRecovery(update.SetAttemptJournal, pin)) == JsonSerializer.Serialize(last),
                "handoff recovery never rewrites group progress");
            if (!OperatingSystem.IsWindows())
            {
                var refused = false;
                // The request file does not exist, so only PlatformNotSupportedException counts as
                // a refusal.
                try { InstallationHandoffRecovery.RecoverWindows(Path.Combine(root, "missing.json"), Hash(raw)); }
                catch (PlatformNotSupportedException) { refused = true; }
                Check(refused, "native handoff recovery rejects Linux before request IO");
            }
            // The summary reports the two crash children, that the native successor did not run
            // and that nothing was authorized.
            return new { checks, childCrashes = 2, output = "FIXTURE_ONLY_NOT_NATIVE_HANDOFF", nativeSuccessor = "NOT_RUN", installAuthorization = "NOT_GRANTED", captureAuthorization = "NOT_GRANTED" };
        }
        finally { Directory.Delete(root, true); }
    }
}
