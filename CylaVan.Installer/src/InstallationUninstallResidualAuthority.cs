/*
 * Derives and checks the expected state of an installation's core control files during uninstall,
 * and runs native Windows inspections that compare the live inventory with an approved snapshot.
 * Expected builds one path, role, scope, size and SHA-256 record per control file, and Match
 * checks one observed file against such a record, allowing content drift only for opaque locks.
 * Each Inspect method opens an evidence lease, builds a native context from it, opens the current
 * inventory, checks it against the approved bytes, and calls RequireCurrent on the context before
 * returning. The fenced paths open the lease through fence recovery, and every observation reports
 * its authorizations as "NOT_GRANTED".
 */
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// A null Bytes means only the hash is compared. PreserveOpaqueLock lets differing content yield
/// OpaqueLock in Match instead of throwing.
/// </summary>
internal sealed record CoreControlExpectation(string Path, string Role, SourceScope[] Scopes,
    long? Bytes, string Sha256, bool PreserveOpaqueLock = false);

internal static class UninstallCoreControl
{
    internal const string Verified = "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT";
    internal const string OpaqueLock = "OPAQUE_LOCK_CONTENT_NO_CLEANUP_MEMBERSHIP";

    /// <summary>
    /// Pairs profiles[i] with request.Members[i] by index, so both lists must be in the same order.
    /// Two members yield 3 + 2 × 4 = 11 expectations.
    /// </summary>
    internal static CoreControlExpectation[] Expected(
        UninstallDraftRequest request, InstallationProfileCatalog catalog,
        IReadOnlyList<CylaVan.Windows.CollectorProfile> profiles)
    {
        InstallationUninstallDraft.RequireRegistered(request, catalog);
        if (profiles.Count != request.Members.Length) throw new InvalidDataException("core_control_members");
        var result = new List<CoreControlExpectation> {
            Expect(InstallationProfileCatalogStore.PathFor(request.VersionsRoot), "INSTALLATION_CATALOG", [],
                InstallationProfileCatalogStore.Encode(catalog, request.VersionsRoot, request.OwnerSid), false),
            Expect(InstallationProfileCatalogStore.LockPath(request.VersionsRoot), "INSTALLATION_CATALOG_LOCK", [],
                InstallationProfileCatalogStore.LockBytes(catalog), false),
            Expect(InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot), "INSTALLATION_REGISTRY", [],
                InstallationActiveAttemptStore.RegistryBytes(catalog), false)
        };
        for (int i = 0; i < profiles.Count; i++) {
            var profile = profiles[i]; var member = request.Members[i];
            // Single throws unless exactly one catalog entry matches the member path under the
            // same path comparer that is used for the alias check.
            var registered = catalog.Profiles.Single(p => InstallationProfileCatalogStore.Paths.Equals(p.ProfilePath, member.ProfilePath));
            if (registered.Scope != profile.Scope ||
                registered.PolicyPath != profile.PolicyPath) throw new InvalidDataException("core_control_profile");
            // Bytes is null here because no size is derived for the profile, so Match compares
            // only the hash recorded in the catalog.
            result.Add(new CoreControlExpectation(member.ProfilePath, "REGISTERED_PROFILE", [profile.Scope],
                null, registered.ProfileSha256));
            // Both lock files are expected to be empty (Bytes 0, hash of zero bytes). Opaque is
            // true, so a non-empty lock is reported as OpaqueLock rather than rejected.
            result.Add(Expect(profile.PolicyPath + ".use.lock", "P1_USE_LOCK", [profile.Scope], [], true));
            result.Add(Expect(member.ProfilePath + ".renew.lock", "PROFILE_MAINTENANCE_LOCK", [profile.Scope], [], true));
            // The epoch file must hold exactly the UTF-8 bytes of the profile's SourceKeyId.
            result.Add(Expect(profile.PolicyPath + ".active-key", "ACTIVE_KEY_EPOCH", [profile.Scope],
                System.Text.Encoding.UTF8.GetBytes(profile.SourceKeyId), false));
        }
        // Rejects the set when two entries resolve to one path. For example, two profiles sharing
        // a PolicyPath would both produce the same ".use.lock" and ".active-key" paths.
        if (result.Select(r => r.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() != result.Count)
            throw new InvalidDataException("core_control_alias");
        return result.ToArray();
    }

    /// <summary>
    /// The hash is lowercase hex, and Match compares it with an ordinal ==, so the observed hash
    /// must also be lowercase.
    /// </summary>
    private static CoreControlExpectation Expect(string path, string role, SourceScope[] scopes,
        byte[] raw, bool opaque = false)
        => new(path, role, scopes, raw.LongLength, Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(raw)), opaque);

    /// <summary>
    /// Binding errors (path, role, ordered scopes, or any removal grant) always throw, even for
    /// opaque locks. Only a content mismatch can be tolerated.
    /// </summary>
    internal static string Match(CoreControlExpectation expected, InventoryControlFile current)
    {
        if (!InstallationProfileCatalogStore.Paths.Equals(expected.Path, current.File.Path) ||
            expected.Role != current.Role || !expected.Scopes.SequenceEqual(current.Scopes) ||
            current.RemovalAuthorization != "NOT_GRANTED")
            throw new InvalidDataException("core_control_binding");
        bool match = (expected.Bytes is null || expected.Bytes == current.File.Bytes) &&
            expected.Sha256 == current.File.Sha256;
        // Example: a ".use.lock" holding 16 bytes fails both the size check and the hash check.
        // PreserveOpaqueLock is true for it, so Match returns OpaqueLock.
        if (!match && !expected.PreserveOpaqueLock)
            throw new InvalidDataException("core_control_content_mismatch");
        return match ? Verified : OpaqueLock;
    }
}

public sealed record UninstallCurrentInventoryObservation(string Protocol, Guid InstallationId,
    Guid UninstallId, string InventorySha256, string Status, string DataDeletionAuthorization,
    string IdentityRemovalAuthorization, string CaptureAuthorization);

public static class InstallationUninstallCurrentInventory
{
    public static UninstallCurrentInventoryObservation InspectFencedWindows(string path, string sha256)
        => InspectCoreWindows(path, sha256, true);

    public static UninstallCurrentInventoryObservation InspectWindows(string path, string sha256)
        => InspectCoreWindows(path, sha256, false);

    /// <summary>
    /// RequireCurrent is called after the snapshot match, so a failure in either check throws
    /// before any observation is built.
    /// </summary>
    private static UninstallCurrentInventoryObservation InspectCoreWindows(
        string path, string sha256, bool fenced)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("current_inventory_requires_native_windows");
        using var evidence = fenced ? UninstallEvidenceLease.OpenFenceRecoveryWindows(path, sha256)
            : UninstallEvidenceLease.OpenWindows(path, sha256);
        var context = fenced ? NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence)
            : NativeUninstallInventoryContext.FromEvidenceWindows(evidence);
        var (approved, inventory) = evidence.ApprovedInventoryWindows();
        using var current = NativeUninstallCurrentInventory.OpenWindows(context, inventory);
        current.RequireApprovedMatchWindows(approved, inventory.OwnerSid);
        context.RequireCurrent();
        return new UninstallCurrentInventoryObservation(
            "cylavan.uninstall-current-inventory-observation.v1",
            evidence.Request.InstallationId, evidence.Request.UninstallId,
            evidence.Request.Inventory.Sha256,
            fenced ? "POST_FENCE_NATIVE_SNAPSHOT_MATCHED_BOUND_STOP_TOKENS_CHANGED_REMOVAL_NOT_GRANTED"
                : "PRE_FENCE_NATIVE_SNAPSHOT_MATCHED_SEMANTIC_REMOVAL_AND_RECOVERY_NOT_GRANTED",
            "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
    }

    /// <summary>
    /// Counts the approved removal holders while they are held. The count is captured from inside
    /// the callback.
    /// </summary>
    public static UninstallRemovalAdmissionObservation InspectRemovalHoldersWindows(
        string path, string sha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "removal_inventory_requires_native_windows");
        using var evidence = UninstallEvidenceLease.OpenFenceRecoveryWindows(path, sha256);
        var context = NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);
        var (approved, inventory) = evidence.ApprovedInventoryWindows();
        int count = 0;
        using var current = NativeUninstallCurrentInventory.OpenWindows(context, inventory);
        // verify runs both before and after the per-holder checks. It brackets the owner check and
        // the reading of the count.
        current.WithApprovedRemovalHoldersWindows(approved, inventory.OwnerSid, (verify, holders) => {
            verify();
            count = holders.Count;
            foreach (var holder in holders) holder.RequireCurrentWindows(context.Request.OwnerSid);
            verify();
        });
        context.RequireCurrent();
        return new UninstallRemovalAdmissionObservation(
            "cylavan.uninstall-removal-admission.v1", evidence.Request.InstallationId,
            evidence.Request.UninstallId, evidence.Request.Inventory.Sha256, count,
            "FENCED_APPROVED_DATA_HELD_WITH_DELETE_ACCESS_NO_DISPOSITION", "NOT_GRANTED",
            "NOT_GRANTED", "NOT_GRANTED");
    }

    /// <summary>
    /// Returns the data-content observation that the native inventory hands to the callback.
    /// </summary>
    public static UninstallDataContentObservation InspectDataContentWindows(
        string path, string sha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "data_content_requires_native_windows");
        using var evidence = UninstallEvidenceLease.OpenFenceRecoveryWindows(path, sha256);
        var context = NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);
        var (approved, inventory) = evidence.ApprovedInventoryWindows();
        using var current = NativeUninstallCurrentInventory.OpenWindows(context, inventory);
        UninstallDataContentObservation? result = null;
        // The observation is taken between two verify calls. If the callback never runs, result
        // stays null and the method throws "data_content_missing".
        current.WithApprovedDataContentWindows(approved, inventory.OwnerSid, (verify, observation) => {
            verify(); result = observation; verify();
        });
        context.RequireCurrent();
        return result ?? throw new InvalidDataException("data_content_missing");
    }

    internal static void RequireSnapshotMatch(byte[]? approved, UninstallCombinedInventory current)
    {
        // Approved bytes must be non-null and between 1 and 1,048,576 bytes. The re-serialized
        // current inventory must then match them byte for byte.
        if (approved is not { Length: > 0 and <= 1024 * 1024 }) throw new InvalidDataException(
            "current_inventory_bound");
        byte[] observed = UninstallFullCleanupDraft.InventoryBytes(current);
        if (observed.Length > 1024 * 1024 || !approved.AsSpan().SequenceEqual(observed))
            throw new InvalidDataException("current_inventory_snapshot_changed");
    }

    internal static void RequireNonDataSnapshotMatch(UninstallCombinedInventory original,
        UninstallCombinedInventory current)
    {
        // Serializes only Protocol, OwnerSid, Identity and IdentityPlan, so changes to data
        // entries pass while any identity change fails. The anonymous type fixes the property
        // order, so equal values give equal bytes.
        static byte[] NonData(UninstallCombinedInventory value)
            => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new {
                value.Protocol, value.OwnerSid, value.Identity, value.IdentityPlan });
        byte[] a = NonData(original), b = NonData(current);
        if (a.Length > 1024 * 1024 || b.Length > 1024 * 1024 ||
            !a.AsSpan().SequenceEqual(b)) throw new InvalidDataException("residual_inventory_nondata_changed");
    }
}
