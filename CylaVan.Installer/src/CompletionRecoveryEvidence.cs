/*
 * Keeps the resolution receipt file and the first completion receipt file open for reading while
 * recovery finishes, and checks that their contents match bytes re-encoded from the given receipt.
 * Hold validates the request, opens both files, builds the expected bytes and checks them once
 * before returning. Callers can recheck with RequireCurrent or RequireBound until Dispose releases
 * both handles.
 */
using System.Text.Json;
namespace CylaVan.Installer;
internal sealed class CompletionRecoveryEvidence:IDisposable
{
 private readonly FileStream resolution,prepared;private readonly byte[] resolutionBytes,preparedBytes;
 private readonly InstallationSetResolutionReceipt value;private readonly string journalPath;
 private bool disposed;
 private CompletionRecoveryEvidence(FileStream resolution,FileStream prepared,
  InstallationSetResolutionReceipt value,byte[] resolutionBytes,byte[] preparedBytes,string journalPath)
 {this.journalPath=journalPath;this.resolution=resolution;this.prepared=prepared;
  this.value=value;this.resolutionBytes=resolutionBytes;this.preparedBytes=preparedBytes;}
 internal static CompletionRecoveryEvidence Hold(InstallationCompletionRecoveryRequest request,
  InstallationSetResolutionReceipt value,RollbackRecoveryMode?mode=null)
 {InstallationCompletionRecovery.RequireResolution(request,value,mode);FileStream? first=null,second=null;
  try
  {first=NativeCaptureResume.HoldRegular(
    InstallationSetMarkerResolution.OutputPath(request.Resolution.Handoff),
    InstallationSetMarkerResolution.MaximumReceipt,FileAccess.Read,FileShare.Read,false);
   second=NativeCaptureResume.HoldRegular(InstallationSetCompletion.OutputPaths(request.Resolution
    .Handoff)[0],InstallationSetCompletion.MaximumReceipt,FileAccess.Read,FileShare.Read,false);
   // The completion file is compared against a completion record encoded in the paused prepared
   // state.
   var result=new CompletionRecoveryEvidence(first,second,
    value,InstallationSetMarkerResolution.Encode(value),InstallationSetCompletion.Encode(
     InstallationSetCompletion.Create(value,"PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED")),
    request.Resolution.Handoff.Update.SetAttemptJournal);
   result.RequireCurrent();return result;}
  catch{second?.Dispose();first?.Dispose();throw;}}
 internal void RequireCurrent()
 {if(disposed)throw new InvalidDataException("completion_recovery_evidence_released");
  BoundedFileReadback.RequireHeld(resolution,resolutionBytes,InstallationSetMarkerResolution.MaximumReceipt);
  BoundedFileReadback.RequireHeld(prepared,preparedBytes,InstallationSetCompletion.MaximumReceipt);}
 /// <summary>
 /// On top of the file check, the receipt's attempt pin, its binding serialized to JSON byte for
 /// byte, and the journal path must all match the caller's.
 /// </summary>
 internal void RequireBound(InstallationSetAttemptBinding binding,string journal)
 {RequireCurrent();if(value.Handoff.SetAttemptSha256!=
    InstallationSetAttemptJournal.BindingPin(binding)||
   !JsonSerializer.SerializeToUtf8Bytes(value.Handoff.Attempt.Binding).AsSpan().
    SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(binding))||journalPath!=journal)
   throw new InvalidDataException("completion_recovery_evidence_binding");}
 /// <summary>
 /// Repeated calls do nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;prepared.Dispose();resolution.Dispose();}
}
