/*
 * Builds a small ZIP package in memory with two files and an inventory.json, then checks that
 * PackageStager derives the file list only when given the matching package hash. In a temp
 * directory, it publishes a source tree through VersionFiles.CopyNew and holds the published files
 * with HoldVerified. It also exercises refusals for overwrites, cancellation, tampered or extra
 * source content, extra directories, bad inventory paths, symlinks and a tampered published copy.
 * The same Require/Throws helpers collect the labels of the checks that passed, and a failure
 * aborts with an Exception.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class VersionPublicationChecks
{
    public static object Run()
    {
        var checks = new List<string>();
        // These bytes are only written and hashed, never run.
        var executable = "SYNTHETIC EXECUTABLE NEVER LAUNCHED"u8.ToArray();
        var configuration = "SYNTHETIC CONFIG"u8.ToArray();
        byte[] package;
        using (var stream = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes
            // the ZIP central directory, so ToArray below sees a complete archive.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                using (var entry = archive.CreateEntry("UI/CylaVan.UI.exe").Open()) { entry.Write(executable); }
                using (var entry = archive.CreateEntry("UI/settings.json").Open()) { entry.Write(configuration); }
                // Each inventory entry records the path, the byte length and the lowercase hex
                // SHA-256 of one file.
                var entries = new[] { new { path = "UI/CylaVan.UI.exe", bytes = executable.Length, sha256 = Hash(executable) }, new { path = "UI/settings.json", bytes = configuration.Length, sha256 = Hash(configuration) } };
                // The `using var` stream is disposed at the end of this block, before the archive
                // itself, so the inventory entry is complete when the archive closes.
                using var inventory = archive.CreateEntry("inventory.json").Open();
                inventory.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { protocol = "cylavan.package.v1", files = entries }));
            }
            package = stream.ToArray();
        }
        // The package hash passed here is computed separately from the bytes; the next two checks
        // show the inventory is accepted only when it matches.
        var files = PackageStager.InspectInventory(package, Hash(package));
        Require(files.Count == 2 && files[0].Path == "UI/CylaVan.UI.exe" && files[0].Sha256 == Hash(executable), "publication inventory derives exact paths and hashes from validated real ZIP");
        Throws(() => PackageStager.InspectInventory(package, new string('a', 64)), "staging_zip_signed_view", "wrong independent package hash cannot become publication inventory");
        var directory = Path.Combine(Path.GetTempPath(), "ralbevia-version-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var source = Path.Combine(directory, "source");
        var target = Path.Combine(directory, "published");
        Directory.CreateDirectory(Path.Combine(source, "UI"));
        File.WriteAllBytes(Path.Combine(source, "UI/CylaVan.UI.exe"), executable);
        File.WriteAllBytes(Path.Combine(source, "UI/settings.json"), configuration);
        try
        {
            VersionFiles.CopyNew(source, target, files);
            Require(Hash(File.ReadAllBytes(Path.Combine(target, "UI/CylaVan.UI.exe"))) == Hash(executable) && Hash(File.ReadAllBytes(Path.Combine(target, "UI/settings.json"))) == Hash(configuration), "real version file transaction publishes byte-identical nested files");
            // CopyNew stages into `.version-pending-*` directories beside the target, and none may
            // remain after success.
            Require(Directory.GetDirectories(directory, ".version-pending-*").Length == 0, "successful publication leaves no temporary version directory");
            Throws(() => VersionFiles.CopyNew(source, target, files), "version_target_exists", "existing published version cannot be overwritten");
            // The returned streams are disposed in the finally so later steps can reopen the
            // files.
            var held = VersionFiles.HoldVerified(target, files);
            try
            {
                var denied = false;
                // An exclusive write-open must fail with IOException while the hold is active.
                try { using (new FileStream(Path.Combine(target, "UI/settings.json"), FileMode.Open, FileAccess.Write, FileShare.None)) { } }
                catch (IOException) { denied = true; }
                Require(denied, "held published inventory rejects cooperating write-open");
            }
            finally { foreach (var stream in held) { stream.Dispose(); } }
            var failed = Path.Combine(directory, "failed");
            var refused = false;
            try { VersionFiles.CopyNew(source, failed, files, () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { refused = true; }
            // Refusal must leave neither the target nor any pending directory behind.
            Require(refused && !Directory.Exists(failed) && Directory.GetDirectories(directory, ".version-pending-*").Length == 0, "pre-publication refusal removes only owned temporary directory and publishes no target");
            // Damage is written to the source and undone a few steps later, so the following
            // checks start from the original bytes.
            File.WriteAllText(Path.Combine(source, "UI/settings.json"), "DAMAGED");
            Throws(() => VersionFiles.CopyNew(source, failed, files), "version_file_hash", "tampered source is refused before target creation");
            Require(!Directory.Exists(failed), "source refusal leaves no published version");
            File.WriteAllBytes(Path.Combine(source, "UI/settings.json"), configuration);
            File.WriteAllText(Path.Combine(source, "extra.txt"), "EXTRA");
            Throws(() => VersionFiles.CopyNew(source, failed, files), "version_inventory", "unreviewed source file refuses exact-inventory publication");
            File.Delete(Path.Combine(source, "extra.txt"));
            Action copyFailed = () => VersionFiles.CopyNew(source, failed, files);
            // The three cases are an empty top-level directory, an empty directory under the
            // inventoried UI folder, and a deep chain under an unknown folder.
            foreach (var extra in new[] { "empty", "UI/empty", "unknown/a/b/c/d/e/f/g/h/i/j" })
            {
                Directory.CreateDirectory(Path.Combine(source, extra.Replace('/', Path.DirectorySeparatorChar)));
                Throws(copyFailed, "version_inventory", "additional directory refuses publication before descent: " + extra);
                Require(!Directory.Exists(failed) && Directory.GetDirectories(directory, ".version-pending-*").Length == 0, "directory refusal creates no target or owned temporary directory: " + extra);
                // For UI/empty only the new subdirectory is removed so that UI and its files
                // remain; the other cases remove their top-level folder.
                var top = extra.Split('/')[0];
                Directory.Delete(Path.Combine(source, top == "UI" ? "UI/empty" : top), true);
            }
            Throws(() => VersionFiles.HoldVerified(source, [files[0], files[0]]), "version_inventory", "duplicate inventory paths cannot widen the directory namespace");
            // Every one of these paths must be refused with version_file_path.
            foreach (var invalid in new[] { "../outside", "UI//settings.json", "/absolute", "UI/../settings.json", "UI\\settings.json", "UI/settings.json:stream", new string('a', 201) })
            { Throws(() => VersionFiles.HoldVerified(source, [files[0] with { Path = invalid }]), "version_file_path", "invalid inventory path refuses traversal: " + invalid); }
            foreach (var stream in VersionFiles.HoldVerified(source + Path.DirectorySeparatorChar, files)) { stream.Dispose(); }
            // Reaching this line means the trailing-separator call did not throw, so the label is
            // simply recorded.
            Require(true, "directory with trailing separator retains exact inventory verification");
            if (!OperatingSystem.IsWindows())
            {
                var link = Path.Combine(source, "UI", "linked");
                // The link sits under UI, points back at the temp root and is not in the
                // inventory, yet its presence alone must be refused; Directory.Delete removes only
                // the link.
                Directory.CreateSymbolicLink(link, directory);
                try { Throws(() => VersionFiles.HoldVerified(source, files), "version_directory_reparse", "directory symlink refuses traversal even when outside exact inventory"); }
                finally { Directory.Delete(link); }
            }
            File.WriteAllText(Path.Combine(target, "UI/settings.json"), "DAMAGED");
            Throws(() => VersionFiles.HoldVerified(target, files), "version_file_hash", "tampered published version refuses readback lease");
            File.WriteAllBytes(Path.Combine(target, "UI/settings.json"), configuration);
            // This exclusive open succeeds only if the failed HoldVerified above released the
            // handles it had opened; otherwise the IOException ends the run.
            using (new FileStream(Path.Combine(target, "UI/CylaVan.UI.exe"), FileMode.Open, FileAccess.Write, FileShare.None)) { Require(true, "failed inventory readback releases previously opened file handles"); }
            if (!OperatingSystem.IsWindows())
            {
                var rejected = false;
                try { NativeVersionPublisher.PublishWindows(null, "missing", "pin", "missing", "missing", "sid", "pin"); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Require(rejected, "native publication rejects Linux before inspecting or mutating any supplied path");
                rejected = false;
                try { NativeVersionPublisher.ReadPublishedWindows(null, "missing", "pin", "missing", "sid", "pin"); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Require(rejected, "native publication readback has no unsupported-platform success fallback");
            }
        }
        finally { Directory.Delete(directory, true); }
        return new { checks, case_collision_probe = "NOT_RUN", holder_verification = "NOT_RUN", native_lkg_state = "NOT_IMPLEMENTED", native_rollback_publication = "NOT_RUN" };

        // Records the label only when the condition holds; otherwise the thrown Exception stops
        // all remaining checks.
        void Require(bool ok, string label)
        {
            if (!ok) { throw new Exception(label); }
            checks.Add(label);
        }

        // The expected code must match the InvalidDataException message exactly; any other outcome
        // fails the check.
        void Throws(Action action, string code, string label)
        {
            try { action(); }
            catch (InvalidDataException error) when (error.Message == code) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the bytes, the same form the inventory entries use.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
