/*
 * Builds and checks rollback request documents, and keeps the files a rollback recovery depends on
 * held open on Windows. Encode checks a request against its setup handoff and serializes it with
 * strict JSON options. Decode accepts bytes only when their lowercase SHA-256 hex equals a pin and
 * re-encoding reproduces them byte for byte, so a request has a single accepted form.
 * RollbackRecoveryMode opens a recovery document, leases its directories and holds each approval
 * body and signature open. Each later call first runs RequireCurrent to confirm these are
 * unchanged, and Dispose releases them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
namespace CylaVan.Installer;
public sealed record InstallationRollbackApprovalInput(string ProfilePath, string ApprovalPath, string ApprovalSha256, string SignaturePath);
public sealed record InstallationRollbackRequest(string Protocol, InstallationSetupHandoffRequest Handoff, InstallationRollbackApprovalInput[] Approvals);
public static class InstallationRollback {
 /// <summary>
 /// Required constructor parameters and nullable annotations are enforced, and unknown JSON members
 /// are rejected, so a document with missing or extra fields fails to deserialize.
 /// </summary>
 private static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters=true, RespectNullableAnnotations=true, UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
 static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
 internal static byte[] Encode(InstallationRollbackRequest request) {
  Require(request is not null && request.Protocol=="cylavan.rollback-request.v1", "rollback_request_protocol");
  InstallationSetupHandoff.Validate(request.Handoff);
  var handoff=request.Handoff; var update=handoff.Update;
  // There must be one approval per update member, between 1 and 64 in total, with no null entries;
  // for example, three members need exactly three approvals.
  Require(request.Approvals is {Length:>0 and <=64} approvals && approvals.Length==update.Members.Length && approvals.All(a=>a is not null), "rollback_request_members");
  var members=update.Members.Select(m=>m.ProfilePath).ToHashSet(StringComparer.Ordinal);
  // The distinct approval profile paths must have the same count as the member set, and each must
  // be in it, so every member has an approval and no approval names a non-member.
  Require(request.Approvals.Select(a=>a.ProfilePath).Distinct(InstallationProfileCatalogStore.Paths).Count()==members.Count && request.Approvals.All(a=>members.Contains(a.ProfilePath)), "rollback_request_members");
  // Gathers every path the update and handoff already use, so the approval and signature paths
  // added below can be checked against them.
  var paths=new HashSet<string>(update.Members.SelectMany(m=>new[]{m.ProfilePath,m.StatePath,m.ConfigurationPath,m.ReleasePublicKeyPath,m.ManifestPath,m.SignaturePath,m.AttemptJournal,m.StagePath}).Concat(handoff.Handoffs.Select(m=>m.NextJournalPath)).Concat([handoff.ReceiptPath,InstallationSetMarkerResolution.OutputPath(handoff),update.TargetPackagePath,update.SetAttemptJournal,InstallationProfileCatalogStore.PathFor(update.VersionsRoot),InstallationProfileCatalogStore.LockPath(update.VersionsRoot),InstallationActiveAttemptStore.RegistryPath(update.VersionsRoot),InstallationActiveAttemptStore.ActivePath(update.VersionsRoot)]).Concat(InstallationSetCompletion.OutputPaths(handoff)),InstallationProfileCatalogStore.Paths);
  // The pin must be exactly 64 lowercase hex characters, the form SHA-256 hex produces.
  // HashSet.Add returns false on a duplicate, so an approval or signature path that equals a known
  // path or another approval's path is rejected as an alias.
  foreach(var approval in request.Approvals) { InstallationProfileCatalogStore.PathValue(approval.ProfilePath); InstallationProfileCatalogStore.PathValue(approval.ApprovalPath); InstallationProfileCatalogStore.PathValue(approval.SignaturePath); Require(approval.ApprovalSha256 is {Length:64} && approval.ApprovalSha256.All(c=>c is>='0' and<='9' or>='a' and<='f'),"rollback_request_pin"); Require(paths.Add(approval.ApprovalPath)&&paths.Add(approval.SignaturePath),"rollback_request_alias");}
  // The output is capped at 1 MiB (1048576 bytes), the same bound Decode and the recovery reader
  // apply.
  var bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json); Require(bytes.Length<=1048576, "rollback_request_bound"); return bytes;
 }
 /// <summary>
 /// Size and pin are checked before parsing. Re-encoding the parsed request must then give
 /// identical bytes, which also repeats all of Encode's checks. A JSON literal null deserializes to
 /// null and is reported as a protocol error.
 /// </summary>
 internal static InstallationRollbackRequest Decode(byte[] bytes,string pin) { Require(bytes.Length is>0 and<=1048576 && Convert.ToHexStringLower(SHA256.HashData(bytes))==pin,"rollback_request_document"); var request=JsonSerializer.Deserialize<InstallationRollbackRequest>(bytes,Json)??throw new InvalidDataException("rollback_request_protocol"); Require(bytes.AsSpan().SequenceEqual(Encode(request)),"rollback_request_encoding"); return request; }
 public static InstallationSetCompletionReceipt ApplyWindows(string documentPath,string documentSha256)=>InstallationSetupCoordinator.ApplyRollbackAndCompleteWindows(documentPath,documentSha256);
}
internal sealed class RollbackRecoveryMode : IDisposable {
 /// <summary>
 /// resources lists every disposable in acquisition order, so Dispose can release them in reverse.
 /// directories and parents are rechecked by RequireCurrent, and approvals keep each held stream
 /// with the bytes read at open.
 /// </summary>
 private readonly string documentPath; private readonly FileStream document; private readonly byte[] raw; private readonly List<IDisposable> resources=[]; private readonly List<NativeDirectoryLease> directories=[]; private readonly List<string> parents=[]; private readonly List<ApprovalFiles> approvals=[]; private bool disposed;
 internal InstallationRollbackRecoveryRequest Request { get; }
 private RollbackRecoveryMode(string path,FileStream file,byte[] bytes,InstallationRollbackRecoveryRequest request) { documentPath=path; document=file; raw=bytes; Request=request; }
 /// <summary>
 /// Rejects empty or oversize files before allocating, then rewinds and reads the full length, so
 /// the cast to int stays within the maximum.
 /// </summary>
 private static byte[] Read(FileStream file,int maximum) { if(file.Length<=0||file.Length>maximum) throw new InvalidDataException("rollback_recovery_bound"); file.Position=0; byte[] bytes=new byte[(int)file.Length]; file.ReadExactly(bytes); return bytes; }
 internal static RollbackRecoveryMode OpenWindows(string path,string pin) {
  if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_recovery_requires_native_windows");
  InstallationProfileCatalogStore.PathValue(path);
  // This lease on the document's directory ends when OpenWindows returns; the leases kept by the
  // mode are taken below.
  using var baseline=NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(path)!]);
  // mode stays null until the document has decoded, so the catch knows whether to dispose only the
  // file or the whole mode.
  FileStream file=NativeCaptureResume.HoldRegular(path,1_048_576,FileAccess.Read,FileShare.Read,false); RollbackRecoveryMode? mode=null;
  try{
   byte[] bytes=Read(file,1_048_576);
   InstallationRollbackRecoveryRequest request=InstallationRollbackRecovery.Decode(bytes,pin);
   InstallationRollbackRecovery.RequireDocumentAliases(request,path);
   mode=new RollbackRecoveryMode(path,file,bytes,request);
   // Takes the distinct parent directories of every approval and signature file, plus the
   // document's own directory; leases are then acquired 256 directories at a time.
   string[] dirs=request.Rollback.Approvals.SelectMany(a=>new[]{Path.GetDirectoryName(a.ApprovalPath)!,Path.GetDirectoryName(a.SignaturePath)!}).Append(Path.GetDirectoryName(path)!).Distinct(InstallationProfileCatalogStore.Paths).ToArray();
   foreach(string[] chunk in dirs.Chunk(256)) { var item=NativeDirectoryLease.AcquireWindows(chunk); mode.directories.Add(item); mode.resources.Add(item); }
   // Each directory must pass the private-directory check for the update owner's SID, and is
   // recorded so that RequireCurrent repeats the check.
   foreach(string dir in dirs) { Ralbevia.Updates.WindowsPrivateDirectory.Validate(dir,request.Rollback.Handoff.Update.OwnerSid); mode.parents.Add(dir); }
   // The recovery document must not be one of the handoff's outputs: the receipt, marker
   // resolution, completion outputs or next journals.
   if(new[]{request.Rollback.Handoff.ReceiptPath,InstallationSetMarkerResolution.OutputPath(request.Rollback.Handoff)}.Concat(InstallationSetCompletion.OutputPaths(request.Rollback.Handoff)).Concat(request.Rollback.Handoff.Handoffs.Select(h=>h.NextJournalPath)).Contains(path,InstallationProfileCatalogStore.Paths))throw new InvalidDataException("rollback_recovery_alias");
   foreach(var approval in request.Rollback.Approvals) {
    if(InstallationProfileCatalogStore.Paths.Equals(approval.ApprovalPath,path)||InstallationProfileCatalogStore.Paths.Equals(approval.SignaturePath,path))throw new InvalidDataException("rollback_recovery_alias");
    // An approval body may be at most 64 KiB and its signature exactly 64 bytes. The body's pin
    // must match ApprovalSha256, and both streams stay open for RequireCurrent.
    FileStream body=NativeCaptureResume.HoldRegular(approval.ApprovalPath,65_536,FileAccess.Read,FileShare.Read,false); mode.resources.Add(body); byte[] bodyBytes=Read(body,65_536);
    FileStream signature=NativeCaptureResume.HoldRegular(approval.SignaturePath,64,FileAccess.Read,FileShare.Read,false); mode.resources.Add(signature); byte[] signatureBytes=Read(signature,64);
    if(signatureBytes.Length!=64||InstallationCompletionRecovery.Pin(bodyBytes)!=approval.ApprovalSha256)throw new InvalidDataException("rollback_recovery_approval_pin");
    mode.approvals.Add(new(approval,body,bodyBytes,signature,signatureBytes));
   }
   // A final check that nothing changed while the remaining files were being opened.
   mode.RequireCurrent(); return mode;
  }catch{if(mode is null)file.Dispose();else mode.Dispose();throw;}
 }
 /// <summary>
 /// Fails after Dispose. Otherwise it confirms that the document and each approval stream still
 /// hold the bytes read at open, each lease is current, and each directory still passes the owner
 /// check.
 /// </summary>
 internal void RequireCurrent(){if(disposed)throw new InvalidDataException("rollback_recovery_released");BoundedFileReadback.RequireHeld(document,raw,1_048_576);foreach(var v in directories)v.RequireCurrentWindows();foreach(var d in parents)Ralbevia.Updates.WindowsPrivateDirectory.Validate(d,Request.Rollback.Handoff.Update.OwnerSid);foreach(var a in approvals){BoundedFileReadback.RequireHeld(a.Body,a.Bytes,65_536);BoundedFileReadback.RequireHeld(a.Signature,a.SignatureBytes,64);} }
 /// <summary>
 /// The caller's bytes must equal the held document exactly and also hash to the pin.
 /// </summary>
 internal void RequireDocument(byte[] bytes,string pin){RequireCurrent();if(!bytes.AsSpan().SequenceEqual(raw)||InstallationCompletionRecovery.Pin(bytes)!=pin)throw new InvalidDataException("rollback_recovery_document_changed");}
 internal void RequirePlan(InstallationSetupRequest request,string pin){RequireCurrent();InstallationRollbackRecovery.RequirePlan(Request,request,pin);} 
 /// <summary>
 /// Single throws unless exactly one approval matches the profile path by ordinal equality. The
 /// approval and signature must not coincide with the document, the journal, the policy, the issuer
 /// key or the per-profile lock, barrier, pause and resume files. The signature is then verified
 /// with the release key against the previous context at the current UTC time and bound to the
 /// update's attempt id.
 /// </summary>
 internal SignedRollbackApproval Authorize(string profilePath,CollectorProfile profile,ProfileUpdateConfiguration previous,ECDsa release){RequireCurrent();var item=approvals.Single(a=>a.Input.ProfilePath==profilePath);string[] forbidden=[documentPath,previous.JournalPath,profile.PolicyPath,profile.IssuerPublicKeyPath,profile.PolicyPath+".use.lock",UpdateBarrier.PathFor(profile),UpdateCapturePause.PathFor(profile),UpdateCapturePause.PendingResumePathFor(profile),profile.PolicyPath+".resume.sqlite"];if(forbidden.Contains(item.Input.ApprovalPath,InstallationProfileCatalogStore.Paths)||forbidden.Contains(item.Input.SignaturePath,InstallationProfileCatalogStore.Paths))throw new InvalidDataException("rollback_recovery_alias");SignedRollbackApproval approval=SignedRollbackApproval.Verify(item.Bytes,item.SignatureBytes,release,previous.Context,DateTimeOffset.UtcNow);approval.RequireAttempt(Request.Rollback.Handoff.Update.AttemptId);return approval;}
 /// <summary>
 /// Each builder wraps parts of the held request with a protocol tag and the binding or digest
 /// values stored in it; Completion nests a freshly built Resolution request.
 /// </summary>
 internal InstallationActivationRecoveryRequest Activation()=>new("cylavan.activation-recovery.v1",Request.Rollback.Handoff.Update,Request.SetBindingSha256);
 internal InstallationHandoffRecoveryRequest Handoff()=>new("cylavan.handoff-recovery.v1",Request.Rollback.Handoff,Request.SetBindingSha256);
 internal InstallationResolutionRecoveryRequest Resolution()=>new("cylavan.resolution-recovery.v1",Request.Rollback.Handoff,Request.SetBindingSha256,Request.HandoffSha256);
 internal InstallationCompletionRecoveryRequest Completion()=>new("cylavan.completion-recovery.v1",Resolution(),Request.ResolutionSha256,Request.PreparedSha256);
 /// <summary>
 /// A second call does nothing. Approval streams and leases are released in reverse order, then the
 /// document stream.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;for(int i=resources.Count-1;i>=0;i--)resources[i].Dispose();document.Dispose();}
 private sealed record ApprovalFiles(InstallationRollbackApprovalInput Input,FileStream Body,byte[] Bytes,FileStream Signature,byte[] SignatureBytes);
}
