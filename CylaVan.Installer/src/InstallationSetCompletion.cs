/*
 * Builds, stores and reads back completion receipts that bind a resolution receipt to the SHA-256
 * of its marker encoding. Encode is the single gate for both directions: Create and WriteNew pass
 * through it before anything is returned or written, and Inspect re-runs it on what it parsed.
 * WriteNew only ever creates a new file and calls the caller's freshness check both before and
 * after reserving it. Inspect accepts a file only when its bytes hash to the given pin and
 * re-encode to exactly the same bytes. OutputPaths names the two receipt files and rejects them if
 * they collide with any other path of the request.
 */
namespace CylaVan.Installer;

using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record InstallationSetCompletionReceipt(string Protocol, string ResolutionSha256, InstallationSetResolutionReceipt Resolution, string Status, string CaptureAuthorization);

public static class InstallationSetCompletion
{
    internal const int MaximumReceipt = 16777216;
    internal const string Prepared = "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED";
    internal const string Cleared = "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED";
    /// <summary>
    /// Strict deserialization: required constructor parameters must be present, nullable
    /// annotations are enforced and unknown JSON properties are rejected, so Inspect cannot accept
    /// extra or missing fields.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
    static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);

    /// <summary>
    /// Every path the request already uses goes into one set under the catalog store's comparer, so
    /// an output equal to any of them fails as an alias.
    /// </summary>
    internal static string[] OutputPaths(InstallationSetupHandoffRequest request)
    {
        string marker = InstallationSetMarkerResolution.OutputPath(request);
        var paths = request.Update.Members.SelectMany(m => new[] { m.ProfilePath, m.StatePath, m.ConfigurationPath, m.ReleasePublicKeyPath, m.ManifestPath, m.SignaturePath, m.AttemptJournal, m.StagePath })
            .Concat(request.Handoffs.Select(m => m.NextJournalPath))
            .Concat([request.ReceiptPath, marker, request.Update.SetAttemptJournal, request.Update.TargetPackagePath, InstallationProfileCatalogStore.PathFor(request.Update.VersionsRoot), InstallationProfileCatalogStore.LockPath(request.Update.VersionsRoot), InstallationActiveAttemptStore.RegistryPath(request.Update.VersionsRoot), InstallationActiveAttemptStore.ActivePath(request.Update.VersionsRoot)])
            .ToHashSet(InstallationProfileCatalogStore.Paths);
        var outputs = new[] { request.ReceiptPath + ".completion-prepared.json", request.ReceiptPath + ".completion.json" };
        foreach (string output in outputs)
        {
            InstallationProfileCatalogStore.PathValue(output);
            // Add returns false on a duplicate, and because each output is added in turn, the
            // second output is also checked against the first.
            Require(paths.Add(output), "installation_completion_alias");
        }
        return outputs;
    }

    internal static InstallationSetCompletionReceipt Create(InstallationSetResolutionReceipt resolution, string status)
    {
        byte[] marker = InstallationSetMarkerResolution.Encode(resolution);
        var receipt = new InstallationSetCompletionReceipt("cylavan.installation-completion.v1", Convert.ToHexStringLower(SHA256.HashData(marker)), resolution, status, "NOT_GRANTED");
        // The encoded bytes are discarded; the call only ensures Create never returns a receipt
        // that Encode would reject.
        _ = Encode(receipt);
        return receipt;
    }

    internal static byte[] Encode(InstallationSetCompletionReceipt value)
    {
        // Status must be one of the two constants, and capture authorization must be NOT_GRANTED.
        Require(value is { Protocol: "cylavan.installation-completion.v1", Status: Prepared or Cleared, CaptureAuthorization: "NOT_GRANTED" }, "installation_completion_receipt");
        byte[] marker = InstallationSetMarkerResolution.Encode(value.Resolution);
        Require(value.ResolutionSha256 == Convert.ToHexStringLower(SHA256.HashData(marker)), "installation_completion_resolution");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // 16777216 bytes is 16 MiB, the same bound Inspect applies when reading.
        Require(bytes.Length <= MaximumReceipt, "installation_completion_bound");
        return bytes;
    }

    internal static void WriteNew(string path, InstallationSetCompletionReceipt value, Action checkFresh, Action<string>? checkpoint = null)
    {
        byte[] bytes = Encode(value);
        _ = InstallationProfileCatalogStore.PathValue(path);
        checkFresh();
        // CreateNew throws if the file exists, so an existing receipt is never overwritten, and
        // FileShare.None keeps others out while writing.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        checkpoint?.Invoke("reserved");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Freshness is checked again once the file is reserved and before any content is written.
        checkFresh();
        stream.Write(bytes);
        // Flush(true) pushes the bytes through to disk before the after_flush checkpoint runs.
        stream.Flush(true);
        checkpoint?.Invoke("after_flush");
    }

    public static InstallationSetCompletionReceipt Inspect(string path, string pin)
    {
        _ = InstallationProfileCatalogStore.PathValue(path);
        // Every ancestor up to the root must exist and must not be a reparse point.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(path)!); directory != null; directory = directory.Parent)
            Require(directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) == 0, "installation_completion_reparse");
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "installation_completion_reparse");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Require(stream.Length is > 0 and <= MaximumReceipt, "installation_completion_bound");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // The pin must be the lowercase hex SHA-256 of the exact file bytes; the comparison is
        // case-sensitive.
        Require(Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin, "installation_completion_pin");
        var value = JsonSerializer.Deserialize<InstallationSetCompletionReceipt>(bytes, Json) ?? throw new InvalidDataException("installation_completion_receipt");
        // Re-encoding must reproduce identical bytes, rejecting any other whitespace, property
        // order or escaping, and it also re-applies Encode's rules.
        Require(bytes.AsSpan().SequenceEqual(Encode(value)), "installation_completion_encoding");
        return value;
    }
}
