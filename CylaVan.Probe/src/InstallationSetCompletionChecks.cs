/*
 * Exercises the installation-set completion receipts end to end against real files in a throwaway
 * temp directory and returns a summary with the labels of the checks that passed. Run builds a
 * two-profile handoff fixture and derives a resolution receipt from it. It then creates prepared
 * and final completion receipts and probes WriteNew, Encode, Inspect and OutputPaths with valid
 * and altered inputs. Every check goes through the local Require or Throws helpers, which add a
 * label to a shared list only on success. Crash behaviour is tested by relaunching the current
 * executable with arguments matching Crash's phase, path and doc parameters, then inspecting what
 * reached disk.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;

internal static class InstallationSetCompletionChecks
{
    /// <summary>
    /// Loads the completion receipt JSON at doc and writes it to path through WriteNew, whose phase
    /// callback exits the process with code 79 once the named phase is reported; the freshness
    /// callback accepts every call. If WriteNew returns without reporting that phase, the final
    /// throw turns the missed exit into a failure instead of a normal return.
    /// </summary>
    public static void Crash(string phase, string path, string doc)
    {
        var receipt = JsonSerializer.Deserialize<InstallationSetCompletionReceipt>(File.ReadAllBytes(doc));
        InstallationSetCompletion.WriteNew(path, receipt!, () => { },
            p => { if (p == phase) Environment.Exit(79); });
        throw new Exception("completion crash did not terminate");
    }
    public static object Run()
    {
        var checks = new List<string>();
        // The GUID in N form gives 32 hex digits without hyphens, so each run gets its own
        // directory; the finally block deletes it recursively, including the files the crash
        // children write.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-completion-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var handoff = InstallationSetResolutionChecks.Fixture(root);
            var handoffBytes = InstallationSetupHandoff.EncodeReceipt(handoff);
            var handoffPath = Path.Combine(root, "handoff.json");
            File.WriteAllBytes(handoffPath, handoffBytes);
            // The handle stays open with FileShare.Read for all the readback checks in this block,
            // which pass it together with expected bytes and a size bound.
            using (var held = new FileStream(handoffPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Require(handoffBytes.Length > 4096,
                    "actual valid two-profile handoff exceeds old pause helper4KiB limit");
                Throws(() => PauseMarkerStore.RequireHeld(held, handoffBytes),
                    "previous helper reproduces native handoff byte-bound rejection");
                BoundedFileReadback.RequireHeld(held, handoffBytes, InstallationSetupHandoff.MaximumReceipt);
                // Reaching this line means the RequireHeld call above did not throw, so the
                // condition is simply true and only the label is recorded.
                Require(true,
                    "bounded metadata readback accepts exact held valid handoff above4KiB");
                // Flipping the lowest bit of the last byte keeps the length equal to the file's
                // while changing its content, so only a byte comparison can reject it.
                var wrong = handoffBytes.ToArray(); wrong[^1] ^= 1;
                Throws(() => BoundedFileReadback.RequireHeld(held, wrong, InstallationSetupHandoff.MaximumReceipt),
                    "same-length handoff tampering denied");
                Throws(() => BoundedFileReadback.RequireHeld(held, handoffBytes, 4096),
                    "explicit smaller metadata bound still denies oversized bytes");
                // The bound here is 16 MiB plus one byte (16,777,217), and the call is expected to
                // throw even though the file is far smaller than that.
                Throws(() => BoundedFileReadback.RequireHeld(held, handoffBytes, 16 * 1024 * 1024 + 1),
                    "unbounded metadata helper request denied");
            }
            // One marker-resolution receipt per handoff member, in handoff order, each carrying
            // the pause expected for its index with both authorization fields NOT_GRANTED; the
            // reordering check below relies on this order.
            var members = handoff.Members.Select((m, i) => {
                var pause = InstallationSetMarkerResolution.ExpectedPause(handoff, i);
                return new MarkerResolutionReceipt("cylavan.marker-resolution.v1",
                    pause.UpdateId, pause.BindingSha256, pause,
                    "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED", "NOT_GRANTED", "NOT_GRANTED");
            }).ToArray();
            // The resolution commits to the exact handoff bytes through their lowercase SHA-256
            // hex.
            var resolution = new InstallationSetResolutionReceipt(
                "cylavan.installation-set-resolution.v1",
                InstallationSetCompletionChecks.Sha(handoffBytes), handoff, members,
                "ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE", "NOT_GRANTED", "NOT_GRANTED");

            // Both completions are built from the same resolution and are told apart by their
            // status strings.
            var prepared = InstallationSetCompletion.Create(resolution,
                "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED");
            var final = InstallationSetCompletion.Create(resolution,
                "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED");
            var preparedPath = Path.Combine(root, "prepared.json");
            var finalPath = Path.Combine(root, "final.json");
            // Counts freshness callback calls; the check below expects exactly two for one
            // successful WriteNew.
            var fresh = 0;
            InstallationSetCompletion.WriteNew(preparedPath, prepared, () => fresh += 1);
            var preparedBytes = InstallationSetCompletion.Encode(prepared);
            // The expected digest comes from re-encoding prepared, so this check assumes WriteNew
            // stores exactly Encode's output.
            Require(fresh == 2 && InstallationSetCompletion.Inspect(preparedPath,
                    InstallationSetCompletionChecks.Sha(preparedBytes)).Status ==
                "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED",
                "durable preparation checks freshness twice and cannot claim cleared global attempt");
            Require(!File.Exists(finalPath),
                "prepared receipt alone cannot create final completion evidence");
            // WriteNew is expected to refuse a path that already exists, so a second reservation
            // cannot replace the first.
            Throws(() => InstallationSetCompletion.WriteNew(preparedPath, prepared, () => { }),
                "prepared evidence cannot overwrite an existing reservation");
            Throws(() => InstallationSetCompletion.Inspect(preparedPath, new string('0', 64)),
                "wrong completion commitment denied");
            // Each with-copy changes one field of the otherwise valid final receipt, and Encode is
            // expected to reject every one without touching disk.
            Throws(() => InstallationSetCompletion.Encode(final with { ResolutionSha256 = new string('0', 64) }),
                "changed resolution commitment denied");
            Throws(() => InstallationSetCompletion.Encode(final with { CaptureAuthorization = "GRANTED" }),
                "completion cannot grant capture permission");
            Throws(() => InstallationSetCompletion.Encode(final with { Status = "INSTALLED_AND_CAPTURING" }),
                "completion cannot claim capture resumed");
            // Dropping the second member and reversing the members must both fail, so completion
            // is bound to the full member list in handoff order.
            Throws(() => InstallationSetCompletion.Encode(final with { Resolution = resolution with
            { Members = new[] { members[0] } } }),
                "omitted paused member cannot authorize completion metadata");
            Throws(() => InstallationSetCompletion.Encode(final with { Resolution = resolution with
            { Members = Enumerable.Reverse(members).ToArray() } }),
                "cross-profile pause order cannot authorize completion metadata");
            var failure = Path.Combine(root, "fresh-failure.json");
            var called = 0;
            // The callback throws on its second call; since a successful write makes exactly two
            // calls, this makes freshness fail after the file is reserved.
            Throws(() => InstallationSetCompletion.WriteNew(failure, final,
                    () => { called += 1; if (called == 2) throw new InvalidDataException("expired"); }),
                "freshness denial after reservation prevents final completion bytes");
            // Length is checked rather than existence: the failed write is expected to leave the
            // reserved file in place but empty.
            Require(new FileInfo(failure).Length == 0,
                "failed final reservation remains empty and non-authorizing");
            // Even when given the correct digest of zero bytes, an empty file is expected to be
            // refused.
            Throws(() => InstallationSetCompletion.Inspect(failure, Sha(Array.Empty<byte>())),
                "empty final reservation cannot become completed metadata");
            // The final receipt is written only after the failure cases, to its own path separate
            // from fresh-failure.json.
            InstallationSetCompletion.WriteNew(finalPath, final, () => { });
            var finalBytes = InstallationSetCompletion.Encode(final);
            Require(InstallationSetCompletion.Inspect(finalPath, Sha(finalBytes)).CaptureAuthorization ==
                "NOT_GRANTED", "actual final JSON storage still grants no capture; native clear not simulated");
            // Two altered encodings of the valid final receipt: one with a trailing space, one
            // with an extra property inserted before the Protocol key by an ordinal text replace.
            // Each is paired with its own true digest, so a rejection must come from the content
            // rules, not from the commitment.
            byte[][] badFiles = { finalBytes.Concat(new byte[] { (byte)' ' }).ToArray(),
                System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(finalBytes)
                    .Replace("\"Protocol\":", "\"Extra\":true,\"Protocol\":", StringComparison.Ordinal)) };
            for (var i = 0; i < badFiles.Length; i++)
            {
                // checks.Count grows by two per iteration (one Throws and one Require), so with n
                // labels recorded beforehand the files are altered-n and altered-(n+2).
                var altered = badFiles[i]; var bad = Path.Combine(root, $"altered-{checks.Count}.json");
                File.WriteAllBytes(bad, altered);
                Throws(() => InstallationSetCompletion.Inspect(bad, Sha(altered)),
                    "hash-matching unknown/noncanonical completion denied");
                // Comparing the whole file to the altered bytes confirms that Inspect left the
                // rejected file unchanged.
                Require(File.ReadAllBytes(bad).AsSpan().SequenceEqual(altered),
                    "read-only completion inspection preserves altered bytes");
            }
            var binding = handoff.Attempt.Binding;
            // Setup members mirror the binding's members by index, taking the profile path, the
            // manifest and receipt digests and the journal from the binding and placing every
            // other path under root.
            var setupMembers = binding.Members.Select((m, i) => new InstallationSetupMember(
                m.Profile.ProfilePath, Path.Combine(root, $"state{i}.sqlite"),
                handoff.Members[i].ConfigurationPath, Path.Combine(root, "release.der"),
                Path.Combine(root, $"manifest{i}.json"), m.Attempt.ManifestSha256,
                Path.Combine(root, $"sig{i}"), m.Attempt.ReceiptSha256, m.AttemptJournal,
                Path.Combine(root, "staged"))).ToArray();
            var update = new InstallationSetupRequest("cylavan.setup-request.v1",
                binding.AttemptId, binding.VersionsRoot, binding.OwnerSid,
                new string('a', 64), Path.Combine(root, "package.zip"),
                binding.Members[0].Attempt.TargetPackageSha256, Path.Combine(root, "set.sqlite"), setupMembers);
            var plan = new InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1",
                update, Path.Combine(root, "receipt.json"), handoff.Members.Select(m =>
                    new InstallationSetupHandoffMember(m.ProfilePath,
                        m.Receipt.Current.JournalPath)).ToArray());
            // The outputs are the receipt path with two fixed suffixes, prepared first and final
            // second; the next checks point a member's state path or a successor journal at one of
            // them and expect refusal.
            var outputs = InstallationSetCompletion.OutputPaths(plan);
            Require(outputs.Length == 2 &&
                outputs[0] == plan.ReceiptPath + ".completion-prepared.json" &&
                outputs[1] == plan.ReceiptPath + ".completion.json",
                "explicit request determines distinct prepared/final canonical output paths");
            Throws(() => InstallationSetCompletion.OutputPaths(plan with
            { Update = update with { Members = new[]
            { setupMembers[0] with { StatePath = outputs[0] }, setupMembers[1] } } }),
                "prepared output cannot alias actual member state");
            Throws(() => InstallationSetCompletion.OutputPaths(plan with
            { Handoffs = new[] { plan.Handoffs[0] with { NextJournalPath = outputs[1] }, plan.Handoffs[1] } }),
                "final output cannot alias successor journal");
            // The child reads the final receipt from this file, so both crash phases write the
            // same bytes the parent later hashes.
            var crashFixture = Path.Combine(root, "crash-fixture.json");
            File.WriteAllBytes(crashFixture, finalBytes);
            // Each phase runs in a separate process, so Environment.Exit is a real hard exit, and
            // the parent sees only what that process left on disk.
            foreach (var phase in new[] { "reserved", "after_flush" })
            {
                var path = Path.Combine(root, "crash-" + phase + ".json");
                var start = new ProcessStartInfo(Environment.ProcessPath!)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // Under the dotnet host, ProcessPath is the host itself, so the assembly path must
                // come first for the child to run this program.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                    start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
                foreach (var argument in new[] { "--set-completion-crash", phase, path, crashFixture })
                    start.ArgumentList.Add(argument);
                using (var process = Process.Start(start)!)
                {
                    // After 20 seconds the child and its descendants are killed before failing, so
                    // no process keeps writing into root.
                    if (!process.WaitForExit(20000)) { process.Kill(true); throw new Exception("completion crash timed out"); }
                    Require(process.ExitCode == 79, "actual completion child exit79 at " + phase);
                    // A file left at the reserved phase must fail inspection and skips the grant
                    // check; only the flushed file must pass inspection against the final digest.
                    if (phase == "reserved")
                    {
                        Throws(() => InstallationSetCompletion.Inspect(path, Sha(finalBytes)),
                            "crash before final bytes cannot claim completion");
                        continue;
                    }
                    Require(InstallationSetCompletion.Inspect(path, Sha(finalBytes)).CaptureAuthorization ==
                        "NOT_GRANTED", "flushed completion survives actual hard exit but cannot grant capture");
                }
            }
            // PlatformNotSupportedException is not one of the types Throws accepts, so these calls
            // use explicit try/catch; off Windows, both entry points are expected to refuse a
            // missing path.
            if (!OperatingSystem.IsWindows())
            {
                var caught = false;
                try
                {
                    InstallationSetupCoordinator.ApplyAndCompleteWindows("missing", new string('a', 64));
                }
                catch (PlatformNotSupportedException) { caught = true; }
                Require(caught, "actual Linux complete coordinator rejects before input IO");
                caught = false;
                try { using (NativeBoundMarkerDelete.OpenRegularWindows("missing", new byte[64 * 1024],
                    default, 64 * 1024)) { } }
                catch (PlatformNotSupportedException) { caught = true; }
                Require(caught, "actual Linux64KiB global delete entry rejects before native/file IO");
            }
            // Apart from Checks, every field is a fixed value; reaching this line means every
            // Require and Throws has passed.
            return new
            {
                Verdict = "INSTALLATION_COMPLETION_COMPONENT_PASS", Checks = checks, CrashProcesses = 2,
                FreshSetupSuccess = "NOT_RUN", FreshSetupFailure = "NOT_RUN",
                PauseAuthority = "NOT_IMPLEMENTED", WindowsClear = "PAUSED",
                Scheduler = "NOT_RUN", Proof = "actual SQLite/JSON/file metadata; " +
                    "synthetic authority; native deletion not simulated", LastError = "NONE"
            };
        }
        finally { Directory.Delete(root, true); }

        // Records the label only on success; a false condition throws at once and ends Run with
        // the label as its message.
        void Require(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only when the action throws one of the four listed types. Any other exception
        // propagates, and a normal return becomes a failure carrying the label.
        void Throws(Action action, string label)
        {
            try { action(); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or
                JsonException or ObjectDisposedException) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters; every commitment in these checks is compared in
    /// this form.
    /// </summary>
    internal static string Sha(byte[] bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));
}
