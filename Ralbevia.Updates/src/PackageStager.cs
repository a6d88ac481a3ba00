/*
 * Checks a signed update package (a ZIP file) against its manifest and detached signature, decodes
 * the files listed in its inventory.json into memory, and can also record acceptance in a journal
 * and publish the files to a staging directory named after the package SHA-256. Most entry points
 * run the same steps in order: size and path checks, then CollectorUpdateVerifier verification,
 * then Decode bound to the signed package hash, then, where used, UpdateAcceptanceJournal
 * acceptance, whose update must equal the verified one. Staging writes into a fresh .pending-
 * directory, checks the written bytes again, and moves that directory into place. If the
 * destination already exists, its files are compared byte for byte against the decoded files
 * instead. Decoded content is held as a path-to-bytes dictionary with case-insensitive keys, and
 * later checks and writes all use that one copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
namespace Ralbevia.Updates;
public static class PackageStager
{
    /// <summary>
    /// Maximum count of payload files; the archive may hold one more entry, which is
    /// inventory.json.
    /// </summary>
    const int Limit = 256;
    /// <summary>
    /// Total expanded payload budget across all files: 268,435,456 bytes, which is 256 MiB.
    /// </summary>
    const long ExpandedLimit = 268_435_456L;
    /// <summary>
    /// Returns true only if the file's length and every byte match expected, reading in 32 KiB
    /// chunks.
    /// </summary>
    static bool ExistingBytesEqual(string path, byte[] expected)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length != expected.Length) return false;
        var buffer = new byte[32 * 1024];
        var offset = 0;
        // A short read of zero bytes before the expected length counts as a mismatch, so the loop
        // cannot spin on a file that shrank.
        while (offset < expected.Length) { var count = Math.Min(buffer.Length, expected.Length - offset); var read = input.Read(buffer, 0, count); if (read == 0 || !buffer.AsSpan(0, read).SequenceEqual(expected.AsSpan(offset, read))) return false; offset += read; }
        // Rejects a file that grew while it was being read: it must be at end of stream and still
        // have the expected length.
        return input.ReadByte() == -1 && input.Length == expected.Length;
    }
    /// <summary>
    /// Verifies a package file and records it in the acceptance journal without writing any staged
    /// files; returns the sorted inventory and its total byte count.
    /// </summary>
    public static async Task<AcceptedPackageFile> AcceptFileAsync(
        string path, string journal, byte[] raw, byte[] signature, ECDsa key,
        UpdateContext configured, DateTimeOffset now, CancellationToken token = default,
        Action? beforeCommit = null, Action? afterCommit = null)
    {
        var operationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        // The manifest must be 1 to 65,536 bytes and the signature exactly 64 bytes.
        if (raw.Length is <= 0 or > 64 * 1024 || signature.Length != 64) throw new InvalidDataException("update_size");
        // Private copies keep later changes to the caller's arrays out of verification and
        // acceptance.
        var manifest = raw.ToArray();
        var detached = signature.ToArray();
        // The path must be absolute and already normalized, so "/a/../b" or a relative path fails.
        Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path, "staging_file_path");
        RealDirectory(Path.GetDirectoryName(path)!);
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "staging_file_symlink");
        // FileShare.Read stops other writers from opening the package while this stream is open.
        await using var package = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous);
        // The verification instant is the caller's now plus the real time elapsed since entry, so
        // checks made later in the operation use a later time.
        var verified = await CollectorUpdateVerifier.VerifyStreamAsync(
            manifest, detached, package, key, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), token).ConfigureAwait(false);
        package.Position = 0;
        // Decode is bound to the SHA-256 from the verified manifest, so the archive read must be
        // the signed one.
        var files = Decode(package, verified.PackageSha256, token);
        token.ThrowIfCancellationRequested();
        var inventory = files.Select(e => new PackageInventoryFile(e.Key, e.Value.Length, Hash(e.Value)))
            .OrderBy(e => e.Path, StringComparer.Ordinal).ToArray();
        // The same open stream is passed to the journal, along with the optional hooks that run
        // around its commit.
        var acceptedState = await UpdateAcceptanceJournal.AcceptStreamAsync(
            journal, manifest, detached, package, key, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), token,
            beforeCommit, afterCommit).ConfigureAwait(false);
        // A journal that returns a different update than the one just verified is treated as a
        // failure.
        Require(acceptedState.Update == verified, "staging_file_acceptance");
        return new AcceptedPackageFile(
            "cylavan.accepted-package-file.v1", acceptedState, inventory,
            inventory.Sum(file => file.Bytes), "ACCEPTED_PENDING_NATIVE_VERIFICATION",
            "NOT_GRANTED", "NOT_HELD");
    }
    /// <summary>
    /// Accepts staging storage only off Windows, only as a normalized absolute path with no reparse
    /// points up to the root, and only with mode exactly 0700.
    /// </summary>
    static void PrivateStageStorage(string storage)
    {
        Require(!OperatingSystem.IsWindows(), "staging_windows_acl_not_verified");
        Require(Path.IsPathFullyQualified(storage) && Path.GetFullPath(storage) == storage, "staging_storage_path");
        RealDirectory(storage);
        if (!OperatingSystem.IsWindows()) Require(File.GetUnixFileMode(storage) ==
            (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute), "staging_storage_mode");
    }
    // Staged directories are created owner-only (0700) where Unix modes apply.
    static void CreatePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    /// <summary>
    /// Checks that an already written directory has the expected set of paths and that each file is
    /// a plain file with identical bytes.
    /// </summary>
    static void VerifyPublished(string directory, Dictionary<string, byte[]> files)
    {
        RealDirectory(directory);
        PackageDirectoryNamespace.Verify(directory, files.Keys, "staging_retry_files", "staging_path", "staging_retry_symlink");
        foreach (var (relative, bytes) in files)
        {
            var path = Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));
            // Any link in place of a file, or any byte difference, fails with
            // staging_retry_tamper.
            Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && ExistingBytesEqual(path, bytes), "staging_retry_tamper");
        }
    }
    /// <summary>
    /// Verifies, journals and stages a package file into storage/&lt;sha256&gt;, and returns the
    /// same result whether this call published the files or found them already published.
    /// </summary>
    public static async Task<StagedPackage> StageFileAsync(
        string storage, string journal, string packagePath, byte[] raw, byte[] signature,
        ECDsa key, UpdateContext configured, DateTimeOffset now, CancellationToken token = default,
        Action? afterFiles = null, Action? afterPublish = null)
    {
        var operationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        if (raw.Length is <= 0 or > 64 * 1024 || signature.Length != 64) throw new InvalidDataException("update_size");
        var manifest = raw.ToArray();
        var detached = signature.ToArray();
        // Storage is checked before any acceptance is written, so a bad storage directory fails
        // without a journal entry.
        PrivateStageStorage(storage);
        Require(Path.IsPathFullyQualified(packagePath) && Path.GetFullPath(packagePath) == packagePath, "staging_file_path");
        RealDirectory(Path.GetDirectoryName(packagePath)!);
        Require((File.GetAttributes(packagePath) & FileAttributes.ReparsePoint) == 0, "staging_file_symlink");
        await using var package = new FileStream(
            packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous);
        var update = await CollectorUpdateVerifier.VerifyStreamAsync(
            manifest, detached, package, key, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), token).ConfigureAwait(false);
        package.Position = 0;
        var files = Decode(package, update.PackageSha256, token);
        token.ThrowIfCancellationRequested();
        var accepted = await UpdateAcceptanceJournal.AcceptStreamAsync(
            journal, manifest, detached, package, key, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), token).ConfigureAwait(false);
        Require(accepted.Update == update, "staging_acceptance_mismatch");
        // The destination is named by the package hash, so the same package always maps to the
        // same directory.
        var destination = Path.Combine(storage, update.PackageSha256);
        var result = new StagedPackage("cylavan.staged-package.v1", update.UpdateId, update.PackageSha256,
            destination, "STAGED_PENDING_NATIVE_VERIFICATION", "NOT_GRANTED");
        // An earlier run already published this package, so its contents are only compared byte
        // for byte.
        if (Directory.Exists(destination)) { VerifyPublished(destination, files); return result; }
        // A unique pending name under storage lets the final Directory.Move stay inside one
        // directory.
        var temporary = Path.Combine(storage, ".pending-" + Guid.NewGuid().ToString("N"));
        CreatePrivateDirectory(temporary);
        // If anything fails before the move, the finally block deletes the pending directory;
        // after a successful move it no longer exists, so nothing is deleted.
        try
        {
            foreach (var (relative, bytes) in files)
            {
                token.ThrowIfCancellationRequested();
                var path = Path.Combine(temporary, relative.Replace('/', Path.DirectorySeparatorChar));
                CreatePrivateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew fails if the path already exists, so two inventory entries can never
                // write the same file.
                await using var output = new FileStream(path, new FileStreamOptions
                {
                    // Permissions are fixed at creation without process-global umask mutation.
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    Options = FileOptions.Asynchronous,
                    UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                await output.WriteAsync(bytes, token).ConfigureAwait(false);
                // Flush(true) forces the bytes to disk before the directory is moved into place.
                output.Flush(true);
            }
            // The hook runs after all files are written; everything after it checks state again
            // instead of trusting what was written.
            afterFiles?.Invoke();
            token.ThrowIfCancellationRequested();
            PrivateStageStorage(storage);
            package.Position = 0;
            // The package file is read and verified a second time; any change since the first read
            // fails with staging_file_changed.
            Require(await CollectorUpdateVerifier.VerifyStreamAsync(
                manifest, detached, package, key, configured,
                now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), token).ConfigureAwait(false) == update,
                "staging_file_changed");
            VerifyPublished(temporary, files);
            // The manifest is checked once more at the current elapsed time, just before
            // publishing.
            CollectorUpdateVerifier.RevalidateManifest(
                update, manifest, detached, key, configured,
                now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted));
            // Directory.Move throws if the destination now exists, and the finally block then
            // removes the pending directory.
            Directory.Move(temporary, destination); afterPublish?.Invoke(); return result;
        }
        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
    }

    /// <summary>
    /// Verifies and decodes a package file without touching a journal or storage, and returns its
    /// sorted inventory.
    /// </summary>
    public static async Task<ValidatedPackageFile> ValidateFileAsync(
        string path, byte[] raw, byte[] signature, ECDsa trustedKey, UpdateContext configured,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var operationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        cancellationToken.ThrowIfCancellationRequested();
        if (raw.Length is <= 0 or > 64 * 1024 || signature.Length != 64) throw new InvalidDataException("update_size");
        var manifest = raw.ToArray();
        var detached = signature.ToArray();
        Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path, "staging_file_path");
        RealDirectory(Path.GetDirectoryName(path)!);
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "staging_file_symlink");
        await using var package = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous);
        var verified = await CollectorUpdateVerifier.VerifyStreamAsync(
            manifest, detached, package, trustedKey, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), cancellationToken).ConfigureAwait(false);
        package.Position = 0;
        var files = Decode(package, verified.PackageSha256, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        package.Position = 0;
        // A second verification must give the same result, so the file cannot have changed while
        // it was being decoded.
        Require(await CollectorUpdateVerifier.VerifyStreamAsync(
            manifest, detached, package, trustedKey, configured,
            now + System.Diagnostics.Stopwatch.GetElapsedTime(operationStarted), cancellationToken).ConfigureAwait(false) == verified,
            "staging_file_changed");
        var inventory = files
            .Select(entry => new PackageInventoryFile(entry.Key, entry.Value.Length, Hash(entry.Value)))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray();
        return new ValidatedPackageFile("cylavan.validated-package-file.v1",
            verified, path, inventory, inventory.Sum(entry => entry.Bytes),
            "PACKAGE_INVENTORY_VERIFIED", "NOT_GRANTED", "NOT_HELD");
    }
    /// <summary>
    /// Decodes a package held in memory against the given hash and lists its files.
    /// </summary>
    public static IReadOnlyList<PackageInventoryFile> InspectInventory(byte[] package, string packageSha256)
        => Inventory(Decode(package, packageSha256));
    public static IReadOnlyList<PackageInventoryFile> InspectInventory(
        Stream package, string packageSha256, CancellationToken token = default)
    {
        // Decode rewinds and reads the stream, so the stream must be readable and seekable.
        if (package is null || !package.CanRead || !package.CanSeek)
            throw new InvalidDataException("staging_zip_source");
        // The caller's stream position is put back on success and on failure.
        var originalPosition = package.Position;
        try
        {
            var length = package.Length;
            // Streams larger than 1 GiB (1,073,741,824 bytes) or empty streams are rejected before
            // decoding.
            Require(length > 0 && length <= 1024 * 1024 * 1024, "staging_zip_source_size");
            return Inventory(Decode(package, packageSha256, token));
        }
        finally { package.Position = originalPosition; }
    }
    /// <summary>
    /// Sorting with ordinal comparison gives a stable order; for example "B.txt" comes before
    /// "a.txt".
    /// </summary>
    static IReadOnlyList<PackageInventoryFile> Inventory(Dictionary<string, byte[]> files)
        => Array.AsReadOnly(files
            .Select(entry => new PackageInventoryFile(entry.Key, entry.Value.Length, Hash(entry.Value)))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray());
    /// <summary>
    /// Lowercase hex output matches the [0-9a-f]{64} form required of inventory hashes, so the two
    /// can be compared as plain strings.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    static void Require(bool condition, string reason)
    { if (!condition) throw new InvalidDataException(reason); }
    /// <summary>
    /// Requires the directory to exist and requires it and every ancestor up to the root to be free
    /// of reparse points.
    /// </summary>
    static void RealDirectory(string path)
    {
        var directory = new DirectoryInfo(path);
        Require(directory.Exists, "staging_directory_missing");
        for (DirectoryInfo? current = directory; current is not null; current = current.Parent)
            Require((current.Attributes & FileAttributes.ReparsePoint) == 0, "staging_symlink");
    }
    /// <summary>
    /// Validates an archive-relative path: 1 to 200 characters, made of '/'-separated components.
    /// </summary>
    static void PathName(string name)
    {
        Require(name.Length is > 0 and <= 200, "staging_path");
        // An empty component, such as one from "a//b" or a leading '/', fails the regex below.
        foreach (var component in name.Split('/'))
        {
            // Each component starts with a letter or digit, has at most 80 characters from
            // [A-Za-z0-9_.-], and does not end with a dot.
            Require(System.Text.RegularExpressions.Regex.IsMatch(component, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,79}\z")
                && !component.EndsWith('.') && component is not "." and not "..", "staging_path");
            // The part before the first dot is checked, so "con.txt" and "Lpt1.log" are rejected
            // as Windows device names.
            var stem = component.Split('.')[0].ToUpperInvariant();
            Require(stem is not ("CON" or "PRN" or "AUX" or "NUL")
                && !System.Text.RegularExpressions.Regex.IsMatch(stem, @"\A(COM|LPT)[0-9]\z"), "staging_windows_alias");
        }
        // Only the exact top-level name inventory.json is skipped by callers, so a variant like
        // "INVENTORY.JSON" is rejected here.
        Require(!name.Equals("inventory.json", StringComparison.OrdinalIgnoreCase), "staging_inventory_collision");
    }
    static Dictionary<string, byte[]> Decode(byte[] package, string expectedPackageHash)
    {
        using var input = new MemoryStream(package, false);
        return Decode(input, expectedPackageHash);
    }
    static Dictionary<string, byte[]> Decode(
        Stream package, string expectedPackageHash, CancellationToken cancellationToken = default)
    {
        // Requires a readable, seekable stream and reads the archive through a budgeting wrapper;
        // returns the listed files by path.
        Require(package.CanRead && package.CanSeek, "staging_zip_source");
        using var rootStream = ZipMetadataBudget.Open(package, cancellationToken);
        // Freeze and hash exactly the bytes exposed to ZipArchive.
        rootStream.BindSignedPackageHash(expectedPackageHash, cancellationToken);
        using var archive = new ZipArchive(rootStream, ZipArchiveMode.Read, true);
        // Allowed entry counts are 2 to 257: inventory.json plus 1 to 256 payload files.
        if (archive.Entries.Count is < 2 or > Limit + 1) throw new InvalidDataException("staging_entry_count");
        // Keys ignore case, so entries that differ only in case, such as "a.txt" and "A.TXT",
        // count as duplicates.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Require(entries.TryAdd(entry.FullName, entry), "staging_duplicate_entry");
            // The top four bits of the upper 16 bits of the external attributes hold the Unix file
            // type: 0 means no type is given and 0x8000 is a regular file, so directories (0x4000)
            // and symlinks (0xA000) are rejected.
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            Require(mode is 0 or 0x8000, "staging_nonregular_entry");
            if (entry.FullName != "inventory.json") PathName(entry.FullName);
        }
        // The inventory must be stored under exactly this casing; a case-variant match alone
        // fails.
        Require(entries.TryGetValue("inventory.json", out var inventoryEntry)
            && inventoryEntry.FullName == "inventory.json", "staging_inventory_missing");
        // The inventory is limited to 64 KiB and a JSON depth of 6 before it is parsed.
        using var inventoryDocument = JsonDocument.Parse(
            ReadBounded(inventoryEntry, 64 * 1024, ref cancellationToken),
            new JsonDocumentOptions { MaxDepth = 6 });
        var root = inventoryDocument.RootElement;
        ExactProperties(root, ["protocol", "files"]);
        Require(root.GetProperty("protocol").GetString() == "cylavan.package.v1", "staging_inventory_protocol");
        var listed = root.GetProperty("files");
        // The file count must equal every entry except inventory.json; together with the per-item
        // checks, each payload entry is listed exactly once.
        Require(listed.ValueKind == JsonValueKind.Array
            && listed.GetArrayLength() == archive.Entries.Count - 1, "staging_inventory_count");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var item in listed.EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            ExactProperties(item, ["path", "bytes", "sha256"]);
            var path = item.GetProperty("path").GetString()!;
            PathName(path);
            Require(!files.ContainsKey(path) && entries.TryGetValue(path, out var entry)
                && entry.FullName == path, "staging_inventory_entry");
            var length = item.GetProperty("bytes").GetInt64();
            var declaredHash = item.GetProperty("sha256").GetString()!;
            // Written as a subtraction from the remaining budget so that a huge length, near
            // long.MaxValue, cannot overflow the sum.
            Require(length > 0 && length <= ExpandedLimit - expanded
                && System.Text.RegularExpressions.Regex.IsMatch(
                    declaredHash, @"\A[0-9a-f]{64}\z"), "staging_inventory_bounds");
            // The declared length is also the read limit, so an entry that inflates past it fails
            // during the read.
            var bytes = ReadBounded(entries[path], length, ref cancellationToken);
            Require(bytes.Length == length && Hash(bytes) == declaredHash, "staging_file_hash");
            expanded += length;
            files.Add(path, bytes);
        }
        // No file path may also be a directory of another path; "a" together with "A/b" is
        // rejected.
        foreach (var directory in files.Keys)
            foreach (var child in files.Keys)
                Require(!child.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase),
                    "staging_prefix_collision");
        // Maps each directory prefix to its first spelling, so "Lib/x" followed by "lib/y" fails
        // because "lib" has already been seen as "Lib".
        var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in files.Keys)
        {
            var parts = path.Split('/');
            for (var length = 1; length < parts.Length; length++)
            {
                var prefix = string.Join('/', parts.Take(length));
                Require(!directories.TryGetValue(prefix, out var alias) || alias == prefix,
                    "staging_directory_case_alias");
                directories[prefix] = prefix;
            }
        }
        // The binding check runs again with the same hash after every entry has been read, and
        // files are returned only if it passes.
        rootStream.BindSignedPackageHash(expectedPackageHash, cancellationToken);
        return files;
    }
    /// <summary>
    /// Synchronous staging of a package held in memory: it verifies at the fixed time now,
    /// journals, and publishes storage/&lt;sha256&gt; through a pending directory.
    /// </summary>
    public static StagedPackage Stage(
        string storage, string journal, byte[] raw, byte[] signature, byte[] package, ECDsa trustedKey,
        UpdateContext configured, DateTimeOffset now, Action? afterFiles = null, Action? afterPublish = null)
    {
        RealDirectory(storage);
        var update = CollectorUpdateVerifier.Verify(raw, signature, package, trustedKey, configured, now);
        var files = Decode(package, update.PackageSha256);
        // Acceptance must exist before any content is published.
        Require(UpdateAcceptanceJournal.Accept(journal, raw, signature, package, trustedKey, configured, now).Update == update,
            "staging_acceptance_mismatch");
        // The storage path is normalized here because only its existence and reparse points were
        // checked.
        var destination = Path.Combine(Path.GetFullPath(storage), update.PackageSha256);
        var result = new StagedPackage("cylavan.staged-package.v1", update.UpdateId, update.PackageSha256,
            destination, "STAGED_PENDING_NATIVE_VERIFICATION", "NOT_GRANTED");
        // An existing destination is compared against the decoded files, and the same result is
        // returned.
        if (Directory.Exists(destination)) { VerifyPublished(destination, files); return result; }
        var temporary = Path.Combine(Path.GetFullPath(storage), ".pending-" + Guid.NewGuid().ToString("N"));
        CreatePrivateDirectory(temporary);
        try
        {
            foreach (var (relative, bytes) in files)
            {
                var path = Path.Combine(temporary, relative.Replace('/', Path.DirectorySeparatorChar));
                CreatePrivateDirectory(Path.GetDirectoryName(path)!);
                using var output = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                output.Write(bytes); output.Flush(true);
            }
            // Written files are read back and compared before the move, including any changes made
            // by the hook.
            afterFiles?.Invoke(); VerifyPublished(temporary, files);
            Directory.Move(temporary, destination); afterPublish?.Invoke(); return result;
        }
        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
    }
    /// <summary>
    /// Re-reads an earlier acceptance from the journal and confirms that the staged directory for
    /// that package still holds exactly the package's files.
    /// </summary>
    public static HistoricalStagedPackage ReadExistingStaged(
        string storage, string journal, Guid updateId, string manifestPin, string receiptPin,
        byte[] package, ECDsa trustedKey, UpdateContext configured)
    {
        var historical = UpdateAcceptanceReadback.ReadExisting(
            journal, updateId, manifestPin, receiptPin, package, trustedKey, configured);
        // The hash comes from the historical receipt, so the given bytes must be the package that
        // was accepted.
        var files = Decode(package, historical.Receipt.Update.PackageSha256);
        RealDirectory(storage);
        var destination = Path.Combine(Path.GetFullPath(storage), historical.Receipt.Update.PackageSha256);
        RealDirectory(destination);
        PackageDirectoryNamespace.Verify(destination, files.Keys, "staged_readback_inventory", "staging_path", "staged_readback_symlink");
        foreach (var (relative, bytes) in files)
        {
            var path = Path.Combine(destination, relative.Replace('/', Path.DirectorySeparatorChar));
            // Each file's own parent directory chain is also checked for reparse points.
            RealDirectory(Path.GetDirectoryName(path)!);
            Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && ExistingBytesEqual(path, bytes), "staged_readback_bytes");
        }
        return new HistoricalStagedPackage(
            "cylavan.staged-readback.v1", historical, destination,
            "HISTORICAL_STAGED_PACKAGE", "NOT_GRANTED", "NOT_AUTHORIZED");
    }
    /// <summary>
    /// Reads one ZIP entry fully into memory, but only if its declared length is 1 to max bytes and
    /// the bytes read match that length exactly.
    /// </summary>
    static byte[] ReadBounded(
        ZipArchiveEntry entry, long max, ref CancellationToken cancellationToken)
    {
        Require(entry.Length > 0 && entry.Length <= max, "staging_expanded_size");
        using var input = entry.Open();
        using var memory = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = input.Read(buffer);
            // Checking again after each read stops quickly after a slow decompression.
            cancellationToken.ThrowIfCancellationRequested();
            if (count == 0) break;
            // Stops at the first chunk that passes either bound; for example, a 1,000-byte entry
            // that inflates to a 65,536-byte chunk fails on that first chunk.
            Require(memory.Length + count <= max && memory.Length + count <= entry.Length, "staging_stream_size");
            memory.Write(buffer, 0, count);
        }
        // A stream that ends before the declared length also fails.
        Require(memory.Length == entry.Length, "staging_stream_size");
        return memory.ToArray();
    }
    /// <summary>
    /// Requires a JSON object whose property names are exactly the allowed set, in any order.
    /// </summary>
    internal static void ExactProperties(JsonElement obj, params string[] allowed)
    {
        Require(obj.ValueKind == JsonValueKind.Object, "staging_inventory_shape");
        var names = obj.EnumerateObject().Select(p => p.Name).ToArray();
        // Duplicate keys are counted separately, so {"path", "bytes", "bytes"} fails even though
        // its distinct names are a subset of the allowed set.
        Require(names.Length == allowed.Length && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.ToHashSet(StringComparer.Ordinal).SetEquals(allowed), "staging_inventory_fields");
    }
}
