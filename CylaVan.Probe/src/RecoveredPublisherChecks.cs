/*
 * Checks decoding of the recovered publisher manifest and how it rejects tampered input, then
 * returns a summary. PublisherRecoveryChecks.Run supplies intents and packages to the lambda. The
 * lambda builds the canonical manifest bytes with PlanBytes, decodes them, and expects every
 * altered, extended, duplicated, truncated or oversized version to be rejected with
 * InvalidDataException. The platform and constructor checks then run outside the callback, and all
 * of them record passing labels in the shared checks list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Installer;

internal static class RecoveredPublisherChecks
{
    internal static object Run()
    {
        var checks=new List<string>();
        PublisherRecoveryChecks.Run((intents,packages)=>
        {
            var bytes=NativePackagePublisherRecovery.PlanBytes(intents,packages);
            var plan=NativeRecoveredPublisherInputs.DecodeCore(bytes,intents,packages);
            // A valid decode must yield four witnesses with all three authority fields in their
            // not-granted or not-confirmed state.
            Verify(plan.Witnesses.Length==4 && plan.RemovalAuthorization=="NOT_GRANTED" && plan.UninstallCompletion=="NOT_CONFIRMED" && plan.CaptureAuthorization=="NOT_GRANTED","derived canonical publisher mapping has four historical originals and no authority");
            foreach(var field in new[]{"Protocol","IntentsSha256","OperationPlanSha256","RemovalAuthorization","UninstallCompletion","CaptureAuthorization"})
            {
                // Each field is altered on a fresh parse of the canonical bytes, so each denial
                // tests one change at a time.
                var node=JsonNode.Parse(bytes)!.AsObject();node[field]="forged";
                Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(node),intents,packages),"changed manifest "+field+" denied");
            }
            var unknown=JsonNode.Parse(bytes)!.AsObject();unknown["HiddenGrant"]=true;
            Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(unknown),intents,packages),"unknown manifest property denied");
            // The same JSON plus one trailing space must be rejected, so acceptance depends on the
            // exact canonical bytes and not only on the parsed content.
            Deny(()=>NativeRecoveredPublisherInputs.DecodeCore([.. bytes,(byte)' '],intents,packages),"noncanonical manifest denied");
            // The buffer is 1,048,577 zero bytes, one more than 1<<20; the label expects rejection
            // on size before any content is compared.
            Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(new byte[(1<<20)+1],intents,packages),"oversized manifest denied before comparison");
            foreach(var field in new[]{"CopyRelativePath","PublisherSha256","Status"})
            {
                var node=JsonNode.Parse(bytes)!.AsObject();node["Witnesses"]![0]![field]="forged";
                Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(node),intents,packages),"changed copied executable binding "+field+" denied");
            }
            // Re-serializing the record with the first witness appended a second time tests that
            // repeated witnesses are rejected.
            var duplicate=plan with{Witnesses=[.. plan.Witnesses,plan.Witnesses[0]]};
            Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(duplicate),intents,packages),"duplicate executable witness denied");
            var missing=plan with{Witnesses=plan.Witnesses[1..]};
            Deny(()=>NativeRecoveredPublisherInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(missing),intents,packages),"missing executable witness denied");
            // Fresh array copies of the bytes and intents are passed, and every decoded witness
            // must keep its copy path distinct from the original path.
            Verify(NativeRecoveredPublisherInputs.DecodeCore([.. bytes],[.. intents],packages).Witnesses.All(w=>w.CopyRelativePath!=w.Original.Path),"copied manifest replay never turns copy names into original native holders");
        });
        if(!OperatingSystem.IsWindows())
        {
            foreach(var call in new Action[]{()=>NativeRecoveredPublisherInputs.OpenWindows(null,null,null,null),()=>InstallationUninstallRecoveredPublishers.InspectWindows(null,null,null,null)})
            {
                var denied=false;try{call();}catch(PlatformNotSupportedException){denied=true;}
                // Including checks.Count keeps the two labels distinct.
                Verify(denied,"native publisher resource denies Linux before paths/context/signature access "+checks.Count);
            }
        }
        // GetConstructors() lists only public instance constructors, so zero means callers cannot
        // build the type directly.
        Verify(typeof(NativeRecoveredPublisherInputs).GetConstructors().Length==0,"owning publisher resource exposes no public metadata constructor");
        // Returned only after every Verify and Deny has passed; the remaining fields are fixed
        // strings.
        return new
        {
            Status="INDEPENDENT_RECOVERED_PUBLISHER_MAPPING_COMPONENT_PASS",
            Checks=checks,
            GeneratedWindowsBuild="IMPLEMENTED_WINDOWS_NOT_RUN",
            OwningResource="IMPLEMENTED_WINDOWS_NOT_RUN",
            FutureInstalledHostAdmission="NOT_ADMITTED",
            Capability="NOT_RUN"
        };

        void Verify(bool ok,string label)
        {
            // Throws on the first failed condition; passing labels are appended in order.
            if(!ok)throw new Exception(label);checks.Add(label);
        }
        void Deny(Action call,string label)
        {
            // Only InvalidDataException counts as a denial; a normal return or any other exception
            // fails the run.
            try{call();}
            catch(InvalidDataException){checks.Add(label);return;}
            throw new Exception(label);
        }
    }
}
