/*
 * Builds the inputs the update tests share: a P-256 release key, an update context, a scratch root
 * that only the owner may read, journals initialized under that key, package ZIPs with an
 * inventory, and manifests signed over their exact bytes. Manifest reads its scope, hashes, ring
 * and key ID from the context, so a test changes the context to make a manifest that does not fit.
 * Refused and RefusedAsync compare the InvalidDataException message with the expected code, and
 * Dispose removes the key and the whole root.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralbevia.Updates;

namespace CylaVan.Tests.Updates;

/// <summary>
/// A release key, a trusted context, an owner-only scratch root and builders for signed manifests
/// and package ZIPs.
/// </summary>
internal sealed class UpdatesFixture : IDisposable
{
    /// <summary>
    /// Owner read, write and execute only (mode 0700), the mode the spool and staging directories
    /// must have.
    /// </summary>
    public const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    public static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The 5 is the sequence the journal starts from; manifests default to sequence 6, one above
    /// it, and a manifest at LastSequence is refused as a replay.
    /// </summary>
    public UpdateContext Context { get; } = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
        new string('a', 64), new string('b', 64), new Version(1, 0, 0), 5, "pilot", "release-key");
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralbevia-updates-" + Guid.NewGuid().ToString("N"));

    public UpdatesFixture()
    {
        // Windows has no Unix file modes, so the root is created there with default access.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(Root);
        else Directory.CreateDirectory(Root, Private);
    }

    public string Under(string name) => Path.Combine(Root, name);

    /// <summary>
    /// Each call creates and initializes a separate journal file under the release key, so tests
    /// never share journal state.
    /// </summary>
    public string Journal()
    {
        var path = Under("journal-" + Guid.NewGuid().ToString("N") + ".sqlite");
        UpdateAcceptanceJournal.Initialize(path, Context, Key);
        return path;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form every hash in manifests and inventories takes.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// A package ZIP with these files and an inventory.json listing every one of them.
    /// </summary>
    public static byte[] Package(string comment, params (string Path, string Text)[] files)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and that
        // disposal writes the central directory before ToArray copies the bytes.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (path, text) in files)
            {
                var entry = archive.CreateEntry(path);
                // The same comment goes on every file entry, which lets a test inflate the central
                // directory without changing any file contents.
                entry.Comment = comment;
                using var output = entry.Open();
                output.Write(Encoding.UTF8.GetBytes(text));
            }
            // inventory.json is written last and lists only the given files, each with its UTF-8
            // byte count and hash, not itself.
            using var inventory = archive.CreateEntry("inventory.json").Open();
            inventory.Write(JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocol = "cylavan.package.v1",
                files = files.Select(f => new { path = f.Path, bytes = Encoding.UTF8.GetByteCount(f.Text), sha256 = Hash(Encoding.UTF8.GetBytes(f.Text)) })
            }));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Builds a package whose entries carry no comment.
    /// </summary>
    public static byte[] Package(params (string Path, string Text)[] files) => Package("", files);

    /// <summary>
    /// A cylavan.update.v1 manifest for the package, written for the given context, and its
    /// detached P1363 signature by signer (the release key unless given).
    /// </summary>
    public (byte[] Raw, byte[] Signature) Manifest(byte[] package, UpdateContext? target = null, long sequence = 6,
        DateTimeOffset? issued = null, ECDsa? signer = null)
    {
        // The manifest defaults to the fixture context, issue one hour before Now and the release
        // key, so it is valid at Now unless a test changes one of them.
        var c = target ?? Context;
        var from = issued ?? Now.AddHours(-1);
        // Times are written in UTC to whole seconds with a trailing Z, culture-independent.
        static string Time(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // The manifest's expiry is two hours after issue, so one issued three hours before Now has
        // already expired.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["protocol"] = "cylavan.update.v1", ["update_id"] = Guid.NewGuid().ToString("D"), ["action"] = "update",
            ["tenant_id"] = c.TenantId.ToString("D"), ["project_id"] = c.ProjectId.ToString("D"),
            ["campaign_id"] = c.CampaignId.ToString("D"), ["source_id"] = c.SourceId.ToString("D"),
            ["policy_sha256"] = c.PolicySha256, ["from_package_sha256"] = c.CurrentPackageSha256,
            ["package_sha256"] = Hash(package), ["package_bytes"] = package.LongLength, ["target_version"] = "1.1.0",
            ["sequence"] = sequence, ["ring"] = c.Ring, ["key_id"] = c.TrustedKeyId,
            ["issued_at"] = Time(from), ["expires_at"] = Time(from.AddHours(2))
        });
        // The detached signature covers the exact serialized bytes in fixed-length P1363 form;
        // verification must use these bytes, not a reserialization.
        return (raw, (signer ?? Key).SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// Asserts an InvalidDataException whose message is exactly the given code.
    /// </summary>
    public static void Refused(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<InvalidDataException>(action).Message);

    public static async Task RefusedAsync(string code, Func<Task> action) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<InvalidDataException>(action)).Message);

    public void Dispose()
    {
        Key.Dispose();
        Directory.Delete(Root, true);
    }
}
