/*
 * Exercises the installation-wide uninstall reservation against real files and real child
 * processes, reporting each outcome through the caller's check and deny delegates. Run starts from
 * a clear versions root and pins the encoded fence bytes. It then walks malformed on-disk states,
 * a conflicting pending update, a genuine reservation, corrupt rewrites and crash phases, deleting
 * what it created after each step so the next one starts clean. Crash is the child-process side:
 * the parent relaunches its own executable with a crash flag, and the child rebuilds the request
 * and catalog from JSON files and creates the fence until the named phase ends the process.
 */
using CylaVan.Installer;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Actual installation-wide uninstall fence through OS process death and removal.</summary>
internal static class UninstallFenceChecks {
    /// <summary>
    /// Runs in the spawned child. The hook passed to CreateCore exits the process with code 79 when
    /// it is called with the requested phase name, so reaching the throw means that phase was never
    /// signalled.
    /// </summary>
    public static void Crash(string phase, string requestPath, string catalogPath) {
        InstallationUninstallRequest? request = JsonSerializer.Deserialize<InstallationUninstallRequest>(File.ReadAllBytes(requestPath));
        InstallationProfileCatalog? catalog = JsonSerializer.Deserialize<InstallationProfileCatalog>(File.ReadAllBytes(catalogPath));
        InstallationUninstallFenceStore.CreateCore(request!, catalog!, p => { if (p == phase) Environment.Exit(79); });
        throw new Exception("uninstall fence crash did not terminate");
    }
    public static void Run(InstallationUninstallRequest request, InstallationProfileCatalog catalog,
                           Action<bool, string> check, Action<Action, string> deny) {
        // The fence path comes from the versions root alone, so every later step and the child
        // process address the same file.
        string path = InstallationUninstallFenceStore.PathFor(request.VersionsRoot);
        InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot);
        check(true, "clear installation has no uninstall reservation");
        // Binding builds the expected fence record and Encode produces its exact bytes; these
        // bytes are the reference the stored file is compared against after creation and after
        // each crash.
        var fence = InstallationUninstallFenceStore.Binding(request, catalog);
        byte[] bytes = InstallationUninstallFenceStore.Encode(fence, request, catalog);
        check(fence.Profiles == 2 && fence.Status == "UNINSTALL_PENDING_LOCAL_CLEANUP_NOT_GRANTED", "durable binding covers exact two-profile roster and grants no cleanup");
        // Each fake differs from the real binding in one field only, so each denial shows that a
        // single mismatched field is enough for Encode to refuse.
        foreach (var fake in new[] {
            fence with { InstallationId = Guid.NewGuid() }, fence with { UninstallId = Guid.NewGuid() },
            fence with { CatalogSha256 = new string('f', 64) }, fence with { RequestSha256 = new string('f', 64) },
            fence with { Profiles = 1 }, fence with { Status = "COMPLETE" }
        }) deny(() => InstallationUninstallFenceStore.Encode(fake, request, catalog), "foreign installation/operation/catalog/request/roster/status cannot bind fence");

        // Malformed actual filesystem states deny both shared gates and cannot be repaired by retry.
        foreach (string state in new[] { "empty", "corrupt", "directory", "dangling" }) {
            // Dangling symlinks are skipped on Windows, so three states run there and four
            // elsewhere.
            if (state == "dangling" && OperatingSystem.IsWindows()) continue;
            if (state == "directory") Directory.CreateDirectory(path);
            else if (state == "dangling") File.CreateSymbolicLink(path, Path.Combine(request.VersionsRoot, "missing"));
            else File.WriteAllText(path, state == "empty" ? "" : "UNRESOLVED");
            deny(() => InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot),
                 "unresolved " + state + " uninstall namespace denies shared runtime/update gate");
            deny(() => InstallationUninstallFenceStore.CreateCore(request, catalog),
                 "existing " + state + " uninstall fence cannot be repaired by retry");
            // Each malformed object is removed before the next state, because the next one is
            // created at the same path.
            if (state == "directory") Directory.Delete(path); else File.Delete(path);
        }

        // A pending update excludes a new uninstall reservation.
        var pendingUpdate = new InstallationActiveAttempt("cylavan.installation-active.v1", catalog.InstallationId, request.CatalogSha256,
            Guid.NewGuid(), new string('a', 64), Path.Combine(request.VersionsRoot, "update.sqlite"));
        // Creating an active update attempt puts the installation into the update-pending state;
        // the attempt file is deleted afterwards through ActivePath so the real reservation can be
        // created.
        InstallationActiveAttemptStore.CreateActiveCore(pendingUpdate, catalog);
        deny(() => InstallationUninstallFenceStore.CreateCore(request, catalog),
             "pending update cannot be overwritten by uninstall reservation");
        check(!File.Exists(path), "update conflict does not create uninstall reservation");
        File.Delete(InstallationActiveAttemptStore.ActivePath(request.VersionsRoot));

        // Actual durable reservation preserves the exact request/catalog closure and rejects both update gates.
        InstallationUninstallFenceStore.CreateCore(request, catalog);
        // Byte-for-byte equality with the earlier Encode output shows that CreateCore writes
        // exactly the canonical encoding.
        check(File.ReadAllBytes(path).SequenceEqual(bytes), "actual durable reservation preserves exact request and roster pins");
        using (var input = File.OpenRead(path))
            check(InstallationUninstallFenceStore.Read(input, request, catalog) == fence,
                  "canonical closed bounded fence roundtrips actual stored bytes");
        deny(() => InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot),
             "valid uninstall reservation blocks runtime even without cleanup journal");
        deny(() => InstallationActiveAttemptStore.CreateActiveCore(pendingUpdate, catalog),
             "uninstall reservation prevents a new update intent");
        deny(() => InstallationUninstallFenceStore.CreateCore(request, catalog),
             "same uninstall cannot silently reset persistent fence");
        // The file must be unchanged after the three denied calls above, so each denial happens
        // before anything is written.
        check(File.ReadAllBytes(path).SequenceEqual(bytes), "denied retries preserve actual fence bytes");

        // Six invalid contents: empty; the canonical bytes plus one trailing space; an empty JSON
        // object; one byte over Maximum; the last character replaced by an unknown Force field and
        // a closing brace; and a second Profiles key inserted ahead of the Protocol key.
        byte[][] corrupt = new[] {
            Array.Empty<byte>(), bytes.Concat(new byte[] { 0x20 }).ToArray(),
            "{}"u8.ToArray(), new byte[InstallationUninstallFenceStore.Maximum + 1],
            Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes)[..^1] + ",\"Force\":true}"),
            Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\"Protocol\":", "\"Profiles\":2,\"Protocol\":",
                                                                         StringComparison.Ordinal))
        };
        foreach (byte[] content in corrupt) {
            File.WriteAllBytes(path, content);
            // The read handle stays open until the end of each iteration, so RequireClearCore is
            // checked while it is still held.
            using var file = File.OpenRead(path);
            deny(() => InstallationUninstallFenceStore.Read(file, request, catalog),
                 "empty/oversized/noncanonical/unknown/duplicate field fence denied");
            deny(() => InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot),
                 "invalid fence bytes cannot release persistent runtime prohibition");
        }
        File.Delete(path);

        // Actual operating-system process termination at each reservation phase.
        string requestPath = Path.Combine(request.VersionsRoot, "crash-request.json");
        string catalogPath = Path.Combine(request.VersionsRoot, "crash-catalog.json");
        // The child cannot receive objects, so the request and catalog are written to files that
        // Crash deserializes with JsonSerializer.
        File.WriteAllBytes(requestPath, InstallationUninstall.Encode(request));
        File.WriteAllBytes(catalogPath, InstallationProfileCatalogStore.Encode(catalog, catalog.VersionsRoot, catalog.OwnerSid));
        foreach (string phase in new[] { "reserved", "after_flush" }) {
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            // Under the dotnet host, ProcessPath is the host itself, so the assembly path is added
            // first to relaunch this same program.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet")
                info.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            foreach (string argument in new[] { "--uninstall-fence-crash", phase, requestPath, catalogPath })
                info.ArgumentList.Add(argument);
            using var child = Process.Start(info)!;
            // A child still running after 30 seconds is killed together with its process tree, and
            // the run fails.
            if (!child.WaitForExit(30_000)) { child.Kill(true); throw new Exception("uninstall fence crash child timed out"); }
            // Exit code 79 comes only from the phase hook in Crash. Empty stdout and stderr show
            // that the child printed no success report.
            check(child.ExitCode == 79 && child.StandardOutput.ReadToEnd() == "" && child.StandardError.ReadToEnd() == "",
                  "actual child exits79 at " + phase + " without success report");
            deny(() => InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot),
                 "uninstall fence survives actual process termination at " + phase);
            // At reserved, the file must exist with zero length; at after_flush, it must hold the
            // full canonical bytes. FileInfo.Length throws on a missing file, so a missing fence
            // fails the run.
            check(phase == "reserved" ? new FileInfo(path).Length == 0 : File.ReadAllBytes(path).SequenceEqual(bytes),
                  "actual " + phase + " crash preserves unresolved reservation");
            File.Delete(path);
        }

        // Points the first member's cleanup manifest at the fence path itself; Encode must refuse
        // a request whose cleanup input is the fence.
        var alias = request with { Members = new[] { request.Members[0] with { CleanupManifestPath = path }, request.Members[1] } };
        deny(() => InstallationUninstall.Encode(alias), "cleanup input cannot alias installation uninstall fence");
        // Off Windows, the native entry must throw PlatformNotSupportedException. A normal return
        // reaches the explicit throw, and any other exception escapes the check.
        if (!OperatingSystem.IsWindows())
            try { InstallationUninstallFenceStore.FenceIdleWindows("missing", "invalid"); throw new Exception("native fence bypass"); }
            catch (PlatformNotSupportedException) { check(true, "native persistent fence entry refuses Linux before I/O"); }
    }
}
