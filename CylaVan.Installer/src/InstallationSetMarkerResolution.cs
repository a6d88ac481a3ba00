/*
 * Builds, writes and reads back the set receipt recording that each member's pending marker was
 * resolved to a capture pause. OutputPath derives the receipt path from the handoff request and
 * rejects it if it equals any path the request already uses. Encode recomputes each expected pause
 * from the handoff receipt and checks every member against it before serializing. WriteNew only
 * creates a new file. Inspect checks the SHA-256 pin and then requires re-encoding to reproduce
 * the exact bytes read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>
/// Receipt showing that every registered member's pending marker was resolved to a capture
/// pause bound to the setup handoff receipt.
/// </summary>
public sealed record InstallationSetResolutionReceipt(
    string Protocol, string HandoffSha256, InstallationSetHandoffReceipt Handoff,
    MarkerResolutionReceipt[] Members, string Status, string InstallAuthorization,
    string CaptureAuthorization);

public static class InstallationSetMarkerResolution
{
    /// <summary>
    /// Strict parsing: required constructor parameters and nullable annotations are enforced, and
    /// unknown JSON members are rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
    /// <summary>
    /// 12 MiB cap, applied both when encoding and when reading.
    /// </summary>
    internal const int MaximumReceipt = 12 * 1024 * 1024;

    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,
        string code) => InstallationProfileCatalogStore.Require(ok, code);

    internal static string OutputPath(InstallationSetupHandoffRequest request)
    {
        InstallationSetupHandoff.Validate(request);
        string path = request.ReceiptPath + ".resolution.json";
        InstallationProfileCatalogStore.PathValue(path);
        // The derived path must not equal any path the request already uses, under the catalog's
        // path comparer. That covers every member file, each next journal, the receipt, the set
        // journal, the target package, and the catalog, lock, registry and active files under the
        // versions root.
        Require(!request.Update.Members
            .SelectMany(m => new[] { m.ProfilePath, m.StatePath, m.ConfigurationPath,
                m.ReleasePublicKeyPath, m.ManifestPath, m.SignaturePath, m.AttemptJournal,
                m.StagePath })
            .Concat(request.Handoffs.Select(m => m.NextJournalPath))
            .Concat(new[] { request.ReceiptPath, request.Update.SetAttemptJournal,
                request.Update.TargetPackagePath,
                InstallationProfileCatalogStore.PathFor(request.Update.VersionsRoot),
                InstallationProfileCatalogStore.LockPath(request.Update.VersionsRoot),
                InstallationActiveAttemptStore.RegistryPath(request.Update.VersionsRoot),
                InstallationActiveAttemptStore.ActivePath(request.Update.VersionsRoot) })
            .Contains(path, InstallationProfileCatalogStore.Paths),
            "installation_set_resolution_alias");
        return path;
    }

    internal static CompletedUpdatePause ExpectedPause(InstallationSetHandoffReceipt handoff,
        int ordinal)
    {
        // Called for its checks on the handoff receipt; the encoded bytes are discarded.
        InstallationSetupHandoff.EncodeReceipt(handoff);
        Require(ordinal >= 0 && ordinal < handoff.Members.Length,
            "installation_set_resolution_member");
        return PauseFor(handoff, ordinal);
    }

    /// <summary>
    /// Does no bounds check. ExpectedPause checks the ordinal, and Encode only passes indexes below
    /// a member count it has already matched to the handoff.
    /// </summary>
    private static CompletedUpdatePause PauseFor(InstallationSetHandoffReceipt handoff,
        int ordinal)
    {
        var inner = handoff.Members[ordinal].Receipt;
        return new CompletedUpdatePause(
            "cylavan.completed-update-pause.v1", inner.UpdateId,
            inner.Current.Current.Scope, inner.Current.Context.PolicySha256,
            inner.Current.Current.PackageSha256, inner.BindingSha256,
            PauseMarkerStore.ReceiptPin(inner), "CAPTURE_PAUSED_AFTER_UPDATE");
    }

    internal static byte[] Encode(InstallationSetResolutionReceipt value)
    {
        Require(value is not null &&
            value.Protocol == "cylavan.installation-set-resolution.v1" &&
            value.Status == "ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE" &&
            value.InstallAuthorization == "NOT_GRANTED" &&
            value.CaptureAuthorization == "NOT_GRANTED", "installation_set_resolution_receipt");
        var handoff = InstallationSetupHandoff.EncodeReceipt(value.Handoff);
        // The hash must be the lowercase hex SHA-256 of the handoff's canonical encoding, and
        // there must be exactly one resolution member per handoff member.
        Require(value.HandoffSha256 ==
            Convert.ToHexStringLower(SHA256.HashData(handoff)) &&
            value.Members is not null && value.Members.Length == value.Handoff.Members.Length,
            "installation_set_resolution_members");
        for (int i = 0; i < value.Members.Length; i++)
        {
            // Matched by position: member i must carry exactly the pause derived from handoff
            // member i.
            var member = value.Members[i]; var pause = PauseFor(value.Handoff, i);
            Require(member is not null &&
                member.Protocol == "cylavan.marker-resolution.v1" &&
                member.Status == "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED" &&
                member.UpdateId == pause.UpdateId &&
                member.BindingSha256 == pause.BindingSha256 && member.Pause == pause &&
                member.InstallAuthorization == "NOT_GRANTED" &&
                member.CaptureAuthorization == "NOT_GRANTED",
                "installation_set_resolution_member");
            // Run for the pause store's own checks; the bytes are discarded.
            _ = PauseMarkerStore.Encode(member.Pause);
        }
        var result = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        Require(result.Length <= MaximumReceipt, "installation_set_resolution_bound");
        return result;
    }

    internal static void WriteNew(string path, InstallationSetResolutionReceipt value,
        Action checkFresh, Action<string>? checkpoint = null)
    {
        var bytes = Encode(value);
        InstallationProfileCatalogStore.PathValue(path);
        checkFresh();
        // CreateNew fails if the file already exists, so an existing receipt is never overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        checkpoint?.Invoke("reserved");
        // On non-Windows systems the file is limited to owner read and write before any bytes are
        // written.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Freshness is checked both before the file is reserved and after, just before the write.
        checkFresh();
        stream.Write(bytes); stream.Flush(flushToDisk: true);
        checkpoint?.Invoke("after_flush");
    }

    public static InstallationSetResolutionReceipt Inspect(string path, string pin)
    {
        InstallationProfileCatalogStore.PathValue(path);
        // Walks every ancestor directory up to the root. Each must exist and must not be a reparse
        // point.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(path)!);
            directory is not null; directory = directory.Parent)
            Require(directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) == 0,
                "installation_set_resolution_reparse");
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0,
            "installation_set_resolution_reparse");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = stream.Length;
        Require(length > 0 && length <= MaximumReceipt, "installation_set_resolution_bound");
        // The length is already capped at 12 MiB, so the checked cast cannot overflow.
        var bytes = new byte[checked((int)length)];
        stream.ReadExactly(bytes);
        // The pin is checked before any parsing.
        Require(Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin,
            "installation_set_resolution_pin");
        var result = JsonSerializer.Deserialize<InstallationSetResolutionReceipt>(bytes, Json) ??
            throw new InvalidDataException("installation_set_resolution_receipt");
        // Re-encoding runs every Encode check on the parsed receipt. It also rejects any byte
        // layout other than the canonical one, such as different whitespace or member order.
        Require(bytes.AsSpan().SequenceEqual(Encode(result)),
            "installation_set_resolution_encoding");
        return result;
    }
}
