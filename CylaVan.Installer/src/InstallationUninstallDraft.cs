/*
 * Validates, encodes and decodes an uninstall draft request, then turns a registered request into
 * one unsigned cleanup manifest per member. Encode checks the request's shape and that no member
 * path collides with reserved installation paths or with another member's mutable paths. Decode
 * accepts only bytes that match a SHA-256 pin and re-encode identically. Create runs the
 * RequireRegistered catalog checks, then pairs profiles, configurations and inventory entries with
 * members by index, and every authorization field it checks or emits is "NOT_GRANTED".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Updates;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

public sealed record UninstallDraftRequest(string Protocol,Guid UninstallId,Guid InstallationId,string VersionsRoot,string OwnerSid,string CatalogSha256,InstalledCollectorContext[]Members);
public sealed record UninstallDraftManifest(SourceScope Scope,string Sha256,byte[]CanonicalBytes);
public sealed record UninstallDraftObservation(string Protocol,Guid InstallationId,Guid UninstallId,string CatalogSha256,UninstallDraftManifest[]Manifests,string Status,string DataDeletionAuthorization,string IdentityRemovalAuthorization,string CaptureAuthorization);

public static class InstallationUninstallDraft
{
 /// <summary>
 /// Missing required fields, nulls in non-nullable members and unknown JSON properties all fail
 /// deserialization; Encode and Decode share these options so the round-trip comparison is
 /// consistent.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code)=>InstallationProfileCatalogStore.Require(ok,code);

 public static byte[] Encode(UninstallDraftRequest value)
 {
  // Member count must be 1 to 64, and the catalog pin exactly 64 lowercase hex characters, so an
  // uppercase digest is rejected.
  Require(value is not null&&value.Protocol=="cylavan.uninstall-draft-request.v1"&&value.UninstallId!=Guid.Empty&&value.InstallationId!=Guid.Empty&&value.CatalogSha256?.Length==64&&value.CatalogSha256.All(c=>char.IsAsciiHexDigitLower(c))&&value.Members is {Length:>0 and <=64},"uninstall_draft_request");
  InstallationProfileCatalogStore.PathValue(value.VersionsRoot);
  // Reserved holds the catalog-store paths plus the per-root catalog, lock, attempt registry,
  // active and fence files; no member path may name any of them.
  var reserved=new HashSet<string>(InstallationProfileCatalogStore.Paths){value.VersionsRoot,
   InstallationProfileCatalogStore.PathFor(value.VersionsRoot),InstallationProfileCatalogStore.LockPath(value.VersionsRoot),
   InstallationActiveAttemptStore.RegistryPath(value.VersionsRoot),InstallationActiveAttemptStore.ActivePath(value.VersionsRoot),
   InstallationUninstallFenceStore.PathFor(value.VersionsRoot)};
  // Seeding with the catalog paths makes Add fail both for a catalog path and for a repeat, e.g. a
  // second member reusing an earlier StatePath.
  var mutable=new HashSet<string>(InstallationProfileCatalogStore.Paths);
  foreach(var m in value.Members)
  {
   Require(m is not null,"uninstall_draft_member");m.Validate();
   Require(m.VersionsRoot==value.VersionsRoot&&m.OwnerSid==value.OwnerSid,"uninstall_draft_member");
   foreach(var path in new[]{m.ProfilePath,m.ConfigurationPath,m.StatePath})
    Require(!reserved.Contains(path)&&mutable.Add(path),"uninstall_draft_alias");
   Require(!reserved.Contains(m.PackagePath),"uninstall_draft_alias");
  }
  // A package file may never also be a profile/config/state domain entry.
  Require(!value.Members.Any(m=>mutable.Contains(m.PackagePath)),"uninstall_draft_alias");
  // The 1 MiB cap matches the one Decode applies to incoming bytes.
  var raw=JsonSerializer.SerializeToUtf8Bytes(value,Json);Require(raw.Length<=1024*1024,"uninstall_draft_bound");return raw;
 }
 internal static UninstallDraftRequest Decode(byte[]raw,string pin)
 {
  // The pin is compared before parsing, so bytes without the expected lowercase hex digest are
  // never deserialized.
  Require(raw is {Length:>0 and <=1024*1024}&&Convert.ToHexStringLower(SHA256.HashData(raw))==pin,"uninstall_draft_pin");
  var value=JsonSerializer.Deserialize<UninstallDraftRequest>(raw,Json)??throw new InvalidDataException("uninstall_draft_request");
  // Re-encoding repeats every Encode check and rejects any non-canonical byte form, such as added
  // whitespace.
  Require(raw.AsSpan().SequenceEqual(Encode(value)),"uninstall_draft_encoding");return value;
 }
 internal static void RequireRegistered(UninstallDraftRequest request,InstallationProfileCatalog catalog)
 {
  // Encode is called only for its validation; its bytes are discarded.
  Encode(request);InstallationProfileCatalogStore.Validate(catalog,request.VersionsRoot,request.OwnerSid);
  Require(request.InstallationId==catalog.InstallationId&&request.CatalogSha256==InstallationActiveAttemptStore.CatalogPin(catalog),"uninstall_draft_catalog");
  InstallationProfileCatalogStore.RequireExactMembers(catalog,request.Members.Select(m=>m.ProfilePath).ToArray());
  // Profile paths must match the catalog's spelling exactly, not merely satisfy
  // RequireExactMembers.
  Require(request.Members.All(m=>catalog.Profiles.Any(p=>p.ProfilePath==m.ProfilePath)),"uninstall_draft_spelling");
 }
 internal static UninstallDraftObservation Create(UninstallDraftRequest request,InstallationProfileCatalog catalog,IReadOnlyList<CollectorProfile>profiles,IReadOnlyList<ProfileUpdateConfiguration>configs,UninstallDataInventoryObservation data)
 {
  RequireRegistered(request,catalog);
  // The lists are parallel: index i of profiles, configs and data.Profiles describes
  // request.Members[i], and the inventory must belong to this installation and uninstall with
  // nothing granted.
  Require(profiles.Count==request.Members.Length&&configs.Count==profiles.Count&&data.Profiles.Length==profiles.Count&&data.InstallationId==request.InstallationId&&data.UninstallId==request.UninstallId&&
   data.Protocol=="cylavan.uninstall-data-inventory-observation.v1"&&data.Status=="DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED"&&
   data.DataDeletionAuthorization=="NOT_GRANTED"&&data.IdentityRemovalAuthorization=="NOT_GRANTED"&&data.CaptureAuthorization=="NOT_GRANTED","uninstall_draft_observation");
  var manifests=new List<UninstallDraftManifest>();
  for(int i=0;i<profiles.Count;i++)
  {
   var profile=profiles[i];var config=configs[i];ProfileConfigurationStore.RequireValue(config);var ctx=config.Context;
   // Scope must agree across the catalog entry, profile, inventory entry, config context and
   // current config; Single throws unless exactly one catalog entry has that path.
   Require(profile.Scope==catalog.Profiles.Single(p=>p.ProfilePath==request.Members[i].ProfilePath).Scope&&profile.Scope==data.Profiles[i].Scope&&
    profile.Scope==new SourceScope(ctx.TenantId,ctx.ProjectId,ctx.CampaignId,ctx.SourceId)&&config.Current.Scope==profile.Scope&&config.Current.PolicyPath==profile.PolicyPath,"uninstall_draft_scope");
   // The certificate hash is lowercased so its case does not change the manifest bytes or their
   // digest.
   var raw=UninstallCleanupManifest.Encode(new UninstallCleanupManifestDocument("cylavan.uninstall-cleanup-manifest.v1",request.InstallationId,request.UninstallId,request.CatalogSha256,request.OwnerSid,profile.Scope,
    ctx.PolicySha256,config.Current.PackageSha256,config.Current.Version,ctx.LastSequence,ctx.Ring,ctx.TrustedKeyId,profile.SourceKeyId,profile.ClientCertificateSha256.ToLowerInvariant(),data.Profiles[i],"REMOVE_ALL_LOCAL_PROFILE_DATA","REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY","REMOVE_MANAGED_INSTALLATION_AFTER_ALL_PROFILE_DATA_IDENTITIES_VERIFIED",null));
   manifests.Add(new UninstallDraftManifest(profile.Scope,Convert.ToHexStringLower(SHA256.HashData(raw)),raw));
  }
  var result=new UninstallDraftObservation("cylavan.uninstall-draft-observation.v1",request.InstallationId,request.UninstallId,request.CatalogSha256,manifests.ToArray(),"UNSIGNED_DATA_DRAFT_RELEASE_APPROVAL_REMOTE_RECEIPT_CONTROL_IDENTITY_PACKAGE_PROOFS_REQUIRED","NOT_GRANTED","NOT_GRANTED","NOT_GRANTED");
  // The bound is checked on the serialized observation, though the object itself is returned.
  Require(JsonSerializer.SerializeToUtf8Bytes(result,Json).Length<=1024*1024,"uninstall_draft_output_bound");return result;
 }
}
