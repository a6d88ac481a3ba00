/*
 * Runs the uninstall package operation against a temporary directory, recording each passed check
 * label and throwing on the first failure. The work runs in a callback from
 * PackageIntentChecks.Run, which supplies serialized removal intents and a package inventory. The
 * callback plans, prepares, inspects and arms the operation, then alters the on-disk plan, step
 * directories and marker files and expects InvalidDataException each time. Each alteration is
 * undone before the next check, so later checks still see the prepared state. On non-Windows hosts
 * it also confirms that the four native entry points throw PlatformNotSupportedException.
 */
using System;
using System.Linq;
using CylaVan.Installer;

internal static class PackageOperationChecks
{
    internal static object Run()
    {
        // Check adds the label only when the condition holds and otherwise throws with the label
        // as the message, so the checks list holds passed labels in run order.
        var checks = new System.Collections.Generic.List<string>(); void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
        // CheckInvalid passes only when the action throws InvalidDataException; any other
        // exception propagates, and normal completion counts as a failure.
        void CheckInvalid(Action run,string label){try{run();}
        catch(System.IO.InvalidDataException){checks.Add(label);return;}
        throw new Exception(label);}
        PackageIntentChecks.Run((bytes,packages)=>{
            // A GUID suffix gives each run its own directory, and the finally block deletes it
            // recursively even when a check throws.
            var root=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"ralbevia-package-operation-"+Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(root);
            try{
                PackageOperationPlan plan=UninstallPackageOperation.PlanCore(bytes,packages);
                // Exactly two steps are expected, with the file step before the archive step.
                Check(plan.Steps.Length==2&&plan.Steps[0].Kind=="FILE"&&plan.Steps[1].Kind=="ARCHIVE","archive remains last despite archive path sorting first");
                // Sequences must be one-based and contiguous, and the plan hash must equal the
                // lowercase hex SHA-256 of the exact intent bytes.
                Check(plan.Steps.Select(s=>s.Sequence).SequenceEqual([1,2])
                    &&plan.IntentsSha256==System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)),"ordered one-based plan commits exact intentions");
                int calls=0;UninstallPackageOperation.PrepareCore(root,bytes,packages,()=>calls++);
                PackageOperationObservation observed=
                    UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{});
                Check(calls>=6&&observed.PlannedFiles==2&&observed.InterruptedStep is null,"flushed initial plan exact readback before any mutation");
                Check(observed.RemovalAuthorization=="NOT_GRANTED"&&observed.UninstallCompletion=="NOT_CONFIRMED"
                    &&observed.CaptureAuthorization=="NOT_GRANTED","operation journal grants no removal completion or capture");
                byte[] originalPlan=System.IO.File.ReadAllBytes(System.IO.Path.Combine(root,"package-plan.json"));
                CheckInvalid(()=>UninstallPackageOperation.PrepareCore(root,bytes,packages,()=>{}),"prepare retry cannot overwrite plan");
                Check(System.IO.File.ReadAllBytes(System.IO.Path.Combine(root,"package-plan.json")).AsSpan().SequenceEqual(originalPlan),"failed retry preserves exact plan bytes");
                var intent=System.Text.Json.JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(bytes)!;
                // Each variant changes one field of the deserialized intents and must be refused
                // by PlanCore; the check count is appended so each label differs.
                foreach(ManagedPackageRemovalIntents bad in new[]{
                    intent with{SelectedFiles=Array.Empty<InventoryDataFile>()},
                    intent with{RemovalAuthorization="GRANTED"},intent with{CaptureAuthorization="GRANTED"},
                    intent with{PackageInventorySha256=new string('f',64)}})
                    CheckInvalid(()=>UninstallPackageOperation.PlanCore(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(bad),packages),
                        "changed original intentions refused "+checks.Count);
                // Inspection against the prepared plan must refuse intents whose phase hash no
                // longer matches.
                CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    intent with{IdentityPhaseSha256=new string('f',64)}),packages,()=>{}),"changed phase cannot reuse existing plan");
                CheckInvalid(()=>UninstallPackageOperation.PlanCore(bytes,packages with{CurrentPackages=Array.Empty<InventoryPackageObservation>()}),
                    "foreign package inventory refused");
                // Step directories are named by the sequence as eight zero-padded digits, and this
                // one is created by hand while still empty.
                var firstStep=System.IO.Path.Combine(root,"00000001");System.IO.Directory.CreateDirectory(firstStep);
                Check(UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}).Status=="PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED",
                    "empty first child distinguished from native deletion");
                // Sequence 0 is outside the one-based range and must be refused.
                CheckInvalid(()=>UninstallPackageOperation.ArmExistingCore(root,bytes,packages,0,()=>{},null),
                    "zero sequence denied");
                // Step 2 must be refused while step 1 has no recorded resolution.
                CheckInvalid(()=>UninstallPackageOperation.ArmExistingCore(root,bytes,packages,2,()=>{},null),
                    "archive cannot precede unresolved file");
                UninstallPackageOperation.ArmExistingCore(root,bytes,packages,1,()=>{},null);
                Check(UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}).Status=="PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED",
                    "durable ARM never claims native deletion");
                CheckInvalid(()=>UninstallPackageOperation.ArmExistingCore(root,bytes,packages,1,()=>{},null),
                    "retry cannot overwrite ARMED marker");
                byte[] originalMarker=System.IO.File.ReadAllBytes(System.IO.Path.Combine(firstStep,"armed.json"));
                System.IO.File.AppendAllText(System.IO.Path.Combine(firstStep,"armed.json")," ");
                CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}),
                    "noncanonical ARM refused");
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(firstStep,"armed.json"),originalMarker);
                System.IO.File.WriteAllText(System.IO.Path.Combine(firstStep,"outcome.json"),"REMOVED");
                CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}),
                    "invented outcome cannot grant terminal evidence");
                System.IO.File.Delete(System.IO.Path.Combine(firstStep,"outcome.json"));
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root,"00000002"));
                CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}),
                    "later child cannot skip unresolved predecessor");
                System.IO.Directory.Delete(System.IO.Path.Combine(root,"00000002"));
                // A callback that throws OperationCanceledException must escape InspectCore
                // unchanged rather than be converted into InvalidDataException.
                bool lost=false;
                try{UninstallPackageOperation.InspectCore(root,bytes,packages,
                    ()=>throw new OperationCanceledException());}
                catch(OperationCanceledException){lost=true;}
                Check(lost,"lost actual live frame prevents inspection");
                System.IO.File.AppendAllText(System.IO.Path.Combine(root,"package-plan.json")," ");
                CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}),
                    "changed operation plan bytes refused");
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(root,"package-plan.json"),originalPlan);
                // The plan is moved aside and replaced by a symbolic link to it, so the contents
                // match but the path is a link. It must be refused before the file is restored.
                if(!OperatingSystem.IsWindows()){
                    var savedPlan=System.IO.Path.Combine(root,"save-plan");
                    System.IO.File.Move(System.IO.Path.Combine(root,"package-plan.json"),savedPlan);
                    System.IO.File.CreateSymbolicLink(System.IO.Path.Combine(root,"package-plan.json"),savedPlan);
                    CheckInvalid(()=>UninstallPackageOperation.InspectCore(root,bytes,packages,()=>{}),
                        "reparse plan cannot supply operation evidence");
                    System.IO.File.Delete(System.IO.Path.Combine(root,"package-plan.json"));
                    System.IO.File.Move(savedPlan,System.IO.Path.Combine(root,"package-plan.json"));
                }
            }finally{System.IO.Directory.Delete(root,true);}
            });
        // This covers all four combinations of renewed and perform with null arguments, and each
        // must throw PlatformNotSupportedException; any other exception propagates out of Run.
        if(!OperatingSystem.IsWindows())foreach(bool renewed in new[]{false,true})foreach(bool perform in new[]{false,true}){
            var refused=false;
            try{
                if(renewed)
                {
                    if(!perform)UninstallPackageOperation.InspectRenewedWindows(null,null,null,null,null,null,null,null);
                    else UninstallPackageOperation.PrepareRenewedWindows(null,null,null,null,null,null,null,null);
                }
                else if(!perform)UninstallPackageOperation.InspectWindows(null,null,null,null,null,null,null,null,null,null);
                else UninstallPackageOperation.PrepareWindows(null,null,null,null,null,null,null,null,null,null);
            }
            catch(PlatformNotSupportedException){refused=true;}
            Check(refused,"actual native operation rejects Linux before paths "+renewed+" "+perform);
        }
        // The NOT_RUN fields mark results that this run does not exercise.
        return new{Schema="PACKAGE_OPERATION_COMPONENT_PASS",Checks=checks,
            NativeCatalogMapping="NOT_RUN",UninstallCompletion="NOT_RUN",CaptureAuthorization="NOT_RUN"};
    }
}
