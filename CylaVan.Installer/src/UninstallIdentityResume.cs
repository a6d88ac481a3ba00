/*
 * Resumes identity removal on Windows, either from the original data and identity intent files or
 * from a renewed manifest. Both entry points hand their inputs to an UninstallIdentityIntents
 * wrapper, whose callback forwards the held evidence to ResumeHeldWindows. StartCore reconciles
 * what is still present against the recorded progress and returns how far the plan is already
 * accounted for.
 */
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using CylaVan.Windows;using Ralbevia.Foundation;using Ralbevia.Updates;
namespace CylaVan.Installer;
// Finite continuation for identity intents after an already recorded final-phase
// terminal. The remaining identities are processed in their fixed plan order.
// Missing input is admissible only for entries recorded as already absent;
// every present identity is rediscovered and compared.
public static partial class UninstallIdentityResume
{
    public static IdentityResumeReceipt ResumeWindows(
        string request,string pin,string attempt,
        string dataIntents,string dataDirectory,
        string identityIntents,string directory)
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "identity_resume_requires_native_windows");
        // The lambda captures dataDirectory, identityIntents and the output directory so that
        // ResumeHeldWindows gets them along with the evidence the wrapper supplies.
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(
            request,pin,attempt,dataIntents,dataDirectory,identityIntents,
            (context,approved,raw,batch,dataProgress,intents,current)=>
                ResumeHeldWindows(
                    context,approved,raw,batch,dataProgress,intents,
                    current,dataDirectory,identityIntents,directory));
    }
    public static RenewedIdentityResumeReceipt ResumeRenewedWindows(
        string request,string pin,string manifest,string manifestPin,
        string directory)
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "renewed_identity_resume_requires_native_windows");
        // Here the data directory and identity intent paths come from the manifest's resolved
        // paths, not from caller arguments, and only the output directory is passed in directly.
        var result=UninstallIdentityIntents
            .WithRenewedOriginalEvidenceWindows(
                request,pin,manifest,manifestPin,
                (context,approved,raw,batch,dataProgress,intents,current,paths)=>
                    ResumeHeldWindows(
                        context,approved,raw,batch,dataProgress,intents,
                        current,paths.DataDirectory,paths.IdentityIntents,
                        directory));
        // The receipt echoes manifestPin and records only that the operation was processed,
        // leaving completion unconfirmed and the grant withheld.
        return new RenewedIdentityResumeReceipt(
            "cylavan.renewed-identity-resume-receipt.v1",manifestPin,result,
            "RENEWED_ORIGINAL_IDENTITY_OPERATION_PROCESSED_NO_UNINSTALL_COMPLETION",
            "NOT_CONFIRMED","NOT_GRANTED");
    }
    internal static int StartCore(IdentityInventoryMetadata original,
        IdentityRemovalIntents intents,IdentityOperationObservation progress,
        NativeKeyIdentity[] keys,NativeCertificateIdentity[] certificates)
    {
        var residual=UninstallResidualIdentities.ReconcileCore(
            original,intents,progress,keys,certificates);
        // When progress is armed but not removed and reconciliation reports the interrupted
        // original as gone, that absence has to be recorded first, so this throws.
        if(progress.Status=="ARMED_NOT_REMOVED_RECOVERY_REQUIRED" &&
            residual.InterruptedOriginalPresent==false)
            throw new InvalidDataException(
                "identity_resume_absence_must_be_recorded_first");
        // Entries already settled, e.g. 3 recorded outcomes plus 1 reconciled absence gives 4.
        return progress.RecordedOutcomes+progress.ReconciledAbsences;
    }
}
