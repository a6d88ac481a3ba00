/*
 * Opens, on Windows only, the evidence behind one uninstall request and keeps it open: the request
 * file, the installation catalog, each member's profile, policy, keys, approval, signature,
 * cleanup manifest and revocation receipt, an optional combined inventory, and in fence-recovery
 * modes the uninstall fence. Every file read through the lease stays open with writers shut out
 * and its bytes are recorded, so RequireCurrent can later re-read each one, revalidate every
 * leased directory, and re-verify the decoded profiles, configurations and signed evidence. Later
 * phases add locks in a fixed order: profile use locks, then the global fence, then per-profile
 * barriers. The inventory, history and trust-capture methods check the resulting flags before they
 * run. In renewed fence recovery, a nested RenewalState also pins the original recovery journals
 * and supplies historical verification times per scope. Dispose releases everything in reverse
 * order of acquisition.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Each instance owns every handle it opens and must be disposed. After Dispose, any method that
/// calls RequireCurrent fails with uninstall_evidence_released.
/// </summary>
internal sealed class UninstallEvidenceLease : IDisposable
{
    /// <summary>
    /// Every disposable acquired, in acquisition order. Dispose walks this list backwards, so
    /// wrappers borrowed from a stream are released before that stream, and files are released
    /// before the directory leases taken for them.
    /// </summary>
    private readonly List<IDisposable> resources = new();
    /// <summary>
    /// Each held stream with the bytes read when it was opened and its size cap. The request file
    /// is always added first, so held[0] is the request; TrustCaptureSourcesWindows and
    /// VerifyCopiedCapturedTrustWindows rely on that.
    /// </summary>
    private readonly List<HeldFile> held = new();
    private readonly List<NativeDirectoryLease> directories = new();
    /// <summary>
    /// Directories already leased and validated, compared with the catalog store's path comparer.
    /// It starts with no entries, and HoldParent uses the result of Add so each directory is leased
    /// once.
    /// </summary>
    private readonly HashSet<string> parents = new(InstallationProfileCatalogStore.Paths);
    /// <summary>
    /// Raw request bytes as read at open. RequireCurrent re-encodes Request and compares the result
    /// with these bytes, so the decoded request must round-trip exactly.
    /// </summary>
    private readonly byte[] document;
    /// <summary>
    /// Set during open; while it is null, RequireCurrent fails as released.
    /// </summary>
    private InstallationCatalogLease? catalog;
    /// <summary>
    /// The global uninstall fence. Null means the fence must not exist on disk: this holds in
    /// Inspect mode until ReserveFenceWindows runs.
    /// </summary>
    private FileStream? uninstallFence;
    private readonly List<Member> members = [];
    /// <summary>
    /// Present only when the request names a combined inventory; its SHA-256 must equal the
    /// request's pin.
    /// </summary>
    private byte[]? combinedInventory;
    private NativeInventoryFile? combinedInventoryFile;
    /// <summary>
    /// Set to true once all use locks and per-profile barriers are held. Nothing sets them back to
    /// false.
    /// </summary>
    private bool profileUseHeld;
    private bool profileFencesHeld;
    private bool disposed;
    /// <summary>
    /// Non-null only in RenewedFenceRecovery mode. When set, RequireCurrent verifies member
    /// evidence at the historical time for each scope instead of at the current time.
    /// </summary>
    private RenewalState? renewalState;

    internal InstallationUninstallRequest Request { get; }
    private UninstallEvidenceLease(InstallationUninstallRequest request, byte[] document)
    {
        // The document is copied, so a caller changing its array later cannot affect the
        // round-trip check in RequireCurrent.
        Request = request; this.document = document.ToArray();
    }
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after this call, for
    /// example a field checked for null by a Require is treated as non-null afterwards.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code)
        => InstallationProfileCatalogStore.Require(ok, code);
    private static byte[] Read(FileStream file, int maximum)
    {
        // Empty files are rejected as well as oversized ones. A 65-byte file held with a maximum
        // of 64, such as an approval signature, fails with uninstall_evidence_bound.
        Require(file.Length > 0 && file.Length <= maximum, "uninstall_evidence_bound");
        // The stream may already have been read, so it is rewound before reading the whole length.
        file.Position = 0;
        var bytes = new byte[checked((int)file.Length)]; file.ReadExactly(bytes); return bytes;
    }
    /// <summary>
    /// Leases the parent directory before the file is opened. The stream goes into resources before
    /// Read runs, so a bound failure still releases the stream through Dispose. After this returns,
    /// held[^1] is this file; callers use that to borrow the stream.
    /// </summary>
    private byte[] Hold(string path, int maximum)
    {
        HoldParent(Path.GetDirectoryName(path)!);
        var file = NativeCaptureResume.HoldRegular(path, maximum, FileAccess.Read, FileShare.Read);
        resources.Add(file);
        var bytes = Read(file, maximum);
        held.Add(new HeldFile(file, bytes, maximum));
        return bytes;
    }
    /// <summary>
    /// Leases a directory the first time it is seen and checks it is a private directory of the
    /// request owner. Seeing the same directory again does nothing.
    /// </summary>
    private void HoldParent(string path)
    {
        if (!parents.Add(path)) return;
        var directory = NativeDirectoryLease.AcquireWindows([path]);
        resources.Add(directory); directories.Add(directory);
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(path, Request.OwnerSid);
    }
    /// <summary>
    /// Inspect mode: no uninstall fence may exist yet.
    /// </summary>
    internal static UninstallEvidenceLease OpenWindows(string path, string pin)
        => OpenCoreWindows(path, pin, OpenMode.Inspect);
    /// <summary>
    /// Fence recovery mode: the fence must already exist, and it is held and checked against the
    /// request and catalog.
    /// </summary>
    internal static UninstallEvidenceLease OpenFenceRecoveryWindows(string path, string pin)
        => OpenCoreWindows(path, pin, OpenMode.FenceRecovery);
    /// <summary>
    /// Like fence recovery, but also loads the renewal manifest and verifies the original evidence
    /// at historical times.
    /// </summary>
    internal static UninstallEvidenceLease OpenRenewedFenceRecoveryWindows(string path, string pin,
        string manifest, string manifestPin)
        => OpenCoreWindows(path, pin, OpenMode.RenewedFenceRecovery, manifest, manifestPin);
    /// <summary>
    /// Opening runs in this order: request and owner, catalog and registration, fence state,
    /// per-member profile reads, alias checks, signed evidence, inventory, and renewal state. A
    /// final RequireCurrent confirms nothing changed while the lease was being built.
    /// </summary>
    private static UninstallEvidenceLease OpenCoreWindows(string path, string pin, OpenMode mode,
        string? renewalManifestPath = null, string? renewalManifestPin = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("uninstall_evidence_requires_native_windows");
        // The request path goes through the catalog store's path check before anything is opened.
        InstallationProfileCatalogStore.PathValue(path);
        // This directory lease covers only the time it takes to open the request. The lasting
        // lease for the same directory comes from HoldParent further down.
        using var requestDirectory = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(path)!]);
        // Opened before the lease object exists, so the catch block below must dispose it itself
        // when construction fails.
        var input = NativeCaptureResume.HoldRegular(path, 1048576, FileAccess.Read, FileShare.Read);
        UninstallEvidenceLease? lease = null;
        try
        {
            var document = Read(input, 1048576);
            var request = InstallationUninstall.Decode(document, pin);
            using var identity = WindowsIdentity.GetCurrent();
            // The request must belong to the Windows user running this process. A request with a
            // different OwnerSid fails even if the pin matches.
            Require(identity.User?.Value == request.OwnerSid, "uninstall_evidence_owner");
            lease = new UninstallEvidenceLease(request, document);
            // Registered before anything else is held, which makes the request held[0].
            lease.resources.Add(input);
            lease.held.Add(new HeldFile(input, document, 1048576));
            lease.HoldParent(Path.GetDirectoryName(path)!);
            lease.catalog = InstallationCatalogLease.OpenWindows(request.VersionsRoot, request.OwnerSid, true);
            lease.resources.Add(lease.catalog);
            // The uninstall cannot proceed while an update is in progress for the same versions
            // root.
            InstallationActiveAttemptStore.RequireNoUpdateCore(request.VersionsRoot);
            InstallationUninstall.RequireRegistered(request, lease.catalog.Value);
            // Inspect requires the fence to be absent. The recovery modes hold the fence
            // read-only, record its bytes for later readback, and check its contents against the
            // request and catalog.
            if (mode == OpenMode.Inspect) InstallationUninstallFenceStore.RequireAbsent(request.VersionsRoot);
            else
            {
                lease.uninstallFence = NativeCaptureResume.HoldRegular(
                    InstallationUninstallFenceStore.PathFor(request.VersionsRoot), InstallationUninstallFenceStore.Maximum,
                    FileAccess.Read, FileShare.Read);
                lease.resources.Add(lease.uninstallFence);
                var fenceBytes = Read(lease.uninstallFence, InstallationUninstallFenceStore.Maximum);
                lease.held.Add(new HeldFile(lease.uninstallFence, fenceBytes, InstallationUninstallFenceStore.Maximum));
                InstallationUninstallFenceStore.Read(lease.uninstallFence, request, lease.catalog.Value);
            }
            var profiles = new List<CollectorProfile>();
            var configurations = new List<ProfileUpdateConfiguration>();
            // The first pass loads each member's profile and configuration and requires the stored
            // state version to equal configuration.Current. It runs before RequireAliases, which
            // needs all of them.
            foreach (var item in request.Members)
            {
                var profile = lease.catalog.HoldProfile(item.Runtime.ProfilePath);
                profiles.Add(profile);
                lease.HoldParent(Path.GetDirectoryName(item.Runtime.ConfigurationPath)!);
                lease.HoldParent(Path.GetDirectoryName(item.Runtime.StatePath)!);
                var configuration = ProfileConfigurationStore.Read(item.Runtime.ConfigurationPath, profile.Scope,
                    profile.PolicyPath);
                configurations.Add(configuration);
                Require(ProfileVersionStore.Read(item.Runtime.StatePath, profile.Scope, profile.PolicyPath)
                    == configuration.Current, "uninstall_evidence_state");
            }
            InstallationUninstallEvidence.RequireAliases(request, path, profiles, configurations);
            // The second pass is index-aligned with the profiles and configurations lists from the
            // first pass, which follow request.Members order.
            for (var index = 0; index < request.Members.Length; index++)
            {
                var member = request.Members[index];
                var profile = profiles[index];
                var configuration = configurations[index];
                // Size caps differ per kind: 64 KiB for policy and approval, 16 KiB for the issuer
                // key, 4 KiB for the release key, and 64 bytes for a signature.
                lease.Hold(profile.PolicyPath, 65536);
                lease.Hold(profile.IssuerPublicKeyPath, 16384);
                var releaseDocument = lease.Hold(member.ReleasePublicKeyPath, 4096);
                // The release key is added to resources so Dispose frees it. Member records keep
                // this instance for later verification.
                var release = ECDsa.Create();
                lease.resources.Add(release);
                release.ImportSubjectPublicKeyInfo(releaseDocument, out var releaseRead);
                // The whole file must be one SubjectPublicKeyInfo. If the key encoding ends before
                // the file does, for example after 91 of 100 bytes, the counts differ and the
                // check fails.
                Require(releaseRead == releaseDocument.Length, "uninstall_evidence_release_key");
                var approvalDocument = lease.Hold(member.ApprovalPath, 65536);
                var approvalSignature = lease.Hold(member.SignaturePath, 64);
                byte[]? originalRevocation = null;
                // Evidence is normally verified at the current time. In renewed recovery mode, the
                // original approval is instead verified at the later of its own IssuedAt and the
                // revocation receipt's IssuedAt.
                var now = DateTimeOffset.UtcNow;
                if (mode == OpenMode.RenewedFenceRecovery)
                {
                    originalRevocation = lease.Hold(member.RevocationReceiptPath, 65536);
                    now = HistoricalIntersectionWindows(approvalDocument, originalRevocation);
                }
                var approval = SignedUninstallApproval.Verify(approvalDocument, approvalSignature, release,
                    profile, configuration, now);
                // The manifest bytes must match the member's pinned SHA-256 before their contents
                // are used.
                var cleanup = UninstallCleanupManifest.Decode(
                    lease.Hold(member.CleanupManifestPath, 1048576), member.CleanupManifestSha256);
                cleanup.RequireCurrentBinding(request, member, profile, configuration);
                var revocation = originalRevocation ?? lease.Hold(member.RevocationReceiptPath, 65536);
                InstallationUninstallEvidence.Verify(request, member, profile, configuration,
                    lease.catalog.Value, approval, release, revocation, now);
                lease.members.Add(new Member(member, profile, configuration, approval, release, revocation,
                    cleanup));
            }
            // The combined inventory is optional. When present, its bytes must hash to the
            // request's pin, and held[^1] is its stream so it can be borrowed as a native
            // inventory file.
            var inputs = request.Inventory;
            if (inputs is not null)
            {
                lease.combinedInventory = lease.Hold(inputs.Path, 1048576);
                Require(Convert.ToHexStringLower(SHA256.HashData(lease.combinedInventory)) == inputs.Sha256,
                    "uninstall_evidence_inventory_pin");
                lease.combinedInventoryFile = NativeInventoryFile.BorrowWindows(
                    lease.held[^1].File, inputs.Path, 1048576);
                lease.resources.Add(lease.combinedInventoryFile);
            }
            // Runs last because renewal setup needs the fence, the combined inventory and the
            // finished member list.
            if (mode == OpenMode.RenewedFenceRecovery)
                lease.InitializeRenewalWindows(path, pin, renewalManifestPath!, renewalManifestPin!);
            lease.RequireCurrent(DateTimeOffset.UtcNow);
            return lease;
        }
        catch
        {
            // If the lease was never built, only the request stream exists. Otherwise the lease's
            // Dispose releases everything, including that stream.
            if (lease is null) input.Dispose();
            else lease.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Rechecks everything captured at open against disk and re-verifies it. The given time is used
    /// for evidence unless renewal state supplies historical times. Throws through Require on the
    /// first difference.
    /// </summary>
    internal void RequireCurrent(DateTimeOffset now)
    {
        Require(!disposed && catalog is not null, "uninstall_evidence_released");
        catalog.RequireCurrent();
        InstallationActiveAttemptStore.RequireNoUpdateCore(Request.VersionsRoot);
        // With no fence held, the fence file must still be absent. With a fence held, its handle
        // must still be open and its contents must still verify.
        if (uninstallFence is null) InstallationUninstallFenceStore.RequireAbsent(Request.VersionsRoot);
        else
        {
            Require(!uninstallFence.SafeFileHandle.IsClosed, "uninstall_fence_released");
            InstallationUninstallFenceStore.Read(uninstallFence, Request, catalog.Value);
        }
        Require(InstallationUninstall.Encode(Request).AsSpan().SequenceEqual(document),
            "uninstall_evidence_request_changed");
        foreach (var file in held)
        {
            // Files recorded with zero bytes, such as use locks or barriers, must still be open,
            // readable and empty. All other files are read back against their recorded bytes and
            // size cap.
            if (file.Bytes.Length == 0)
                Require(file.File.CanRead && !file.File.SafeFileHandle.IsClosed && file.File.Length == 0,
                    "uninstall_use_lock_changed");
            else BoundedFileReadback.RequireHeld(file.File, file.Bytes, file.Maximum);
        }
        foreach (var directory in directories) directory.RequireCurrentWindows();
        foreach (var parent in parents)
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(parent, Request.OwnerSid);
        // For each member, the profile must load equal to the stored profile, the configuration
        // must be unchanged, the state must still match configuration.Current, and the approval,
        // revocation and cleanup binding must verify again.
        foreach (var member in members)
        {
            Require(CollectorProfile.Load(member.Input.Runtime.ProfilePath) == member.Profile,
                "uninstall_evidence_profile_changed");
            var configuration = ProfileConfigurationStore.Read(member.Input.Runtime.ConfigurationPath,
                member.Profile.Scope, member.Profile.PolicyPath);
            Require(configuration == member.Configuration && ProfileVersionStore.Read(
                member.Input.Runtime.StatePath, member.Profile.Scope, member.Profile.PolicyPath)
                == configuration.Current, "uninstall_evidence_configuration_changed");
            InstallationUninstallEvidence.Verify(Request, member.Input, member.Profile,
                configuration, catalog.Value, member.Approval, member.Release, member.Revocation,
                renewalState is null ? now : renewalState.HistoricalTimes[member.Profile.Scope]);
            member.Cleanup.RequireCurrentBinding(Request, member.Input, member.Profile, configuration);
        }
        // All member cleanup manifests must agree on a common inventory.
        UninstallCleanupManifest.RequireCommonInventory(members.Select(m => m.Cleanup).ToArray());
        var inventory = Request.Inventory;
        if (inventory is not null)
        {
            // The inventory must still be held, still match its pin, still be owned by the request
            // owner, and still decode against the current cleanup manifests.
            Require(combinedInventory is not null && combinedInventoryFile is not null &&
                Convert.ToHexStringLower(SHA256.HashData(combinedInventory)) == inventory.Sha256,
                "uninstall_evidence_inventory_pin");
            NativeRotationOriginInventory.CheckOwnerWindows(combinedInventoryFile, Request.OwnerSid);
            UninstallFullCleanupDraft.DecodeInventory(combinedInventory,
                members.Select(m => m.Cleanup).ToArray());
        }
        renewalState?.RequireCurrentWindows(now);
    }
    /// <summary>
    /// The order matters: use locks are taken first, then the fence is created and held, then the
    /// per-profile barriers. No RequireCurrent runs between CreateCore and the hold, because with
    /// uninstallFence still null it would demand that the fence be absent and fail.
    /// </summary>
    internal void ReserveFenceWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("uninstall_fence_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(uninstallFence is null, "uninstall_fence_already_reserved");
        HoldProfileUseWindows();
        // Checked again after taking the use locks and before the fence is written.
        RequireCurrent(DateTimeOffset.UtcNow);
        InstallationUninstallFenceStore.CreateCore(Request, catalog!.Value);
        uninstallFence = NativeCaptureResume.HoldRegular(
            InstallationUninstallFenceStore.PathFor(Request.VersionsRoot), InstallationUninstallFenceStore.Maximum,
            FileAccess.Read, FileShare.Read);
        resources.Add(uninstallFence);
        var fenceBytes = Read(uninstallFence, InstallationUninstallFenceStore.Maximum);
        held.Add(new HeldFile(uninstallFence, fenceBytes, InstallationUninstallFenceStore.Maximum));
        // Now that uninstallFence is set, this reads and verifies the new fence instead of
        // requiring it to be absent.
        RequireCurrent(DateTimeOffset.UtcNow);
        EnsureProfileFencesWindows();
    }
    /// <summary>
    /// Opens each member's "&lt;policy&gt;.use.lock" for read-write with no sharing. Runs only once
    /// per lease because of profileUseHeld.
    /// </summary>
    private void HoldProfileUseWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("uninstall_profile_fence_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        if (profileUseHeld) return;
        foreach (var member in members)
        {
            var path = member.Profile.PolicyPath + ".use.lock";
            HoldParent(Path.GetDirectoryName(path)!);
            var stream = NativeCaptureResume.HoldRegular(path, 4096, FileAccess.ReadWrite,
                FileShare.None, true);
            resources.Add(stream);
            // The lock is read directly rather than through Read, because Read rejects empty files
            // and a use lock may be empty. A zero-length lock is later checked by the empty branch
            // of RequireCurrent.
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            held.Add(new HeldFile(stream, bytes, 4096));
        }
        // Set only after every member's lock is held.
        profileUseHeld = true;
        RequireCurrent(DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Requires the global fence. Takes use locks if they are not yet held, then creates each
    /// profile's barrier through EnsureCore and holds it read-only. RequireCurrent runs before each
    /// member.
    /// </summary>
    internal void EnsureProfileFencesWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("uninstall_profile_fence_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(uninstallFence is not null, "uninstall_profile_fence_global_missing");
        HoldProfileUseWindows();
        if (profileFencesHeld) return;
        foreach (var member in members)
        {
            RequireCurrent(DateTimeOffset.UtcNow);
            UninstallProfileFenceStore.EnsureCore(member.Profile);
            var stream = NativeCaptureResume.HoldRegular(UninstallBarrier.PathFor(member.Profile),
                4096, FileAccess.Read, FileShare.Read, true);
            resources.Add(stream);
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            held.Add(new HeldFile(stream, bytes, 4096));
        }
        profileFencesHeld = true;
        RequireCurrent(DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Profiles are returned only once both use locks and barriers are held.
    /// </summary>
    internal IReadOnlyList<CollectorProfile> ProfilesForInventory()
    {
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(profileUseHeld && profileFencesHeld, "data_inventory_profile_fences");
        return members.Select(m => m.Profile).ToArray();
    }
    /// <summary>
    /// The pre-fence inventory phase: the request must name an inventory, no fence may exist yet,
    /// and only use locks are taken.
    /// </summary>
    internal void AcquireInventoryUseWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("inventory_context_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(Request.Inventory is not null && uninstallFence is null,
            "current_inventory_pre_fence_required");
        HoldProfileUseWindows();
        RequireInventoryUseWindows();
    }
    /// <summary>
    /// Gate for all inventory operations. Use locks must be held and an inventory named. If a fence
    /// exists, the profile barriers must be held too. So no fence with use locks passes, and a
    /// fence without barriers fails.
    /// </summary>
    internal void RequireInventoryUseWindows()
    {
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(profileUseHeld && Request.Inventory is not null && (uninstallFence is null || profileFencesHeld),
            "current_inventory_use_required");
    }
    /// <summary>
    /// Pins the phase. fenced=true requires the fence and the barriers. fenced=false requires that
    /// no fence exists.
    /// </summary>
    internal void RequireInventoryPhaseWindows(bool fenced)
    {
        RequireInventoryUseWindows();
        Require(fenced ? uninstallFence is not null && profileFencesHeld : uninstallFence is null,
            "current_inventory_phase_required");
    }
    /// <summary>
    /// The fenced inventory phase: holds barriers that already exist and does not create missing
    /// ones.
    /// </summary>
    internal void AcquireFencedInventoryUseWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("inventory_context_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(Request.Inventory is not null && uninstallFence is not null,
            "current_inventory_fence_required");
        HoldExistingProfileFencesWindows();
        RequireInventoryPhaseWindows(true);
    }
    /// <summary>
    /// Builds one transition per fence file: the global fence first, then each member's barrier in
    /// member order. Each entry carries the planned entry for that path, plus the length and
    /// SHA-256 of the bytes held for it.
    /// </summary>
    internal InventoryFenceTransition[] InventoryFenceBindingsWindows()
    {
        RequireInventoryPhaseWindows(true);
        var plan = UninstallControlInventory.Plan(new UninstallDraftRequest(
                "cylavan.uninstall-draft-request.v1", Request.UninstallId,
                Request.InstallationId, Request.VersionsRoot, Request.OwnerSid, Request.CatalogSha256,
                Request.Members.Select(m => m.Runtime).ToArray()),
            InventoryProfilesWindows(),
            InventoryConfigurationsWindows().Select(c => c.JournalPath).ToArray());
        var fenceNames = new[]
            {
                InstallationUninstallFenceStore.PathFor(Request.VersionsRoot),
            }.Concat(members.Select(m => UninstallBarrier.PathFor(m.Profile)))
            .ToArray();
        var result = new List<InventoryFenceTransition>();
        for (var i = 0; i < fenceNames.Length; i++)
        {
            var path = fenceNames[i];
            // Single requires each fence path to be held exactly once.
            var handle = held.Single(h => InstallationProfileCatalogStore.Paths.Equals(h.File.Name, path));
            // Only the global fence may carry content. A member barrier with any recorded or
            // current bytes fails.
            if (!InstallationProfileCatalogStore.Paths.Equals(path, fenceNames[0]))
                Require(handle.Bytes.Length == 0 && handle.File.Length == 0, "current_inventory_nonempty_stop_token");
            result.Add(new InventoryFenceTransition(
                plan.Single(p => InstallationProfileCatalogStore.Paths.Equals(p.Path, path)),
                handle.Bytes.Length, Convert.ToHexStringLower(SHA256.HashData(handle.Bytes))));
        }
        RequireCurrent(DateTimeOffset.UtcNow);
        return result.ToArray();
    }
    /// <summary>
    /// The release key must still match the configuration's pin before it is used to read the
    /// signed operation from the journal. The inventory gate is checked before and after the read.
    /// </summary>
    internal Ralbevia.Updates.HistoricalSignedUpdateAcceptance VerifyHistoricalOperationWindows(SourceScope scope,
        string journal, Guid operation, Ralbevia.Updates.UpdateContext expected)
    {
        RequireInventoryUseWindows();
        var member = members.Single(m => m.Profile.Scope == scope);
        Require(ProfileConfigurationStore.PublicKeyPin(member.Release) ==
            member.Configuration.ReleaseKeySha256, "uninstall_history_release_key");
        var acceptance = Ralbevia.Updates.UpdateAcceptanceReadback.ReadSignedOperation(journal,
            operation, member.Release, expected);
        RequireInventoryUseWindows();
        return acceptance;
    }
    /// <summary>
    /// Checks that a promotion receipt and its signed acceptance agree under the member's release
    /// key, selected by scope. Single requires exactly one member per scope.
    /// </summary>
    internal void RequireHistoricalBindingWindows(SourceScope scope,
        ConfigurationHandoffReceipt promotion, Ralbevia.Updates.HistoricalSignedUpdateAcceptance history)
    {
        RequireInventoryUseWindows();
        var member = members.Single(m => m.Profile.Scope == scope);
        UninstallProfileHistory.RequireSignedAcceptance(promotion, history, member.Release);
        RequireInventoryUseWindows();
    }
    /// <summary>
    /// Reads the member's current journal, at the path named by its configuration, with the pinned
    /// release key and the configuration's context.
    /// </summary>
    internal void VerifyCurrentJournalWindows(SourceScope scope)
    {
        RequireInventoryUseWindows();
        var member = members.Single(m => m.Profile.Scope == scope);
        Require(ProfileConfigurationStore.PublicKeyPin(member.Release) ==
            member.Configuration.ReleaseKeySha256, "uninstall_history_release_key");
        Ralbevia.Updates.UpdateAcceptanceReadback.ReadCurrentJournal(member.Configuration.JournalPath,
            member.Release, member.Configuration.Context);
        RequireInventoryUseWindows();
    }
    /// <summary>
    /// Lists every held trust input once, each with a kind and the scopes that use it. Members
    /// appear in member order, and renewal sources come last.
    /// </summary>
    internal NativeTrustSource[] TrustCaptureSourcesWindows()
    {
        RequireInventoryUseWindows();
        var result = new List<NativeTrustSource>();
        // Adding the same path twice requires the same kind. When a new scope is given, the record
        // is replaced with the scope appended. For example, two members sharing one release key
        // file produce one entry with scopes [A, B], moved to the end of the list.
        void Add(string path, string kind, SourceScope? scope)
        {
            var existing = result.SingleOrDefault(s => InstallationProfileCatalogStore.Paths.Equals(
                s.File.Observation.Path, path));
            if (existing is not null)
            {
                Require(existing.Kind == kind, "trust_source_alias");
                if (scope is not null && !existing.Scopes.Contains(scope))
                {
                    result.Remove(existing);
                    result.Add(existing with { Scopes = existing.Scopes.Append(scope).ToArray() });
                }
                return;
            }
            // A new path borrows the first held stream with that name, and the borrowed file must
            // be owned by the request owner.
            var handle = held.First(h => InstallationProfileCatalogStore.Paths.Equals(h.File.Name, path));
            var owned = NativeInventoryFile.BorrowWindows(handle.File, path, handle.Maximum);
            resources.Add(owned);
            NativeRotationOriginInventory.CheckOwnerWindows(owned, Request.OwnerSid);
            result.Add(new NativeTrustSource(owned, kind,
                scope is null ? [] : [scope]));
        }
        Add(held[0].File.Name, "UNINSTALL_REQUEST", null);
        // The inventory gate above guarantees Request.Inventory is not null here.
        Add(Request.Inventory!.Path, "COMBINED_INVENTORY", null);
        foreach (var member in members)
        {
            var input = member.Input;
            var scope = member.Profile.Scope;
            Add(input.ReleasePublicKeyPath, "RELEASE_PUBLIC_KEY", scope);
            Add(input.ApprovalPath, "UNINSTALL_APPROVAL", scope);
            Add(input.SignaturePath, "APPROVAL_SIGNATURE", scope);
            Add(input.CleanupManifestPath, "CLEANUP_MANIFEST", scope);
            Add(input.RevocationReceiptPath, "REVOCATION_RECEIPT", scope);
        }
        if (renewalState is not null) result.AddRange(renewalState.TrustSourcesWindows());
        RequireInventoryUseWindows();
        return result.ToArray();
    }
    /// <summary>
    /// Re-verifies the original trust material through a captured copy. The captured request must
    /// decode with the held request's SHA-256 as pin. Copied controls must match the live profiles
    /// and configurations. Each member's original evidence and the committed inventory are verified
    /// from the capture, and so is every identity roster.
    /// </summary>
    internal void VerifyCopiedCapturedTrustWindows(Func<string, string> copiedPath,
        InventoryControlFile[] rows, SourceIdentityRoster[] rosters,
        NativeControlTrustCapture trust)
    {
        RequireInventoryUseWindows();
        trust.RequireCurrentWindows();
        var liveRequest = InstallationUninstall.Decode(trust.ReadWindows(held[0].File.Name),
            Convert.ToHexStringLower(SHA256.HashData(document)));
        var recoveredControls = CopiedControlReplay.ReadCore(new UninstallDraftRequest(
            "cylavan.uninstall-draft-request.v1", liveRequest.UninstallId,
            liveRequest.InstallationId, liveRequest.VersionsRoot, liveRequest.OwnerSid,
            liveRequest.CatalogSha256, liveRequest.Members.Select(m => m.Runtime).ToArray()),
            rows, copiedPath, rosters, CopiedControlReplay.DecryptOriginWindows,
            RequireInventoryUseWindows);
        var copiedCatalog = InstallationProfileCatalogStore.Decode(
            UninstallSingleDataRemoval.Read(copiedPath(InstallationProfileCatalogStore.PathFor(liveRequest.VersionsRoot))),
            liveRequest.VersionsRoot, liveRequest.OwnerSid);
        var verifiedCleanups = new List<UninstallCleanupManifest>();
        // members follows request order, so index i pairs a live member with
        // liveRequest.Members[i]. The recovered control is matched by profile path.
        for (var i = 0; i < members.Count; i++)
        {
            var live = members[i];
            var recovered = recoveredControls.Single(r => InstallationProfileCatalogStore.Paths.Equals(
                r.ProfilePath, liveRequest.Members[i].Runtime.ProfilePath));
            Require(recovered.Profile == live.Profile && recovered.Configuration == live.Configuration,
                "trust_capture_copied_profile_binding");
            var copiedProfile = live.Profile with
            {
                IssuerPublicKeyPath = copiedPath(live.Profile.IssuerPublicKeyPath)
            };
            using var issuer = copiedProfile.OpenIssuer();
            // Uses the historical time for the member's scope in renewed mode, and the current
            // time otherwise.
            var activeTime = renewalState?.HistoricalTimes[live.Profile.Scope] ?? DateTimeOffset.UtcNow;
            verifiedCleanups.Add(CopiedUninstallTrust.VerifyOriginalCore(
                liveRequest, liveRequest.Members[i], recovered.Profile, recovered.Configuration,
                copiedCatalog, issuer, trust.ReadWindows, activeTime));
        }
        // The committed inventory read from the capture must match the signed pin, and is decoded
        // against the cleanup manifests verified above, not against the live ones.
        var committedInventory = trust.ReadWindows(liveRequest.Inventory!.Path);
        Require(Convert.ToHexStringLower(SHA256.HashData(committedInventory)) ==
            liveRequest.Inventory.Sha256, "trust_capture_signed_inventory_pin");
        var verifiedInventory = UninstallFullCleanupDraft.DecodeInventory(committedInventory, verifiedCleanups.ToArray());
        foreach (var recovered in recoveredControls)
        {
            // The inventory's identity plan must list exactly one roster per scope.
            var liveRoster = verifiedInventory.IdentityPlan!.Inputs.Rosters.Single(r => r.Scope == recovered.Profile.Scope);
            var rosterBytes = trust.ReadWindows(liveRoster.Path);
            var expected = new SourceIdentityRosterRequest(
                "cylavan.source-identity-roster-request.v1", liveRequest.UninstallId,
                liveRequest.InstallationId, liveRequest.CatalogSha256, recovered.Profile.Scope,
                recovered.Configuration.Context.PolicySha256, recovered.Profile.SourceKeyId,
                recovered.Profile.ClientCertificateSha256.ToLowerInvariant());
            var copiedProfile = recovered.Profile with { IssuerPublicKeyPath = copiedPath(recovered.Profile.IssuerPublicKeyPath) };
            using var copiedIssuer = copiedProfile.OpenIssuer();
            // In renewed mode, each roster is verified at its own IssuedAt instead of the current
            // time. A roster that deserializes to null fails with trust_capture_original_roster.
            var rosterTime = renewalState is null ? DateTimeOffset.UtcNow :
                (System.Text.Json.JsonSerializer.Deserialize<SignedSourceIdentityRoster>(rosterBytes,
                    SourceIdentityRosterProof.Json)
                    ?? throw new InvalidDataException("trust_capture_original_roster")).Roster.IssuedAt;
            SourceIdentityRosterProof.Verify(rosterBytes, liveRoster.Sha256, copiedIssuer, expected,
                rosterTime);
        }
        renewalState?.VerifyCopiedFreshWindows(trust, copiedPath);
        trust.RequireCurrentWindows();
        RequireInventoryUseWindows();
    }
    /// <summary>
    /// Checks that the copied control files reproduce the live state, member by member: typed
    /// profile and configuration, profile bytes against the catalog hash, issuer key bytes, policy
    /// hash, complete state and configuration history, the current journal, and every promotion's
    /// signed operation. Returns the number of members checked.
    /// </summary>
    internal int VerifyCopiedControlHistoryWindows(Func<string, string> copiedPath,
        InventoryControlFile[] rows, SourceIdentityRoster[] rosters)
    {
        RequireInventoryUseWindows();
        var controls = CopiedControlReplay.ReadCore(new UninstallDraftRequest(
                "cylavan.uninstall-draft-request.v1", Request.UninstallId,
                Request.InstallationId, Request.VersionsRoot, Request.OwnerSid, Request.CatalogSha256,
                Request.Members.Select(m => m.Runtime).ToArray()), rows, copiedPath, rosters,
            CopiedControlReplay.DecryptOriginWindows, RequireInventoryUseWindows);
        foreach (var member in members)
        {
            var runtime = member.Input.Runtime;
            var recovered = controls.Single(r => InstallationProfileCatalogStore.Paths.Equals(
                r.ProfilePath, runtime.ProfilePath));
            Require(recovered.Profile == member.Profile && recovered.Configuration == member.Configuration,
                "control_recovery_copied_typed_live_binding");
            var copiedProfileBytes = UninstallSingleDataRemoval.Read(copiedPath(runtime.ProfilePath));
            // The copied profile bytes must hash to the ProfileSha256 the catalog records for that
            // profile path.
            Require(Convert.ToHexStringLower(SHA256.HashData(copiedProfileBytes)) ==
                catalog!.Value.Profiles.Single(p => InstallationProfileCatalogStore.Paths.Equals(
                    p.ProfilePath, runtime.ProfilePath)).ProfileSha256, "control_recovery_copied_profile_binding");
            using var issuer = member.Profile.OpenIssuer();
            using var copiedIssuer = (member.Profile with
            {
                IssuerPublicKeyPath = copiedPath(member.Profile.IssuerPublicKeyPath)
            }).OpenIssuer();
            // The copied issuer key must export the same SubjectPublicKeyInfo bytes as the live
            // issuer key.
            Require(copiedIssuer.ExportSubjectPublicKeyInfo().AsSpan()
                .SequenceEqual(issuer.ExportSubjectPublicKeyInfo()),
                "control_recovery_copied_issuer_binding");
            var copiedPolicyBytes = UninstallSingleDataRemoval.Read(copiedPath(member.Profile.PolicyPath));
            // The copied policy is verified with the copied issuer, and the second item of the
            // result must equal the configuration's policy hash.
            var copiedPolicy = PolicyVerifier.VerifyDocument(
                System.Text.Json.JsonSerializer.Deserialize<SignedPolicy>(copiedPolicyBytes,
                    PolicyVerifier.JsonOptions) ?? throw new InvalidDataException(
                    "control_recovery_policy_document"), copiedIssuer, member.Profile.Scope, "0.0.0").Item2;
            Require(copiedPolicy == member.Configuration.Context.PolicySha256,
                "control_recovery_copied_policy_binding");
            var stateHistory = ProfileVersionStore.ReadCleanupHistory(copiedPath(runtime.StatePath),
                member.Configuration.Current);
            var configurationHistory = ProfileConfigurationStore.ReadCleanupHistory(copiedPath(runtime.ConfigurationPath), member.Configuration);
            UninstallProfileHistory.RequireComplete(member.Configuration,
                stateHistory, configurationHistory);
            Require(ProfileConfigurationStore.PublicKeyPin(member.Release) ==
                member.Configuration.ReleaseKeySha256, "control_recovery_copied_release_key");
            Ralbevia.Updates.UpdateAcceptanceReadback.ReadCurrentJournal(copiedPath(member.Configuration.JournalPath),
                member.Release, member.Configuration.Context);
            // Every promotion in the copied configuration history must have its signed operation
            // in the previous journal, under the release key.
            foreach (var promotion in configurationHistory)
            {
                var history = Ralbevia.Updates.UpdateAcceptanceReadback.ReadSignedOperation(
                    copiedPath(promotion.Previous.JournalPath), promotion.UpdateId, member.Release,
                    promotion.Previous.Context);
                UninstallProfileHistory.RequireSignedAcceptance(promotion, history, member.Release);
            }
        }
        RequireInventoryUseWindows();
        return members.Count;
    }
    internal CollectorProfile[] InventoryProfilesWindows()
    {
        RequireInventoryUseWindows();
        return members.Select(m => m.Profile).ToArray();
    }
    internal InstallationProfileCatalog InventoryCatalogWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("inventory_context_requires_native_windows");
        RequireInventoryUseWindows();
        return catalog!.Value;
    }
    internal ProfileUpdateConfiguration[] InventoryConfigurationsWindows()
    {
        RequireInventoryUseWindows();
        return members.Select(m => m.Configuration).ToArray();
    }
    /// <summary>
    /// Returns the catalog's control streams followed by the held policy, issuer key and use-lock
    /// streams. Once a fence exists, the global fence and every member barrier are included too.
    /// </summary>
    internal FileStream[] InventoryControlStreamsWindows()
    {
        RequireInventoryUseWindows();
        var wanted = members.SelectMany(m => new[] { m.Profile.PolicyPath,
            m.Profile.IssuerPublicKeyPath,
            m.Profile.PolicyPath + ".use.lock" }).ToHashSet(InstallationProfileCatalogStore.Paths);
        if (uninstallFence is not null)
        {
            wanted.Add(InstallationUninstallFenceStore.PathFor(Request.VersionsRoot));
            wanted.UnionWith(members.Select(m => UninstallBarrier.PathFor(m.Profile)));
        }
        return catalog!.ControlStreams().Concat(held.Where(h => wanted.Contains(h.File.Name))
            .Select(h => h.File)).ToArray();
    }
    /// <summary>
    /// No extra inventory input may reuse the path of a file this lease already holds. The only
    /// exception is an original recovery input in renewed mode, such as the original attempt
    /// journal.
    /// </summary>
    internal void RequireAdditionalInventoryInputsWindows(string[] paths)
    {
        RequireInventoryUseWindows();
        var existing = held.Select(h => h.File.Name)
            .ToHashSet(InstallationProfileCatalogStore.Paths);
        Require(paths.All(p => !existing.Contains(p) || (renewalState?.IsOriginalRecoveryInput(p) ?? false)),
            "current_inventory_approval_input_alias");
    }
    /// <summary>
    /// Returns a copy of the bytes, so callers cannot change the array that RequireCurrent hashes.
    /// </summary>
    internal (byte[] Bytes, UninstallCombinedInventory Value) ApprovedInventoryWindows()
    {
        RequireInventoryUseWindows();
        Require(combinedInventory is not null, "current_inventory_input_required");
        return (combinedInventory.ToArray(), UninstallFullCleanupDraft.DecodeInventory(
            combinedInventory,
            members.Select(m => m.Cleanup).ToArray()));
    }
    /// <summary>
    /// observation.Profiles is matched to members by index, so it must be in request member order
    /// and the same length.
    /// </summary>
    internal void RequireCleanupDataMatchesWindows(UninstallDataInventoryObservation observation)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("cleanup_manifest_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(profileUseHeld && profileFencesHeld, "cleanup_manifest_fences");
        Require(observation.InstallationId == Request.InstallationId &&
            observation.UninstallId == Request.UninstallId &&
            observation.Profiles.Length == members.Count, "cleanup_manifest_observation");
        for (var i = 0; i < members.Count; i++)
        {
            var member = members[i];
            member.Cleanup.RequireDataMatch(Request, member.Input, member.Profile,
                member.Configuration, observation.Profiles[i]);
        }
        RequireCurrent(DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Like EnsureProfileFencesWindows, but it never creates barriers. Each member's barrier must
    /// already exist when it is opened.
    /// </summary>
    internal void HoldExistingProfileFencesWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("data_inventory_requires_native_windows");
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(uninstallFence is not null, "data_inventory_global_fence");
        HoldProfileUseWindows();
        if (profileFencesHeld) return;
        foreach (var member in members)
        {
            var stream = NativeCaptureResume.HoldRegular(UninstallBarrier.PathFor(member.Profile),
                4096, FileAccess.Read, FileShare.Read, true);
            resources.Add(stream);
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            held.Add(new HeldFile(stream, bytes, 4096));
        }
        profileFencesHeld = true;
        RequireCurrent(DateTimeOffset.UtcNow);
    }
    public void Dispose()
    {
        // Repeated calls do nothing. The flag is set before any resource is released.
        if (disposed) return;
        disposed = true;
        for (var i = resources.Count - 1; i >= 0; i--) resources[i].Dispose();
    }
    /// <summary>
    /// Maximum is reused for readback checks and when a held stream is borrowed as a native
    /// inventory file.
    /// </summary>
    private sealed record HeldFile(FileStream File, byte[] Bytes, int Maximum);
    private enum OpenMode { Inspect, FenceRecovery, RenewedFenceRecovery }
    private sealed record Member(UninstallProfileInput Input, CollectorProfile Profile,
        ProfileUpdateConfiguration Configuration, SignedUninstallApproval Approval,
        ECDsa Release, byte[] Revocation, UninstallCleanupManifest Cleanup);
    /// <summary>
    /// Original is the member as opened. Old is the original approval, signature, revocation and
    /// roster bytes, and New is the renewed set from the manifest.
    /// </summary>
    private sealed record RenewalMember(Member Original, RecoveryRenewalMemberInput Input,
        byte[] Document, byte[] Signature, UninstallIdentityRosterInput OriginalRoster,
        RecoveryRenewalEvidence Old, RecoveryRenewalEvidence New);
    /// <summary>
    /// The pinned state of an earlier cleanup attempt being renewed: its journals, data plan,
    /// observed progress, identity intents, the renewal evidence per member, and the borrowed
    /// native files used to check them.
    /// </summary>
    private sealed class RenewalState
    {
        private readonly RecoveryRenewalInputs inputs;
        private readonly string manifestPath;
        private readonly UninstallCleanupAttemptBinding binding;
        private readonly InventoryDataFile[] dataFiles;
        private readonly BatchDataRemovalPlan plan;
        private readonly BatchRemovalRecoveryObservation progress;
        private readonly IdentityRemovalIntents identity;
        private readonly string dataPin;
        private readonly string identityPin;
        private readonly RenewalMember[] members;
        private readonly NativeInventoryFile[] files;
        /// <summary>
        /// For each scope, the later of the original approval's IssuedAt and the revocation
        /// receipt's IssuedAt.
        /// </summary>
        internal Dictionary<SourceScope, DateTimeOffset> HistoricalTimes { get; }
        internal RenewedRecoveryPaths Paths => new(inputs.AttemptPath, inputs.DataIntentsPath,
            inputs.DataOperationDirectory, inputs.IdentityIntentsPath);
        /// <summary>
        /// These are the original attempt's files that may also appear as additional inventory
        /// inputs: the attempt, data and identity intents, batch.json, data-phase.json, and each
        /// original roster.
        /// </summary>
        internal bool IsOriginalRecoveryInput(string path) => new[]
        {
            inputs.AttemptPath, inputs.DataIntentsPath, inputs.IdentityIntentsPath,
            Path.Combine(inputs.DataOperationDirectory, "batch.json"),
            Path.Combine(inputs.DataOperationDirectory, "data-phase.json"),
        }.Concat(members.Select(m => m.OriginalRoster.Path))
        .Contains(path, InstallationProfileCatalogStore.Paths);
        /// <summary>
        /// A supplied roster must be byte-identical to the original roster held for its scope. It
        /// is then verified with the live issuer at the original roster's IssuedAt.
        /// </summary>
        internal SourceIdentityRoster VerifyOriginalRosterWindows(UninstallIdentityRosterInput input,
            byte[] raw, SourceIdentityRosterRequest expected, DateTimeOffset now)
        {
            RequireCurrentWindows(now);
            var member = members.SingleOrDefault(m => m.Original.Profile.Scope == input.Scope)
                ?? throw new InvalidDataException("renewal_original_roster_member");
            UninstallEvidenceLease.RequireOriginalRosterCore(member.OriginalRoster, member.Old.Roster,
                input, raw, expected);
            var old = System.Text.Json.JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                member.Old.Roster, SourceIdentityRosterProof.Json)
                ?? throw new InvalidDataException("renewal_original_roster");
            using var issuer = member.Original.Profile.OpenIssuer();
            var result = SourceIdentityRosterProof.Verify(raw, member.OriginalRoster.Sha256, issuer,
                expected, old.Roster.IssuedAt);
            RequireCurrentWindows(now);
            return result;
        }
        internal RenewalState(string manifestPath, RecoveryRenewalInputs inputs,
            UninstallCleanupAttemptBinding binding, InventoryDataFile[] dataFiles,
            BatchDataRemovalPlan plan, BatchRemovalRecoveryObservation progress,
            IdentityRemovalIntents identity, string dataPin, string identityPin,
            RenewalMember[] members, NativeInventoryFile[] files)
        {
            this.manifestPath = manifestPath; this.inputs = inputs; this.binding = binding;
            this.dataFiles = dataFiles; this.plan = plan; this.progress = progress;
            this.identity = identity; this.dataPin = dataPin; this.identityPin = identityPin;
            this.members = members; this.files = files;
            // Uses the same later-of-two rule as the open path, applied to the Old evidence bytes.
            HistoricalTimes = members.ToDictionary(m => m.Original.Profile.Scope,
                m => UninstallEvidenceLease.HistoricalIntersectionWindows(m.Old.Approval, m.Old.Revocation));
        }
        /// <summary>
        /// Lists the renewal manifest, recovery journals and each member's renewal artifacts. Every
        /// path must match exactly one borrowed file, or Single throws.
        /// </summary>
        internal NativeTrustSource[] TrustSourcesWindows()
        {
            RequireCurrentWindows(DateTimeOffset.UtcNow);
            var result = new List<NativeTrustSource>();
            void Add(string path, string kind, SourceScope? scope)
                => result.Add(new NativeTrustSource(files.Single(f =>
                    InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path, path)), kind,
                    scope is null ? [] : [scope]));
            Add(manifestPath, "RECOVERY_RENEWAL_INPUTS", null);
            Add(inputs.AttemptPath, "RECOVERY_ATTEMPT", null);
            Add(inputs.DataIntentsPath, "RECOVERY_DATA_INTENTS", null);
            Add(inputs.IdentityIntentsPath, "RECOVERY_IDENTITY_INTENTS", null);
            Add(Path.Combine(inputs.DataOperationDirectory, "data-phase.json"), "RECOVERY_DATA_PHASE", null);
            foreach (var record in inputs.Members)
            {
                var scope = record.Scope;
                Add(record.DocumentPath, "RENEWAL_DOCUMENT", scope);
                Add(record.SignaturePath, "RENEWAL_SIGNATURE", scope);
                Add(record.ApprovalPath, "RENEWED_APPROVAL", scope);
                Add(record.ApprovalSignaturePath, "RENEWED_APPROVAL_SIGNATURE", scope);
                Add(record.RevocationPath, "RENEWED_REVOCATION", scope);
                Add(record.RosterPath, "RENEWED_ROSTER", scope);
            }
            return result.ToArray();
        }
        internal void VerifyCopiedFreshWindows(NativeControlTrustCapture trust,
            Func<string, string> copiedPath)
        {
            RequireCurrentWindows(DateTimeOffset.UtcNow);
            // The manifest read from the capture must decode with the held file's hash and the
            // request pin. It must also re-encode to exactly the same bytes as the inputs held
            // here.
            UninstallEvidenceLease.Require(
                InstallationUninstallRenewal.EncodeCore(InstallationUninstallRenewal.DecodeCore(
                    trust.ReadWindows(manifestPath), files.Single(f =>
                    InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path, manifestPath)).Sha256,
                    inputs.RequestSha256)).AsSpan().SequenceEqual(
                    InstallationUninstallRenewal.EncodeCore(inputs)), "trust_capture_renewal_inputs");
            foreach (var member in members)
            {
                var record = member.Input;
                var original = member.Original;
                // The release key comes from the captured file and must fit the original
                // configuration.
                using var release = CopiedUninstallTrust.ReleaseCore(trust.ReadWindows(original.Input.ReleasePublicKeyPath),
                    original.Configuration);
                var old = new RecoveryRenewalEvidence(trust.ReadWindows(original.Input.ApprovalPath),
                    trust.ReadWindows(original.Input.SignaturePath),
                    trust.ReadWindows(original.Input.RevocationReceiptPath),
                    trust.ReadWindows(member.OriginalRoster.Path));
                var copied = new RecoveryRenewalEvidence(trust.ReadWindows(record.ApprovalPath),
                    trust.ReadWindows(record.ApprovalSignaturePath),
                    trust.ReadWindows(record.RevocationPath),
                    trust.ReadWindows(record.RosterPath));
                // Verifies the renewal at the current time. The callback opens the issuer and
                // policy from the copied paths, not the live ones.
                UninstallRecoveryRenewal.VerifyCore(trust.ReadWindows(record.DocumentPath), record.DocumentSha256,
                    trust.ReadWindows(record.SignaturePath), release, original.Profile, original.Configuration,
                    binding, dataPin, identityPin, original.Input.ApprovalSha256,
                    original.Input.RevocationReceiptSha256, member.OriginalRoster.Sha256, old, copied,
                    DateTimeOffset.UtcNow,
                    () =>
                    {
                        var profile = original.Profile with
                        {
                            IssuerPublicKeyPath = copiedPath(original.Profile.IssuerPublicKeyPath),
                            PolicyPath = copiedPath(original.Profile.PolicyPath),
                        };
                        var policy = profile.ReadPolicy();
                        return (profile.OpenIssuer(), policy);
                    });
            }
            RequireCurrentWindows(DateTimeOffset.UtcNow);
        }
        /// <summary>
        /// Every borrowed file must still be current and still owned by the binding's owner.
        /// </summary>
        private void FilesCurrentWindows()
        {
            foreach (var file in files)
            {
                file.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(file, binding.OwnerSid);
            }
        }
        /// <summary>
        /// Rechecks files, the attempt journal, the data intents plan hash, batch recovery
        /// progress, the data phase hash and the identity intents, then every member's renewal
        /// evidence at the given time. Files are checked again at the end.
        /// </summary>
        internal void RequireCurrentWindows(DateTimeOffset now)
        {
            FilesCurrentWindows();
            UninstallCleanupAttemptJournal.ReadCore(inputs.AttemptPath, binding);
            // FilesCurrentWindows is passed as the callback for the progress inspection. Any
            // difference in plan hash or progress fails with
            // renewal_original_data_progress_changed.
            if (UninstallRemovalIntentJournal.ReadCore(inputs.DataIntentsPath, binding, dataFiles).PlanSha256
                != plan.PlanSha256 || UninstallSingleDataRemoval.InspectBatchRecoveryCore(
                    inputs.DataOperationDirectory, plan, FilesCurrentWindows) != progress)
                throw new InvalidDataException("renewal_original_data_progress_changed");
            if (Convert.ToHexStringLower(SHA256.HashData(
                UninstallDataPhase.ReadCore(inputs.DataOperationDirectory, plan, progress))) != identity.DataPhaseSha256)
                throw new InvalidDataException("renewal_original_phase_changed");
            UninstallIdentityIntents.ReadCore(inputs.IdentityIntentsPath, identity);
            foreach (var member in members)
                UninstallRecoveryRenewal.VerifyCore(member.Document, member.Input.DocumentSha256,
                    member.Signature, member.Original.Release, member.Original.Profile,
                    member.Original.Configuration, binding, dataPin, identityPin,
                    member.Original.Input.ApprovalSha256, member.Original.Input.RevocationReceiptSha256,
                    member.OriginalRoster.Sha256, member.Old, member.New, now, null);
            FilesCurrentWindows();
        }
    }

    /// <summary>
    /// The supplied roster must name the same scope, path and hash as the original. Both byte
    /// arrays must be between 1 byte and 1 MiB, be identical, and hash to the original pin. For
    /// example, a 1,048,577-byte roster fails even when its bytes match.
    /// </summary>
    internal static void RequireOriginalRosterCore(UninstallIdentityRosterInput original,
        byte[] originalBytes, UninstallIdentityRosterInput supplied, byte[] suppliedBytes,
        SourceIdentityRosterRequest expected)
    {
        Require(original is not null && supplied is not null && expected is not null &&
            original.Scope == supplied.Scope && original.Scope == expected.Scope &&
            InstallationProfileCatalogStore.Paths.Equals(original.Path, supplied.Path) &&
            original.Sha256 == supplied.Sha256 && originalBytes is not null &&
            originalBytes.Length is > 0 and <= 1048576 && suppliedBytes is not null &&
            suppliedBytes.Length is > 0 and <= 1048576 && originalBytes.AsSpan().SequenceEqual(suppliedBytes) &&
            Convert.ToHexStringLower(SHA256.HashData(suppliedBytes)) == original.Sha256,
            "renewal_original_roster_binding");
    }

    /// <summary>
    /// Available only in renewed recovery mode.
    /// </summary>
    internal RenewedRecoveryPaths RenewedPathsWindows()
    {
        RequireCurrent(DateTimeOffset.UtcNow);
        Require(renewalState is not null, "renewal_actual_frame_required");
        return renewalState.Paths;
    }

    /// <summary>
    /// Returns false and a default roster when not in renewed mode; the roster must not be used in
    /// that case. Otherwise the roster is checked against the original, and the lease is rechecked
    /// before and after.
    /// </summary>
    internal bool TryVerifyRenewedRosterWindows(UninstallIdentityRosterInput input, byte[] raw,
        SourceIdentityRosterRequest expected, DateTimeOffset now, out SourceIdentityRoster roster)
    {
        RequireCurrent(now); roster = default!;
        if (renewalState is null) return false;
        roster = renewalState.VerifyOriginalRosterWindows(input, raw, expected, now);
        RequireCurrent(now); return true;
    }
    /// <summary>
    /// Returns the later of the approval's IssuedAt and the receipt's IssuedAt. For example, an
    /// approval at 10:00 and a receipt at 10:05 give 10:05, while an approval at 10:07 gives 10:07.
    /// </summary>
    private static DateTimeOffset HistoricalIntersectionWindows(byte[] approval, byte[] receipt)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "recovery_renewal_requires_native_windows");
        var approvalDocument = System.Text.Json.JsonSerializer.Deserialize<UninstallApprovalDocument>(
            approval) ?? throw new InvalidDataException("renewal_original_approval");
        var revocationDocument = System.Text.Json.JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(
            receipt, SourceRevocationProof.Json)
            ?? throw new InvalidDataException("renewal_original_revocation");
        return approvalDocument.IssuedAt <= revocationDocument.Receipt.IssuedAt
            ? revocationDocument.Receipt.IssuedAt : approvalDocument.IssuedAt;
    }
    /// <summary>
    /// Sets up renewed recovery. It borrows every file held so far, checks the manifest and its
    /// artifacts are separated from all original inputs, holds and verifies the attempt journal,
    /// data intents, batch plan, progress, data phase and identity intents, collects the old and
    /// new evidence per member, and assigns the state only after it verifies.
    /// </summary>
    private void InitializeRenewalWindows(string requestPath, string requestPin,
        string manifestPath, string manifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "recovery_renewal_requires_native_windows");
        Require(renewalState is null && uninstallFence is not null && combinedInventory is not null &&
            Request.Inventory is not null, "renewal_original_frame");
        var inventory = UninstallFullCleanupDraft.DecodeInventory(combinedInventory!,
            members.Select(m => m.Cleanup).ToArray());
        var identity = inventory.IdentityPlan ?? throw new InvalidDataException(
            "renewal_original_identity_plan");
        var nativeFiles = new List<NativeInventoryFile>();
        // Wraps a held stream as a native inventory file, records it for disposal and for later
        // checks, and requires the request owner.
        NativeInventoryFile Borrow(HeldFile file)
        {
            var borrowed = NativeInventoryFile.BorrowWindows(file.File, file.File.Name, file.Maximum);
            resources.Add(borrowed); nativeFiles.Add(borrowed);
            NativeRotationOriginInventory.CheckOwnerWindows(borrowed, Request.OwnerSid);
            return borrowed;
        }
        void Current()
        {
            foreach (var file in nativeFiles)
            {
                file.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(file, Request.OwnerSid);
            }
        }
        // Borrows every file held so far. The local Hold below also borrows each file it adds.
        foreach (var file in held) Borrow(file);
        var draftRequest = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1",
            Request.UninstallId, Request.InstallationId, Request.VersionsRoot, Request.OwnerSid,
            Request.CatalogSha256, Request.Members.Select(m => m.Runtime).ToArray());
        // Lists the original inputs the renewal artifacts must be kept apart from: each member's
        // evidence files, the identity rosters, the request and the inventory.
        var draftInputPaths = Request.Members.SelectMany(m => new[]
        {
            m.ApprovalPath, m.SignaturePath, m.CleanupManifestPath, m.RevocationReceiptPath, m.ReleasePublicKeyPath
        })
            .Concat(identity.Inputs.Rosters.Select(r => r.Path))
            .Append(requestPath)
            .Append(Request.Inventory!.Path)
            .ToArray();
        // The manifest path is checked for separation before it is read. After decoding, all
        // artifact paths are checked as well.
        InstallationUninstallRenewal.RequireSeparatedCore([manifestPath], draftRequest,
            members.Select(m => m.Profile).ToArray(),
            members.Select(m => m.Configuration).ToArray(),
            inventory.Identity.Controls.Namespaces.Select(n => n.Directory.Path).ToArray(),
            draftInputPaths);
        // Shadows the lease's Hold so that each newly held file, which is held[^1], is borrowed at
        // once.
        byte[] Hold(string path, int max)
        {
            var bytes = this.Hold(path, max); Borrow(held[^1]); return bytes;
        }
        var parsed = InstallationUninstallRenewal.DecodeCore(Hold(manifestPath, 1048576),
            manifestPin, requestPin);
        InstallationUninstallRenewal.RequireMembersCore(parsed, members.Select(m => m.Profile.Scope).ToArray());
        // Roster scopes must follow member order, which lets index i pair each member with its
        // roster in the loop below.
        Require(identity.Inputs.Rosters.Select(r => r.Scope)
            .SequenceEqual(members.Select(m => m.Profile.Scope)), "renewal_original_roster_members");
        var allArtifacts = InstallationUninstallRenewal.Paths(parsed).Append(manifestPath).ToArray();
        InstallationUninstallRenewal.RequireSeparatedCore(allArtifacts, draftRequest,
            members.Select(m => m.Profile).ToArray(), members.Select(m => m.Configuration).ToArray(),
            inventory.Identity.Controls.Namespaces.Select(n => n.Directory.Path).ToArray(),
            draftInputPaths);
        InstallationUninstallIdentityInventory.RequireInputSeparation(identity.Inputs.Rosters.Select(r => r.Path),
            draftRequest, members.Select(m => m.Profile).ToArray(),
            members.Select(m => m.Configuration).ToArray());
        // Each artifact must lie outside the observed namespace directories. Each one except the
        // operation directory itself must also lie outside the operation directory.
        foreach (var path in allArtifacts)
        {
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path,
                inventory.Identity.Controls.Namespaces.Select(n => n.Directory.Path));
            if (!InstallationProfileCatalogStore.Paths.Equals(path, parsed.DataOperationDirectory))
                UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path,
                    [parsed.DataOperationDirectory]);
        }
        // The fence must be held exactly once. Its hash becomes part of the cleanup attempt
        // binding.
        var fence = held.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.File.Name,
            InstallationUninstallFenceStore.PathFor(Request.VersionsRoot)));
        var cleanupBinding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1", Request.InstallationId, Request.UninstallId,
            Request.CatalogSha256, requestPin, Request.Inventory.Sha256,
            Convert.ToHexStringLower(SHA256.HashData(fence.Bytes)), Request.OwnerSid, Request.Members.Length);
        // Data files are sorted by path with ordinal comparison, so journals are checked against a
        // stable order.
        var files = inventory.Data.Profiles.SelectMany(p => p.Sessions).SelectMany(s => s.Files)
            .OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
        Hold(parsed.AttemptPath, 1048576);
        UninstallCleanupAttemptJournal.ReadCore(parsed.AttemptPath, cleanupBinding);
        // Data intents may be up to 4 MiB, larger than the other journals.
        var dataIntent = Hold(parsed.DataIntentsPath, 4194304);
        var dataIntents = UninstallRemovalIntentJournal.ReadCore(parsed.DataIntentsPath,
            cleanupBinding, files);
        HoldParent(parsed.DataOperationDirectory);
        Hold(Path.Combine(parsed.DataOperationDirectory, "batch.json"), 1048576);
        var recordedPlan = UninstallSingleDataRemoval.ReadRecordedBatchPlanCore(
            parsed.DataOperationDirectory, cleanupBinding, files, dataIntents.PlanSha256);
        // Progress is inspected with Current as a callback, so the borrowed files are rechecked
        // while the inspection runs.
        var recoveryObservation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(
            parsed.DataOperationDirectory, recordedPlan, Current);
        UninstallDataPhase.ReadCore(parsed.DataOperationDirectory, recordedPlan, recoveryObservation);
        Hold(Path.Combine(parsed.DataOperationDirectory, "data-phase.json"), 1048576);
        for (var i = 0; i < recordedPlan.Selected.Length; i++)
        {
            // Per-item directories are numbered from 1 with eight digits, so index 0 becomes
            // "00000001". At most three files are held from each directory.
            var directory = Path.Combine(parsed.DataOperationDirectory, (i + 1).ToString("D8",
                System.Globalization.CultureInfo.InvariantCulture));
            HoldParent(directory);
            foreach (var item in Directory.EnumerateFiles(directory).Take(3)) Hold(item, 1048576);
        }
        Current();
        // After all those holds, progress must be the same as the first inspection.
        Require(UninstallSingleDataRemoval.InspectBatchRecoveryCore(
            parsed.DataOperationDirectory, recordedPlan, Current) == recoveryObservation,
            "renewal_initial_progress_changed");
        var phaseBytes = UninstallDataPhase.ReadCore(parsed.DataOperationDirectory,
            recordedPlan, recoveryObservation);
        // The expected identity intents are built from the inventory, the binding and the data
        // phase bytes, and the held identity intents file must match them.
        var identityIntents = UninstallIdentityIntents.CreateCore(inventory, cleanupBinding, phaseBytes);
        var identityBytes = Hold(parsed.IdentityIntentsPath, 1048576);
        UninstallIdentityIntents.ReadCore(parsed.IdentityIntentsPath, identityIntents);
        var evidence = new List<RenewalMember>();
        for (var i = 0; i < members.Count; i++)
        {
            var member = members[i]; var record = parsed.Members[i];
            var roster = identity.Inputs.Rosters[i];
            // Configuration and state files are held now, so changes to them during recovery show
            // up in readback.
            Hold(member.Input.Runtime.ConfigurationPath, 4194304);
            Hold(member.Input.Runtime.StatePath, 65536);
            var rosterBytes = Hold(roster.Path, 1048576);
            var documentBytes = Hold(record.DocumentPath, 16384);
            var signature = Hold(record.SignaturePath, 64);
            var approval = Hold(record.ApprovalPath, 65536);
            var approvalSignature = Hold(record.ApprovalSignaturePath, 64);
            var revocation = Hold(record.RevocationPath, 65536);
            var suppliedRoster = Hold(record.RosterPath, 1048576);
            // Old evidence takes the original approval and signature bytes from the held entries,
            // each held exactly once, together with the member's revocation bytes and the original
            // roster.
            evidence.Add(new RenewalMember(member, record, documentBytes, signature, roster,
                new RecoveryRenewalEvidence(held.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.File.Name, member.Input.ApprovalPath)).Bytes,
                    held.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.File.Name, member.Input.SignaturePath)).Bytes,
                    member.Revocation, rosterBytes),
                new RecoveryRenewalEvidence(approval, approvalSignature, revocation, suppliedRoster)));
        }
        var state = new RenewalState(manifestPath, parsed, cleanupBinding, files,
            recordedPlan, recoveryObservation, identityIntents,
            Convert.ToHexStringLower(SHA256.HashData(dataIntent)),
            Convert.ToHexStringLower(SHA256.HashData(identityBytes)), evidence.ToArray(),
            nativeFiles.ToArray());
        // Verified before assignment. If it fails, renewalState stays null and the open path
        // disposes the lease.
        state.RequireCurrentWindows(DateTimeOffset.UtcNow);
        renewalState = state;
    }
}
