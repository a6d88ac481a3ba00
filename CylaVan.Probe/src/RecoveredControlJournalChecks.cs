/*
 * Checks how local uninstall-journal progress is turned into records and how a journal written to
 * disk is read back. Check builds a plan from the intents and a baseline observation bound to the
 * plan's hash. It then confirms that RecordsCore expands outcome counts into arm/outcome pairs and
 * rejects every malformed or granting observation. Afterwards it prepares a real bound journal in
 * a temporary folder. There it writes step markers in order and confirms that InspectCore reports
 * the progress. It also confirms that InspectCore rejects foreign entries, substituted markers, an
 * unresolved predecessor and a missing root file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Installer;

internal static class RecoveredControlJournalChecks
{
    internal static object Run()
    {
        var checks=new List<string>();
        PackagePhaseControlChecks.Run(Check);
        if(!OperatingSystem.IsWindows())
        {
            foreach(var call in new Action[]{()=>NativeRecoveredControlJournal.OpenWindows(null,null,null,null,null,null,null,null),()=>InstallationUninstallRecoveredControlJournal.InspectWindows(null,null,null,null,null,null,null,null)})
            {
                var denied=false;try{call();}catch(PlatformNotSupportedException){denied=true;}
                // checks.Count makes the two labels differ between iterations.
                Verify(denied,"progressed native entry denies Linux before inputs "+checks.Count);
            }
        }
        return new{Status="RECOVERED_CONTROL_JOURNAL_COMPONENT_PASS",Checks=checks,GeneratedWindowsBuild="IMPLEMENTED_WINDOWS_NOT_RUN",NativeConfirmation="NOT_NATIVE_CONFIRMATION",FutureInstalledHostAdmission="NOT_ADMITTED",IndependentReview="NOT_IMPLEMENTED",Capability="NOT_RUN"};

        // Records the label only on success; a false condition aborts the whole run.
        void Verify(bool ok,string label)
        {
            if(!ok)throw new Exception(label);checks.Add(label);
        }
        void Deny(Action call,string label)
        {
            // Passes only when the call throws InvalidDataException; other exceptions propagate.
            try{call();}
            catch(InvalidDataException){checks.Add(label);return;}
            throw new Exception(label);
        }
        void Check(byte[] intents,UninstallControlInventoryObservation controls)
        {
            var plan=UninstallControlOperation.PlanCore(intents);
            // At least two steps are needed because the later checks write and read markers for
            // step 2.
            Verify(plan.Steps.Length>=2,"synthetic control plan has ordered remaining and completed markers");
            // The observation carries the hash of the canonical plan bytes, which ties it to this
            // exact plan.
            var hash=UninstallPackagePhase.Hash(UninstallControlOperation.PlanBytes(intents));
            // Baseline: planned controls equal the step count, zero recorded outcomes, no
            // interrupted step, and every authority field in its not-granted or not-confirmed
            // state.
            var c=new ControlOperationObservation("cylavan.control-operation-observation.v1",hash,plan.Steps.Length,0,null,"LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
            Verify(NativeRecoveredControlJournal.RecordsCore(plan,c).Length==0,"empty local progress has no native removal capability");
            // Each variant breaks one rule: wrong protocol or hash, zero planned controls, outcome
            // count below zero or above the step count, an interrupted step that is not exactly
            // one past the recorded outcomes, or a status or authority value that claims
            // confirmation.
            foreach(var bad in new[]{c with{Protocol="forged"},c with{PlanSha256=new string('d',64)},c with{PlannedControls=0},c with{RecordedOutcomes=-1},c with{RecordedOutcomes=plan.Steps.Length+1},c with{InterruptedStep=0},c with{InterruptedStep=2},c with{RecordedOutcomes=plan.Steps.Length,InterruptedStep=plan.Steps.Length+1},c with{Status="NATIVE_CONFIRMED"},c with{RemovalAuthorization="GRANTED"},c with{UninstallCompletion="CONFIRMED"},c with{CaptureAuthorization="GRANTED"}})
                Deny(()=>NativeRecoveredControlJournal.RecordsCore(plan,bad),"malformed or granting local progress denied "+checks.Count);
            // An arm at step 1 with no outcome yields the single record (1,false).
            var firstArmed=NativeRecoveredControlJournal.RecordsCore(plan,c with{InterruptedStep=1});
            Verify(firstArmed.SequenceEqual([(1,false)]),"interrupted first ARM is one local record and no outcome");
            // One closed step gives (1,false),(1,true), followed by the interrupted arm (2,false):
            // each finished step contributes an arm record and then an outcome record.
            var afterPrefix=NativeRecoveredControlJournal.RecordsCore(plan,c with{RecordedOutcomes=1,InterruptedStep=2});
            Verify(afterPrefix.SequenceEqual([(1,false),(1,true),(2,false)]),"closed prefix plus interrupted next ARM remains metadata only");
            var complete=NativeRecoveredControlJournal.RecordsCore(plan,c with{RecordedOutcomes=plan.Steps.Length});
            // With N steps all recorded there are 2N records, ending in (N,true); for example, two
            // steps give four records ending (2,true).
            Verify(complete.Length==2*plan.Steps.Length && complete[^1].sequence==plan.Steps.Length && complete[^1].outcome,"complete local markers still carry no native confirmation or whole completion");
            // The GUID in "N" format gives a folder name unique to this run, and the finally block
            // deletes the whole tree.
            var root=Path.Combine(Path.GetTempPath(),"ralbevia-progressed-journal-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
            try
            {
                // The binding combines repeated-character digests, the intents and the temporary
                // folder's directory identity, so inspection checks the journal against this exact
                // root.
                var binding=ControlOperationRootBindings.EncodeCore(new string('a',64),new string('b',64),intents,new InventoryControlDirectoryIdentity(root,new string('1',16),new string('2',32)),"S-1-5-21-123",new string('c',64));
                UninstallControlOperation.PrepareCore(root,intents,binding);
                // Record equality requires a freshly prepared journal to read back exactly as the
                // baseline observation.
                Verify(UninstallControlOperation.InspectCore(root,intents,binding)==c,"actual temporary bound empty journal matches expected metadata");
                var step1=UninstallControlOperation.StepDirectory(root,1);Directory.CreateDirectory(step1);
                // Writing only the armed marker for step 1 simulates an interruption before its
                // outcome.
                UninstallSingleDataRemoval.Save(Path.Combine(step1,"armed.json"),UninstallControlOperation.MarkerBytes(plan,1,false));
                var firstObserved=UninstallControlOperation.InspectCore(root,intents,binding);
                Verify(firstObserved.InterruptedStep==1 && NativeRecoveredControlJournal.RecordsCore(plan,firstObserved).Length==1,"actual temporary interrupted ARM read plan");
                // Closing step 1 and arming step 2 builds the prefix-plus-successor state checked
                // below.
                UninstallSingleDataRemoval.Save(Path.Combine(step1,"outcome.json"),UninstallControlOperation.MarkerBytes(plan,1,true));
                var step2=UninstallControlOperation.StepDirectory(root,2);Directory.CreateDirectory(step2);
                UninstallSingleDataRemoval.Save(Path.Combine(step2,"armed.json"),UninstallControlOperation.MarkerBytes(plan,2,false));
                var prefix=UninstallControlOperation.InspectCore(root,intents,binding);
                Verify(prefix.RecordedOutcomes==1 && prefix.InterruptedStep==2 && NativeRecoveredControlJournal.RecordsCore(plan,prefix).Length==3,"actual temporary prefix and interrupted successor are local progress only");
                File.WriteAllText(Path.Combine(step2,"foreign"),"x");
                // The foreign file is removed right after the denial, so later checks start from a
                // valid journal again.
                Deny(()=>UninstallControlOperation.InspectCore(root,intents,binding),"unknown progressed step entry denied");File.Delete(Path.Combine(step2,"foreign"));
                var originalSuccessor=File.ReadAllBytes(Path.Combine(step2,"armed.json"));
                // Writing step 1's armed marker into step 2 leaves a well-formed marker in the
                // wrong step; the saved bytes are restored afterwards.
                File.WriteAllBytes(Path.Combine(step2,"armed.json"),UninstallControlOperation.MarkerBytes(plan,1,false));
                Deny(()=>UninstallControlOperation.InspectCore(root,intents,binding),"different step ARM substituted into successor denied");
                File.WriteAllBytes(Path.Combine(step2,"armed.json"),originalSuccessor);
                // Removing step 1's outcome while step 2 stays armed breaks the rule that each
                // earlier step is closed before a later one is armed.
                File.Delete(Path.Combine(step1,"outcome.json"));
                Deny(()=>UninstallControlOperation.InspectCore(root,intents,binding),"unresolved predecessor with later ARM denied");
                UninstallSingleDataRemoval.Save(Path.Combine(step1,"outcome.json"),UninstallControlOperation.MarkerBytes(plan,1,true));
                File.WriteAllText(Path.Combine(root,"foreign"),"x");
                Deny(()=>UninstallControlOperation.InspectCore(root,intents,binding),"unknown progressed journal root entry denied");File.Delete(Path.Combine(root,"foreign"));
                // This tamper is not undone because it is the last check; the finally block
                // removes the folder.
                File.Delete(Path.Combine(root,"control-root.json"));
                Deny(()=>UninstallControlOperation.InspectCore(root,intents,binding),"progress without signed-bound root bytes denied");
            }finally{Directory.Delete(root,true);}
        }
    }
}
