/*
 * Exercises derivation of the integrity checkpoint over a real temp journal. It records a plan,
 * arms each planned step, and ends step 1 with an absence record and step 2 with an outcome.
 * ExpectedCore then turns that journal into checkpoint bytes, which are read back as an
 * IdentityPhaseRecord to check counts, pinned hashes and withheld grants. Later cases feed forged
 * observations to RequireCompleteCore, alter raw terminal evidence, swap an absence for an
 * outcome, and seal a zero-selection plan. A failed check throws with its label and ends the run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;

/// <summary>
/// Self-test for the integrity checkpoint derived from a finished identity journal.
/// </summary>
static class IdentityPhaseChecks
{
    internal static object Run()
    {
        // Holds passed labels only, in the order they passed, and is returned as Checks.
        var checks=new List<string>();
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
        // Only InvalidDataException counts as a refusal; any other exception escapes, and a call
        // that returns normally fails the check.
        void denies(Action action,string label)
        {try{action();}catch(InvalidDataException){checks.Add(label);return;}
            throw new Exception(label);}
        IdentityIntentChecks.Run(intents=>{
            // A GUID-named root keeps repeated runs from seeing an earlier journal; the finally
            // block deletes it recursively.
            string root=Path.Combine(Path.GetTempPath(),"ralbevia-identity-phase-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                UninstallIdentityOperation.PrepareCore(root,intents,static()=>{});
                // Taken before any step is armed, so this observation has no terminal evidence for
                // either step.
                IdentityOperationObservation initial=UninstallIdentityOperation.InspectCore(root,intents,static()=>{});
                // A freshly recorded plan with no step resolved must not seal.
                denies(()=>UninstallIdentityPhase.RequireCompleteCore(intents,initial),"pending plan cannot seal");
                // The steps come from PlanCore with the same intents that Prepare recorded, so
                // their sequences name the step directories inspection expects.
                foreach(IdentityOperationStep step in UninstallIdentityOperation.PlanCore(intents).Steps)
                {
                    string directory=UninstallIdentityOperation.StepDirectory(root,step.Sequence);
                    // The step directory is created here, before ArmExistingCore runs on it.
                    Directory.CreateDirectory(directory);
                    UninstallIdentityOperation.ArmExistingCore(root,intents,step.Sequence,static()=>{});
                    // Step 1 ends with an absence record and step 2 with a local outcome, so the
                    // checkpoint sees a mixed complete prefix.
                    File.WriteAllBytes(Path.Combine(directory,step.Sequence==1?"absence.json":"outcome.json"),
                        step.Sequence==1?UninstallIdentityOperation.AbsenceBytes(intents,step.Sequence):
                        UninstallIdentityOperation.OutcomeBytes(intents,step.Sequence));
                }
                // This observation comes after both steps hold terminal evidence, and it is the
                // input the checkpoint derivation is checked against.
                IdentityOperationObservation progress=UninstallIdentityOperation.InspectCore(root,intents,static()=>{});
                int calls=0;
                byte[] expected=UninstallIdentityPhase.ExpectedCore(root,intents,progress,()=>calls++);
                // The expected bytes are read back as a record so individual fields can be
                // compared, not only raw bytes.
                IdentityPhaseRecord record=JsonSerializer.Deserialize<IdentityPhaseRecord>(expected)!;
                // Seven or more rechecks confirms derivation revalidated live evidence throughout.
                Check(calls>=7&&record.RecordedOutcomes==1&&record.ReconciledAbsences==1,
                    "mixed complete prefix binds outcome separately from absence");
                Check(record.IntentsSha256==Convert.ToHexStringLower(SHA256.HashData(
                        UninstallIdentityIntents.EncodeCore(intents)))&&
                  record.DataPhaseSha256==intents.DataPhaseSha256&&
                  record.PlanSha256==progress.PlanSha256,
                    "original exact intentions data phase and plan pinned");
                Check(record.RemovalAuthorization=="NOT_GRANTED"&&record.UninstallCompletion=="NOT_CONFIRMED"&&
                  record.CaptureAuthorization=="NOT_GRANTED",
                    "integrity checkpoint cannot grant native removal or whole completion");
                // A second derivation with the same inputs must give identical bytes.
                Check(expected.AsSpan().SequenceEqual(UninstallIdentityPhase.ExpectedCore(root,intents,progress,static()=>{})),
                    "checkpoint deterministic exact canonical bytes");
                // Each variant changes one observation field; sealing must recheck every field,
                // not trust the caller's observation.
                foreach(IdentityOperationObservation bad in new[]{
                    progress with{InterruptedStep=1},progress with{RecordedOutcomes=0},
                    progress with{ReconciledAbsences=-1},progress with{PlannedSteps=3},
                    progress with{PlanSha256=new string('0',64)},
                    progress with{Protocol="foreign"},
                    progress with{Status="REMOVED"},progress with{RemovalAuthorization="GRANTED"},
                    progress with{UninstallCompletion="CONFIRMED"}})
                    denies(()=>UninstallIdentityPhase.RequireCompleteCore(intents,bad),"incomplete or forged observation rejected "+checks.Count);
                // Step 1 holds the absence record written in the loop above.
                string absence=Path.Combine(root,"00000001","absence.json");
                // A trailing space makes the record noncanonical; the saved bytes restore it so
                // later cases start from valid evidence.
                byte[] saved=File.ReadAllBytes(absence);File.AppendAllText(absence," ");
                denies(()=>UninstallIdentityPhase.ExpectedCore(root,intents,progress,static()=>{}),"altered terminal raw evidence denied");
                File.WriteAllBytes(absence,saved);
                // OperationCanceledException from the liveness callback must propagate unchanged,
                // not be turned into InvalidDataException.
                bool expired=false;try{UninstallIdentityPhase.ExpectedCore(root,intents,progress,static()=>throw new OperationCanceledException());}catch(OperationCanceledException){expired=true;}
                Check(expired,"lost live evidence prevents checkpoint derivation");
                // Removing the absence leaves step 1 with only the outcome written next.
                File.Delete(absence);
                // Replacing step 1's absence with an outcome must change the checkpoint bytes, so
                // the two terminal kinds are not interchangeable.
                File.WriteAllBytes(Path.Combine(root,"00000001","outcome.json"),UninstallIdentityOperation.OutcomeBytes(intents,1));
                // A fresh observation is taken because step 1's evidence changed, and derivation
                // runs against that new observation.
                IdentityOperationObservation recoveredKind=UninstallIdentityOperation.InspectCore(root,intents,static()=>{});
                byte[] recoveredExpected=UninstallIdentityPhase.ExpectedCore(root,intents,recoveredKind,static()=>{});
                Check(!recoveredExpected.AsSpan().SequenceEqual(expected),
                    "changing absence into local outcome changes evidence commitment");
                IdentityRemovalIntents empty=intents with{Keys=Array.Empty<IdentityKeyIntent>(),Certificates=Array.Empty<IdentityCertificateIntent>()};
                // Nested under root, so the outer finally also removes this directory.
                string emptyRoot=Path.Combine(root,"empty");Directory.CreateDirectory(emptyRoot);
                // With no keys or certificates selected, the plan has zero steps, so inspection
                // can follow Prepare directly.
                UninstallIdentityOperation.PrepareCore(emptyRoot,empty,static()=>{});
                IdentityOperationObservation emptyObservation=UninstallIdentityOperation.InspectCore(emptyRoot,empty,static()=>{});
                IdentityPhaseRecord emptyRecord=JsonSerializer.Deserialize<IdentityPhaseRecord>(
                    UninstallIdentityPhase.ExpectedCore(emptyRoot,empty,emptyObservation,static()=>{}))!;
                // An empty selection still yields a checkpoint, with zero counts and no recorded
                // outcomes.
                Check(emptyRecord.SelectedKeys==0&&emptyRecord.SelectedCertificates==0&&
                  emptyRecord.RecordedOutcomes==0,
                    "zero selected identities checkpoint admits preserved-only plan without mutation");
            }
            finally{Directory.Delete(root,true);}
        },null);
        // Both native seal entry points must refuse non-Windows hosts with
        // PlatformNotSupportedException before using their null arguments.
        if(!OperatingSystem.IsWindows())foreach(bool seal in new[]{false,true}){
            // Null arguments show the platform refusal comes before any argument is used.
            bool unsupported=false;
            try{if(!seal)UninstallIdentityPhase.SealWindows(null,null,null,null,null,null,null,null);
                else UninstallIdentityPhase.SealRenewedWindows(null,null,null,null,null,null);}
            catch(PlatformNotSupportedException){unsupported=true;}
            Check(unsupported,"native checkpoint rejects non Windows before paths "+seal);
        }
        // The proof fields record that native verification and sealing were not run here, and that
        // the binding tested is synthetic.
        return new{ProbeOutcome="IDENTITY_PHASE_COMPONENT_PASS",Checks=checks,
            NativeCommitmentVerifier="NOT_RUN",CryptographicBinding="SYNTHETIC_NO_NATIVE_PROOF",
            NativeSealProof="NOT_RUN"};
    }
}
