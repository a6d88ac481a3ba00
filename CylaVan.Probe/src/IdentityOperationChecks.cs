/*
 * Exercises the uninstall identity-operation journal in a temporary directory, using intents
 * supplied by IdentityIntentChecks.Run. It plans steps, prepares and reads back the recorded plan,
 * and arms a step. It then alters files and directories to confirm that most deviations raise
 * InvalidDataException. The checks run in order against one shared root, so each alteration
 * restores the earlier file state before the next check depends on it. The method returns an
 * anonymous summary of the passed labels with fixed proof-status strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;

static class IdentityOperationChecks
{
    /// <summary>
    /// Any check that fails throws out of Run, so the summary object is only returned when every
    /// check has passed.
    /// </summary>
    internal static object Run()
    {
        // Check records a passing label or throws with it; any failed check aborts the whole
        // probe, so Checks lists only passed labels in order.
        var checks=new List<string>();void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
        // denies passes only on InvalidDataException; any other exception type propagates
        // unhandled, and normal completion is itself a failure that throws the label.
        void denies(Action run,string label){
            try{run();}catch(InvalidDataException){checks.Add(label);return;}
            throw new Exception(label);
        }
        // The lambda receives the intents from IdentityIntentChecks.Run, and all journal work
        // below uses them as the recorded baseline.
        IdentityIntentChecks.Run(intents =>
        {
            // A GUID suffix gives each run its own root, and the finally block removes it
            // recursively even when a check throws.
            string root=Path.Combine(Path.GetTempPath(),"ralbevia-identity-operation-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string operationPath=Path.Combine(root,"identity-plan.json");
            // The step directory names are the step sequence padded to eight digits: 00000001 for
            // step 1 and 00000002 for step 2.
            string child=Path.Combine(root,"00000001");
            string armed=Path.Combine(child,"armed.json");
            try
            {
                IdentityOperationPlan plan=UninstallIdentityOperation.PlanCore(intents);
                // With one certificate and one key intent, the plan must contain exactly two
                // steps, certificate first, numbered 1 and 2.
                Check(plan.Steps.Length==2&&plan.Steps[0].Kind=="CERTIFICATE"&&plan.Steps[1].Kind=="CNG_KEY"&&
                  plan.Steps.Select(s=>s.Sequence).SequenceEqual([1,2]),"certificate precedes referenced private key in deterministic one-based order");
                // The plan hash must equal the lowercase hex SHA-256 of EncodeCore's bytes for the
                // same intents.
                Check(plan.IntentsSha256==Convert.ToHexStringLower(SHA256.HashData(UninstallIdentityIntents.EncodeCore(intents))),
                    "operation plan commits exact original intention bytes");
                // Per-step tuple hashes are recomputed from the default JsonSerializer encoding of
                // each intent record.
                Check(plan.Steps[0].OriginalTupleSha256==Convert.ToHexStringLower(SHA256.HashData(
                        JsonSerializer.SerializeToUtf8Bytes(intents.Certificates[0])))&&
                  plan.Steps[1].OriginalTupleSha256==Convert.ToHexStringLower(SHA256.HashData(
                        JsonSerializer.SerializeToUtf8Bytes(intents.Keys[0]))),
                    "each operation commits original native identity and all-scope membership tuple");
                int calls=0;
                UninstallIdentityOperation.PrepareCore(root,intents,()=>calls++);
                IdentityOperationObservation prepared=UninstallIdentityOperation.InspectCore(root,intents,static()=>{});
                Check(calls>=5&&prepared.PlannedSteps==2&&prepared.InterruptedStep is null&&prepared.Status=="PLAN_RECORDED_NOTHING_REMOVED",
                    "flushed CreateNew plan exact readback before execution");
                // The saved plan bytes serve both to prove the retry left the plan untouched and
                // to restore it after the oversize test.
                byte[] originalPlan=File.ReadAllBytes(operationPath);
                denies(()=>UninstallIdentityOperation.PrepareCore(root,intents,static()=>{}),"retry cannot overwrite operation plan");
                Check(File.ReadAllBytes(operationPath).AsSpan().SequenceEqual(originalPlan),"retry retains exact original operation bytes");
                // Each variant changes a single field relative to the recorded intents, and
                // inspecting against any of them must be denied.
                foreach(var changed in new[]{intents with{DataPhaseSha256=new string('f',64)},
                    intents with{Binding=intents.Binding with{UninstallId=Guid.NewGuid()}},
                    intents with{Keys=[]},intents with{Certificates=[]},
                    intents with{PreservedKeys=["another-foreign"]},
                    intents with{Keys=[intents.Keys[0] with{Key=intents.Keys[0].Key with{UniqueName="replacement-native-unique"}}]},
                    intents with{Certificates=[intents.Certificates[0] with{Certificate=intents.Certificates[0].Certificate with{SimpleName="replacement-context"}}]}}) {
                    denies(()=>UninstallIdentityOperation.InspectCore(root,changed,static()=>{}),
                        "changed checkpoint binding candidate or preserved namespace denies recovery");
                }
                // Arming accepts only a sequence within 1..PlannedSteps that is also the lowest
                // unresolved step, so 0, 3 and 2 all fail while 1 succeeds.
                denies(()=>UninstallIdentityOperation.ArmCore(root,intents,0,static()=>{}),"zero sequence rejected");
                denies(()=>UninstallIdentityOperation.ArmCore(root,intents,3,static()=>{}),"sequence outside complete plan rejected");
                denies(()=>UninstallIdentityOperation.ArmCore(root,intents,2,static()=>{}),"private key cannot precede unresolved certificate");
                UninstallIdentityOperation.ArmCore(root,intents,1,static()=>{});
                // These canonical armed bytes are kept so the marker can be restored after the
                // trailing-space test.
                byte[] armedBytes=File.ReadAllBytes(armed);
                IdentityOperationObservation armedObservation=UninstallIdentityOperation.InspectCore(root,intents,static()=>{});
                Check(armedObservation.InterruptedStep==1&&armedObservation.Status=="ARMED_NOT_REMOVED_RECOVERY_REQUIRED"&&
                  armedObservation.RemovalAuthorization=="NOT_GRANTED"&&armedObservation.UninstallCompletion=="NOT_CONFIRMED",
                    "armed journal never claims removal or grants a native capability");
                denies(()=>UninstallIdentityOperation.ArmCore(root,intents,1,static()=>{}),"repeat arm cannot overwrite unresolved original intent");
                File.AppendAllText(armed," ");
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"noncanonical armed marker rejected");
                File.WriteAllBytes(armed,armedBytes);
                // ArmCore does not produce this outcome.json; it is written by hand to show that a
                // terminal marker supplied from outside is refused.
                File.WriteAllText(Path.Combine(child,"outcome.json"),"CONFIRMED");
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"caller invented terminal marker cannot skip native execution");
                File.Delete(Path.Combine(child,"outcome.json"));
                Directory.CreateDirectory(Path.Combine(root,"00000002"));
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"later step after unresolved predecessor rejected");
                Directory.Delete(Path.Combine(root,"00000002"));
                // With armed.json removed, the empty step directory must report the
                // created-but-not-armed status.
                File.Delete(armed);
                Check(UninstallIdentityOperation.InspectCore(root,intents,static()=>{}).Status==
                  "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED","crash after child creation distinguished from armed mutation");
                // Deleting the step directory returns root to the plan-only state that the later
                // checks expect.
                Directory.Delete(child);
                // An OperationCanceledException from the callback must reach the caller unchanged
                // rather than being reported as InvalidDataException.
                bool expired=false;try{UninstallIdentityOperation.InspectCore(root,intents,static()=>throw new OperationCanceledException());}catch(OperationCanceledException){expired=true;}
                Check(expired,"expired live evidence prevents journal inspection");
                int rechecks=0;
                // On the second callback invocation an unknown entry appears in root, and
                // inspection must detect that change.
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,()=>{if(++rechecks==2)File.WriteAllText(Path.Combine(root,"unknown"),"changed");}),
                    "namespace change during fresh evidence recheck rejected");
                File.Delete(Path.Combine(root,"unknown"));
                // 1048577 zero bytes is one byte over 1 MiB, so this plan document exceeds the
                // size limit.
                File.WriteAllBytes(operationPath,new byte[1048577]);
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"oversized operation document rejected");
                File.WriteAllBytes(operationPath,originalPlan);
                string savedPlan=Path.Combine(Path.GetTempPath(),"ralbevia-plan-save-"+Guid.NewGuid().ToString("N"));
                File.Move(operationPath,savedPlan);Directory.CreateDirectory(operationPath);
                denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"directory cannot stand in for canonical operation plan");
                Directory.Delete(operationPath);File.Move(savedPlan,operationPath);
                // The symbolic-link substitution is exercised only on non-Windows platforms.
                if(!OperatingSystem.IsWindows()){
                    string target=Path.Combine(Path.GetTempPath(),"ralbevia-plan-target-"+Guid.NewGuid().ToString("N"));
                    File.Move(operationPath,target);File.CreateSymbolicLink(operationPath,target);
                    denies(()=>UninstallIdentityOperation.InspectCore(root,intents,static()=>{}),"reparse plan file cannot become operation evidence");
                    File.Delete(operationPath);File.Move(target,operationPath);
                }
                string lost=Path.Combine(root,"lost");Directory.CreateDirectory(lost);
                rechecks=0;bool lostResponse=false;
                // The second callback invocation throws, and the plan written before that point
                // must still inspect as recorded with nothing removed.
                try{UninstallIdentityOperation.PrepareCore(lost,intents,()=>{if(++rechecks==2)throw new OperationCanceledException();});}catch(OperationCanceledException){lostResponse=true;}
                Check(lostResponse&&UninstallIdentityOperation.InspectCore(lost,intents,static()=>{}).Status==
                    "PLAN_RECORDED_NOTHING_REMOVED","lost response after flush retains inspectable original plan");
                Directory.Delete(lost,true);
                // Only Keys and Certificates are emptied, so the preserved entries remain while no
                // destructive steps exist.
                IdentityRemovalIntents empty=intents with{Keys=Array.Empty<IdentityKeyIntent>(),Certificates=Array.Empty<IdentityCertificateIntent>()};
                string noSteps=Path.Combine(root,"empty");Directory.CreateDirectory(noSteps);
                UninstallIdentityOperation.PrepareCore(noSteps,empty,static()=>{});
                Check(UninstallIdentityOperation.InspectCore(noSteps,empty,static()=>{}).PlannedSteps==0,
                    "preserved-only identity inventory yields zero destructive steps");
                // Under a zero-step plan, even a first step directory is an unexpected entry.
                Directory.CreateDirectory(Path.Combine(noSteps,"00000001"));
                denies(()=>UninstallIdentityOperation.InspectCore(noSteps,empty,static()=>{}),"zero-step plan cannot admit an armed child");
                Directory.Delete(noSteps,true);
                // Across the two iterations, each Windows entry point is called once with null
                // arguments and must throw PlatformNotSupportedException.
                if(!OperatingSystem.IsWindows())foreach(bool inspect in new[]{true,false}){
                    bool unsupported=false;
                    try{if(!inspect)UninstallIdentityOperation.InspectWindows(null,null,null,null,null,null,null);else UninstallIdentityOperation.PrepareWindows(null,null,null,null,null,null,null);}catch(PlatformNotSupportedException){unsupported=true;}
                    Check(unsupported,"Windows operation path denies Linux before evidence access");
                }
            }
            finally{Directory.Delete(root,true);}
        },null);
        // The proof fields are constant literals; only Checks reflects what this run executed.
        return new{ProbeOutcome="IDENTITY_OPERATION_COMPONENT_PASS",Checks=checks,NativeCertificateMutationProof="ACTUAL_P256",NativeKeyMutationProof="NOT_RUN",NativeOnlyRecoveryProof="NOT_IMPLEMENTED",WindowsRealAclQueryProof="NOT_RUN",RemovalAuthorization="NOT_GRANTED"};
    }
}
