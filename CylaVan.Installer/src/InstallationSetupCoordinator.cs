/*
 * Reads a setup request document, checks its hash and canonical JSON form, then verifies each
 * member profile's configuration, state, release key, signed manifest and the shared target
 * package. After that it takes a set-wide installation lease, begins per-member and set attempt
 * journals, publishes one version directory and activates it for every member. Flags passed by the
 * public entry points extend this path: rollback decodes signed approvals, handoff writes
 * successor journals and a receipt, marker resolution writes a resolution receipt, and global
 * completion writes prepared and cleared completion receipts. Every held file and lease is
 * gathered in one list and disposed in reverse order when the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;
using System.Security.Cryptography;
using System.Text.Json;
namespace CylaVan.Installer {
public static class InstallationSetupCoordinator{
 /// <summary>
 /// Upper bound of 1,048,576 bytes for the setup document; it caps both the file hold and the read.
 /// </summary>
 internal const int MaximumDocument=1_048_576;
 /// <summary>
 /// Unknown JSON members, missing required constructor values and nulls in non-nullable members all
 /// fail deserialization; Decode also reserializes with these same options to compare bytes.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// DoesNotReturnIf(false) lets flow analysis treat the condition as true after the call, so a
 /// value checked here, such as request, counts as non-null afterwards.
 /// </summary>
 static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code)=>InstallationProfileCatalogStore.Require(ok,code);
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters, the form Convert.ToHexStringLower gives for a
 /// SHA-256 digest; null, uppercase or a 63-character value all fail.
 /// </summary>
 static bool Hash(string? value)=>value is {Length:64}&&value.All(c=>c is >='0'and <='9' or >='a'and <='f');
 /// <summary>
 /// Throws through Require with a short code on the first broken rule; the null check runs first so
 /// that later member reads are safe.
 /// </summary>
 internal static void Validate(InstallationSetupRequest request){
  Require(request is not null&&request.Protocol=="cylavan.setup-request.v1"&&request.AttemptId!=Guid.Empty,"setup_request_protocol");
  // Allows 1 to 64 members, the same count range that RequirePackageBudget accepts.
  Require(request.Members is{Length:>0 and <=64}&&request.Members.All(m=>m is not null),"setup_request_members");
  InstallationProfileCatalogStore.PathValue(request.VersionsRoot);InstallationProfileCatalogStore.PathValue(request.TargetPackagePath);
  InstallationProfileCatalogStore.PathValue(request.SetAttemptJournal);
  Require(Hash(request.PublisherCertificateSha256)&&Hash(request.TargetPackageSha256),"setup_request_hash");
  // Length is at most 184, and the regex needs "S-1-", an authority and 1 to 15 more numeric
  // groups, anchored by \A and \z: "S-1-5-18" passes, while "S-1-5" fails because it has no group
  // after the authority.
  Require(request.OwnerSid is{Length:<=184}&&System.Text.RegularExpressions.Regex.IsMatch(request.OwnerSid,@"\AS-1-[0-9]+(?:-[0-9]+){1,15}\z"),"setup_request_owner");
  // Seeded with the catalog, lock, registry and active paths derived from the versions root, using
  // the catalog's path comparer, so a later Add returns false for any path equal to one of them
  // under that comparer.
  var parentAliases=new HashSet<string>(InstallationProfileCatalogStore.Paths){InstallationProfileCatalogStore.PathFor(request.VersionsRoot),InstallationProfileCatalogStore.LockPath(request.VersionsRoot),InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot),InstallationActiveAttemptStore.ActivePath(request.VersionsRoot)};
  // The target package and set journal must differ from those root-derived paths and from each
  // other.
  Require(parentAliases.Add(request.TargetPackagePath)&&parentAliases.Add(request.SetAttemptJournal),"setup_request_alias");
  // A separate set for profile paths, so a repeated profile reports setup_request_duplicate before
  // the alias check below sees the same path.
  var profiles=new HashSet<string>(InstallationProfileCatalogStore.Paths);
  foreach(var m in request.Members){
   foreach(var p in new[]{m.ProfilePath,m.StatePath,m.ConfigurationPath,m.ReleasePublicKeyPath,m.ManifestPath,m.SignaturePath,m.AttemptJournal,m.StagePath})InstallationProfileCatalogStore.PathValue(p);
   Require(profiles.Add(m.ProfilePath),"setup_request_duplicate");
   // These four paths must be unique across all members and distinct from every request-level path
   // added so far.
   foreach(var p in new[]{m.ProfilePath,m.StatePath,m.ConfigurationPath,m.AttemptJournal})Require(parentAliases.Add(p),"setup_request_alias");
   Require(Hash(m.ManifestSha256)&&Hash(m.ReceiptSha256),"setup_request_hash");
  }
  // Runs only after every member's unique paths have been collected, so the key, manifest and
  // signature may be shared between members but must not equal any collected path, including paths
  // of members listed later.
  foreach(var m in request.Members)foreach(var p in new[]{m.ReleasePublicKeyPath,m.ManifestPath,m.SignaturePath})Require(!parentAliases.Contains(p),"setup_request_alias");
 }
 /// <summary>
 /// Allows 1 to 64 members, a package of 1 byte to 1 GiB, and a total of bytes times count within 1
 /// GiB: 64 members allow at most 16,777,216 bytes and 2 members allow 536,870,912. The count is
 /// checked first, so the long product stays at or below 2^36.
 /// </summary>
 internal static void RequirePackageBudget(int count,long bytes)=>Require(count>0&&count<=64&&bytes>0&&bytes<=1_073_741_824&&bytes*count<=1_073_741_824,"setup_package_budget");
 internal static InstallationSetupRequest Decode(byte[] bytes,string? expectedSha256){
  // The size, the hash format and the actual SHA-256 of the bytes are all checked before any
  // parsing; a null expected hash fails Hash.
  Require(bytes.Length is>0 and<=MaximumDocument&&Hash(expectedSha256)&&Convert.ToHexStringLower(SHA256.HashData(bytes))==expectedSha256,"setup_document_hash");
  // A document that is the JSON literal null deserializes to null and is rejected with the
  // protocol code.
  var request=JsonSerializer.Deserialize<InstallationSetupRequest>(bytes,Json)??throw new InvalidDataException("setup_request_protocol");
  Validate(request);
  // Reserializing with the same options must give back the exact input bytes, so any other
  // whitespace, property order or escaping is rejected and the pinned hash matches one byte form
  // only.
  Require(bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(request,Json)),"setup_request_encoding");
  return request;
 }
 /// <summary>
 /// Requires a length of 1 to maximum bytes, rewinds to the start and reads the whole file; an
 /// empty file fails the bound check.
 /// </summary>
 static byte[] Read(FileStream file,int maximum){
  Require(file.Length>0&&file.Length<=maximum,"setup_input_bound");file.Position=0;
  var buffer=new byte[checked((int)file.Length)];file.ReadExactly(buffer);return buffer;
 }
 /// <summary>
 /// The flags after the hash are, in order, withHandoff, resolveMarkers, completeGlobal and
 /// rollback; with none set, only the pending set-attempt receipt is produced.
 /// </summary>
 public static InstallationSetAttemptReceipt ApplyWindows(string documentPath,string? expectedSha256)=>ApplyCoreWindows(documentPath,expectedSha256,false,false,false,false,out _,out _,out _);
 /// <summary>
 /// The handoff receipt is assigned by the handoff branch of ApplyCoreWindows.
 /// </summary>
 public static InstallationSetHandoffReceipt ApplyWithHandoffWindows(string documentPath,string? expectedSha256){ApplyCoreWindows(documentPath,expectedSha256,true,false,false,false,out InstallationSetHandoffReceipt? receipt,out _,out _);return receipt!;}
 /// <summary>
 /// Marker resolution runs inside the handoff branch, so it also turns on handoff.
 /// </summary>
 public static InstallationSetResolutionReceipt ApplyAndPauseWindows(string documentPath,string? expectedSha256){ApplyCoreWindows(documentPath,expectedSha256,true,true,false,false,out _,out InstallationSetResolutionReceipt? receipt,out _);return receipt!;}
 /// <summary>
 /// Global completion runs inside the resolution branch, so all three forward flags are set.
 /// </summary>
 public static InstallationSetCompletionReceipt ApplyAndCompleteWindows(string documentPath,string? expectedSha256){ApplyCoreWindows(documentPath,expectedSha256,true,true,true,false,out _,out _,out InstallationSetCompletionReceipt? receipt);return receipt!;}
 /// <summary>
 /// Rollback sets every flag, so a rollback always goes through handoff, resolution and global
 /// completion.
 /// </summary>
 public static InstallationSetCompletionReceipt ApplyRollbackAndCompleteWindows(string documentPath,string? expectedSha256){ApplyCoreWindows(documentPath,expectedSha256,true,true,true,true,out _,out _,out InstallationSetCompletionReceipt? receipt);return receipt!;}
 static InstallationSetAttemptReceipt ApplyCoreWindows(string documentPath,string? expectedSha256,bool withHandoff,bool resolveMarkers,bool completeGlobal,bool rollback,out InstallationSetHandoffReceipt? handoffReceipt,out InstallationSetResolutionReceipt? resolutionReceipt,out InstallationSetCompletionReceipt? completionReceipt){
  // The out receipts start as null and are set only by the branches that produce them.
  handoffReceipt=null;resolutionReceipt=null;completionReceipt=null;
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("setup_requires_native_windows");
  InstallationProfileCatalogStore.PathValue(documentPath);
  // Keep records each disposable as it is acquired; the outer finally disposes them from last to
  // first, so file holds close before the directory leases taken earlier.
  var resources=new List<IDisposable>();T Keep<T>(T value)where T:IDisposable{resources.Add(value);return value;}
  try{
   // The document's directory is leased before the document itself is held.
   Keep(NativeDirectoryLease.AcquireWindows(new[]{Path.GetDirectoryName(documentPath)!}));
   var document=Read(Keep(NativeCaptureResume.HoldRegular(documentPath,MaximumDocument,FileAccess.Read,FileShare.Read,false)),MaximumDocument);
   // Decoding is layered: a rollback document carries a handoff, a handoff carries the update
   // request, and otherwise the bytes are decoded as a plain request; every decoder gets the same
   // bytes and expected hash.
   var rollbackRequest=rollback?InstallationRollback.Decode(document,expectedSha256):null;
   var handoffRequest=rollbackRequest?.Handoff??(withHandoff?InstallationSetupHandoff.Decode(document,expectedSha256):null);
   var request=handoffRequest?.Update??Decode(document,expectedSha256);
   // Output paths come from the handoff request and are computed only when their flags are set.
   var resolutionPath=resolveMarkers?InstallationSetMarkerResolution.OutputPath(handoffRequest):null;
   var completionPaths=completeGlobal?InstallationSetCompletion.OutputPaths(handoffRequest):Array.Empty<string>();
   // Collects the parent directory of every input and output file, plus each stage path itself and
   // the versions root, then removes duplicates under the catalog path comparer.
   var parents=request.Members.SelectMany(static m=>new[]{Path.GetDirectoryName(m.ProfilePath)!,Path.GetDirectoryName(m.StatePath)!,Path.GetDirectoryName(m.ConfigurationPath)!,Path.GetDirectoryName(m.ReleasePublicKeyPath)!,Path.GetDirectoryName(m.ManifestPath)!,Path.GetDirectoryName(m.SignaturePath)!,Path.GetDirectoryName(m.AttemptJournal)!,m.StagePath})
    .Concat(handoffRequest?.Handoffs.Select(static m=>Path.GetDirectoryName(m.NextJournalPath)!).Append(Path.GetDirectoryName(handoffRequest.ReceiptPath)!)??Array.Empty<string>())
    .Concat(rollbackRequest?.Approvals.SelectMany(static a=>new[]{Path.GetDirectoryName(a.ApprovalPath)!,Path.GetDirectoryName(a.SignaturePath)!})??Array.Empty<string>())
    .Append(request.VersionsRoot).Append(Path.GetDirectoryName(request.TargetPackagePath)!).Append(Path.GetDirectoryName(request.SetAttemptJournal)!).Append(Path.GetDirectoryName(documentPath)!)
    .Distinct(InstallationProfileCatalogStore.Paths).ToArray();
   // Leases at most 256 directories per call (600 parents give leases of 256, 256 and 88), and
   // each parent is then validated as a private directory for the owner SID while all leases are
   // held.
   foreach(var chunk in parents.Chunk(256))Keep(NativeDirectoryLease.AcquireWindows(chunk));foreach(var parent in parents)WindowsPrivateDirectory.Validate(parent,request.OwnerSid);
   var package=Keep(NativeCaptureResume.HoldRegular(request.TargetPackagePath,1_073_741_824,FileAccess.Read,FileShare.Read,false));
   // The budget is checked against the held file's length before the whole package is read into
   // memory.
   RequirePackageBudget(request.Members.Length,package.Length);var packageBytes=Read(package,1_073_741_824);
   Require(Convert.ToHexStringLower(SHA256.HashData(packageBytes))==request.TargetPackageSha256,"setup_package_hash");
   // Every file the handoff, resolution and completion steps will create: successor journals, the
   // handoff receipt, then the optional resolution and completion receipts.
   var paths=handoffRequest is null?Array.Empty<string>():handoffRequest.Handoffs.Select(static m=>m.NextJournalPath).Append(handoffRequest.ReceiptPath).Concat(resolutionPath is null?Array.Empty<string>():new[]{resolutionPath}).Concat(completionPaths).ToArray();
   if(handoffRequest is not null){
    // No output may overwrite the document being applied.
    Require(!paths.Contains(documentPath,InstallationProfileCatalogStore.Paths),"setup_handoff_alias");
    // Each output must be absent: any entry in its parent directory that matches the file name
    // means an earlier run left output behind, and recovery is required.
    Require(paths.All(static p=>!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(p)!,Path.GetFileName(p)).Any()),"setup_handoff_existing_requires_recovery");
   }
   // inputs gathers each member's verified material; pausedScopes maps a profile path to its
   // rollback pause lease.
   var inputs=new List<PendingProfileInstallation>();var pausedScopes=new Dictionary<string,PriorRollbackPauseLease>(InstallationProfileCatalogStore.Paths);
   foreach(var member in request.Members){
    // The profile file is held (up to 32 KiB) before loading and stays held until the run ends.
    Keep(NativeCaptureResume.HoldRegular(member.ProfilePath,32_768,FileAccess.Read,FileShare.Read,false));
    var profile=CollectorProfile.Load(member.ProfilePath);
    // The policy and issuer key directories are known only after the profile loads, so they are
    // leased and validated here instead of in the parents pass.
    foreach(var p in new[]{Path.GetDirectoryName(profile.PolicyPath)!,Path.GetDirectoryName(profile.IssuerPublicKeyPath)!}){
     Keep(NativeDirectoryLease.AcquireWindows(new[]{p}));WindowsPrivateDirectory.Validate(p,request.OwnerSid);
    }
    var config=NativeConfigurationHandoff.ReadWindows(member.ConfigurationPath,profile.Scope,profile.PolicyPath,request.OwnerSid);
    // In a rollback, a member whose capture pause marker exists gets a pause lease, which is
    // attached to its installation member once the set lease exists.
    if(rollback&&NativeCaptureResume.Present(UpdateCapturePause.PathFor(profile)))pausedScopes.Add(member.ProfilePath,Keep(PriorRollbackPauseLease.HoldWindows(profile,member.ConfigurationPath,config)));
    // The member's current journal must not be among the paths this run will create.
    if(handoffRequest is not null)Require(!paths.Contains(config.JournalPath,InstallationProfileCatalogStore.Paths),"setup_handoff_alias");
    var state=ProfileVersionStore.Read(member.StatePath,profile.Scope,profile.PolicyPath);
    // The configuration's current version must equal the stored state, and that state's directory
    // must be the versions root joined with its package hash.
    Require(config.Current==state&&state.Directory==Path.Combine(request.VersionsRoot,state.PackageSha256),"setup_configuration_parent");
    // The release public key file is capped at 4,096 bytes.
    var releaseKeyBytes=Read(Keep(NativeCaptureResume.HoldRegular(member.ReleasePublicKeyPath,4096,FileAccess.Read,FileShare.Read,false)),4096);
    var publicKey=Keep(ECDsa.Create());publicKey.ImportSubjectPublicKeyInfo(releaseKeyBytes,out var read);
    // The key must take up the whole key file, with no trailing bytes, and its pin must match the
    // one the configuration trusts.
    Require(read==releaseKeyBytes.Length&&ProfileConfigurationStore.PublicKeyPin(publicKey)==config.ReleaseKeySha256,"setup_release_authority");
    Keep(NativeCaptureResume.HoldRegular(profile.IssuerPublicKeyPath,16_384,FileAccess.Read,FileShare.Read,false));
    var issuer=Keep(profile.OpenIssuer());
    var manifest=Read(Keep(NativeCaptureResume.HoldRegular(member.ManifestPath,65_536,FileAccess.Read,FileShare.Read,false)),65_536);
    // Held with a 64-byte cap; the next check requires exactly 64 bytes.
    var signature=Read(Keep(NativeCaptureResume.HoldRegular(member.SignaturePath,64,FileAccess.Read,FileShare.Read,false)),64);
    Require(signature.Length==64&&Convert.ToHexStringLower(SHA256.HashData(manifest))==member.ManifestSha256,"setup_manifest_hash");
    // Verification uses the configuration's context unless a rollback approval supplies the
    // authorized one.
    SignedRollbackApproval? rollbackProposal=null;UpdateContext verificationContext=config.Context;
    if(rollbackRequest is not null){
     // Single requires exactly one approval per profile; zero or several throw.
     var approval=rollbackRequest.Approvals.Single(a=>a.ProfilePath==member.ProfilePath);
     // Approval and signature files may not be any of the member's journal, policy, issuer key,
     // lock, barrier, pause, resume or database paths, nor the document itself.
     var forbidden=new[]{documentPath,config.JournalPath,profile.PolicyPath,profile.IssuerPublicKeyPath,profile.PolicyPath+".use.lock",UpdateBarrier.PathFor(profile),UpdateCapturePause.PathFor(profile),UpdateCapturePause.PendingResumePathFor(profile),profile.PolicyPath+".resume.sqlite"};
     Require(!forbidden.Contains(approval.ApprovalPath,InstallationProfileCatalogStore.Paths)&&!forbidden.Contains(approval.SignaturePath,InstallationProfileCatalogStore.Paths),"rollback_request_alias");
     var approvalJson=Read(Keep(NativeCaptureResume.HoldRegular(approval.ApprovalPath,65_536,FileAccess.Read,FileShare.Read,false)),65_536);
     var approvalSignature=Read(Keep(NativeCaptureResume.HoldRegular(approval.SignaturePath,64,FileAccess.Read,FileShare.Read,false)),64);
     // The approval JSON is pinned by hash; its signature bytes are checked only inside Verify.
     Require(Convert.ToHexStringLower(SHA256.HashData(approvalJson))==approval.ApprovalSha256,"rollback_request_pin");
     // Verified against the member's release key and the current time, then bound to this
     // request's attempt id; its authorized context replaces the configuration's context.
     rollbackProposal=SignedRollbackApproval.Verify(approvalJson,approvalSignature,publicKey,config.Context,DateTimeOffset.UtcNow);
     rollbackProposal.RequireAttempt(request.AttemptId);
     verificationContext=rollbackProposal.AuthorizedContext;
    }
    // Checks the manifest, its signature and the package bytes under the chosen context.
    var verified=CollectorUpdateVerifier.Verify(manifest,signature,packageBytes,publicKey,verificationContext,DateTimeOffset.UtcNow);
    // The manifest action must match the mode: "rollback" when rolling back, otherwise "update";
    // the error code names the other workflow.
    Require(verified.Action==(rollback?"rollback":"update"),rollback?"setup_rollback_required":"setup_rollback_requires_separate_workflow");
    // The approval must also cover the update that was just verified.
    rollbackProposal?.RequireUpdate(verified,DateTimeOffset.UtcNow);
    inputs.Add(new(member.ProfilePath,config.JournalPath,verified.UpdateId,member.ManifestSha256,member.ReceiptSha256,manifest,signature,packageBytes,publicKey,issuer,verificationContext,rollbackProposal));
   }
   // The set lease is taken only after every member has passed verification.
   var installation=InstallationSetLease.AcquireExistingWindows(request.VersionsRoot,request.OwnerSid,inputs,DateTimeOffset.UtcNow);
   try{
    // Each stored pause lease goes to the installation member whose scope is built from that
    // profile's verification context.
    foreach(var pair in pausedScopes){var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,pair.Key));installation.Member(new SourceScope(input.Context.TenantId,input.Context.ProjectId,input.Context.CampaignId,input.Context.SourceId)).AttachPriorRollbackPauseWindows(pair.Value);}
    // Checked before any journal or version directory is written.
    InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot);
    var targetParent=Path.Combine(request.VersionsRoot,request.TargetPackageSha256);
    // A rollback may reuse an existing target version directory; an update needs the directory to
    // be absent.
    var reusePublishedTarget=rollback&&Directory.Exists(targetParent);
    if(!rollback)Require(!Directory.Exists(Path.Combine(request.VersionsRoot,request.TargetPackageSha256)),"setup_existing_target_requires_recovery");
    // Neither the set journal nor any member journal may exist yet, or recovery is required.
    Require(!Path.Exists(request.SetAttemptJournal)&&request.Members.All(m=>!Path.Exists(m.AttemptJournal)),"setup_existing_attempt_requires_recovery");
    var members=new List<InstallationMemberAttemptPointer>();
    // Every member's stage is read and its state rechecked before any journal begins, so a
    // mismatch in a later member leaves no journals behind.
    foreach(var member in request.Members){
     var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,member.ProfilePath));
     var lease=installation.Member(new SourceScope(input.Context.TenantId,input.Context.ProjectId,input.Context.CampaignId,input.Context.SourceId));
     lease.ReadStaged(member.StagePath);
     Require(ProfileVersionStore.Read(member.StatePath,lease.DescribeAttempt().Scope,lease.Profile.PolicyPath)==lease.ExpectedCurrentVersion(request.VersionsRoot),"setup_configuration_parent");
    }
    foreach(var member in request.Members){
     var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,member.ProfilePath));
     var scope=new SourceScope(input.Context.TenantId,input.Context.ProjectId,input.Context.CampaignId,input.Context.SourceId);
     // Each member journal is begun against its installation member, and its binding hash is kept
     // as the member pointer for the set journal.
     var receipt=InstallationAttemptJournal.BeginNew(member.AttemptJournal,installation.Member(scope),installation.RequireCurrent);members.Add(new(member.ProfilePath,member.AttemptJournal,receipt.BindingSha256));
    }
    // The set journal binds every member pointer to this attempt id.
    var setAttempt=InstallationSetAttemptJournal.BeginNewWindows(request.SetAttemptJournal,installation,request.AttemptId,members);
    // The first member by sorted profile path supplies the stage to publish, so the choice does
    // not depend on the order of members in the request.
    var firstMember=request.Members.OrderBy(static m=>m.ProfilePath,InstallationProfileCatalogStore.Paths).First();
    var firstInputPublish=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,firstMember.ProfilePath));
    var firstScopePublish=new SourceScope(firstInputPublish.Context.TenantId,firstInputPublish.Context.ProjectId,firstInputPublish.Context.CampaignId,firstInputPublish.Context.SourceId);
    var firstAttempt=members.Single(p=>p.ProfilePath==firstMember.ProfilePath);
    // A rollback with an existing target reuses it; otherwise the first member's stage is
    // published under the versions root.
    var published=reusePublishedTarget
     ?NativeVersionPublisher.ReuseRollbackWindows(
        installation,request.SetAttemptJournal,setAttempt.BindingSha256,installation.Member(firstScopePublish),
        firstMember.AttemptJournal,firstAttempt.AttemptSha256,request.VersionsRoot,request.OwnerSid,
        request.PublisherCertificateSha256)
     :NativeVersionPublisher.PublishWindows(
        installation,request.SetAttemptJournal,setAttempt.BindingSha256,installation.Member(firstScopePublish),
        firstMember.AttemptJournal,firstAttempt.AttemptSha256,
        firstMember.StagePath,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);
    // The inner try makes sure the published version handle is disposed even if activation fails.
    try{
    // Members are activated in the same sorted profile-path order used to pick the publishing
    // member.
    foreach(var member in request.Members.OrderBy(static m=>m.ProfilePath,InstallationProfileCatalogStore.Paths)){
     var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,member.ProfilePath));
     var scope=new SourceScope(input.Context.TenantId,input.Context.ProjectId,input.Context.CampaignId,input.Context.SourceId);
     var attempt=members.Single(p=>p.ProfilePath==member.ProfilePath);
     NativeVersionActivation.ActivateWindows(
      installation,request.SetAttemptJournal,setAttempt.BindingSha256,member.StatePath,
      installation.Member(scope),member.AttemptJournal,attempt.AttemptSha256,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);
    }
    // Confirms the published version and the set lease are still current before the set journal is
    // read back.
    published.RequireCurrent();installation.RequireCurrent();
    // The set journal is read back and its binding hash checked; the result is the pending receipt
    // returned in every mode.
    var pendingReceipt=InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,setAttempt.BindingSha256,installation,true);
    if(handoffRequest is not null){
     InstallationSetupHandoff.RequireActivated(pendingReceipt);
     var completed=new List<InstallationSetHandoffMember>();
     // Successor journals are prepared for all members before any configuration is promoted in the
     // second pass.
     foreach(var bound in pendingReceipt.Binding.Members){
      var requestMember=request.Members.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,bound.Profile.ProfilePath));var handoffMember=handoffRequest.Handoffs.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,bound.Profile.ProfilePath));var next=installation.Member(bound.Profile.Scope);
      NativeVersionActivation.PrepareSuccessorJournalWindows(installation,request.SetAttemptJournal,setAttempt.BindingSha256,handoffMember.NextJournalPath,requestMember.StatePath,next,bound.AttemptJournal,bound.AttemptSha256,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);
     }
     foreach(var bound in pendingReceipt.Binding.Members){
      var requestMember=request.Members.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,bound.Profile.ProfilePath));var handoffMember=handoffRequest.Handoffs.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,bound.Profile.ProfilePath));var next=installation.Member(bound.Profile.Scope);
      // Promotes the member's configuration to its successor journal and returns the notice
      // describing the new current version.
      var notice=NativeConfigurationHandoff.PromoteWindows(installation,request.SetAttemptJournal,setAttempt.BindingSha256,requestMember.ConfigurationPath,handoffMember.NextJournalPath,requestMember.StatePath,next,bound.AttemptJournal,bound.AttemptSha256,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);
      var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,bound.Profile.ProfilePath));
      // Holds the successor journal, initialized under the trusted release key and the new
      // context, until the run ends.
      Keep(UpdateAcceptanceReadback.HoldInitialized(handoffMember.NextJournalPath,input.TrustedReleaseKey,notice.Current.Context));
      completed.Add(new(bound.Profile.ProfilePath,requestMember.ConfigurationPath,notice));
     }
     var receipt=new InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1",setAttempt.BindingSha256,pendingReceipt,completed.ToArray(),"HANDOFF_RECORDED_CAPTURE_PAUSED","NOT_GRANTED");
     // Recheck run by the receipt writer and again after readback: the published version, lease
     // and set journal are still current, each member's configuration, launchable state and
     // journal still match the receipt, and every parent stays private.
     void RequireAfterParent(){published.RequireCurrent();installation.RequireCurrent();InstallationSetupHandoff.RequireActivated(InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,setAttempt.BindingSha256,installation,true));foreach(var entry in completed){ProfileConfigurationStore.InspectRecovery(entry.ConfigurationPath,entry.Receipt);Require(ProfileVersionStore.ReadLaunchable(request.Members.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,entry.ProfilePath)).StatePath,entry.Receipt.Current.Current.Scope,entry.Receipt.Current.Current.PolicyPath)==entry.Receipt.Current.Current,"setup_handoff_current");var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,entry.ProfilePath));using var journal=UpdateAcceptanceReadback.HoldInitialized(entry.Receipt.Current.JournalPath,input.TrustedReleaseKey,entry.Receipt.Current.Context);journal.RequireCurrent();}foreach(var p in parents)WindowsPrivateDirectory.Validate(p,request.OwnerSid);}
     InstallationSetupHandoff.WriteNew(handoffRequest.ReceiptPath,receipt,RequireAfterParent);
     // The written receipt is held, read back and rechecked against the parent state.
     var heldReceipt=Keep(NativeCaptureResume.HoldRegular(handoffRequest.ReceiptPath,InstallationSetupHandoff.MaximumReceipt,FileAccess.Read,FileShare.Read,false));var receiptBytes=Read(heldReceipt,InstallationSetupHandoff.MaximumReceipt);RequireAfterParent();
     var storedReceipt=InstallationSetupHandoff.Inspect(handoffRequest.ReceiptPath,Convert.ToHexStringLower(SHA256.HashData(receiptBytes)));
     // The stored bytes must equal the encoding of the in-memory receipt; the inspected copy comes
     // from the bytes read back.
     Require(receiptBytes.AsSpan().SequenceEqual(InstallationSetupHandoff.EncodeReceipt(receipt)),"setup_handoff_receipt_changed");handoffReceipt=storedReceipt;
     if(resolveMarkers){
      // The resolution lease's check confirms the held published files and receipt bytes are
      // unchanged, each member's configuration, state and journal still match, and every parent is
      // still private.
      var resolution=Keep(InstallationSetResolutionLease.BeginWindows(installation,request.SetAttemptJournal,setAttempt.BindingSha256,storedReceipt,()=>{published.RequireHeldFiles();BoundedFileReadback.RequireHeld(heldReceipt,receiptBytes,InstallationSetupHandoff.MaximumReceipt);
        foreach(var entry in completed)
        {
            ProfileConfigurationStore.InspectRecovery(entry.ConfigurationPath,entry.Receipt);
            Require(ProfileVersionStore.ReadLaunchable(request.Members.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,entry.ProfilePath)).StatePath,entry.Receipt.Current.Current.Scope,entry.Receipt.Current.Current.PolicyPath)==entry.Receipt.Current.Current,"setup_resolution_current");
            var input=inputs.Single(i=>InstallationProfileCatalogStore.Paths.Equals(i.ProfilePath,entry.ProfilePath));
            using var journal=UpdateAcceptanceReadback.HoldInitialized(entry.Receipt.Current.JournalPath,input.TrustedReleaseKey,entry.Receipt.Current.Context);
            journal.RequireCurrent();
        }
        foreach(var p in parents)WindowsPrivateDirectory.Validate(p,request.OwnerSid);}));
      foreach(var bound in pendingReceipt.Binding.Members){var requestMember=request.Members.Single(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,bound.Profile.ProfilePath));resolution.ResolveNextWindows(requestMember.StatePath,request.PublisherCertificateSha256);}
      // The resolution receipt is written only after every bound member has been resolved, with
      // the lease's currency check passed to the writer.
      var pendingResolution=resolution.Complete();InstallationSetMarkerResolution.WriteNew(resolutionPath!,pendingResolution,resolution.RequireCurrent);
      // Read back and compared byte for byte with the encoded resolution before it is inspected
      // under the hash of the read bytes.
      var heldResolution=Keep(NativeCaptureResume.HoldRegular(resolutionPath!,InstallationSetMarkerResolution.MaximumReceipt,FileAccess.Read,FileShare.Read,false));var resolvedBytes=Read(heldResolution,InstallationSetMarkerResolution.MaximumReceipt);resolution.RequireCurrent();
      Require(resolvedBytes.AsSpan().SequenceEqual(InstallationSetMarkerResolution.Encode(pendingResolution)),"setup_resolution_receipt_changed");
      resolutionReceipt=InstallationSetMarkerResolution.Inspect(resolutionPath!,Convert.ToHexStringLower(SHA256.HashData(resolvedBytes)));
      if(completeGlobal){
       // completionPaths[0] takes the prepared receipt, written before the global clear;
       // completionPaths[1] takes the cleared receipt, written after it.
       var prepared=InstallationSetCompletion.Create(resolutionReceipt,"PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED");InstallationSetCompletion.WriteNew(completionPaths[0],prepared,resolution.RequireCurrent);
       var heldPrepared=Keep(NativeCaptureResume.HoldRegular(completionPaths[0],InstallationSetCompletion.MaximumReceipt,FileAccess.Read,FileShare.Read,false));var preparedBytes=Read(heldPrepared,InstallationSetCompletion.MaximumReceipt);
       Require(preparedBytes.AsSpan().SequenceEqual(InstallationSetCompletion.Encode(prepared)),"setup_completion_prepared_changed");
       // The global clear runs only while the held resolution and prepared receipts still hold the
       // bytes read back.
       resolution.ClearGlobalWindows(()=>{BoundedFileReadback.RequireHeld(heldResolution,resolvedBytes,InstallationSetMarkerResolution.MaximumReceipt);BoundedFileReadback.RequireHeld(heldPrepared,preparedBytes,InstallationSetCompletion.MaximumReceipt);});
       // The cleared receipt is written only after the lease confirms the clear and both earlier
       // receipts are unchanged.
       var cleared=InstallationSetCompletion.Create(resolutionReceipt,"GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED");InstallationSetCompletion.WriteNew(completionPaths[1],cleared,()=>{resolution.RequireClearedWindows();BoundedFileReadback.RequireHeld(heldResolution,resolvedBytes,InstallationSetMarkerResolution.MaximumReceipt);BoundedFileReadback.RequireHeld(heldPrepared,preparedBytes,InstallationSetCompletion.MaximumReceipt);});
       var heldCompletion=Keep(NativeCaptureResume.HoldRegular(completionPaths[1],InstallationSetCompletion.MaximumReceipt,FileAccess.Read,FileShare.Read,false));var finalBytes=Read(heldCompletion,InstallationSetCompletion.MaximumReceipt);resolution.RequireClearedWindows();BoundedFileReadback.RequireHeld(heldResolution,resolvedBytes,InstallationSetMarkerResolution.MaximumReceipt);BoundedFileReadback.RequireHeld(heldPrepared,preparedBytes,InstallationSetCompletion.MaximumReceipt);Require(finalBytes.AsSpan().SequenceEqual(InstallationSetCompletion.Encode(cleared)),"setup_completion_final_changed");
       completionReceipt=InstallationSetCompletion.Inspect(completionPaths[1],Convert.ToHexStringLower(SHA256.HashData(finalBytes)));
      }
     }
    }
    // Every mode returns the pending receipt; the extended receipts go back through the out
    // parameters.
    return pendingReceipt;
    }finally{if(published is not null)published.Dispose();}
   }finally{if(installation is not null)installation.Dispose();}
  }finally{for(int index=resources.Count-1;index>=0;index--)resources[index].Dispose();}
 }
}}
