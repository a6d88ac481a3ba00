/*
 * Finishes resuming capture on Windows after an update left it paused. It removes a pause marker
 * and a resume guard marker and records progress in an audit store, and capture authorization
 * stays NOT_GRANTED in every return. ClearWindows holds the policy, issuer key, receipt and marker
 * files open with read sharing. The local Revalidate re-reads those files through the held handles
 * and re-verifies the policy, configuration and receipt binding. Each store and delete call takes
 * a callback, so state is checked again right before each step acts. Inspect-only mode just reads
 * the audit. Recovery mode rebuilds an empty audit reservation. The default path prepares the
 * audit, deletes the pause, verifies the audit and then deletes the guard.
 */
using System;
using System.IO;
using System.Security.Principal;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

#pragma warning disable CA1416
namespace CylaVan.Installer;

internal static class NativeCaptureResume
{
    /// <summary>
    /// The strict options reject unknown members, missing required constructor values and nulls in
    /// non-nullable members. A null document throws rather than being returned.
    /// </summary>
    internal static ConfigurationHandoffReceipt ParseReceipt(byte[] bytes) => System.Text.Json.JsonSerializer.Deserialize<ConfigurationHandoffReceipt>(bytes, Json) ?? throw new InvalidDataException("capture_resume_receipt");
    /// <summary>
    /// The attributes are checked before and after opening, so a path that is or becomes a
    /// directory or reparse point is rejected. The length must lie in 1..maximum, or 0..maximum
    /// with allowEmpty. Any failure after opening disposes the stream before rethrowing.
    /// </summary>
    internal static FileStream HoldRegular(string path,int maximum,FileAccess access=FileAccess.Read,FileShare share=FileShare.Read,bool allowEmpty=false)
    {
        if((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new InvalidDataException("capture_resume_nonregular");
        var f=new FileStream(path,FileMode.Open,access,share);
        try{if((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0||f.Length<(allowEmpty?0:1)||f.Length>maximum)throw new InvalidDataException("capture_resume_bound");return f;}
        catch{f.Dispose();throw;}
    }
    /// <summary>
    /// Rewinding first lets repeated reads through the same held handle return the whole current
    /// contents. The checked cast throws for files larger than int.MaxValue bytes.
    /// </summary>
    private static byte[] Bytes(FileStream file){file.Position=0;var b=new byte[checked((int)file.Length)];file.ReadExactly(b);return b;}
    /// <summary>
    /// Only FileNotFoundException counts as absent, and other errors propagate to the caller.
    /// </summary>
    internal static bool Present(string path){try{File.GetAttributes(path);return true;}catch(FileNotFoundException){return false;}}
    private static readonly System.Text.Json.JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    /// <summary>Inspect or consume the resume evidence under held policy, issuer, configuration, receipt, marker, and audit files. It grants no capture.</summary>
    internal static CaptureResumeObservation ClearWindows(CollectorProfile profile,ProfileVersion current,string configurationPath,string expectedHandoffPath,Action revalidateRuntime,string? ownerSid=null,bool inspectOnly=false,bool recoverEmptyAudit=false)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("capture_resume_requires_native_windows");
        if(inspectOnly && recoverEmptyAudit)throw new InvalidDataException("capture_resume_conflicting_modes");
        // The SID is optional in the signature but required here, because the policy directory is
        // validated against it.
        if(ownerSid is null)throw new InvalidDataException("capture_resume_owner_required");
        using var directories=NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(profile.PolicyPath),Path.GetDirectoryName(profile.IssuerPublicKeyPath),Path.GetDirectoryName(configurationPath),Path.GetDirectoryName(expectedHandoffPath));
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(profile.PolicyPath)!,ownerSid);
        // In mutating modes the use lock is opened with no sharing for the whole call, and
        // Revalidate fails once its handle is closed. The lock file may be empty.
        using var use=inspectOnly?null:HoldRegular(profile.PolicyPath+".use.lock",4096,FileAccess.ReadWrite,FileShare.None,true);
        // Read sharing blocks other writers while these handles stay open, so Revalidate's
        // re-reads see the same files.
        using var policy=HoldRegular(profile.PolicyPath,65536,FileAccess.Read,FileShare.Read);
        using var issuerKey=HoldRegular(profile.IssuerPublicKeyPath,16384,FileAccess.Read,FileShare.Read);
        using var issuer=profile.OpenIssuer();
        using var receiptFile=HoldRegular(expectedHandoffPath,65536,FileAccess.Read,FileShare.Read);
        byte[] receiptBytes=Bytes(receiptFile);var expected=ParseReceipt(receiptBytes);
        // The receipt must equal its default re-serialization byte for byte, so a receipt that
        // parses the same but differs in whitespace, member order or escaping is rejected.
        if(!System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(expected).AsSpan().SequenceEqual(receiptBytes))throw new InvalidDataException("capture_resume_receipt");
        ProfileConfigurationStore.InspectRecovery(configurationPath,expected);
        // pauseBytes is the exact content the pause marker must hold. guardBytes is the exact
        // content the pending-resume guard must hold.
        var pause=new CompletedUpdatePause("cylavan.completed-update-pause.v1",expected.UpdateId,current.Scope,expected.Current.Context.PolicySha256,current.PackageSha256,expected.BindingSha256,PauseMarkerStore.ReceiptPin(expected),"CAPTURE_PAUSED_AFTER_UPDATE");
        byte[] pauseBytes=PauseMarkerStore.Encode(pause);string pausePath=UpdateCapturePause.PathFor(profile),resumePath=UpdateCapturePause.PendingResumePathFor(profile),auditPath=profile.PolicyPath+".resume.sqlite";
        var guard=new CaptureResumeGuard("cylavan.capture-resume-guard.v1",pause,current);byte[] guardBytes=guard.Encode();
        // Checks the directory lease, the runtime callback and, when mutating, the update barrier
        // and the use lock. It then re-verifies the policy read through the held handle, checking
        // time validity only when mutating. Finally it re-reads the active configuration, requires
        // the binding and requires the receipt bytes to be unchanged.
        void Revalidate(){directories.RequireCurrentWindows();revalidateRuntime();if(!inspectOnly){UpdateBarrier.RequireClear(profile);if(use is null||use.SafeFileHandle.IsClosed)throw new InvalidDataException("capture_resume_use_released");}var document=System.Text.Json.JsonSerializer.Deserialize<SignedPolicy>(Bytes(policy),PolicyVerifier.JsonOptions)??throw new ContractException("invalid_policy");string signed=inspectOnly?PolicyVerifier.VerifyDocument(document,issuer,profile.Scope,"0.0.0").Item2:PolicyVerifier.Verify(document,issuer,profile.Scope,DateTimeOffset.UtcNow,"0.0.0").Item2;var active=ProfileConfigurationStore.Read(configurationPath,profile.Scope,profile.PolicyPath);ProfileConfigurationStore.InspectRecovery(configurationPath,expected);CaptureResumeBinding.Require(current,active,expected,pause,signed);if(!Bytes(receiptFile).AsSpan().SequenceEqual(receiptBytes))throw new InvalidDataException("capture_resume_receipt");}
        Revalidate();
        // Inspect-only mode reports the audit and marker presence without changing anything.
        if(inspectOnly)return new(CaptureResumeAuditStore.Read(auditPath,pause,current),Present(pausePath),Present(resumePath),"READ_ONLY_NOT_GRANTED","NOT_GRANTED");
        // The handle is null when no pause marker exists, which sends the call to the
        // resumed-or-finished branch below.
        using var originalPause=Present(pausePath)?HoldRegular(pausePath,4096,FileAccess.Read,FileShare.Read):null;
        // Recovery needs both markers with exact contents and a zero-length audit reservation. The
        // file identities are recorded, and Held compares them again, so a replaced file fails
        // with resume_recovery_identity. After recovery the audit is re-read and must equal the
        // returned one. Both markers remain, so capture stays blocked.
        if(recoverEmptyAudit){if(originalPause is null)throw new InvalidDataException("resume_recovery_pause_required");PauseMarkerStore.RequireHeld(originalPause,pauseBytes);var pauseId=NativeBoundMarkerDelete.IdentityWindows(originalPause.SafeFileHandle);using var recoveryGuard=HoldRegular(resumePath,4096,FileAccess.Read,FileShare.Read);PauseMarkerStore.RequireHeld(recoveryGuard,guardBytes);var guardId=NativeBoundMarkerDelete.IdentityWindows(recoveryGuard.SafeFileHandle);using var reservation=HoldRegular(auditPath,1_048_576,FileAccess.Read,FileShare.ReadWrite,allowEmpty:true);if(reservation.Length!=0)throw new InvalidDataException("resume_audit_expected_empty_reservation");var reservationId=NativeBoundMarkerDelete.RegularIdentityWindows(reservation.SafeFileHandle,true,1_048_576);void Held(){Revalidate();PauseMarkerStore.RequireHeld(originalPause,pauseBytes);PauseMarkerStore.RequireHeld(recoveryGuard,guardBytes);if(NativeBoundMarkerDelete.IdentityWindows(originalPause.SafeFileHandle)!=pauseId||NativeBoundMarkerDelete.IdentityWindows(recoveryGuard.SafeFileHandle)!=guardId||NativeBoundMarkerDelete.RegularIdentityWindows(reservation.SafeFileHandle,true,1_048_576)!=reservationId)throw new InvalidDataException("resume_recovery_identity");}var audit=CaptureResumeAuditStore.RecoverEmptyReservation(auditPath,reservation,pause,current,Held);Held();if(CaptureResumeAuditStore.Read(auditPath,pause,current)!=audit)throw new InvalidDataException("resume_audit_changed");return new(audit,true,true,"EMPTY_AUDIT_RECOVERED_CAPTURE_BLOCKED","NOT_GRANTED");}
        // HeldOriginal adds the pause-content check to HeldGuard. It is called only after
        // heldGuard is assigned below.
        NativeMarkerIdentity originalPauseId=default;void HeldOriginal(){HeldGuard();PauseMarkerStore.RequireHeld(originalPause,pauseBytes);}
        // If the pause is present, its identity is recorded for the bound delete and the guard is
        // written to resumePath. If the pause is absent and the guard is missing, the audit must
        // already say RESUME_VERIFIED_CAPTURE_NOT_STARTED. If the guard is present, the call
        // continues to finish removal.
        if(originalPause!=null){PauseMarkerStore.RequireHeld(originalPause,pauseBytes);originalPauseId=NativeBoundMarkerDelete.IdentityWindows(originalPause.SafeFileHandle);PauseMarkerStore.PrepareBytes(resumePath,guardBytes,Revalidate,Revalidate);}
        else {var finalized=CaptureResumeAuditStore.Read(auditPath,pause,current);if(!Present(resumePath)){if(finalized.Status!="RESUME_VERIFIED_CAPTURE_NOT_STARTED")throw new InvalidDataException("resume_audit_unfinished_without_guard");Revalidate();UpdateCapturePause.RequireClear(profile);return new(finalized,false,false,"RESUME_FINALIZED_CAPTURE_NOT_STARTED","NOT_GRANTED");}}
        // In both branches the guard is reopened and must match guardBytes, and its identity binds
        // the final delete.
        using var heldGuard=HoldRegular(resumePath,4096,FileAccess.Read,FileShare.Read);
        void HeldGuard(){Revalidate();PauseMarkerStore.RequireHeld(heldGuard,guardBytes);}PauseMarkerStore.RequireHeld(heldGuard,guardBytes);
        var heldGuardId=NativeBoundMarkerDelete.IdentityWindows(heldGuard.SafeFileHandle);
        CaptureResumeAudit preparedAudit;
        // A missing audit is created and then prepared. Any status other than
        // RESUME_PREPARED_CAPTURE_BLOCKED aborts before the pause is touched. The held pause
        // handle is closed before the identity-bound deleter opens the marker.
        if(originalPause!=null){if(!Present(auditPath))CaptureResumeAuditStore.InitializeNew(auditPath,HeldOriginal);preparedAudit=CaptureResumeAuditStore.Prepare(auditPath,pause,current,HeldOriginal);if(preparedAudit.Status!="RESUME_PREPARED_CAPTURE_BLOCKED")throw new InvalidDataException("resume_pause_reappeared");
            // Removal order: prepare audit -> original pause identity/delete -> destination absence verification -> audit verification -> destination absence reverification -> exact recovery guard identity/delete.
            originalPause.Dispose();using var pauseDeleter=NativeBoundMarkerDelete.OpenWindows(pausePath,pauseBytes,originalPauseId);pauseDeleter.DeleteWindows(HeldGuard);}
        else preparedAudit=CaptureResumeAuditStore.Read(auditPath,pause,current);
        // Once the pause is deleted, every later check also requires it to stay absent.
        void HeldPauseCleared(){HeldGuard();if(Present(pausePath))throw new InvalidDataException("resume_pause_present");}
        // The audit is verified against the prepared status. The guard handle is closed afterwards
        // so the guard can be deleted.
        var finalAudit=CaptureResumeAuditStore.Verify(auditPath,preparedAudit with{Status="RESUME_PREPARED_CAPTURE_BLOCKED"},HeldPauseCleared);HeldPauseCleared();heldGuard.Dispose();
        // This is the last check before the guard is removed: the pause must still be absent and
        // the audit must equal the verified one.
        void FinalHeld(){Revalidate();if(Present(pausePath))throw new InvalidDataException("resume_pause_present");if(CaptureResumeAuditStore.Read(auditPath,pause,current)!=finalAudit)throw new InvalidDataException("resume_audit_changed");}
        // The guard is deleted only while it holds guardBytes under the recorded identity, and the
        // pause must still be clear afterwards.
        using var guardDeleter=NativeBoundMarkerDelete.OpenWindows(resumePath,guardBytes,heldGuardId);guardDeleter.DeleteWindows(FinalHeld);UpdateCapturePause.RequireClear(profile);
        // Both markers are gone at this point, and the audit returned is the verified one.
        return new(finalAudit,false,false,"RESUME_FINALIZED_CAPTURE_NOT_STARTED","NOT_GRANTED");
    }
}
/// <summary>Consumer-resume observation. Both-false means finalized; both-true means the recovered empty audit left capture blocked.</summary>
public sealed record CaptureResumeObservation(CaptureResumeAudit Audit,bool CapturePausePresent,bool ResumePendingPresent,string Status,string CaptureAuthorization);
#pragma warning restore CA1416
