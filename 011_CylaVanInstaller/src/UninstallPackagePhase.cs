using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Foundation;
using CylaVan.Updates;
using CylaVan.Windows;
namespace CylaVan.Installer;
/// <summary>
/// Carries the plan's FILE and ARCHIVE step counts and the preserved other-version tree count, plus
/// the same fixed denials as the record.
/// </summary>
public sealed record PackagePhaseReceipt(string Protocol,string DocumentSha256,int SelectedFiles,int SelectedArchives,int PreservedOtherVersionTrees,int RecordedOutcomes,int ReconciledAbsences,string Status,string RemovalAuthorization,string UninstallCompletion,string CaptureAuthorization);
/// <summary>
/// Binds the binding, intents, identity phase, inventory, plan and step evidence by SHA-256 hex.
/// The fixed status strings always deny removal, completion and capture, so the record is only a
/// checkpoint that still needs fresh native revalidation.
/// </summary>
internal sealed record PackagePhaseRecord(string Protocol,string BindingSha256,string IntentsSha256,string IdentityPhaseSha256,string PackageInventorySha256,string PlanSha256,string StepEvidenceSha256,int SelectedFiles,int SelectedArchives,int PreservedOtherVersionTrees,int RecordedOutcomes,int ReconciledAbsences,string Status,string RemovalAuthorization,string UninstallCompletion,string CaptureAuthorization);
/// <summary>
/// Each chunk is hashed with its ASCII decimal length and a colon in front, so a 3-byte chunk "abc"
/// goes in as "3:abc" and bytes cannot slide between neighbouring chunks. The phase seals only when
/// the progress protocol matches, no step is interrupted, and resume would start at
/// plan.Steps.Length, so every step is done. Progress is inspected again after the evidence is
/// read, with current() called in between. Any change while reading throws
/// package_phase_progress_changed instead of sealing mixed state. An absence.json in a step
/// directory picks the absence label and hashes that file instead of outcome.json. A step's
/// armed.json is hashed either way. Both Seal methods throw PlatformNotSupportedException off
/// Windows before touching any input.
/// </summary>
public static class UninstallPackagePhase{internal static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));internal static void RequireCompleteCore(byte[] intents,UninstallPackageInventoryObservation packages,PackageOperationObservation progress){var plan=UninstallPackageOperation.PlanCore(intents,packages);if(progress.Protocol!="cylavan.package-operation-observation.v1"||progress.InterruptedStep is not null||UninstallPackageResume.StartCore(plan,progress)!=plan.Steps.Length)throw new InvalidDataException("package_phase_incomplete_prefix");}internal static byte[] ExpectedCore(string directory,byte[] intents,UninstallPackageInventoryObservation packages,PackageOperationObservation progress,Action current){RequireCompleteCore(intents,packages,progress);if(UninstallPackageOperation.InspectCore(directory,intents,packages,current)!=progress)throw new InvalidDataException("package_phase_progress_changed");var plan=UninstallPackageOperation.PlanCore(intents,packages);var decoded=JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(intents)!;var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);void Add(byte[] bytes){hash.AppendData(Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture)+":"));hash.AppendData(bytes);}try{Add(UninstallPackageOperation.PlanBytes(intents,packages));foreach(var step in plan.Steps){var dir=UninstallPackageOperation.StepDirectory(directory,step.Sequence);var absent=File.Exists(Path.Combine(dir,"absence.json"));Add(Encoding.ASCII.GetBytes(step.Sequence.ToString(CultureInfo.InvariantCulture)));Add(Encoding.ASCII.GetBytes(absent?"ABSENCE_NOT_REMOVAL_PROOF":"LOCAL_OUTCOME_NOT_FRESH_NATIVE_PROOF"));Add(UninstallSingleDataRemoval.Read(Path.Combine(dir,"armed.json")));Add(UninstallSingleDataRemoval.Read(Path.Combine(dir,absent?"absence.json":"outcome.json")));}current();if(UninstallPackageOperation.InspectCore(directory,intents,packages,current)!=progress)throw new InvalidDataException("package_phase_progress_changed");return JsonSerializer.SerializeToUtf8Bytes(new PackagePhaseRecord("cylavan.uninstall-package-phase.v1",Hash(UninstallCleanupAttemptJournal.Encode(decoded.Binding)),Hash(intents),decoded.IdentityPhaseSha256,decoded.PackageInventorySha256,progress.PlanSha256,Convert.ToHexStringLower(hash.GetHashAndReset()),plan.Steps.Count(s=>s.Kind=="FILE"),plan.Steps.Count(s=>s.Kind=="ARCHIVE"),packages.OtherVersionTrees.Length,progress.RecordedOutcomes,progress.ReconciledAbsences,"PACKAGE_TERMINAL_CHECKPOINT_REQUIRES_FRESH_NATIVE_REVALIDATION","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED"));}finally{hash.Dispose();}}public static PackagePhaseReceipt SealWindows(string request,string pin,string attempt,string dataIntents,string dataDirectory,string identityIntents,string identityDirectory,string identityPhase,string packageIntents,string directory,string output){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("package_phase_requires_native_windows");return UninstallPackageResidual.WithWindows(request,pin,attempt,dataIntents,dataDirectory,identityIntents,identityDirectory,identityPhase,packageIntents,directory,(graph,journal,current)=>journal.SavePackagePhaseWindows(graph,output,current));}public static PackagePhaseReceipt SealRenewedWindows(string request,string pin,string manifest,string manifestPin,string identityDirectory,string identityPhase,string packageIntents,string directory,string output){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("package_phase_requires_native_windows");return UninstallPackageResidual.WithRenewedWindows(request,pin,manifest,manifestPin,identityDirectory,identityPhase,packageIntents,directory,(graph,journal,current)=>journal.SavePackagePhaseWindows(graph,output,current));}}
