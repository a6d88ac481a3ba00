/*
 * Builds and seals a checkpoint record for the identity phase of an uninstall on Windows.
 * RequireCompleteCore checks that a progress observation matches the plan derived from the intents
 * and that every planned step ends in either a recorded outcome or a reconciled absence.
 * ExpectedCore re-inspects the step directory, digests each step's evidence files, re-inspects
 * again and serializes the record. The Windows entry points resume the held identity operation and
 * write that record from a callback. They read it back and issue a receipt only when the bytes and
 * hash match, re-running the validation checks around each file access.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Updates;
namespace CylaVan.Installer;

public static class UninstallIdentityPhase
{
 /// <summary>
 /// Lowercase hex SHA-256, the form used for every hash compared or stored here.
 /// </summary>
 static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 internal static void RequireCompleteCore(IdentityRemovalIntents intents,IdentityOperationObservation progress)
 {
  IdentityOperationPlan plan=UninstallIdentityOperation.PlanCore(intents);
  // The long cast keeps the sum from wrapping: int.MaxValue outcomes plus one absence would wrap
  // to a negative int, but as a long it stays large and cannot match the step count. The plan hash
  // is recomputed from the intents, so the observation must describe exactly this plan.
  if(progress.Protocol!="cylavan.identity-operation-observation.v1" || progress.PlanSha256!=Hash(UninstallIdentityOperation.PlanBytes(intents)) || progress.PlannedSteps!=plan.Steps.Length ||
     progress.InterruptedStep.HasValue || progress.RecordedOutcomes<0 || progress.ReconciledAbsences<0 || (long)progress.RecordedOutcomes+progress.ReconciledAbsences!=plan.Steps.Length ||
     progress.RemovalAuthorization!="NOT_GRANTED" || progress.UninstallCompletion!="NOT_CONFIRMED")
   throw new InvalidDataException("identity_phase_incomplete_prefix");
  // The expected status follows from the counts. With 0 steps it is PLAN_RECORDED_NOTHING_REMOVED.
  // With 3 steps and 1 absence it is the reconciled-absence status. With 3 steps and 0 absences it
  // is the recorded-outcome status.
  string status=plan.Steps.Length==0?"PLAN_RECORDED_NOTHING_REMOVED":progress.ReconciledAbsences>0?"LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF":"LOCAL_RECORDED_IDENTITY_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF";
  if(progress.Status!=status)throw new InvalidDataException("identity_phase_progress_status");
 }
 /// <summary>
 /// Returns the serialized phase record as UTF-8 JSON. It throws if the progress is incomplete or
 /// if the on-disk state differs from the given observation before or after the evidence is
 /// digested.
 /// </summary>
 internal static byte[] ExpectedCore(string directory,IdentityRemovalIntents intents,IdentityOperationObservation progress,Action current)
 {
  RequireCompleteCore(intents,progress);if(UninstallIdentityOperation.InspectCore(directory,intents,current)!=progress)throw new InvalidDataException("identity_phase_progress_changed");
  using IncrementalHash digest=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  // Each field is prefixed with its decimal length and a colon, so a 5-byte field is digested as
  // "5:" plus its bytes. Adjacent fields therefore cannot shift their boundary and yield the same
  // digest.
  void Add(byte[] bytes){digest.AppendData(Encoding.ASCII.GetBytes(bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"));digest.AppendData(bytes);}
  foreach(IdentityOperationStep step in UninstallIdentityOperation.PlanCore(intents).Steps){
   // Whether absence.json exists decides both the label and which second file is digested for this
   // step.
   string stepDir=UninstallIdentityOperation.StepDirectory(directory,step.Sequence);bool absent=File.Exists(Path.Combine(stepDir,"absence.json"));
   Add(Encoding.ASCII.GetBytes(step.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)));Add(Encoding.ASCII.GetBytes(absent?"ABSENCE_NOT_REMOVAL_PROOF":"LOCAL_OUTCOME_NOT_FRESH_NATIVE_PROOF"));
   // Each step adds four fields in order: sequence number, label, armed.json, then absence.json or
   // outcome.json.
   Add(UninstallSingleDataRemoval.Read(Path.Combine(stepDir,"armed.json")));Add(UninstallSingleDataRemoval.Read(Path.Combine(stepDir,absent?"absence.json":"outcome.json")));
  }
  // The second inspection after the caller's check rejects any change to the step files made while
  // they were being read.
  current();if(UninstallIdentityOperation.InspectCore(directory,intents,current)!=progress)throw new InvalidDataException("identity_phase_progress_changed");
  // The binding and the identity intents are stored only as hashes. Key and certificate counts
  // come from the intents, while the outcome and absence counts come from the observation.
  return JsonSerializer.SerializeToUtf8Bytes(new IdentityPhaseRecord("cylavan.uninstall-identity-phase.v1",Hash(UninstallCleanupAttemptJournal.Encode(intents.Binding)),Hash(UninstallIdentityIntents.EncodeCore(intents)),intents.DataPhaseSha256,progress.PlanSha256,Convert.ToHexStringLower(digest.GetHashAndReset()),intents.Keys.Length,intents.Certificates.Length,intents.PreservedKeys.Length,intents.PreservedCertificates.Length,progress.RecordedOutcomes,progress.ReconciledAbsences,"IDENTITY_TERMINAL_CHECKPOINT_REQUIRES_FRESH_NATIVE_REVALIDATION","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED"));
 }
 /// <summary>
 /// Rejects non-Windows hosts, then passes the data directory and identity intents path supplied by
 /// the caller through to SealHeldWindows.
 /// </summary>
 public static IdentityPhaseReceipt SealWindows(string request,string pin,string attempt,string dataIntents,string dataDirectory,string identityIntents,string directory,string output)
 {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("identity_phase_requires_native_windows");
  return UninstallIdentityIntents.WithOriginalEvidenceWindows(request,pin,attempt,dataIntents,dataDirectory,identityIntents,(context,approved,raw,batch,progress,intents,current)=>SealHeldWindows(context,approved,raw,batch,progress,intents,current,dataDirectory,identityIntents,directory,output));}
 /// <summary>
 /// Same as SealWindows, except the data directory and identity intents path come from the paths
 /// that the renewed-evidence callback provides.
 /// </summary>
 public static IdentityPhaseReceipt SealRenewedWindows(string request,string pin,string manifest,string manifestPin,string directory,string output)
 {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("identity_phase_requires_native_windows");
  return UninstallIdentityIntents.WithRenewedOriginalEvidenceWindows(request,pin,manifest,manifestPin,(context,approved,raw,batch,progress,intents,current,paths)=>SealHeldWindows(context,approved,raw,batch,progress,intents,current,paths.DataDirectory,paths.IdentityIntents,directory,output));}
 static IdentityPhaseReceipt SealHeldWindows(NativeUninstallInventoryContext context,UninstallCombinedInventory approved,byte[] raw,BatchDataRemovalPlan batch,BatchRemovalRecoveryObservation dataProgress,IdentityRemovalIntents intents,Action current,string dataDirectory,string identityIntents,string directory,string output)
 {
  // The output must lie outside the namespace directories, the data directory and the step
  // directory. The lease on its parent directory is held for the whole method, and the parent must
  // validate as private to the binding's owner SID.
  UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(output,approved.Identity.Controls.Namespaces.Select(n=>n.Directory.Path).Append(dataDirectory).Append(directory));context.RequireIdentityInputPaths(output);using NativeDirectoryLease parent=NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(output)!);WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!,intents.Binding.OwnerSid);IdentityPhaseReceipt? receipt=null;
  // Every step inside the callback is bracketed by the held-state check, the parent lease check
  // and the parent privacy check. If the callback never runs, receipt stays null and the method
  // throws.
  UninstallIdentityResume.ResumeHeldWindows(context,approved,raw,batch,dataProgress,intents,current,dataDirectory,identityIntents,directory,(terminal,progress,heldCurrent)=>{heldCurrent();parent.RequireCurrentWindows();WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!,intents.Binding.OwnerSid);byte[] expected=UninstallIdentityPhase.ExpectedCore(directory,terminal,progress,()=>{heldCurrent();parent.RequireCurrentWindows();WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!,intents.Binding.OwnerSid);});heldCurrent();parent.RequireCurrentWindows();WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!,intents.Binding.OwnerSid);UninstallSingleDataRemoval.Save(output,expected);
    using NativeInventoryFile file=NativeInventoryFile.OpenWindows(output,1_048_576,false);NativeRotationOriginInventory.CheckOwnerWindows(file,intents.Binding.OwnerSid);using MemoryStream ms=new();file.CopyToMemoryWindows(ms);heldCurrent();parent.RequireCurrentWindows();WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!,intents.Binding.OwnerSid);file.RequireCurrentWindows();
    // The record is accepted only if the bytes read back equal the expected bytes and the file's
    // reported SHA-256 matches their hash.
    if(!ms.ToArray().AsSpan().SequenceEqual(expected)||file.Sha256!=Hash(expected))throw new InvalidDataException("identity_phase_record_changed");receipt=new("cylavan.identity-phase-receipt.v1",Hash(expected),terminal.Keys.Length,terminal.Certificates.Length,progress.RecordedOutcomes,progress.ReconciledAbsences,"IDENTITY_TERMINAL_CHECKPOINT_REQUIRES_FRESH_NATIVE_REVALIDATION","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
  });return receipt??throw new InvalidDataException("identity_phase_receipt_required");}
}
/// <summary>
/// Counts from earlier sessions and counts from this session are kept in separate fields.
/// </summary>
public sealed record IdentityResumeReceipt(string Protocol,string PlanSha256,int PreviousLocalOutcomes,int PreviousReconciledAbsences,int RemovedCertificatesInSession,int RemovedKeysInSession,int NewReconciledAbsences,string Status,string UninstallCompletion,string CaptureAuthorization);
/// <summary>
/// Wraps an identity resume receipt with the hash of the manifest used for renewal.
/// </summary>
public sealed record RenewedIdentityResumeReceipt(string Protocol,string ManifestSha256,IdentityResumeReceipt IdentityOperation,string Status,string UninstallCompletion,string CaptureAuthorization);
