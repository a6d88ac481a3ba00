/*
 * Builds a fixed, numbered plan of control removals from canonical JSON intents, then lays out and
 * checks an on-disk journal for it. The journal holds control-plan.json, an optional
 * control-root.json binding, and one eight-digit step folder per started step, containing
 * armed.json and then outcome.json. PrepareCore writes the base files into an empty directory and
 * re-reads them through InspectCore. InspectContractCore rebuilds every expected byte sequence
 * from the intents and compares each file byte for byte, so any file the plan cannot reproduce
 * fails inspection. The public Windows entry points check the platform and hand off to native IO
 * and pin-store objects; UninstallControlRecovery sends recovery prepare and inspect calls through
 * UninstallPackageResidual.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>
/// Receipt returned by the Prepare and Inspect entry points below; it is filled by the native
/// operation IO, not in this file.
/// </summary>
public sealed record ControlOperationPreparationReceipt(
    string Protocol,
    string JournalDirectory,
    string JournalBindingSha256,
    string PlanSha256,
    int PlannedControls,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

public static class UninstallControlOperation
{
    /// <summary>
    /// Turns any failed check into an InvalidDataException whose message is the short code, so
    /// callers can see which rule broke.
    /// </summary>
    static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }

    internal static ControlOperationPlan PlanCore(byte[] intents)
    {
        // Intents must be 1 to 1,048,576 bytes long; empty input is rejected here, before
        // deserialization.
        Require(intents.Length > 0 && intents.Length <= 1048576, "control_operation_intents_bound");
        var i = JsonSerializer.Deserialize<ControlRemovalIntents>(intents) ?? throw new InvalidDataException("control_operation_intents");
        // Rejects input that differs from its own re-serialization, such as extra whitespace or
        // reordered properties, so the intents hash embedded in the plan has exactly one possible
        // source text.
        Require(intents.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(i)), "control_operation_canonical_intents");
        // Orders controls by Rank, then by path using the catalog store's comparer, which fixes
        // step numbers for given intents. For example, a P1_USE_LOCK entry (rank 1) becomes step 1
        // ahead of INSTALLATION_CATALOG (rank 3), and a role not listed in Rank gets 0 and comes
        // first.
        var selected = NativeRecoveredControlHandoff.SelectedCore(i).OrderBy(r => Rank(r.Role)).ThenBy(r => r.File.Path, InstallationProfileCatalogStore.Paths);
        // Step numbers are 1-based positions in that order; the three status strings are
        // constants, not derived from the intents.
        return new ControlOperationPlan("cylavan.control-operation-plan.v1", UninstallPackagePhase.Hash(intents),
            selected.Select((r, n) => new ControlOperationStep(n + 1, r)).ToArray(),
            "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
    /// <summary>
    /// These serialized bytes are the exact content expected in control-plan.json, capped at
    /// 1,048,576 bytes like the intents.
    /// </summary>
    internal static byte[] PlanBytes(byte[] intents)
    {
        var b = JsonSerializer.SerializeToUtf8Bytes(PlanCore(intents));
        Require(b.Length <= 1048576, "control_operation_plan_bound"); return b;
    }
    /// <summary>
    /// Step folders use the zero-padded eight-digit sequence, e.g. 7 becomes 00000007, so ordinal
    /// name order matches numeric order.
    /// </summary>
    internal static string StepDirectory(string directory, int sequence) => Path.Combine(directory, sequence.ToString("D8", CultureInfo.InvariantCulture));
    /// <summary>
    /// Produces the exact armed or outcome marker for a 1-based step. It embeds a hash of the
    /// re-serialized plan and the step record, so a marker taken from another plan or another step
    /// will not match in InspectContractCore.
    /// </summary>
    internal static byte[] MarkerBytes(ControlOperationPlan plan, int sequence, bool outcome)
    {
        Require(sequence >= 1 && sequence <= plan.Steps.Length, "control_operation_sequence");
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            Protocol = outcome ? "cylavan.control-operation-outcome.v1" : "cylavan.control-operation-armed.v1",
            PlanSha256 = UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(plan)), Step = plan.Steps[sequence - 1],
            Status = outcome ? "ORIGINAL_NATIVE_CONTROL_REMOVED_IN_SESSION" : "ARMED_NOT_REMOVED",
            RemovalAuthorization = "NOT_GRANTED", UninstallCompletion = "NOT_CONFIRMED", CaptureAuthorization = "NOT_GRANTED"
        });
    }
    /// <summary>
    /// Alternative outcome marker that InspectContractCore accepts in place of the normal outcome
    /// only during recovery with a root binding; its distinct status keeps the two byte sequences
    /// different.
    /// </summary>
    internal static byte[] ReconciledMarkerBytes(ControlOperationPlan plan, int sequence)
    {
        Require(sequence >= 1 && sequence <= plan.Steps.Length, "control_recovery_sequence");
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            Protocol = "cylavan.control-operation-outcome.v1",
            PlanSha256 = UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(plan)), Step = plan.Steps[sequence - 1],
            Status = "ORIGINAL_CONTROL_ABSENCE_RECONCILED_NOT_NATIVE_CONFIRMATION", RemovalAuthorization = "NOT_GRANTED",
            UninstallCompletion = "NOT_CONFIRMED", CaptureAuthorization = "NOT_GRANTED"
        });
    }
    /// <summary>
    /// Reads at most limit + 1 entries, enough for callers to detect more than limit without
    /// listing a large directory, then sorts those names ordinally. When the directory holds more
    /// than limit entries, which ones come back is not defined, but callers reject that length
    /// anyway.
    /// </summary>
    static string[] Names(string path, int limit) => Directory.EnumerateFileSystemEntries(path).Take(limit + 1).Select(p => Path.GetFileName(p)).Order(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Requires a plain entry: no reparse point, and a directory exactly when directory is true.
    /// </summary>
    static void Ordinary(string path, bool directory)
    {
        var a = File.GetAttributes(path);
        Require((a & FileAttributes.ReparsePoint) == 0 && ((a & FileAttributes.Directory) != 0) == directory, "control_operation_entry_kind");
    }
    /// <summary>
    /// The file must be plain and its whole content must equal bytes. A missing file fails in the
    /// attribute read, before any content comparison.
    /// </summary>
    static void Exact(string path, byte[] bytes) { Ordinary(path, false); Require(UninstallSingleDataRemoval.Read(path).AsSpan().SequenceEqual(bytes), "control_operation_exact_record"); }
    internal static void PrepareCore(string directory, byte[] intents, byte[]? binding = null)
    {
        // Plan bytes are computed first, so invalid intents fail before anything is written; the
        // directory must exist, be plain and hold no entries.
        var p = PlanBytes(intents); Ordinary(directory, true); Require(Names(directory, 1).Length == 0, "control_operation_not_empty");
        // The plan is saved before the optional binding, and InspectCore then re-reads both, so a
        // write that did not leave the exact bytes surfaces as an exception here.
        UninstallSingleDataRemoval.Save(Path.Combine(directory, "control-plan.json"), p);
        if (binding is not null) UninstallSingleDataRemoval.Save(Path.Combine(directory, "control-root.json"), binding);
        InspectCore(directory, intents, binding);
    }
    /// <summary>
    /// Non-recovery view: an empty step folder or a reconciled outcome fails the checks.
    /// </summary>
    internal static ControlOperationObservation InspectCore(string directory, byte[] intents, byte[]? binding = null)
        => InspectContractCore(directory, intents, binding, false).Progress;
    /// <summary>
    /// Recovery view requires a binding, which is what allows an empty step folder and reconciled
    /// outcomes.
    /// </summary>
    internal static ControlRecoveryProgress InspectRecoveryCore(string directory, byte[] intents, byte[] binding)
        => InspectContractCore(directory, intents, binding, true);
    /// <summary>
    /// Checks the whole journal against the plan rebuilt from the intents and reports progress.
    /// outcomes counts finished steps, firstUnresolvedTerminal is a step with armed.json only,
    /// marker is an empty step folder allowed in recovery, and reconciled lists steps finished with
    /// the reconciled marker.
    /// </summary>
    static ControlRecoveryProgress InspectContractCore(string directory, byte[] intents, byte[]? binding, bool recovery)
    {
        var reconciled = new List<int>(); int? marker = null;
        // baseCount is the number of non-step files expected: the plan, plus control-root.json
        // when a binding is given.
        var plan = PlanCore(intents); var pb = PlanBytes(intents); var baseCount = binding is null ? 1 : 2;
        // Names reads one entry more than the allowed maximum, so an overfull directory is caught
        // by the length check below.
        Ordinary(directory, true); var names = Names(directory, plan.Steps.Length + baseCount);
        Require(names.Contains("control-plan.json") && names.Length <= plan.Steps.Length + baseCount, "control_operation_namespace");
        Exact(Path.Combine(directory, "control-plan.json"), pb);
        if (binding is not null) { Require(names.Contains("control-root.json"), "control_operation_root_binding_required"); Exact(Path.Combine(directory, "control-root.json"), binding); }
        // Every other name must be a step folder. A stray file, or a control-root.json when no
        // binding is expected, fails the sequence check in the loop.
        var stepNames = names.Where(n => n != "control-plan.json" && (binding is null || n != "control-root.json")).ToArray();
        var outcomes = 0; int? firstUnresolvedTerminal = null;
        for (var i = 0; i < stepNames.Length; i++)
        {
            var sequence = i + 1;
            // Step names must run without gaps from 00000001, and only the last one may be
            // unresolved or empty. For example, with three steps, 00000001 finished and 00000002
            // armed only give outcomes 1 and firstUnresolvedTerminal 2; adding 00000003 fails here
            // because step 2 is unresolved.
            Require(firstUnresolvedTerminal is null && marker is null && stepNames[i] == sequence.ToString("D8", CultureInfo.InvariantCulture), "control_operation_unresolved_predecessor");
            var step = StepDirectory(directory, sequence); Ordinary(step, true); var files = Names(step, 2);
            // An empty step folder counts as the pending step during recovery with a binding; in
            // any other case it fails the namespace check below.
            if (files.Length == 0 && recovery && binding is not null) { marker = sequence; continue; }
            // Names(step, 2) returns at most three names, so any third entry fails this check.
            Require(files.SequenceEqual(new[] { "armed.json" }) || files.SequenceEqual(new[] { "armed.json", "outcome.json" }), "control_operation_step_namespace");
            // armed.json is compared even when outcome.json exists, so an outcome is accepted only
            // alongside its matching armed marker.
            Exact(Path.Combine(step, "armed.json"), MarkerBytes(plan, sequence, false));
            // An armed step without an outcome makes any later step folder fail the predecessor
            // check.
            if (files.Length == 1) { firstUnresolvedTerminal = sequence; continue; }
            var outcome = Path.Combine(step, "outcome.json"); Ordinary(outcome, false);
            var recovered = UninstallSingleDataRemoval.Read(outcome);
            // An outcome that differs from the normal marker is accepted only as the reconciled
            // marker during recovery with a binding. It is then listed in reconciled while still
            // counted in outcomes.
            if (!recovered.AsSpan().SequenceEqual(MarkerBytes(plan, sequence, true)))
            {
                Require(recovery && binding is not null && recovered.AsSpan().SequenceEqual(ReconciledMarkerBytes(plan, sequence)), "control_operation_exact_record");
                reconciled.Add(sequence);
            }
            outcomes++;
        }
        // The observation carries the hash of the plan bytes, the planned step count and the fixed
        // status strings; the outer progress adds the reconciled steps and the empty-folder
        // marker.
        return new ControlRecoveryProgress(new ControlOperationObservation("cylavan.control-operation-observation.v1",
            UninstallPackagePhase.Hash(pb), plan.Steps.Length, outcomes, firstUnresolvedTerminal,
            "LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED"), reconciled.ToArray(), marker);
    }
    /// <summary>
    /// Checks the platform before using any argument, opens the native resume IO, and disposes it
    /// after ApplyWindows returns the receipt.
    /// </summary>
    public static ControlRecoveryReceipt ResumeSignedWindows(string recovery, string publisher, string requestPin, string manifestPin,
        string directory, string storeDirectory, byte[] publicKey, string signerPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_io_requires_native_windows");
        using var io = NativeControlResumeIO.OpenWindows(recovery, publisher, requestPin, manifestPin, directory, storeDirectory, publicKey, signerPin);
        return io.ApplyWindows(null, null);
    }
    /// <summary>
    /// Same as ResumeSignedWindows, but opens the IO with a renewal path and pin.
    /// </summary>
    public static ControlRecoveryReceipt ResumeSignedLateWindows(string recovery, string publisher, string requestPin,
        string manifestPin, string directory, string storeDirectory, byte[] publicKey, string signerPin, string renewalPath, string renewalPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("late_control_renewal_requires_native_windows");
        using var io = NativeControlResumeIO.OpenLateWindows(recovery, publisher, requestPin, manifestPin, directory, storeDirectory, publicKey, signerPin, renewalPath, renewalPin);
        return io.ApplyWindows(null, null);
    }
    /// <summary>
    /// Uses the same OpenWindows IO as PrepareWindows, but applies the operation instead of
    /// returning a preparation receipt.
    /// </summary>
    public static ControlRemovalReceipt ApplyWindows(string recoveryDirectory, string publisherDirectory, string requestPin, string manifestPin, string operationDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        using var io = NativeControlOperationIO.OpenWindows(recoveryDirectory, publisherDirectory, requestPin, manifestPin, operationDirectory);
        return io.ApplyWindows();
    }
    public static ControlOperationPreparationReceipt PrepareWindows(string recoveryDirectory, string publisherDirectory,
        string requestPin, string manifestPin, string operationDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        using var io = NativeControlOperationIO.OpenWindows(recoveryDirectory, publisherDirectory, requestPin, manifestPin, operationDirectory);
        return io.PreparationWindows();
    }
    /// <summary>
    /// Prepared variants open the IO through OpenPreparedWindows with a trusted journal pin.
    /// </summary>
    public static ControlOperationPreparationReceipt InspectPreparedWindows(string recoveryDirectory, string publisherDirectory, string requestPin, string manifestPin, string operationDirectory, string trustedJournalPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        using var io = NativeControlOperationIO.OpenPreparedWindows(recoveryDirectory, publisherDirectory, requestPin, manifestPin, operationDirectory, trustedJournalPin);
        return io.PreparationWindows();
    }
    public static ControlRemovalReceipt ApplyPreparedWindows(string recoveryDirectory, string publisherDirectory, string requestPin, string manifestPin, string operationDirectory, string trustedJournalPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_operation_requires_native_windows");
        using var io = NativeControlOperationIO.OpenPreparedWindows(recoveryDirectory, publisherDirectory, requestPin, manifestPin, operationDirectory, trustedJournalPin);
        return io.ApplyWindows();
    }
    /// <summary>
    /// Order matters. The signer is checked against its pin before any IO opens, the pin store is
    /// created from the open IO, and it is attached before PreparationWindows and ObserveWindows
    /// run. Disposal runs in reverse: store first, then io.
    /// </summary>
    public static SignedControlOperationPreparationReceipt PrepareSignedWindows(string recoveryDirectory,
        string publisherDirectory, string requestPin, string manifestPin, string operationDirectory,
        string pinStoreDirectory, ECDsa checkpointSigner, string trustedSignerPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_pin_store_requires_native_windows");
        SignedControlPinCheckpoints.KeyCore(checkpointSigner, trustedSignerPin);
        using var io = NativeControlOperationIO.OpenWindows(recoveryDirectory, publisherDirectory, requestPin, manifestPin, operationDirectory);
        using var store = NativeControlPinStore.CreateWindows(io, pinStoreDirectory, checkpointSigner, trustedSignerPin);
        io.AttachPinStoreWindows(store, pinStoreDirectory);
        return new(io.PreparationWindows(), store.ObserveWindows());
    }
    /// <summary>
    /// The pin store opens first because its JournalPinWindows value is what opens the prepared IO;
    /// it takes the place of the trustedJournalPin argument that InspectPreparedWindows receives.
    /// </summary>
    public static SignedControlOperationPreparationReceipt InspectSignedPreparedWindows(string recoveryDirectory,
        string publisherDirectory, string requestPin, string manifestPin, string operationDirectory,
        string pinStoreDirectory, byte[] checkpointPublicKey, string trustedSignerPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_pin_store_requires_native_windows");
        using var store = NativeControlPinStore.OpenWindows(pinStoreDirectory, requestPin, manifestPin,
            operationDirectory, checkpointPublicKey, trustedSignerPin);
        using var io = NativeControlOperationIO.OpenPreparedWindows(recoveryDirectory, publisherDirectory, requestPin,
            manifestPin, operationDirectory, store.JournalPinWindows());
        io.AttachPinStoreWindows(store, pinStoreDirectory);
        return new(io.PreparationWindows(), store.ObserveWindows());
    }
    /// <summary>
    /// Same opening order as InspectSignedPreparedWindows, ending in ApplyWindows instead of a
    /// preparation receipt.
    /// </summary>
    public static ControlRemovalReceipt ApplySignedPreparedWindows(string recoveryDirectory,
        string publisherDirectory, string requestPin, string manifestPin, string operationDirectory,
        string pinStoreDirectory, byte[] checkpointPublicKey, string trustedSignerPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_pin_store_requires_native_windows");
        using var store = NativeControlPinStore.OpenWindows(pinStoreDirectory, requestPin, manifestPin,
            operationDirectory, checkpointPublicKey, trustedSignerPin);
        using var io = NativeControlOperationIO.OpenPreparedWindows(recoveryDirectory, publisherDirectory, requestPin,
            manifestPin, operationDirectory, store.JournalPinWindows());
        io.AttachPinStoreWindows(store, pinStoreDirectory);
        return io.ApplyWindows();
    }
    /// <summary>
    /// Sort key for plan steps: both lock roles get 1, registry 2, catalog 3 and catalog lock 4.
    /// Any other role gets 0, so it sorts ahead of all of them.
    /// </summary>
    internal static int Rank(string role) => role switch { "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK" => 1, "INSTALLATION_REGISTRY" => 2,
        "INSTALLATION_CATALOG" => 3, "INSTALLATION_CATALOG_LOCK" => 4, _ => 0 };
}

/// <summary>
/// The recovery entry points differ in two ways. Prepare and Inspect pass true or false as the last
/// ControlRecoveryWindows argument, and the Renewed pair goes through WithRenewedWindows with a
/// manifest and pin instead of the attempt, data intents, data directory and identity intents.
/// </summary>
public static class UninstallControlRecovery
{
    public static ControlRecoveryObservation PrepareWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string identityDirectory,
        string identityPhase, string packageIntents, string directory, string packagePhase,
        string controlIntents, string recoveryDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_requires_native_windows");
        // The callback receives the graph, journal and current state from WithWindows and forwards
        // them together with the package phase, control intents and recovery directory.
        return UninstallPackageResidual.WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents,
            identityDirectory, identityPhase, packageIntents, directory,
            (graph, journal, current) => journal.ControlRecoveryWindows(graph, packagePhase, controlIntents,
                recoveryDirectory, current, true));
    }
    public static ControlRecoveryObservation InspectWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string identityDirectory,
        string identityPhase, string packageIntents, string directory, string packagePhase,
        string controlIntents, string recoveryDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_requires_native_windows");
        return UninstallPackageResidual.WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents,
            identityDirectory, identityPhase, packageIntents, directory,
            (graph, journal, current) => journal.ControlRecoveryWindows(graph, packagePhase, controlIntents,
                recoveryDirectory, current, false));
    }
    public static ControlRecoveryObservation PrepareRenewedWindows(string request, string pin,
        string manifest, string manifestPin, string identityDirectory, string identityPhase,
        string packageIntents, string directory, string packagePhase, string controlIntents,
        string recoveryDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_requires_native_windows");
        // The renewed flow keeps identityDirectory and identityPhase but takes no attempt,
        // dataIntents, dataDirectory or identityIntents.
        return UninstallPackageResidual.WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory,
            identityPhase, packageIntents, directory,
            (graph, journal, current) => journal.ControlRecoveryWindows(graph, packagePhase, controlIntents,
                recoveryDirectory, current, true));
    }
    public static ControlRecoveryObservation InspectRenewedWindows(string request, string pin,
        string manifest, string manifestPin, string identityDirectory, string identityPhase,
        string packageIntents, string directory, string packagePhase, string controlIntents,
        string recoveryDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_requires_native_windows");
        return UninstallPackageResidual.WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory,
            identityPhase, packageIntents, directory,
            (graph, journal, current) => journal.ControlRecoveryWindows(graph, packagePhase, controlIntents,
                recoveryDirectory, current, false));
    }
}
