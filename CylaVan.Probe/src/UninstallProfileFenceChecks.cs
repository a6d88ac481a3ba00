/*
 * Checks per-profile uninstall stop tokens and the shared read-use lock of a profile, alongside
 * the installation-wide fence, using real files and child processes. Run first confirms every
 * profile starts clear, then drives the use lock with shared and exclusive handles and malformed
 * objects. It shows that empty, opaque, directory and dangling tokens each block all three profile
 * gates and are left untouched by EnsureCore. It then crashes a child after the global fence and
 * after each profile token. Crash is the child side: it creates the global fence, then ensures
 * tokens member by member, exiting with 79 at the requested boundary.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>Actual all-profile token clamps through process death and one-sided writer transitions.</summary>
internal static class UninstallProfileFenceChecks {
    /// <summary>
    /// Boundaries: "global" exits after the global fence alone, and "profile-i" exits after tokens
    /// for members 0 through i, so the parent expects exactly i+1 tokens.
    /// </summary>
    public static void Crash(string phase, string requestPath, string catalogPath) {
        InstallationUninstallRequest? request = JsonSerializer.Deserialize<InstallationUninstallRequest>(File.ReadAllBytes(requestPath));
        InstallationProfileCatalog? catalog = JsonSerializer.Deserialize<InstallationProfileCatalog>(File.ReadAllBytes(catalogPath));
        InstallationUninstallFenceStore.CreateCore(request!, catalog!);
        if (phase == "global") Environment.Exit(79);
        // Tokens are ensured in request.Members order, which the parent's prefix count relies on.
        for (int i = 0; i < request!.Members.Length; i++) {
            UninstallProfileFenceStore.EnsureCore(CollectorProfile.Load(request.Members[i].Runtime.ProfilePath));
            if (phase == "profile-" + i) Environment.Exit(79);
        }
        throw new Exception("profile fence crash did not terminate");
    }
    public static void Run(InstallationUninstallRequest request, InstallationProfileCatalog catalog, IReadOnlyList<CollectorProfile> profiles,
                           Action<bool, string> check, Action<Action, string> deny) {
        string global = InstallationUninstallFenceStore.PathFor(request.VersionsRoot);
        foreach (var p in profiles) {
            UninstallBarrier.RequireClear(p);
            check(true, "initial actual profile is not blocked by uninstall token");
        }
        // Only the first profile is used for lock and token state checks. The use lock sits next
        // to its policy file, at the policy path with ".use.lock" appended.
        var profile = profiles[0]; string token = UninstallBarrier.PathFor(profile); string usePath = profile.PolicyPath + ".use.lock";
        // Actual read/status maintenance may only use an existing use lock; missing evidence is never mutated.
        deny(() => { using var _ = ProfileReadUseLease.AcquireExisting(profile); }, "missing shared existing use lock denies read maintenance without creating it");
        // AcquireExisting was just denied, so the absence of the file shows that the failed
        // attempt left no lock behind.
        check(!File.Exists(usePath), "read maintenance never synthesizes missing use lock");
        // An empty regular file is enough to stand as the existing use lock.
        File.WriteAllBytes(usePath, []);
        using (var first = ProfileReadUseLease.AcquireExisting(profile)) {
            first.RequireHeld(); check(first.QuiescenceAuthorization == "NOT_GRANTED", "shared actual read-use lease holds empty existing lock and grants no quiescence");
            using (var second = ProfileReadUseLease.AcquireExisting(profile)) { second.RequireHeld(); check(true, "status and privacy expiry may hold shared existing use lock concurrently"); }
            // While the first shared lease is held, an exclusive FileShare.None handle on the same
            // file must be refused.
            deny(() => { using var _ = NativeCaptureResume.HoldRegular(usePath, 4096, FileAccess.ReadWrite, FileShare.None, true); }, "actual shared existing read-use handle excludes uninstall exclusive use acquisition");
            // Disposing inside the using block lets RequireHeld be tried on a disposed lease; the
            // using statement then disposes it a second time.
            first.Dispose();
            deny(() => first.RequireHeld(), "disposed shared read-use lease cannot claim continuity");
        }
        // The reverse case: an exclusive FileShare.None handle held here must block a shared
        // read-use acquisition.
        using (NativeCaptureResume.HoldRegular(usePath, 4096, FileAccess.ReadWrite, FileShare.None, true))
            deny(() => { using var _ = ProfileReadUseLease.AcquireExisting(profile); }, "actual exclusive uninstall use handle excludes status/privacy read maintenance");
        // Replaces the lock file with a directory of the same name, so the same path now names a
        // non-regular object.
        File.Delete(usePath); Directory.CreateDirectory(usePath);
        deny(() => { using var _ = ProfileReadUseLease.AcquireExisting(profile); }, "directory use object cannot represent shared existing read-use lock");
        Directory.Delete(usePath);
        if (!OperatingSystem.IsWindows()) {
            File.CreateSymbolicLink(usePath, profile.PolicyPath);
            deny(() => { using var _ = ProfileReadUseLease.AcquireExisting(profile); }, "symlink use object cannot represent shared read-use lock");
            File.Delete(usePath);
        }
        // 4097 bytes is one more than the 4096 size bound this file passes to HoldRegular.
        File.WriteAllBytes(usePath, new byte[4097]);
        deny(() => { using var _ = ProfileReadUseLease.AcquireExisting(profile); }, "oversized existing use object cannot represent read-use lock");
        File.Delete(usePath);
        // "relative" is not a rooted path, so the derived lock path is relative too.
        deny(() => { var r = profile with { PolicyPath = "relative" }; using var _ = ProfileReadUseLease.AcquireExisting(r); }, "relative policy cannot represent shared read-use lock");

        // Every non-authoritative object class denies all writers, is preserved, and cannot become native proof.
        foreach (string state in new[] { "empty", "opaque", "directory", "dangling" }) {
            // Dangling symlinks are skipped on Windows, as in the lock checks above.
            if (state == "dangling" && OperatingSystem.IsWindows()) continue;
            if (state == "directory") Directory.CreateDirectory(token);
            else if (state == "dangling") File.CreateSymbolicLink(token, Path.Combine(Path.GetDirectoryName(token)!, "missing-token-target"));
            else File.WriteAllText(token, state == "empty" ? "" : "OPAQUE STOP ONLY NEVER A CLEANUP CAPABILITY");
            // Each gate must fail with the uninstall_pending code specifically; a gate that
            // passes, or one that fails with another exception, fails the run.
            RequireUninstallPending(() => UninstallBarrier.RequireClear(profile), state + " token blocks profile admission without parsing", check);
            RequireUninstallPending(() => UpdateBarrier.RequireClear(profile), state + " token blocks shared capture/update gate", check);
            RequireUninstallPending(() => RotationBarrier.RequireClear(profile), state + " token blocks shared renewal/drain/status gate", check);
            // EnsureCore runs over the existing object; the check below shows it neither cleared
            // nor replaced it. For dangling, a non-null LinkTarget shows the link is still there.
            UninstallProfileFenceStore.EnsureCore(profile);
            check(state == "directory" ? Directory.Exists(token) : state == "dangling" ? new FileInfo(token).LinkTarget != null
                  : File.ReadAllText(token) == (state == "empty" ? "" : "OPAQUE STOP ONLY NEVER A CLEANUP CAPABILITY"),
                  "ensure preserves existing " + state + " token without clearing or replacing");
            // Only the directory and dangling forms are tried against HoldRegular here; the empty
            // and opaque regular files are not.
            if (state == "directory" || state == "dangling") deny(() => { using var _ = NativeCaptureResume.HoldRegular(token, 4096, FileAccess.Read, FileShare.Read, true); }, "native metadata regular-file hold refuses " + state + " token");
            if (state == "directory") Directory.Delete(token); else File.Delete(token);
        }
        // With no token present, EnsureCore creates a zero-length one; the second call must leave
        // that length unchanged.
        UninstallProfileFenceStore.EnsureCore(profile);
        check(new FileInfo(token).Length == 0, "new zero-byte durable stop token is complete and has no authority payload");
        UninstallProfileFenceStore.EnsureCore(profile);
        check(new FileInfo(token).Length == 0, "repeated ensure preserves complete zero-byte token");
        File.Delete(token);
        // The token is recreated at 4097 bytes, one more than the 4096 bound given to HoldRegular.
        File.WriteAllBytes(token, new byte[4097]);
        deny(() => { using var _ = NativeCaptureResume.HoldRegular(token, 4096, FileAccess.Read, FileShare.Read, true); }, "oversized token remains blocking but cannot become held native evidence");
        File.Delete(token);

        // Actual crash boundaries after global and each profile token write.
        string requestPath = Path.Combine(request.VersionsRoot, "profile-crash-request.json");
        string catalogPath = Path.Combine(request.VersionsRoot, "profile-crash-catalog.json");
        File.WriteAllBytes(requestPath, InstallationUninstall.Encode(request));
        File.WriteAllBytes(catalogPath, InstallationProfileCatalogStore.Encode(catalog, catalog.VersionsRoot, catalog.OwnerSid));
        // Each phase needs a fresh child process, because the child ends at the chosen boundary.
        foreach (string phase in new[] { "global", "profile-0", "profile-1" }) {
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            // Under the dotnet host, the assembly path is added so the same program is relaunched.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet")
                info.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            foreach (string argument in new[] { "--uninstall-profile-fence-crash", phase, requestPath, catalogPath })
                info.ArgumentList.Add(argument);
            using var child = Process.Start(info)!;
            if (!child.WaitForExit(30_000)) { child.Kill(true); throw new Exception("profile fence child timed out"); }
            check(child.ExitCode == 79 && child.StandardOutput.ReadToEnd() == "" && child.StandardError.ReadToEnd() == "",
                  "actual child exits79 at " + phase + " without success output");
            // The global bytes are snapshotted before reconciliation, so the later comparison
            // shows the EnsureCore calls left the global fence unchanged.
            byte[] globalBytes = File.ReadAllBytes(global);
            using (var input = File.OpenRead(global))
                check(InstallationUninstallFenceStore.Read(input, request, catalog).UninstallId == request.UninstallId,
                      "canonical global request binding survives " + phase + " crash");
            // Expected token counts are 0, 1 and 2 for the three phases, matching the two-member
            // roster the crash child walks.
            check(profiles.Count(x => File.Exists(UninstallBarrier.PathFor(x))) == (phase == "global" ? 0 : phase == "profile-0" ? 1 : 2),
                  "actual durable profile prefix matches " + phase + " crash boundary");
            deny(() => InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot),
                 "global reservation blocks managed runtime after " + phase + " crash");
            // Ensuring every profile repairs a partial prefix; afterwards each profile must fail
            // RotationBarrier with uninstall_pending and hold a zero-byte token.
            foreach (var p in profiles) UninstallProfileFenceStore.EnsureCore(p);
            foreach (var p in profiles) {
                try { RotationBarrier.RequireClear(p); throw new Exception("profile stop bypass"); }
                catch (ContractException x) when (x.Code == "uninstall_pending") { check(true, "reconciled actual profile blocks maintenance after " + phase + " crash"); }
                check(new FileInfo(UninstallBarrier.PathFor(p)).Length == 0, "reconciliation keeps complete zero-byte token after " + phase);
            }
            check(File.ReadAllBytes(global).SequenceEqual(globalBytes), "profile reconciliation never resets global binding after " + phase);
            // Tokens and the global fence are removed so the next phase starts from a clear state.
            foreach (var p in profiles) File.Delete(UninstallBarrier.PathFor(p));
            File.Delete(global);
        }

        // Cleanup descriptors cannot alias either the global reservation or another registered profile token.
        var alias = request with { Members = new[] { request.Members[0] with { CleanupManifestPath = UninstallBarrier.PathFor(profiles[1]) }, request.Members[1] } };
        deny(() => InstallationUninstall.RequireRegistered(alias, catalog), "cleanup input cannot alias another registered profile uninstall token");
        // Profile 0's token is passed as the request document path. Each member's configuration is
        // read by matching its profile path to a catalog entry for the policy path, then to a
        // profile for the scope; Single throws if either match is missing or repeated.
        deny(() => InstallationUninstallEvidence.RequireAliases(request, UninstallBarrier.PathFor(profiles[0]), profiles,
             request.Members.Select(m => ProfileConfigurationStore.Read(m.Runtime.ConfigurationPath,
                 profiles.Single(x => x.PolicyPath == catalog.Profiles.Single(c => c.ProfilePath == m.Runtime.ProfilePath).PolicyPath).Scope,
                 catalog.Profiles.Single(c => c.ProfilePath == m.Runtime.ProfilePath).PolicyPath)).ToArray()),
             "request document cannot alias actual discovered profile uninstall token");
        // Off Windows, both native entries must throw PlatformNotSupportedException; a normal
        // return reaches the explicit throw.
        if (!OperatingSystem.IsWindows()) {
            try { UninstallProfileFenceStore.ReconcileWindows("missing", "invalid"); throw new Exception("native reconcile bypass"); }
            catch (PlatformNotSupportedException) { check(true, "public native reconcile denies Linux before input I/O"); }
            try { UninstallEvidenceLease.OpenFenceRecoveryWindows("missing", "invalid"); throw new Exception("native recovery lease bypass"); }
            catch (PlatformNotSupportedException) { check(true, "sealed native recovery lease denies Linux before input I/O"); }
        }
    }

    /// <summary>
    /// Passes only when action throws a ContractException coded uninstall_pending. A normal return
    /// throws with the label, and any other exception propagates unchanged.
    /// </summary>
    private static void RequireUninstallPending(Action action, string label, Action<bool, string> check) {
        try { action(); }
        catch (ContractException x) when (x.Code == "uninstall_pending") { check(true, label); return; }
        throw new Exception(label);
    }
}
