/*
 * Keeps the package-removal journal that follows the identity phase open on Windows. It pins the
 * identity phase file, the package intents file, the journal directory, its plan and every step
 * record, so each later step can recheck that none of them changed. OpenWindows verifies both
 * input files byte for byte against fresh derivations, then hands its leases and file handles to
 * the instance, which releases them in reverse order on Dispose. RequireCurrentWindows is the
 * revalidation hook that the step methods (ArmStepWindows, RecordOutcomeWindows,
 * RecordAbsenceWindows) call around each transition, and every record they write joins the
 * revalidated set. Once the package phase is terminal, SavePackagePhaseWindows writes the package
 * phase record and SaveControlIntentsWindows derives control intents from it.
 * ControlRecoveryWindows rechecks both records and the terminal data files before opening control
 * recovery and capturing trust sources.
 */
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>
/// In the shown code, instances are built only by OpenWindows, which fills the owned, lease, file
/// and directory lists after the private constructor runs.
/// </summary>
internal sealed class NativePackageResidualJournal : IDisposable
{
    private readonly NativeUninstallInventoryContext context;
    /// <summary>
    /// Caller-supplied check, run at the start and end of RequireCurrentWindows and passed into
    /// every InspectCore and ExpectedCore call, so outside evidence is rechecked alongside this
    /// journal's own files.
    /// </summary>
    private readonly Action evidenceCurrent;
    /// <summary>
    /// Full path of the identity phase file; RequireCurrentWindows and ControlRecoveryWindows use
    /// it to find that file's handle among the held files.
    /// </summary>
    private readonly string phasePath;
    /// <summary>
    /// Identity phase bytes read once at open; every RequireCurrentWindows call compares them with
    /// a fresh identity phase derivation and with the held file's SHA-256.
    /// </summary>
    private readonly byte[] phaseBytes;
    private readonly byte[] intentsBytes;
    private readonly IdentityRemovalIntents identities;
    private readonly string identityDirectory;
    private readonly string dataOperationDirectory;
    private readonly IdentityOperationObservation identityProgress;
    internal string Directory { get; }
    internal UninstallCombinedInventory Approved { get; }
    /// <summary>
    /// Returns a new array from ToArray each time, so callers cannot change the pinned intents that
    /// Plan and every inspection are derived from.
    /// </summary>
    internal byte[] Intents => intentsBytes.ToArray();
    internal PackageOperationPlan Plan { get; }
    /// <summary>
    /// Replaced only after a fresh InspectCore result has been accepted: in AcceptTransition, or in
    /// RecordAbsenceWindows once absence.json is held.
    /// </summary>
    internal PackageOperationObservation Progress { get; private set; }
    /// <summary>
    /// Everything that must be released, kept in acquisition order so Dispose can walk it
    /// backwards. The leases, files and privateDirectories lists below are the subsets that
    /// RequireCurrentWindows revalidates.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    private readonly List<NativeDirectoryLease> leases = [];
    private readonly List<NativeInventoryFile> files = [];
    private readonly List<string> privateDirectories = [];
    private bool disposed;
    private NativePackageResidualJournal(
        NativeUninstallInventoryContext context,
        UninstallCombinedInventory approved,
        IdentityRemovalIntents identities,
        IdentityOperationObservation progress,
        string identityDirectory,
        string dataDirectory,
        string phase,
        string directory,
        byte[] phaseBytes,
        byte[] intents,
        Action current)
    {
        this.context = context;
        dataOperationDirectory = dataDirectory;
        Approved = approved;
        this.identities = identities;
        identityProgress = progress;
        this.identityDirectory = identityDirectory;
        phasePath = phase;
        this.phaseBytes = phaseBytes;
        intentsBytes = intents;
        Directory = directory;
        evidenceCurrent = current;
        // Plan is derived once from the pinned intents; RequireTerminal later compares its step
        // count with the residual counts.
        Plan = UninstallPackageOperation.PlanCore(intents, approved.Identity.Packages);
        // Initial progress comes from the on-disk journal at open time. RequireCurrentWindows
        // fails if a later inspection differs from the cached value.
        Progress = UninstallPackageOperation.InspectCore(directory, intents, approved.Identity.Packages, current);
    }

    /// <summary>
    /// Before control recovery, checks that the package phase and control intents files on disk are
    /// exactly what this journal and the current graph would produce now. It then opens the
    /// recovery, requires the terminal data batch and data phase files to re-derive exactly,
    /// captures all of them as trust sources, and re-requires the terminal package state before
    /// returning.
    /// </summary>
    internal ControlRecoveryObservation ControlRecoveryWindows(
        NativeUninstallCurrentInventory graph,
        string phasePath,
        string controlPath,
        string recoveryDirectory,
        Action current,
        bool create)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("control_recovery_requires_native_windows"); }
        RequireTerminal(graph, current);
        // Paths are normalised first so the alias check and the root checks below compare like
        // with like.
        phasePath = Path.GetFullPath(phasePath);
        controlPath = Path.GetFullPath(controlPath);
        recoveryDirectory = Path.GetFullPath(recoveryDirectory);
        // The phase file, the control file, the recovery directory and its trust capture directory
        // must each pass ExternalPath, so none of them lies inside a directory this journal
        // observes.
        foreach (var path in new[] { phasePath, controlPath, recoveryDirectory, NativeControlTrustCapture.DirectoryFor(recoveryDirectory) })
        { ExternalPath(path); }
        // Neither input file may sit inside the trust capture directory, into which recovery
        // copies its sources.
        foreach (var input in new[] { phasePath, controlPath })
        {
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                input,
                [NativeControlTrustCapture.DirectoryFor(recoveryDirectory)]);
        }
        context.RequireIdentityInputPaths([phasePath, controlPath, recoveryDirectory]);
        // Rejects one file given as both the package phase and the control intents input.
        if (InstallationProfileCatalogStore.Paths.Equals(phasePath, controlPath))
        { throw new InvalidDataException("control_recovery_input_alias"); }
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(phasePath, [recoveryDirectory]);
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(controlPath, [recoveryDirectory]);
        // Holds the three parent directories for the rest of the method; Validate rechecks these
        // leases each time it runs.
        using var parents = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(phasePath)!, Path.GetDirectoryName(controlPath)!, Path.GetDirectoryName(recoveryDirectory)!]);
        using var phaseFile = NativeInventoryFile.OpenWindows(phasePath, 1048576L, false);
        using var controlFile = NativeInventoryFile.OpenWindows(controlPath, 1048576L, false);
        // Revalidation handed to every downstream call. It runs the caller's check and the parent
        // leases, requires each parent directory to be private to the binding's owner SID, and
        // rechecks both input files' currency and owner.
        void Validate()
        {
            current();
            parents.RequireCurrentWindows();
            foreach (var dir in new[] { phasePath, controlPath, recoveryDirectory })
            { Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(dir)!, identities.Binding.OwnerSid); }
            foreach (var file in new[] { phaseFile, controlFile })
            {
                file.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(file, identities.Binding.OwnerSid);
            }
        }
        Validate();
        // Rebuilds the expected package phase from the cached Progress, running Validate during
        // derivation; the phase file must equal its serialisation exactly.
        var expected = ExpectedPhase(Validate);
        var exactPhase = JsonSerializer.SerializeToUtf8Bytes(expected);
        // Both the bytes read now and the hash recorded for the handle must match, so a file that
        // differs in either check is rejected.
        if (!Read(phaseFile).AsSpan().SequenceEqual(exactPhase)
            || phaseFile.Sha256 != UninstallPackagePhase.Hash(exactPhase))
        { throw new InvalidDataException("control_recovery_exact_phase_required"); }
        // Control intents are re-encoded from the controls observed after the package phase and
        // bound to the phase file's hash, so a stale or hand-edited control file fails the
        // comparison below.
        var controls = graph.ActualControlsAfterPackagePhaseWindows(this);
        var sourceScopes = Approved.Identity.Packages.CurrentPackages.SelectMany(p => p.Profiles).Select(p => p.Scope).ToArray();
        var exactIntents = UninstallControlIntents.EncodeCore(identities.Binding, phaseFile.Sha256, expected, controls, Approved.Identity.Packages, sourceScopes);
        if (!Read(controlFile).AsSpan().SequenceEqual(exactIntents)
            || controlFile.Sha256 != UninstallPackagePhase.Hash(exactIntents))
        { throw new InvalidDataException("control_recovery_exact_control_intents_required"); }
        // The typed form is needed only to derive the recovery pins; the exact bytes are what
        // recovery itself receives.
        var typedIntents = JsonSerializer.Deserialize<ControlRemovalIntents>(exactIntents)!;
        var controlPins = graph.ControlRecoveryInputsWindows(this, typedIntents);
        // Recovery is opened with Validate as its revalidation callback and is disposed when this
        // method returns.
        using var recovery = NativeControlRecovery.OpenWindows(context, exactIntents, controlPins, recoveryDirectory, Validate, create, graph.ControlRecoveryRostersWindows(this));
        var observation = recovery.ObserveWindows();
        // The terminal data batch and data phase are read from fixed names inside the data
        // operation directory.
        var batchPath = Path.Combine(dataOperationDirectory, "batch.json");
        var dataPhasePath = Path.Combine(dataOperationDirectory, "data-phase.json");
        context.RequireIdentityInputPaths([batchPath, dataPhasePath]);
        using var dataParent = NativeDirectoryLease.AcquireWindows([dataOperationDirectory]);
        using var batchFile = NativeInventoryFile.OpenWindows(batchPath, 1048576L, false);
        using var dataPhaseFile = NativeInventoryFile.OpenWindows(dataPhasePath, 1048576L, false);
        // Extends Validate with the data directory lease, that directory's ownership and the two
        // data files' currency and owner.
        void ValidateWithData()
        {
            Validate();
            dataParent.RequireCurrentWindows();
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(dataOperationDirectory, identities.Binding.OwnerSid);
            foreach (var file in new[] { batchFile, dataPhaseFile })
            {
                file.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(file, identities.Binding.OwnerSid);
            }
        }
        ValidateWithData();
        // Decodes the terminal data from the batch and data phase bytes against the approved data
        // and the identity binding.
        var terminalData = RecoveredTerminalData.DecodeCore(Read(batchFile), Read(dataPhaseFile), Approved.Data, identities.Binding);
        var terminalDataPhase = UninstallSingleDataRemoval.InspectBatchRecoveryCore(dataOperationDirectory, terminalData, ValidateWithData);
        // Re-deriving the data phase from disk must reproduce the data phase file byte for byte,
        // otherwise the data phase changed since it was terminal.
        if (!UninstallDataPhase.ReadCore(
                dataOperationDirectory,
                terminalData,
                terminalDataPhase).AsSpan().SequenceEqual(Read(dataPhaseFile)))
        { throw new InvalidDataException("control_recovery_terminal_data_phase_changed"); }
        ValidateWithData();
        // Uses this.phasePath, the identity phase path pinned at open, not the package phase
        // parameter. Single throws unless exactly one held file matches.
        var terminalIdentityFile = files.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path, this.phasePath));
        // The decoded value is not kept; the call checks the data phase bytes, the held identity
        // phase file and the expected package phase together.
        RecoveredTerminalIdentities.DecodeCore(
            Approved,
            identities.Binding,
            Read(dataPhaseFile),
            Read(terminalIdentityFile),
            expected);
        // The trust sources are the graph's own sources, minus any of kind RECOVERY_DATA_PHASE,
        // plus the five files pinned in this method, each under its own kind label.
        using var recoverySources = NativeControlTrustCapture.OpenWindows(
            context,
            NativeControlTrustCapture.DirectoryFor(recoveryDirectory),
            observation.PlanSha256,
            [.. graph.ControlTrustSourcesWindows(this)
                .Where(source => source.Kind != "RECOVERY_DATA_PHASE"),
             new NativeTrustSource(
                controlFile,
                "CONTROL_INTENTS",
                []),
            new NativeTrustSource(phaseFile, "PACKAGE_PHASE", []),
            new NativeTrustSource(batchFile, "TERMINAL_DATA_BATCH", []),
            new NativeTrustSource(dataPhaseFile, "TERMINAL_DATA_PHASE", []),
            new NativeTrustSource(terminalIdentityFile, "TERMINAL_IDENTITY_PHASE", [])],
            ValidateWithData,
            create);
        // Recovery must confirm that its copied trust matches the captured sources before the
        // capture observation is merged into the returned observation.
        recovery.VerifyCopiedTrustWindows(recoverySources);
        observation = observation with { TrustCapture = recoverySources.ObserveWindows() };
        // The package state must still be terminal after recovery and capture, rechecked with
        // Validate.
        RequireTerminal(graph, Validate);
        return observation;
    }
    /// <summary>
    /// Requires a path the caller supplies to be an identity input path outside every observed
    /// root: each control namespace directory, each data profile source, the data operation,
    /// identity and journal directories, and the journal's publisher recovery directory.
    /// </summary>
    private void ExternalPath(string path)
    {
        context.RequireIdentityInputPaths([path]);
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
            path,
            Approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path)
                .Concat(Approved.Data.Profiles.Select(p => p.SourcePath))
                .Append(dataOperationDirectory)
                .Append(identityDirectory)
                .Append(Directory)
                .Append(NativePackagePublisherRecovery.DirectoryFor(Directory)));
    }

    /// <summary>
    /// Terminal means the graph's absence frame holds, the package phase is complete for the cached
    /// Progress, and the residual counts read zero for Item1, null for Item3 and the plan's step
    /// count for Item2. With a three-step plan, only (0, 3, null) passes. The caller check runs
    /// before and after.
    /// </summary>
    private void RequireTerminal(NativeUninstallCurrentInventory graph, Action current)
    {
        current();
        graph.RequirePackageAbsenceFrameWindows(this, false);
        UninstallPackagePhase.RequireCompleteCore(intentsBytes, Approved.Identity.Packages, Progress);
        var residual = graph.PackageResidualCountsWindows();
        if (residual.Item1 != 0 || residual.Item3 is not null || residual.Item2 != Plan.Steps.Length)
        { throw new InvalidDataException("package_phase_actual_terminal_absence_required"); }
        current();
    }

    /// <summary>
    /// Returns the expected package phase as a typed record. Callers re-serialise it and compare
    /// bytes, so their checks rely on that round trip reproducing the derived bytes.
    /// </summary>
    private PackagePhaseRecord ExpectedPhase(Action current)
        => JsonSerializer.Deserialize<PackagePhaseRecord>(
            UninstallPackagePhase.ExpectedCore(
                Directory,
                intentsBytes,
                Approved.Identity.Packages,
                Progress,
                current))!;
    /// <summary>
    /// Reads the entire held file into a new array; every byte comparison in this class goes
    /// through it.
    /// </summary>
    private static byte[] Read(NativeInventoryFile file)
    { using var stream = new MemoryStream(); file.CopyToMemoryWindows(stream); return stream.ToArray(); }

    /// <summary>
    /// Throws unless everything pinned is still as it was. The checked set covers the context and
    /// evidence, every lease, the owner of every private directory, every held file's currency and
    /// owner, and the package progress re-inspected from disk. It also covers the identity phase
    /// bytes re-derived from the identity progress and the held identity phase file's hash. The
    /// context and evidence are checked again at the end, bracketing the whole run.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_residual_requires_native_windows"); }
        // After Dispose the handles are released, so any later use of the journal fails here
        // rather than validating closed files.
        if (disposed) { throw new InvalidDataException("package_residual_journal_released"); }
        context.RequireCurrent(); evidenceCurrent();
        foreach (var lease in leases) { lease.RequireCurrentWindows(); }
        foreach (var directory in privateDirectories) { Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, identities.Binding.OwnerSid); }
        foreach (var file in files)
        {
            file.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(file, identities.Binding.OwnerSid);
        }
        // Any difference from the cached Progress means the on-disk journal moved without going
        // through this object's transitions.
        if (UninstallPackageOperation.InspectCore(Directory, intentsBytes, Approved.Identity.Packages, evidenceCurrent)
            != Progress) { throw new InvalidDataException("package_residual_progress_changed"); }
        var expectedPhase = UninstallIdentityPhase.ExpectedCore(identityDirectory, identities, identityProgress, evidenceCurrent);
        if (!phaseBytes.AsSpan().SequenceEqual(expectedPhase)) { throw new InvalidDataException("package_residual_phase_changed"); }
        // The held file's recorded SHA-256 must equal the lowercase hex SHA-256 of the pinned
        // identity phase bytes.
        if (files.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path, phasePath)).Sha256
            != Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(phaseBytes)))
        { throw new InvalidDataException("package_residual_phase_pin_changed"); }
        context.RequireCurrent(); evidenceCurrent();
    }

    /// <summary>
    /// Records absence for the interrupted step by writing absence.json into its step directory,
    /// then holds the new file and refreshes Progress.
    /// </summary>
    internal PackageOperationObservation RecordAbsenceWindows(NativeUninstallCurrentInventory graph)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_absence_requires_native_windows"); }
        graph.RequirePackageAbsenceFrameWindows(this, true);
        RequireCurrentWindows();
        // Value throws if no step is interrupted, so absence can be recorded only for a step
        // already under way.
        var sequence = Progress.InterruptedStep!.Value;
        var written = false;
        var path = Path.Combine(UninstallPackageOperation.StepDirectory(Directory, sequence), "absence.json");
        context.RequireIdentityInputPaths([path]);
        // Until the record is written the frame check runs with true, and afterwards with false,
        // through the written flag.
        void Current()
        {
            graph.RequirePackageAbsenceFrameWindows(this, !written);
            RequireCurrentWindows();
        }
        // Run once the record exists: the new file is opened, kept for disposal and revalidation,
        // owner-checked, and Progress is re-inspected before written is set.
        void RecordAndHold()
        {
            var file = NativeInventoryFile.OpenWindows(path, 1048576L, false);
            owned.Add(file); files.Add(file); NativeRotationOriginInventory.CheckOwnerWindows(file, identities.Binding.OwnerSid);
            Progress = UninstallPackageOperation.InspectCore(Directory, intentsBytes, Approved.Identity.Packages, evidenceCurrent);
            written = true;
        }
        UninstallPackageOperation.RecordAbsenceCore(Directory, intentsBytes, Approved.Identity.Packages, sequence, Current, RecordAndHold);
        // Final check in the written state, so the returned Progress is confirmed against the
        // post-write frame.
        Current();
        return Progress;
    }

    /// <summary>
    /// Opens and keeps a newly written record so that RequireCurrentWindows revalidates it from
    /// then on and Dispose releases it.
    /// </summary>
    private NativeInventoryFile HoldNew(string path)
    {
        context.RequireIdentityInputPaths([path]);
        var file = NativeInventoryFile.OpenWindows(path, 1048576L, false);
        owned.Add(file); files.Add(file);
        NativeRotationOriginInventory.CheckOwnerWindows(file, identities.Binding.OwnerSid);
        return file;
    }

    /// <summary>
    /// Re-inspects the journal and lets TransitionCore judge the before and after states for this
    /// kind and sequence. Progress is replaced only after that call returns, so a rejected
    /// transition leaves the cached state unchanged.
    /// </summary>
    private void AcceptTransition(PackageOperationObservation before, PackageJournalTransition kind, int sequence)
    {
        var observed = UninstallPackageOperation.InspectCore(
            Directory,
            intentsBytes,
            Approved.Identity.Packages,
            evidenceCurrent);
        UninstallPackageResume.TransitionCore(before, observed, kind, sequence);
        Progress = observed;
    }

    /// <summary>
    /// Brings the step with this sequence to the armed state and returns the held armed.json
    /// handle. A new step is created first when none is interrupted; a created but unarmed step is
    /// then armed. The method ends by requiring exactly this sequence to be armed and not removed.
    /// </summary>
    internal NativeInventoryFile ArmStepWindows(NativeUninstallCurrentInventory graph, int sequence)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_resume_requires_native_windows"); }
        graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.ArmStep, sequence);
        RequireCurrentWindows();
        var stepDirectory = UninstallPackageOperation.StepDirectory(Directory, sequence);
        var arm = Path.Combine(stepDirectory, "armed.json");
        context.RequireIdentityInputPaths([arm, Path.Combine(stepDirectory, "outcome.json")]);
        // With no interrupted step, the step directory is created and leased before arming, and
        // the CreateStep transition is accepted before the ArmStep frame is checked again.
        if (Progress.InterruptedStep is null)
        {
            graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.CreateStep, sequence);
            var before = Progress;
            UserPrivateDirectory.CreateWindows(stepDirectory, true);
            var parent = NativeDirectoryLease.AcquireWindows([stepDirectory]);
            owned.Add(parent); leases.Add(parent); privateDirectories.Add(stepDirectory);
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(stepDirectory, identities.Binding.OwnerSid);
            AcceptTransition(before, PackageJournalTransition.CreateStep, sequence);
            graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.ArmStep, sequence);
        }
        // This branch also covers resuming a step whose directory exists but whose armed.json was
        // never written.
        if (Progress.Status == "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED")
        {
            var before = Progress;
            UninstallPackageOperation.ArmExistingCore(
                Directory,
                intentsBytes,
                Approved.Identity.Packages,
                sequence,
                () => graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.ArmStep, sequence),
                () =>
                {
                    HoldNew(arm);
                    AcceptTransition(before, PackageJournalTransition.ArmStep, sequence);
                });
        }
        RequireCurrentWindows();
        graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.ArmStep, sequence);
        // Any other interrupted sequence or status, including one further along than armed, is
        // rejected rather than re-armed.
        if (Progress.InterruptedStep != sequence
            || Progress.Status != "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED")
        { throw new InvalidDataException("package_resume_exact_current_arm_required"); }
        return files.Single(file => InstallationProfileCatalogStore.Paths.Equals(file.Observation.Path, arm));
    }

    /// <summary>
    /// Confirms the native removal outcome for the armed step, holds the outcome.json it produces
    /// and accepts the NativeOutcome transition. Both sides are bracketed by the frame check and
    /// RequireCurrentWindows.
    /// </summary>
    internal void RecordOutcomeWindows(
        NativeUninstallCurrentInventory graph,
        int sequence,
        NativePackageRemovalConfirmation native)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_resume_requires_native_windows"); }
        graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.NativeOutcome, sequence);
        RequireCurrentWindows();
        var before = Progress;
        UninstallPackageOperation.ConfirmWindows(
            Directory,
            intentsBytes,
            Approved.Identity.Packages,
            sequence,
            native,
            () => graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.NativeOutcome, sequence),
            () =>
            {
                HoldNew(Path.Combine(UninstallPackageOperation.StepDirectory(Directory, sequence), "outcome.json"));
                AcceptTransition(before, PackageJournalTransition.NativeOutcome, sequence);
            });
        RequireCurrentWindows();
        graph.RequirePackageJournalTransitionWindows(this, PackageJournalTransition.NativeOutcome, sequence);
    }

    /// <summary>
    /// Writes the terminal package phase record to output, rereads it through a fresh handle, and
    /// requires the bytes and hash to equal the derived record. It then returns a receipt built
    /// from the expected record with three fixed status strings.
    /// </summary>
    internal PackagePhaseReceipt SavePackagePhaseWindows(
        NativeUninstallCurrentInventory graph,
        string output,
        Action current)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_phase_requires_native_windows"); }
        RequireTerminal(graph, current);
        ExternalPath(output);
        using var parent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(output)!]);
        void CurrentWithOutput()
        {
            current();
            parent.RequireCurrentWindows();
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, identities.Binding.OwnerSid);
        }
        // The output directory's ownership is checked once before derivation, then again in every
        // CurrentWithOutput call.
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, identities.Binding.OwnerSid);
        var expected = ExpectedPhase(CurrentWithOutput);
        var exactPhase = JsonSerializer.SerializeToUtf8Bytes(expected);
        CurrentWithOutput();
        UninstallSingleDataRemoval.Save(output, exactPhase);
        // The saved file is reopened rather than trusted, and its content is compared with the
        // exact bytes after revalidation.
        using var observed = NativeInventoryFile.OpenWindows(output, 1048576L, false);
        NativeRotationOriginInventory.CheckOwnerWindows(observed, identities.Binding.OwnerSid);
        using var stream = new MemoryStream();
        observed.CopyToMemoryWindows(stream);
        CurrentWithOutput();
        observed.RequireCurrentWindows();
        if (!stream.ToArray().AsSpan().SequenceEqual(exactPhase)
            || observed.Sha256 != UninstallPackagePhase.Hash(exactPhase))
        { throw new InvalidDataException("package_phase_record_changed"); }
        // Requires terminal state again after the write, now including the output directory
        // checks.
        RequireTerminal(graph, CurrentWithOutput);
        return new PackagePhaseReceipt(
            "cylavan.package-phase-receipt.v1",
            observed.Sha256,
            expected.SelectedFiles,
            expected.SelectedArchives,
            expected.PreservedOtherVersionTrees,
            expected.RecordedOutcomes,
            expected.ReconciledAbsences,
            expected.Status,
            "NOT_GRANTED",
            "NOT_CONFIRMED",
            "NOT_GRANTED");
    }

    /// <summary>
    /// Requires the package phase file at phasePath to equal the current expected phase exactly. It
    /// then encodes control intents from the actual controls bound to that file's hash, writes them
    /// to output, verifies the written bytes, and returns counts from the decoded intents.
    /// </summary>
    internal ControlIntentReceipt SaveControlIntentsWindows(
        NativeUninstallCurrentInventory graph,
        string phasePath,
        string output,
        Action current)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("control_intents_requires_native_windows"); }
        RequireTerminal(graph, current);
        ExternalPath(phasePath);
        ExternalPath(output);
        context.RequireIdentityInputPaths([phasePath, output]);
        // Phase input and output must be different files, compared as full paths.
        if (InstallationProfileCatalogStore.Paths.Equals(Path.GetFullPath(phasePath), Path.GetFullPath(output)))
        { throw new InvalidDataException("control_intents_phase_output_alias"); }
        using var inputParent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(phasePath)!]);
        using var outputParent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(output)!]);
        using var input = NativeInventoryFile.OpenWindows(phasePath, 1048576L, false);
        void CurrentWithPair()
        {
            current();
            inputParent.RequireCurrentWindows(); outputParent.RequireCurrentWindows();
            foreach (var directory in new[] { Path.GetDirectoryName(phasePath)!, Path.GetDirectoryName(output)! })
            { Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, identities.Binding.OwnerSid); }
            input.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(input, identities.Binding.OwnerSid);
        }
        // The input's owner is checked before its contents are first read and compared.
        NativeRotationOriginInventory.CheckOwnerWindows(input, identities.Binding.OwnerSid);
        var expected = ExpectedPhase(CurrentWithPair);
        var expectedBytes = JsonSerializer.SerializeToUtf8Bytes(expected);
        if (!Read(input).AsSpan().SequenceEqual(expectedBytes)
            || input.Sha256 != UninstallPackagePhase.Hash(expectedBytes))
        { throw new InvalidDataException("control_intents_exact_package_phase_required"); }
        var controls = graph.ActualControlsAfterPackagePhaseWindows(this);
        var sourceScopes = Approved.Identity.Packages.CurrentPackages.SelectMany(p => p.Profiles).Select(p => p.Scope).ToArray();
        // The control intents are bound to the input file's hash, so they are tied to this exact
        // phase record.
        var exact = UninstallControlIntents.EncodeCore(
            identities.Binding,
            input.Sha256,
            expected,
            controls,
            Approved.Identity.Packages,
            sourceScopes);
        CurrentWithPair();
        UninstallSingleDataRemoval.Save(output, exact);
        using var observed = NativeInventoryFile.OpenWindows(output, 1048576L, false);
        NativeRotationOriginInventory.CheckOwnerWindows(observed, identities.Binding.OwnerSid);
        using var stream = new MemoryStream();
        observed.CopyToMemoryWindows(stream);
        CurrentWithPair(); observed.RequireCurrentWindows();
        if (!stream.ToArray().AsSpan().SequenceEqual(exact)
            || observed.Sha256 != UninstallPackagePhase.Hash(exact))
        { throw new InvalidDataException("control_intents_record_changed"); }
        // Decoded only to report the candidate, deferred and completed-archive counts in the
        // receipt.
        var intents = JsonSerializer.Deserialize<ControlRemovalIntents>(exact)!;
        RequireTerminal(graph, CurrentWithPair);
        return new ControlIntentReceipt(
            "cylavan.control-intent-receipt.v1",
            observed.Sha256,
            intents.Candidates.Length,
            intents.Deferred.Length,
            intents.CompletedArchives.Length,
            "CONTROL_MEMBERSHIP_RECORDED_NATIVE_RETIREMENT_ADMISSION_REQUIRED",
            "NOT_GRANTED",
            "NOT_CONFIRMED",
            "NOT_GRANTED");
    }
    /// <summary>
    /// Opens the package operation journal after the identity terminal. The identity phase file
    /// must equal a fresh derivation from the terminal identity progress, and the package intents
    /// file must be exactly the encoding bound to that phase file; both are held, together with
    /// the journal directory, its plan and every step directory and record already present.
    /// </summary>
    internal static NativePackageResidualJournal OpenWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved,
        IdentityRemovalIntents identities, IdentityOperationObservation progress, string dataDirectory, string identityDirectory,
        string phase, string packageIntents, string directory, Action current)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("package_residual_requires_native_windows"); }
        // The phase file, the intents file and the plan file must all be identity input paths
        // before anything is opened.
        context.RequireIdentityInputPaths([phase, packageIntents, Path.Combine(directory, "package-plan.json")]);
        // The journal directory must lie outside the control namespace directories and the data
        // and identity operation directories. The two input files must also lie outside the
        // journal directory.
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,
            approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory).Append(identityDirectory));
        foreach (var path in new[] { phase, packageIntents })
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path,
                approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory).Append(identityDirectory).Append(directory));
        var owner = identities.Binding.OwnerSid;
        // Handles are gathered in local lists first, so the catch block can release them if the
        // journal is never constructed.
        var owned = new List<IDisposable>(); var leases = new List<NativeDirectoryLease>();
        var files = new List<NativeInventoryFile>(); var privateDirectories = new List<string>();
        NativePackageResidualJournal? journal = null;
        try
        {
            void Lease(string path)
            {
                var lease = NativeDirectoryLease.AcquireWindows([path]);
                owned.Add(lease); leases.Add(lease); privateDirectories.Add(path);
                Ralbevia.Updates.WindowsPrivateDirectory.Validate(path, owner);
            }
            NativeInventoryFile Hold(string path)
            {
                var file = NativeInventoryFile.OpenWindows(path, 1048576L, false);
                owned.Add(file); files.Add(file);
                NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
                return file;
            }
            // Distinct leases a shared parent only once when the phase file, intents file and
            // journal directory share a folder.
            foreach (var parent in new[] { Path.GetDirectoryName(phase)!, Path.GetDirectoryName(packageIntents)!, directory }.Distinct(InstallationProfileCatalogStore.Paths))
                Lease(parent);
            var phaseFile = Hold(phase);
            var intentsFile = Hold(packageIntents);
            var phaseBytes = Read(phaseFile);
            var intentsBytes = Read(intentsFile);
            // The identity phase file must be exactly what the terminal identity progress derives
            // now.
            if (!phaseBytes.AsSpan().SequenceEqual(UninstallIdentityPhase.ExpectedCore(identityDirectory, identities, progress, current)))
            { throw new InvalidDataException("package_residual_identity_phase_changed"); }
            var scopes = approved.IdentityPlan!.Inputs.Rosters.Select(r => r.Scope).ToArray();
            // The intents must re-encode exactly, bound to the identity phase file's hash and to
            // the roster scopes of the approved identity plan.
            if (!intentsBytes.AsSpan().SequenceEqual(UninstallPackageIntents.EncodeCore(identities.Binding, phaseFile.Sha256, approved.Identity.Packages, scopes)))
            { throw new InvalidDataException("package_residual_intents_changed"); }
            Hold(Path.Combine(directory, "package-plan.json"));
            // Step directories are scanned in plan order and scanning stops at the first missing
            // one, so step directories after a gap are not leased.
            foreach (var step in UninstallPackageOperation.PlanCore(intentsBytes, approved.Identity.Packages).Steps)
            {
                var child = UninstallPackageOperation.StepDirectory(directory, step.Sequence);
                if (!System.IO.Directory.Exists(child)) { break; }
                Lease(child);
                foreach (var name in new[] { "armed.json", "outcome.json", "absence.json" })
                {
                    var path = Path.Combine(child, name);
                    // Only records already present are held; steps add their records later through
                    // HoldNew.
                    if (File.Exists(path)) { context.RequireIdentityInputPaths([path]); Hold(path); }
                }
            }
            journal = new NativePackageResidualJournal(context, approved, identities, progress, identityDirectory, dataDirectory,
                phase, directory, phaseBytes, intentsBytes, current);
            // Ownership moves to the journal here; from now on the journal's Dispose releases
            // these handles.
            journal.owned.AddRange(owned); journal.leases.AddRange(leases); journal.files.AddRange(files);
            journal.privateDirectories.AddRange(privateDirectories);
            // A final full revalidation; if it throws, the catch block disposes the journal and
            // with it every transferred handle.
            journal.RequireCurrentWindows();
            return journal;
        }
        catch
        {
            // Without a journal, the locally gathered handles are released newest first before the
            // exception is rethrown.
            if (journal is not null) { journal.Dispose(); }
            else { for (var i = owned.Count - 1; i >= 0; i--) { owned[i].Dispose(); } }
            throw;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Handles are released newest first, so records opened inside a
        // leased directory close before that directory's lease.
        if (disposed) { return; } disposed = true;
        for (var i = owned.Count - 1; i >= 0; i--) { owned[i].Dispose(); }
    }
}
