/*
 * Keeps one pending update installation checked against the disk, so approval is only granted
 * while the files it depends on still match. A static acquire step validates the profile, copies
 * the update inputs and keys, and takes a directory lease, the update quiescence lease and a read
 * handle on the policy file. From then on every accessor calls RequireCurrent, which re-verifies
 * the marker, the policy signature and the journal acceptance and publishes the result as
 * Approval. Marker resolution switches the lease into a second mode where only the marker-free
 * checks work. A companion class holds the prior rollback pause marker and can hand it over to a
 * new pause marker.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Holds the update fence, policy file and exact pending marker across install/recovery.
/// RequireCurrent revalidates the marker and policy so TOCTOU changes cannot be journaled.
/// </summary>
public sealed class PendingInstallationLease : IDisposable
{
    private UpdateQuiescenceLease? quiescence;
    private FileStream? policyHeld;
    private NativeDirectoryLease? directoryIdentity;
    private readonly CollectorProfile profile;
    private readonly string journal;
    private readonly string manifestPin;
    private readonly string receiptPin;
    private readonly Guid updateId;
    private readonly byte[] manifest;
    private readonly byte[] signature;
    private readonly byte[] payload;
    private readonly byte[] marker;
    private readonly ECDsa releaseKey;
    private readonly ECDsa policyKey;
    private readonly UpdateContext context;
    private readonly SignedRollbackApproval? rollbackApproval;
    private PriorRollbackPauseLease? priorRollbackPause;
    private readonly DateTimeOffset startedAt;
    private readonly long started = Stopwatch.GetTimestamp();
    internal bool MarkerResolutionStarted { get; private set; }
    public FreshUpdateAcceptance? Approval { get; private set; }
    public string InstallAuthorization => "NOT_GRANTED";

    /// <summary>
    /// Only valid for a rollback (rollbackApproval set) and only once; after this every approval
    /// check also requires the prior pause to still be current.
    /// </summary>
    internal void AttachPriorRollbackPauseWindows(PriorRollbackPauseLease prior)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        RequireCurrent();
        if (rollbackApproval is null || priorRollbackPause is not null) throw new InvalidDataException("rollback_pause_approval_required");
        prior.RequireCurrent();
        priorRollbackPause = prior;
    }

    /// <summary>
    /// Without a prior rollback pause the marker is written directly, with fresh used as both
    /// callbacks. With one, the update must be an approved rollback, and the existing pause file is
    /// handed over to the new content instead of being written beside it.
    /// </summary>
    internal void PrepareCompletedPauseWindows(string path, CompletedUpdatePause pause, Action fresh)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        RequireCurrent();
        if (priorRollbackPause is null)
        {
            PauseMarkerStore.Prepare(path, pause, fresh, fresh);
            return;
        }
        if (rollbackApproval is null || Approval!.Update.Action != "rollback") throw new InvalidDataException("rollback_pause_approval_required");
        priorRollbackPause.TransferWindows(path, pause, fresh);
    }

    internal UpdateContext CurrentContext()
    {
        RequireCurrent();
        return context;
    }

    internal string AcceptanceJournalPath
    {
        get
        {
            RequireCurrent();
            return journal;
        }
    }

    /// <summary>
    /// Builds the context that holds after this update: the approved package hash, target version
    /// and sequence become current, and the rollback approval pin is cleared so it cannot carry
    /// over to the next update.
    /// </summary>
    internal UpdateContext SuccessorContext()
    {
        RequireCurrent();
        var update = Approval!.Update;
        return context with { CurrentPackageSha256 = update.PackageSha256, CurrentVersion = update.TargetVersion, LastSequence = update.Sequence, RollbackApprovalSha256 = null };
    }

    /// <summary>
    /// Returns a separate key rebuilt from the exported public key, so the caller owns and disposes
    /// it without affecting the lease's own copy; a failed import disposes the new key before
    /// rethrowing.
    /// </summary>
    internal ECDsa OpenReleasePublicKey()
    {
        RequireCurrent();
        var key = ECDsa.Create();
        try { key.ImportSubjectPublicKeyInfo(releaseKey.ExportSubjectPublicKeyInfo(), out _); return key; }
        catch { key.Dispose(); throw; }
    }

    internal ProfileVersion ExpectedCurrentVersion(string versionsRoot)
    { RequireCurrent(); return new ProfileVersion("cylavan.profile-version.v1", profile.Scope, profile.PolicyPath, context.CurrentPackageSha256, context.CurrentVersion.ToString(), context.LastSequence, Path.Combine(versionsRoot, context.CurrentPackageSha256)); }
    public IReadOnlyList<PackageInventoryFile> DescribeInventory() { RequireCurrent(); return PackageStager.InspectInventory(payload, Approval!.Update.PackageSha256); }
    /// <summary>
    /// Reads an already staged package, passing every pin, the payload and the release key so the
    /// staged copy is checked against this exact update.
    /// </summary>
    internal HistoricalStagedPackage ReadStaged(string storage)
    {
        RequireCurrent();
        return PackageStager.ReadExistingStaged(storage, journal, updateId, manifestPin, receiptPin, payload, releaseKey, context);
    }

    public InstallationAttemptBinding DescribeAttempt() { RequireCurrent(); return DescribeBinding(); }

    /// <summary>
    /// Before resolution this is the normal full check; once resolution has begun the marker is
    /// gone, so only the marker-free approval check can succeed.
    /// </summary>
    internal InstallationAttemptBinding DescribeDuringResolutionWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        if (MarkerResolutionStarted) RequireApprovalDuringResolutionWindows();
        else RequireCurrent();
        return DescribeBinding();
    }

    /// <summary>
    /// Dereferences Approval without a check, so callers must run one of the approval checks just
    /// before this. The last field pins the release key as the lowercase hex SHA-256 of its public
    /// key encoding.
    /// </summary>
    private InstallationAttemptBinding DescribeBinding()
    {
        var update = Approval!.Update;
        return new("cylavan.installation-attempt-binding.v1",
            updateId, manifestPin, receiptPin, profile.Scope, context.PolicySha256, context.CurrentPackageSha256,
            context.CurrentVersion.ToString(), update.PackageSha256, update.TargetVersion.ToString(), update.Sequence,
            update.Action, context.Ring, context.TrustedKeyId,
            Convert.ToHexStringLower(SHA256.HashData(releaseKey.ExportSubjectPublicKeyInfo())));
    }

    /// <summary>
    /// Size limits: manifest 1 to 65536 bytes, signature exactly 64 bytes, package 1 byte to 1 GiB.
    /// A context that pins a rollback approval needs one supplied. All arrays are copied, and both
    /// keys are rebuilt from their exported public key so later changes to the caller's objects
    /// have no effect. The expected marker is serialized once here, pinning the payload by its
    /// SHA-256.
    /// </summary>
    private PendingInstallationLease(CollectorProfile profile, string journal, Guid id, string manifestPin, string receiptPin, byte[] raw, byte[] sig, byte[] package, ECDsa trustedRelease, ECDsa trustedPolicy, UpdateContext configured, DateTimeOffset now, SignedRollbackApproval? rollbackApproval)
    { if (raw.Length is <=0 or >65536 || sig.Length != 64 || package.Length is <=0 or >1_073_741_824) throw new InvalidDataException("update_size"); if (configured.RollbackApprovalSha256 is not null && rollbackApproval is null) throw new InvalidDataException("rollback_approval_required"); rollbackApproval?.RequireContext(configured, trustedRelease, now); this.rollbackApproval = rollbackApproval; this.profile = profile; this.journal = journal; updateId = id; this.manifestPin = manifestPin; this.receiptPin = receiptPin; manifest = raw.ToArray(); signature = sig.ToArray(); payload = package.ToArray(); context = configured; startedAt = now; releaseKey = ECDsa.Create(); policyKey = ECDsa.Create(); try { releaseKey.ImportSubjectPublicKeyInfo(trustedRelease.ExportSubjectPublicKeyInfo(), out _); policyKey.ImportSubjectPublicKeyInfo(trustedPolicy.ExportSubjectPublicKeyInfo(), out _); marker = JsonSerializer.SerializeToUtf8Bytes(new PendingIntent("cylavan.update-pending.v1", id, manifestPin, receiptPin, configured.PolicySha256, Convert.ToHexStringLower(SHA256.HashData(payload)))); } catch { releaseKey.Dispose(); policyKey.Dispose(); throw; } }

    /// <summary>Acquires a pending leaseholder without implying authorization.</summary>
    public static PendingInstallationLease AcquireExisting(CollectorProfile profile, string journal, Guid id, string manifestPin, string receiptPin, byte[] raw, byte[] signature, byte[] package, ECDsa trustedReleaseKey, ECDsa trustedPolicyKey, UpdateContext configured, DateTimeOffset now, SignedRollbackApproval? rollbackApproval = null)
    {
        // Only profiles of the single accepted profile type get past this point.
        profile.Scope.Validate();
        if (profile.ProfileType != "ralbevia.synthetic-lab.v1") throw new ContractException("profile_invalid");
        var lease = new PendingInstallationLease(profile, journal, id, manifestPin, receiptPin, raw, signature, package, trustedReleaseKey, trustedPolicyKey, configured, now, rollbackApproval);
        try {
            // On Windows the directories holding the policy file and the journal are leased, so a
            // swapped directory is caught by later identity checks.
            if (OperatingSystem.IsWindows()) lease.directoryIdentity = NativeDirectoryLease.AcquireWindows(new[] { Path.GetDirectoryName(profile.PolicyPath), Path.GetDirectoryName(Path.GetFullPath(journal)) });
            lease.quiescence = UpdateQuiescenceLease.AcquireExisting(profile);
            // The policy stays open with read-only sharing, which blocks other writers for the
            // lease's lifetime. It is opened before the reparse-point check, so a link found
            // afterwards still fails acquisition.
            lease.policyHeld = new FileStream(profile.PolicyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if ((File.GetAttributes(profile.PolicyPath) & FileAttributes.ReparsePoint) != 0) throw new ContractException("update_install_policy_reparse");
            // Acquisition succeeds only if the first full check passes; any failure disposes
            // whatever was already taken.
            lease.RequireCurrent();
            return lease;
        } catch { lease.Dispose(); throw; }
    }

    public void RequireCurrent()
    {
        // Once marker resolution has begun this always fails, and clears Approval so a stale
        // approval cannot be read.
        if (MarkerResolutionStarted) { Approval = null; throw new ContractException("update_install_session_resolving"); }
        RequireApproval(requireMarker: true);
    }

    internal SafeFileHandle MarkerHandleWindows() { RequireCurrent(); return quiescence!.MarkerHandleWindows(); }
    internal byte[] MarkerBytes { get { RequireCurrent(); return marker.ToArray(); } }
    internal CollectorProfile Profile { get { RequireCurrent(); return profile; } }

    /// <summary>
    /// Order matters: the check runs first, then the marker is released while the use lock stays
    /// held, and only then does the flag switch and Approval clear. After this RequireCurrent
    /// always throws.
    /// </summary>
    internal void BeginMarkerResolutionWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        RequireCurrent();
        quiescence!.ReleaseMarkerKeepUseLockWindows(marker);
        MarkerResolutionStarted = true;
        Approval = null;
    }

    internal void RequireApprovalDuringResolutionWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        if (!MarkerResolutionStarted) throw new ContractException("update_install_session_not_resolving");
        RequireApproval(requireMarker: false);
    }

    /// <summary>
    /// Approval is cleared first so that any failure below leaves it null.
    /// </summary>
    private void RequireApproval(bool requireMarker)
    {
        Approval = null;
        if (quiescence is null || policyHeld is null) throw new ContractException("update_install_session_released");
        directoryIdentity?.RequireCurrentWindows();
        quiescence.RequireUseHeld();
        if (requireMarker) quiescence.RequireMarkerBytes(marker);
        // The policy is re-read from the held handle at offset 0 each time, so it must be 1 to
        // 65536 bytes.
        if (policyHeld.Length is <=0 or >65_536) throw new ContractException("policy_size");
        policyHeld.Position = 0; var policyBytes = new byte[checked((int)policyHeld.Length)]; policyHeld.ReadExactly(policyBytes);
        var signed = JsonSerializer.Deserialize<SignedPolicy>(policyBytes, PolicyVerifier.JsonOptions) ?? throw new ContractException("invalid_policy");
        var (_, policyPin) = PolicyVerifier.VerifyDocument(signed, policyKey, profile.Scope, "0.0.0");
        var scope = profile.Scope;
        priorRollbackPause?.RequireCurrent();
        // Verification time is the start time plus monotonic elapsed time. For example, 90 seconds
        // after a start at 12:00:00 it is 12:01:30, even if the system clock is changed in
        // between.
        var verificationTime = startedAt + Stopwatch.GetElapsedTime(started);
        rollbackApproval?.RequireContext(context, releaseKey, verificationTime);
        var acceptance = UpdateAcceptanceReadback.ReadFreshExisting(journal, updateId, manifestPin, receiptPin, manifest, signature, payload, releaseKey, context, scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, policyPin, verificationTime);
        rollbackApproval?.RequireUpdate(acceptance.Update, verificationTime);
        // Lock, marker and directory checks are repeated after the slow journal and policy reads,
        // so a change made during them is caught before Approval is set.
        quiescence.RequireUseHeld();
        if (requireMarker) quiescence.RequireMarkerBytes(marker);
        directoryIdentity?.RequireCurrentWindows();
        Approval = acceptance;
    }

    /// <summary>
    /// Produces the same marker layout as the constructor, but the caller supplies every pin,
    /// including the package pin.
    /// </summary>
    public static byte[] EncodePendingIntent(Guid id, string manifestPin, string receiptPin, string policyPin, string packagePin) => JsonSerializer.SerializeToUtf8Bytes(new PendingIntent("cylavan.update-pending.v1", id, manifestPin, receiptPin, policyPin, packagePin));
    private sealed record PendingIntent(string Protocol, Guid UpdateId, string ManifestSha256, string ReceiptSha256, string PolicySha256, string PackageSha256);
    /// <summary>
    /// Nested finally blocks release each resource and null its field even if an earlier disposal
    /// throws. The policy handle goes first, then the quiescence lease, the keys and the directory
    /// lease.
    /// </summary>
    public void Dispose()
    {
        Approval = null;
        try { policyHeld?.Dispose(); } finally { policyHeld = null; try { quiescence?.Dispose(); } finally { quiescence = null; try { releaseKey.Dispose(); policyKey.Dispose(); } finally { directoryIdentity?.Dispose(); directoryIdentity = null; } } }
    }
}

/// <summary>
/// Keeps the prior rollback pause file open and checks that both its bytes and the configuration
/// promotion history it was bound to stay unchanged.
/// </summary>
internal sealed class PriorRollbackPauseLease : IDisposable
{
    private readonly string path;
    private readonly string configurationPath;
    private readonly byte[] previousBytes;
    private readonly ConfigurationHandoffReceipt previous;
    private FileStream? held;
    private bool deleting, transferred, disposed;

    private PriorRollbackPauseLease(string path, string configurationPath, byte[] bytes, ConfigurationHandoffReceipt previous, FileStream held)
    { this.path = path; this.configurationPath = configurationPath; previousBytes = bytes; this.previous = previous; this.held = held; }

    /// <summary>
    /// Applies the history check and then also inspects recovery state for the resulting receipt.
    /// </summary>
    internal static ConfigurationHandoffReceipt RequirePredecessor(string configurationPath, byte[] pauseBytes, ProfileUpdateConfiguration expected)
    {
        var result = RequirePredecessorHistory(configurationPath, pauseBytes, expected);
        ProfileConfigurationStore.InspectRecovery(configurationPath, result);
        return result;
    }

    /// <summary>
    /// Pause bytes must be 1 to 4096 bytes long, have a scope, and re-encode to exactly the same
    /// bytes, which rejects any other serialization of the same values. The promotion history they
    /// name must match the expected configuration, scope, policy, package and receipt pin.
    /// </summary>
    internal static ConfigurationHandoffReceipt RequirePredecessorHistory(string configurationPath, byte[] pauseBytes, ProfileUpdateConfiguration expected)
    {
        if (pauseBytes.Length is <= 0 or > 4096) throw new InvalidDataException("rollback_pause_bound");
        var pause = JsonSerializer.Deserialize<CompletedUpdatePause>(pauseBytes) ?? throw new InvalidDataException("rollback_pause_binding");
        if (pause.Scope is null) throw new InvalidDataException("rollback_pause_binding");
        if (!pauseBytes.AsSpan().SequenceEqual(PauseMarkerStore.Encode(pause))) throw new InvalidDataException("rollback_pause_encoding");
        var result = ProfileConfigurationStore.ReadPromotionHistory(configurationPath, pause.UpdateId, pause.BindingSha256);
        if (result.Current != expected || pause.Scope != expected.Current.Scope || pause.PolicySha256 != expected.Context.PolicySha256 || pause.PackageSha256 != expected.Current.PackageSha256 || pause.ConfigurationReceiptSha256 != PauseMarkerStore.ReceiptPin(result))
            throw new InvalidDataException("rollback_pause_predecessor");
        return result;
    }

    internal static PriorRollbackPauseLease HoldWindows(Windows.CollectorProfile profile, string configurationPath, ProfileUpdateConfiguration expected)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        string path = UpdateCapturePause.PathFor(profile);
        var held = NativeCaptureResume.HoldRegular(path, 4096, FileAccess.Read, FileShare.Read, false);
        try
        {
            // The checked cast throws on overflow; HoldRegular is passed 4096 as its size
            // argument.
            var bytes = new byte[checked((int)held.Length)];
            held.ReadExactly(bytes);
            var previous = RequirePredecessor(configurationPath, bytes, expected);
            var result = new PriorRollbackPauseLease(path, configurationPath, bytes, previous, held);
            result.RequireCurrent();
            return result;
        }
        catch { held.Dispose(); throw; }
    }

    /// <summary>
    /// Used during recovery: the handoff receipt's previous configuration must equal the expected
    /// one, and recovery inspection runs on that receipt, so the pause itself only gets the history
    /// check.
    /// </summary>
    internal static PriorRollbackPauseLease HoldRecoveryWindows(Windows.CollectorProfile profile, string configurationPath, ProfileUpdateConfiguration expected, ConfigurationHandoffReceipt current)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        if (current.Previous != expected) throw new InvalidDataException("rollback_pause_recovery_configuration");
        ProfileConfigurationStore.InspectRecovery(configurationPath, current);
        string path = UpdateCapturePause.PathFor(profile);
        var held = NativeCaptureResume.HoldRegular(path, 4096, FileAccess.Read, FileShare.Read, false);
        try
        {
            var bytes = new byte[checked((int)held.Length)];
            held.ReadExactly(bytes);
            var previous = RequirePredecessorHistory(configurationPath, bytes, expected);
            var result = new PriorRollbackPauseLease(path, configurationPath, bytes, previous, held);
            result.RequireCurrent();
            return result;
        }
        catch { held.Dispose(); throw; }
    }

    /// <summary>
    /// While the file is held its bytes are re-checked. Without a handle the lease is only valid in
    /// the middle of a transfer or after one. The history is compared by JSON serialization of the
    /// freshly read and stored receipts.
    /// </summary>
    internal void RequireCurrent()
    {
        if (disposed) throw new InvalidDataException("rollback_pause_released");
        if (held is not null) BoundedFileReadback.RequireHeld(held, previousBytes, 4096);
        else if (!deleting && !transferred) throw new InvalidDataException("rollback_pause_released");
        var observed = ProfileConfigurationStore.ReadPromotionHistory(configurationPath, previous.UpdateId, previous.BindingSha256);
        if (System.Text.Json.JsonSerializer.Serialize(observed) != System.Text.Json.JsonSerializer.Serialize(previous)) throw new InvalidDataException("rollback_pause_history_changed");
    }

    internal void TransferWindows(string requestedPath, CompletedUpdatePause next, Action fresh)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rollback_pause_requires_native_windows");
        RequireCurrent();
        fresh();
        // A transfer is allowed once, for the same path, while the file is still held, and only
        // when the new pause keeps the scope of the current configuration.
        if (requestedPath != path || held is null || deleting || transferred || next.Scope != previous.Current.Current.Scope) throw new InvalidDataException("rollback_pause_transfer");
        // The new content is first written to a handoff file named by its binding hash and held
        // open, so it exists before the old marker is removed.
        string handoffPath = path + ".handover." + next.BindingSha256;
        var newBytes = PauseMarkerStore.Encode(next);
        PauseMarkerStore.Prepare(handoffPath, next, fresh, fresh);
        using var handoffWitness = PauseMarkerStore.HoldExisting(handoffPath, newBytes);
        // The old file's identity is captured before its handle closes, so the delete can only
        // remove that exact file with the expected bytes.
        var oldIdentity = NativeBoundMarkerDelete.IdentityWindows(held.SafeFileHandle);
        held.Dispose();
        held = null;
        // Setting deleting keeps RequireCurrent passing while no handle is held. Each delete and
        // write step re-runs RequireCurrent, checks that the handoff file is still held, and calls
        // fresh.
        deleting = true;
        using (var oldDeleter = NativeBoundMarkerDelete.OpenWindows(path, previousBytes, oldIdentity))
            oldDeleter.DeleteWindows(() => { RequireCurrent(); PauseMarkerStore.RequireHeld(handoffWitness, newBytes); fresh(); });
        // The original path must be empty before the new marker is written there, which rules out
        // the new marker overwriting the old one.
        if (NativeCaptureResume.Present(path)) throw new InvalidDataException("rollback_pause_old_present");
        PauseMarkerStore.Prepare(path, next, () => { RequireCurrent(); PauseMarkerStore.RequireHeld(handoffWitness, newBytes); fresh(); }, fresh);
        using (var current = PauseMarkerStore.HoldExisting(path, newBytes)) PauseMarkerStore.RequireHeld(current, newBytes);
        // Flags flip only after the new marker has been read back through a held handle; a final
        // check and freshness call close the transfer.
        transferred = true; deleting = false;
        RequireCurrent(); fresh();
    }

    /// <summary>
    /// Calling Dispose again does nothing. Only the held pause file is closed, and afterwards
    /// RequireCurrent always throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        held?.Dispose();
    }
}
