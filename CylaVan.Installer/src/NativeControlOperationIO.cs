/*
 * Runs a native Windows uninstall step that removes controls, working inside one private operation
 * directory and keeping leases and open handles on every directory and record it relies on.
 * OpenWindows and OpenPreparedWindows open a recovered handoff session and check that the
 * directory lies outside every observed root. They then write or reload a root binding
 * (control-root.json) and the plan (control-plan.json), and they reject a directory that already
 * records step outcomes. CurrentWindows runs around nearly every step and checks the session, pin
 * store, leased directories, held files and root binding against the disk as it is now.
 * ApplyWindows goes through the plan steps in order: it writes an armed marker, has the session
 * remove the control, then writes an outcome marker. The preparation and pin-store methods work
 * only while nothing has been recorded, and Dispose releases everything acquired in reverse order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal sealed class NativeControlOperationIO : IDisposable
{
    readonly NativeRecoveredControlHandoff session;
    readonly string directory, owner;
    /// <summary>
    /// The controls from the session material, serialized as UTF-8 JSON; the plan, the marker bytes
    /// and the binding checks are all derived from these bytes.
    /// </summary>
    readonly byte[] intents;
    readonly ControlOperationPlan plan;
    /// <summary>
    /// Number of deferred controls in the material; it is copied into the removal receipt
    /// unchanged.
    /// </summary>
    readonly int deferred;
    readonly bool renewed;
    /// <summary>
    /// Every path the operation directory must stay clear of, including that directory itself;
    /// pin-store directories are checked against this list.
    /// </summary>
    readonly string[] observedRoots;
    /// <summary>
    /// Everything this instance must release, in acquisition order, so Dispose can release it in
    /// reverse; the session is added first and is therefore released last.
    /// </summary>
    readonly List<IDisposable> owned = [];
    readonly List<(string Path, NativeDirectoryLease Lease)> dirs = [];
    readonly List<NativeInventoryFile> files = [];
    /// <summary>
    /// The armed marker file and step for the step that is in progress; RequireArmedWindows accepts
    /// only this pair, and both are cleared once the outcome is written.
    /// </summary>
    NativeInventoryFile? active;
    ControlOperationStep? activeStep;
    bool disposed;

    /// <summary>
    /// Lease on the operation directory, used to observe it again when the root binding is checked.
    /// </summary>
    NativeDirectoryLease? rootLease;
    ControlOperationRootBinding? rootBinding;
    byte[]? bindingBytes;
    /// <summary>
    /// SHA-256 of bindingBytes for a new directory, or the pin supplied by the caller when a
    /// prepared directory is reopened.
    /// </summary>
    string? bindingPin;
    NativeControlPinStore? pinStore;

    NativeControlOperationIO(NativeRecoveredControlHandoff session,string directory,string owner,byte[] intents,int deferred,bool renewed,string[] observedRoots)
    {
        this.session=session;this.directory=directory;this.owner=owner;this.intents=intents;this.deferred=deferred;this.renewed=renewed;this.observedRoots=observedRoots;
        // The plan is computed from the same intent bytes the binding and markers use, so all of
        // them describe the same set of controls.
        plan=UninstallControlOperation.PlanCore(intents);owned.Add(session);
    }

    /// <summary>
    /// Every failed check throws InvalidDataException with a stable code string instead of
    /// returning a status.
    /// </summary>
    static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}

    void CurrentWindows()
    {
        // Checks state as it is now rather than trusting earlier checks, so a directory or file
        // replaced after opening is caught on the next call.
        Require(!disposed,"control_operation_io_released");
        pinStore?.RequireCurrentWindows();
        session.RequireCurrentWindows();
        foreach(var d in dirs)
        {
            d.Lease.RequireCurrentWindows();
            WindowsPrivateDirectory.Validate(d.Path,owner);
        }
        foreach(var f in files)
        {
            f.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(f,owner);
        }
        if(rootBinding is not null)
        {
            // Observes the operation directory again and decodes the stored binding against that
            // observation and the current owner, so a moved or changed root fails here.
            var moved=rootLease!.ObserveControlWindows(directory);
            var movedOwner=NativeUninstallPackageInventory.DirectoryOwnerWindows(directory,owner);
            ControlOperationRootBindings.DecodeCore(bindingBytes!,bindingPin!,rootBinding.RequestSha256,rootBinding.TrustManifestSha256,intents,moved,owner,movedOwner);
        }
        // The session and pin store are checked again after the slower directory and file checks,
        // so a change during those checks is also caught.
        session.RequireCurrentWindows();pinStore?.RequireCurrentWindows();
    }

    void DirectoryWindows(string path)
    {
        // The lease goes into owned for disposal and into dirs so CurrentWindows checks it again
        // on every later call.
        var lease=NativeDirectoryLease.AcquireWindows([path]);owned.Add(lease);dirs.Add((path,lease));
        WindowsPrivateDirectory.Validate(path,owner);
    }

    NativeInventoryFile HoldWindows(string path,byte[] expected)
    {
        // The file stays open and is registered in files, so later CurrentWindows calls recheck
        // its owner and identity.
        var held=NativeInventoryFile.OpenWindows(path,1048576,false);owned.Add(held);files.Add(held);
        NativeRotationOriginInventory.CheckOwnerWindows(held,owner);
        // Both length and hash must match: for example, a 40-byte expected buffer needs a 40-byte
        // file whose SHA-256 equals the hash of that buffer.
        Require(held.Observation.Bytes==expected.Length&&held.Sha256==UninstallPackagePhase.Hash(expected),"control_operation_actual_record_pin");
        return held;
    }

    internal static NativeControlOperationIO OpenWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin,string directory)
        =>OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,directory,null);
    internal static NativeControlOperationIO OpenPreparedWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin,string directory,string trustedPin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        // The caller's pin is validated before any session or file is opened.
        ControlOperationRootBindings.PinCore(trustedPin);
        return OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,directory,trustedPin);
    }
    static NativeControlOperationIO OpenCoreWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin,string directory,string? trustedPin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        NativeRecoveredControlHandoff? session=null;NativeControlOperationIO? io=null;
        try
        {
            session=NativeRecoveredControlHandoff.OpenWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin);
            var material=session.OperationMaterialWindows();
            InstallationProfileCatalogStore.PathValue(directory);
            // The operation directory must not overlap namespace directories, the recovery and
            // trust-capture directories or the publisher directory, nor, in the next check,
            // profile sources or package directories.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,material.Controls.Namespaces.Select(n=>n.Directory.Path).Append(recoveryDirectory).Append(NativeControlTrustCapture.DirectoryFor(recoveryDirectory)).Append(publisherDirectory));
            var package=session.PackageMaterialWindows();
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,package.Inventory.Data.Profiles.Select(p=>p.SourcePath).Concat(package.Inventory.Identity.Packages.OtherVersionDirectories).Concat(package.Inventory.Identity.Packages.CurrentPackages.Select(p=>p.Directory)));
            string[] roots=[.. material.Controls.Namespaces.Select(n=>n.Directory.Path).Append(recoveryDirectory).Append(NativeControlTrustCapture.DirectoryFor(recoveryDirectory)).Append(publisherDirectory).Append(directory).Concat(package.Inventory.Data.Profiles.Select(p=>p.SourcePath)).Concat(package.Inventory.Identity.Packages.OtherVersionDirectories).Concat(package.Inventory.Identity.Packages.CurrentPackages.Select(p=>p.Directory))];
            // Setting session to null hands ownership to io, whose owned list now holds it; the
            // catch then disposes io instead of the session directly, so the session is released
            // once.
            io=new NativeControlOperationIO(session,directory,material.Request.OwnerSid,JsonSerializer.SerializeToUtf8Bytes(material.Controls),material.Controls.Deferred.Length,package.LaterProofRenewed,roots);session=null;
            io.session.BindOperationWindows(io,io.plan);
            // Only a fresh operation creates the directory; a prepared one must already exist.
            if(trustedPin is null)UserPrivateDirectory.CreateWindows(directory,true);
            io.DirectoryWindows(directory);
            // dirs holds only the operation directory at this point, so index 0 is its lease.
            io.rootLease=io.dirs[0].Lease;io.CurrentWindows();
            var rootObservation=io.rootLease.ObserveControlWindows(directory);
            var rootOwner=NativeUninstallPackageInventory.DirectoryOwnerWindows(directory,material.Request.OwnerSid);
            if(trustedPin is null)
            {
                io.bindingBytes=ControlOperationRootBindings.EncodeCore(requestPin,manifestPin,io.intents,rootObservation,material.Request.OwnerSid,rootOwner);
                io.bindingPin=UninstallPackagePhase.Hash(io.bindingBytes);
                UninstallControlOperation.PrepareCore(directory,io.intents,io.bindingBytes);
                io.HoldWindows(Path.Combine(directory,"control-root.json"),io.bindingBytes);
            }
            else
            {
                var held=NativeInventoryFile.OpenWindows(Path.Combine(directory,"control-root.json"),1048576,false);io.owned.Add(held);io.files.Add(held);
                // The existing root record is read back from the held handle instead of being
                // re-encoded; trust comes from the caller's pin, which DecodeCore checks next.
                NativeRotationOriginInventory.CheckOwnerWindows(held,io.owner);using var stream=new MemoryStream();held.CopyToMemoryWindows(stream);io.bindingBytes=stream.ToArray();io.bindingPin=trustedPin;
            }
            // This decode covers both paths: it ties the binding to the request and manifest pins,
            // the intents, the directory observation and the owner.
            io.rootBinding=ControlOperationRootBindings.DecodeCore(io.bindingBytes!,io.bindingPin!,requestPin,manifestPin,io.intents,rootObservation,material.Request.OwnerSid,rootOwner);
            io.HoldWindows(Path.Combine(directory,"control-plan.json"),UninstallControlOperation.PlanBytes(io.intents));
            io.CurrentWindows();
            var observation=UninstallControlOperation.InspectCore(directory,io.intents,io.bindingBytes!);
            // A directory that already has outcomes or an armed step is refused; restarting a
            // partial run is not supported.
            Require(observation.RecordedOutcomes==0&&observation.InterruptedStep is null,"control_operation_prepared_only_partial_restart_not_implemented");
            return io;
        }
        catch{io?.Dispose();session?.Dispose();throw;}
    }

    internal void RequireArmedWindows(NativeRecoveredControlHandoff actualSession,ControlOperationStep step,NativeInventoryFile armed)
    {
        // Only the owning session, passing the exact held marker for the current step, gets past
        // this check.
        Require(ReferenceEquals(actualSession,session)&&ReferenceEquals(armed,active)&&activeStep==step&&files.Any(f=>ReferenceEquals(f,armed)),"control_operation_actual_active_arm_required");
        CurrentWindows();
        var marker=UninstallControlOperation.MarkerBytes(plan,step.Sequence,false);
        Require(InstallationProfileCatalogStore.Paths.Equals(armed.Observation.Path,Path.Combine(UninstallControlOperation.StepDirectory(directory,step.Sequence),"armed.json"))&&armed.Observation.Bytes==marker.Length&&armed.Sha256==UninstallPackagePhase.Hash(marker),"control_operation_exact_actual_arm");
        var before=UninstallControlOperation.InspectCore(directory,intents,bindingBytes!);
        // An armed step N needs N-1 recorded outcomes and step N reported as interrupted: for step
        // 3, two outcomes and interrupted step 3.
        Require(before.RecordedOutcomes==step.Sequence-1&&before.InterruptedStep==step.Sequence,"control_operation_no_unresolved_predecessor");
        CurrentWindows();
    }

    internal ControlRemovalReceipt ApplyWindows()
    {
        CurrentWindows();
        var initial=UninstallControlOperation.InspectCore(directory,intents,bindingBytes!);
        Require(initial.RecordedOutcomes==0&&initial.InterruptedStep is null,"control_operation_existing_steps_need_recovery");
        foreach(var step in plan.Steps)
        {
            CurrentWindows();
            var before=UninstallControlOperation.InspectCore(directory,intents,bindingBytes!);
            // Steps must run one at a time with consecutive sequences: before step N, exactly N-1
            // outcomes exist and no step is armed.
            Require(before.RecordedOutcomes==step.Sequence-1&&before.InterruptedStep is null,"control_operation_unresolved_predecessor");
            var dir=UninstallControlOperation.StepDirectory(directory,step.Sequence);UserPrivateDirectory.CreateWindows(dir,true);DirectoryWindows(dir);
            var marker=UninstallControlOperation.MarkerBytes(plan,step.Sequence,false);UninstallSingleDataRemoval.Save(Path.Combine(dir,"armed.json"),marker);
            // The armed marker is written and held before removal, so an interrupted run leaves a
            // record of which step was in progress.
            active=HoldWindows(Path.Combine(dir,"armed.json"),marker);activeStep=step;RequireArmedWindows(session,step,active);
            // The session receives this instance and the armed file, and it can call
            // RequireArmedWindows to check them before removing the control.
            session.RemoveNextWindows(this,step,active);
            session.RequireConfirmedStepWindows(this,step);
            CurrentWindows();
            // The outcome marker uses the same plan and sequence with the completion flag set, and
            // it is held like the other records.
            var outcome=UninstallControlOperation.MarkerBytes(plan,step.Sequence,true);UninstallSingleDataRemoval.Save(Path.Combine(dir,"outcome.json"),outcome);HoldWindows(Path.Combine(dir,"outcome.json"),outcome);
            CurrentWindows();active=null;activeStep=null;
        }
        var observation=UninstallControlOperation.InspectCore(directory,intents,bindingBytes!);
        // After the loop, every plan step must have an outcome and no step may remain armed.
        Require(observation.RecordedOutcomes==plan.Steps.Length&&observation.InterruptedStep is null,"control_operation_incomplete_session");
        CurrentWindows();
        return new("cylavan.control-removal-receipt.v1",observation.PlanSha256,observation.RecordedOutcomes,deferred,renewed,
            "SEMANTIC_ORIGINAL_CONTROLS_REMOVED_IN_NATIVE_SESSION_STOP_FENCES_DEFERRED_TREES_PRESERVED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED",bindingPin!);
    }

    internal ControlOperationPreparationReceipt PreparationWindows()
    {
        CurrentWindows();
        var observation=UninstallControlOperation.InspectCore(directory,intents,bindingBytes!);
        // Preparation is only valid before any step has been armed or recorded.
        Require(observation.RecordedOutcomes==0&&observation.InterruptedStep is null,"control_operation_preparation_no_mutation_required");
        return new("cylavan.control-operation-preparation.v1",directory,bindingPin!,observation.PlanSha256,observation.PlannedControls,
            "PREPARED_NOTHING_REMOVED_SAVE_TRUSTED_BINDING_PIN_BEFORE_APPLY","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
    }
    internal void RequirePinStoreDirectoryWindows(string path)
    {
        CurrentWindows();
        InstallationProfileCatalogStore.PathValue(path);
        // A pin-store directory inside any observed root, including the operation directory, is
        // rejected.
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path,observedRoots);
    }
    internal ControlOperationRootBinding PinStoreMaterialWindows()
    {
        // Runs the preparation check first, so binding material is handed out only while no step
        // has been armed or recorded.
        PreparationWindows();
        return rootBinding!;
    }
    internal byte[] PinStoreBindingWindows()
    {
        PreparationWindows();
        // The spread creates a new array, so callers cannot change the stored binding bytes.
        return [.. bindingBytes!];
    }
    internal void AttachPinStoreWindows(NativeControlPinStore store,string storeDirectory)
    {
        // Only one pin store can be attached, and once attached it is checked in every
        // CurrentWindows call and released with this instance.
        Require(pinStore is null,"control_pin_store_already_attached");
        RequirePinStoreDirectoryWindows(storeDirectory);
        PreparationWindows();
        // The store must match this operation's binding bytes and owner before it is accepted.
        store.MatchOperationWindows(bindingBytes!,owner);
        pinStore=store;
        owned.Add(store);
        CurrentWindows();
    }

    public void Dispose()
    {
        // Later calls do nothing, and CurrentWindows fails once the disposed flag is set.
        if(disposed)return;disposed=true;
        for(int index=owned.Count-1;index>=0;index--)owned[index].Dispose();
    }
}
/// <summary>
/// Fields describing a pin store, from its directory and hashes to its status and authorization
/// strings.
/// </summary>
public sealed record ControlPinStoreObservation(
    string Protocol,
    string StoreDirectory,
    string SignerSha256,
    string CheckpointSha256,
    string JournalBindingSha256,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);
/// <summary>
/// Pairs a preparation receipt with the observation of the pin store attached to it.
/// </summary>
public sealed record SignedControlOperationPreparationReceipt(
    ControlOperationPreparationReceipt Preparation,
    ControlPinStoreObservation PinStore);
