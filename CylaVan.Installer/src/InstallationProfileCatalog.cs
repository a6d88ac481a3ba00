/*
 * Creates and checks the installation profile catalog, a JSON file named profiles.catalog.json
 * inside a versions root. Validate enforces the catalog's rules, and Encode and Decode wrap it so
 * that only bytes in exactly the serializer's own output form are accepted.
 * InitializeFromDocumentWindows hash-checks and decodes an existing catalog document, then passes
 * it to InitializeNewWindows. InitializeNewWindows verifies each listed profile and its policy,
 * then writes a lock file, an attempt registry and finally the catalog itself. Every rule failure
 * throws InvalidDataException carrying a short code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// ProfileSha256 must be 64 lowercase hex digits, and Scope, ProfilePath and PolicyPath must each
/// be unique within one catalog.
/// </summary>
public sealed record RegisteredInstallationProfile(SourceScope Scope, string ProfilePath, string PolicyPath, string ProfileSha256);
public sealed record InstallationProfileCatalog(string Protocol, Guid InstallationId, string VersionsRoot, string OwnerSid, RegisteredInstallationProfile[] Profiles);
public static class InstallationProfileCatalogStore
{
    /// <summary>
    /// This 1 MiB cap applies both to the encoded catalog and to a catalog document read from disk.
    /// </summary>
    internal const int MaximumBytes = 1_048_576;
    /// <summary>
    /// Paths compare without case on Windows, so "C:\A" and "c:\a" count as duplicates there.
    /// </summary>
    internal static readonly StringComparer Paths = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// Missing required constructor values, nulls in non-nullable members and unknown JSON
    /// properties all make deserialization fail.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    internal static void Require([DoesNotReturnIf(false)]bool ok,string code){if(!ok)throw new InvalidDataException(code);}
    /// <summary>
    /// Accepts only a fully qualified path that is already in canonical form, so "C:\a\..\b" fails
    /// because GetFullPath returns "C:\b". On Windows it also needs a drive letter, rejects paths
    /// starting with two backslashes, and rejects any colon after the drive.
    /// </summary>
    internal static string PathValue(string path){Require(path is{Length:>0 and <=32760}&&Path.IsPathFullyQualified(path)&&Path.GetFullPath(path)==path,"installation_catalog_path");if(OperatingSystem.IsWindows()){Require(path.Length>=3&&path[1]==':'&&!path.StartsWith(@"\\",StringComparison.Ordinal)&&!path.AsSpan(2).Contains(':'),"installation_catalog_path");}return path;}
    public static string PathFor(string versionsRoot){PathValue(versionsRoot);return Path.Combine(versionsRoot,"profiles.catalog.json");}
    internal static string LockPath(string versionsRoot)=>PathFor(versionsRoot)+".use.lock";
    /// <summary>
    /// The lock file holds two ASCII lines: a fixed protocol tag and the installation id in
    /// hyphenated form.
    /// </summary>
    internal static byte[] LockBytes(InstallationProfileCatalog catalog)=>Encoding.ASCII.GetBytes("cylavan.installation-profile-use.v1\n"+catalog.InstallationId.ToString("D")+"\n");
    /// <summary>
    /// Checks the protocol tag and a non-empty id, that the stored root equals the caller's root,
    /// and that the SID matches the caller's and fits the S-1-n-n pattern with 1 to 15 sub-parts.
    /// It requires 1 to 64 entries with no repeated scope, profile path or policy path.
    /// </summary>
    internal static void Validate(InstallationProfileCatalog value,string versionsRoot,string ownerSid){Require(value!=null&&value.Protocol=="cylavan.installation-profiles.v1"&&value.InstallationId!=Guid.Empty,"installation_catalog_protocol");PathValue(versionsRoot);PathValue(value.VersionsRoot);Require(Paths.Equals(value.VersionsRoot,versionsRoot),"installation_catalog_root");Require(ownerSid is not null&&ownerSid.Length<=184&&System.Text.RegularExpressions.Regex.IsMatch(ownerSid,@"\AS-1-[0-9]+(?:-[0-9]+){1,15}\z")&&value.OwnerSid==ownerSid,"installation_catalog_owner");RegisteredInstallationProfile[] profiles=value.Profiles;Require(profiles is{Length:>0 and <=64},"installation_catalog_bound");var scopes=new HashSet<SourceScope>();var profilePaths=new HashSet<string>(Paths);var policyPaths=new HashSet<string>(Paths);foreach(var p in profiles){Require(p!=null&&p.Scope!=null,"installation_catalog_entry");p.Scope.Validate();PathValue(p.ProfilePath);PathValue(p.PolicyPath);Require(System.Text.RegularExpressions.Regex.IsMatch(p.ProfileSha256??"",@"\A[0-9a-f]{64}\z"),"installation_catalog_profile_hash");Require(scopes.Add(p.Scope)&&profilePaths.Add(p.ProfilePath)&&policyPaths.Add(p.PolicyPath),"installation_catalog_duplicate");}}
    internal static byte[] Encode(InstallationProfileCatalog value,string versionsRoot,string ownerSid){Validate(value,versionsRoot,ownerSid);var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);Require(bytes.Length<=MaximumBytes,"installation_catalog_bound");return bytes;}
    /// <summary>
    /// After parsing, the input is re-encoded and must match byte for byte. Added whitespace or
    /// reordered properties therefore fail with installation_catalog_encoding.
    /// </summary>
    internal static InstallationProfileCatalog Decode(byte[] bytes,string versionsRoot,string ownerSid){Require(bytes.Length is >0 and <=MaximumBytes,"installation_catalog_bound");var value=JsonSerializer.Deserialize<InstallationProfileCatalog>(bytes,Json)??throw new InvalidDataException("installation_catalog_protocol");Validate(value,versionsRoot,ownerSid);Require(bytes.AsSpan().SequenceEqual(Encode(value,versionsRoot,ownerSid)),"installation_catalog_encoding");return value;}
    /// <summary>
    /// Passes only when profilePaths has no duplicates and is the same set as the catalog's profile
    /// paths, ignoring order.
    /// </summary>
    internal static void RequireExactMembers(InstallationProfileCatalog value,IReadOnlyList<string> profilePaths){Require(profilePaths.Count==value.Profiles.Length&&profilePaths.Distinct(Paths).Count()==profilePaths.Count&&profilePaths.ToHashSet(Paths).SetEquals(value.Profiles.Select(p=>p.ProfilePath)),"installation_catalog_members");}
    /// <summary>
    /// The SHA-256 of the raw bytes is checked before any parsing. The first deserialization only
    /// supplies the root and owner that Decode needs, so the document is validated against its own
    /// values.
    /// </summary>
    public static InstallationProfileCatalog InitializeFromDocumentWindows(string documentPath,string expectedSha256){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("installation_catalog_requires_native_windows");PathValue(documentPath);Require(System.Text.RegularExpressions.Regex.IsMatch(expectedSha256??"",@"\A[0-9a-f]{64}\z"),"installation_catalog_document_hash");using var parent=NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(documentPath)!);using var s=NativeCaptureResume.HoldRegular(documentPath,MaximumBytes,FileAccess.Read,FileShare.Read);var bytes=new byte[checked((int)s.Length)];s.ReadExactly(bytes);Require(Convert.ToHexStringLower(SHA256.HashData(bytes))==expectedSha256,"installation_catalog_document_hash");var prelim=JsonSerializer.Deserialize<InstallationProfileCatalog>(bytes,Json)??throw new InvalidDataException("installation_catalog_protocol");var value=Decode(bytes,prelim.VersionsRoot,prelim.OwnerSid);WindowsPrivateDirectory.Validate(Path.GetDirectoryName(documentPath)!,value.OwnerSid);parent.RequireCurrentWindows();InitializeNewWindows(value);return value;}
    /// <summary>
    /// An encode-then-decode round trip checks the input before any disk work. Setup refuses to
    /// start if a catalog, lock file, attempt registry, active attempt or uninstall fence already
    /// exists. Each profile stream stays open until the finally block, while its hash, its scope
    /// and policy binding, and its policy signature are checked.
    /// </summary>
    public static void InitializeNewWindows(InstallationProfileCatalog value){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("installation_catalog_requires_native_windows");Require(value!=null,"installation_catalog_protocol");var bytes=Encode(value,value.VersionsRoot,value.OwnerSid);value=Decode(bytes,value.VersionsRoot,value.OwnerSid);using var root=NativeDirectoryLease.AcquireWindows(value.Profiles.SelectMany(p=>new[]{Path.GetDirectoryName(p.ProfilePath)!,Path.GetDirectoryName(p.PolicyPath)!}).Append(value.VersionsRoot).ToArray());WindowsPrivateDirectory.Validate(value.VersionsRoot,value.OwnerSid);Require(!Path.Exists(PathFor(value.VersionsRoot))&&!Path.Exists(LockPath(value.VersionsRoot))&&!Path.Exists(InstallationActiveAttemptStore.RegistryPath(value.VersionsRoot))&&!InstallationActiveAttemptStore.HasActive(value.VersionsRoot),"installation_catalog_exists");InstallationUninstallFenceStore.RequireAbsent(value.VersionsRoot);var files=new List<FileStream>();try{foreach(var p in value.Profiles){WindowsPrivateDirectory.Validate(Path.GetDirectoryName(p.ProfilePath)!,value.OwnerSid);WindowsPrivateDirectory.Validate(Path.GetDirectoryName(p.PolicyPath)!,value.OwnerSid);var s=NativeCaptureResume.HoldRegular(p.ProfilePath,32768,FileAccess.Read,FileShare.Read);files.Add(s);var profileBytes=new byte[checked((int)s.Length)];s.ReadExactly(profileBytes);Require(Convert.ToHexStringLower(SHA256.HashData(profileBytes))==p.ProfileSha256,"installation_catalog_profile_hash");var profile=CollectorProfile.Load(p.ProfilePath);Require(profile.Scope==p.Scope&&Paths.Equals(profile.PolicyPath,p.PolicyPath),"installation_catalog_profile_binding");using var key=profile.OpenIssuer();PolicyVerifier.VerifyDocument(profile.ReadPolicy(),key,profile.Scope,"0.0.0");}
// CreateNew makes the write fail if the lock file already exists, and Flush(true) pushes it to
// disk before the registry is created.
using(var s=new FileStream(LockPath(value.VersionsRoot),FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(LockBytes(value));s.Flush(true);}root.RequireCurrentWindows();
InstallationActiveAttemptStore.CreateRegistryCore(value,null);
// The catalog is written last. If an earlier step fails, the lock file can be left behind, and the
// existence check then blocks any later call.
using(var s=new FileStream(PathFor(value.VersionsRoot),FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes);s.Flush(true);}}finally{foreach(var file in files)file.Dispose();}}
}
