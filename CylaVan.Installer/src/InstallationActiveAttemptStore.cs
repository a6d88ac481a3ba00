/*
 * Keeps two small files in a versions root: a registry that pins an installation id to a SHA-256
 * of its catalog, and an active-attempt marker for one attempt in progress. Both are created with
 * CreateNew and flushed to disk, so an existing file blocks a second write. Creation first
 * requires that no marker and no uninstall fence exist. Reads are size-bounded and accepted only
 * when the bytes equal a fresh strict re-encoding checked against the current catalog.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;
public sealed record InstallationActiveAttempt(string Protocol,Guid InstallationId,string CatalogSha256,Guid AttemptId,string BindingSha256,string AttemptJournal){}
public static class InstallationActiveAttemptStore
{
    internal const int RegistryMaximum=4096;
    internal const int ActiveMaximum=64*1024;
    /// <summary>
    /// Strict loading: missing constructor values, nulls in non-nullable members and unknown JSON
    /// properties all throw, so only the exact record shape loads.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string code)=>InstallationProfileCatalogStore.Require(ok,code);
    public static string RegistryPath(string root){InstallationProfileCatalogStore.PathValue(root);return Path.Combine(root,"installation.registry.json");}public static string ActivePath(string root){InstallationProfileCatalogStore.PathValue(root);return Path.Combine(root,"installation.active.json");}
    /// <summary>
    /// The pin is the lowercase hex SHA-256 of the catalog's encoding, 64 characters long, stored
    /// in the registry and compared as a string by Validate.
    /// </summary>
    internal static string CatalogPin(InstallationProfileCatalog catalog)=>Convert.ToHexStringLower(SHA256.HashData(InstallationProfileCatalogStore.Encode(catalog,catalog.VersionsRoot,catalog.OwnerSid)));
    internal static byte[] RegistryBytes(InstallationProfileCatalog catalog)=>JsonSerializer.SerializeToUtf8Bytes(new InstallationRegistry("cylavan.installation-registry.v1",catalog.InstallationId,CatalogPin(catalog)),Json);
    internal static bool HasActive(string root)=>Directory.EnumerateFileSystemEntries(root,"installation.active.json",SearchOption.TopDirectoryOnly).Any();
    internal static void RequireClearCore(string root){RequireNoUpdateCore(root);InstallationUninstallFenceStore.RequireAbsent(root);}internal static void RequireNoUpdateCore(string root)=>Require(!HasActive(root),"installation_active_attempt");
    /// <summary>
    /// CreateNew fails if a registry already exists; beforeFlush runs after the bytes are written
    /// but before the durable flush.
    /// </summary>
    internal static void CreateRegistryCore(InstallationProfileCatalog catalog,Action beforeFlush=null){RequireClearCore(catalog.VersionsRoot);var bytes=RegistryBytes(catalog);using var file=new FileStream(RegistryPath(catalog.VersionsRoot),FileMode.CreateNew,FileAccess.Write,FileShare.None);file.Write(bytes);beforeFlush?.Invoke();file.Flush(true);}
    /// <summary>
    /// Compares byte for byte against a fresh encoding, so any edit, reformatting or catalog change
    /// fails; the length check runs first, so no more bytes than the expected encoding are ever
    /// read.
    /// </summary>
    internal static void RequireRegistry(FileStream file,InstallationProfileCatalog catalog){var expected=RegistryBytes(catalog);Require(file.Length==expected.Length&&file.Length<=RegistryMaximum,"installation_registry_changed");file.Position=0;var actual=new byte[expected.Length];file.ReadExactly(actual);Require(actual.AsSpan().SequenceEqual(expected),"installation_registry_changed");}
    internal static void Validate(InstallationActiveAttempt value,InstallationProfileCatalog catalog){Require(value is not null&&value.Protocol=="cylavan.installation-active.v1"&&value.InstallationId==catalog.InstallationId&&value.CatalogSha256==CatalogPin(catalog)&&value.AttemptId!=Guid.Empty,"installation_active_binding");Require(value.BindingSha256 is {Length:64}&&value.BindingSha256.All(c=>char.IsAsciiHexDigitLower(c)),"installation_active_binding");InstallationProfileCatalogStore.PathValue(value.AttemptJournal);}
    internal static byte[] Encode(InstallationActiveAttempt value,InstallationProfileCatalog catalog){Validate(value,catalog);var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);Require(bytes.Length<=ActiveMaximum,"installation_active_bound");return bytes;}
    /// <summary>
    /// Re-encoding and comparing rejects JSON that deserializes but is not the exact canonical
    /// form, such as extra whitespace or reordered properties. The int cast holds because length is
    /// at most 64 KiB, and an empty file, as left by a stop after the reserved checkpoint, fails
    /// the bound.
    /// </summary>
    internal static InstallationActiveAttempt Read(FileStream file,InstallationProfileCatalog catalog){Require(file.Length>0&&file.Length<=ActiveMaximum,"installation_active_bound");file.Position=0;var bytes=new byte[(int)file.Length];file.ReadExactly(bytes);var value=JsonSerializer.Deserialize<InstallationActiveAttempt>(bytes,Json)??throw new InvalidDataException("installation_active_binding");Require(bytes.AsSpan().SequenceEqual(Encode(value,catalog)),"installation_active_encoding");return value;}
    internal static void CreateActiveCore(InstallationActiveAttempt value,InstallationProfileCatalog catalog,Action<string> checkpoint=null)
    {
        // Encoding first means an invalid value fails before the disk is checked or touched.
        var bytes=Encode(value,catalog);RequireClearCore(catalog.VersionsRoot);
        // The reserved checkpoint fires once the empty file exists, and after_flush once the bytes
        // are durable.
        using var file=new FileStream(ActivePath(catalog.VersionsRoot),FileMode.CreateNew,FileAccess.Write,FileShare.None);checkpoint?.Invoke("reserved");file.Write(bytes);file.Flush(true);checkpoint?.Invoke("after_flush");
    }
    public static InstallationActiveAttempt InspectWindows(string versionsRoot,string ownerSid)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("installation_registry_requires_native_windows");
        using var lease=InstallationCatalogLease.OpenWindows(versionsRoot,ownerSid,false);
        if(!HasActive(versionsRoot))return null;
        using var file=NativeCaptureResume.HoldRegular(ActivePath(versionsRoot),ActiveMaximum,FileAccess.Read,FileShare.Read,false);
        // The lease is rechecked only after the read, and the value is returned once that check
        // passes.
        var value=Read(file,lease.Value);lease.RequireCurrent();return value;
    }
}
