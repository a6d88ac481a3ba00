/*
 * Runs RecoveredTerminalData.DecodeCore against a real batch plan and phase checkpoint supplied by
 * DataPhaseChecks.Run, and records one label per check that holds. A synthetic inventory built
 * from the plan's selected and preserved files serves as the baseline. Each negative case changes
 * one input (an inventory authorization, a binding id, a checkpoint field or count, trailing
 * bytes, an unknown property, or the size) and must raise InvalidDataException. One positive case
 * deletes the data files, decodes copied bytes, and then restores the files from snapshots taken
 * beforehand.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Windows;
using Ralbevia.Foundation;
namespace CylaVan.Installer;

internal static class RecoveredTerminalDataChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // A failed check throws with its label, so Run stops at the first failure and checks holds
        // only passed labels.
        void Pass(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Only InvalidDataException counts as a denial; a call that succeeds or throws any other
        // type fails the check.
        void Denied(Action run, string label) { try { run(); } catch (InvalidDataException) { checks.Add(label); return; } throw new Exception(label); }
        DataPhaseChecks.Run((plan, phaseBytes) =>
        {
            var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
            // The baseline has one profile with one session at index 0, rooted at the first
            // selected file's directory. It lists selected files, then preserved files, and grants
            // none of the three authorizations.
            var original=new UninstallDataInventoryObservation("cylavan.uninstall-data-inventory-observation.v1",plan.Binding.InstallationId,
                plan.Binding.UninstallId,new[]{new InventoryProfileData(scope,Path.GetDirectoryName(plan.Selected[0].Path)!,"SYNTHETIC_METADATA_ONLY",
                new[]{new InventoryDataSession(0,Path.GetDirectoryName(plan.Selected[0].Path)!,null,plan.Selected.Concat(plan.Preserved).ToArray())})},
                "SYNTHETIC_METADATA_ONLY","NOT_GRANTED","NOT_GRANTED","NOT_GRANTED");
            // Each variant grants exactly one authorization. The label suffix is checks.Count at
            // call time, which grows by one per success, so the three labels differ.
            foreach (var bad in new[]{original with{DataDeletionAuthorization="GRANTED"},original with{IdentityRemovalAuthorization="GRANTED"},
                original with{CaptureAuthorization="GRANTED"}})
                Denied(() => RecoveredTerminalData.DecodeCore(UninstallSingleDataRemoval.EncodeBatchPlan(plan),phaseBytes,bad,plan.Binding),"inventory metadata cannot grant authority "+checks.Count);
            var batchBytes=UninstallSingleDataRemoval.EncodeBatchPlan(plan);
            var decoded=RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,original,plan.Binding);
            Pass(decoded.Selected.SequenceEqual(plan.Selected) && decoded.Preserved.SequenceEqual(plan.Preserved),
                "actual producer mixed outcome/absence checkpoint preserves exact selected and preserved tuples");
            var files=plan.Selected.Concat(plan.Preserved).ToArray();
            // Snapshots are taken before any deletion and keyed by path; ToDictionary throws if
            // two tuples share a path.
            var snapshots=files.ToDictionary(f=>f.Path,f=>File.ReadAllBytes(f.Path));
            try
            {
                foreach (var f in files) File.Delete(f.Path);
                // The arrays are copied, so the decode can only succeed from the bytes themselves,
                // with no file present on disk.
                decoded=RecoveredTerminalData.DecodeCore(batchBytes.ToArray(),phaseBytes.ToArray(),original,plan.Binding);
                // The length check expects the plan to carry exactly two selected tuples.
                Pass(files.All(f=>!File.Exists(f.Path)) && decoded.Selected.Length==2,
                    "copied producer bytes parse with every original synthetic data file actually absent; no native absence proof");
            }
            finally { foreach (var p in snapshots) File.WriteAllBytes(p.Key,p.Value); }
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,original,plan.Binding with{UninstallId=Guid.NewGuid()}),"foreign cleanup operation binding denied");
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,original with{InstallationId=Guid.NewGuid()},plan.Binding),"foreign installation inventory denied");
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,original with{Profiles=Array.Empty<InventoryProfileData>()},plan.Binding),"missing approved profile denied");
            // Keeps only the first two session files; with two selected files listed first, every
            // preserved tuple is dropped.
            var lost=original with{Profiles=original.Profiles.Select(p=>p with{Sessions=p.Sessions.Select(s=>s with{Files=s.Files[..2]}).ToArray()}).ToArray()};
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,lost,plan.Binding),"preserved tuple cannot disappear from approved partition");
            // The first file keeps its path, but its FileId becomes 32 'f' characters.
            var changed=original with{Profiles=original.Profiles.Select(p=>p with{Sessions=p.Sessions.Select(s=>s with{Files=s.Files.Select((f,i)=>i==0?f with{FileId=new('f',32)}:f).ToArray()}).ToArray()}).ToArray()};
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes,changed,plan.Binding),"same path with changed identity denied");
            foreach (var name in new[]{"Protocol","BatchSha256","BindingSha256","PlanSha256","StepEvidenceSha256","Status","RemovalAuthorization","UninstallCompletion","CaptureAuthorization"})
            {
                // The checkpoint is reparsed on every pass, so each forged case differs from the
                // real one in exactly one field.
                var node=JsonNode.Parse(phaseBytes)!.AsObject(); node[name]="forged";
                Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,JsonSerializer.SerializeToUtf8Bytes(node),original,plan.Binding),"changed checkpoint "+name+" denied");
            }
            foreach (var name in new[]{"SelectedFiles","PreservedFiles","RecordedOutcomes","ReconciledAbsences"})
            { var node=JsonNode.Parse(phaseBytes)!.AsObject(); node[name]=int.MaxValue;
              Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,JsonSerializer.SerializeToUtf8Bytes(node),original,plan.Binding),"changed checkpoint count "+name+" denied"); }
            // Appending a space (byte 32) leaves the JSON valid, so this case passes only if the
            // decoder demands the exact encoded bytes.
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes.Concat(new byte[]{32}).ToArray(),phaseBytes,original,plan.Binding),"noncanonical batch denied");
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,phaseBytes.Concat(new byte[]{32}).ToArray(),original,plan.Binding),"noncanonical phase denied");
            foreach (var batch in new[]{true,false}){
                // When batch is true the batch gets the extra property and the phase stays intact;
                // when false it is the reverse.
                var node=JsonNode.Parse(batch?batchBytes:phaseBytes)!.AsObject(); node["HiddenGrant"]=true;
                Denied(() => RecoveredTerminalData.DecodeCore(batch?JsonSerializer.SerializeToUtf8Bytes(node):batchBytes,batch?phaseBytes:JsonSerializer.SerializeToUtf8Bytes(node),original,plan.Binding),"unknown property denied "+batch);
            }
            // The buffer of zeros is 1,048,577 bytes, one byte over 1 MiB.
            Denied(() => RecoveredTerminalData.DecodeCore(new byte[1_048_577],phaseBytes,original,plan.Binding),"oversized batch denied before deserialization");
            Denied(() => RecoveredTerminalData.DecodeCore(batchBytes,Array.Empty<byte>(),original,plan.Binding),"empty phase denied");
            // The batch is re-encoded with only the first selected tuple, while the checkpoint
            // still describes the full plan.
            Denied(() => RecoveredTerminalData.DecodeCore(UninstallSingleDataRemoval.EncodeBatchPlan(plan with{Selected=plan.Selected[..1]}),phaseBytes,original,plan.Binding),"missing selected tuple denied");
            // Every snapshot file must read back as "data" after the finally block restored it.
            Pass(files.All(f=>File.ReadAllText(f.Path)=="data"),"portable replay restores all owned synthetic data originals");
        });
        // The status strings are constants; only Checks reflects what actually ran.
        return new{
            Result="RECOVERED_TERMINAL_DATA_COPY_COMPONENT_PASS",Checks=checks,
            Component="PRODUCER_CHECKPOINT_AND_CLOSED_TUPLE_PARTITION_ONLY",WindowsStatus="IMPLEMENTED_WINDOWS_NOT_RUN",ApprovedRealUninstallStatus="NOT_VERIFIED",
            UpgradeStatus="NOT_ADMITTED",NativeAttestation="NOT_RUN"};
    }
}
