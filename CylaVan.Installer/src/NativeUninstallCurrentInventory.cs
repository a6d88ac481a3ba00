/*
 * Holds open native handles over an uninstall's roster files, identity snapshot, rotation and
 * enrollment origins, controls and packages on Windows, and lets removal work run only inside
 * bracketed sessions that re-prove that state before and after each callback. OpenWindows acquires
 * the handles into the owned list. RequireCurrentWindows re-checks all of them and the roster
 * signatures against the shared context. Each With...Windows method fills a set of active fields,
 * runs a current check, the caller's consume callback and the check again, then clears the fields
 * in a finally block. Step methods such as RemoveNextPackageWindows and RemoveNextIdentityWindows
 * are accepted only while their session is active, and each success moves a per-session cursor
 * forward by one planned step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Instances come only from OpenWindows because the constructor is private. The caller owns the
/// instance and must dispose it to release the roster files, directory leases and native
/// inventories it holds.
/// </summary>
internal sealed class NativeUninstallCurrentInventory : IDisposable
{
    /// <summary>
    /// Handles opened by OpenWindows, in the order they were acquired. Dispose walks the list
    /// backwards, so the control inventory is released before the rotation, enrollment and, in
    /// package-removal mode, package inventories it was built from.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    /// <summary>
    /// Each opened roster file paired with the request entry it was pinned against. VerifyRosters
    /// re-verifies the held bytes against that entry, and the input's RequireCurrentWindows
    /// re-checks the file and its directory on disk.
    /// </summary>
    private readonly List<(Input Input, UninstallIdentityRosterInput Expected)> rosters = [];
    /// <summary>
    /// Journal bound by WithPackageResidualFrameWindows. RequirePackageAbsenceFrameWindows compares
    /// it by reference, so only the exact object passed to the frame is accepted.
    /// </summary>
    private NativePackageResidualJournal?
        activeResidualJournal;

    /// <summary>
    /// Current check of the open residual frame. A non-null value marks the frame as open and makes
    /// a second frame throw instead of overwriting it.
    /// </summary>
    private Action? activeResidualCurrent;

    /// <summary>
    /// Package intents of the active removal session. A fresh session stores a clone of the
    /// caller's array; a resumed session stores the journal's own array.
    /// </summary>
    private byte[]? activePackageIntents;

    private UninstallPackageInventoryObservation? activePackageInventory;

    /// <summary>
    /// Plan whose Steps run in order; activePackageNext indexes into Steps.
    /// </summary>
    private PackageOperationPlan? activePackagePlan;

    /// <summary>
    /// Removal holder for each planned step, keyed by 1-based step number. A fresh session maps
    /// every step; a resumed session maps only the steps from the resume start onward.
    /// </summary>
    private Dictionary<int, NativeRemovalInventoryFile>? activePackageOwners;

    /// <summary>
    /// Operation directory that holds package-plan.json and the per-step directories whose
    /// armed.json files are checked.
    /// </summary>
    private string? activePackageDirectory;

    /// <summary>
    /// Lowercase hex SHA-256 of the expected plan bytes. It is passed to ArmedBytes and stored in
    /// each confirmation, which ties both to this exact plan.
    /// </summary>
    private string? activePackagePlanSha256;

    /// <summary>
    /// Check run around each package step. A non-null value marks a package session as active and
    /// blocks another one. In a resumed session it is the residual frame check, not the
    /// fresh-session check.
    /// </summary>
    private Action? activePackageCurrent;

    /// <summary>
    /// Zero-based index of the next plan step to remove. It equals the number of steps already
    /// finished, including those done before a resume start. For example, resuming a four-step plan
    /// at start 2 sets it to 2, so the next step's owner key is 3.
    /// </summary>
    private int activePackageNext;

    /// <summary>
    /// Journal of a resumed package session. RequirePackageJournalTransitionWindows accepts only
    /// this exact object, and the field stays null during a fresh session.
    /// </summary>
    private NativePackageResidualJournal?
        activePackageJournal;

    /// <summary>
    /// Confirmations issued in the current package session, keyed by step sequence. Dictionary.Add
    /// throws on a second confirmation for the same step. Both package sessions clear this map when
    /// they end.
    /// </summary>
    private readonly Dictionary<int, NativePackageRemovalConfirmation> packageConfirmations =
        [];

    /// <summary>
    /// Holders of the active data removal. RequireMatchedDataRemovalWindows accepts only a holder
    /// that is one of these objects, compared by reference.
    /// </summary>
    private IReadOnlyList<NativeRemovalInventoryFile>? activeRemovalHolders;

    /// <summary>
    /// Content observation of the active data removal. A holder's file is removable only if its
    /// entry here has an eligible status.
    /// </summary>
    private UninstallDataContentObservation? activeRemovalContent;

    /// <summary>
    /// Combined current check of the active data removal. A non-null value marks a removal as
    /// active, and a nested residual removal throws.
    /// </summary>
    private Action? activeRemovalCurrent;

    /// <summary>
    /// Intents of the active identity session. RequireMatchedIdentityRemovalWindows re-encodes and
    /// hashes them for each step.
    /// </summary>
    private IdentityRemovalIntents? activeIdentityIntents;

    private IdentityOperationStep[]? activeIdentitySteps;

    private Action? activeIdentityCurrent;

    /// <summary>
    /// Zero-based index of the next identity step. It starts at the resume start and rises by one
    /// for each confirmed removal.
    /// </summary>
    private int activeIdentityNext;

    /// <summary>
    /// Absence check installed by WithApprovedResidualIdentityProgressWindows for the duration of
    /// its consume callback. RequireAbsentOriginalIdentityWindows routes to it and throws when it
    /// is null.
    /// </summary>
    private Action<IdentityOperationStep>? activeAbsentIdentity;

    /// <summary>
    /// Shared context that supplies the request, owner SID, profiles, approvals, fence bindings and
    /// its own current check.
    /// </summary>
    private readonly NativeUninstallInventoryContext context;

    /// <summary>
    /// Identity request taken from the approved plan. It is passed to
    /// UninstallIdentityCleanupPlan.Create each time the identity plan is rebuilt.
    /// </summary>
    private readonly UninstallIdentityInventoryRequest inputs;

    /// <summary>
    /// Keys and Certificates feed the observations. RemainingKeys and RemainingCertificates show
    /// what is still present and drive the resume and absence checks.
    /// </summary>
    private NativeIdentitySnapshot? snapshot;

    private NativeRotationOriginInventory? rotation;

    private NativeEnrollmentOriginInventory? enrollment;

    /// <summary>
    /// In package-removal mode this is built on the package inventory; otherwise it is built
    /// without one.
    /// </summary>
    private NativeUninstallControlInventory? controls;

    /// <summary>
    /// Opened for removal, for residual recovery, or for reading only, depending on OpenWindows'
    /// arguments.
    /// </summary>
    private NativeUninstallPackageInventory? packages;

    /// <summary>
    /// Set once by Dispose. It makes RequireCurrentWindows throw and turns later Dispose calls into
    /// no-ops.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Runs consume inside a residual package frame bound to journal. The inventory and the
    /// caller's current check both pass before the journal is matched against the package
    /// inventory, and current runs again on both sides of consume.
    /// </summary>
    internal void WithPackageResidualFrameWindows(
        NativePackageResidualJournal journal,
        Action current,
        Action consume)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_absence_requires_native_windows");
        }

        // A frame needs the fences, a package inventory and no frame already open.
        if (!context.IsFenced ||
            packages is null ||
            activeResidualCurrent is not null)
        {
            throw new InvalidDataException("package_absence_native_frame_required");
        }

        RequireCurrentWindows();
        current();
        packages.RequireResidualJournalWindows(journal);
        // The frame fields are set only after all checks pass. The finally block clears them even
        // when consume throws, so no journal reference outlives its frame.
        activeResidualJournal = journal;
        activeResidualCurrent = current;
        try
        {
            current();
            consume();
            current();
        }
        finally
        {
            activeResidualJournal = null;
            activeResidualCurrent = null;
        }
    }

    /// <summary>
    /// Proves the caller is inside the frame for this exact journal. It runs the frame's check,
    /// matches the journal to the package inventory, optionally requires the pending absence state,
    /// and runs the frame check again. The resumed package session uses it as its per-step check,
    /// and the control-phase reads use it as their bracket.
    /// </summary>
    internal void RequirePackageAbsenceFrameWindows(
        NativePackageResidualJournal journal,
        bool requirePending)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_absence_requires_native_windows");
        }

        if (!ReferenceEquals(
            activeResidualJournal,
            journal) ||
            activeResidualCurrent is null ||
            packages is null ||
            !context.IsFenced)
        {
            throw new InvalidDataException(
                "package_absence_original_active_frame_required");
        }

        activeResidualCurrent();
        packages.RequireResidualJournalWindows(journal);
        if (requirePending)
        {
            packages.RequirePendingAbsentWindows(journal);
        }

        activeResidualCurrent();
    }

    /// <summary>
    /// Opens a fresh package removal session. It accepts only an operation directory whose plan
    /// file matches the derived plan and whose durable progress shows nothing yet done.
    /// </summary>
    internal void WithPackageRemovalSessionWindows(
        byte[] intents,
        UninstallPackageInventoryObservation approved,
        string directory,
        Action current,
        Action consume)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        }

        if (!context.IsFenced || packages is null || activePackageCurrent is not null)
        {
            throw new InvalidDataException("package_removal_active_session");
        }

        RequireCurrentWindows();
        current();
        // The live and approved package observations are compared as UTF-8 JSON bytes, so a
        // difference in any serialized field rejects the session.
        if (!System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            packages.ObserveWindows()).AsSpan().SequenceEqual(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(approved)))
        {
            throw new InvalidDataException("package_removal_original_inventory_required");
        }

        var original = UninstallPackageOperation.PlanCore(
            intents,
            approved);
        var owners = packages.RemovalHoldersWindows();
        // Each planned step needs exactly one holder. The count check catches extra or missing
        // holders, and Single below throws when a step's file matches zero holders or several.
        if (original.Steps.Length != owners.Count)
        {
            throw new InvalidDataException(
                "package_removal_original_owner_count");
        }

        // originals[i] is the holder for Steps[i]; this index pairing is what activePackageOwners
        // is built from.
        var originals = original.Steps
            .Select(step => owners.Single(
                holder => holder.Inventory.Observation == step.File))
            .ToArray();
        foreach (var step in original.Steps)
        {
            context.RequireApprovedPackageFileWindows(step.File);
        }

        // The plan must be package-plan.json in directory. The context must allow that path, the
        // directory is leased and must be private to the owner SID, and the file must be owned by
        // the same SID.
        var planPath = Path.Combine(directory, "package-plan.json");
        context.RequireIdentityInputPaths([planPath]);
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(
            directory,
            context.Request.OwnerSid);
        // The size cap is 1024 × 1024 = 1,048,576 bytes.
        using var file = NativeInventoryFile.OpenWindows(
            planPath,
            1024L * 1024L,
            false);
        NativeRotationOriginInventory.CheckOwnerWindows(
            file,
            context.Request.OwnerSid);
        // The file must match, byte for byte, what PlanBytes derives from the same intents and
        // approved inventory. The hash of those expected bytes becomes activePackagePlanSha256.
        var expectedPlan = UninstallPackageOperation.PlanBytes(
            intents,
            approved);
        using (var actual = new MemoryStream())
        {
            file.CopyToMemoryWindows(actual);
            if (!actual.ToArray().AsSpan().SequenceEqual(expectedPlan))
            {
                throw new InvalidDataException(
                    "package_removal_original_plan_required");
            }
        }
            // The leases are re-checked, then InspectCore reads the durable progress. Any recorded
            // outcome, reconciled absence or interrupted step means a previous run left work
            // behind, and this method rejects it.
            CurrentPackageSession();
            var initial = UninstallPackageOperation.InspectCore(
                directory,
                intents,
                approved,
                CurrentPackageSession);
            if (initial.RecordedOutcomes != 0 ||
                initial.ReconciledAbsences != 0 ||
                initial.InterruptedStep.HasValue)
            {
                throw new InvalidDataException(
                    "package_removal_existing_steps_require_recovery");
            }

            // Cloning stops later writes to the caller's array from changing what InspectCore is
            // given during the session.
            activePackageIntents = (byte[])intents.Clone();
            activePackageInventory = approved;
            activePackagePlan = original;
            // Index 0 of Steps becomes key 1, so a three-step plan gets keys 1, 2 and 3, and
            // activePackageNext + 1 always looks up the next step's holder.
            activePackageOwners = original.Steps
                .Select((step, index) => (Owner: originals[index], Step: index + 1))
                .ToDictionary(
                    pair => pair.Step,
                    pair => pair.Owner);
            activePackageDirectory = directory;
            activePackagePlanSha256 = Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(
                    expectedPlan));
            activePackageNext = 0;
            activePackageCurrent = CurrentPackageSession;
            try
            {
                CurrentPackageSession();
                consume();
                CurrentPackageSession();
            }
            finally
            {
                // The finally block resets every session field and the confirmation map, even when
                // consume throws, so a new session can start afterwards.
                activePackageIntents = null;
                activePackageInventory = null;
                activePackageCurrent = null;
                activePackagePlan = null;
                activePackageOwners = null;
                activePackageDirectory = null;
                activePackagePlanSha256 = null;
                activePackageNext = 0;
                packageConfirmations.Clear();
            }

        // Captures the parent lease and the plan file. Their using declarations keep them open
        // until the outer method returns. Each call re-checks the inventory, the caller's current,
        // the lease, the directory's privacy and the file's owner.
        void CurrentPackageSession()
        {
            RequireCurrentWindows();
            current();
            parent.RequireCurrentWindows();
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(
                directory,
                context.Request.OwnerSid);
            file.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(
                file,
                context.Request.OwnerSid);
        }
    }

    /// <summary>
    /// Proves the step the cursor points to is armed but not yet removed. The step and holder must
    /// match the cursor, and the durable journal must show exactly activePackageNext finished steps
    /// with this step interrupted in the armed status. On success it returns the shared context.
    /// </summary>
    internal NativeUninstallInventoryContext RequireMatchedPackageRemovalWindows(
        NativeRemovalInventoryFile original,
        PackageOperationStep step,
        NativeInventoryFile armed)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        }

        // The holder must be the object registered for key activePackageNext + 1 and must not
        // already be confirmed removed. A holder for the same file from another inventory fails
        // the reference check.
        if (!context.IsFenced ||
            activePackageCurrent is null ||
            activePackagePlan is null ||
            activePackageOwners is null ||
            activePackageNext >= activePackagePlan.Steps.Length ||
            activePackagePlan.Steps[activePackageNext] != step ||
            !activePackageOwners.TryGetValue(
                activePackageNext + 1,
                out var expectedOwner) ||
            !ReferenceEquals(expectedOwner, original) ||
        original.RemovalConfirmed)
        {
            throw new InvalidDataException("package_removal_original_active_step_required");
        }

        activePackageCurrent();
        var observation = UninstallPackageOperation.InspectCore(
            activePackageDirectory!,
            activePackageIntents!,
            activePackageInventory!,
            activePackageCurrent);
        // For example, with activePackageNext at 1, outcomes plus absences must total 1,
        // InterruptedStep must equal step.Sequence, and the status must be the armed-not-removed
        // recovery value.
        if (observation.RecordedOutcomes + observation.ReconciledAbsences !=
            activePackageNext ||
            observation.InterruptedStep != step.Sequence ||
            observation.Status != "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED")
        {
            throw new InvalidDataException(
                "package_removal_durable_current_arm_required");
        }

        context.RequireApprovedPackageFileWindows(step.File);
        original.RequireCurrentWindows(context.Request.OwnerSid);
        // armed.json must sit in the step directory computed from the session directory and
        // step.Sequence, compared with the catalog's path comparer.
        var expectedArmed = Path.Combine(
            UninstallPackageOperation.StepDirectory(
                activePackageDirectory!,
                step.Sequence),
            "armed.json");
        if (!InstallationProfileCatalogStore.Paths.Equals(
            armed.Observation.Path,
            expectedArmed))
        {
            throw new InvalidDataException("package_removal_original_arm_path");
        }

        armed.RequireCurrentWindows();
        NativeRotationOriginInventory.CheckOwnerWindows(
            armed,
            context.Request.OwnerSid);
        // The armed file must equal, byte for byte, what ArmedBytes produces for this plan, plan
        // hash and sequence.
        var armedFile = UninstallPackageOperation.ArmedBytes(
            activePackagePlan,
            activePackagePlanSha256!,
            step.Sequence);
        using (var actual = new MemoryStream())
        {
            armed.CopyToMemoryWindows(actual);
            if (!actual.ToArray().AsSpan().SequenceEqual(armedFile))
            {
                throw new InvalidDataException("package_removal_original_arm_bytes");
            }
        }

        // The step directory is leased and must be private to the owner. The lease is released
        // when the method returns, after the final session check.
        using var parent = NativeDirectoryLease.AcquireWindows([
            Path.GetDirectoryName(expectedArmed)!]);
        parent.RequireCurrentWindows();
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(
            Path.GetDirectoryName(expectedArmed)!,
            context.Request.OwnerSid);
        activePackageCurrent();
        return context;
    }

    /// <summary>
    /// Checks a holder's parent directory during a package session. The holder may belong to any
    /// step of the session, not only the next one, and the package inventory's check runs between
    /// two context checks.
    /// </summary>
    internal void RequirePackageRemovalParentWindows(
        NativeRemovalInventoryFile original)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        }

        if (activePackageCurrent is null ||
            activePackageOwners is null ||
            !activePackageOwners.Values.Any(
                holder => ReferenceEquals(holder, original)) ||
            packages is null)
        {
            throw new InvalidDataException(
                "package_removal_original_parent_session_required");
        }

        context.RequireCurrent();
        packages.RequireOriginalRemovalParentWindows(original);
        context.RequireCurrent();
    }

    /// <summary>
    /// Removes the step under the cursor. It finds that step's holder, proves the match and the
    /// arm, lets the holder remove the file and confirm absence, then issues a confirmation bound
    /// to the step, the intents hash and the plan hash.
    /// </summary>
    internal NativePackageRemovalConfirmation RemoveNextPackageWindows(
        PackageOperationStep step,
        NativeInventoryFile armed)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        }

        if (activePackageOwners is null ||
            activePackagePlan is null ||
            activePackageNext >= activePackagePlan.Steps.Length)
        {
            throw new InvalidDataException(
                "package_removal_active_session_required");
        }

        if (!activePackageOwners.TryGetValue(
                activePackageNext + 1,
                out var original))
        {
            throw new InvalidDataException(
                "package_removal_original_active_step_required");
        }

        RequireMatchedPackageRemovalWindows(original, step, armed);
        original.RemoveMatchedPackageWindows(this, step, armed);
        original.RequireConfirmedAbsentWindows();

        var result = new NativePackageRemovalConfirmation(
            this,
            step,
            activePackagePlan.IntentsSha256,
            activePackagePlanSha256!);
        // The confirmation is registered before the cursor moves. If anything earlier throws, the
        // cursor stays on the same step.
        packageConfirmations.Add(step.Sequence, result);
        activePackageNext++;
        activePackageCurrent!();
        return result;
    }

    /// <summary>
    /// A proof is valid only for a step already passed in this session, matching the plan's step
    /// and both hashes, and it must be the registered object itself. For example, after two
    /// removals activePackageNext is 2, so sequences 1 and 2 pass and 3 fails.
    /// </summary>
    internal void RequirePackageConfirmationWindows(
        NativePackageRemovalConfirmation proof)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_confirmation_requires_native_windows");
        }

        if (activePackageCurrent is null ||
            activePackagePlan is null ||
            activePackageOwners is null ||
            proof.Step.Sequence < 1 ||
            proof.Step.Sequence > activePackageNext ||
            activePackagePlan.Steps[proof.Step.Sequence - 1] != proof.Step ||
            activePackagePlan.IntentsSha256 != proof.IntentsSha256 ||
            activePackagePlanSha256 != proof.PlanSha256 ||
            !packageConfirmations.TryGetValue(
                proof.Step.Sequence,
                out var original) ||
            !ReferenceEquals(original, proof))
        {
            throw new InvalidDataException(
                "package_confirmation_original_registry_required");
        }

        if (!activePackageOwners.TryGetValue(
            proof.Step.Sequence,
            out var owner))
        {
            throw new InvalidDataException(
                "package_confirmation_original_owner_required");
        }

        // Absence is re-proved through the holder on each check, so a file that reappears after
        // removal makes the confirmation fail.
        owner.RequireConfirmedAbsentWindows();
        activePackageCurrent();
    }

    /// <summary>
    /// Resumes package removal from a residual journal inside an open residual frame. It starts at
    /// the first step the durable progress and the still-present originals leave unfinished.
    /// </summary>
    internal void WithResidualPackageRemovalSessionWindows(
        NativePackageResidualJournal journal,
        Action consume)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_resume_requires_native_windows");
        }

        // requirePending is false, so only the frame binding is required here, not the pending
        // absence state.
        RequirePackageAbsenceFrameWindows(journal, false);
        if (activePackageCurrent is not null ||
            activePackageJournal is not null ||
            packages is null)
        {
            throw new InvalidDataException("package_resume_active_session");
        }

        // The number of originals still present is passed to StartCore, which returns the
        // zero-based start index.
        var counts = packages.ResidualCountsWindows();
        var start = UninstallPackageResume.StartCore(
            journal.Plan,
            journal.Progress,
            counts.OriginalPresent);
        var owners = packages.RemainingRemovalHoldersWindows(
            journal,
            start);
        foreach (var step in journal.Plan.Steps)
        {
            context.RequireApprovedPackageFileWindows(step.File);
        }

        activePackageIntents = journal.Intents;
        activePackageInventory = journal.Approved.Identity.Packages;
        activePackagePlan = journal.Plan;
        // Only steps from start onward get owners, keyed by their Sequence. Single throws when a
        // remaining step's file matches zero holders or several.
        activePackageOwners = journal.Plan.Steps
            .Skip(start)
            .ToDictionary(
                step => step.Sequence,
                step => owners.Single(
                    holder => holder.Inventory.Observation == step.File));
        activePackageDirectory = journal.Directory;
        activePackagePlanSha256 = journal.Progress.PlanSha256;
        activePackageNext = start;
        activePackageJournal = journal;
        // The per-step check is the frame check, so the resumed session stays valid only while the
        // enclosing residual frame still binds this journal.
        activePackageCurrent = () => RequirePackageAbsenceFrameWindows(
            journal,
            false);
        try
        {
            activePackageCurrent();
            consume();
            activePackageCurrent();
        }
        finally
        {
            activePackageIntents = null;
            activePackageInventory = null;
            activePackageCurrent = null;
            activePackagePlan = null;
            activePackageOwners = null;
            activePackageDirectory = null;
            activePackagePlanSha256 = null;
            activePackageNext = 0;
            activePackageJournal = null;
            packageConfirmations.Clear();
        }
    }

    /// <summary>
    /// Checks a journal write during a resumed session. NativeOutcome requires the step to be just
    /// removed in this session with its proof; any other kind requires the step to be the one about
    /// to run with its holder still current.
    /// </summary>
    internal void RequirePackageJournalTransitionWindows(
        NativePackageResidualJournal journal,
        PackageJournalTransition kind,
        int sequence)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("package_resume_requires_native_windows");
        }

        if (!ReferenceEquals(
            activePackageJournal,
            journal) ||
            activePackageCurrent is null ||
            activePackagePlan is null ||
            activePackageOwners is null ||
            sequence < 1 ||
            sequence > activePackagePlan.Steps.Length ||
            !activePackageOwners.TryGetValue(
                sequence,
                out var owner))
        {
            throw new InvalidDataException(
                "package_resume_original_journal_session_required");
        }

        activePackageCurrent();
        if (kind == PackageJournalTransition.NativeOutcome)
        {
            // For sequence 3, NativeOutcome needs activePackageNext at 3 (step 3 done) and a proof
            // for 3. Any other kind needs activePackageNext at 2 (step 3 is next).
            if (activePackageNext != sequence ||
                !packageConfirmations.TryGetValue(
                    sequence,
                    out var proof))
            {
                throw new InvalidDataException(
                    "package_resume_native_outcome_required");
            }

            proof.RequireWindows(
                activePackagePlan.Steps[sequence - 1],
                activePackagePlan.IntentsSha256,
                activePackagePlanSha256!);
            owner.RequireConfirmedAbsentWindows();
        }
        else
        {
            if (activePackageNext != sequence - 1)
            {
                throw new InvalidDataException(
                    "package_resume_current_step_required");
            }

            owner.RequireCurrentWindows(context.Request.OwnerSid);
        }

        activePackageCurrent();
    }

    /// <summary>
    /// Accepts a holder for data removal only during an active data removal. The holder must be one
    /// of that removal's holders, not yet removed, with eligible content and an approved data file.
    /// </summary>
    internal NativeUninstallInventoryContext RequireMatchedDataRemovalWindows(
        NativeRemovalInventoryFile holder)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("data_removal_requires_native_windows");
        }

        if (!context.IsFenced ||
            activeRemovalCurrent is null ||
            activeRemovalHolders is null ||
            activeRemovalContent is null ||
            !activeRemovalHolders.Any(h => ReferenceEquals(h, holder)) ||
            holder.RemovalConfirmed)
        {
            throw new InvalidDataException("data_removal_active_native_match_required");
        }

        activeRemovalCurrent();
        // Single throws when the content has no entry or several entries for the holder's file.
        // Content whose status is not eligible is kept in place.
        if (!UninstallSingleDataRemoval.Eligible(
            activeRemovalContent.Files.Single(
                e => e.File == holder.Inventory.Observation).Status))
        {
            throw new InvalidDataException(
                "data_removal_unproven_content_preserved");
        }

        context.RequireApprovedDataFileWindows(holder.Inventory.Observation);
        return context;
    }

    /// <summary>
    /// Computes where an identity removal resumes, from the original metadata, the intents, the
    /// durable progress and the keys and certificates still present.
    /// </summary>
    internal int RequireIdentityResumeStartWindows(
        IdentityInventoryMetadata original,
        IdentityRemovalIntents intents,
        IdentityOperationObservation progress)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_resume_requires_native_windows");
        }

        RequireCurrentWindows();
        return UninstallIdentityResume.StartCore(
            original,
            intents,
            progress,
            snapshot!.RemainingKeys,
            snapshot.RemainingCertificates);
    }

    /// <summary>
    /// Runs consume as an identity removal session starting at step index start (zero-based).
    /// Earlier steps must already be gone, and the rest must still be present as exactly the keys
    /// and certificates named in the intents.
    /// </summary>
    internal void WithIdentityRemovalSessionWindows(
        IdentityRemovalIntents intents,
        Action current,
        Action consume,
        int start = 0)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_removal_requires_native_windows");
        }

        if (!context.IsFenced || activeIdentityCurrent is not null || snapshot is null)
        {
            throw new InvalidDataException("identity_removal_active_session");
        }

        // The encoded bytes are discarded; the call is made only for any exception it raises on
        // intents that cannot be encoded.
        _ = UninstallIdentityIntents.EncodeCore(intents);
        current();
        var steps = UninstallIdentityOperation.PlanCore(intents).Steps;
        // start may equal the step count, which means every step is already done and consume runs
        // with no step left to remove.
        if (start < 0 || start > steps.Length)
        {
            throw new InvalidDataException("identity_resume_start_bound");
        }

        // CNG_KEY steps are matched by descriptor name; other steps are certificates matched by
        // SHA-256. Any prefix step still present rejects the session.
        foreach (var step in steps.Take(start))
        {
            if (step.Kind == "CNG_KEY"
                ? snapshot.RemainingKeys.Any(k => k.Descriptor.Name == step.Name)
                : snapshot.RemainingCertificates.Any(c => c.Sha256 == step.Name))
            {
                throw new InvalidDataException(
                    "identity_resume_prefix_original_present");
            }
        }

        // Each remaining step must still be present as the intent's own key or certificate value.
        // Single throws when the intents lack that entry or hold it twice.
        foreach (var step in steps.Skip(start))
        {
            if (!(step.Kind == "CNG_KEY"
                ? snapshot.RemainingKeys.Contains(
                    intents.Keys.Single(
                        k => k.Key.Descriptor.Name == step.Name).Key)
                : snapshot.RemainingCertificates.Contains(
                    intents.Certificates.Single(
                        c => c.Certificate.Sha256 == step.Name).Certificate)))
            {
                throw new InvalidDataException("identity_removal_original_tuple");
            }
        }

        activeIdentityIntents = intents;
        activeIdentitySteps = UninstallIdentityOperation.PlanCore(intents).Steps;
        activeIdentityNext = start;
        activeIdentityCurrent = current;
        try
        {
            current();
            consume();
            current();
        }
        finally
        {
            activeIdentityCurrent = null;
            activeIdentityIntents = null;
            activeIdentitySteps = null;
            activeIdentityNext = 0;
        }
    }

    /// <summary>
    /// Checks that step is the next planned step and that actual is this inventory's snapshot. It
    /// returns the lowercase hex SHA-256 of the re-encoded active intents.
    /// </summary>
    internal string RequireMatchedIdentityRemovalWindows(
        NativeIdentitySnapshot actual,
        IdentityOperationStep step)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_removal_requires_native_windows");
        }

        if (!ReferenceEquals(actual, snapshot) ||
            activeIdentityCurrent is null ||
            activeIdentitySteps is null ||
            activeIdentityIntents is null ||
            activeIdentityNext >= activeIdentitySteps.Length ||
            step != activeIdentitySteps[activeIdentityNext])
        {
            throw new InvalidDataException("identity_removal_original_active_step_required");
        }

        activeIdentityCurrent();
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                UninstallIdentityIntents.EncodeCore(activeIdentityIntents)));
    }

    /// <summary>
    /// Removes the identity step under the cursor through the snapshot. The confirmation must match
    /// the step and the plan's intents hash, and the cursor moves only after that succeeds.
    /// </summary>
    internal NativeIdentityRemovalConfirmation RemoveNextIdentityWindows(
        IdentityOperationStep step)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_removal_requires_native_windows");
        }

        if (snapshot is null)
        {
            throw new InvalidDataException("identity_removal_snapshot_required");
        }

        _ = RequireMatchedIdentityRemovalWindows(snapshot, step);
        var result = snapshot.RemoveMatchedWindows(this, step);
        result.RequireWindows(
            step,
            UninstallIdentityOperation.PlanCore(activeIdentityIntents!).IntentsSha256);
        activeIdentityNext++;
        activeIdentityCurrent!();
        return result;
    }

    /// <summary>
    /// Works only inside WithApprovedResidualIdentityProgressWindows, which installs the delegate
    /// that proves the step's original is gone.
    /// </summary>
    internal void RequireAbsentOriginalIdentityWindows(IdentityOperationStep step)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_absence_requires_native_windows");
        }

        if (activeAbsentIdentity is null)
        {
            throw new InvalidDataException("identity_absence_actual_session_required");
        }

        activeAbsentIdentity(step);
    }
    private NativeUninstallCurrentInventory(
        NativeUninstallInventoryContext context,
        UninstallIdentityInventoryRequest inputs)
    {
        this.context = context;
        this.inputs = inputs;
    }

    /// <summary>
    /// Opens and cross-checks every native inventory for an uninstall. Identity and package removal
    /// both require the fences.
    /// </summary>
    internal static NativeUninstallCurrentInventory OpenWindows(
        NativeUninstallInventoryContext context,
        UninstallCombinedInventory approved,
        bool forIdentityRemoval = false,
        bool forPackageRemoval = false,
        NativePackageResidualJournal? packageResidual = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("current_inventory_requires_native_windows");
        }

        context.RequireCurrent();
        if ((forIdentityRemoval || forPackageRemoval) && !context.IsFenced)
        {
            throw new InvalidDataException("identity_removal_fences_required");
        }

        var plan = approved.IdentityPlan ??
            throw new InvalidDataException("current_inventory_identity_plan_required");
        // The encoded request is discarded; the call is made only for any exception it raises.
        InstallationUninstallIdentityInventory.EncodeRequest(plan.Inputs);
        context.RequireIdentityInputPaths(
            plan.Inputs.Rosters.Select(r => r.Path).ToArray());
        var expected = InstallationUninstallIdentityInventory.Expected(
            context.Request,
            context.Profiles,
            context.ControlConfigurations());
        // The rosters must appear in the order derived from the request, profiles and control
        // configurations.
        InstallationUninstallIdentityInventory.RequireRosterOrder(
            plan.Inputs,
            expected);

        var result = new NativeUninstallCurrentInventory(context, plan.Inputs);
        try
        {
            // Each opened input goes into owned before the next one opens, so if a later open
            // throws, the catch disposes those already opened.
            foreach (var input in plan.Inputs.Rosters)
            {
                var opened = Input.OpenWindows(input, context.Request.OwnerSid);
                result.owned.Add(opened);
                result.rosters.Add((opened, input));
            }

            result.VerifyRosters();
            result.snapshot = NativeIdentitySnapshot.OpenWindows(forIdentityRemoval);
            result.owned.Add(result.snapshot);
            // Each origin inventory gets a fresh VerifyRosters result rather than one shared
            // array.
            result.rotation = NativeRotationOriginInventory.OpenWindows(
                context.Request,
                context.Profiles,
                result.VerifyRosters());
            result.owned.Add(result.rotation);
            result.enrollment = NativeEnrollmentOriginInventory.OpenWindows(
                context.Request,
                context.Profiles,
                result.VerifyRosters());
            result.owned.Add(result.enrollment);
            // In removal mode the package inventory opens first because the controls are built on
            // it. Otherwise the controls get null, and packages opens afterwards in read-only
            // mode.
            if (forPackageRemoval)
            {
                result.packages = packageResidual is null
                    ? NativeUninstallPackageInventory.OpenContextWindows(context, true)
                    : NativeUninstallPackageInventory.OpenResidualContextWindows(
                        context,
                        packageResidual);
                result.owned.Add(result.packages);
                result.controls = NativeUninstallControlInventory.OpenContextWindows(
                    context,
                    result.rotation,
                    result.enrollment,
                    result.packages);
                result.owned.Add(result.controls);
            }
            else
            {
                result.controls = NativeUninstallControlInventory.OpenContextWindows(
                    context,
                    result.rotation,
                    result.enrollment,
                    null);
                result.owned.Add(result.controls);
                result.packages = NativeUninstallPackageInventory.OpenContextWindows(context, false);
                result.owned.Add(result.packages);
            }

            result.RequireCurrentWindows();
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the package holders, with fences required and the whole inventory proven current on
    /// both sides of the read.
    /// </summary>
    internal IReadOnlyList<NativeRemovalInventoryFile>
        PackageRemovalHoldersWindows()
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException(
                "package_removal_holders_fences_required");
        }

        RequireCurrentWindows();
        var result = packages!.RemovalHoldersWindows();
        RequireCurrentWindows();
        return result;
    }

    /// <summary>
    /// Returns the package inventory's residual counts with the inventory proven current before and
    /// after.
    /// </summary>
    internal (int OriginalFiles, int Recorded, int? Interrupted, bool? Decision, int PublisherCopies)
        PackageResidualCountsWindows()
    {
        RequireCurrentWindows();
        var result = packages!.ResidualCountsWindows();
        RequireCurrentWindows();
        return result;
    }

    /// <summary>
    /// Observes the controls only after the package phase is durably complete and the live counts
    /// agree, all inside the residual frame for journal.
    /// </summary>
    internal UninstallControlInventoryObservation
        ActualControlsAfterPackagePhaseWindows(
            NativePackageResidualJournal journal)
    {
        RequirePackageAbsenceFrameWindows(journal, false);
        UninstallPackagePhase.RequireCompleteCore(
            journal.Intents,
            journal.Approved.Identity.Packages,
            journal.Progress);
        var counts = PackageResidualCountsWindows();
        // Controls are observed only once every planned package has a recorded outcome, no
        // original package file is still held unremoved, and no step is interrupted.
        if (counts.OriginalFiles != 0 ||
            counts.Recorded != journal.Plan.Steps.Length ||
            counts.Interrupted.HasValue)
        {
            throw new InvalidDataException(
                "control_intents_actual_package_terminal_required");
        }

        // The frame is re-checked after observing, so the controls read belong to a still-valid
        // frame.
        var result = controls!.ObserveWindows();
        RequirePackageAbsenceFrameWindows(journal, false);
        return result;
    }

    /// <summary>
    /// Returns control recovery inputs for document, read between two checks of the residual frame.
    /// </summary>
    internal (InventoryControlFile Observation, NativeInventoryFile File)[]
        ControlRecoveryInputsWindows(
            NativePackageResidualJournal journal,
            ControlRemovalIntents document)
    {
        RequirePackageAbsenceFrameWindows(journal, false);
        var result = controls!.RecoveryInputsWindows(context, document);
        RequirePackageAbsenceFrameWindows(journal, false);
        return result;
    }

    /// <summary>
    /// Returns the context's trust sources followed by one ORIGINAL_SIGNED_ROSTER source per
    /// roster, each scoped to its request entry's scope. Each roster file is re-checked before it
    /// is handed out.
    /// </summary>
    internal NativeTrustSource[] ControlTrustSourcesWindows(
        NativePackageResidualJournal journal)
    {
        RequirePackageAbsenceFrameWindows(journal, false);
        VerifyRosters();
        var result = context.TrustCaptureSourcesWindows()
            .Concat(rosters.Select(r => new NativeTrustSource(
                r.Input.TrustFileWindows(context.Request.OwnerSid),
                "ORIGINAL_SIGNED_ROSTER",
                [r.Expected.Scope])))
            .ToArray();
        RequirePackageAbsenceFrameWindows(journal, false);
        return result;
    }

    /// <summary>
    /// Returns freshly verified rosters between two checks of the residual frame.
    /// </summary>
    internal SourceIdentityRoster[] ControlRecoveryRostersWindows(
        NativePackageResidualJournal journal)
    {
        RequirePackageAbsenceFrameWindows(journal, false);
        var result = VerifyRosters();
        RequirePackageAbsenceFrameWindows(journal, false);
        return result;
    }
    /// <summary>
    /// Each roster's held bytes are verified with the current UTC time, so the result can depend on
    /// when it is called.
    /// </summary>
    private SourceIdentityRoster[] VerifyRosters() => rosters
        .Select(r => context.VerifyRoster(r.Expected, r.Input.Bytes, DateTimeOffset.UtcNow))
        .ToArray();

    /// <summary>
    /// Throws once disposed or before all handles exist. It checks the context before and after
    /// re-checking each roster file, the roster signatures, the snapshot, both origin inventories,
    /// the controls with their signed profile history, and the packages.
    /// </summary>
    private void RequireCurrentWindows()
    {
        if (disposed || snapshot is null || rotation is null ||
            enrollment is null || controls is null || packages is null)
        {
            throw new InvalidDataException("current_inventory_released");
        }

        context.RequireCurrent();
        foreach (var roster in rosters)
        {
            roster.Input.RequireCurrentWindows(context.Request.OwnerSid);
        }

        VerifyRosters();
        snapshot.RequireCurrentWindows();
        rotation.RequireCurrentWindows();
        enrollment.RequireCurrentWindows();
        controls.RequireCurrentWindows();
        controls.RequireSignedProfileHistoryWindows();
        packages.RequireCurrentWindows();
        context.RequireCurrent();
    }

    /// <summary>
    /// Checks the approved snapshot bytes and owner against current state without running any
    /// callback.
    /// </summary>
    internal void RequireApprovedMatchWindows(byte[] approved, string owner) =>
        WithApprovedMatchWindows(approved, owner, null);
    /// <summary>
    /// Runs consume over residual data removal. The non-data inventory is proven unchanged against
    /// raw, and the residual data inventory supplies holders and bindings; each current check
    /// covers the evidence and that non-data proof.
    /// </summary>
    internal void WithApprovedResidualRemovalWindows(
        byte[] raw,
        UninstallCombinedInventory approved,
        BatchDataRemovalPlan plan,
        BatchRemovalRecoveryObservation progress,
        Action evidenceCurrent,
        Action<Action, IReadOnlyList<NativeRemovalInventoryFile>,
            UninstallDataContentObservation> consume)
    {
        WithApprovedNonDataWindows(raw, approved, graphCurrent =>
        {
            NativeResidualDataInventory.WithRemovalWindows(
                context,
                approved.Data,
                plan,
                progress,
                () =>
                {
                    evidenceCurrent();
                    graphCurrent();
                },
                (_, current, holders, bindings) =>
                {
                    // Content is observed with the lowercase hex SHA-256 of raw as the approval
                    // hash, then frozen into activeRemovalContent for the match checks.
                    var content = UninstallDataContent.ObserveHeldWindows(
                        context,
                        Convert.ToHexStringLower(
                            System.Security.Cryptography.SHA256.HashData(raw)),
                        bindings,
                        holders,
                        current);
                    // A second removal inside an active one is rejected before any field is
                    // overwritten.
                    if (activeRemovalCurrent is not null)
                    {
                        throw new InvalidDataException("residual_removal_reentrant");
                    }

                    // These fields let RequireMatchedDataRemovalWindows accept only this removal's
                    // holders. The finally block clears them even when consume throws.
                    activeRemovalHolders = holders;
                    activeRemovalContent = content;
                    activeRemovalCurrent = current;
                    try
                    {
                        current();
                        consume(current, holders, content);
                        current();
                    }
                    finally
                    {
                        activeRemovalCurrent = null;
                        activeRemovalContent = null;
                        activeRemovalHolders = null;
                    }
                });
        });
    }
    /// <summary>
    /// Runs consume while proving that everything except data still matches original. Data is taken
    /// from original.Data instead of being rescanned, and the check runs before consume, is passed
    /// to consume, and runs again after it.
    /// </summary>
    internal void WithApprovedNonDataWindows(
        byte[] approved,
        UninstallCombinedInventory original,
        Action<Action> consume)
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException("residual_inventory_fences_required");
        }

        void Current()
        {
            RequireCurrentWindows();
            var verified = VerifyRosters();
            var identity = IdentityInventoryReconciliation.Observe(
                snapshot!.Keys,
                snapshot.Certificates,
                verified);
            CngKeyOwnerAclModel.RequireRosteredOwner(
                identity,
                context.Request.OwnerSid);
            // The observation rebuilds identity, rotation, enrollment, controls and packages from
            // live state. It is normalized with the fence bindings against approved before
            // comparison.
            var identityObservation = new UninstallIdentityInventoryObservation(
                "cylavan.uninstall-identity-inventory-observation.v8",
                context.Request.InstallationId,
                context.Request.UninstallId,
                context.Request.CatalogSha256,
                identity,
                rotation!.ObserveWindows(snapshot.Keys),
                enrollment!.ObserveWindows(snapshot.Keys),
                controls!.ObserveWindows(),
                packages!.ObserveWindows(),
                "NOT_GRANTED",
                "NOT_GRANTED");
            var identityPlan = UninstallIdentityCleanupPlan.Create(
                identityObservation,
                inputs,
                verified,
                context.Request.OwnerSid);
            var combined = new UninstallCombinedInventory(
                "cylavan.uninstall-combined-inventory.v2",
                context.Request.OwnerSid,
                identityObservation,
                original.Data,
                identityPlan);
            combined = UninstallFenceTransition.NormalizeWindowsObservation(
                approved,
                combined,
                context.FenceBindingsWindows());
            InstallationUninstallCurrentInventory.RequireNonDataSnapshotMatch(
                original,
                combined);
            RequireCurrentWindows();
        }

        Current();
        consume(Current);
        Current();
    }
    /// <summary>
    /// Fixed-progress form of WithApprovedResidualIdentityProgressWindows; each read returns the
    /// same progress object.
    /// </summary>
    internal void WithApprovedResidualIdentitiesWindows(
        byte[] raw,
        UninstallCombinedInventory original,
        IdentityRemovalIntents intents,
        IdentityOperationObservation progress,
        Action<Action, ResidualIdentityObservation> consume) =>
        WithApprovedResidualIdentityProgressWindows(
            raw,
            original,
            intents,
            () => progress,
            consume);
    /// <summary>
    /// Runs consume while identities are partly removed. Each check re-reads progress, reconciles
    /// what remains against the intents, and compares the non-data inventory rebuilt from the
    /// original key and certificate lists.
    /// </summary>
    internal void WithApprovedResidualIdentityProgressWindows(
        byte[] raw,
        UninstallCombinedInventory original,
        IdentityRemovalIntents intents,
        Func<IdentityOperationObservation> readProgress,
        Action<Action, ResidualIdentityObservation> consume)
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException("residual_identity_fences_required");
        }

        // The original lists, not the live snapshot, feed the observations, so identities already
        // removed still compare as the approved originals. Remaining ones are checked by
        // ReconcileCore.
        var originalKeys = original.Identity.Inventory.Keys
            .Select(k => k.Key)
            .ToArray();
        var originalCertificates = original.Identity.Inventory.Certificates
            .Select(c => c.Certificate)
            .ToArray();
        // Each Current call reassigns this local. consume receives the value from the first call
        // made just before it.
        ResidualIdentityObservation? observed = null;
        if (activeAbsentIdentity is not null)
        {
            throw new InvalidDataException("identity_absence_reentrant");
        }

        void Current()
        {
            RequireCurrentWindows();
            var progress = readProgress();
            observed = UninstallResidualIdentities.ReconcileCore(
                original.Identity.Inventory,
                intents,
                progress,
                snapshot!.RemainingKeys,
                snapshot.RemainingCertificates);
            var verified = VerifyRosters();
            var identity = IdentityInventoryReconciliation.Observe(
                originalKeys,
                originalCertificates,
                verified);
            CngKeyOwnerAclModel.RequireRosteredOwner(
                identity,
                context.Request.OwnerSid);
            var identityObservation = new UninstallIdentityInventoryObservation(
                "cylavan.uninstall-identity-inventory-observation.v8",
                context.Request.InstallationId,
                context.Request.UninstallId,
                context.Request.CatalogSha256,
                identity,
                rotation!.ObserveWindows(originalKeys),
                enrollment!.ObserveWindows(originalKeys),
                controls!.ObserveWindows(),
                packages!.ObserveWindows(),
                "NOT_GRANTED",
                "NOT_GRANTED");
            var identityPlan = UninstallIdentityCleanupPlan.Create(
                identityObservation,
                inputs,
                verified,
                context.Request.OwnerSid);
            var combined = new UninstallCombinedInventory(
                "cylavan.uninstall-combined-inventory.v2",
                context.Request.OwnerSid,
                identityObservation,
                original.Data,
                identityPlan);
            combined = UninstallFenceTransition.NormalizeWindowsObservation(
                raw,
                combined,
                context.FenceBindingsWindows());
            InstallationUninstallCurrentInventory.RequireNonDataSnapshotMatch(
                original,
                combined);
            RequireCurrentWindows();
        }

        // Proves the armed, interrupted step's original identity is gone. Progress must name this
        // step as interrupted, using a 1-based sequence; for example, InterruptedStep 2 selects
        // Steps[1].
        void Absent(IdentityOperationStep step)
        {
            var progress = readProgress();
            if (progress.Status != "ARMED_NOT_REMOVED_RECOVERY_REQUIRED" ||
                progress.InterruptedStep is not int sequence ||
                UninstallIdentityOperation.PlanCore(intents).Steps[sequence - 1] != step)
            {
                throw new InvalidDataException("identity_absence_original_armed_step");
            }

            Current();
            // Keys are looked up by descriptor name and certificates by SHA-256 among what
            // remains. The full check runs before and after this lookup.
            if (step.Kind == "CNG_KEY"
                ? snapshot!.RemainingKeys.Any(k => k.Descriptor.Name == step.Name)
                : snapshot!.RemainingCertificates.Any(c => c.Sha256 == step.Name))
            {
                throw new InvalidDataException("identity_absence_original_still_present");
            }

            Current();
        }

        Current();
        // The delegate is installed only after the first check passes and is removed in finally,
        // so RequireAbsentOriginalIdentityWindows works only during consume.
        activeAbsentIdentity = Absent;
        try
        {
            consume(Current, observed!);
            Current();
        }
        finally
        {
            activeAbsentIdentity = null;
        }
    }
    /// <summary>
    /// With consume null this only checks the match; otherwise consume runs between data-current
    /// checks.
    /// </summary>
    internal void WithApprovedMatchWindows(byte[] approved, string owner, Action<Action>? consume) =>
        WithApprovedMatchCoreWindows(approved, owner, consume, null, null, null);
    /// <summary>
    /// Runs consume with the removal holders of a full approved-snapshot match; fences are
    /// required.
    /// </summary>
    internal void WithApprovedRemovalHoldersWindows(
        byte[] approved,
        string owner,
        Action<Action, IReadOnlyList<NativeRemovalInventoryFile>> consume)
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException("removal_inventory_fences_required");
        }
        WithApprovedMatchCoreWindows(
            approved,
            owner,
            null,
            consume,
            null);
    }

    /// <summary>
    /// Runs consume with content observed over the held data. The lowercase hex SHA-256 of approved
    /// serves as the approval hash.
    /// </summary>
    internal void WithApprovedDataContentWindows(
        byte[] approved,
        string owner,
        Action<Action, UninstallDataContentObservation> consume)
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException("data_content_fences_required");
        }

        WithApprovedMatchCoreWindows(
            approved,
            owner,
            null,
            null,
            (current, data, holders) => consume(
                current,
                UninstallDataContent.ObserveHeldWindows(
                    context,
                    Convert.ToHexStringLower(
                        System.Security.Cryptography.SHA256.HashData(approved)),
                    data,
                    holders,
                    current)));
    }

    /// <summary>
    /// Runs consume as a single data removal, with RequireMatchedDataRemovalWindows enabled for its
    /// holders and content.
    /// </summary>
    internal void WithApprovedSingleDataRemovalWindows(
        byte[] approved,
        string owner,
        Action<Action, IReadOnlyList<NativeRemovalInventoryFile>, UninstallDataContentObservation> consume)
    {
        if (!context.IsFenced)
        {
            throw new InvalidDataException("data_removal_fences_required");
        }

        WithApprovedMatchCoreWindows(
            approved,
            owner,
            null,
            null,
            null,
            consume);
    }

    /// <summary>
    /// Scans the data, rebuilds the full combined inventory and requires it to match approved, then
    /// runs whichever callbacks are non-null in this order: consume, consumeRemoval,
    /// consumeContent, consumeMutation.
    /// </summary>
    private void WithApprovedMatchCoreWindows(
        byte[] approved,
        string owner,
        Action<Action>? consume,
        Action<Action, IReadOnlyList<NativeRemovalInventoryFile>>? consumeRemoval,
        Action<Action, UninstallDataInventoryObservation,
            IReadOnlyList<NativeRemovalInventoryFile>>? consumeContent = null,
        Action<Action, IReadOnlyList<NativeRemovalInventoryFile>,
            UninstallDataContentObservation>? consumeMutation = null)
    {
        RequireCurrentWindows();
        if (owner != context.Request.OwnerSid)
        {
            throw new InvalidDataException("current_inventory_owner");
        }

        // With no holder-needing callback the plain held scan is enough. Otherwise the
        // removal-held scan runs, which also passes holders to Consume.
        if (consumeRemoval is null && consumeContent is null &&
            consumeMutation is null)
        {
            InstallationUninstallDataInventory.ScanContextHeldWindows(
                context,
                (data, current) => Consume(data, current, null),
                RequireCurrentWindows);
        }
        else
        {
            InstallationUninstallDataInventory.ScanContextRemovalHeldWindows(
                context,
                Consume,
                RequireCurrentWindows);
        }
        RequireCurrentWindows();
        return;

        // Called by the scan with the observed data and the scan's own current check. Identity and
        // data are observed together, so the match covers one consistent point in time.
        void Consume(
            UninstallDataInventoryObservation data,
            Action requireDataCurrent,
            IReadOnlyList<NativeRemovalInventoryFile>? holders)
        {
            RequireCurrentWindows();
            var verified = VerifyRosters();
            var identity = IdentityInventoryReconciliation.Observe(
                snapshot!.Keys,
                snapshot.Certificates,
                verified);
            CngKeyOwnerAclModel.RequireRosteredOwner(identity, owner);
            var identityObservation = new UninstallIdentityInventoryObservation(
                "cylavan.uninstall-identity-inventory-observation.v8",
                context.Request.InstallationId,
                context.Request.UninstallId,
                context.Request.CatalogSha256,
                identity,
                rotation!.ObserveWindows(snapshot.Keys),
                enrollment!.ObserveWindows(snapshot.Keys),
                controls!.ObserveWindows(),
                packages!.ObserveWindows(),
                "NOT_GRANTED",
                "NOT_GRANTED");
            var identityPlan = UninstallIdentityCleanupPlan.Create(
                identityObservation,
                inputs,
                verified,
                owner);
            var combined = new UninstallCombinedInventory(
                "cylavan.uninstall-combined-inventory.v2",
                owner,
                identityObservation,
                data,
                identityPlan);
            // Fence normalization applies only when fenced. Unfenced, the raw observation is
            // compared directly.
            if (context.IsFenced)
            {
                combined = UninstallFenceTransition.NormalizeWindowsObservation(
                    approved,
                    combined,
                    context.FenceBindingsWindows());
            }

            // Unlike the non-data variants, this match includes the data part, so any data change
            // since approval rejects the call.
            InstallationUninstallCurrentInventory.RequireSnapshotMatch(
                approved,
                combined);
            RequireCurrentWindows();
            requireDataCurrent();
            if (consume is not null)
            {
                consume(requireDataCurrent);
                requireDataCurrent();
            }

            if (consumeRemoval is not null)
            {
                consumeRemoval(
                    requireDataCurrent,
                    holders ?? throw new InvalidDataException(
                        "removal_inventory_holders_required"));
                requireDataCurrent();
            }

            if (consumeContent is not null)
            {
                consumeContent(
                    requireDataCurrent,
                    data,
                    holders ?? throw new InvalidDataException(
                        "data_content_holders_required"));
                requireDataCurrent();
            }

            if (consumeMutation is not null)
            {
                var removalHolders = holders ?? throw new InvalidDataException(
                    "data_removal_holders_required");
                var content = UninstallDataContent.ObserveHeldWindows(
                    context,
                    Convert.ToHexStringLower(
                        System.Security.Cryptography.SHA256.HashData(approved)),
                    data,
                    removalHolders,
                    requireDataCurrent);
                activeRemovalHolders = removalHolders;
                activeRemovalContent = content;
                // The removal's current check combines the inventory check with the scan's data
                // check. The finally block clears all three fields even when consumeMutation
                // throws.
                activeRemovalCurrent = () =>
                {
                    RequireCurrentWindows();
                    requireDataCurrent();
                };
                try
                {
                    consumeMutation(
                        activeRemovalCurrent,
                        removalHolders,
                        content);
                    requireDataCurrent();
                }
                finally
                {
                    activeRemovalCurrent = null;
                    activeRemovalContent = null;
                    activeRemovalHolders = null;
                }
            }

            RequireCurrentWindows();
        }
    }
    /// <summary>
    /// Releases the owned handles in reverse acquisition order. Later calls return immediately.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        for (var index = owned.Count - 1; index >= 0; index--)
        {
            owned[index].Dispose();
        }
    }

    /// <summary>
    /// An opened roster: a lease on its directory, the open file, and the bytes read once at open.
    /// Verification uses the held bytes, while RequireCurrentWindows re-checks the file and
    /// directory on disk.
    /// </summary>
    private sealed class Input : IDisposable
    {
        private readonly NativeDirectoryLease parent;
        private readonly NativeInventoryFile file;
        internal byte[] Bytes { get; }
        private Input(NativeDirectoryLease parent, NativeInventoryFile file, byte[] bytes)
        {
            this.parent = parent;
            this.file = file;
            Bytes = bytes;
        }
        /// <summary>
        /// Opens a roster with a 1 MiB cap and requires its SHA-256 to equal the pinned value. It
        /// reads the bytes, then proves directory privacy and file ownership for owner.
        /// </summary>
        internal static Input OpenWindows(UninstallIdentityRosterInput input, string owner)
        {
            var directory = Path.GetDirectoryName(input.Path)!;
            var parent = NativeDirectoryLease.AcquireWindows([directory]);
            NativeInventoryFile? opened = null;
            try
            {
                opened = NativeInventoryFile.OpenWindows(input.Path, 1024L * 1024L, false);
                if (opened.Sha256 != input.Sha256)
                {
                    throw new InvalidDataException("current_inventory_roster_pin");
                }

                using var stream = new MemoryStream();
                opened.CopyToMemoryWindows(stream);
                var result = new Input(parent, opened, stream.ToArray());
                result.RequireCurrentWindows(owner);
                return result;
            }
            catch
            {
                opened?.Dispose();
                parent.Dispose();
                throw;
            }
        }
        internal void RequireCurrentWindows(string owner)
        {
            parent.RequireCurrentWindows();
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(
                Path.GetDirectoryName(file.Observation.Path)!,
                owner);
            NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
        }
        /// <summary>
        /// Re-checks the roster before handing its file out as a trust source.
        /// </summary>
        internal NativeInventoryFile TrustFileWindows(string owner)
        {
            RequireCurrentWindows(owner);
            return file;
        }
        /// <summary>
        /// The file is closed before the directory lease it was opened under.
        /// </summary>
        public void Dispose()
        {
            file.Dispose();
            parent.Dispose();
        }
    }
}
