/*
 * Runs the recovered-control handoff checks and returns a summary object. Run passes CheckOne as a
 * callback to PackagePhaseControlChecks.Run, which hands it raw intent JSON and an inventory
 * observation. CheckOne selects the DELETE candidates, matches their file tuples and expects each
 * tampered document or tuple to be rejected. Verify and Deny share the checks list: a label is
 * appended only when its check passes, and any failure throws, so Run returns only when every
 * check has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Installer;

internal static class RecoveredControlHandoffChecks
{
    internal static object Run()
    {
        var checks=new List<string>();
        PackagePhaseControlChecks.Run(CheckOne);
        if(!OperatingSystem.IsWindows())
        {
            foreach(var call in new Action[]{()=>NativeRecoveredControlHandoff.OpenWindows(null,null,null,null),()=>InstallationUninstallRecoveredControlHandoff.InspectWindows(null,null,null,null)})
            {
                var denied=false;try{call();}
                catch(PlatformNotSupportedException){denied=true;}
                // The label ends with checks.Count, so the two native entry points get distinct
                // labels, for example "... 0" and "... 1" when the list is otherwise empty.
                Verify(denied,"native handoff rejects Linux before all input access "+checks.Count);
            }
        }
        // GetConstructors() with no arguments returns only public instance constructors, so zero
        // means callers cannot build the handoff type directly.
        Verify(typeof(NativeRecoveredControlHandoff).GetConstructors().Length==0,"owning handoff exposes no public DTO or verified-flag constructor");
        return new{Status="RECOVERED_CONTROL_HANDOFF_COMPONENT_PASS",Checks=checks,GeneratedWindowsBuild="IMPLEMENTED_WINDOWS_NOT_RUN",IndependentReview="NOT_IMPLEMENTED",FutureInstalledHostAdmission="NOT_ADMITTED",Capability="NOT_RUN"};

        void Verify(bool ok,string label)
        {
            // A false condition throws at once, so Run stops at the first failed check and the
            // label is never recorded.
            if(!ok)throw new Exception(label);checks.Add(label);
        }
        void Deny(Action call,string label)
        {
            // Only InvalidDataException counts as a denial; any other exception escapes Run, and a
            // call that returns normally is itself a failure.
            try{call();}
            catch(InvalidDataException){checks.Add(label);return;}
            throw new Exception(label);
        }

        void CheckOne(byte[] raw,UninstallControlInventoryObservation observation)
        {
            var doc=JsonSerializer.Deserialize<ControlRemovalIntents>(raw)!;var selected=NativeRecoveredControlHandoff.SelectedCore(doc);
            // Expects exactly eight candidates, already in the order given by the
            // InstallationProfileCatalogStore.Paths comparer.
            Verify(selected.Length==8 && selected.Select(r=>r.File.Path).SequenceEqual(selected.Select(r=>r.File.Path).Order(InstallationProfileCatalogStore.Paths)),"exact original semantic candidates ordered; symbolic tuples confer no native access");
            // Contains uses record value equality, so a candidate fails this check if it equals
            // any deferred entry or completed archive in every field.
            Verify(selected.All(r=>!doc.Deferred.Contains(r)&&!doc.CompletedArchives.Contains(r)),"deferred opaque controls and completed archives never become DELETE candidates");
            // MatchCore signals rejection only by throwing, so reaching the next line shows that
            // each unchanged tuple matched.
            foreach(var item in selected)NativeRecoveredControlHandoff.MatchCore(item,item.File);
            Verify(true,"exact full historical tuples compare without native proof");
            var first=selected[0];
            // Each variant changes exactly one field of the first file tuple (path, size, hash,
            // volume or file id), so each denial isolates one field.
            foreach(var changed in new[]{first.File with{Path=first.File.Path+".copy"},first.File with{Bytes=first.File.Bytes+1},first.File with{Sha256=new string('f',64)},first.File with{Volume="foreign"},first.File with{FileId="replacement"}})
                Deny(()=>NativeRecoveredControlHandoff.MatchCore(first,changed),"changed historical original tuple denied "+checks.Count);
            // Indexing requires at least one deferred entry in the supplied document.
            var opaque=doc.Deferred[0];
            Deny(()=>NativeRecoveredControlHandoff.SelectedCore(doc with{Candidates=[.. doc.Candidates,opaque],Deferred=doc.Deferred[1..]}),"opaque control promoted to candidate denied");
            Deny(()=>NativeRecoveredControlHandoff.SelectedCore(doc with{Candidates=doc.Candidates[1..],Deferred=[.. doc.Deferred,doc.Candidates[0]]}),"semantic candidate hidden in deferred partition denied");
            Deny(()=>NativeRecoveredControlHandoff.SelectedCore(doc with{Candidates=[.. doc.Candidates.Select((r,i)=>i==0?r with{SemanticVerification="CALLER_VERIFIED"}:r)]}),"caller verification label cannot authorize handoff");
            Deny(()=>NativeRecoveredControlHandoff.SelectedCore(doc with{Candidates=[.. doc.Candidates.Select((r,i)=>i==0?r with{Role="INSTALLATION_UNINSTALL_FENCE"}:r)]}),"installation stop fence cannot become candidate");
            var ns=doc.Namespaces.First(n=>n.Entries.Contains(first.File.Path));var stop=first.File.Path+".uninstall-pending";
            // The first candidate's path is renamed to the stop-fence name both in the candidates
            // and in its namespace entry, so the namespace stays consistent and only the
            // stop-fence rule can cause the denial.
            Deny(()=>NativeRecoveredControlHandoff.SelectedCore(doc with{Candidates=[.. doc.Candidates.Select(r=>r==first?r with{File=r.File with{Path=stop}}:r)],Namespaces=[.. doc.Namespaces.Select(n=>n==ns?n with{Entries=[.. n.Entries.Select(p=>p==first.File.Path?stop:p)]}:n)]}),"persistent profile stop fence cannot become candidate even with semantic label");
            // ExclusiveCore must return true for each of these three lock roles.
            foreach(var role in new[]{"INSTALLATION_CATALOG_LOCK","P1_USE_LOCK","PROFILE_MAINTENANCE_LOCK"})Verify(NativeRecoveredControlHandoff.ExclusiveCore(first with{Role=role}),"exclusive DELETE mode required for "+role);
            Verify(!NativeRecoveredControlHandoff.ExclusiveCore(first with{Role="REGISTERED_PROFILE"}),"ordinary candidate uses read sharing without write or delete sharing");
            // Each copy changes one authority field, so the denial applies to each field on its
            // own.
            foreach(var bad in new[]{doc with{RemovalAuthorization="GRANTED"},doc with{UninstallCompletion="CONFIRMED"},doc with{CaptureAuthorization="GRANTED"}})
                Deny(()=>NativeRecoveredControlHandoff.SelectedCore(bad),"metadata cannot grant mutation completion capture "+checks.Count);
        }
    }
}
