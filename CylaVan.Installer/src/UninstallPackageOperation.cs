/*
 * Turns package-removal intent bytes into an ordered plan of file and archive steps, records that
 * plan and a per-step journal in a directory, and reads the journal back to report how far removal
 * got. PlanCore is recomputed from the intent bytes and inventory at each use, so each serialized
 * record (plan, armed, outcome, absence) can be compared byte for byte with what is on disk. A
 * step moves from an empty numbered directory to armed.json, then to either outcome.json or
 * absence.json, and InspectCore accepts only a resolved prefix with at most one unresolved step at
 * its end. The Windows entry points hold native leases on the directory and its files and pass a
 * combined freshness check as the current callback. They either prepare and inspect the journal or
 * drive the whole removal session to a receipt.
 */
namespace CylaVan.Installer;

public static class UninstallPackageOperation
{
    /// <summary>
    /// Lowercase hex SHA-256; used both for the intents digest inside the plan and for the plan pin
    /// carried in the armed, outcome and absence records.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    /// <summary>
    /// Fails unless the intent bytes are exactly what EncodeCore produces for the decoded binding,
    /// phase digest and current inventory, so a reformatted or stale intents file is rejected even
    /// when it deserializes. Plain files come before archive files, each group sorted by path with
    /// the catalog path comparer, numbered from 1: files b and a plus archive c become a=1 FILE,
    /// b=2 FILE, c=3 ARCHIVE.
    /// </summary>
    internal static PackageOperationPlan PlanCore(byte[] intentBytes, UninstallPackageInventoryObservation packages)
    {
        // Rejects null or empty input and caps it at 1 MiB (1048576 bytes) before deserializing.
        Require(intentBytes is not null && intentBytes.Length is > 0 and <= 1048576, "package_operation_intents_bound");
        var intents = System.Text.Json.JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(intentBytes)
            ?? throw new InvalidDataException("package_operation_intents");
        // Scopes of every profile of every current package, handed to EncodeCore with the
        // inventory for the round-trip check below.
        var installed = packages.CurrentPackages.SelectMany(p => p.Profiles).Select(p => p.Scope).ToArray();
        Require(intentBytes.AsSpan().SequenceEqual(UninstallPackageIntents.EncodeCore(intents.Binding, intents.IdentityPhaseSha256, packages, installed)), "package_operation_original_intents");
        // Paths of any current package's archives, compared with the catalog path comparer;
        // membership decides both the step order and the ARCHIVE kind.
        var archives = packages.CurrentPackages.SelectMany(p => p.Archives).Select(f => f.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
        var ordered = intents.SelectedFiles.OrderBy(f => archives.Contains(f.Path) ? 1 : 0).ThenBy(f => f.Path, InstallationProfileCatalogStore.Paths).ToArray();
        // The plan records the SHA-256 of the raw intent bytes, not of the plan itself, plus fixed
        // not-granted and not-confirmed markers.
        return new("cylavan.package-operation-plan.v1", Hash(intentBytes), ordered.Select((f, i) => new PackageOperationStep(i + 1, archives.Contains(f.Path) ? "ARCHIVE" : "FILE", f)).ToArray(), "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
    /// <summary>
    /// Serialized plan as written to package-plan.json and hashed into the plan pin; it is also
    /// capped at 1 MiB, the same bound the native file handles below read with.
    /// </summary>
    internal static byte[] PlanBytes(byte[] intents, UninstallPackageInventoryObservation packages)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(PlanCore(intents, packages));
        Require(bytes.Length <= 1048576, "package_operation_plan_bound");
        return bytes;
    }
    /// <summary>
    /// Reads at most limit + 1 names, so a result longer than limit shows the directory holds too
    /// many entries without listing it fully; ordinal sorting puts eight-digit step names in
    /// sequence order and record files in a fixed order.
    /// </summary>
    private static string[] Names(string path, int limit) => [.. Directory.EnumerateFileSystemEntries(path).Take(limit + 1).Select(Path.GetFileName).Order(StringComparer.Ordinal)];
    /// <summary>
    /// Rejects reparse points and any entry whose file-or-directory kind differs from what the
    /// caller expects.
    /// </summary>
    private static void Ordinary(string path, bool directory)
    {
        var a = File.GetAttributes(path);
        Require((a & FileAttributes.ReparsePoint) == 0 && ((a & FileAttributes.Directory) != 0) == directory, "package_operation_entry_kind");
    }
    /// <summary>
    /// Requires an ordinary file whose full contents equal the expected bytes; any change,
    /// truncation or replacement fails with package_operation_changed.
    /// </summary>
    private static void Exact(string path, byte[] expected)
    {
        Ordinary(path, false); Require(UninstallSingleDataRemoval.Read(path).AsSpan().SequenceEqual(expected), "package_operation_changed");
    }
    /// <summary>
    /// Zero-pads to eight digits with invariant culture, e.g. step 12 becomes 00000012, which keeps
    /// ordinal name order equal to numeric order.
    /// </summary>
    internal static string StepDirectory(string directory, int sequence) => Path.Combine(directory, sequence.ToString("D8", System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Rebuilds the plan and derives the pin as the SHA-256 of the serialized plan bytes.
    /// </summary>
    internal static byte[] ArmedBytes(byte[] intents, UninstallPackageInventoryObservation packages, int sequence) => ArmedBytes(PlanCore(intents, packages), Hash(PlanBytes(intents, packages)), sequence);
    internal static byte[] ArmedBytes(PackageOperationPlan plan, string planPin, int sequence)
    {
        // Sequence is 1-based; this range check also guards the Steps index in OutcomeBytes and
        // AbsenceBytes.
        Require(sequence >= 1 && sequence <= plan.Steps.Length, "package_operation_sequence");
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "cylavan.package-operation-armed.v1",
            planSha256 = planPin,
            step = plan.Steps[sequence - 1],
            status = "ARMED_NOT_REMOVED",
            networkAccess = "NOT_GRANTED",
            productStrengthConfirmation = "NOT_CONFIRMED",
            releasePublicationApproval = "NOT_GRANTED"
        });
    }
    /// <summary>
    /// Built from a fresh plan, so its step and pin match what InspectCore recomputes when
    /// comparing outcome.json.
    /// </summary>
    internal static byte[] OutcomeBytes(byte[] intents, UninstallPackageInventoryObservation packages, int sequence)
    {
        var plan = PlanCore(intents, packages);
        // Result discarded: the call only enforces the sequence range before Steps is indexed
        // below.
        ArmedBytes(intents, packages, sequence);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "cylavan.package-operation-outcome.v1",
            planSha256 = Hash(PlanBytes(intents, packages)),
            step = plan.Steps[sequence - 1],
            status = "ORIGINAL_NATIVE_PACKAGE_FILE_REMOVED_IN_SESSION",
            networkAccess = "NOT_GRANTED",
            productStrengthConfirmation = "NOT_CONFIRMED",
            releasePublicationApproval = "NOT_GRANTED"
        });
    }
    /// <summary>
    /// Writes package-plan.json into an existing empty directory and then inspects it, so a bad
    /// read-back fails here; current runs before and after each change.
    /// </summary>
    internal static void PrepareCore(string directory, byte[] intents, UninstallPackageInventoryObservation packages, Action current)
    {
        var bytes = PlanBytes(intents, packages);
        current();
        // Limit 1 returns at most two names; requiring none means the directory must be completely
        // empty, so preparing never overwrites an earlier journal.
        Ordinary(directory, true); Require(Names(directory, 1).Length == 0, "package_operation_not_empty");
        UninstallSingleDataRemoval.Save(Path.Combine(directory, "package-plan.json"), bytes);
        current();
        InspectCore(directory, intents, packages, current);
        current();
    }
    /// <summary>
    /// Validates the journal in two passes. The first pass checks the plan file, then classifies
    /// each numbered child in order; the second, after current runs, repeats the listing and every
    /// record comparison so a change during the first pass is caught. Status follows the last child
    /// examined, and InterruptedStep is the sequence of an empty or armed-only child.
    /// </summary>
    internal static PackageOperationObservation InspectCore(string directory, byte[] intents, UninstallPackageInventoryObservation packages, Action current)
    {
        var bytes = PlanBytes(intents, packages);
        var steps = PlanCore(intents, packages).Steps;
        current();
        Ordinary(directory, true);
        // Reads up to steps.Length + 2 names: the plan file, one child per step, and one extra
        // that trips the bound check below.
        var names = Names(directory, steps.Length + 1);
        Require(names.Contains("package-plan.json"), "package_operation_namespace");
        Exact(Path.Combine(directory, "package-plan.json"), bytes);
        var children = names.Where(n => n != "package-plan.json").ToArray();
        // At most one child per plan step; a surplus entry of any name fails here or at the name
        // check below.
        Require(children.Length <= steps.Length, "package_operation_namespace");
        string status = "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED";
        int? interrupted = null;
        int outcomes = 0, absences = 0;
        var stepNames = new List<(string Path, string[] Names, int Sequence)>();
        for (var i = 0; i < children.Length; i++)
        {
            var seq = i + 1;
            // Child i must be named for sequence i + 1, so numbering has no gaps and foreign names
            // fail; it also fails when an earlier child was left unresolved, which keeps any
            // interrupted step last.
            Require(children[i] == seq.ToString("D8", System.Globalization.CultureInfo.InvariantCulture) && interrupted is null, "package_operation_unresolved_predecessor");
            var path = StepDirectory(directory, seq); Ordinary(path, true);
            // Limit 2 reads at most three names, enough to see the two-file states and to send a
            // third file to the final throw.
            var entries = Names(path, 2);
            stepNames.Add((path, entries, seq));
            // An empty step directory means it was created but armed.json was never written.
            if (entries.Length == 0) { interrupted = seq; status = "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED"; continue; }
            if (entries.SequenceEqual(new[] { "armed.json" }))
            {
                Exact(Path.Combine(path, "armed.json"), ArmedBytes(intents, packages, seq));
                interrupted = seq; status = "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED"; continue;
            }
            if (entries.SequenceEqual(new[] { "armed.json", "outcome.json" }))
            {
                Exact(Path.Combine(path, "armed.json"), ArmedBytes(intents, packages, seq));
                Exact(Path.Combine(path, "outcome.json"), OutcomeBytes(intents, packages, seq));
                outcomes++; status = "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF";
                continue;
            }
            // Ordinal sorting puts absence.json before armed.json, hence this order.
            if (entries.SequenceEqual(new[] { "absence.json", "armed.json" }))
            {
                Exact(Path.Combine(path, "armed.json"), ArmedBytes(intents, packages, seq));
                Exact(Path.Combine(path, "absence.json"), AbsenceBytes(intents, packages, seq));
                absences++; status = "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF";
                continue;
            }
            throw new InvalidDataException("package_operation_step_namespace");
        }
        current();
        Ordinary(directory, true);
        // Second pass: the listing must equal the first one exactly, and each recorded file is
        // compared again.
        Require(Names(directory, steps.Length + 1).SequenceEqual(names), "package_operation_namespace_changed");
        Exact(Path.Combine(directory, "package-plan.json"), bytes);
        foreach (var step in stepNames)
        {
            Ordinary(step.Path, true);
            Require(Names(step.Path, 2).SequenceEqual(step.Names), "package_operation_step_changed");
            if (step.Names.Contains("armed.json")) Exact(Path.Combine(step.Path, "armed.json"), ArmedBytes(intents, packages, step.Sequence));
            if (step.Names.Contains("outcome.json")) Exact(Path.Combine(step.Path, "outcome.json"), OutcomeBytes(intents, packages, step.Sequence));
            if (step.Names.Contains("absence.json")) Exact(Path.Combine(step.Path, "absence.json"), AbsenceBytes(intents, packages, step.Sequence));
        }
        current();
        // When nothing is pending but any absence was reconciled, the absence status replaces an
        // outcome status set by a later step; step 1 absence plus step 2 outcome reports the
        // absence status.
        if (interrupted is null && absences > 0) status = "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF";
        return new("cylavan.package-operation-observation.v1", Hash(bytes), steps.Length, interrupted, status, "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED", outcomes, absences);
    }
    /// <summary>
    /// Same shape as the outcome record, with a status saying the file was found absent rather than
    /// removed.
    /// </summary>
    internal static byte[] AbsenceBytes(byte[] intents, UninstallPackageInventoryObservation packages, int sequence)
    {
        var plan = PlanCore(intents, packages); ArmedBytes(intents, packages, sequence);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new {
            schema = "cylavan.package-operation-absence.v1", planSha256 = Hash(PlanBytes(intents, packages)), step = plan.Steps[sequence - 1],
            status = "ORIGINAL_PACKAGE_FILE_ABSENT_RECONCILED_NOT_REMOVAL_PROOF", networkAccess = "NOT_GRANTED",
            productStrengthConfirmation = "NOT_CONFIRMED", releasePublicationApproval = "NOT_GRANTED"
        });
    }
    /// <summary>
    /// Resolves an armed step as absent: the journal must show steps 1 to sequence-1 resolved and
    /// this step armed without an outcome. absentCurrent runs between every stage, and written runs
    /// right after the save and its first read-back.
    /// </summary>
    internal static void RecordAbsenceCore(string directory, byte[] intents, UninstallPackageInventoryObservation packages, int sequence, Action absentCurrent, Action written)
    {
        var bytes = AbsenceBytes(intents, packages, sequence);
        absentCurrent();
        var current = InspectCore(directory, intents, packages, absentCurrent);
        Require(current.RecordedOutcomes + current.ReconciledAbsences == sequence - 1 && current.InterruptedStep == sequence && current.Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED", "package_absence_original_arm_required");
        var step = Path.Combine(StepDirectory(directory, sequence), "absence.json");
        // Save, verify, signal written, then verify again after another absentCurrent call so a
        // change between the two checks is detected.
        absentCurrent(); UninstallSingleDataRemoval.Save(step, bytes); Exact(step, bytes); written(); absentCurrent(); Exact(step, bytes); absentCurrent();
    }
    /// <summary>
    /// Writes armed.json into the current step's empty directory; for sequence 3 the journal must
    /// show two resolved steps and step 3 created but not armed.
    /// </summary>
    internal static void ArmExistingCore(string directory, byte[] intents, UninstallPackageInventoryObservation packages, int sequence, Action current, Action? written = null)
    {
        var bytes = ArmedBytes(intents, packages, sequence);
        var before = InspectCore(directory, intents, packages, current);
        Require(before.RecordedOutcomes + before.ReconciledAbsences == sequence - 1 && before.InterruptedStep == sequence && before.Status == "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED", "package_operation_empty_current_step_required");
        current();
        var path = Path.Combine(StepDirectory(directory, sequence), "armed.json");
        UninstallSingleDataRemoval.Save(path, bytes);
        written?.Invoke();
        current();
        Exact(path, bytes);
        current();
    }
    /// <summary>
    /// Writes outcome.json for an armed step only after the native confirmation passes for this
    /// step, intents digest and plan pin. The check repeats after inspection and after the write,
    /// so the confirmation holds across the whole journal update.
    /// </summary>
    internal static void ConfirmWindows(string directory, byte[] intents, UninstallPackageInventoryObservation packages, int sequence, NativePackageRemovalConfirmation native, Action current, Action? written = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_confirmation_requires_native_windows");
        // ArmedBytes only enforces the sequence range before plan.Steps is indexed.
        var plan = PlanCore(intents, packages); ArmedBytes(intents, packages, sequence);
        var pin = Hash(PlanBytes(intents, packages));
        native.RequireWindows(plan.Steps[sequence - 1], plan.IntentsSha256, pin);
        current();
        var before = InspectCore(directory, intents, packages, current);
        Require(before.RecordedOutcomes + before.ReconciledAbsences == sequence - 1 && before.InterruptedStep == sequence && before.Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED", "package_operation_current_arm_required");
        native.RequireWindows(plan.Steps[sequence - 1], plan.IntentsSha256, pin);
        current();
        var path = Path.Combine(StepDirectory(directory, sequence), "outcome.json");
        var bytes = OutcomeBytes(intents, packages, sequence);
        UninstallSingleDataRemoval.Save(path, bytes);
        written?.Invoke();
        current();
        Exact(path, bytes);
        native.RequireWindows(plan.Steps[sequence - 1], plan.IntentsSha256, pin);
        current();
    }
    /// <summary>
    /// Runs a full removal session inside the holders set up by WithWindows, using the caller's
    /// data directory.
    /// </summary>
    public static PackageRemovalReceipt ApplyWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string identityDirectory, string phase, string packageIntents, string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        return UninstallPackageRemovalHolders.WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, identityDirectory, phase, packageIntents,
            (context, approved, bytes, holders, current, graph) => ApplyHeldWindows(context, approved, bytes, holders, current, graph, dataDirectory, identityDirectory, phase, packageIntents, directory));
    }

    /// <summary>
    /// The data directory comes from the renewal manifest decoded with its own pin and the request
    /// pin, not from a parameter.
    /// </summary>
    public static PackageRemovalReceipt ApplyRenewedWindows(string request, string pin, string manifest, string manifestPin, string identityDirectory, string phase, string packageIntents, string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_requires_native_windows");
        return UninstallPackageRemovalHolders.WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase, packageIntents,
            (context, approved, bytes, holders, current, graph) => ApplyHeldWindows(context, approved, bytes, holders, current, graph, InstallationUninstallRenewal.DecodeCore(UninstallSingleDataRemoval.Read(manifest), manifestPin, pin).DataOperationDirectory, identityDirectory, phase, packageIntents, directory));
    }

    /// <summary>
    /// Keeps the journal outside the identity namespace directories and the data and identity
    /// directories, keeps the phase and intents inputs outside the journal, passes the plan path to
    /// RequireIdentityInputPaths, and keeps the publisher recovery directory outside all of these
    /// including the journal.
    /// </summary>
    private static void RequireDirectoryWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved, string dataDirectory, string identityDirectory, string phase, string packageIntents, string directory)
    {
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory).Append(identityDirectory));
        foreach (var path in new[] { phase, packageIntents }) UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path, [directory]);
        context.RequireIdentityInputPaths([Path.Combine(directory, "package-plan.json")]);
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(NativePackagePublisherRecovery.DirectoryFor(directory), approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory).Append(identityDirectory).Append(directory));
    }

    /// <summary>
    /// Removes every planned step while native leases pin the journal directory, each step
    /// directory and each record file. RequireAllCurrent is the current callback for all journal
    /// calls; the finally block releases files, then step leases, each in reverse acquisition
    /// order.
    /// </summary>
    private static PackageRemovalReceipt ApplyHeldWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved, byte[] bytes, IReadOnlyList<NativeRemovalInventoryFile> holders, Action originalCurrent, NativeUninstallCurrentInventory graph, string dataDirectory, string identityDirectory, string phase, string packageIntents, string directory)
    {
        RequireDirectoryWindows(context, approved, dataDirectory, identityDirectory, phase, packageIntents, directory);
        var packages = approved.Identity.Packages; var plan = PlanCore(bytes, packages);
        var owner = context.Request.OwnerSid;
        // Publisher recovery is set up before any journal change and its currency is rechecked
        // inside RequireAllCurrent.
        using var publisherRecovery = NativePackagePublisherRecovery.EnsureWindows(context, approved, bytes, holders, NativePackagePublisherRecovery.DirectoryFor(directory), originalCurrent);
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, owner);
        var files = new List<NativeInventoryFile>(); var dirs = new List<(string Path, NativeDirectoryLease Lease)>();
        PackageRemovalReceipt? result = null;
        // Checks the held inventory, publisher recovery, the parent lease and its
        // private-directory ownership, then each opened record file for currency and ownership and
        // each step lease and directory.
        void RequireAllCurrent()
        {
            originalCurrent(); publisherRecovery.RequireCurrentWindows(); parent.RequireCurrentWindows(); Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, owner);
            foreach (var f in files) { f.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(f, owner); }
            foreach (var (path, l) in dirs) { l.RequireCurrentWindows(); Ralbevia.Updates.WindowsPrivateDirectory.Validate(path, owner); }
        }
        NativeInventoryFile OpenOwnedFile(string path)
        {
            // Added to files before the owner check so finally disposes it even if that check
            // throws.
            var file = NativeInventoryFile.OpenWindows(path, 1048576); files.Add(file);
            NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
            file.RequireCurrentWindows();
            return file;
        }
        // For each step in plan order: start from exactly sequence-1 outcomes with nothing
        // pending, create and lease the step directory, arm it, hold armed.json open, remove the
        // package file through the graph, then record the outcome with the returned confirmation.
        void RemoveAllSteps()
        {
            foreach (var step in plan.Steps)
            {
                RequireAllCurrent(); var before = InspectCore(directory, bytes, packages, RequireAllCurrent);
                // Only outcomes count here; since the pre-session check rejects absences, each
                // step begins after exactly sequence-1 removals.
                Require(before.RecordedOutcomes == step.Sequence - 1 && before.InterruptedStep is null, "package_removal_unresolved_predecessor");
                var child = StepDirectory(directory, step.Sequence);
                context.RequireIdentityInputPaths([Path.Combine(child, "armed.json"), Path.Combine(child, "outcome.json")]);
                // The directory is created private and leased before arming, so the inspection
                // inside ArmExistingCore sees it as created but not armed.
                CylaVan.Windows.UserPrivateDirectory.CreateWindows(child, true); dirs.Add((child, NativeDirectoryLease.AcquireWindows([child])));
                Ralbevia.Updates.WindowsPrivateDirectory.Validate(child, owner);
                ArmExistingCore(directory, bytes, packages, step.Sequence, RequireAllCurrent);
                var file = OpenOwnedFile(Path.Combine(child, "armed.json")); RequireAllCurrent();
                // The held armed file is passed with the step; the returned confirmation is
                // checked by ConfirmWindows before outcome.json is written.
                var confirm = graph.RemoveNextPackageWindows(step, file);
                RequireAllCurrent(); ConfirmWindows(directory, bytes, packages, step.Sequence, confirm, RequireAllCurrent);
                OpenOwnedFile(Path.Combine(child, "outcome.json")); RequireAllCurrent();
            }
            var observed = InspectCore(directory, bytes, packages, RequireAllCurrent);
            Require(observed.RecordedOutcomes == plan.Steps.Length && observed.InterruptedStep is null, "package_removal_incomplete_session");
            // Counts FILE and ARCHIVE steps from the plan and the other version trees in the
            // inventory; the digest is the plan file hash from the final inspection.
            result = new("cylavan.package-removal-receipt.v1", observed.PlanSha256, plan.Steps.Count(s => s.Kind == "FILE"), plan.Steps.Count(s => s.Kind == "ARCHIVE"), packages.OtherVersionTrees.Length, "SELECTED_CURRENT_PACKAGE_FILES_REMOVED_IN_CURRENT_NATIVE_SESSION_DIRECTORIES_RETAINED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
        }
        // Prepares only an empty directory; otherwise the existing plan must inspect with no
        // outcomes, absences or pending step. result is set only when RemoveAllSteps completes
        // inside the session, so a session that returns without it yields
        // package_removal_receipt_required.
        try { RequireAllCurrent(); if (Names(directory, 1).Length == 0) PrepareCore(directory, bytes, packages, RequireAllCurrent); OpenOwnedFile(Path.Combine(directory, "package-plan.json")); var current = InspectCore(directory, bytes, packages, RequireAllCurrent); Require(current.RecordedOutcomes == 0 && current.ReconciledAbsences == 0 && current.InterruptedStep is null, "package_removal_existing_steps_require_recovery"); graph.WithPackageRemovalSessionWindows(bytes, packages, directory, RequireAllCurrent, RemoveAllSteps); RequireAllCurrent(); return result ?? throw new InvalidDataException("package_removal_receipt_required"); }
        finally { for (var i = files.Count - 1; i >= 0; i--) files[i].Dispose(); for (var i = dirs.Count - 1; i >= 0; i--) dirs[i].Lease.Dispose(); }
    }

    /// <summary>
    /// Prepare writes the plan and then inspects; Inspect only reads. Both run under the same held
    /// inventory.
    /// </summary>
    public static PackageOperationObservation PrepareWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string identityDirectory, string phase, string packageIntents, string directory)
        => NativeWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, identityDirectory, phase, packageIntents, directory, true);
    public static PackageOperationObservation InspectWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string identityDirectory, string phase, string packageIntents, string directory)
        => NativeWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, identityDirectory, phase, packageIntents, directory, false);
    /// <summary>
    /// Shared body for PrepareWindows and InspectWindows; create selects whether the journal is
    /// written.
    /// </summary>
    private static PackageOperationObservation NativeWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string identityDirectory, string phase, string packageIntents, string directory, bool create)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_operation_requires_native_windows");
        return UninstallPackageRemovalHolders.WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, identityDirectory, phase,
            packageIntents, (context, approved, bytes, holders, current, graph) => NativeHeldWindows(context, approved, bytes, holders, current, dataDirectory, identityDirectory, phase, packageIntents, directory, create));
    }

    public static PackageOperationObservation PrepareRenewedWindows(string request, string pin, string manifest, string manifestPin, string identityDirectory, string phase, string packageIntents, string directory)
        => RenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase, packageIntents, directory, true);
    public static PackageOperationObservation InspectRenewedWindows(string request, string pin, string manifest, string manifestPin, string identityDirectory, string phase, string packageIntents, string directory)
        => RenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase, packageIntents, directory, false);
    /// <summary>
    /// Renewed counterpart; the data directory comes from the decoded renewal manifest.
    /// </summary>
    private static PackageOperationObservation RenewedWindows(string request, string pin, string manifest, string manifestPin, string identityDirectory, string phase, string packageIntents, string directory, bool create)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_operation_requires_native_windows");
        return UninstallPackageRemovalHolders.WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase,
            packageIntents, (context, approved, bytes, holders, current, graph) => NativeHeldWindows(context, approved, bytes, holders, current, InstallationUninstallRenewal.DecodeCore(UninstallSingleDataRemoval.Read(manifest), manifestPin, pin).DataOperationDirectory, identityDirectory, phase, packageIntents, directory, create));
    }
    /// <summary>
    /// Leases the journal directory, optionally prepares it, then holds the plan file and, for each
    /// existing step directory, its lease and any armed.json or outcome.json before inspecting. A
    /// journal with any recorded outcome fails instead of being returned.
    /// </summary>
    private static PackageOperationObservation NativeHeldWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved, byte[] bytes, IReadOnlyList<NativeRemovalInventoryFile> holders, Action originalCurrent, string dataDirectory, string identityDirectory, string phase, string packageIntents, string directory, bool create)
    {
        RequireDirectoryWindows(context, approved, dataDirectory, identityDirectory, phase, packageIntents, directory);
        var file = Path.Combine(directory, "package-plan.json");
        using var parent = NativeDirectoryLease.AcquireWindows([directory]); var owner = context.Request.OwnerSid;
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, owner);
        void RequireParentCurrent() { originalCurrent(); parent.RequireCurrentWindows(); Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory, owner); }
        // Publisher recovery is set up only when preparing; inspection leaves it null and the
        // later checks skip it.
        RequireParentCurrent(); using var publisherRecovery = create ? NativePackagePublisherRecovery.EnsureWindows(context, approved, bytes, holders, NativePackagePublisherRecovery.DirectoryFor(directory), originalCurrent) : null;
        // PrepareCore requires an empty directory, so preparing over an existing journal fails.
        if (create) PrepareCore(directory, bytes, approved.Identity.Packages, RequireParentCurrent);
        publisherRecovery?.RequireCurrentWindows();
        using var holder = NativeInventoryFile.OpenWindows(file, 1048576);
        NativeRotationOriginInventory.CheckOwnerWindows(holder, owner);
        var owned = new List<IDisposable>(); var childPaths = new List<string>();
        try
        {
            foreach (var step in PlanCore(bytes, approved.Identity.Packages).Steps)
            {
                var child = StepDirectory(directory, step.Sequence);
                // Missing step directories are skipped here; InspectCore still rejects gaps in
                // numbering.
                if (!Directory.Exists(child)) continue;
                childPaths.Add(child); owned.Add(NativeDirectoryLease.AcquireWindows([child])); Ralbevia.Updates.WindowsPrivateDirectory.Validate(child, owner);
                // absence.json is not held open here; only InspectCore compares it.
                foreach (var name in new[] { "armed.json", "outcome.json" })
                {
                    var path = Path.Combine(child, name); if (!File.Exists(path)) continue;
                    context.RequireIdentityInputPaths([path]); var item = NativeInventoryFile.OpenWindows(path, 1048576); owned.Add(item); NativeRotationOriginInventory.CheckOwnerWindows(item, owner);
                }
            }
            // Extends the parent check with the plan file, each held step lease and record file,
            // and the private-directory ownership of each step directory.
            void RequireAllCurrent() { RequireParentCurrent(); publisherRecovery?.RequireCurrentWindows(); holder.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(holder, owner); foreach (var item in owned) { if (item is NativeDirectoryLease l) l.RequireCurrentWindows(); if (item is NativeInventoryFile f) { f.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(f, owner); } } foreach (var child in childPaths) Ralbevia.Updates.WindowsPrivateDirectory.Validate(child, owner); }
            var value = InspectCore(directory, bytes, approved.Identity.Packages, RequireAllCurrent);
            Require(value.RecordedOutcomes == 0, "package_operation_terminal_prefix_requires_residual_admission");
            return value;
        }
        finally { for (var i = owned.Count - 1; i >= 0; i--) owned[i].Dispose(); }
    }
}
