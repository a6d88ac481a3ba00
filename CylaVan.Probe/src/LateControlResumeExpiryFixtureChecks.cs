/*
 * Runs metadata-only checks of the late-control resume-expiry rules and returns a summary object
 * that names every check that passed. For each of four resume boundaries it first compares the
 * expected prefix split and status string. It then feeds a baseline receipt and tampered copies to
 * the receipt validator, expecting the baseline and a completed-retry variant to pass and each
 * tampered copy to be rejected. A failed expectation throws InvalidDataException carrying the
 * check name, so the returned list holds only checks that passed.
 */
using System.IO;
using System.Text.Json;
using CylaVan.Installer;

/// <summary>Pure boundary expectations; it invokes no child, native authority, or OS API.</summary>
internal static class LateControlResumeExpiryFixtureChecks
{
    internal static object Run()
    {
        var checks=new List<string>();
        // Require appends the name only after the condition holds. Throws records the name only
        // when the action raises InvalidDataException, fails with that name if the action
        // completes, and lets any other exception type escape.
        void Require(bool ok,string name){if(!ok)throw new InvalidDataException(name);checks.Add(name);}
        void Throws(Action action,string name){try{action();}catch(InvalidDataException){checks.Add(name);return;}throw new InvalidDataException(name);}
        foreach(var(boundary,completedPrefix,priorReconciled,remaining)in new[]{
            (ControlResumeBoundary.Created,1,0,3),(ControlResumeBoundary.Armed,1,0,3),
            (ControlResumeBoundary.KernelConfirmed,1,1,3),(ControlResumeBoundary.OutcomeRecorded,2,0,2)})
        {
            // Expected split of 4 selected controls. KernelConfirmed keeps 1 reconciled
            // on top of the prefix, and OutcomeRecorded has two finished steps, leaving 2.
            var name=boundary.ToString();var expected=NativeLateControlResumeExpiryWindowsChecks.ExpectedCore(boundary,4);
            Require(expected.CompletedPrefix==completedPrefix&&expected.PriorReconciled==priorReconciled&&expected.Remaining==remaining
                &&NativeLateControlCrashWindowsChecks.StatusCore(boundary,false,true)==$"NATIVE_LATE_CONTROL_{name.ToUpperInvariant()}_MID_RESUME_REAL_EXPIRY_DENIAL_REAPPROVAL_AND_RETRY",
                $"{name} original boundary preserves exact stopped prefix metadata and status");
            // Baseline receipt for a fresh resume, taking the stopped prefix, prior reconciliation
            // and remaining count from the row, with 4 selected and 2 deferred controls.
            var first=new ControlRecoveryReceipt("cylavan.control-recovery-receipt.v1",new string('a',64),completedPrefix,priorReconciled,remaining,0,
                4,2,true,
                "ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION","NOT_RECREATED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
            NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first,4,2,boundary,false);
            // Reaching this line means ReceiptCore accepted the baseline without throwing, so the
            // check is recorded unconditionally.
            Require(true,$"{name} fresh resume expects only remaining live controls");
            // All 4 outcomes already recorded and nothing removed models a retry after completion,
            // and the final argument is passed as true for this case only.
            NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first with{PriorLocalOutcomes=4,RemovedInSession=0},
                4,2,boundary,true);
            Require(true,$"{name} completed retry preserves reconciled prefix and no new mutation");
            Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first with{RemovedInSession=remaining+1},
                4,2,boundary,false),$"{name} extra removal denied");
            Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first with{ReconciledInSession=1},
                4,2,boundary,false),$"{name} prior reconciliation cannot be replayed as new");
            // For example, at OutcomeRecorded the stopped prefix of 2 is reported as 1, which must
            // be rejected.
            Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first with{PriorLocalOutcomes=completedPrefix-1},
                4,2,boundary,false),$"{name} stopped completed outcome cannot be forgotten");
            Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ReceiptCore(first with{OriginalKernelConfirmation="CONFIRMED"},
                4,2,boundary,false),$"{name} no fabricated original kernel confirmation");
            // Asking for only as many selected controls as the stopped prefix leaves none
            // remaining, for example 2 at OutcomeRecorded, and ExpectedCore must reject that.
            Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ExpectedCore(boundary,completedPrefix),$"{name} expiry scenario requires genuinely remaining original controls");
        }
        Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ExpectedCore((ControlResumeBoundary)99,4),"undefined original boundary denied");
        Throws(()=>NativeLateControlResumeExpiryWindowsChecks.ExpectedCore(ControlResumeBoundary.Created,4097),"unbounded selected count denied");
        Throws(()=>NativeLateControlCrashWindowsChecks.StatusCore(ControlResumeBoundary.Created,true,true),
            "prepare-only and in-session expiry modes cannot be combined");
        var windows=OperatingSystem.IsWindows();
        // On Windows the flag is already true, so Run is never called. On other systems the check
        // passes only if Run throws PlatformNotSupportedException, even when given null inputs.
        if(!windows)
            try{NativeLateControlResumeExpiryWindowsChecks.Run(null,null,0,0,false,null,null,null);}
            catch(PlatformNotSupportedException){windows=true;}
        Require(windows,"non-Windows native expiry fixture refuses before input or native access");
        return new{result="LATE_CONTROL_MID_RESUME_EXPIRY_FIXTURE_COMPONENT_PASS",checks,
            nativeAbsenceCleanupCases="METADATA_EXPECTATIONS_ONLY_NOT_NATIVE_AUTHORITY",claimEnvelope="NOT_RUN",release="NOT_RUN",rollout="NOT_RUN"};
    }
}
