/*
 * Opens a recovered uninstall control journal on disk, pins every record in it, and lets a bound
 * resume session add step markers to it. Opening acquires a pin store, trust inputs and their
 * copies. It then checks that the journal and store directories lie outside every observed root,
 * leases the journal directories and holds the root, plan and marker files against the exact bytes
 * each must contain. Almost every later call re-checks that the held leases, files, root binding
 * and progress recomputed from disk still match the in-memory state. A NativeControlResumeIO bound
 * through BindRecoveryWindows drives ArmWindows and OutcomeWindows, each of which writes one
 * marker and advances that in-memory progress. The public static class only opens a journal, takes
 * one observation and disposes it.
 */
namespace CylaVan.Installer;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using CylaVan.Windows;
using Ralbevia.Updates;

internal sealed class NativeRecoveredControlJournal : IDisposable
{
    private readonly NativeRecoveredTrustInputs trust;
    private readonly NativeRecoveredControlInputs copies;
    private readonly NativeControlPinStore store;
    private readonly string recovery;
    private readonly string directory;
    private readonly string owner;
    private readonly string requestPin;
    private readonly string manifestPin;
    private readonly byte[] intents;
    private readonly byte[] binding;
    private readonly ControlOperationPlan plan;
    /// <summary>
    /// Everything this journal must release, in acquisition order; Dispose walks it backwards, so
    /// later leases, files and any late renewal go before the store, copies and trust added first.
    /// </summary>
    private readonly List<IDisposable> owned = new();
    private readonly List<(string path, NativeDirectoryLease lease)> directories = new();
    /// <summary>
    /// Each held file is paired with the bytes it must still contain, so later checks can compare
    /// its size and SHA-256 again.
    /// </summary>
    private readonly List<(NativeInventoryFile file, byte[] bytes)> files = new();
    private ControlOperationObservation progress;
    /// <summary>
    /// Sequences whose outcome marker was written in the reconciled form rather than the plain
    /// outcome form.
    /// </summary>
    private int[] reconciled = Array.Empty<int>();
    private NativeDirectoryLease root;
    private bool disposed;
    private bool renewed;
    /// <summary>
    /// A step whose directory exists but has no armed marker yet; it is cleared once that marker is
    /// written.
    /// </summary>
    private int? createdStep;
    private NativeControlResumeIO recoveryIO;
    private NativeRecoveredControlHandoff recoverySession;
    private NativeLateControlRenewal lateRenewal;
    /// <summary>
    /// Takes ownership of trust, copies and store by adding them to owned, so disposing the journal
    /// also releases them; the plan is derived from the intent bytes.
    /// </summary>
    private NativeRecoveredControlJournal(NativeRecoveredTrustInputs trust, NativeRecoveredControlInputs copies,
        NativeControlPinStore store, string recovery, string directory, byte[] intents, byte[] binding,
        string requestPin, string manifestPin)
    {
        this.trust = trust;
        this.copies = copies;
        this.store = store;
        this.recovery = recovery;
        this.directory = directory;
        this.intents = intents;
        this.binding = binding;
        this.requestPin = requestPin;
        this.manifestPin = manifestPin;
        owner = trust.Request.OwnerSid;
        plan = UninstallControlOperation.PlanCore(intents);
        owned.Add(trust);
        owned.Add(copies);
        owned.Add(store);
    }
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    /// <summary>
    /// Checks the progress shape against the plan and expands it into the markers that must exist.
    /// Each recorded step has an armed and an outcome marker, and an interrupted step has only an
    /// armed one. For example, RecordedOutcomes 2 and InterruptedStep 3 yield
    /// (1,false),(1,true),(2,false),(2,true),(3,false).
    /// </summary>
    internal static (int sequence, bool outcome)[] RecordsCore(ControlOperationPlan plan,
        ControlOperationObservation state)
    {
        // An interrupted step must be exactly the one after the last recorded outcome, and it is
        // impossible once every planned step has an outcome.
        if (state.Protocol != "cylavan.control-operation-observation.v1" ||
            state.PlanSha256 != UninstallPackagePhase.Hash(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(plan)) ||
            state.PlannedControls != plan.Steps.Length || state.RecordedOutcomes < 0 ||
            state.RecordedOutcomes > plan.Steps.Length ||
            (state.InterruptedStep.HasValue && (state.RecordedOutcomes >= plan.Steps.Length ||
                state.InterruptedStep != state.RecordedOutcomes + 1)) ||
            state.Status != "LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION" ||
            state.RemovalAuthorization != "NOT_GRANTED" || state.UninstallCompletion != "NOT_CONFIRMED" ||
            state.CaptureAuthorization != "NOT_GRANTED")
            throw new InvalidDataException("recovered_control_journal_local_progress_shape");
        return Enumerable.Range(1, state.RecordedOutcomes)
            .SelectMany(n => new[] { (n, false), (n, true) })
            .Concat(state.InterruptedStep is { } interrupted ? new[] { (interrupted, false) } : Array.Empty<(int, bool)>())
            .ToArray();
    }
    internal static NativeRecoveredControlJournal OpenWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory,
        byte[] publicKey, string signerPin)
        => OpenCoreWindows(recovery, publisher, requestPin, manifestPin, directory, storeDirectory,
            publicKey, signerPin, null, null);
    /// <summary>
    /// The renewal path and pin are validated before any native resource is opened.
    /// </summary>
    internal static NativeRecoveredControlJournal OpenLateWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory,
        byte[] publicKey, string signerPin, string renewalPath, string renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("late_control_renewal_requires_native_windows");
        InstallationProfileCatalogStore.PathValue(renewalPath);
        ControlOperationRootBindings.PinCore(renewalPin);
        return OpenCoreWindows(recovery, publisher, requestPin, manifestPin, directory, storeDirectory,
            publicKey, signerPin, renewalPath, renewalPin);
    }
    private static NativeRecoveredControlJournal OpenCoreWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory,
        byte[] publicKey, string signerPin, string? renewalPath, string? renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("recovered_control_journal_requires_native_windows");
        NativeRecoveredTrustInputs? trust = null;
        NativeRecoveredControlInputs? copies = null;
        NativeControlPinStore? store = null;
        NativeRecoveredControlJournal? journal = null;
        // Until the journal constructor takes ownership, the local variables own the resources, so
        // the catch block can release whatever was opened.
        try
        {
            store = NativeControlPinStore.OpenWindows(storeDirectory, requestPin, manifestPin, directory,
                publicKey, signerPin);
            trust = NativeRecoveredTrustInputs.OpenWindows(
                NativeControlTrustCapture.DirectoryFor(recovery), requestPin, manifestPin);
            copies = NativeRecoveredControlInputs.OpenWindows(trust, recovery);
            // Renewal path and pin must come together or not at all.
            Require((renewalPath is null) == (renewalPin is null), "late_control_native_input_pair_required");
            // Without a late renewal, the held trust is verified here; with one, verification goes
            // through the renewal in VerifyHeldTrustWindows.
            if (renewalPath is null)
                InstallationUninstallRecoveredVerification.VerifyHeldWindows(trust, copies, recovery);
            var intents = trust.ReadWindows(trust.Plan.Copies.Single(c => c.Kind == "CONTROL_INTENTS").Original.Path);
            var intentRecord = NativeRecoveredControlInputs.IntentsCore(intents, trust.Request);
            NativeRecoveredControlFrame.ShapeCore(intentRecord);
            var cleanup = trust.Request.Members.Select(m =>
                    UninstallCleanupManifest.Decode(trust.ReadWindows(m.CleanupManifestPath), m.CleanupManifestSha256))
                .ToArray();
            var combined = UninstallFullCleanupDraft.DecodeInventory(
                trust.ReadWindows(trust.Request.Inventory.Path), cleanup);
            // These roots cover the namespace directories, the recovery and trust capture
            // directories, the publisher, profile sources and package directories.
            var observedRoots = intentRecord.Namespaces.Select(n => n.Directory.Path)
                .Append(recovery).Append(NativeControlTrustCapture.DirectoryFor(recovery))
                .Append(publisher).Concat(combined.Data.Profiles.Select(p => p.SourcePath))
                .Concat(combined.Identity.Packages.OtherVersionDirectories)
                .Concat(combined.Identity.Packages.CurrentPackages.Select(p => p.Directory)).ToArray();
            // The journal must not sit inside any observed root, and the store must also stay
            // outside the journal directory.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, observedRoots);
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(storeDirectory,
                observedRoots.Append(directory));
            var binding = store.JournalBindingWindows();
            journal = new NativeRecoveredControlJournal(trust, copies, store, recovery, directory,
                intents, binding, requestPin, manifestPin);
            // Nulling these hands ownership to the journal, so a later failure disposes them once,
            // through journal.Dispose.
            trust = null;
            copies = null;
            store = null;
            // The root lease is the first entry in directories, which is why ObserveWindows
            // subtracts one from the directory count.
            journal.root = journal.DirectoryWindows(directory);
            journal.HoldWindows(Path.Combine(directory, "control-root.json"), binding);
            journal.RequireRootWindows();
            journal.HoldWindows(Path.Combine(directory, "control-plan.json"),
                UninstallControlOperation.PlanBytes(intents));
            var progress = UninstallControlOperation.InspectRecoveryCore(directory, intents, binding);
            journal.progress = progress.Progress;
            journal.reconciled = progress.Reconciled;
            journal.createdStep = progress.CreatedStep;
            // Each sequence appears twice in the records, so Distinct gives one lease per step
            // directory, plus one for a created but unarmed step.
            foreach (var n in RecordsCore(journal.plan, journal.progress).Select(r => r.sequence)
                .Concat(journal.createdStep is { } created ? new[] { created } : Array.Empty<int>()).Distinct())
                journal.DirectoryWindows(UninstallControlOperation.StepDirectory(directory, n));
            // For reconciled steps the outcome marker must hold the reconciled bytes, not the
            // plain outcome bytes.
            foreach (var record in RecordsCore(journal.plan, journal.progress))
                journal.HoldWindows(Path.Combine(UninstallControlOperation.StepDirectory(directory, record.sequence),
                    record.outcome ? "outcome.json" : "armed.json"),
                    record.outcome && journal.reconciled.Contains(record.sequence)
                        ? UninstallControlOperation.ReconciledMarkerBytes(journal.plan, record.sequence)
                        : UninstallControlOperation.MarkerBytes(journal.plan, record.sequence, record.outcome));
            // A late renewal opens only after all records have been re-verified, and it is checked
            // against a wider root set that includes the journal, store and versions root.
            if (renewalPath is not null)
            {
                journal.RequireRecordsWindows();
                var roots = observedRoots.Concat(new[] { directory, storeDirectory, journal.trust.Request.VersionsRoot })
                    .ToArray();
                journal.lateRenewal = NativeLateControlRenewal.OpenWindows(journal.trust, journal.copies,
                    journal.store, recovery, renewalPath, renewalPin!, roots);
                journal.owned.Add(journal.lateRenewal);
            }
            journal.RequireCurrentWindows();
            return journal;
        }
        catch
        {
            // Releases in reverse order of acquisition; once the journal exists, the other three
            // are already null.
            journal?.Dispose();
            store?.Dispose();
            copies?.Dispose();
            trust?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// The lease is added to owned before validation, so a failed validation still leaves it for
    /// Dispose to release.
    /// </summary>
    private NativeDirectoryLease DirectoryWindows(string path)
    {
        var lease = NativeDirectoryLease.AcquireWindows(new[] { path });
        owned.Add(lease);
        directories.Add((path, lease));
        WindowsPrivateDirectory.Validate(path, owner);
        return lease;
    }
    private NativeInventoryFile HoldWindows(string path, byte[] expected)
    {
        // Files are read with a 1 MiB cap; the size and the SHA-256 must both equal the expected
        // bytes.
        var held = NativeInventoryFile.OpenWindows(path, 1024L * 1024L, false);
        owned.Add(held);
        files.Add((held, expected));
        NativeRotationOriginInventory.CheckOwnerWindows(held, owner);
        Require(held.Observation.Bytes == expected.Length && held.Sha256 == UninstallPackagePhase.Hash(expected),
            "recovered_control_journal_actual_record");
        return held;
    }
    private void RequireRootWindows()
        => ControlOperationRootBindings.DecodeCore(binding, store.JournalPinWindows(), requestPin, manifestPin,
            intents, root.ObserveControlWindows(directory), owner,
            NativeUninstallPackageInventory.DirectoryOwnerWindows(directory, owner));
    /// <summary>
    /// Beyond the held items, progress is recomputed from disk and must equal the in-memory
    /// progress, reconciled set and created step. ArmWindows and OutcomeWindows update memory right
    /// after writing, so the two stay in step.
    /// </summary>
    private void RequireRecordsWindows()
    {
        foreach (var held in directories) { held.lease.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(held.path, owner); }
        foreach (var held in files)
        {
            held.file.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(held.file, owner);
            Require(held.file.Sha256 == UninstallPackagePhase.Hash(held.bytes) &&
                held.file.Observation.Bytes == held.bytes.Length, "recovered_control_journal_held_record_pin");
        }
        RequireRootWindows();
        var observed = UninstallControlOperation.InspectRecoveryCore(directory, intents, binding);
        RecordsCore(plan, observed.Progress);
        Require(observed.Progress == progress && observed.Reconciled.SequenceEqual(reconciled) &&
            observed.CreatedStep == createdStep, "recovered_control_journal_progress_changed");
    }
    /// <summary>
    /// The store, trust, copies and records are checked both before and after trust verification,
    /// so the renewed flag is recorded only when everything held also stays current around it.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        Require(!disposed, "recovered_control_journal_released");
        store.RequireCurrentWindows();
        trust.RequireCurrentWindows();
        copies.RequireCurrentWindows();
        RequireRecordsWindows();
        renewed = VerifyHeldTrustWindows(trust, copies).Renewed;
        store.RequireCurrentWindows();
        trust.RequireCurrentWindows();
        copies.RequireCurrentWindows();
        RequireRecordsWindows();
    }
    /// <summary>
    /// Accepts only this journal's own instances, compared by reference, so callers cannot verify a
    /// different trust pair.
    /// </summary>
    internal RecoveredControlTrustObservation VerifyHeldTrustWindows(
        NativeRecoveredTrustInputs actualTrust, NativeRecoveredControlInputs actualCopies)
    {
        Require(!disposed && ReferenceEquals(actualTrust, trust) && ReferenceEquals(actualCopies, copies),
            "recovered_control_journal_actual_copy_owner");
        return lateRenewal?.VerifyWindows(trust, copies) ??
            InstallationUninstallRecoveredVerification.VerifyHeldWindows(trust, copies, recovery);
    }
    internal RecoveredControlJournalObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // The file count covers all held records; the directory count leaves out the root lease.
        return new RecoveredControlJournalObservation("cylavan.recovered-control-journal-observation.v1",
            progress.PlanSha256, progress.PlannedControls, progress.RecordedOutcomes,
            progress.InterruptedStep, files.Count, directories.Count - 1, renewed,
            "SIGNED_BOUND_LOCAL_PROGRESS_NOT_NATIVE_CONFIRMATION", "NOT_ADMITTED", "NOT_GRANTED",
            "NOT_CONFIRMED", "NOT_GRANTED");
    }
    internal (NativeRecoveredTrustInputs Trust, NativeRecoveredControlInputs Copies,
        ControlRemovalIntents Controls, ControlOperationPlan Plan, ControlOperationObservation CleanupResult)
        ControlMaterialWindows(string expectedRecovery, string expectedRequestPin, string expectedManifestPin)
    {
        RequireCurrentWindows();
        Require(InstallationProfileCatalogStore.Paths.Equals(recovery, expectedRecovery) &&
            requestPin == expectedRequestPin && manifestPin == expectedManifestPin,
            "residual_controls_actual_journal_input_binding");
        return (trust, copies, NativeRecoveredControlInputs.IntentsCore(intents, trust.Request),
            plan, progress);
    }
    /// <summary>
    /// Binds at most once: a second call fails because recoveryIO is already set. The reconciled
    /// array is copied so callers cannot change the journal's state.
    /// </summary>
    internal ControlRecoveryProgress BindRecoveryWindows(NativeControlResumeIO io,
        NativeRecoveredControlHandoff session)
    {
        RequireCurrentWindows();
        Require(recoveryIO is null && io.OwnsWindows(this, session),
            "control_recovery_actual_journal_owner");
        session.RequireRecoveryJournalWindows(this);
        recoveryIO = io;
        recoverySession = session;
        return new ControlRecoveryProgress(progress, reconciled.ToArray(), createdStep);
    }
    internal ControlOperationPlan RecoveryPlanWindows(NativeControlResumeIO io)
    {
        RequireRecoveryWindows(io);
        return plan;
    }
    private void RequireRecoveryWindows(NativeControlResumeIO io)
    {
        Require(ReferenceEquals(recoveryIO, io) && recoverySession is not null &&
            io.OwnsWindows(this, recoverySession), "control_recovery_bound_owner_required");
        RequireCurrentWindows();
        recoverySession.RequireRecoveryJournalWindows(this);
    }
    /// <summary>
    /// Only the currently interrupted step can be looked up, and its armed marker must already be
    /// held. When expected is given, it must be that same held instance.
    /// </summary>
    internal NativeInventoryFile RequireArmWindows(NativeControlResumeIO io, ControlOperationStep step,
        NativeInventoryFile? expected = null)
    {
        RequireRecoveryWindows(io);
        Require(step.Sequence == progress.InterruptedStep && step == plan.Steps[step.Sequence - 1],
            "control_recovery_actual_next_arm");
        var held = files.Single(p => InstallationProfileCatalogStore.Paths.Equals(
            p.file.Observation.Path, Path.Combine(UninstallControlOperation.StepDirectory(directory, step.Sequence),
                "armed.json"))).file;
        Require(expected is null || ReferenceEquals(expected, held), "control_recovery_actual_arm_reference");
        return held;
    }
    /// <summary>
    /// Arming is allowed only when no step is interrupted and the step is the one after the last
    /// recorded outcome. Any failure disposes the whole journal, so it cannot be used again.
    /// </summary>
    internal NativeInventoryFile ArmWindows(NativeControlResumeIO io, ControlOperationStep step,
        Action? afterCreated = null)
    {
        RequireRecoveryWindows(io);
        Require(progress.InterruptedStep is null && step.Sequence == progress.RecordedOutcomes + 1 &&
            step == plan.Steps[step.Sequence - 1], "control_recovery_no_unresolved_predecessor");
        try
        {
            var directory = UninstallControlOperation.StepDirectory(this.directory, step.Sequence);
            // If recovery found an already created directory, it is reused; otherwise one is
            // created, leased and recorded before the callback runs between two full checks.
            if (createdStep is null)
            {
                UserPrivateDirectory.CreateWindows(directory, true);
                DirectoryWindows(directory);
                createdStep = step.Sequence;
                RequireRecoveryWindows(io);
                afterCreated?.Invoke();
                RequireRecoveryWindows(io);
            }
            Require(createdStep == step.Sequence, "control_recovery_exact_owned_created_step");
            var bytes = UninstallControlOperation.MarkerBytes(plan, step.Sequence, false);
            UninstallSingleDataRemoval.Save(Path.Combine(directory, "armed.json"), bytes);
            var held = HoldWindows(Path.Combine(directory, "armed.json"), bytes);
            // Clearing createdStep and setting InterruptedStep together matches what
            // InspectRecoveryCore reads once armed.json exists.
            createdStep = null;
            progress = progress with { InterruptedStep = step.Sequence };
            RequireRecoveryWindows(io);
            return held;
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// The arm must be the held marker of the interrupted step, and io must accept the outcome
    /// before anything is written.
    /// </summary>
    internal void OutcomeWindows(NativeControlResumeIO io, ControlOperationStep step,
        NativeInventoryFile arm, bool absenceReconciled)
    {
        RequireArmWindows(io, step, arm);
        io.RequireOutcomeWindows(step, arm, absenceReconciled);
        try
        {
            var bytes = absenceReconciled
                ? UninstallControlOperation.ReconciledMarkerBytes(plan, step.Sequence)
                : UninstallControlOperation.MarkerBytes(plan, step.Sequence, true);
            var path = Path.Combine(UninstallControlOperation.StepDirectory(directory, step.Sequence), "outcome.json");
            UninstallSingleDataRemoval.Save(path, bytes);
            HoldWindows(path, bytes);
            if (absenceReconciled)
                reconciled = reconciled.Append(step.Sequence).ToArray();
            // For example, RecordedOutcomes 2 with InterruptedStep 3 becomes RecordedOutcomes 3
            // with no interrupted step, so step 4 can then be armed.
            progress = progress with { RecordedOutcomes = step.Sequence, InterruptedStep = null };
            RequireRecoveryWindows(io);
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    internal ControlRecoveryProgress RecoveryProgressWindows(NativeControlResumeIO io)
    {
        RequireRecoveryWindows(io);
        return new ControlRecoveryProgress(progress, reconciled.ToArray(), createdStep);
    }
    /// <summary>
    /// Idempotent: the flag is set first, so a repeated call, or one made during release, does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (var i = owned.Count - 1; i >= 0; i--) owned[i].Dispose();
    }
}
/// <summary>
/// Each entry point opens a journal, takes one observation and disposes it through using, so no
/// lease or held file outlives the call.
/// </summary>
public static class InstallationUninstallRecoveredControlJournal
{
    public static RecoveredControlJournalObservation InspectLateWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory,
        byte[] publicKey, string signerPin, string renewalPath, string renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("late_control_renewal_requires_native_windows");
        using var journal = NativeRecoveredControlJournal.OpenLateWindows(
            recovery, publisher, requestPin, manifestPin, directory, storeDirectory, publicKey,
            signerPin, renewalPath, renewalPin);
        return journal.ObserveWindows();
    }
    public static RecoveredControlJournalObservation InspectWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory,
        byte[] publicKey, string signerPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("recovered_control_journal_requires_native_windows");
        using var journal = NativeRecoveredControlJournal.OpenWindows(
            recovery, publisher, requestPin, manifestPin, directory, storeDirectory, publicKey, signerPin);
        return journal.ObserveWindows();
    }
}
