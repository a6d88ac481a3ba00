/*
 * Records and checks, on disk, a numbered plan for removing selected certificates and CNG keys,
 * and reports how far a removal got and whether a step was interrupted. The plan is derived
 * deterministically from the removal intents and written once as identity-plan.json. Each step
 * then gets an eight-digit directory that moves from empty, to armed.json, to armed.json plus
 * either outcome.json or absence.json. Every writer recomputes the expected bytes from the
 * intents, reads back what it wrote, and first calls InspectCore to prove that earlier steps are
 * settled and the current step is in the required state. The Windows entry points hold native
 * leases and file handles over the tree and pass a callback that the core methods run between
 * stages to re-check those holds.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

public static class UninstallIdentityOperation
{
    /// <summary>
    /// Lowercase hex SHA-256; every digest in the plan, the step records and the observation uses
    /// this form, so digests compare as plain strings.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Steps list all certificate intents first, then all key intents, numbered from 1 in that
    /// order. For example, two certificates and one key give steps 1 and 2 as CERTIFICATE (target
    /// is the certificate's SHA-256) and step 3 as CNG_KEY (target is the descriptor name). Each
    /// step hashes the JSON of its whole intent, so any change to an intent changes the plan bytes.
    /// The plan is recomputed on every call, and the Exact comparisons elsewhere depend on it
    /// coming out the same for the same intents.
    /// </summary>
    internal static IdentityOperationPlan PlanCore(IdentityRemovalIntents intents)
    {
        // The plan's intents digest covers this canonical encoding, not the per-step JSON evidence
        // below.
        var canonical = UninstallIdentityIntents.EncodeCore(intents);
        var entries = intents.Certificates.Select(c => (Kind: "CERTIFICATE", Target: c.Certificate.Sha256,
                Evidence: JsonSerializer.SerializeToUtf8Bytes(c)))
            .Concat(intents.Keys.Select(k => (Kind: "CNG_KEY", Target: k.Key.Descriptor.Name,
                Evidence: JsonSerializer.SerializeToUtf8Bytes(k))));
        var result = new IdentityOperationPlan(
            "cylavan.identity-operation-plan.v1",
            Hash(canonical),
            entries.Select((e, i) => new IdentityOperationStep(i + 1, e.Kind, e.Target, Hash(e.Evidence))).ToArray(),
            "NOT_GRANTED",
            "NOT_CONFIRMED");
        return result;
    }

    /// <summary>
    /// These bytes are written as identity-plan.json and hashed into every step record. Anything
    /// over 1 MiB (1,048,576 bytes) throws; callers compute this before touching disk, so an
    /// oversized plan fails first.
    /// </summary>
    internal static byte[] PlanBytes(IdentityRemovalIntents intents)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(PlanCore(intents));
        if (bytes.Length > 1024 * 1024) throw new InvalidDataException("identity_operation_plan_bound");
        return bytes;
    }

    /// <summary>
    /// Sequence is 1-based and must name an existing step: with three steps, 0 and 4 throw and 2
    /// selects Steps[1]. Several callers invoke this only for that range check and discard the
    /// bytes.
    /// </summary>
    static byte[] ArmedBytes(IdentityRemovalIntents intents, int sequence)
    {
        var plan = PlanCore(intents);
        if (sequence < 1 || sequence > plan.Steps.Length) throw new InvalidDataException("identity_operation_sequence");
        // Binding to the digest of the exact plan bytes makes a record written under different
        // intents fail Exact.
        var digest = Hash(PlanBytes(intents));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "cylavan.identity-operation-armed.v1",
            plan_sha256 = digest,
            step = plan.Steps[sequence - 1],
            state = "ARMED_NOT_REMOVED",
            rollback = "NOT_GRANTED",
            certificate = "NOT_CONFIRMED"
        });
    }

    /// <summary>
    /// Creates the plan only in an existing, ordinary, empty directory, then reinspects it so the
    /// new plan is read back and verified. The callback runs before and after each disk stage, and
    /// any exception from it aborts preparation.
    /// </summary>
    internal static void PrepareCore(string directory, IdentityRemovalIntents intents, Action current)
    {
        var plan = PlanBytes(intents);
        current();
        Ordinary(directory, directory: true);
        // Two entries are enough to tell empty from non-empty; a file or reparse point at this
        // path was already refused by Ordinary.
        if (Names(directory, 001).Length != default) throw new InvalidDataException("identity_operation_not_empty");
        UninstallSingleDataRemoval.Save(Path.Combine(directory, "identity-plan.json"), plan);
        current();
        InspectCore(directory, intents, current);
        current();
    }

    /// <summary>
    /// Arms the next step only when every earlier step has an outcome or absence and none is
    /// interrupted: after steps 1 and 2 are settled, only sequence 3 is accepted. The empty
    /// directory created here is exactly the state ArmExistingCore requires, so a crash between the
    /// two calls is reported as interrupted at this step.
    /// </summary>
    internal static void ArmCore(string directory, IdentityRemovalIntents intents, int sequence, Action current)
    {
        ArmedBytes(intents, sequence);
        var before = InspectCore(directory, intents, current);
        if (sequence != before.RecordedOutcomes + before.ReconciledAbsences + 1 ||
            before.InterruptedStep.HasValue)
            throw new InvalidDataException("identity_operation_unresolved_predecessor");
        Directory.CreateDirectory(StepDirectory(directory, sequence));
        ArmExistingCore(directory, intents, sequence, current);
    }

    /// <summary>
    /// Eight-digit zero-padded name, e.g. sequence 3 gives 00000003; the fixed width makes ordinal
    /// name order match numeric order, which InspectCore relies on.
    /// </summary>
    internal static string StepDirectory(string directory, int sequence) =>
        Path.Combine(directory, sequence.ToString("D8", CultureInfo.InvariantCulture));

    /// <summary>
    /// Writes armed.json into an existing empty step directory. Inspection must report exactly
    /// sequence - 1 settled steps and this sequence interrupted with no files, so an armed or
    /// finished step is never overwritten.
    /// </summary>
    internal static void ArmExistingCore(string directory, IdentityRemovalIntents intents, int sequence,
        Action current)
    {
        var bytes = ArmedBytes(intents, sequence);
        var before = InspectCore(directory, intents, current);
        var expectedDirectory = StepDirectory(directory, sequence);
        if (before.RecordedOutcomes + before.ReconciledAbsences != sequence - 1 ||
            before.InterruptedStep != sequence ||
            before.Status != "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED")
            throw new InvalidDataException("identity_operation_empty_current_step_required");
        current();
        UninstallSingleDataRemoval.Save(Path.Combine(expectedDirectory, "armed.json"), bytes);
        current();
        Exact(Path.Combine(expectedDirectory, "armed.json"), bytes);
        current();
    }

    /// <summary>
    /// Throws unless the step's armed.json holds exactly the bytes these intents would arm now.
    /// </summary>
    internal static void RequireArmedCore(string directory, IdentityRemovalIntents intents, int sequence) =>
        Exact(Path.Combine(StepDirectory(directory, sequence), "armed.json"), ArmedBytes(intents, sequence));

    /// <summary>
    /// Same shape as the armed record; only the state string differs, since plan digest and step
    /// are identical.
    /// </summary>
    internal static byte[] OutcomeBytes(IdentityRemovalIntents intents, int sequence)
    {
        var plan = PlanCore(intents);
        ArmedBytes(intents, sequence);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "cylavan.identity-operation-outcome.v1",
            plan_sha256 = Hash(PlanBytes(intents)),
            step = plan.Steps[sequence - 1],
            state = "ORIGINAL_NATIVE_IDENTITY_REMOVED_IN_SESSION",
            rollback = "NOT_GRANTED",
            certificate = "NOT_CONFIRMED"
        });
    }

    /// <summary>
    /// Records outcome.json for an armed step, requiring that all earlier steps are settled and
    /// this step holds armed.json only. native.RequireWindows checks the step against the plan's
    /// intents digest three times: before inspection, after inspection but before the write, and
    /// after the read-back.
    /// </summary>
    internal static void ConfirmWindows(string directory, IdentityRemovalIntents intents, int sequence,
        NativeIdentityRemovalConfirmation native, Action current)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("identity_confirmation_requires_native_windows");
        ArmedBytes(intents, sequence);
        var step = PlanCore(intents).Steps[sequence - 1];
        native.RequireWindows(step, PlanCore(intents).IntentsSha256);
        current();
        var before = InspectCore(directory, intents, current);
        if (before.RecordedOutcomes + before.ReconciledAbsences != sequence - 1 ||
            before.InterruptedStep != sequence ||
            before.Status != "ARMED_NOT_REMOVED_RECOVERY_REQUIRED")
            throw new InvalidDataException("identity_operation_current_arm_required");
        native.RequireWindows(step, PlanCore(intents).IntentsSha256);
        current();
        var path = Path.Combine(StepDirectory(directory, sequence), "outcome.json");
        var bytes = OutcomeBytes(intents, sequence);
        UninstallSingleDataRemoval.Save(path, bytes);
        current();
        Exact(path, bytes);
        native.RequireWindows(step, PlanCore(intents).IntentsSha256);
        current();
    }

    /// <summary>
    /// Record for a step whose identity was found already gone; its state says reconciled, not
    /// removed, and InspectCore counts it apart from outcomes.
    /// </summary>
    internal static byte[] AbsenceBytes(IdentityRemovalIntents intents, int sequence)
    {
        var plan = PlanCore(intents); ArmedBytes(intents, sequence);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "cylavan.identity-operation-absence.v1",
            plan_sha256 = Hash(PlanBytes(intents)),
            step = plan.Steps[sequence - 1],
            state = "ORIGINAL_IDENTITY_ABSENT_RECONCILED_NOT_REMOVAL_PROOF",
            rollback = "NOT_GRANTED", certificate = "NOT_CONFIRMED"
        });
    }

    /// <summary>
    /// Counterpart of ConfirmWindows that writes absence.json instead, under the same precondition.
    /// absentCurrent runs around each stage; written runs once after the first read-back, and the
    /// file is compared again after it.
    /// </summary>
    internal static void RecordAbsenceCore(string directory, IdentityRemovalIntents intents, int sequence,
        Action absentCurrent, Action written)
    {
        var bytes = AbsenceBytes(intents, sequence);
        absentCurrent();
        var before = InspectCore(directory, intents, absentCurrent);
        if (before.RecordedOutcomes + before.ReconciledAbsences != sequence - 1 ||
            before.InterruptedStep != sequence || before.Status != "ARMED_NOT_REMOVED_RECOVERY_REQUIRED")
            throw new InvalidDataException("identity_absence_original_arm_required");
        var path = Path.Combine(StepDirectory(directory, sequence), "absence.json");
        absentCurrent(); UninstallSingleDataRemoval.Save(path, bytes); Exact(path, bytes);
        written(); absentCurrent(); Exact(path, bytes); absentCurrent();
    }

    /// <summary>
    /// Rejects any reparse point, and any entry whose directory flag differs from the expected
    /// kind; the test parses as ((attributes &amp; Directory) != 0) != directory.
    /// </summary>
    static void Ordinary(string path, bool directory)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0 ||
            (attributes & FileAttributes.Directory) != 0 != directory)
            throw new InvalidDataException("identity_operation_entry_kind");
    }

    /// <summary>
    /// Takes maximum + 1 entries before sorting, so a result longer than maximum shows there are
    /// too many without listing the rest; with maximum 2, a directory of four files yields three
    /// names. Ordinal sorting lets results compare with fixed arrays.
    /// </summary>
    static string[] Names(string directory, int maximum) =>
        Directory.EnumerateFileSystemEntries(directory).Take(maximum + 1)
            .Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    static void Exact(string path, byte[] expected)
    {
        Ordinary(path, directory: false);
        if (!UninstallSingleDataRemoval.Read(path).AsSpan().SequenceEqual(expected))
            throw new InvalidDataException("identity_operation_changed");
    }

    /// <summary>
    /// Reads the tree twice, first to classify it and then after a second callback to prove nothing
    /// changed, and throws on anything unrecognised. Step directories must run 00000001, 00000002,
    /// and so on without gaps. Each step is empty (interrupted, not armed), armed.json only
    /// (interrupted, armed), armed plus outcome (counted as an outcome), or armed plus absence
    /// (counted as an absence). Every file present must equal the bytes recomputed from the
    /// intents.
    /// </summary>
    internal static IdentityOperationObservation InspectCore(string directory, IdentityRemovalIntents intents,
        Action current)
    {
        var planBytes = PlanBytes(intents);
        var steps = PlanCore(intents).Steps;
        current();
        Ordinary(directory, directory: true);
        // The plan plus one directory per step is steps + 1 entries, so taking steps + 2 detects
        // an extra: a two-step plan with three other entries fails the length check below.
        var top = Names(directory, steps.Length + 001);
        if (!top.Contains("identity-plan.json")) throw new InvalidDataException("identity_operation_namespace");
        Exact(Path.Combine(directory, "identity-plan.json"), planBytes);
        var expected = top.Where(n => n != "identity-plan.json").ToArray();
        if (expected.Length > steps.Length) throw new InvalidDataException("identity_operation_namespace");
        var status = "PLAN_RECORDED_NOTHING_REMOVED"; var outcomes = 0; var absences = 0; int? interrupted = null;
        var observed = new List<(string Directory, string[] Names, int Sequence)>();
        for (var i = 0; i < expected.Length; i++)
        {
            var sequence = i + 001;
            // A gap such as 00000001 then 00000003 fails at index 1, and any entry after an
            // interrupted step fails, since only the last present step may be incomplete.
            if (expected[i] != sequence.ToString("D8", CultureInfo.InvariantCulture) || interrupted.HasValue)
                throw new InvalidDataException("identity_operation_unresolved_predecessor");
            var stepDirectory = StepDirectory(directory, sequence);
            Ordinary(stepDirectory, directory: true);
            // Extra entries or any other combination reach the final else. The absence pair lists
            // absence.json first because ordinal order puts 'b' before 'r'.
            var names = Names(stepDirectory, 002);
            observed.Add((stepDirectory, names, sequence));
            if (names.Length == default) { interrupted = sequence; status = "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED"; }
            else if (names.SequenceEqual(new[] { "armed.json" }))
            {
                Exact(Path.Combine(stepDirectory, "armed.json"), ArmedBytes(intents, sequence));
                interrupted = sequence; status = "ARMED_NOT_REMOVED_RECOVERY_REQUIRED";
            }
            else if (names.SequenceEqual(new[] { "armed.json", "outcome.json" }))
            {
                Exact(Path.Combine(stepDirectory, "armed.json"), ArmedBytes(intents, sequence));
                Exact(Path.Combine(stepDirectory, "outcome.json"), OutcomeBytes(intents, sequence));
                outcomes++;
                status = "LOCAL_RECORDED_IDENTITY_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF";
            }
            else if (names.SequenceEqual(new[] { "absence.json", "armed.json" }))
            {
                Exact(Path.Combine(stepDirectory, "armed.json"), ArmedBytes(intents, sequence));
                Exact(Path.Combine(stepDirectory, "absence.json"), AbsenceBytes(intents, sequence));
                absences++;
                status = "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF";
            }
            else throw new InvalidDataException("identity_operation_step_namespace");
        }
        // The second pass compares plan, top listing, each step listing and every file with the
        // first pass, so a change during inspection throws.
        current();
        Exact(Path.Combine(directory, "identity-plan.json"), planBytes);
        Ordinary(directory, directory: true);
        if (!Names(directory, steps.Length + 001).SequenceEqual(top)) throw new InvalidDataException("identity_operation_namespace_changed");
        foreach (var item in observed)
        {
            Ordinary(item.Directory, directory: true);
            if (!Names(item.Directory, 2).SequenceEqual(item.Names)) throw new InvalidDataException("identity_operation_step_changed");
            if (Array.IndexOf(item.Names, "armed.json") >= 0) Exact(Path.Combine(item.Directory, "armed.json"), ArmedBytes(intents, item.Sequence));
            if (Array.IndexOf(item.Names, "outcome.json") >= 0) Exact(Path.Combine(item.Directory, "outcome.json"), OutcomeBytes(intents, item.Sequence));
            if (Array.IndexOf(item.Names, "absence.json") >= 0) Exact(Path.Combine(item.Directory, "absence.json"), AbsenceBytes(intents, item.Sequence));
        }
        current();
        // Otherwise the status reflects the last step seen; with nothing interrupted, any absence
        // overrides it, e.g. outcome, absence, outcome reports the absence status.
        if (!interrupted.HasValue && absences > 0) status = "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF";
        return new(
            "cylavan.identity-operation-observation.v1", Hash(planBytes), steps.Length,
            interrupted, status, "NOT_GRANTED", "NOT_CONFIRMED", outcomes, absences);
    }

    /// <summary>
    /// Runs the whole removal in one held session: it prepares the plan if the directory is empty,
    /// then for each step in order creates a private step directory, arms it, asks the graph to
    /// remove the identity and records the confirmed outcome. It starts only when no step directory
    /// exists and succeeds only when every step has an outcome; no absence is written here.
    /// </summary>
    public static IdentityRemovalReceipt ApplyWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_removal_requires_native_windows");
        return UninstallIdentityIntents.WithRemovalWindows(request, pin, attempt, dataIntents, dataDirectory,
            identityIntents, (context, approved, intents, heldCurrent, graph) =>
        {
            var plan = PlanCore(intents);
            context.RequireIdentityInputPaths(Path.Combine(directory, "identity-plan.json"));
            // The operation directory is checked against the approved namespace directories plus
            // the data directory, and the intents file against the operation directory.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,
                approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory));
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(identityIntents, [directory]);
            // This lease outlives the finally below, so it is released after every file and step
            // lease.
            using var parent = NativeDirectoryLease.AcquireWindows([directory]);
            WindowsPrivateDirectory.Validate(directory, intents.Binding.OwnerSid);
            var files = new List<NativeInventoryFile>(); var dirs = new List<(string Path, NativeDirectoryLease Lease)>();
            try
            {
                // Passed as the callback to every core call; it re-checks the session, the parent
                // lease, the directory owner, and every file and step directory opened so far, so
                // later calls cover more.
                void CheckHeld()
                {
                    heldCurrent();
                    parent.RequireCurrentWindows();
                    WindowsPrivateDirectory.Validate(directory, intents.Binding.OwnerSid);
                    foreach (var f in files) { f.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(f, intents.Binding.OwnerSid); }
                    foreach (var d in dirs) { d.Lease.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(d.Path, intents.Binding.OwnerSid); }
                }
                // Each written file stays open for the rest of the session so CheckHeld can
                // re-check its handle and owner.
                void Open(string path)
                {
                    var file = NativeInventoryFile.OpenWindows(path, 1024 * 1024, false);
                    files.Add(file);
                    NativeRotationOriginInventory.CheckOwnerWindows(file, intents.Binding.OwnerSid);
                    file.RequireCurrentWindows();
                }
                CheckHeld();
                // A non-empty directory must already hold the matching plan, which InspectCore
                // verifies byte for byte.
                if (Names(directory, 001).Length == default) PrepareCore(directory, intents, CheckHeld);
                Open(Path.Combine(directory, "identity-plan.json"));
                var initial = InspectCore(directory, intents, CheckHeld);
                // InterruptedStep is int?, so comparing with default requires null; any existing
                // step directory stops the session here.
                if (initial.RecordedOutcomes != default || initial.ReconciledAbsences != default ||
                    initial.InterruptedStep != default)
                    throw new InvalidDataException("identity_removal_existing_steps_require_recovery");
                foreach (var step in plan.Steps)
                {
                    CheckHeld(); InspectCore(directory, intents, CheckHeld);
                    var stepDirectory = StepDirectory(directory, step.Sequence);
                    context.RequireIdentityInputPaths(Path.Combine(stepDirectory, "armed.json"),
                        Path.Combine(stepDirectory, "outcome.json"));
                    // Created and leased before ArmExistingCore, which needs it present and empty.
                    UserPrivateDirectory.CreateWindows(stepDirectory, create: true);
                    dirs.Add((stepDirectory, NativeDirectoryLease.AcquireWindows([stepDirectory])));
                    WindowsPrivateDirectory.Validate(stepDirectory, intents.Binding.OwnerSid);
                    ArmExistingCore(directory, intents, step.Sequence, CheckHeld);
                    Open(Path.Combine(stepDirectory, "armed.json"));
                    CheckHeld();
                    // Removal happens only after armed.json is written, verified and held open, so
                    // a failure here leaves the step reported as
                    // ARMED_NOT_REMOVED_RECOVERY_REQUIRED.
                    var native = graph.RemoveNextIdentityWindows(step);
                    CheckHeld();
                    ConfirmWindows(directory, intents, step.Sequence, native, CheckHeld);
                    Open(Path.Combine(stepDirectory, "outcome.json"));
                    CheckHeld();
                }
                var final = InspectCore(directory, intents, CheckHeld);
                if (final.RecordedOutcomes != plan.Steps.Length || final.InterruptedStep.HasValue)
                    throw new InvalidDataException("identity_removal_incomplete_session");
                return new IdentityRemovalReceipt("cylavan.identity-removal-receipt.v1",
                    final.PlanSha256, intents.Certificates.Length, intents.Keys.Length,
                    intents.PreservedCertificates.Length, intents.PreservedKeys.Length,
                    "SELECTED_IDENTITIES_REMOVED_IN_CURRENT_NATIVE_SESSION", "NOT_CONFIRMED", "NOT_GRANTED");
            }
            finally
            {
                // Released in reverse order of acquisition, files before step leases.
                for (var i = files.Count - 1; i >= 0; i--) files[i].Dispose();
                for (var i = dirs.Count - 1; i >= 0; i--) dirs[i].Lease.Dispose();
            }
        });
    }

    /// <summary>
    /// Prepares the plan under the held checks and returns the observation; PrepareCore throws if
    /// the directory is not empty.
    /// </summary>
    public static IdentityOperationObservation PrepareWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string directory) =>
        NativeWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, directory, prepare: true);

    /// <summary>
    /// Inspects an existing operation directory under the same holds without writing.
    /// </summary>
    public static IdentityOperationObservation InspectWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string directory) =>
        NativeWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, directory, prepare: false);

    /// <summary>
    /// Holds the directory, opens the plan, and leases each planned step directory that exists
    /// together with whichever record files it holds. It then runs InspectCore with a callback that
    /// re-checks all of them. Directories outside the plan are not opened here; InspectCore rejects
    /// them.
    /// </summary>
    static IdentityOperationObservation NativeWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string directory, bool prepare)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_operation_requires_native_windows");
        return UninstallIdentityIntents.WithHeldWindows(request, pin, attempt, dataIntents, dataDirectory,
            identityIntents, (context, approved, intents, heldCurrent) =>
        {
            context.RequireIdentityInputPaths(Path.Combine(directory, "identity-plan.json"),
                Path.Combine(directory, "00000001", "armed.json"));
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,
                approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory));
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(identityIntents, [directory]);
            using var parent = NativeDirectoryLease.AcquireWindows([directory]);
            WindowsPrivateDirectory.Validate(directory, intents.Binding.OwnerSid);
            void CheckHeld() { heldCurrent(); parent.RequireCurrentWindows();
                WindowsPrivateDirectory.Validate(directory, intents.Binding.OwnerSid); }
            CheckHeld();
            if (prepare) PrepareCore(directory, intents, CheckHeld);
            var plan = NativeInventoryFile.OpenWindows(Path.Combine(directory, "identity-plan.json"), 1024*1024, false);
            try {
                NativeRotationOriginInventory.CheckOwnerWindows(plan, intents.Binding.OwnerSid);
                var children = new List<IDisposable>();
                try {
                    var childPaths = new List<string>();
                    foreach (var step in PlanCore(intents).Steps)
                    {
                        var child = StepDirectory(directory, step.Sequence);
                        // An incomplete run has only a prefix of step directories, so missing ones
                        // are skipped.
                        if (!Directory.Exists(child)) continue;
                        childPaths.Add(child);
                        children.Add(NativeDirectoryLease.AcquireWindows([child]));
                        WindowsPrivateDirectory.Validate(child, intents.Binding.OwnerSid);
                        foreach (var name in new[] { "armed.json", "outcome.json", "absence.json" })
                        {
                            var file = Path.Combine(child, name);
                            if (File.Exists(file))
                            {
                                var current = NativeInventoryFile.OpenWindows(file, 1024 * 1024, false);
                                children.Add(current);
                                NativeRotationOriginInventory.CheckOwnerWindows(current, intents.Binding.OwnerSid);
                            }
                        }
                    }
                    void CheckAudit()
                    {
                        CheckHeld(); plan.RequireCurrentWindows();
                        NativeRotationOriginInventory.CheckOwnerWindows(plan, intents.Binding.OwnerSid);
                        foreach (var child in children)
                        {
                            if (child is NativeDirectoryLease lease) lease.RequireCurrentWindows();
                            else if (child is NativeInventoryFile file) { file.RequireCurrentWindows();
                                NativeRotationOriginInventory.CheckOwnerWindows(file, intents.Binding.OwnerSid); }
                        }
                        foreach (var child in childPaths) WindowsPrivateDirectory.Validate(child, intents.Binding.OwnerSid);
                    }
                    return InspectCore(directory, intents, CheckAudit);
                } finally {
                    // Step handles are released in reverse before the plan handle in the outer
                    // finally.
                    for (var i = children.Count - 1; i >= 0; i--) children[i].Dispose();
                }
            } finally { plan.Dispose(); }
        });
    }
}
