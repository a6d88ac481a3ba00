/*
 * Runs Windows-only fixtures for native file removal: a READ|DELETE holder on one file, a DPAPI
 * key file held open while it is unwrapped, and child processes that exit while holding a file.
 * Each runner creates a private temp root for the current user's SID, collects check names in a
 * list, returns an anonymous result object and deletes the root in a finally block. Run starts
 * this same program again with a crash-child flag plus root, token and mode, the inputs CrashChild
 * takes. It judges the child only by exit code, empty output and the file left behind.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

/// <summary>
/// The Windows halves of the portable removal-holder, held-key and single-removal checks: real
/// READ|DELETE holders, real DPAPI unwrapping from a held key file, and a child process that exits
/// while holding (or after marking for deletion) one original file.
/// </summary>
internal static class NativeFileRemovalWindowsChecks
{
    /// <summary>
    /// Every failure surfaces as InvalidDataException whose message is the given code, so a failing
    /// check names itself.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    /// <summary>
    /// Lowercase hex, compared as a string with the holder's observed Sha256, so both sides must
    /// use the same format.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// The current user's SID string is the owner for every directory and holder check; with no SID
    /// the fixture stops.
    /// </summary>
    private static string Owner() => WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidDataException("fixture_removal_owner");

    private static string Root(string name)
    {
        // The GUID suffix keeps concurrent runs apart, and the directory is validated against the
        // owner before any file goes in.
        var root = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
        UserPrivateDirectory.CreateWindows(root, true);
        WindowsPrivateDirectory.Validate(root, Owner());
        return root;
    }

    /// <summary>True only when the open fails with a Windows sharing violation (32).</summary>
    private static bool Blocked(Action open)
    {
        // The low 16 bits of HResult carry the Win32 error, and 32 is a sharing violation. Any
        // other IOException propagates, and a successful open returns false.
        try { open(); return false; }
        catch (IOException error) when ((error.HResult & 0xffff) == 32) { return true; }
    }

    internal static object RunRemovalHolders()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_removal_holders_fixture_requires_windows");
        var checks = new List<string>();
        var owner = Owner();
        var root = Root("ralbevia-native-removal-holders-");
        try
        {
            var path = Path.Combine(root, "existing.bin");
            var original = "RALBEVIA SYNTHETIC ADMISSION"u8.ToArray();
            File.WriteAllBytes(path, original);
            // Runs the shared shape first, then the exclusive one, over the same file.
            foreach (var exclusive in new[] { false, true })
            {
                using (var holder = NativeRemovalInventoryFile.OpenWindows(path, 1024, owner, exclusive))
                {
                    holder.RequireCurrentWindows(owner);
                    // The writer asks for full sharing itself, so a block here can only come from
                    // the holder refusing write sharing.
                    Require(!holder.RemovalConfirmed && holder.Inventory.Observation.Sha256 == Hash(original)
                        && Blocked(() => new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete).Dispose()),
                        "fixture_holder_denies_writers_without_removal");
                    // Only the shared shape admits another reader; the exclusive one admits nobody.
                    Require(Blocked(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete).Dispose()) == exclusive,
                        "fixture_holder_reader_admission_matches_shape");
                    var foreign = false;
                    // A fixed SID that is not the current user must fail with exactly
                    // removal_inventory_changed; any other message propagates.
                    try { holder.RequireCurrentWindows("S-1-5-21-101-102-103-1001"); }
                    catch (InvalidDataException error) when (error.Message == "removal_inventory_changed") { foreign = true; }
                    Require(foreign, "fixture_holder_foreign_owner_denied");
                }
                // Read after the holder is disposed, so it proves that neither shape wrote to the
                // file.
                Require(File.ReadAllBytes(path).AsSpan().SequenceEqual(original), "fixture_holder_preserves_original_bytes");
                checks.Add((exclusive ? "exclusive" : "shared") + " actual READ|DELETE holder blocks writers, checks owner and preserves original bytes");
            }
            return new { Result = "NATIVE_REMOVAL_HOLDER_ADMISSION_PASS", Checks = checks,
                DestructiveRemoval = "NOT_RUN", CoordinatorIntegration = "NOT_RUN" };
        }
        finally { Directory.Delete(root, true); }
    }

    internal static object RunHeldKey()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_held_key_fixture_requires_windows");
        var checks = new List<string>();
        var root = Root("ralbevia-native-held-key-");
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The first call creates and wraps the key; queue-key.dpapi below is the wrapped file it
        // leaves in root.
        var key = UserStorage.LoadOrCreateKey(root, scope);
        try
        {
            var path = Path.Combine(root, "queue-key.dpapi");
            var wrapped = File.ReadAllBytes(path);
            using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A non-zero start position shows that LoadExistingKey puts the stream back where
                // the caller left it.
                held.Position = 3;
                var again = UserStorage.LoadExistingKey(held, scope);
                Require(again.AsSpan().SequenceEqual(key) && held.Position == 3 && held.CanRead, "fixture_held_key_unwraps_and_restores_position");
                CryptographicOperations.ZeroMemory(again);
                checks.Add("actual current-user DPAPI key unwraps from held stream and restores caller position");
                var foreign = false;
                // Only SourceId changes, so a CryptographicException means the scope itself feeds
                // the unwrap.
                try { UserStorage.LoadExistingKey(held, scope with { SourceId = Guid.NewGuid() }); }
                catch (CryptographicException) { foreign = true; }
                Require(foreign && held.Position == 3, "fixture_held_key_foreign_scope_denied");
                checks.Add("actual DPAPI entropy refuses another source scope without moving the held stream");
                // The held stream shares only Read, so both a writer and a delete must hit sharing
                // violation 32.
                Require(Blocked(() => new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose())
                    && Blocked(() => File.Delete(path)), "fixture_held_key_denies_writers_and_deletion");
                checks.Add("held wrapped key denies writers and deletion with Windows sharing32");
                // Called again while the file is held open; the byte comparison after the block
                // shows the existing key was reused, not rewritten.
                var reused = UserStorage.LoadOrCreateKey(root, scope);
                Require(reused.AsSpan().SequenceEqual(key), "fixture_held_key_reused");
                CryptographicOperations.ZeroMemory(reused);
            }
            Require(File.ReadAllBytes(path).AsSpan().SequenceEqual(wrapped), "fixture_held_key_bytes_preserved");
            checks.Add("existing held key is reused and its wrapped bytes are never replaced");
            return new { status = "NATIVE_HELD_KEY_DPAPI_PASS", checks, roleSeparatedPowerShellHelperChainEvidence = "NOT_RUN" };
        }
        finally
        {
            // Zeroed even when a check throws, before the directory goes.
            CryptographicOperations.ZeroMemory(key);
            Directory.Delete(root, true);
        }
    }

    internal static object Run()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_file_removal_fixture_requires_windows");
        var checks = new List<string>();
        var root = Root("ralbevia-native-file-removal-");
        try
        {
            // A child exiting while it holds the file leaves it in place; one that set the delete
            // disposition first loses it when the kernel closes the handle.
            foreach (var (mode, exit, removed) in new[] { ("held", 79, false), ("disposed", 80, true) })
            {
                var token = Guid.NewGuid().ToString("N");
                var path = Path.Combine(root, mode + ".bin");
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes(token));
                // When the host is dotnet, the assembly path must come first so the child runs
                // this same program and not a bare dotnet.
                var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                    start.ArgumentList.Add(typeof(NativeFileRemovalWindowsChecks).Assembly.Location);
                foreach (var argument in new[] { "--native-file-removal-crash-child", root, token, mode }) start.ArgumentList.Add(argument);
                using (var child = Process.Start(start) ?? throw new InvalidDataException("fixture_removal_child_start"))
                {
                    // Both pipes are drained asynchronously before waiting, so a child that writes
                    // much cannot block on a full pipe.
                    var stdout = child.StandardOutput.ReadToEndAsync();
                    var stderr = child.StandardError.ReadToEndAsync();
                    // After sixty seconds the whole process tree is killed and reaped before the
                    // timeout is reported.
                    if (!child.WaitForExit(60_000)) { child.Kill(true); child.WaitForExit(); throw new InvalidDataException("fixture_removal_child_timeout"); }
                    // Any output on either stream fails the check, along with a wrong exit code.
                    Require(child.ExitCode == exit && stdout.GetAwaiter().GetResult() == "" && stderr.GetAwaiter().GetResult() == "",
                        "fixture_removal_child_exit");
                }
                // For held the token bytes must still be there; for disposed the path must be
                // gone.
                Require(removed ? !Path.Exists(path) : File.ReadAllText(path) == token, "fixture_removal_child_outcome");
                checks.Add(mode + " actual child exit " + exit + (removed ? " removes only its disposed original" : " leaves its held original intact"));
            }
            var bound = Path.Combine(root, "bound.bin");
            var bytes = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(bound, bytes);
            NativeMarkerIdentity Identity()
            {
                // 0x80000000 is GENERIC_READ. The handle is shared for reading only and closed as
                // soon as the identity is read.
                using var handle = NativeBoundMarkerDelete.OpenHandleWindows(bound, 0x80000000, FileShare.Read);
                return NativeBoundMarkerDelete.RegularIdentityWindows(handle, false, 4096);
            }
            var first = Identity();
            // Same bytes under the same name, but another file: the earlier identity must not delete it.
            File.Delete(bound);
            File.WriteAllBytes(bound, bytes);
            var swapped = false;
            // The identity from the deleted file must make the open fail with
            // marker_delete_identity even though name and bytes match.
            try { NativeBoundMarkerDelete.OpenRegularWindows(bound, bytes, first, 4096).Dispose(); }
            catch (InvalidDataException error) when (error.Message == "marker_delete_identity") { swapped = true; }
            Require(swapped && File.Exists(bound), "fixture_swapped_file_not_removed");
            checks.Add("actual same-bytes replacement refused by earlier file identity");
            // A fresh identity of the current file is allowed, and the empty callback adds no work
            // before the delete.
            using (var delete = NativeBoundMarkerDelete.OpenRegularWindows(bound, bytes, Identity(), 4096))
                delete.DeleteWindows(() => { });
            Require(!Path.Exists(bound), "fixture_bound_delete_removed");
            checks.Add("actual bound handle delete removes exactly the observed file");
            return new { result = "NATIVE_FILE_REMOVAL_PASS", checks, crashProcesses = 2, powerLoss = "NOT_RUN" };
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Holds root/mode.bin exclusively, requires its bytes to be the parent's token, then exits
    /// without closing the handle: 79 after only holding it, 80 after setting its delete
    /// disposition.
    /// </summary>
    internal static void CrashChild(string root, string token, string mode)
    {
        // The token is hashed with the same ASCII encoding the parent used to write the file.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_file_removal_child_requires_windows");
        Require(mode is "held" or "disposed", "fixture_removal_child_mode");
        var owner = Owner();
        // The directory lease is taken before validation and rechecked after the holder opens, so
        // the root cannot be swapped in between.
        using var parent = NativeDirectoryLease.AcquireWindows([root]);
        WindowsPrivateDirectory.Validate(root, owner);
        using var holder = NativeRemovalInventoryFile.OpenWindows(Path.Combine(root, mode + ".bin"), 4096, owner, true);
        Require(holder.Inventory.Observation.Sha256 == Hash(Encoding.ASCII.GetBytes(token)), "fixture_removal_child_token");
        parent.RequireCurrentWindows();
        holder.RequireCurrentWindows(owner);
        // This marks the file for deletion on the holder's own handle, so it goes only when the
        // kernel closes that handle at exit.
        if (mode == "disposed") NativeBoundMarkerDelete.DispositionWindows(holder.HandleWindows);
        // Exit is called with the lease and holder still open, and their using blocks never run,
        // so the parent sees a crash-like exit with handles closed by the kernel.
        Environment.Exit(mode == "held" ? 79 : 80);
    }
}
