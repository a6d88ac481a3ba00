/*
 * Checks a signed update manifest against the caller's expected context, and checks that the
 * package bytes match the size and SHA-256 the manifest declares. Every check goes through
 * Require, so any failure is an InvalidDataException with a short reason code. VerifyManifest
 * handles the signature, the field set, scope, replay, expiry and version order. The buffer and
 * stream paths then check the package against it. Stream-based checks verify the manifest again
 * after reading, so a manifest that expired during a long download is rejected.
 * VerifyToPrivateFileAsync copies the verified stream into a private directory and publishes it
 * under its hash name only after the bytes are flushed to disk.
 */
namespace Ralbevia.Updates;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class CollectorUpdateVerifier {
    /// <summary>
    /// Each check names a reason code, and the caller sees only that code, never which
    /// sub-condition failed.
    /// </summary>
    static void Require(bool condition, string reason) {
        if (!condition) throw new InvalidDataException(reason);
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; \A and \z also reject a trailing newline, which
    /// $ would let through.
    /// </summary>
    static bool Hash(string value) => Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z");
    static string Text(JsonElement root, string name) {
        Require(root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String, "update_field");
        return value.GetString()!;
    }
    static long Number(JsonElement root, string name) {
        // TryGetInt64 rejects numbers that are not whole 64-bit integers, such as 1.5 or 1e30,
        // while ValueKind alone would accept them.
        Require(root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _), "update_number");
        return value.GetInt64();
    }
    static Guid Id(JsonElement root, string name) {
        string text = Text(root, name);
        // The round-trip comparison forces the lowercase hyphenated form: "ABCD…" parses but
        // formats back as "abcd…", so it is rejected, as is the all-zero GUID.
        Require(Guid.TryParseExact(text, "D", out Guid value) && value != Guid.Empty && value.ToString("D") == text, "update_id");
        return value;
    }
    static DateTimeOffset Time(JsonElement root, string name) {
        string text = Text(root, name);
        // The text must end in Z and parse to a zero offset, so "…+00:00" and "…+02:00" are both
        // refused.
        Require(text.EndsWith('Z') && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset value) && value.Offset == TimeSpan.Zero, "update_time");
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
    }
    static Version Release(string text) {
        // Needs exactly three parts, each 0 or up to nine digits with no leading zero: "1.2.3"
        // passes, "1.02.3" and "1.2" fail. Nine digits keep each part below int.MaxValue, so
        // Version.Parse cannot overflow.
        Require(Regex.IsMatch(text, "\\A(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\z") && Version.TryParse(text, out _), "update_version");
        return Version.Parse(text);
    }
    static VerifiedUpdate VerifyManifest(byte[] rawManifest, byte[] signature, ECDsa trustedKey, UpdateContext expected, DateTimeOffset now) {
        // The manifest must be 1 to 65536 bytes and the detached signature exactly 64 bytes,
        // before any cryptography runs.
        Require(rawManifest.Length is > 0 and <= 65536 && signature.Length == 64, "update_size");
        // Only the public parameters are exported, because they are needed just to read the curve
        // identifier.
        ECParameters parameters = trustedKey.ExportParameters(false);
        Require(parameters.Curve.Oid!.Value == "1.2.840.10045.3.1.7", "update_key");
        // The signature covers the raw manifest bytes, so the JSON is parsed only after the
        // signature holds.
        Require(trustedKey.VerifyData(rawManifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "update_signature");
        // The expected context is checked too, so an empty ID or malformed hash from the caller
        // cannot match a manifest field by accident. now must also be in UTC to compare with the
        // Z-only times.
        Require(new[] { expected.TenantId, expected.ProjectId, expected.CampaignId, expected.SourceId }.All(x => x != Guid.Empty)
            && Hash(expected.PolicySha256) && Hash(expected.CurrentPackageSha256) && expected.LastSequence >= 0
            && !string.IsNullOrWhiteSpace(expected.TrustedKeyId) && expected.TrustedKeyId.Length <= 128
            && new[] { "lab", "pilot", "approved" }.Contains(expected.Ring) && now.Offset == TimeSpan.Zero, "update_trusted_context");
        JsonDocument parsed;
        try {
            // MaxDepth 8 bounds nesting. Parser errors are turned into the same exception type
            // that every other check throws.
            parsed = JsonDocument.Parse(rawManifest, new JsonDocumentOptions { MaxDepth = 8 });
        } catch (JsonException) {
            throw new InvalidDataException("update_json");
        }
        using JsonDocument document = parsed;
        JsonElement root = document.RootElement;
        Require(root.ValueKind == JsonValueKind.Object, "update_shape");
        string[] names = root.EnumerateObject().Select(x => x.Name).ToArray();
        // JsonDocument keeps repeated property names. Comparing the distinct count catches a field
        // that appears twice, which TryGetProperty alone would let through.
        Require(names.Distinct(StringComparer.Ordinal).Count() == names.Length, "update_duplicate_field");
        string action = Text(root, "action");
        Require(action is "update" or "rollback", "update_action");
        string[] expectedNames = ["protocol", "update_id", "action", "tenant_id", "project_id", "campaign_id", "source_id", "policy_sha256",
            "from_package_sha256", "package_sha256", "package_bytes", "target_version", "sequence", "ring", "key_id", "issued_at", "expires_at"];
        if (action == "rollback") expectedNames = [.. expectedNames, "rollback_approval_sha256"];
        // The set must match exactly: a missing field or an extra field fails. Only rollback
        // manifests may, and must, carry the approval hash.
        Require(names.ToHashSet(StringComparer.Ordinal).SetEquals(expectedNames), "update_unknown_field");
        Require(Text(root, "protocol") == "cylavan.update.v1", "update_protocol");
        Guid updateId = Id(root, "update_id");
        Require(Id(root, "tenant_id") == expected.TenantId && Id(root, "project_id") == expected.ProjectId
            && Id(root, "campaign_id") == expected.CampaignId && Id(root, "source_id") == expected.SourceId, "update_scope");
        Require(Text(root, "policy_sha256") == expected.PolicySha256, "update_policy_scope");
        Require(Text(root, "from_package_sha256") == expected.CurrentPackageSha256, "update_parent_package");
        Require(Text(root, "ring") == expected.Ring && Text(root, "key_id") == expected.TrustedKeyId, "update_rollout");
        long sequence = Number(root, "sequence");
        // Strictly greater: a sequence equal to LastSequence counts as a replay.
        Require(sequence > expected.LastSequence, "update_replay");
        DateTimeOffset issued = Time(root, "issued_at"), expires = Time(root, "expires_at");
        // The window is half-open, from issued up to but not including expires, and at most 24
        // hours. Issued 10:00Z with expires 09:00Z next day (23h) passes; 11:00Z next day (25h)
        // fails.
        Require(issued <= now && now < expires && expires > issued && expires - issued <= TimeSpan.FromHours(24), "update_expiry");
        Version target = Release(Text(root, "target_version"));
        if (action == "rollback") {
            string approval = Text(root, "rollback_approval_sha256");
            // A rollback needs a configured approval hash equal to the manifest's and a target
            // strictly below the current version. A normal update needs a strictly higher one, so
            // an equal version fails both ways.
            Require(expected.RollbackApprovalSha256 is not null && Hash(approval) && approval == expected.RollbackApprovalSha256 && target < expected.CurrentVersion, "update_rollback_approval");
        } else Require(target > expected.CurrentVersion, "update_downgrade");
        string hash = Text(root, "package_sha256");
        long bytes = Number(root, "package_bytes");
        // The declared size must be 1 byte to 1,073,741,824 bytes (2^30).
        Require(Hash(hash) && bytes is > 0 and <= 1_073_741_824, "update_package_size");
        return new VerifiedUpdate(updateId, action, target, sequence, hash, bytes, expected.PolicySha256);
    }
    /// <summary>
    /// Runs the same checks, with the acceptance time taking the place of the current time for
    /// expiry.
    /// </summary>
    internal static VerifiedUpdate VerifyHistoricalManifest(byte[] rawManifest, byte[] signature,
        ECDsa trustedKey, UpdateContext expected, DateTimeOffset acceptedAt) =>
        VerifyManifest(rawManifest, signature, trustedKey, expected, acceptedAt);

    public static VerifiedUpdate Verify(byte[] rawManifest, byte[] signature, ReadOnlySpan<byte> package,
        ECDsa trustedKey, UpdateContext expected, DateTimeOffset now) {
        VerifiedUpdate value = VerifyManifest(rawManifest, signature, trustedKey, expected, now);
        // The size is compared before hashing, so a buffer of the wrong length fails with the size
        // code, not the hash code.
        Require(package.Length == value.PackageBytes, "update_package_size");
        Require(Convert.ToHexStringLower(SHA256.HashData(package)) == value.PackageSha256, "update_package_hash");
        return value;
    }

    public static Task<VerifiedUpdate> VerifyStreamAsync(byte[] rawManifest, byte[] signature, Stream package,
        ECDsa trustedKey, UpdateContext expected, DateTimeOffset now, CancellationToken cancellationToken = default) =>
        VerifyStreamCoreAsync(rawManifest, signature, package, trustedKey, expected, now, false, cancellationToken);
    internal static Task<VerifiedUpdate> VerifyHistoricalStreamAsync(byte[] rawManifest,
        byte[] signature, Stream package, ECDsa trustedKey, UpdateContext expected, DateTimeOffset acceptedAt,
        CancellationToken token) =>
        VerifyStreamCoreAsync(rawManifest, signature, package, trustedKey, expected,
            acceptedAt, true, token);

    static async Task<VerifiedUpdate> VerifyStreamCoreAsync(byte[] rawManifest, byte[] signature, Stream package,
        ECDsa trustedKey, UpdateContext expected, DateTimeOffset now,
        bool historical, CancellationToken cancellationToken) {
        // The start timestamp lets the final re-verification move now forward by the time spent
        // reading.
        long started = Stopwatch.GetTimestamp();
        cancellationToken.ThrowIfCancellationRequested();
        Require(rawManifest.Length is > 0 and <= 65536 && signature.Length == 64, "update_size");
        // Copies of the arrays are verified both times, so a caller changing its arrays during the
        // await cannot swap the manifest between the two checks.
        byte[] manifest = rawManifest.ToArray(), detached = signature.ToArray();
        VerifiedUpdate verified = VerifyManifest(manifest, detached, trustedKey, expected, now);
        Require(package.CanRead, "update_package_stream");
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[32 * 1024];
        long remaining = verified.PackageBytes;
        while (remaining > 0) {
            cancellationToken.ThrowIfCancellationRequested();
            // Each read asks for at most the bytes still owed. For 70000 declared bytes the reads
            // request 32768, 32768, then 4464.
            int wanted = (int)Math.Min(buffer.Length, remaining);
            int count = await package.ReadAsync(buffer.AsMemory(0, wanted), cancellationToken).ConfigureAwait(false);
            // A zero-byte read before the declared size is reached means the stream ended early.
            Require(count > 0 && count <= wanted, "update_package_size");
            hash.AppendData(buffer, 0, count);
            remaining -= count;
        }
        // One extra read must return 0, proving the stream has no bytes beyond the declared size.
        Require(await package.ReadAsync(buffer.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0, "update_package_size");
        cancellationToken.ThrowIfCancellationRequested();
        Require(Convert.ToHexStringLower(hash.GetHashAndReset()) == verified.PackageSha256, "update_package_hash");
        // The clock moves by the elapsed time, so a manifest that expired while the package was
        // read now fails. Historical checks keep acceptedAt fixed.
        Require(VerifyManifest(manifest, detached, trustedKey, expected,
            now + (historical ? TimeSpan.Zero : Stopwatch.GetElapsedTime(started))) == verified, "update_manifest_changed");
        return verified;
    }

    /// <summary>
    /// Passes only if verifying again gives a result equal to the earlier one.
    /// </summary>
    internal static void RevalidateManifest(VerifiedUpdate previous, byte[] raw,
        byte[] signature, ECDsa key, UpdateContext configured, DateTimeOffset now) =>
        Require(VerifyManifest(raw, signature, key, configured, now) == previous, "update_manifest_changed");

    /// <summary>
    /// A forward-only stream that writes each chunk it reads into output before returning it. The
    /// bytes hashed are therefore exactly the bytes written. Only ReadAsync with Memory is
    /// supported; the byte-array Read throws.
    /// </summary>
    sealed class CopySource(Stream source, Stream output) : Stream {
        public override bool CanRead => source.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position {
            get => throw new NotSupportedException(); set => throw new NotSupportedException();
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) {
            int count = await source.ReadAsync(buffer, token).ConfigureAwait(false);
            if (count > 0) await output.WriteAsync(buffer[..count], token).ConfigureAwait(false);
            return count;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// The path must be absolute and already normalised. The directory and every ancestor up to the
    /// root must have no reparse point, and its Unix mode must be exactly owner read, write and
    /// execute.
    /// </summary>
    static void PrivateStorage(string path) {
        Require(!OperatingSystem.IsWindows(), "spool_windows_acl_not_verified");
        Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path, "spool_storage_path");
        var directory = new DirectoryInfo(path);
        Require(directory.Exists, "spool_storage_missing");
        for (DirectoryInfo? item = directory; item is not null; item = item.Parent)
            Require((item.Attributes & FileAttributes.ReparsePoint) == 0, "spool_storage_symlink");
        if (!OperatingSystem.IsWindows())
            Require(File.GetUnixFileMode(path) == (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute), "spool_storage_mode");
    }
    public static async Task<VerifiedPackageFile> VerifyToPrivateFileAsync(string storage, byte[] rawManifest,
        byte[] signature, Stream source, ECDsa trustedKey, UpdateContext expected, DateTimeOffset now,
        CancellationToken cancellationToken = default, Action? afterFlush = null, Action? afterPublish = null) {
        long started = Stopwatch.GetTimestamp();
        cancellationToken.ThrowIfCancellationRequested();
        Require(rawManifest.Length is > 0 and <= 65536 && signature.Length == 64, "update_size");
        byte[] manifest = rawManifest.ToArray(), detached = signature.ToArray();
        VerifiedUpdate declared = VerifyManifest(manifest, detached, trustedKey, expected, now);
        PrivateStorage(storage);
        string destination = Path.Combine(storage, declared.PackageSha256 + ".zip");
        // The destination is named after the package hash and must not exist yet, not even as a
        // dangling link.
        Require(!File.Exists(destination) && !Directory.Exists(destination) && new FileInfo(destination).LinkTarget is null, "spool_destination_exists");
        string temporary = Path.Combine(storage, ".download-" + Guid.NewGuid().ToString("N"));
        bool created = false;
        try {
            // CreateNew fails if the random temporary name already exists. Files are created with
            // owner-only read and write.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                Share = FileShare.None, Options = FileOptions.Asynchronous, BufferSize = 32 * 1024 };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            VerifiedUpdate verified;
            using (var output = new FileStream(temporary, options)) {
                // Set only after the constructor succeeds, so the finally block deletes only a
                // file this call created.
                created = true;
                using var copy = new CopySource(source, output);
                verified = await VerifyStreamAsync(manifest, detached, copy, trustedKey, expected,
                    now + Stopwatch.GetElapsedTime(started), cancellationToken).ConfigureAwait(false);
                // The written length is checked as well as the stream verification, which confirms
                // the copy wrote every byte it hashed.
                Require(verified == declared && output.Length == verified.PackageBytes, "spool_written_size");
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream buffer, and Flush(true) asks the OS to write the
                // file to disk before it is published.
                output.Flush(true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The storage checks run again after the download, since the directory could have
            // changed while it ran.
            PrivateStorage(storage);
            afterFlush?.Invoke();
            Require(VerifyManifest(manifest, detached, trustedKey, expected,
                now + Stopwatch.GetElapsedTime(started)) == verified, "spool_manifest_changed");
            // The move does not overwrite, so a destination created in the meantime makes it throw
            // instead of being replaced.
            File.Move(temporary, destination, false);
            // Cleared after the move so the finally block leaves the published file alone. Any
            // earlier failure deletes the temporary file.
            created = false;
            afterPublish?.Invoke();
            return new("cylavan.verified-package-file.v1", verified, destination,
                "PACKAGE_BYTES_VERIFIED", "NOT_GRANTED", "NOT_HELD");
        } finally { if (created && File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Positional record. Value equality compares each member, and Files, being a list, is compared by
/// reference.
/// </summary>
public sealed record AcceptedPackageFile(string Protocol, UpdateAcceptance Receipt,
    IReadOnlyList<PackageInventoryFile> Files, long ExpandedBytes, string Status,
    string InstallAuthorization, string FileLease);
public sealed record PackageInventoryFile(string Path, long Bytes, string Sha256);
