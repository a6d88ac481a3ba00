/*
 * Keeps the installation.uninstall.json fence file in a versions root, which marks an uninstall as
 * pending. Binding derives the expected fence from a registered request and its catalog. Encode
 * and Read both accept only bytes that equal that fence re-serialized, so any edited or
 * reformatted file fails. CreateCore encodes first, checks for a clear active attempt, then
 * creates the file exclusively. FenceIdleWindows is a separate Windows-only path through an
 * evidence lease.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

public static class InstallationUninstallFenceStore
{
    /// <summary>
    /// Byte cap on the serialized fence, enforced when writing and when reading.
    /// </summary>
    internal const int Maximum = 4096;
    /// <summary>
    /// Strict options: constructor parameters and nullable annotations are enforced, and unknown
    /// JSON properties are rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    public static string PathFor(string root)
    {
        InstallationProfileCatalogStore.PathValue(root);
        return Path.Combine(root, "installation.uninstall.json");
    }
    internal static void RequireAbsent(string root)
    {
        InstallationProfileCatalogStore.PathValue(root);
        // Only the top level of root is searched, and any entry with the fence name counts,
        // whether file or directory.
        InstallationProfileCatalogStore.Require(!Directory.EnumerateFileSystemEntries(root, "installation.uninstall.json", SearchOption.TopDirectoryOnly).Any(), "installation_uninstall_pending");
    }
    internal static InstallationUninstallFence Binding(InstallationUninstallRequest request, InstallationProfileCatalog catalog)
    {
        InstallationUninstall.RequireRegistered(request, catalog);
        // The fence stores a lowercase hex SHA-256 of the request's own encoding, so any change to
        // the request yields a different fence.
        return new("cylavan.installation-uninstall-fence.v1", catalog.InstallationId, InstallationActiveAttemptStore.CatalogPin(catalog), request.UninstallId, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(InstallationUninstall.Encode(request))), request.Members.Length, "UNINSTALL_PENDING_LOCAL_CLEANUP_NOT_GRANTED");
    }
    internal static byte[] Encode(InstallationUninstallFence value, InstallationUninstallRequest request, InstallationProfileCatalog catalog)
    {
        // Refuses any value other than the one Binding derives from this request and catalog.
        InstallationProfileCatalogStore.Require(value == Binding(request, catalog), "uninstall_fence_binding");
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        InstallationProfileCatalogStore.Require(data.Length<=Maximum, "uninstall_fence_bound");
        return data;
    }
    internal static InstallationUninstallFence Read(FileStream file, InstallationUninstallRequest request, InstallationProfileCatalog catalog)
    {
        // Length must be 1 to Maximum bytes, and reading starts from position 0. After
        // deserializing, the bytes are compared with a fresh Encode, which also re-checks the
        // binding. A null result throws.
        long length=file.Length; InstallationProfileCatalogStore.Require(length>0 && length<=Maximum,"uninstall_fence_bound"); file.Position=0; byte[] data=new byte[checked((int)file.Length)]; file.ReadExactly(data); InstallationUninstallFence value=JsonSerializer.Deserialize<InstallationUninstallFence>(data,Json) ?? throw new InvalidDataException("uninstall_fence_binding"); InstallationProfileCatalogStore.Require(data.AsSpan().SequenceEqual(Encode(value,request,catalog)),"uninstall_fence_encoding"); return value;
    }
    internal static void CreateCore(InstallationUninstallRequest request, InstallationProfileCatalog catalog, Action<string>? checkpoint = null)
    {
        // Encoding runs before the file is created, so a binding failure leaves nothing on disk.
        byte[] data=Encode(Binding(request,catalog),request,catalog);
        InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot);
        using FileStream file=new(PathFor(request.VersionsRoot),FileMode.CreateNew,FileAccess.Write,FileShare.None);
        // A stop after "reserved" leaves an empty file, which Read rejects because its length must
        // exceed zero.
        checkpoint?.Invoke("reserved");
        file.Write(data);
        // Flushing to disk happens before the "after_flush" checkpoint reports.
        file.Flush(true);
        checkpoint?.Invoke("after_flush");
    }
    public static UninstallFenceObservation FenceIdleWindows(string documentPath,string documentSha256)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("uninstall_fence_requires_native_windows");
        using var evidence=UninstallEvidenceLease.OpenWindows(documentPath,documentSha256);
        // Reservation comes before the freshness check against the current UTC time. The lease is
        // disposed on return.
        evidence.ReserveFenceWindows();
        evidence.RequireCurrent(DateTimeOffset.UtcNow);
        return new("cylavan.uninstall-fence-observation.v1",evidence.Request.InstallationId,evidence.Request.UninstallId,evidence.Request.Members.Length,"UNINSTALL_PENDING_LOCAL_CLEANUP_NOT_GRANTED","EXCLUSIVE_MANAGED_INSTALLATION_AND_EXISTING_PROFILE_USE_LOCKS_HELD","NOT_GRANTED","NOT_GRANTED","NOT_GRANTED");
    }
}
public sealed record UninstallProfileInput(InstalledCollectorContext Runtime,string ReleasePublicKeyPath,string ApprovalPath,string ApprovalSha256,string SignaturePath,string CleanupManifestPath,string CleanupManifestSha256,string RevocationReceiptPath,string RevocationReceiptSha256);
public sealed record UninstallCombinedInventoryInput(string Path,string Sha256);
/// <summary>
/// Inventory is left out of the JSON when null.
/// </summary>
public sealed record InstallationUninstallRequest(string Protocol,Guid UninstallId,Guid InstallationId,string VersionsRoot,string OwnerSid,string CatalogSha256,UninstallProfileInput[] Members,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] UninstallCombinedInventoryInput? Inventory=null);
