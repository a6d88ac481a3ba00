/*
 * Opens a recovered uninstall package frame on Windows, takes delete holders on its control files,
 * and then checks each step of a control-file removal against one bound plan. The frame and
 * holders are re-validated before and after each action. Callers open a handoff through
 * OpenWindows or one of the residual openers. They then bind either a normal operation or a
 * residual recovery and call the step methods strictly in plan sequence. Progress counters advance
 * only after a holder is confirmed absent. Dispose releases the frame, and after that every check
 * throws.
 */
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>
/// Owns the package frame and the holders acquired from it. Normal mode uses operation, plan and
/// removed. Residual mode uses the recovery fields; residual is set only when the handoff is opened
/// through the residual path.
/// </summary>
sealed class NativeRecoveredControlHandoff : IDisposable
{
    /// <summary>
    /// Owned by this handoff and disposed in Dispose; every public action re-checks it through
    /// RequireCurrentWindows.
    /// </summary>
    readonly NativeRecoveredPackageFrame frame;
    /// <summary>
    /// Fixed at open. A step finds its holder by matching Inventory.Observation to the step's
    /// control file.
    /// </summary>
    readonly NativeRemovalInventoryFile[] holders;
    readonly bool renewed, residual;
    readonly int deferred;
    readonly string pin;
    bool disposed;
    /// <summary>
    /// Set once by BindOperationWindows; while these are null, every normal step check throws.
    /// </summary>
    NativeControlOperationIO? operation;
    ControlOperationPlan? plan;
    /// <summary>
    /// Count of confirmed normal removals, so the next permitted sequence is removed + 1.
    /// </summary>
    int removed;
    NativeControlResumeIO? recoveryIO;
    ControlOperationPlan? recoveryPlan;
    /// <summary>
    /// Next permitted recovery sequence, seeded from the recorded outcomes when recovery is bound.
    /// </summary>
    int recoveryNext;
    /// <summary>
    /// Counts only actual deletes; reconciled absences advance recoveryNext without touching this
    /// counter.
    /// </summary>
    int recoveryRemoved;
    bool recoveryAdvanced;
    NativeRecoveredControlHandoff(NativeRecoveredPackageFrame frame, NativeRemovalInventoryFile[] holders,
        string pin, bool renewed, int deferred, bool residual = false)
    {
        this.frame = frame; this.holders = holders; this.pin = pin;
        this.renewed = renewed; this.deferred = deferred; this.residual = residual;
    }
    /// <summary>
    /// Shapes the document first. It rejects an empty candidate set, any ineligible candidate, any
    /// eligible deferred row, the uninstall fence role, and any path ending in
    /// ".uninstall-pending". The rows come back sorted by path with the catalog comparer, which
    /// gives one stable order to build a plan from.
    /// </summary>
    internal static InventoryControlFile[] SelectedCore(ControlRemovalIntents document)
    {
        NativeRecoveredControlFrame.ShapeCore(document);
        InventoryControlFile[] rows = document.Candidates;
        if (rows.Length == 0 || !rows.All(UninstallControlIntents.Eligible)
            || document.Deferred.Any(UninstallControlIntents.Eligible)
            || rows.Any(c => c.Role == "INSTALLATION_UNINSTALL_FENCE"
                || c.File.Path.EndsWith(".uninstall-pending", StringComparison.Ordinal)))
            throw new InvalidDataException("control_handoff_exact_semantic_candidate_partition");
        return rows.OrderBy(c => c.File.Path, InstallationProfileCatalogStore.Paths).ToArray();
    }
    /// <summary>
    /// True only for the three lock roles named here; every other role is non-exclusive.
    /// </summary>
    internal static bool ExclusiveCore(InventoryControlFile row)
        => row.Role is "INSTALLATION_CATALOG_LOCK" or "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK";
    /// <summary>
    /// Absences must be distinct, and each must equal a selected row's file. The result keeps the
    /// sorted selection minus those files. Example: selected A, B, C with absent B gives A, C;
    /// absent D, or B listed twice, throws.
    /// </summary>
    internal static InventoryControlFile[] ResidualSelectedCore(ControlRemovalIntents document,
        InventoryDataFile[] absent)
    {
        InventoryControlFile[] selected = SelectedCore(document);
        if (absent.Distinct().Count() != absent.Length || absent.Any(f =>
            !selected.Any(s => s.File == f)))
            throw new InvalidDataException("residual_handoff_exact_selected_original_absences");
        return [.. selected.Where(s => !absent.Contains(s.File))];
    }
    /// <summary>
    /// Exact tuple equality; any differing field counts as a different file.
    /// </summary>
    internal static void MatchCore(InventoryControlFile expected, InventoryDataFile actual)
    {
        if (expected.File != actual) throw new InvalidDataException("control_handoff_actual_original_tuple_required");
    }
    /// <summary>
    /// Shows the ownership hand-off. Until the handoff object exists, a failure disposes the frame
    /// here. Once the handoff exists, its own Dispose releases the frame if the first validation
    /// fails.
    /// </summary>
    internal static NativeRecoveredControlHandoff OpenWindows(string recoveryDirectory,
        string publisherDirectory, string requestPin, string manifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_handoff_requires_native_windows");
        NativeRecoveredPackageFrame? outer = null;
        try
        {
            outer = NativeRecoveredPackageFrame.OpenWindows(recoveryDirectory, publisherDirectory,
                requestPin, manifestPin);
            (NativeRemovalInventoryFile[] rows, bool renewed, int deferred) =
                outer.ControlFrame.AcquireRemovalHoldersWindows(outer);
            var result = new NativeRecoveredControlHandoff(outer, rows, requestPin, renewed,
                deferred);
            // Clearing the local means the outer catch cannot dispose a frame the handoff now
            // owns.
            outer = null;
            try { result.RequireCurrentWindows(); return result; }
            catch { result.Dispose(); throw; }
        }
        catch { outer?.Dispose(); throw; }
    }
    /// <summary>
    /// Throws once disposed. Checking the frame both before and after the holder check means a
    /// change during that check is still caught.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        if (disposed) throw new InvalidDataException("control_handoff_released");
        frame.RequireCurrentWindows();
        frame.ControlFrame.RequireRemovalHoldersWindows(frame, holders);
        frame.RequireCurrentWindows();
    }
    internal static NativeRecoveredControlHandoff OpenResidualWindows(string recovery,
        string publisher, string requestPin, string manifestPin, string directory,
        string storeDirectory, byte[] publicKey, string signerPin)
        => OpenResidualCoreWindows(recovery, publisher, requestPin, manifestPin, directory,
            storeDirectory, publicKey, signerPin, null, null);
    /// <summary>
    /// Validates the renewal path and pin up front and discards the results, so malformed renewal
    /// input fails before any journal or frame is opened.
    /// </summary>
    internal static NativeRecoveredControlHandoff OpenResidualLateWindows(string recovery,
        string publisher, string requestPin, string manifestPin, string directory,
        string storeDirectory, byte[] publicKey, string signerPin, string renewalPath,
        string renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("late_control_renewal_requires_native_windows");
        _ = InstallationProfileCatalogStore.PathValue(renewalPath);
        _ = ControlOperationRootBindings.PinCore(renewalPin);
        return OpenResidualCoreWindows(recovery, publisher, requestPin, manifestPin, directory,
            storeDirectory, publicKey, signerPin, renewalPath, renewalPin);
    }
    static NativeRecoveredControlHandoff OpenResidualCoreWindows(string recovery,
        string publisher, string requestPin, string manifestPin, string directory,
        string storeDirectory, byte[] publicKey, string signerPin, string? renewalPath,
        string? renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("residual_control_handoff_requires_native_windows");
        NativeRecoveredControlJournal? journal = null;
        NativeRecoveredPackageFrame? outer = null;
        try
        {
            // A null renewal path selects the ordinary journal open; otherwise the late open
            // receives the renewal path and pin.
            journal = renewalPath == null
                ? NativeRecoveredControlJournal.OpenWindows(recovery, publisher, requestPin,
                    manifestPin, directory, storeDirectory, publicKey, signerPin)
                : NativeRecoveredControlJournal.OpenLateWindows(recovery, publisher, requestPin,
                    manifestPin, directory, storeDirectory, publicKey, signerPin, renewalPath!,
                    renewalPin!);
            outer = NativeRecoveredPackageFrame.OpenResidualWindows(recovery, publisher,
                requestPin, manifestPin, journal);
            // The journal has been passed to the frame, so the catch below disposes it only when
            // the frame was never created.
            journal = null;
            (NativeRemovalInventoryFile[] rows, bool renewed, int deferred) =
                outer.ControlFrame.AcquireResidualRemovalHoldersWindows(outer);
            var result = new NativeRecoveredControlHandoff(outer, rows, requestPin,
                renewed, deferred, true);
            outer = null;
            try { result.RequireCurrentWindows(); return result; }
            catch { result.Dispose(); throw; }
        }
        catch { outer?.Dispose(); journal?.Dispose(); throw; }
    }
    internal (InstallationUninstallRequest Request, ControlRemovalIntents Controls)
        OperationMaterialWindows()
    {
        RequireCurrentWindows();
        return frame.ControlFrame.OperationMaterialWindows();
    }
    internal (InstallationUninstallRequest Request, UninstallCombinedInventory Inventory,
        byte[] ControlBytes, bool LaterProofRenewed) PackageMaterialWindows()
    {
        RequireCurrentWindows();
        return frame.ControlFrame.PackageMaterialWindows();
    }
    /// <summary>
    /// Allowed only in non-residual mode and only once. The expected plan must serialize to exactly
    /// the bytes that PlanBytes derives from the current controls document, so any drift in the
    /// document rejects the binding.
    /// </summary>
    internal void BindOperationWindows(NativeControlOperationIO value, ControlOperationPlan expected)
    {
        RequireCurrentWindows();
        if (residual) throw new InvalidDataException("residual_control_recovery_io_required");
        if (operation != null) throw new InvalidDataException("control_operation_already_bound");
        (_, ControlRemovalIntents document) = OperationMaterialWindows();
        byte[] current = UninstallControlOperation.PlanBytes(
            JsonSerializer.SerializeToUtf8Bytes(document));
        if (!JsonSerializer.SerializeToUtf8Bytes(expected).SequenceEqual(current))
            throw new InvalidDataException("control_operation_exact_independent_plan");
        operation = value; plan = expected;
    }
    /// <summary>
    /// Permits only the next unconfirmed step. The IO must be the bound one and the sequence must
    /// equal removed + 1 and lie within the plan. The step must equal the plan entry, and the
    /// holder must be one of this handoff's own instances (by reference), match the step's file and
    /// not be confirmed yet. Example: after two removals only sequence 3 passes. The arm check and
    /// the parent lookup follow.
    /// </summary>
    internal string RequireStepWindows(NativeControlOperationIO value,
        ControlOperationStep step, NativeRemovalInventoryFile holder, NativeInventoryFile armed)
    {
        RequireCurrentWindows();
        if (!ReferenceEquals(operation, value) || plan == null
            || step.Sequence != removed + 1 || step.Sequence > plan.Steps.Length
            || step != plan.Steps[step.Sequence - 1]
            || !holders.Any(h => ReferenceEquals(h, holder))
            || holder.Inventory.Observation != step.Control.File || holder.RemovalConfirmed)
            throw new InvalidDataException("control_operation_actual_next_holder_required");
        value.RequireArmedWindows(this, step, armed);
        return frame.ControlFrame.RequireRemovalParentWindows(holder);
    }
    internal string RequireParentWindows(NativeRemovalInventoryFile holder)
        => frame.ControlFrame.RequireRemovalParentWindows(holder);
    /// <summary>
    /// Single throws if no holder, or more than one, matches the step's file.
    /// </summary>
    internal void RemoveNextWindows(NativeControlOperationIO value, ControlOperationStep step,
        NativeInventoryFile armed)
    {
        NativeRemovalInventoryFile holder = holders.Single(h => h.Inventory.Observation == step.Control.File);
        RequireStepWindows(value, step, holder, armed);
        holder.RemoveMatchedControlWindows(this, value, step, armed);
        holder.RequireConfirmedAbsentWindows();
        // Incremented only after absence is confirmed, so a removal that throws leaves the
        // expected sequence unchanged.
        removed++;
        RequireCurrentWindows();
    }
    /// <summary>
    /// Accepts only the most recently removed step (sequence equals removed) and re-checks its
    /// parent and its confirmed absence.
    /// </summary>
    internal void RequireConfirmedStepWindows(NativeControlOperationIO value,
        ControlOperationStep step)
    {
        RequireCurrentWindows();
        if (!ReferenceEquals(value, operation) || plan == null || step.Sequence != removed
            || step != plan.Steps[removed - 1])
            throw new InvalidDataException("control_operation_actual_confirmation_required");
        NativeRemovalInventoryFile holder = holders.Single(h => h.Inventory.Observation == step.Control.File);
        RequireParentWindows(holder);
        holder.RequireConfirmedAbsentWindows();
    }
    /// <summary>
    /// Residual mode only; returns the journal that the control frame holds for this frame.
    /// </summary>
    internal NativeRecoveredControlJournal RecoveryJournalWindows()
    {
        RequireCurrentWindows();
        if (!residual)
            throw new InvalidDataException("control_recovery_residual_mode_required");
        return frame.ControlFrame.RecoveryJournalWindows(frame);
    }
    internal void RequireRecoveryJournalWindows(NativeRecoveredControlJournal journal)
    {
        if (!ReferenceEquals(RecoveryJournalWindows(), journal))
            throw new InvalidDataException("control_recovery_actual_journal_required");
    }
    /// <summary>
    /// Reference equality with the frame's journal also enforces residual mode through
    /// RecoveryJournalWindows. The binding is single, and the IO must report ownership of both the
    /// journal and this handoff.
    /// </summary>
    internal void BindRecoveryWindows(NativeControlResumeIO io,
        NativeRecoveredControlJournal journal, ControlOperationPlan expected,
        ControlRecoveryProgress progress)
    {
        RequireRecoveryJournalWindows(journal);
        if (recoveryIO != null || !io.OwnsWindows(journal, this))
            throw new InvalidDataException("control_recovery_single_actual_owner");
        (_, ControlRemovalIntents document) = OperationMaterialWindows();
        byte[] current = UninstallControlOperation.PlanBytes(
            JsonSerializer.SerializeToUtf8Bytes(document));
        // Same byte-for-byte plan comparison as in normal binding; the recorded progress is then
        // validated against the plan before any state is stored.
        if (!JsonSerializer.SerializeToUtf8Bytes(expected).SequenceEqual(current))
            throw new InvalidDataException("control_recovery_exact_original_plan");
        NativeControlResumeIO.PlanCore(expected, progress, false);
        recoveryIO = io;
        recoveryPlan = expected;
        // Example: three recorded outcomes make sequence 4 the first step recovery may act on.
        recoveryNext = progress.Progress.RecordedOutcomes + 1;
    }
    /// <summary>
    /// Shared guard for recovery calls: the IO must be the bound one, and the step must lie in
    /// 1..Steps.Length and equal the plan's entry at that position.
    /// </summary>
    void RequireRecoveryOwnerWindows(NativeControlResumeIO io, ControlOperationStep step)
    {
        RequireCurrentWindows();
        if (!ReferenceEquals(recoveryIO, io) || recoveryPlan == null
            || step.Sequence < 1 || step.Sequence > recoveryPlan.Steps.Length
            || step != recoveryPlan.Steps[step.Sequence - 1])
            throw new InvalidDataException("control_recovery_actual_bound_step_required");
    }
    internal string RequireRecoveryStepWindows(NativeControlResumeIO io,
        ControlOperationStep step, NativeRemovalInventoryFile holder, NativeInventoryFile arm)
    {
        RequireRecoveryOwnerWindows(io, step);
        // Same next-step and own-holder rules as in normal mode, but measured against recoveryNext
        // instead of removed.
        if (step.Sequence != recoveryNext || !holders.Any(h => ReferenceEquals(h, holder))
            || holder.Inventory.Observation != step.Control.File || holder.RemovalConfirmed)
            throw new InvalidDataException("control_recovery_actual_next_original_holder");
        io.RequireActiveArmWindows(this, step, arm);
        return frame.ControlFrame.RequireRemovalParentWindows(holder);
    }
    internal void RemoveRecoveryWindows(NativeControlResumeIO io, ControlOperationStep step,
        NativeInventoryFile arm)
    {
        RequireRecoveryOwnerWindows(io, step);
        NativeRemovalInventoryFile holder = holders.Single(h => h.Inventory.Observation == step.Control.File);
        RequireRecoveryStepWindows(io, step, holder, arm);
        holder.RemoveMatchedControlRecoveryWindows(this, io, step, arm);
        holder.RequireConfirmedAbsentWindows();
        // All three updates happen only after confirmed absence; recoveryAdvanced also feeds the
        // residual observation text.
        recoveryNext++; recoveryRemoved++; recoveryAdvanced = true;
        RequireCurrentWindows();
    }
    internal void RequireRecoveryOutcomeWindows(NativeControlResumeIO io,
        ControlOperationStep step, bool reconciled)
    {
        RequireRecoveryOwnerWindows(io, step);
        // A reconciled outcome is for a step with no holder in this handoff. Its absence must be
        // proven as an interrupted removal by the control frame, never inferred from a missing
        // holder alone.
        if (reconciled)
        {
            if (step.Sequence != recoveryNext || holders.Any(h => h.Inventory.Observation == step.Control.File))
                throw new InvalidDataException("control_recovery_no_fake_absent_holder");
            frame.ControlFrame.RequireInterruptedAbsenceWindows(frame, step);
            return;
        }
        // A non-reconciled outcome must concern the step just advanced past, whose holder is then
        // re-checked as confirmed absent.
        if (step.Sequence != recoveryNext - 1)
            throw new InvalidDataException("control_recovery_actual_confirmation_sequence");
        NativeRemovalInventoryFile holder = holders.Single(h => h.Inventory.Observation == step.Control.File);
        RequireParentWindows(holder);
        holder.RequireConfirmedAbsentWindows();
    }
    /// <summary>
    /// Returns false when a holder exists for the step. Otherwise it runs the reconciled check,
    /// which throws rather than returning false if the absence is not proven.
    /// </summary>
    internal bool InterruptedAbsentWindows(NativeControlResumeIO io,
        ControlOperationStep step)
    {
        RequireRecoveryOwnerWindows(io, step);
        if (holders.Any(h => h.Inventory.Observation == step.Control.File)) return false;
        RequireRecoveryOutcomeWindows(io, step, true);
        return true;
    }
    /// <summary>
    /// Advances past an interrupted absence without incrementing recoveryRemoved, so observations
    /// count only real deletes.
    /// </summary>
    internal void AdvanceReconciledWindows(NativeControlResumeIO io,
        ControlOperationStep step)
    {
        RequireRecoveryOutcomeWindows(io, step, true);
        recoveryNext++; recoveryAdvanced = true;
        RequireCurrentWindows();
    }
    /// <summary>
    /// Reports unconfirmed holders and mode flags. The wording switches once any removal has
    /// happened in either mode; for example, one recovery removal with no normal removals selects
    /// the second string.
    /// </summary>
    internal RecoveredControlHandoffObservation ObserveWindows()
    {
        RequireCurrentWindows();
        return new RecoveredControlHandoffObservation(
            "cylavan.recovered-control-handoff-observation.v1", pin,
            holders.Count(h => !h.RemovalConfirmed), frame.ControlFrame.ExclusiveRemovalHolders,
            deferred, renewed,
            (removed + recoveryRemoved == 0
                ? "ACTUAL_DELETE_HOLDERS_WITH_FULL_CURRENT_RESOURCE_STOP_FENCES_NO_DISPOSITION"
                : "ACTUAL_CONTROL_REMOVALS_WITH_CURRENT_RESIDUAL_RESOURCE_STOP_FENCES_NO_WHOLE_COMPLETION"),
            "NOT_ADMITTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
    /// <summary>
    /// Wraps the normal observation with the frame's residual view; the wording depends on whether
    /// recovery advanced at all.
    /// </summary>
    internal ResidualControlHandoffObservation ObserveResidualWindows()
    {
        RequireCurrentWindows();
        if (!residual)
            throw new InvalidDataException("residual_control_handoff_mode_required");
        return new ResidualControlHandoffObservation(ObserveWindows(),
            frame.ControlFrame.ObserveResidualWindows(frame),
            recoveryAdvanced
                ? "ACTUAL_RESIDUAL_RECOVERY_ADVANCED_NO_WHOLE_COMPLETION"
                : "ACTUAL_REMAINING_DELETE_HOLDERS_NO_DISPOSITION_OR_RESUME",
            "NOT_RECREATED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
    /// <summary>
    /// Idempotent. The flag is set before the frame is released, so later checks throw even if
    /// releasing the frame throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        frame.Dispose();
    }
}
public static class InstallationUninstallRecoveredControlHandoff
{
    public static RecoveredControlHandoffObservation InspectWindows(string recoveryDirectory,
        string publisherDirectory, string requestPin, string manifestPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("control_handoff_requires_native_windows");
        // The using block releases the frame whether observation succeeds or throws.
        using var handoff = NativeRecoveredControlHandoff.OpenWindows(recoveryDirectory,
            publisherDirectory, requestPin, manifestPin);
        return handoff.ObserveWindows();
    }
}
public static class InstallationUninstallResidualControlHandoff
{
    public static ResidualControlHandoffObservation InspectWindows(string recovery,
        string publisher, string requestPin, string manifestPin, string directory,
        string storeDirectory, byte[] publicKey, string signerPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("residual_control_handoff_requires_native_windows");
        // Opens without a late renewal and returns only the residual observation; the handoff is
        // disposed on return.
        using var handoff = NativeRecoveredControlHandoff.OpenResidualWindows(recovery,
            publisher, requestPin, manifestPin, directory, storeDirectory, publicKey, signerPin);
        return handoff.ObserveResidualWindows();
    }
}
