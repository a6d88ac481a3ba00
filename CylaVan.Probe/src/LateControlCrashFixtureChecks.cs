/*
 * Checks the crash fixture's metadata rules without running native code: deadline selection for
 * expiry waits, receipt validation at the KernelConfirmed boundary, snapshot sensitivity over a
 * real temporary directory, the serialized child descriptor shape and the non-Windows guard. The
 * receipt checks start from one valid first-session receipt and its completed-retry form. Each is
 * tested against the wrong completed flag and against a set of single-field corruptions. Every
 * passing check name is appended to checks in order and returned; the first failure throws.
 */
using CylaVan.Installer;

static class LateControlCrashFixtureChecks
{
 internal static object Run()
 {
  var checks=new System.Collections.Generic.List<string>();
  var now=DateTimeOffset.UtcNow;
  // The latest expiry wins, and a deadline exactly fifteen minutes ahead is accepted, so the bound
  // is inclusive; one tick more is denied below.
  Ok(NativeLateControlCrashWindowsChecks.DeadlineCore(new[]{now.AddMinutes(-1),now.AddMinutes(15)},now)==now.AddMinutes(15),
   "bounded metadata wait chooses latest original and captured expiry");
  // A single past expiry is returned as it is, earlier than now, rather than being moved forward.
  Ok(NativeLateControlCrashWindowsChecks.DeadlineCore(new[]{now.AddTicks(-1)},now)<now,
   "already expired metadata requires no synthetic clock adjustment");
  Denied(()=>NativeLateControlCrashWindowsChecks.DeadlineCore(Array.Empty<DateTimeOffset>(),now),
   "missing original expiry cannot enter wait");
  Denied(()=>NativeLateControlCrashWindowsChecks.DeadlineCore(new[]{now.AddMinutes(15).AddTicks(1)},now),
   "future wait beyond fifteen minute bound denied");
  // This is the same instant with a one-hour offset, so the rejection depends on the offset and
  // not on the time value.
  Denied(()=>NativeLateControlCrashWindowsChecks.DeadlineCore(new[]{now},now.ToOffset(TimeSpan.FromHours(1))),
   "non UTC observed clock denied");
  Denied(()=>NativeLateControlCrashWindowsChecks.DeadlineCore(new[]{now.ToOffset(TimeSpan.FromHours(1))},now),
   "non UTC evidence expiry denied");

  // First-session receipt at KernelConfirmed: two live removals plus one reconciliation
  // make the plan of three.
  var receipt=new ControlRecoveryReceipt("cylavan.control-recovery-receipt.v1",new string('a',64),0,0,2,1,3,2,true,"ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION","NOT_RECREATED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
  NativeLateControlCrashWindowsChecks.ReceiptCore(receipt,3,2,false,ControlResumeBoundary.KernelConfirmed);
  Ok(true,"metadata receipt separates two live removals from one interrupted absence reconciliation");
  // The retry form moves the three outcomes, one of them reconciled, into the prior counts, with
  // zero mutations in this session.
  var retry=receipt with{PriorLocalOutcomes=3,PriorReconciledOutcomes=1,RemovedInSession=0,ReconciledInSession=0};
  NativeLateControlCrashWindowsChecks.ReceiptCore(retry,3,2,true,ControlResumeBoundary.KernelConfirmed);
  Ok(true,"completed metadata retry expects no further original-object mutation");
  // Each entry changes exactly one field of the valid receipt, so a denial ties the fault to that
  // field alone.
  var corruptReceipts=new[]
  {receipt with{PriorLocalOutcomes=1},receipt with{PriorReconciledOutcomes=1},receipt with{RemovedInSession=3},
   receipt with{ReconciledInSession=0},receipt with{RecordedLocalOutcomes=2},receipt with{PreservedDeferredControls=1},
   receipt with{Renewed=false},receipt with{OriginalKernelConfirmation="CONFIRMED"},receipt with{RemovalAuthorization="GRANTED"},
   receipt with{UninstallCompletion="CONFIRMED"},receipt with{CaptureAuthorization="GRANTED"},receipt with{Status="DONE"},
   receipt with{PlanSha256="bad"}};
  for(int i=0;i<corruptReceipts.Length;i++)
  {
   var bad=corruptReceipts[i];
   // checks.Count is appended so that each of the thirteen denials records a distinct name.
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(bad,3,2,false,ControlResumeBoundary.KernelConfirmed),
    "incorrect count scope or grant denied "+checks.Count);
  }
  Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt,3,2,true,ControlResumeBoundary.KernelConfirmed),
   "first session cannot masquerade as completed retry");
  Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(retry,3,2,false,ControlResumeBoundary.KernelConfirmed),
   "completed metadata cannot masquerade as first session");
  Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt,0,2,false,ControlResumeBoundary.KernelConfirmed),
   "zero original selected plan rejected");

  // Guid "N" format gives a unique directory name without hyphens; the finally block removes the
  // whole tree even when a check throws.
  string root=Path.Combine(Path.GetTempPath(),"ralbevia-late-control-snapshot-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(root);
  try
  {
   File.WriteAllText(Path.Combine(root,"control-root.json"),"SYNTHETIC_NOT_SIGNED_NATIVE_PROOF");
   string record=Path.Combine(root,"00000001");Directory.CreateDirectory(record);
   string arm=Path.Combine(record,"armed.json");
   File.WriteAllText(arm,"arm-metadata");
   var first=NativeLateControlCrashWindowsChecks.SnapshotCore(root);
   Ok(first.SequenceEqual(NativeLateControlCrashWindowsChecks.SnapshotCore(root)),"actual temporary snapshot reads preserve original bytes and local records");
   File.AppendAllText(arm,"changed");
   Ok(!first.SequenceEqual(NativeLateControlCrashWindowsChecks.SnapshotCore(root)),"actual changed local ARM bytes change snapshot commitment");
   // Restoring the original ARM bytes means the next comparison can differ only because of the new
   // outcome.json.
   File.WriteAllText(arm,"arm-metadata");
   File.WriteAllText(Path.Combine(record,"outcome.json"),"local-outcome");
   Ok(!first.SequenceEqual(NativeLateControlCrashWindowsChecks.SnapshotCore(root)),"actual appended outcome changes snapshot without becoming native confirmation");
  }
  finally{Directory.Delete(root,true);}

  // Serializes a KernelConfirmed input and expects the resulting JSON to have no Boundary
  // property.
  using(var childDescriptor=System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new NativeControlCrashInput(
      "ralbevia.synthetic-native-control-crash.v1","r","p","q","m","j","s","k","t",
      ControlResumeBoundary.KernelConfirmed))))
  {
   Ok(!childDescriptor.RootElement.TryGetProperty("Boundary",out _),
    "existing actual kernel child descriptor retains canonical default encoding");
  }
  // On Windows this guard is skipped and no check is recorded. Elsewhere, Run with null inputs
  // must throw PlatformNotSupportedException, and any other exception fails the run.
  if(!OperatingSystem.IsWindows()){bool rejected=false;try{NativeLateControlCrashWindowsChecks.Run(null,null,0,0,false,null,null,false,false);}catch(PlatformNotSupportedException){rejected=true;}
   Ok(rejected,"native late crash fixture rejects Linux before process or input access");}
  return new{result="LATE_CONTROL_CRASH_FIXTURE_METADATA_TEMP_SNAPSHOT_COMPONENT_PASS",checks,c="ORIGINAL_AND_CAPTURED_RENEWED_REAL_KERNEL_CRASH_UTC_EXPIRY_REAPPROVAL_TWO_COMPLETED_RETRIES_IMPLEMENTED_WINDOWS_NOT_RUN",e="NOT_RUN",h="NOT_RUN"};

  void Ok(bool ok,string name)
  {if(!ok)throw new Exception(name);checks.Add(name);}
  void Denied(Action run,string name)
  {try{run();}catch(System.IO.InvalidDataException){checks.Add(name);return;}throw new Exception(name);}
 }
}
