/*
 * Checks recovered uninstall state on Windows against recovery inputs and the recorded phase
 * files. The public entry opens the trust inputs and then the control inputs, and hands both to
 * the shared verifier. That verifier gets a resolver that maps original paths to recovered copies.
 * The two decoders read size-bounded JSON phase records and insist that re-encoding gives back the
 * same bytes. They then cross-check hashes, counts, fixed status strings and file or identity
 * partitions against the binding. The boundary class holds the pending and pause marker files open
 * and rechecks their bytes. It also keeps the order: pause first, then pending deletion.
 */
using System.IO;
using System.Text.Json;
namespace CylaVan.Installer;
public static class InstallationUninstallRecoveredVerification
{
    /// <summary>
    /// Runs the core verification inside controls.WithSqlWindows, which supplies the copy callback.
    /// For each original path, a plan copy whose original matches under Paths.Equals resolves to
    /// the capture directory joined with that copy's relative path. Any other path falls through to
    /// the callback. If two plan copies match the same original, Single throws. The check time is
    /// the current UTC clock.
    /// </summary>
    internal static RecoveredControlTrustObservation VerifyHeldWindows(NativeRecoveredTrustInputs trust,
        NativeRecoveredControlInputs controls, string recoveryDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_verification_requires_native_windows");
        return controls.WithSqlWindows(copy => RecoveredControlTrustVerification.VerifyCore(trust.Request, trust.Plan,
            trust.ReadWindows, controls.Rows, original => trust.Plan.Copies.Any(c => InstallationProfileCatalogStore.Paths
                .Equals(c.Original.Path, original))
                ? Path.Combine(NativeControlTrustCapture.DirectoryFor(recoveryDirectory),
                    trust.Plan.Copies.Single(c => InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, original))
                        .RelativePath) : copy(original),
            CopiedControlReplay.DecryptOriginWindows, controls.RequireCurrentWindows, DateTimeOffset.UtcNow));
    }
    public static RecoveredControlTrustObservation VerifyWindows(string recoveryDirectory, string requestPin,
        string trustedManifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_verification_requires_native_windows");
        // Trust inputs come from the capture directory derived from recoveryDirectory and are
        // checked with both pins. They must exist first because the control inputs are opened from
        // them.
        using var trust = NativeRecoveredTrustInputs.OpenWindows(NativeControlTrustCapture.DirectoryFor(recoveryDirectory),
            requestPin, trustedManifestPin);
        // The using declarations dispose controls before trust, the reverse of the order they were
        // opened.
        using var controls = NativeRecoveredControlInputs.OpenWindows(trust, recoveryDirectory);
        return VerifyHeldWindows(trust, controls, recoveryDirectory);
    }
}
internal static class RecoveredTerminalData
{
    /// <summary>
    /// With these options, a missing required constructor parameter, a null in a non-nullable
    /// member or any unknown JSON property fails deserialization. Nesting deeper than 32 levels is
    /// also rejected.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
    /// <summary>
    /// Each failed check surfaces as an InvalidDataException carrying a short code, so the caller
    /// can tell which check failed.
    /// </summary>
    static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// <summary>
    /// Returns the decoded batch plan only when every check passes. The phase record is decoded
    /// purely so it can be checked.
    /// </summary>
    internal static BatchDataRemovalPlan DecodeCore(byte[] batchBytes, byte[] phaseBytes,
        UninstallDataInventoryObservation original, UninstallCleanupAttemptBinding binding)
    {
        // Each input must be between 1 byte and 1,048,576 bytes (1 MiB). Empty input is rejected
        // before any parsing.
        Require(batchBytes.Length > 0 && batchBytes.Length <= 1_048_576 && phaseBytes.Length > 0
            && phaseBytes.Length <= 1_048_576, "recovered_terminal_data_bound");
        BatchDataRemovalPlan batch;
        UninstallDataPhaseRecord phase;
        try
        {
            batch = JsonSerializer.Deserialize<BatchDataRemovalPlan>(batchBytes, Json)
                ?? throw new InvalidDataException("recovered_terminal_data_batch");
            phase = JsonSerializer.Deserialize<UninstallDataPhaseRecord>(phaseBytes, Json)
                ?? throw new InvalidDataException("recovered_terminal_data_phase");
        }
        catch (JsonException exception)
        {
            // JSON parse errors are rewrapped, so callers see an InvalidDataException with the
            // original as its inner exception.
            throw new InvalidDataException("recovered_terminal_data_json", exception);
        }
        // Re-encoding the decoded objects must reproduce the input bytes exactly. Different
        // whitespace, property order or number spelling is rejected even when it parses to equal
        // values, so hashes taken over the raw bytes also describe the objects.
        Require(batchBytes.AsSpan().SequenceEqual(UninstallSingleDataRemoval.EncodeBatchPlan(batch))
            && phaseBytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(phase)), "recovered_terminal_data_canonical");
        // The original inventory must be protocol v1 with all three authorizations NOT_GRANTED and
        // no two profiles sharing a scope. The batch binding, installation id, uninstall id and
        // profile count must all match the given binding.
        Require(original.Protocol == "cylavan.uninstall-data-inventory-observation.v1"
            && original.DataDeletionAuthorization == "NOT_GRANTED" && original.IdentityRemovalAuthorization == "NOT_GRANTED"
            && original.CaptureAuthorization == "NOT_GRANTED" && original.Profiles.Select(p => p.Scope).Distinct().Count() == original.Profiles.Length
            && batch.Binding == binding && original.InstallationId == binding.InstallationId && original.UninstallId == binding.UninstallId
            && original.Profiles.Length == binding.Profiles, "recovered_terminal_data_binding");
        foreach (var profile in original.Profiles) profile.Scope.Validate();
        // The files of every profile's sessions, sorted ordinally by path, must equal Selected
        // plus Preserved sorted the same way. The two lists together therefore hold exactly the
        // inventory's files, repeats included, with nothing added or dropped.
        Require(original.Profiles.SelectMany(p => p.Sessions).SelectMany(s => s.Files).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray()
            .SequenceEqual(batch.Selected.Concat(batch.Preserved).OrderBy(f => f.Path, StringComparer.Ordinal)), "recovered_terminal_data_partition");
        // The batch hash covers the raw batch bytes, and the binding hash covers the binding's
        // journal encoding. Outcomes plus absences are summed as long so two large ints cannot
        // wrap around to a matching value. For example, with 3 selected files, 2+1 passes and 2+2
        // fails. Step evidence must be exactly 64 lowercase hex characters, so uppercase is
        // rejected.
        Require(phase.Protocol == "cylavan.uninstall-data-phase.v1"
            && phase.BatchSha256 == UninstallPackagePhase.Hash(batchBytes)
            && phase.BindingSha256 == UninstallPackagePhase.Hash(UninstallCleanupAttemptJournal.Encode(binding))
            && phase.PlanSha256 == batch.PlanSha256 && phase.SelectedFiles == batch.Selected.Length
            && phase.PreservedFiles == batch.Preserved.Length && phase.RecordedOutcomes >= 0
            && phase.ReconciledAbsences >= 0 && (long)phase.RecordedOutcomes + phase.ReconciledAbsences == batch.Selected.Length
            && phase.StepEvidenceSha256 is { Length: 64 } && phase.StepEvidenceSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            && phase.Status == "SELECTED_DATA_STEPS_RECORDED_PRESERVED_NOT_REMOVED"
            && phase.RemovalAuthorization == "NOT_GRANTED" && phase.UninstallCompletion == "NOT_CONFIRMED"
            && phase.CaptureAuthorization == "NOT_GRANTED", "recovered_terminal_data_phase_binding");
        return batch;
    }
}
internal static class RecoveredTerminalIdentities
{
    /// <summary>
    /// Same strict settings as the data decoder: required parameters, nullability and unknown
    /// members are all enforced, with depth capped at 32.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
    static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    /// <summary>
    /// Rebuilds the removal intents from the approved inventory, the binding and the raw data-phase
    /// bytes. The recorded identity phase must then hash-match those intents, their plan and the
    /// data phase. The intents returned are the recomputed ones, not values read from the record.
    /// </summary>
    internal static IdentityRemovalIntents DecodeCore(UninstallCombinedInventory approved,
        UninstallCleanupAttemptBinding binding, byte[] dataPhase, byte[] bytes, PackagePhaseRecord packagePhase)
    {
        // The identity phase must be 1 byte to 1 MiB, the same bound used for the data records.
        Require(bytes.Length > 0 && bytes.Length <= 1_048_576, "recovered_identity_phase_bound");
        IdentityPhaseRecord phase;
        try
        {
            phase = JsonSerializer.Deserialize<IdentityPhaseRecord>(bytes, Json)
                ?? throw new InvalidDataException("recovered_identity_phase_json");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("recovered_identity_phase_json", exception);
        }
        // Canonical check: re-serializing the parsed record must give back the input bytes byte
        // for byte.
        Require(bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(phase)), "recovered_identity_phase_canonical");
        var intents = UninstallIdentityIntents.CreateCore(approved, binding, dataPhase);
        var canonicalIntents = UninstallIdentityIntents.EncodeCore(intents);
        // The plan is derived from the same intents and supplies the step count that the outcome
        // totals must match.
        var plan = UninstallIdentityOperation.PlanCore(intents);
        // Here outcomes plus absences must equal the plan's step count, not the selected count.
        // For example, a 4-step plan accepts 4+0 or 1+3 but rejects 2+1.
        Require(phase.Protocol == "cylavan.uninstall-identity-phase.v1"
            && phase.BindingSha256 == UninstallPackagePhase.Hash(UninstallCleanupAttemptJournal.Encode(binding))
            && phase.IntentsSha256 == UninstallPackagePhase.Hash(canonicalIntents)
            && phase.DataPhaseSha256 == UninstallPackagePhase.Hash(dataPhase)
            && phase.PlanSha256 == UninstallPackagePhase.Hash(UninstallIdentityOperation.PlanBytes(intents))
            && phase.SelectedKeys == intents.Keys.Length
            && phase.SelectedCertificates == intents.Certificates.Length
            && phase.PreservedKeys == intents.PreservedKeys.Length
            && phase.PreservedCertificates == intents.PreservedCertificates.Length && phase.RecordedOutcomes >= 0
            && phase.ReconciledAbsences >= 0 && (long)phase.RecordedOutcomes + phase.ReconciledAbsences == plan.Steps.Length
            && phase.StepEvidenceSha256 is { Length: 64 } && phase.StepEvidenceSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            && phase.Status == "IDENTITY_TERMINAL_CHECKPOINT_REQUIRES_FRESH_NATIVE_REVALIDATION"
            && phase.RemovalAuthorization == "NOT_GRANTED" && phase.UninstallCompletion == "NOT_CONFIRMED"
            && phase.CaptureAuthorization == "NOT_GRANTED", "recovered_identity_phase_binding");
        // The package phase must name exactly these identity bytes and the same binding hash. This
        // chains package, identity and data phases together, and a mismatch reuses the binding
        // error code.
        Require(packagePhase.IdentityPhaseSha256 == UninstallPackagePhase.Hash(bytes)
            && packagePhase.BindingSha256 == phase.BindingSha256, "recovered_identity_phase_binding");
        return intents;
    }
    /// <summary>
    /// Checks the live native keys and certificates against the original inventory and the intents.
    /// It returns nothing and signals failure only by throwing.
    /// </summary>
    internal static void CurrentCore(IdentityInventoryMetadata original, IdentityRemovalIntents intents,
        NativeKeyIdentity[] currentKeys, NativeCertificateIdentity[] currentCertificates)
    {
        UninstallIdentityIntents.EncodeCore(intents);
        var keys = original.Keys.Select(k => k.Key).ToArray();
        var certs = original.Certificates.Select(c => c.Certificate).ToArray();
        // Original and current lists are each capped at 4096 keys and 8192 certificates.
        Require(keys.Length <= 4096 && certs.Length <= 8192 && currentKeys.Length <= 4096
            && currentCertificates.Length <= 8192, "recovered_identity_current_bound");
        // Keys are identified by descriptor name and certificates by their SHA-256 string, both
        // compared ordinally. A duplicate in any of the four lists fails.
        Require(keys.Select(k => k.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() == keys.Length
            && certs.Select(c => c.Sha256).Distinct(StringComparer.Ordinal).Count() == certs.Length
            && currentKeys.Select(k => k.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() == currentKeys.Length
            && currentCertificates.Select(c => c.Sha256).Distinct(StringComparer.Ordinal).Count() == currentCertificates.Length,
            "recovered_identity_current_unique");
        // Original names must equal selected plus preserved names as sorted sequences. Each
        // selected entry must also be found by equality among the originals, so an entry with a
        // known name but different details fails.
        Require(keys.Select(k => k.Descriptor.Name).Order(StringComparer.Ordinal).SequenceEqual(
                intents.Keys.Select(k => k.Key.Descriptor.Name).Concat(intents.PreservedKeys).Order(StringComparer.Ordinal))
            && certs.Select(c => c.Sha256).Order(StringComparer.Ordinal).SequenceEqual(
                intents.Certificates.Select(c => c.Certificate.Sha256).Concat(intents.PreservedCertificates).Order(StringComparer.Ordinal))
            && intents.Keys.All(k => keys.Contains(k.Key)) && intents.Certificates.All(c => certs.Contains(c.Certificate)),
            "recovered_identity_current_partition");
        // The current sets must equal the preserved originals exactly. For example, with originals
        // A and B where B is preserved and A selected, a current set of [B] passes, while [A,B] or
        // [] fails.
        Require(currentKeys.OrderBy(k => k.Descriptor.Name, StringComparer.Ordinal).SequenceEqual(
                keys.Where(k => intents.PreservedKeys.Contains(k.Descriptor.Name, StringComparer.Ordinal))
                    .OrderBy(k => k.Descriptor.Name, StringComparer.Ordinal))
            && currentCertificates.OrderBy(c => c.Sha256, StringComparer.Ordinal).SequenceEqual(
                certs.Where(c => intents.PreservedCertificates.Contains(c.Sha256, StringComparer.Ordinal))
                    .OrderBy(c => c.Sha256, StringComparer.Ordinal)), "recovered_identity_actual_preserved_tuples_selected_absence");
    }
}
/// <summary>
/// Holds the pending and pause marker files open and compares them with expected bytes. Clearing it
/// runs: pending held, pause prepared, deletion opened with pending released, deletion completed.
/// </summary>
internal sealed class ResolutionRecoveryBoundary : IDisposable
{
    readonly string pendingPath, pausePath;
    readonly byte[] pendingBytes, pauseBytes;
    FileStream? pending, pause;
    bool disposed, deleting;
    PriorRollbackPauseLease? prior;
    /// <summary>
    /// True once the pending handle is gone and no deletion is in progress. That also covers a
    /// boundary built with only the pause marker present.
    /// </summary>
    internal bool Resolved => pending == null && !deleting;
    ResolutionRecoveryBoundary(string pendingPath, string pausePath, byte[] pendingBytes, byte[] pauseBytes)
    {
        this.pendingPath = pendingPath; this.pausePath = pausePath;
        // Copies the byte arrays, so later changes to the caller's arrays cannot alter what is
        // rechecked.
        this.pendingBytes = pendingBytes.ToArray(); this.pauseBytes = pauseBytes.ToArray();
    }
    /// <summary>
    /// Either marker may be absent at hold time. If both are absent, RequireCurrent throws
    /// pause_required.
    /// </summary>
    internal static ResolutionRecoveryBoundary Hold(string pendingPath, string pausePath, byte[] pendingBytes,
        byte[] pauseBytes)
    {
        InstallationProfileCatalogStore.PathValue(pendingPath); InstallationProfileCatalogStore.PathValue(pausePath);
        // The two paths must differ, and each expected content must be 1 to 4096 bytes.
        if (InstallationProfileCatalogStore.Paths.Equals(pendingPath, pausePath) || pendingBytes.Length is <= 0 or > 4096
            || pauseBytes.Length is <= 0 or > 4096) throw new InvalidDataException("resolution_recovery_boundary");
        // Walks every ancestor of each marker up to the root. Each ancestor must exist and must
        // not be a reparse point, such as a symbolic link or junction.
        foreach (var path in new[] { pendingPath, pausePath })
            for (DirectoryInfo? d = new(Path.GetDirectoryName(path)!); d != null; d = d.Parent)
                if (!d.Exists || (d.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("resolution_recovery_reparse");
        var boundary = new ResolutionRecoveryBoundary(pendingPath, pausePath, pendingBytes, pauseBytes);
        try
        {
            if (NativeCaptureResume.Present(pendingPath))
                boundary.pending = NativeCaptureResume.HoldRegular(pendingPath, 4096, FileAccess.Read,
                    FileShare.Read, false);
            if (NativeCaptureResume.Present(pausePath))
                boundary.pause = PauseMarkerStore.HoldExisting(pausePath, pauseBytes);
            boundary.RequireCurrent();
            return boundary;
        }
        catch { boundary.Dispose(); throw; }
    }
    /// <summary>
    /// Here the pending marker must exist, because it is opened without a presence check, and the
    /// reparse walk is skipped. The prior lease is checked first and again on every RequireCurrent.
    /// The pause marker is left for PreparePause to transfer through the lease.
    /// </summary>
    internal static ResolutionRecoveryBoundary HoldPriorWindows(string pendingPath, string pausePath, byte[] pendingBytes,
        byte[] pauseBytes, PriorRollbackPauseLease prior)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        ArgumentNullException.ThrowIfNull(prior);
        prior.RequireCurrent();
        InstallationProfileCatalogStore.PathValue(pendingPath); InstallationProfileCatalogStore.PathValue(pausePath);
        if (InstallationProfileCatalogStore.Paths.Equals(pendingPath, pausePath) || pendingBytes.Length is <= 0 or > 4096
            || pauseBytes.Length is <= 0 or > 4096) throw new InvalidDataException("resolution_recovery_boundary");
        var boundary = new ResolutionRecoveryBoundary(pendingPath, pausePath, pendingBytes, pauseBytes) { prior = prior };
        try { boundary.pending = NativeCaptureResume.HoldRegular(pendingPath, 4096, FileAccess.Read, FileShare.Read,
            false); boundary.RequireCurrent(); return boundary; }
        catch { boundary.Dispose(); throw; }
    }
    /// <summary>
    /// Rechecks held contents on each call. Without a pending handle, the pause marker must be
    /// held.
    /// </summary>
    internal void RequireCurrent()
    {
        if (disposed) throw new InvalidDataException("resolution_recovery_released");
        prior?.RequireCurrent();
        if (pending != null) BoundedFileReadback.RequireHeld(pending, pendingBytes, 4096);
        if (pause != null) PauseMarkerStore.RequireHeld(pause, pauseBytes);
        if (pending == null)
        {
            if (pause == null) throw new InvalidDataException("resolution_recovery_pause_required");
            // While deletion is open the pending file may still exist, so the reappearance check
            // waits until deleting is cleared.
            if (!deleting && NativeCaptureResume.Present(pendingPath)) throw new InvalidDataException("resolution_recovery_pending_reappeared");
        }
    }
    /// <summary>
    /// Calls checkFresh before and after. If no pause marker is held yet, expected must encode to
    /// exactly pauseBytes. The marker is then written directly, or transferred through the prior
    /// lease, and held. If the marker is already held, only the checks run.
    /// </summary>
    internal void PreparePause(CompletedUpdatePause expected, Action checkFresh)
    {
        RequireCurrent(); checkFresh();
        if (pause == null)
        {
            if (!PauseMarkerStore.Encode(expected).AsSpan().SequenceEqual(pauseBytes))
                throw new InvalidDataException("resolution_recovery_pause_binding");
            if (prior == null) PauseMarkerStore.Prepare(pausePath, expected, checkFresh, checkFresh);
            else prior.TransferWindows(pausePath, expected, checkFresh);
            pause = PauseMarkerStore.HoldExisting(pausePath, pauseBytes);
        }
        RequireCurrent(); checkFresh();
    }
    /// <summary>
    /// Needs both markers held and no deletion already open.
    /// </summary>
    internal NativeBoundMarkerDelete OpenDeletionWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
        RequireCurrent();
        if (pending == null || pause == null || deleting) throw new InvalidDataException("resolution_recovery_delete_phase");
        // Reads the file identity from the held handle before closing it, so the path-based delete
        // opened next is tied to that same file.
        var identity = NativeBoundMarkerDelete.IdentityWindows(pending.SafeFileHandle);
        pending.Dispose(); pending = null; deleting = true;
        return NativeBoundMarkerDelete.OpenWindows(pendingPath, pendingBytes, identity);
    }
    /// <summary>
    /// Valid only after OpenDeletionWindows and once the pending path is gone. Clearing deleting
    /// lets RequireCurrent apply the reappearance check, after which Resolved is true.
    /// </summary>
    internal void CompleteDeletionWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
        if (!deleting || pause == null || NativeCaptureResume.Present(pendingPath))
            throw new InvalidDataException("resolution_recovery_delete_phase");
        deleting = false; RequireCurrent();
    }
    /// <summary>
    /// Safe to call twice. It closes the marker handles but does not dispose the prior lease, which
    /// stays with the caller.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        pending?.Dispose(); pause?.Dispose();
    }
}
