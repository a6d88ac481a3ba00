/*
 * Derives a JSON summary of a finished batch of per-file data-removal steps, then stores or checks
 * it as data-phase.json in the batch directory. ExpectedCore checks that the recovery observation
 * reports every selected file as handled. It then walks the numbered step directories in plan
 * order, checks what each contains and folds their bytes into one SHA-256 digest before
 * serializing the record. ReadCore recomputes that record and requires a byte-for-byte match with
 * the stored file, and WriteCore saves the recomputed bytes and reads them back through ReadCore.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace CylaVan.Installer;
/// <summary>
/// Shape serialized into data-phase.json; its property order and values fix the exact bytes
/// ReadCore compares.
/// </summary>
internal sealed record UninstallDataPhaseRecord(string Protocol, string BatchSha256, string BindingSha256, string PlanSha256, string StepEvidenceSha256, int SelectedFiles, int PreservedFiles, int RecordedOutcomes, int ReconciledAbsences, string Status, string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);
public sealed record UninstallDataPhaseReceipt(string Protocol, string DataPhaseSha256, int SelectedFiles, int PreservedFiles, int RecordedOutcomes, int ReconciledAbsences, string Status, string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);
internal static class UninstallDataPhase
{
    private const string Name = "data-phase.json";
    /// <summary>
    /// Returns the SHA-256 of the bytes as lowercase hex.
    /// </summary>
    private static string Pin(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    internal static byte[] ExpectedCore(string directory, BatchDataRemovalPlan plan, BatchRemovalRecoveryObservation progress)
    {
        var planBytes = UninstallSingleDataRemoval.EncodeBatchPlan(plan);
        // Rejects an interrupted step, negative counts, or a total that differs from the selected
        // file count: with 5 selected files, 3 outcomes plus 2 absences passes. The sum is taken
        // as long so two large counts cannot overflow.
        if (progress.InterruptedStep is not null || progress.RecordedOutcomes < 0 || progress.ReconciledAbsences < 0 || (long)progress.RecordedOutcomes + progress.ReconciledAbsences != plan.Selected.Length || progress.RemovalAuthorization != "NOT_GRANTED" || progress.UninstallCompletion != "NOT_CONFIRMED") throw new InvalidDataException("data_phase_incomplete_prefix");
        // No selected files gives PLAN_RECORDED_NO_STEPS; otherwise a single reconciled absence
        // selects the absence-prefix status.
        var status = plan.Selected.Length == 0 ? "PLAN_RECORDED_NO_STEPS" : (progress.ReconciledAbsences == 0 ? "LOCAL_OUTCOME_PREFIX_NOT_FRESH_NATIVE_PROOF" : "LOCAL_RECONCILED_ABSENCE_PREFIX_NOT_REMOVAL_PROOF");
        if (progress.Status != status) throw new InvalidDataException("data_phase_progress_status");
        // The stored plan is checked against the given plan before any step directory is read.
        UninstallSingleDataRemoval.ReadBatchPlanCore(directory, plan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each field is prefixed by its decimal length and a colon, so "ab" is hashed as "2:ab"
        // and adjacent fields cannot be regrouped into the same digest input.
        void Add(byte[] bytes) { hash.AppendData(Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture) + ":")); hash.AppendData(bytes); }
        var outcomes = 0; var absences = 0;
        foreach (var (selected, index) in plan.Selected.Select((file, index) => (file, index)))
        {
            // Step directories are named by one-based index padded to eight digits, so the first
            // selected file maps to 00000001.
            var step = Path.Combine(directory, (index + 1).ToString("D8", CultureInfo.InvariantCulture));
            // The step must be a real directory, not a reparse point.
            if ((File.GetAttributes(step) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory) throw new InvalidDataException("data_phase_step_kind");
            // At most three entries are read; a third entry makes the sorted list fail both
            // allowed two-name sets below.
            var names = Directory.EnumerateFileSystemEntries(step).Take(3).Select(Path.GetFileName).Select(n => n!).Order(StringComparer.Ordinal).ToArray();
            var absence = names.SequenceEqual(["absence.json", "armed.json"]);
            if (!absence && !names.SequenceEqual(["armed.json", "outcome.json"])) throw new InvalidDataException("data_phase_step_namespace");
            // Each entry must be a plain file, neither a directory nor a reparse point.
            foreach (var name in names) if ((File.GetAttributes(Path.Combine(step, name)) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException("data_phase_step_kind");
            var descriptor = new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1", plan.Binding, plan.PlanSha256, selected);
            if (absence) { UninstallSingleDataRemoval.ReadAbsenceCore(step, descriptor); absences++; }
            else { if (UninstallSingleDataRemoval.InspectMarkersCore(step, descriptor) != "LOCAL_OUTCOME_RECORD_NOT_FRESH_NATIVE_PROOF") throw new InvalidDataException("data_phase_step_pending"); outcomes++; }
            // Per step the digest covers its index, its kind, then the armed file and the absence
            // or outcome file, in that order.
            Add(Encoding.ASCII.GetBytes((index + 1).ToString(CultureInfo.InvariantCulture)));
            Add(Encoding.ASCII.GetBytes(absence ? "ABSENCE_NOT_REMOVAL_PROOF" : "LOCAL_OUTCOME_NOT_FRESH_NATIVE_PROOF"));
            Add(UninstallSingleDataRemoval.Read(Path.Combine(step, "armed.json")));
            Add(UninstallSingleDataRemoval.Read(Path.Combine(step, absence ? "absence.json" : "outcome.json")));
        }
        // The counts found on disk must equal those the observation reported.
        if (outcomes != progress.RecordedOutcomes || absences != progress.ReconciledAbsences) throw new InvalidDataException("data_phase_count_changed");
        return JsonSerializer.SerializeToUtf8Bytes(new UninstallDataPhaseRecord("cylavan.uninstall-data-phase.v1", Pin(planBytes), Pin(UninstallCleanupAttemptJournal.Encode(plan.Binding)), plan.PlanSha256, Convert.ToHexStringLower(hash.GetHashAndReset()), plan.Selected.Length, plan.Preserved.Length, outcomes, absences, "SELECTED_DATA_STEPS_RECORDED_PRESERVED_NOT_REMOVED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED"));
    }
    internal static byte[] ReadCore(string directory, BatchDataRemovalPlan plan, BatchRemovalRecoveryObservation progress)
    { var expected = ExpectedCore(directory, plan, progress); var actual = UninstallSingleDataRemoval.Read(Path.Combine(directory, Name)); if (!actual.AsSpan().SequenceEqual(expected)) throw new InvalidDataException("data_phase_record_changed"); return actual; }
    internal static byte[] WriteCore(string directory, BatchDataRemovalPlan plan, BatchRemovalRecoveryObservation progress, Action current)
    { current(); var expected = ExpectedCore(directory, plan, progress); UninstallSingleDataRemoval.Save(Path.Combine(directory, Name), expected); current(); var result = ReadCore(directory, plan, progress); current(); return result; }
}
