/*
 * Acquires and holds, on native Windows, the locks and checks needed to recover an interrupted
 * multi-profile installation attempt, then lets the caller resolve each profile's pending marker
 * and, with completion evidence, clear the global active attempt. AcquireCoreWindows opens the
 * version catalog exclusively and matches each input to the handoff receipt. It then takes
 * directory, file, boundary and journal leases per bound member and verifies the target version's
 * inventory and runtime executables. ResolveWindows deletes one member's marker, Complete builds
 * the set receipt once all are resolved, and ClearForCompletionWindows clears the catalog's active
 * attempt. RequireCurrent rechecks the whole held state around every step, and Dispose releases
 * everything in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
namespace CylaVan.Installer;
/// <summary>
/// Every lease is built only through AcquireCoreWindows, which returns it fully validated or
/// disposes it and rethrows.
/// </summary>
internal sealed class MixedInstallationRecoveryLease:IDisposable
{private readonly InstallationResolutionRecoveryRequest request;private readonly InstallationSetHandoffReceipt handoff;private readonly InstallationCatalogLease catalog;private readonly List<Member> members=[];private readonly List<IDisposable> resources=[];private bool disposed,recoveredClear,clearing,cleared;private readonly DateTimeOffset startedAt=DateTimeOffset.UtcNow;private readonly long started=System.Diagnostics.Stopwatch.GetTimestamp();
/// <summary>
/// Non-null only when acquired through AcquireCompletionWindows; RequireCurrent re-binds it to the
/// set attempt journal on every check, and its presence permits clearing.
/// </summary>
private CompletionRecoveryEvidence? completionEvidence;
/// <summary>
/// When null, no input may carry a rollback approval or approval hash; when set, every input must
/// carry a signed approval, and RequireCurrent calls this mode's own currency check.
/// </summary>
private RollbackRecoveryMode? rollbackMode;
private MixedInstallationRecoveryLease(InstallationResolutionRecoveryRequest request,InstallationSetHandoffReceipt handoff,InstallationCatalogLease catalog)
{this.request=request;this.handoff=handoff;this.catalog=catalog;}
/// <summary>
/// Registers the item so RequireCurrent can inspect it and Dispose can release it in reverse of
/// acquisition; returns the item so calls can be wrapped inline.
/// </summary>
private T Hold<T>(T item) where T:IDisposable
{resources.Add(item);return item;}
internal static MixedInstallationRecoveryLease AcquireWindows(InstallationResolutionRecoveryRequest request,InstallationSetHandoffReceipt handoff,IReadOnlyList<PendingProfileInstallation> inputs,RollbackRecoveryMode? mode=null)
=>AcquireCoreWindows(request,handoff,inputs,null,mode);
/// <summary>
/// Null evidence is rejected here, before any catalog is opened.
/// </summary>
internal static MixedInstallationRecoveryLease AcquireCompletionWindows(InstallationResolutionRecoveryRequest request,InstallationSetHandoffReceipt handoff,IReadOnlyList<PendingProfileInstallation> inputs,CompletionRecoveryEvidence evidence,RollbackRecoveryMode? mode=null)
{ArgumentNullException.ThrowIfNull(evidence);return AcquireCoreWindows(request,handoff,inputs,evidence,mode);}
private static MixedInstallationRecoveryLease AcquireCoreWindows(InstallationResolutionRecoveryRequest request,InstallationSetHandoffReceipt handoff,IReadOnlyList<PendingProfileInstallation> inputs,CompletionRecoveryEvidence? evidence,RollbackRecoveryMode? mode)
{if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
InstallationResolutionRecovery.RequireHandoff(request,handoff,mode);
// The catalog is opened exclusively before the try, but once the lease exists the catch's Dispose
// also releases it, so a failed ValidateInputs does not leak it.
InstallationSetupRequest setup=request.Handoff.Update;InstallationCatalogLease catalog=InstallationCatalogLease.OpenWindows(setup.VersionsRoot,setup.OwnerSid,exclusive:true);
MixedInstallationRecoveryLease lease=new(request,handoff,catalog);
try{InstallationSetLease.ValidateInputs(catalog.Value,inputs);
lease.completionEvidence=evidence;
lease.rollbackMode=mode;
// With evidence, an entry still present in the active-attempt store means the catalog must show
// the attempt active; otherwise it must show the recovered-clear state, and recoveredClear makes
// later checks expect that state.
if(evidence is not null)
    {evidence.RequireBound(handoff.Attempt.Binding,setup.SetAttemptJournal);
    if(InstallationActiveAttemptStore.HasActive(setup.VersionsRoot))
        catalog.RequireActive(handoff.Attempt.Binding,setup.SetAttemptJournal);
    else
        {catalog.RequireRecoveredClearWindows(handoff.Attempt.Binding,setup.SetAttemptJournal,evidence);
        lease.recoveredClear=true;}}
else
    catalog.RequireActive(handoff.Attempt.Binding,setup.SetAttemptJournal);
// Members are held in binding order, so Member list indexes equal binding ordinals; Single throws
// when an input or setup member for the path is missing or duplicated.
foreach(InstallationSetAttemptMember bound in handoff.Attempt.Binding.Members)
    {CollectorProfile profile=catalog.HoldProfile(bound.Profile.ProfilePath);
    PendingProfileInstallation input=inputs.Single(i=>i.ProfilePath==bound.Profile.ProfilePath);
    InstallationSetupMember setupMember=setup.Members.Single(m=>m.ProfilePath==bound.Profile.ProfilePath);
    // The handoff receipt members are paired with bindings by position, not by path.
    int ordinal=Array.IndexOf(handoff.Attempt.Binding.Members,bound);ConfigurationHandoffReceipt configuration=handoff.Members[ordinal].Receipt;
    // The with-expression blanks RollbackApprovalSha256 before comparing, so the context must
    // equal the previous configuration context in every other field.
    if(input.Context with{RollbackApprovalSha256=null}!=configuration.Previous.Context||input.JournalPath!=configuration.Previous.JournalPath||input.UpdateId!=bound.Attempt.UpdateId||input.ManifestSha256!=bound.Attempt.ManifestSha256||input.ReceiptSha256!=bound.Attempt.ReceiptSha256||ProfileConfigurationStore.PublicKeyPin(input.TrustedReleaseKey)!=bound.Attempt.TrustedPublicKeySha256)
        throw new InvalidDataException("resolution_recovery_input");
    if(mode is null)
        {if(input.RollbackApproval is not null||input.Context.RollbackApprovalSha256 is not null)throw new InvalidDataException("resolution_recovery_rollback_mode");}
    else
        {SignedRollbackApproval approval=input.RollbackApproval??throw new InvalidDataException("resolution_recovery_rollback_approval");
        approval.RequireContext(input.Context,input.TrustedReleaseKey,DateTimeOffset.UtcNow);approval.RequireInstallation(catalog.Value);approval.RequireAttempt(setup.AttemptId);}
    // Locks the parent directories of the policy, issuer key, both journals, configuration and
    // state files for the lease's lifetime.
    lease.Hold(NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(profile.PolicyPath)!,Path.GetDirectoryName(profile.IssuerPublicKeyPath)!,Path.GetDirectoryName(input.JournalPath)!,Path.GetDirectoryName(setupMember.ConfigurationPath)!,Path.GetDirectoryName(setupMember.StatePath)!,Path.GetDirectoryName(configuration.Current.JournalPath)!));
    Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(profile.PolicyPath)!,setup.OwnerSid);
    // The use lock is opened with FileShare.None, so no other opener can hold it while this lease
    // lives; the policy file stays open read-only for later rereads.
    FileStream use=lease.Hold(NativeCaptureResume.HoldRegular(profile.PolicyPath+".use.lock",4096,FileAccess.ReadWrite,FileShare.None,true));
    FileStream policy=lease.Hold(NativeCaptureResume.HoldRegular(profile.PolicyPath,65536,FileAccess.Read,FileShare.Read,false));
    // The profile's issuer key must pin to the same value as the trusted policy key supplied with
    // the input.
    using(ECDsa issuer=profile.OpenIssuer())if(ProfileConfigurationStore.PublicKeyPin(issuer)!=ProfileConfigurationStore.PublicKeyPin(input.TrustedPolicyKey))throw new InvalidDataException("resolution_recovery_policy_authority");
    CompletedUpdatePause pause=InstallationSetMarkerResolution.ExpectedPause(handoff,ordinal);byte[] intent=PendingInstallationLease.EncodePendingIntent(bound.Attempt.UpdateId,bound.Attempt.ManifestSha256,bound.Attempt.ReceiptSha256,bound.Attempt.PolicySha256,bound.Attempt.TargetPackageSha256);string barrierPath=UpdateBarrier.PathFor(profile),pausePath=UpdateCapturePause.PathFor(profile);byte[] pauseBytes=PauseMarkerStore.Encode(pause);
    PriorRollbackPauseLease? prior=null;
    // In rollback mode, a handover marker, if present, must hold exactly the expected pause bytes.
    if(mode is not null)
        {string handover=pausePath+".handover."+pause.BindingSha256;
        if(NativeCaptureResume.Present(handover))using(FileStream exposed=PauseMarkerStore.HoldExisting(handover,pauseBytes))PauseMarkerStore.RequireHeld(exposed,pauseBytes);
        // If both barrier and pause exist but the pause bytes differ from the expected encoding, a
        // prior rollback pause is held and the boundary is built on top of it.
        if(NativeCaptureResume.Present(barrierPath)&&NativeCaptureResume.Present(pausePath))
            {bool current;using(FileStream currentPause=NativeCaptureResume.HoldRegular(pausePath,4096,FileAccess.Read,FileShare.Read,false))
                {byte[] bytes=new byte[checked((int)currentPause.Length)];currentPause.ReadExactly(bytes);current=bytes.AsSpan().SequenceEqual(pauseBytes);}
            if(!current)prior=lease.Hold(PriorRollbackPauseLease.HoldRecoveryWindows(profile,setupMember.ConfigurationPath,configuration.Previous,configuration));}
        }
    ResolutionRecoveryBoundary boundary=lease.Hold(prior is null?ResolutionRecoveryBoundary.Hold(barrierPath,pausePath,intent,pauseBytes):ResolutionRecoveryBoundary.HoldPriorWindows(barrierPath,pausePath,intent,pauseBytes,prior));
    Ralbevia.Updates.InitializedUpdateJournalLease successor=lease.Hold(Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(configuration.Current.JournalPath,input.TrustedReleaseKey,configuration.Current.Context));
    lease.members.Add(new(profile,input,bound,setupMember,configuration,pause,use,policy,boundary,successor));}
// Runs once every member is held, so the whole set is checked together before any completion work.
lease.RequireCurrent();
// Complete throws resolution_recovery_partial unless every boundary already reports resolved, so
// completion acquisition needs markers resolved beforehand.
if(evidence is not null)
    lease.Complete();
// The version inventory comes from the first input's package and the first binding's target
// package hash; the destination directory is named by that hash under VersionsRoot.
PendingProfileInstallation first=inputs[0];var inventory=Ralbevia.Updates.PackageStager.InspectInventory(first.Package,handoff.Attempt.Binding.Members[0].Attempt.TargetPackageSha256);
string destination=Path.Combine(setup.VersionsRoot,handoff.Attempt.Binding.Members[0].Attempt.TargetPackageSha256);
// Locks the parent directory of every inventory file, with '/' separators converted, plus the
// destination itself.
lease.Hold(NativeDirectoryLease.AcquireWindows([..inventory.Select(f=>Path.GetDirectoryName(Path.Combine(destination,f.Path.Replace('/',Path.DirectorySeparatorChar)))!),destination]));
foreach(var file in VersionFiles.HoldVerified(destination,inventory))lease.Hold(file);
// All four runtime executables must be listed; only these receive Authenticode leases checked
// against the publisher certificate hash.
string[] required=["UI/CylaVan.UI.exe","CaptureHost/CylaVan.CaptureHost.exe","Uploader/CylaVan.Uploader.exe","Enroll/CylaVan.Enroll.exe"];
if(required.Any(p=>!inventory.Any(f=>f.Path==p)))throw new InvalidDataException("version_runtime_inventory");
foreach(var file in inventory.Where(f=>required.Contains(f.Path)))lease.Hold(Ralbevia.Updates.AuthenticodeFileLease.Verify(Path.Combine(destination,file.Path.Replace('/',Path.DirectorySeparatorChar)),file.Sha256,setup.PublisherCertificateSha256));
// Any failure disposes all resources held so far, then the catalog, and rethrows the original
// exception.
lease.RequireCurrent();return lease;}catch{lease.Dispose();throw;}}
internal void RequireCurrent()
{if(disposed)throw new InvalidDataException("resolution_recovery_released");
rollbackMode?.RequireCurrent();
// Clearing takes precedence over recoveredClear, which takes precedence over the plain
// active-attempt check.
InstallationSetupRequest setup=request.Handoff.Update;completionEvidence?.RequireBound(handoff.Attempt.Binding,setup.SetAttemptJournal);if(clearing)
    catalog.RequireClearPhase(handoff.Attempt.Binding,setup.SetAttemptJournal,cleared);
else if(recoveredClear)
    catalog.RequireRecoveredClearWindows(handoff.Attempt.Binding,setup.SetAttemptJournal,completionEvidence!);
else
    catalog.RequireActive(handoff.Attempt.Binding,setup.SetAttemptJournal);
// The journal's current recovery view must serialize to exactly the same JSON bytes as the
// handoff's attempt.
if(!JsonSerializer.SerializeToUtf8Bytes(InstallationSetAttemptJournal.InspectRecovery(setup.SetAttemptJournal,request.SetBindingSha256)).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(handoff.Attempt)))throw new InvalidDataException("resolution_recovery_group_changed");
// Directory leases are revalidated, and a closed stream or disposed Authenticode lease counts as
// released; other resource types are not inspected here.
foreach(IDisposable lease in resources)switch(lease){case NativeDirectoryLease directory:directory.RequireCurrentWindows();break;case FileStream stream when stream.SafeFileHandle.IsClosed:throw new InvalidDataException("resolution_recovery_released");case Ralbevia.Updates.AuthenticodeFileLease file when file.IsDisposed:throw new InvalidDataException("resolution_recovery_released");}
List<InstallationAttemptBinding> bindings=[];
foreach(Member m in members)
    {Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(m.Profile.PolicyPath)!,setup.OwnerSid);m.Boundary.RequireCurrent();UpdateBarrier.RequireAbsent(m.Profile.PolicyPath,UpdateCapturePause.PendingResumePathFor(m.Profile),"update_capture_resume_pending","update_capture_resume_unavailable");
    // A policy of zero bytes or over 65536 bytes is rejected before reading.
    if(m.Policy.Length is <=0 or >65536)throw new InvalidDataException("resolution_recovery_policy_bound");
    // The stream is rewound because an earlier check leaves it at the end.
    m.Policy.Position=0;byte[] bytes=new byte[checked((int)m.Policy.Length)];m.Policy.ReadExactly(bytes);
    SignedPolicy signed=JsonSerializer.Deserialize<SignedPolicy>(bytes,PolicyVerifier.JsonOptions)??throw new InvalidDataException("resolution_recovery_policy");
    // The time is derived from a monotonic clock: started at 10:00:00 with 90 s elapsed gives
    // 10:01:30 whatever the system clock now says.
    DateTimeOffset now=startedAt+Stopwatch.GetElapsedTime(started);(_,string sha256)=PolicyVerifier.Verify(signed,m.Input.TrustedPolicyKey,m.Profile.Scope,now,"0.0.0");
    m.Input.RollbackApproval?.RequireContext(m.Input.Context,m.Input.TrustedReleaseKey,now);
    m.Input.RollbackApproval?.RequireInstallation(catalog.Value);m.Input.RollbackApproval?.RequireAttempt(setup.AttemptId);
    SourceScope scope=m.Profile.Scope;
    var acceptance=Ralbevia.Updates.UpdateAcceptanceReadback.ReadFreshExisting(m.Input.JournalPath,m.Input.UpdateId,m.Input.ManifestSha256,m.Input.ReceiptSha256,m.Input.Manifest,m.Input.Signature,m.Input.Package,m.Input.TrustedReleaseKey,m.Input.Context,scope.TenantId,scope.ProjectId,scope.CampaignId,scope.SourceId,sha256,now);
    m.Input.RollbackApproval?.RequireUpdate(acceptance.Update,now);
    var update=acceptance.Update;var context=m.Input.Context;
    // The binding is rebuilt from the input, its context and the freshly read update, and must
    // equal both the handoff's bound attempt and the profile's own attempt journal.
    InstallationAttemptBinding binding=new("cylavan.installation-attempt-binding.v1",m.Input.UpdateId,m.Input.ManifestSha256,m.Input.ReceiptSha256,scope,context.PolicySha256,context.CurrentPackageSha256,context.CurrentVersion.ToString(),update.PackageSha256,update.TargetVersion.ToString(),update.Sequence,update.Action,context.Ring,context.TrustedKeyId,ProfileConfigurationStore.PublicKeyPin(m.Input.TrustedReleaseKey));
    if(binding!=m.Bound.Attempt||InstallationAttemptJournal.InspectRecovery(m.Bound.AttemptJournal,m.Bound.AttemptSha256,scope).Binding!=binding)throw new InvalidDataException("resolution_recovery_attempt");
    bindings.Add(binding);
    ProfileConfigurationStore.InspectRecovery(m.Setup.ConfigurationPath,m.Configuration);
    // The launchable version in the state file must still be the configuration's current version.
    if(ProfileVersionStore.ReadLaunchable(m.Setup.StatePath,scope,m.Profile.PolicyPath)!=m.Configuration.Current.Current)throw new InvalidDataException("resolution_recovery_current");
    m.Successor.RequireCurrent();}
if(bindings.Count!=handoff.Members.Length)throw new InvalidDataException("resolution_recovery_members");
InstallationSetLease.RequireTargetAgreement(bindings);}
/// <summary>
/// The fresh callback runs between steps, including inside the deletion, so the caller can abort
/// whenever its own state has changed.
/// </summary>
internal void ResolveWindows(int ordinal,Action fresh)
{if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
// The ordinal is range-checked only after the whole lease is confirmed current.
RequireCurrent();fresh();if(ordinal<0||ordinal>=members.Count)throw new InvalidDataException("resolution_recovery_member");
// Already-resolved members return early, which lets a retry call this again without error.
Member member=members[ordinal];if(member.Boundary.Resolved)
    {fresh();return;}
// The pause is prepared first, then the marker is deleted and the deletion completed, with a full
// RequireCurrent inside the delete.
member.Boundary.PreparePause(member.Pause,fresh);
using(NativeBoundMarkerDelete exact=member.Boundary.OpenDeletionWindows())exact.DeleteWindows(()=>{RequireCurrent();fresh();});
member.Boundary.CompleteDeletionWindows();
RequireCurrent();fresh();}
internal InstallationSetResolutionReceipt Complete()
{RequireCurrent();
// A receipt is issued only when every member's marker is resolved.
if(members.Any(m=>!m.Boundary.Resolved))throw new InvalidDataException("resolution_recovery_partial");
var records=members.Select(m=>new MarkerResolutionReceipt("cylavan.marker-resolution.v1",m.Pause.UpdateId,m.Pause.BindingSha256,m.Pause,"UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED","NOT_GRANTED","NOT_GRANTED")).ToArray();
InstallationSetResolutionReceipt receipt=new("cylavan.installation-set-resolution.v1",request.HandoffSha256,handoff,records,"ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE","NOT_GRANTED","NOT_GRANTED");
InstallationSetMarkerResolution.Encode(receipt);return receipt;}
internal bool GlobalCleared
{get{RequireCurrent();return recoveredClear||cleared;}}
/// <summary>
/// Complete first proves every marker is resolved; if the catalog is already clear this returns
/// without clearing again.
/// </summary>
internal void ClearForCompletionWindows(Action fresh)
{if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("completion_recovery_requires_native_windows");
if(completionEvidence is null)throw new InvalidDataException("completion_recovery_evidence_required");
Complete();fresh();if(GlobalCleared)return;
// The callback sets clearing before the nested Complete, so RequireCurrent checks the clear phase
// with the reported cleared flag.
catalog.ClearActiveWindows(handoff.Attempt.Binding,request.Handoff.Update.SetAttemptJournal,after=>{clearing=true;cleared=after;Complete();fresh();});
if(!GlobalCleared)throw new InvalidDataException("completion_recovery_clear_required");
Complete();fresh();}
/// <summary>
/// Idempotent; resources are released newest first and the catalog, opened first, is released last.
/// </summary>
public void Dispose()
{if(disposed)return;disposed=true;
for(int i=resources.Count-1;i>=0;i--)resources[i].Dispose();
catalog.Dispose();}
/// <summary>
/// One per bound member, in binding order; Use and Policy stay open so the policy lock and contents
/// hold across checks.
/// </summary>
private sealed record Member(CollectorProfile Profile,PendingProfileInstallation Input,InstallationSetAttemptMember Bound,InstallationSetupMember Setup,ConfigurationHandoffReceipt Configuration,CompletedUpdatePause Pause,FileStream Use,FileStream Policy,ResolutionRecoveryBoundary Boundary,Ralbevia.Updates.InitializedUpdateJournalLease Successor);
}
