/*
 * Builds a throwaway two-member installation fixture under a fresh temp directory and walks it
 * through set-attempt journaling, per-profile configuration and state commits, setup handoff and
 * marker resolution. It then tests completion recovery: request encoding and decoding, commitment
 * and output-alias checks, held evidence, repeatable writes and real crash faults in child
 * processes. Run records each passed expectation's label and throws on the first failure. Crash is
 * what a spawned child runs; the parent requires it to exit with code 79 and print nothing. Order
 * matters: the prepared receipt must exist before evidence can be held, and the active marker must
 * exist before the child removes it.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using CylaVan.Installer;
using Ralbevia.Updates;
using Ralbevia.Foundation;
using CylaVan.Windows;
using System.Reflection;
using System.Text.Json;
/// <summary>Proves resumable completion and true duplicate-clear denial.</summary>
internal static class InstallationCompletionRecoveryChecks
{
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, used for every document commitment that is compared
    /// against a pin here.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Child-process entry. For "after_fixture_global_unlink" it deletes the active-attempt file
    /// under the fixture's versions root and exits 79 without writing any output. For any other
    /// phase it starts WriteNew and exits 79 once the progress hook reports a point equal to the
    /// phase.
    /// </summary>
    public static void Crash(string phase, string output, string fixture)
    {
        // The null-forgiving operator means a fixture that deserializes to null only fails later,
        // as a NullReferenceException.
        var fixtureFinal = JsonSerializer.Deserialize<
            InstallationSetCompletionReceipt>(File.ReadAllBytes(fixture))!;
        if (phase == "after_fixture_global_unlink")
        {
            File.Delete(InstallationActiveAttemptStore.ActivePath(
                fixtureFinal.Resolution.Handoff.Attempt.Binding.VersionsRoot));
            Environment.Exit(79);
        }
        InstallationSetCompletion.WriteNew(output,
            fixtureFinal, () => { },
            point => { if (point == phase) Environment.Exit(79); });
        // Reached only if WriteNew returned without ever reporting the phase. The child then exits
        // non-79 with stderr output, which fails the parent's check.
        throw new Exception("completion crash did not terminate");
    }

    /// <summary>
    /// Returns an anonymous summary holding the passed labels and fixed status strings. The temp
    /// root is deleted in the finally block whether a check passes or throws.
    /// </summary>
    public static object Run()
    {
        var checks = new List<string>();
        // Throws with the label on false. Calls of Check(true, ...) record that the preceding call
        // returned without throwing.
        void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only when the action throws an IOException, InvalidDataException, JsonException
        // or UnauthorizedAccessException. Other exception types fail the filter and escape
        // unchanged, and returning normally throws the label.
        void Catches(Action action, string label)
        {
            try { action(); }
            catch (Exception ex) when (
                ex is IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException)
            { checks.Add(label); return; }
            throw new Exception(label);
        }
        // Re-launches the current executable with the crash flag, phase, output and fixture
        // arguments. When the host is the dotnet launcher, the assembly path goes first so the
        // launcher runs this probe.
        void CrashChild(string phase, string output, string fixture)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            foreach (var argument in new[]
                { "--completion-recovery-crash", phase, output, fixture })
                start.ArgumentList.Add(argument);
            using var child = Process.Start(start)!;
            // Both pipes are drained asynchronously before waiting, so a child that fills a pipe
            // buffer cannot block forever.
            var stdout = child.StandardOutput.ReadToEndAsync();
            var stderr = child.StandardError.ReadToEndAsync();
            // Allows up to 30,000 ms, which is 30 seconds.
            if (!child.WaitForExit(30000))
            {
                // Kills the whole process tree, then waits for it to end before reporting the
                // timeout.
                child.Kill(true);
                child.WaitForExit();
                throw new Exception("owned completion child timeout");
            }
            // A deliberate crash must give exactly code 79 with empty stdout and stderr. Any
            // exception text the child writes makes this check fail.
            Check(child.ExitCode == 79 && stdout.Result.Length == 0
                && stderr.Result.Length == 0,
                "actual portable child exit79 at " + phase);
        }

        // The GUID in "N" format keeps concurrent runs from sharing a root.
        var root = Path.Combine(Path.GetTempPath(),
            "ralbevia-completion-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // This one P-256 key supplies the trusted-key pin in each member attempt, the
            // release-key pins, the journal initialization and the later readback. That keeps
            // every pin and signature in agreement.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var handoff = InstallationSetResolutionChecks.Fixture(root);
            // Each member attempt gets the key's pin, and AttemptSha256 is recomputed over the
            // changed attempt so the member's pin still matches its attempt.
            var binding = handoff.Attempt.Binding with
            {
                Members = handoff.Attempt.Binding.Members.Select(m =>
                {
                    var attempt = m.Attempt with
                    {
                        TrustedPublicKeySha256 =
                            ProfileConfigurationStore.PublicKeyPin(key)
                    };
                    return m with
                    {
                        Attempt = attempt,
                        AttemptSha256 = InstallationAttemptJournal.BindingPin(attempt)
                    };
                }).ToArray()
            };
            var update = InstallationActivationRecoveryChecks.Request(
                binding, root).Update;
            // The set journal is begun, then a set-level record is made with no member index or
            // activation before any per-member record.
            InstallationSetAttemptJournal.BeginCore(
                update.SetAttemptJournal, binding, () => { });
            InstallationSetAttemptJournal.RecordCore(
                update.SetAttemptJournal,
                InstallationSetAttemptJournal.BindingPin(binding),
                binding, null, null, () => { });

            InstallationSetAttemptReceipt? finalAttempt = null;
            var members = new List<InstallationSetHandoffMember>();
            // Only members 0 and 1 are processed, so the binding must have at least two members.
            // The pauses below also assume exactly two.
            for (var i = 0; i < 2; i++)
            {
                var member = binding.Members[i];
                var activation = InstallationSetAttemptChecks.Activation(binding, i);
                // Each iteration overwrites finalAttempt, so the handoff carries the receipt
                // recorded after member 1.
                finalAttempt = InstallationSetAttemptJournal.RecordCore(
                    update.SetAttemptJournal,
                    InstallationSetAttemptJournal.BindingPin(binding),
                    binding, i, activation, () => { });
                // Satisfy the named setup paths with the handoff's decisive
                // actual configuration and state receipts for this profile.
                var previous = handoff.Members[i].Receipt.Previous with
                {
                    ReleaseKeySha256 =
                        ProfileConfigurationStore.PublicKeyPin(key)
                };
                // The transition copies the previous receipt's key pin so that both sides of the
                // commit name the same release key.
                var transition = handoff.Members[i].Receipt.Current with
                {
                    ReleaseKeySha256 = previous.ReleaseKeySha256
                };
                // Configuration is initialized, the acceptance journal is initialized with the
                // key, and then configuration is committed. State is initialized, committed and
                // verified. Both commits are tied to the member's UpdateId and AttemptSha256.
                ProfileConfigurationStore.InitializeNew(
                    update.Members[i].ConfigurationPath, previous, () => { });
                UpdateAcceptanceJournal.Initialize(transition.JournalPath,
                    transition.Context, key, null);
                var configuration = ProfileConfigurationStore.Commit(
                    update.Members[i].ConfigurationPath, previous, transition,
                    member.Attempt.UpdateId, member.AttemptSha256,
                    key, () => { });
                ProfileVersionStore.InitializeNew(
                    update.Members[i].StatePath, activation.Previous, null);
                ProfileVersionStore.Commit(update.Members[i].StatePath,
                    activation.Previous, activation.Current,
                    member.Attempt.UpdateId, member.AttemptSha256, () => { });
                ProfileVersionStore.VerifyCompletion(update.Members[i].StatePath,
                    activation.Previous, activation.Current,
                    member.Attempt.UpdateId, member.AttemptSha256, () => { });
                // Each handoff member pairs the profile and configuration paths with the committed
                // configuration receipt returned above.
                members.Add(new InstallationSetHandoffMember(member.Profile.ProfilePath,
                    update.Members[i].ConfigurationPath, configuration));
            }
            // The handoff pins the binding, carries the last attempt receipt and leaves capture as
            // NOT_GRANTED.
            var decisiveHandoff = new InstallationSetHandoffReceipt(
                "cylavan.installation-set-handoff.v1",
                InstallationSetAttemptJournal.BindingPin(binding),
                finalAttempt!, [.. members],
                "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
            // The receipt path lives under the temp root. Each setup member pairs a profile path
            // with its current acceptance journal path.
            var handoffRequest = new InstallationSetupHandoffRequest(
                    "cylavan.setup-handoff-request.v1", update,
                    Path.Combine(root, "handoff.json"),
                    [.. members.Select(m => new InstallationSetupHandoffMember(
                        m.ProfilePath, m.Receipt.Current.JournalPath))]);
            // The encoded bytes are hashed for the resolution request, which ties the resolution
            // to this exact handoff encoding.
            var handoffRaw = InstallationSetupHandoff.EncodeReceipt(decisiveHandoff);
            InstallationSetupHandoff.WriteNew(handoffRequest.ReceiptPath,
                decisiveHandoff, () => { });
            var resolutionRequest = new InstallationResolutionRecoveryRequest(
                "cylavan.resolution-recovery.v1", handoffRequest,
                decisiveHandoff.SetAttemptSha256, Hash(handoffRaw));
            // Builds one marker-resolution receipt per member index from the expected pause for
            // that index.
            var pauses = Enumerable.Range(0, 2).Select(i =>
            {
                var pause = InstallationSetMarkerResolution.ExpectedPause(
                    decisiveHandoff, i);
                return new MarkerResolutionReceipt(
                    "cylavan.marker-resolution.v1",
                    pause.UpdateId, pause.BindingSha256, pause,
                    "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED", "NOT_GRANTED",
                    "NOT_GRANTED");
            }).ToArray();
            var resolution = new InstallationSetResolutionReceipt(
                "cylavan.installation-set-resolution.v1",
                resolutionRequest.HandoffSha256, decisiveHandoff, pauses,
                "ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE",
                "NOT_GRANTED", "NOT_GRANTED");
            var resolutionRaw = InstallationSetMarkerResolution.Encode(resolution);
            // The prepared receipt is derived from the resolution. The recovery request pins the
            // hashes of both encodings separately.
            var prepared = InstallationSetCompletion.Create(
                resolution, "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED");
            var preparedRaw = InstallationSetCompletion.Encode(prepared);
            var request = new InstallationCompletionRecoveryRequest(
                "cylavan.completion-recovery.v1", resolutionRequest,
                Hash(resolutionRaw), Hash(preparedRaw));
            var raw = InstallationCompletionRecovery.Encode(request);
            // A round trip with the correct hash must give back the same prepared commitment.
            Check(InstallationCompletionRecovery.Decode(raw,
                Hash(raw)).PreparedSha256 == request.PreparedSha256,
                "closed completion recovery independently pins resolution and prepared evidence");
            InstallationCompletionRecovery.RequireResolution(request, resolution);
            Check(true, "actual two-profile group/config/state/successor metadata matches completion plan");
            // A well-formed 64-character hash that is not the document's own must be refused.
            Catches(() => InstallationCompletionRecovery.Decode(raw, new string('0', 64)),
                "wrong completion document hash denied");
            // A trailing space yields bytes whose own hash is supplied, so only a canonical-form
            // check can reject them.
            var spaced = raw.Concat(" "u8.ToArray()).ToArray();
            Catches(() => InstallationCompletionRecovery.Decode(spaced, Hash(spaced)),
                "hash matching noncanonical completion request denied");
            // Drops the final character and appends a Grant member with a closing brace. The extra
            // property must be rejected even though the hash matches.
            var unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw)[..^1]
                + ",\"Grant\":true}");
            Catches(() => InstallationCompletionRecovery.Decode(unknown, Hash(unknown)),
                "unknown completion grant denied");
            // Holds 1,048,577 bytes, one more than 1 MiB. Per the label, it is meant to be refused
            // by size before any parse.
            var large = new byte[1024 * 1024 + 1];
            Catches(() => InstallationCompletionRecovery.Decode(large, Hash(large)),
                "oversized completion request denied before parse");
            Catches(() => InstallationCompletionRecovery.Encode(
                request with { Resolution = null! }), "null nested resolution denied");
            // Each of the three commitments (resolution, prepared, handoff) is altered on its own
            // to show that every one is checked against the resolution.
            Catches(() => InstallationCompletionRecovery.RequireResolution(
                request with { ResolutionSha256 = new string('0', 64) }, resolution),
                "another resolution commitment denied");
            Catches(() => InstallationCompletionRecovery.RequireResolution(
                request with { PreparedSha256 = new string('0', 64) }, resolution),
                "another prepared commitment denied");
            Catches(() => InstallationCompletionRecovery.RequireResolution(
                request with { Resolution = resolutionRequest with
                { HandoffSha256 = new string('0', 64) } }, resolution),
                "another global handoff commitment denied");
            // Per the labels, outputs[0] is the prepared receipt path and outputs[1] is the final
            // receipt path.
            var clearPath = InstallationSetMarkerResolution.OutputPath(handoffRequest);
            var outputs = InstallationSetCompletion.OutputPaths(handoffRequest);
            // A request file that names neither output is accepted. Passing an output path as the
            // request path must be refused.
            InstallationCompletionRecovery.RequireOutputAliases(request, decisiveHandoff,
                Path.Combine(root, "request.json"));
            Check(true, "separate completion outputs accepted without authority");
            Catches(() => InstallationCompletionRecovery.RequireOutputAliases(
                request, decisiveHandoff, outputs[0]),
                "prepared output cannot alias request");
            Catches(() => InstallationCompletionRecovery.RequireOutputAliases(
                request, decisiveHandoff, outputs[1]),
                "final output cannot alias request");
            // Redirects only member 0's previous acceptance journal to the prepared output path,
            // to show that outputs may not collide with original journals.
            var changed = decisiveHandoff.Members.ToArray();
            changed[0] = changed[0] with { Receipt = changed[0].Receipt with
            { Previous = changed[0].Receipt.Previous with { JournalPath = outputs[0] } }};
            Catches(() => InstallationCompletionRecovery.RequireOutputAliases(
                request, decisiveHandoff with { Members = changed },
                Path.Combine(root, "request.json")),
                "prepared output cannot overwrite original acceptance journal");

            // The resolution is written first, so the Hold failure below can only come from the
            // missing prepared file.
            InstallationResolutionRecovery.WriteOrRecover(clearPath,
                resolution, () => {});
            Catches(() => CompletionRecoveryEvidence.Hold(request, resolution),
                "actual missing prepared file cannot admit recovered clear");
            // fresh counts freshness-callback calls; the check requires at least three during one
            // publication.
            var fresh = 0;
            InstallationCompletionRecovery.WriteOrRecover(outputs[0], prepared, () => fresh++);
            Check(fresh >= 3,
                "prepared metadata publication checks freshness repeatedly");
            // Evidence is held in a using block; it is bound to the exact binding and set journal,
            // while another journal path or a new AttemptId is refused.
            using (var evidence = CompletionRecoveryEvidence.Hold(request, resolution))
            {
                evidence.RequireBound(binding, update.SetAttemptJournal);
                Check(true, "held exact prepared and resolution files bind attempt and journal");
                Catches(() => evidence.RequireBound(binding,
                    Path.Combine(root, "other.sqlite")),
                    "another set journal denied by held evidence");
                Catches(() => evidence.RequireBound(
                    binding with { AttemptId = Guid.NewGuid() }, update.SetAttemptJournal),
                    "another installation attempt denied by held evidence");
                // Off Windows, only PlatformNotSupportedException counts as denial; other
                // exceptions propagate and fail Run.
                if (!OperatingSystem.IsWindows())
                {
                    var denied = false;
                    try { MixedInstallationRecoveryLease.AcquireCompletionWindows(
                        resolutionRequest, decisiveHandoff, [], evidence); }
                    catch (PlatformNotSupportedException) { denied = true; }
                    Check(denied,
                        "native completion capability rejects Linux before catalog IO");
                }
            }
            // The prepared bytes are saved, replaced first by a final-status receipt and then by
            // an empty file, and restored afterwards so later checks see the real prepared
            // witness.
            var preparedBytes = File.ReadAllBytes(outputs[0]);
            File.WriteAllBytes(outputs[0], InstallationSetCompletion.Encode(
                InstallationSetCompletion.Create(
                    resolution, "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED")));
            Catches(() => CompletionRecoveryEvidence.Hold(
                request, resolution), "final receipt cannot substitute required prepared witness");
            File.WriteAllBytes(outputs[0], []);
            Catches(() => CompletionRecoveryEvidence.Hold(
                request, resolution), "empty prepared witness cannot admit recovered clear");
            File.WriteAllBytes(outputs[0], preparedBytes);
            // For each member, the configuration recovery state, the launchable state matching the
            // receipt, and the acceptance journal readback must all hold. The label suffix is the
            // member's index in the handoff.
            foreach (var entry in decisiveHandoff.Members)
            {
                ProfileConfigurationStore.InspectRecovery(
                    entry.ConfigurationPath, entry.Receipt);
                var state = update.Members.Single(m => m.ProfilePath == entry.ProfilePath);
                Check(ProfileVersionStore.ReadLaunchable(state.StatePath,
                    entry.Receipt.Current.Current.Scope,
                    entry.Receipt.Current.Current.PolicyPath)
                    == entry.Receipt.Current.Current,
                    "actual verified profile state and configuration remain committed "
                    + Array.FindIndex(decisiveHandoff.Members,
                        m => m.ProfilePath == entry.ProfilePath));
                using var lease = UpdateAcceptanceReadback.HoldInitialized(
                    entry.Receipt.Current.JournalPath, key, entry.Receipt.Current.Context);
                lease.RequireCurrent();
            }
            // Rewriting the same prepared receipt must leave the bytes untouched. A freshness
            // callback that throws must deny the retry and also leave the bytes untouched.
            var bytes = File.ReadAllBytes(outputs[0]);
            InstallationCompletionRecovery.WriteOrRecover(outputs[0], prepared, () => fresh++);
            Check(File.ReadAllBytes(outputs[0]).SequenceEqual(bytes),
                "exact prepared retry preserves durable bytes");
            Catches(() => InstallationCompletionRecovery.WriteOrRecover(outputs[0],
                prepared, () => throw new InvalidDataException("expired")),
                "expired freshness callback denies exact prepared retry");
            Check(File.ReadAllBytes(outputs[0]).SequenceEqual(bytes),
                "denied prepared retry preserves bytes");
            // An existing file holding a noncanonical copy must be refused and left byte-for-byte
            // as it was.
            var conflict = Path.Combine(root, "conflict.json");
            var nonCanonical = preparedRaw.Concat(" "u8.ToArray()).ToArray();
            File.WriteAllBytes(conflict, nonCanonical);
            Catches(() => InstallationCompletionRecovery.WriteOrRecover(conflict,
                prepared, () => { }), "noncanonical existing completion file refused");
            Check(File.ReadAllBytes(conflict).SequenceEqual(nonCanonical),
                "conflicting completion output cannot be overwritten");
            var directory = Path.Combine(root, "directory.json");
            Directory.CreateDirectory(directory);
            Catches(() => InstallationCompletionRecovery.WriteOrRecover(directory,
                prepared, () => { }), "directory completion output refused");
            // Off Windows, a symlink pointing to the prepared output is refused. The native entry
            // must throw PlatformNotSupportedException without creating the request file.
            if (!OperatingSystem.IsWindows())
            {
                var link = Path.Combine(root, "link.json");
                File.CreateSymbolicLink(link, outputs[0]);
                Catches(() => InstallationCompletionRecovery.WriteOrRecover(link,
                    prepared, () => { }), "symlink completion output refused");
                var denied = false;
                try { InstallationCompletionRecovery.RecoverWindows(
                    Path.Combine(root, "no-request.json"), Hash(raw)); }
                catch (PlatformNotSupportedException) { denied = true; }
                Check(denied && !File.Exists(Path.Combine(root, "no-request.json")),
                    "native completion entry rejects Linux before request IO");
            }
            // A pause whose scope equals pause 0's scope gets a marker beside member 0's policy
            // path; any other pause gets one beside member 1's. Both use the ".update-paused"
            // suffix.
            foreach (var pause in pauses)
                PauseMarkerStore.Prepare(pause.Pause.Scope == pauses[0].Pause.Scope
                    ? binding.Members[0].Profile.PolicyPath + ".update-paused"
                    : binding.Members[1].Profile.PolicyPath + ".update-paused",
                    pause.Pause, () => { });
            // The catalog mirrors the binding. A registry and an active-attempt record pinned to
            // the catalog and binding are created so there is a live global marker for the child
            // to remove.
            var catalog = new InstallationProfileCatalog(
                "cylavan.installation-profiles.v1", binding.InstallationId,
                binding.VersionsRoot, binding.OwnerSid, binding.CatalogProfiles);
            Directory.CreateDirectory(binding.VersionsRoot);
            InstallationActiveAttemptStore.CreateRegistryCore(catalog, null);
            InstallationActiveAttemptStore.CreateActiveCore(new InstallationActiveAttempt(
                "cylavan.installation-active.v1",
                catalog.InstallationId, InstallationActiveAttemptStore.CatalogPin(catalog),
                binding.AttemptId, InstallationSetAttemptJournal.BindingPin(binding),
                update.SetAttemptJournal), catalog, null);
            Check(InstallationActiveAttemptStore.HasActive(binding.VersionsRoot),
                "actual synthetic global active marker exists before crash");
            // The final receipt is written to a fixture file so that the child can deserialize the
            // same bytes.
            var final = InstallationSetCompletion.Create(
                resolution, "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED");
            var finalRaw = InstallationSetCompletion.Encode(final);
            var fixture = Path.Combine(root, "fixture.json");
            File.WriteAllBytes(fixture, finalRaw);
            // This phase removes the marker and exits before WriteNew, so the output path is never
            // written.
            CrashChild("after_fixture_global_unlink",
                Path.Combine(root, "unused.json"), fixture);
            // After the crash, the marker is gone and no final receipt exists, but the prepared
            // file still does.
            Check(!InstallationActiveAttemptStore.HasActive(binding.VersionsRoot)
                && !File.Exists(outputs[1]),
                "actual fixture post-clear crash retains prepared evidence but no final receipt");
            // Evidence can still be held after the clear because it reads the prepared and
            // resolution files, not the removed marker.
            using (var held = CompletionRecoveryEvidence.Hold(request, resolution))
            {
                held.RequireBound(binding, update.SetAttemptJournal);
                Check(true, "post-clear held metadata remains readable without granting native recovery");
            }
            // The counter is reset so the at-least-three check measures this final publication
            // alone.
            fresh = 0;
            InstallationCompletionRecovery.WriteOrRecover(outputs[1], final, () => fresh++);
            Check(fresh >= 3
                && InstallationSetCompletion.Inspect(outputs[1], Hash(finalRaw))
                    .CaptureAuthorization == "NOT_GRANTED",
                "final metadata publication preserves capture denial");
            // An identical retry must match finalRaw exactly, and the prepared receipt must not
            // overwrite the final one.
            InstallationCompletionRecovery.WriteOrRecover(outputs[1], final, () => fresh++);
            Check(File.ReadAllBytes(outputs[1]).SequenceEqual(finalRaw),
                "exact final retry preserves durable bytes");
            Catches(() => InstallationCompletionRecovery.WriteOrRecover(outputs[1],
                prepared, () => { }), "prepared receipt cannot replace final completion");
            // Crashes WriteNew at its "reserved" and "after_flush" points, making three child runs
            // in all. A reserved but empty file must refuse repair, while a flushed file accepts
            // an identical retry. In both cases the bytes must stay unchanged.
            foreach (var fault in new[] { "reserved", "after_flush" })
            {
                var output = Path.Combine(root, "crash-" + fault + ".json");
                CrashChild(fault, output, fixture);
                var written = File.ReadAllBytes(output);
                if (fault == "reserved")
                    Catches(() => InstallationCompletionRecovery.WriteOrRecover(
                        output, final, () => { }), "empty crash reservation refuses implicit repair");
                else
                    InstallationCompletionRecovery.WriteOrRecover(output, final, () => { });
                Check(File.ReadAllBytes(output).SequenceEqual(written),
                    "actual " + fault + " retry preserves bytes");
            }
            // After Dispose, the same evidence object must refuse RequireCurrent.
            var heldProbe = CompletionRecoveryEvidence.Hold(
                request, resolution);
            heldProbe.Dispose();
            Catches(heldProbe.RequireCurrent,
                "released completion evidence cannot be reused");
            // Comparing the serialized JSON shows that the journal's recorded attempt still equals
            // the handoff's copy after all completion steps.
            Check(JsonSerializer.Serialize(
                InstallationSetAttemptJournal.InspectRecovery(
                    update.SetAttemptJournal, decisiveHandoff.SetAttemptSha256))
                == JsonSerializer.Serialize(decisiveHandoff.Attempt),
                "completion observations do not rewrite historical group progress");
            // ChildFaults counts the three crash children. The other fields state which native
            // actions this probe did not perform.
            return new
            {
                SyntheticChecks = checks, ChildFaults = 3,
                MarkerDeletionScope = "FIXTURE_ONLY_NOT_NATIVE_DELETION",
                NativeMarkerDeletion = "NOT_RUN", CleanConfiguration = "NOT_RUN",
                RollbackActivation = "NOT_RUN",
                CaptureAuthorization = "NOT_GRANTED", NativeHostCapture = "NOT_RUN"
            };
        }
        finally { Directory.Delete(root, true); }
    }
}
