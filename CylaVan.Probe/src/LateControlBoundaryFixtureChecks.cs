/*
 * Drives each of the four resume boundaries through a table of expected child exit codes, outcome
 * counts and durable step files. For each boundary it then tests receipt validation for a first
 * resume, a completed retry and five tampered receipts. Ok records a check name or throws. Denied
 * records the name only when the call throws InvalidDataException. Names accumulate in checks and
 * are returned with the pass result, so the first failing check ends the run.
 */
using CylaVan.Installer;

static class LateControlBoundaryFixtureChecks
{
 internal static object Run()
 {
  var checks=new System.Collections.Generic.List<string>();
  (ControlResumeBoundary Boundary,int Exit,int Prior,int Missing,int Live,int Reconcile,string[] Files)[] cases={
   (ControlResumeBoundary.Created,86,0,0,3,0,Array.Empty<string>()),
   (ControlResumeBoundary.Armed,87,0,0,3,0,new[]{"armed.json"}),
   (ControlResumeBoundary.KernelConfirmed,79,0,1,2,1,new[]{"armed.json"}),
   (ControlResumeBoundary.OutcomeRecorded,88,1,1,2,0,new[]{"armed.json","outcome.json"})};
  foreach(var c in cases)
  {
   string name=c.Boundary.ToString();
   var shape=NativeLateControlCrashWindowsChecks.BoundaryCore(c.Boundary);
   Ok(shape.ExitCode==c.Exit&&shape.PriorOutcomes==c.Prior&&shape.MissingOriginals==c.Missing&&shape.Reconciled==c.Reconcile&&shape.StepFiles.SequenceEqual(c.Files),name+" exact child-exit and durable-record metadata");
   var receipt=new ControlRecoveryReceipt("cylavan.control-recovery-receipt.v1","a".PadLeft(64,'a'),c.Prior,0,c.Live,c.Reconcile,3,2,true,"ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION","NOT_RECREATED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
   NativeLateControlCrashWindowsChecks.ReceiptCore(receipt,3,2,false,c.Boundary);Ok(true,name+" first resume distinguishes prior outcome live removal and reconciliation");
   // In the completed retry form, all three outcomes move into the prior counts and nothing is
   // removed or reconciled in this session.
   var completed=receipt with{PriorLocalOutcomes=3,PriorReconciledOutcomes=c.Reconcile,RemovedInSession=0,ReconciledInSession=0};
   NativeLateControlCrashWindowsChecks.ReceiptCore(completed,3,2,true,c.Boundary);Ok(true,name+" completed retry permits zero new mutations only");
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt with{PriorLocalOutcomes=c.Prior+1},3,2,false,c.Boundary),name+" extra prior outcome denied");
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt with{RemovedInSession=c.Live+1},3,2,false,c.Boundary),name+" recreating completed or excess live mutation denied");
   // 1-c.Reconcile turns 0 into 1 and 1 into 0, so the reconciliation count is wrong for every
   // boundary.
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt with{ReconciledInSession=1-c.Reconcile},3,2,false,c.Boundary),name+" interrupted absence cannot be confused with local outcome");
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(completed with{RemovedInSession=1},3,2,true,c.Boundary),name+" completed retry additional deletion denied");
   Denied(()=>NativeLateControlCrashWindowsChecks.ReceiptCore(receipt with{OriginalKernelConfirmation="CONFIRMED"},3,2,false,c.Boundary),name+" historic record cannot recreate original kernel confirmation");
  }
  // 99 matches no declared boundary; the cast still compiles, so this case is expected to be
  // rejected at run time.
  Denied(()=>NativeLateControlCrashWindowsChecks.BoundaryCore((ControlResumeBoundary)99),"undefined late crash boundary denied");
  Denied(()=>NativeLateControlCrashWindowsChecks.StatusCore((ControlResumeBoundary)99,false,false),"undefined boundary cannot publish successful fixture status");
  Ok(NativeLateControlCrashWindowsChecks.StatusCore(ControlResumeBoundary.KernelConfirmed,false,false)==
   "NATIVE_LATE_CONTROL_KERNEL_CRASH_EXPIRED_DENIAL_FRESH_REAPPROVAL_AND_RETRY",
   "existing kernel fixture status preserved");
  return new{result="LATE_CONTROL_BOUNDARY_FIXTURE_COMPONENT_PASS",checks,c="ORIGINAL_AND_CAPTURED_RENEWED_CREATED_ARMED_KERNEL_OUTCOME_REAL_EXPIRY_REAPPROVAL_RETRIES_IMPLEMENTED_WINDOWS_NOT_RUN",e="NOT_RUN",h="NOT_RUN"};

  void Ok(bool ok,string name)
  {if(!ok)throw new Exception(name);checks.Add(name);}
  // Any other exception type escapes, and a call that returns normally fails the check.
  void Denied(Action run,string name)
  {try{run();}catch(System.IO.InvalidDataException){checks.Add(name);return;}throw new Exception(name);}
 }
}
