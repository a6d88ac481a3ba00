/*
 * Resumes an interrupted control operation plan on native Windows. OpenCoreWindows opens a
 * residual or late-renewal handoff, takes its recovery journal, and binds both to the new
 * instance, capturing the starting progress and plan. ApplyWindows then walks the steps PlanCore
 * returns for that progress: it arms each step, removes it through the handoff unless an
 * interrupted step is already absent, and records the outcome in the journal. CurrentWindows runs
 * around nearly every call to confirm the instance is live and the journal and handoff are still
 * current. The receipt's fixed status strings state what recovery did not do.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CylaVan.Installer;

/// <summary>
/// Journal progress as read back by RecoveryProgressWindows; BoundaryCore accepts a non-null
/// CreatedStep only at the Created boundary and requires it null at every other boundary.
/// </summary>
internal sealed record ControlRecoveryProgress(
    ControlOperationObservation Progress,
    int[] Reconciled,
    int? CreatedStep = null);

/// <summary>
/// Prior counts come from the progress at the start of ApplyWindows, the InSession counts from its
/// loop, and the last four strings are constants set by ApplyWindows.
/// </summary>
public sealed record ControlRecoveryReceipt(
    string Protocol,
    string PlanSha256,
    int PriorLocalOutcomes,
    int PriorReconciledOutcomes,
    int RemovedInSession,
    int ReconciledInSession,
    int RecordedLocalOutcomes,
    int PreservedDeferredControls,
    bool Renewed,
    string Status,
    string OriginalKernelConfirmation,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

internal sealed partial class NativeControlResumeIO : IDisposable
{
    private readonly NativeRecoveredControlHandoff session;
    private readonly NativeRecoveredControlJournal journal;
    /// <summary>
    /// plan and initial are set once by OpenCoreWindows after construction, which is why later code
    /// reads them with the null-forgiving operator.
    /// </summary>
    private ControlOperationPlan? plan;
    private ControlRecoveryProgress? initial;
    /// <summary>
    /// The arm and step being processed, kept so RequireActiveArmWindows can match callbacks
    /// against them; both are cleared once the step's outcome is recorded.
    /// </summary>
    private NativeInventoryFile? active;
    private ControlOperationStep? activeStep;
    private bool disposed;
    private NativeControlResumeIO(
        NativeRecoveredControlHandoff session,
        NativeRecoveredControlJournal journal)
    {
        this.session = session;
        this.journal = journal;
    }
    /// <summary>
    /// Failures surface as InvalidDataException with the given code as the message.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    /// <summary>
    /// Ownership is by reference identity with the exact journal and handoff instances, and ends
    /// once disposed.
    /// </summary>
    internal bool OwnsWindows(
        NativeRecoveredControlJournal actual,
        NativeRecoveredControlHandoff owner) =>
        !disposed && ReferenceEquals(actual, journal) &&
        ReferenceEquals(owner, session);
    /// <summary>
    /// Checks that journal progress sits exactly at the given boundary for a step; for step 3,
    /// Armed needs InterruptedStep 3 with 2 outcomes recorded, while OutcomeRecorded needs 3
    /// recorded and nothing interrupted.
    /// </summary>
    internal static void BoundaryCore(
        ControlOperationPlan plan,
        ControlRecoveryProgress state,
        ControlOperationStep step,
        ControlResumeBoundary boundary)
    {
        PlanCore(plan, state, false);
        // Sequences are 1-based, and the step must equal the plan's element at that position, not
        // just carry a valid number.
        Require(
            step.Sequence >= 1 &&
            step.Sequence <= plan.Steps.Length &&
            step == plan.Steps[step.Sequence - 1],
            "control_resume_boundary_original_step");
        var created = boundary == ControlResumeBoundary.Created &&
            state.CreatedStep == step.Sequence &&
            state.Progress.InterruptedStep is null &&
            state.Progress.RecordedOutcomes == step.Sequence - 1;
        bool exact;
        switch (boundary)
        {
            case ControlResumeBoundary.Created:
                exact = created;
                break;
            // Both boundaries expect the step marked interrupted with its outcome not yet
            // recorded, so they pass or fail on the same progress.
            case ControlResumeBoundary.KernelConfirmed:
            case ControlResumeBoundary.Armed:
                exact = state.CreatedStep is null &&
                    state.Progress.InterruptedStep == step.Sequence &&
                    state.Progress.RecordedOutcomes == step.Sequence - 1;
                break;
            case ControlResumeBoundary.OutcomeRecorded:
                exact = state.CreatedStep is null &&
                    state.Progress.InterruptedStep is null &&
                    state.Progress.RecordedOutcomes == step.Sequence;
                break;
            default:
                exact = false;
                break;
        }
        Require(exact, "control_resume_boundary_exact_progress");
    }
    /// <summary>
    /// Does nothing without a checkpoint; otherwise it verifies exact progress before handing
    /// control to the callback and rechecks currency afterwards, because the callback runs outside
    /// this class.
    /// </summary>
    private void BoundaryWindows(
        ControlOperationStep step,
        ControlResumeBoundary boundary,
        Action<ControlResumeBoundary, ControlOperationStep>? checkpoint)
    {
        if (checkpoint is null) return;
        CurrentWindows();
        BoundaryCore(plan!, journal.RecoveryProgressWindows(this), step, boundary);
        // At Created the handoff must also accept the step for a non-reconciled outcome before the
        // checkpoint sees it.
        if (boundary == ControlResumeBoundary.Created)
            session.RequireRecoveryOutcomeWindows(this, step, false);
        checkpoint(boundary, step);
        CurrentWindows();
    }
    internal static NativeControlResumeIO OpenWindows(
        string recovery,
        string publisher,
        string requestPin,
        string manifestPin,
        string directory,
        string storeDirectory,
        byte[] publicKey,
        string signerPin) =>
        OpenCoreWindows(
            recovery, publisher, requestPin, manifestPin, directory, storeDirectory,
            publicKey, signerPin, null, null);
    internal static NativeControlResumeIO OpenLateWindows(
        string recovery,
        string publisher,
        string requestPin,
        string manifestPin,
        string directory,
        string storeDirectory,
        byte[] publicKey,
        string signerPin,
        string renewalPath,
        string renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "late_control_renewal_requires_native_windows");
        // The renewal path and pin are validated and discarded so that malformed values fail
        // before any handoff is opened.
        _ = InstallationProfileCatalogStore.PathValue(renewalPath);
        _ = ControlOperationRootBindings.PinCore(renewalPin);
        return OpenCoreWindows(
            recovery, publisher, requestPin, manifestPin, directory, storeDirectory,
            publicKey, signerPin, renewalPath, renewalPin);
    }
    private static NativeControlResumeIO OpenCoreWindows(
        string recovery,
        string publisher,
        string requestPin,
        string manifestPin,
        string directory,
        string storeDirectory,
        byte[] publicKey,
        string signerPin,
        string? renewalPath,
        string? renewalPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "control_recovery_io_requires_native_windows");
        NativeRecoveredControlHandoff? opened = null;
        NativeControlResumeIO? io = null;
        try
        {
            // A null renewalPath selects the residual open; OpenLateWindows supplies renewalPin
            // alongside renewalPath.
            opened = renewalPath is null
                ? NativeRecoveredControlHandoff.OpenResidualWindows(
                    recovery, publisher, requestPin, manifestPin, directory,
                    storeDirectory, publicKey, signerPin)
                : NativeRecoveredControlHandoff.OpenResidualLateWindows(
                    recovery, publisher, requestPin, manifestPin, directory,
                    storeDirectory, publicKey, signerPin, renewalPath, renewalPin!);
            var journal = opened.RecoveryJournalWindows();
            io = new NativeControlResumeIO(opened, journal);
            // Ownership of the handoff passes to io here, so the catch block disposes it only
            // through io.Dispose and not twice.
            opened = null;
            // Order matters: the journal binding yields the initial progress, the plan is read
            // next, and the handoff binding needs both.
            io.initial = journal.BindRecoveryWindows(io, io.session);
            io.plan = journal.RecoveryPlanWindows(io);
            io.session.BindRecoveryWindows(io, journal, io.plan, io.initial);
            io.CurrentWindows();
            return io;
        }
        catch
        {
            io?.Dispose();
            opened?.Dispose();
            throw;
        }
    }
    private void CurrentWindows()
    {
        // Checks run from this instance outward: not disposed, the handoff still holds this
        // journal, then each side is current.
        Require(!disposed, "control_recovery_io_released");
        session.RequireRecoveryJournalWindows(journal);
        journal.RequireCurrentWindows();
        session.RequireCurrentWindows();
    }
    internal void RequireActiveArmWindows(
        NativeRecoveredControlHandoff owner,
        ControlOperationStep step,
        NativeInventoryFile arm)
    {
        // The caller must name this handoff, the same arm instance held in active, and the step
        // being processed.
        Require(ReferenceEquals(owner, session) &&
            ReferenceEquals(active, arm) && activeStep == step,
            "control_recovery_active_arm_owner");
        CurrentWindows();
        journal.RequireArmWindows(this, step, arm);
        CurrentWindows();
    }
    internal void RequireOutcomeWindows(
        ControlOperationStep step,
        NativeInventoryFile arm,
        bool reconciled)
    {
        RequireActiveArmWindows(session, step, arm);
        session.RequireRecoveryOutcomeWindows(this, step, reconciled);
        CurrentWindows();
    }
    internal ControlRecoveryReceipt ApplyWindows(
        Action<ControlOperationStep>? afterKernelConfirmation = null,
        Action<ControlResumeBoundary, ControlOperationStep>? checkpoint = null)
    {
        CurrentWindows();
        var state = journal.RecoveryProgressWindows(this);
        // Progress must be exactly what was captured at open, so any journal change in between
        // aborts before work starts.
        Require(state.Progress == initial!.Progress &&
            state.Reconciled.SequenceEqual(initial.Reconciled) &&
            state.CreatedStep == initial.CreatedStep,
            "control_recovery_original_start_unchanged");
        var removed = 0;
        var reconciled = 0;
        foreach (var step in PlanCore(plan!, state, false))
        {
            CurrentWindows();
            var current = journal.RecoveryProgressWindows(this);
            // Steps must be processed contiguously: step n runs only when n-1 outcomes are already
            // recorded.
            Require(current.Progress.RecordedOutcomes == step.Sequence - 1,
                "control_recovery_contiguous_next_step");
            // A fresh step gets a new arm, with the Created checkpoint passed in as a callback; an
            // interrupted step must already have an arm, which is re-validated instead.
            active = current.Progress.InterruptedStep is null
                ? journal.ArmWindows(this, step, checkpoint is null
                    ? null
                    : () => BoundaryWindows(
                        step, ControlResumeBoundary.Created, checkpoint))
                : journal.RequireArmWindows(this, step, null);
            activeStep = step;
            BoundaryWindows(step, ControlResumeBoundary.Armed, checkpoint);
            // Only an interrupted step can be already gone, and then the handoff is not asked to
            // remove it.
            var alreadyGone = current.Progress.InterruptedStep is int &&
                session.InterruptedAbsentWindows(this, step);
            if (!alreadyGone)
            {
                session.RemoveRecoveryWindows(this, step, active);
                removed++;
                afterKernelConfirmation?.Invoke(step);
                BoundaryWindows(
                    step, ControlResumeBoundary.KernelConfirmed, checkpoint);
            }
            // The outcome is written before AdvanceReconciledWindows, which is reached only for
            // steps that were already absent.
            journal.OutcomeWindows(this, step, active, alreadyGone);
            if (alreadyGone)
            {
                session.AdvanceReconciledWindows(this, step);
                reconciled++;
            }
            active = null;
            activeStep = null;
            CurrentWindows();
            BoundaryWindows(step, ControlResumeBoundary.OutcomeRecorded, checkpoint);
        }
        var final = journal.RecoveryProgressWindows(this);
        // Every plan step must have an outcome; for a five-step plan resumed with two outcomes,
        // steps 3, 4 and 5 must each have been recorded in order.
        Require(final.Progress.RecordedOutcomes == plan!.Steps.Length &&
            final.Progress.InterruptedStep is null,
            "control_recovery_incomplete");
        CurrentWindows();
        // The residual observation supplies the deferred-control count and renewal flag for the
        // receipt.
        var residual = session.ObserveResidualWindows();
        return new ControlRecoveryReceipt(
            "cylavan.control-recovery-receipt.v1",
            final.Progress.PlanSha256,
            state.Progress.RecordedOutcomes,
            state.Reconciled.Length,
            removed,
            reconciled,
            final.Progress.RecordedOutcomes,
            residual.Handoff.PreservedDeferredControls,
            residual.Handoff.Renewed,
            "ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION",
            "NOT_RECREATED",
            "NOT_GRANTED",
            "NOT_CONFIRMED",
            "NOT_GRANTED");
    }
    public void Dispose()
    {
        // Repeated calls are ignored; only the handoff is disposed here, not the journal field.
        if (disposed) return;
        disposed = true;
        session.Dispose();
    }
}
