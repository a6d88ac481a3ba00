/*
 * Holds one catalog lease and one pending-installation lease for each registered profile, and
 * keeps checking that they still agree with each other. AcquireExistingWindows opens the catalog
 * and validates the caller's inputs against it. It then acquires members in path order and calls
 * RequireCurrent before returning the set; on any failure it releases whatever it took, in reverse
 * order. Most operations first call RequireCurrent, which rechecks disposal, the catalog, exact
 * scope membership, one shared target and each rollback approval. DescribeAttempt builds the
 * set-wide attempt binding that the active-attempt and resolution checks later compare against the
 * catalog's record.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Exact native pending member set for all registered installation profiles. Members are
/// acquired in canonical profile path order, and the whole set is revalidated against the
/// installation catalog before pins or prerequisites are accepted.
/// </summary>
public sealed class InstallationSetLease : IDisposable
{
    private readonly InstallationCatalogLease catalog;
    private readonly List<PendingInstallationLease> members;
    /// <summary>
    /// Copied from the inputs once at construction, so RequireCurrent and DescribeAttempt can
    /// recheck each approval against the live catalog for as long as the lease lives.
    /// </summary>
    private readonly SignedRollbackApproval[] rollbackApprovals;
    /// <summary>
    /// Set by Dispose. After that, the checks report installation_set_released, and a second
    /// Dispose returns at once.
    /// </summary>
    private bool disposed;

    private InstallationSetLease(
        InstallationCatalogLease catalog, List<PendingInstallationLease> members,
        IReadOnlyList<PendingProfileInstallation> inputs)
    {
        this.catalog = catalog;
        this.members = members;
        this.rollbackApprovals = inputs
            .Where(i => i.RollbackApproval is not null)
            .Select(i => i.RollbackApproval!)
            .ToArray();
    }
    /// <summary>
    /// Fixed value: holding the set never grants install authorization by itself.
    /// </summary>
    public string InstallAuthorization => "NOT_GRANTED";
    public int ProfileCount => members.Count;
    public string VersionsRoot => catalog.Value.VersionsRoot;
    public string OwnerSid => catalog.Value.OwnerSid;

    /// <summary>
    /// Runs before any member lease is taken. It requires 1 to 64 non-null inputs whose profile
    /// paths are exactly the catalog members, with journal paths distinct under the catalog's path
    /// comparer. Each manifest must be 1 byte to 64 KiB, each signature exactly 64 bytes and each
    /// package non-empty.
    /// </summary>
    internal static void ValidateInputs(InstallationProfileCatalog value,
        IReadOnlyList<PendingProfileInstallation> inputs)
    {
        InstallationProfileCatalogStore.Require(
            inputs is { Count: > 0 and <= 64 } &&
            inputs.All(p => p is not null), "installation_catalog_members");
        InstallationProfileCatalogStore.RequireExactMembers(
            value, inputs.Select(p => p.ProfilePath).ToArray());
        InstallationProfileCatalogStore.Require(
            inputs.Select(p => p.JournalPath).Distinct(InstallationProfileCatalogStore.Paths)
                .Count() == inputs.Count, "installation_set_journals");
        long totalPackageBytes = 0;
        foreach (var input in inputs)
        {
            InstallationProfileCatalogStore.PathValue(input.JournalPath);
            InstallationProfileCatalogStore.Require(input.Manifest is { Length: > 0 and <= 64 * 1024 } &&
                input.Signature is { Length: 64 } && input.Package is { Length: > 0 },
                "installation_set_budget");
            // The addition is checked, so an overflow throws instead of wrapping. The limit test
            // after each addition fails at the first input that takes the total past 1 GiB: three
            // 400 MiB packages fail on the third, at 1200 MiB.
            checked { totalPackageBytes += input.Package!.Length; }
            InstallationProfileCatalogStore.Require(
                totalPackageBytes <= 1024L * 1024 * 1024, "installation_set_budget");
        }
    }

    public static InstallationSetLease AcquireExistingWindows(
        string versionsRoot, string ownerSid,
        IReadOnlyList<PendingProfileInstallation> inputs, DateTimeOffset now)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("installation_set_requires_native_windows");
        InstallationProfileCatalogStore.Require(inputs is not null,
            "installation_catalog_members");
        // A private snapshot, so validation, acquisition and the constructor all see the same list
        // even if the caller's list changes afterward.
        inputs = inputs!.ToArray();
        var catalog = InstallationCatalogLease.OpenWindows(versionsRoot, ownerSid, true);
        var members = new List<PendingInstallationLease>();
        try
        {
            ValidateInputs(catalog.Value, inputs);
            // Members are acquired in canonical profile-path order, whatever order the caller
            // supplied.
            foreach (var input in inputs.OrderBy(
                p => p.ProfilePath, InstallationProfileCatalogStore.Paths))
            {
                // A rollback approval is checked against the catalog before its profile is held.
                input.RollbackApproval?.RequireInstallation(catalog.Value);
                CollectorProfile profile = catalog.HoldProfile(input.ProfilePath);
                members.Add(PendingInstallationLease.AcquireExisting(
                    profile, input.JournalPath, input.UpdateId, input.ManifestSha256,
                    input.ReceiptSha256, input.Manifest!, input.Signature!, input.Package!,
                    input.TrustedReleaseKey, input.TrustedPolicyKey, input.Context, now,
                    input.RollbackApproval));
            }
            var result = new InstallationSetLease(catalog, members, inputs);
            // Checks the fully assembled set before returning it. A failure here goes to the
            // catch, which releases everything, so a set that fails this check is never returned.
            result.RequireCurrent();
            return result;
        }
        catch
        {
            // Members are released newest first and the catalog last, the same order Dispose uses.
            for (int i = members.Count - 1; i >= 0; i--) members[i].Dispose();
            catalog.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires every member to share one target package, version, action and ring, so no second
    /// target is active in an update set.
    /// </summary>
    internal static void RequireTargetAgreement(IReadOnlyList<InstallationAttemptBinding> bindings)
    {
        InstallationProfileCatalogStore.Require(
            bindings.Count is > 0 and <= 64, "installation_set_target");
        // Safe to index because the count was checked to be positive. Each binding is compared
        // with the first: versions 2.1, 2.1 and 2.0 fail on the third.
        var first = bindings[0];
        InstallationProfileCatalogStore.Require(bindings.All(p =>
            p.TargetPackageSha256 == first.TargetPackageSha256 &&
            p.TargetVersion == first.TargetVersion && p.Action == first.Action &&
            p.Ring == first.Ring), "installation_set_target");
    }

    public void RequireCurrent()
    {
        InstallationProfileCatalogStore.Require(!disposed, "installation_set_released");
        catalog.RequireCurrent();
        // Bindings are read fresh from each member, so a member whose attempt has changed since
        // acquisition is caught here.
        var bindings = members.Select(m => m.DescribeAttempt()).ToArray();
        // The count test catches extra or missing members. The scope-set comparison catches a
        // member whose scope the catalog does not register.
        InstallationProfileCatalogStore.Require(bindings.Length == catalog.Value.Profiles.Length &&
            bindings.Select(p => p.Scope).ToHashSet()
                .SetEquals(catalog.Value.Profiles.Select(p => p.Scope)),
            "installation_catalog_members");
        RequireTargetAgreement(bindings);
        foreach (var approval in rollbackApprovals)
            approval.RequireInstallation(catalog.Value);
    }

    /// <summary>
    /// Returns one atomic identity for the already resolved registered set. A caller supplies
    /// every exact member attempt and its journal; the resulting binding spans the registry hash,
    /// versions root, owner, registered profiles and all member attempts.
    /// </summary>
    internal InstallationSetAttemptBinding DescribeAttempt(
        Guid attemptId, IReadOnlyList<InstallationMemberAttemptPointer> attempts)
    {
        // Every rollback approval must also accept this attempt id.
        RequireCurrent();
        for (int i = 0; i < rollbackApprovals.Length; i++)
            rollbackApprovals[i].RequireAttempt(attemptId);
        InstallationProfileCatalogStore.Require(attempts is not null,
            "installation_set_attempt_members");
        attempts = attempts!.ToArray();
        InstallationProfileCatalogStore.RequireExactMembers(catalog.Value,
            attempts.Select(p => p.ProfilePath).ToArray());
        // The output members follow canonical path order, not the order of the caller's pointers.
        var profiles = catalog.Value.Profiles.OrderBy(
            p => p.ProfilePath, InstallationProfileCatalogStore.Paths).ToArray();
        var attemptMembers = new List<InstallationSetAttemptMember>();
        foreach (var profile in profiles)
        {
            // Single throws if no pointer matches this profile or if more than one does.
            var pointer = attempts.Single(p =>
                InstallationProfileCatalogStore.Paths.Equals(p.ProfilePath, profile.ProfilePath));
            var binding = Member(profile.Scope).DescribeAttempt();
            // The journal's recorded binding must equal the member's live binding, so a pointer to
            // another attempt's journal is rejected.
            InstallationProfileCatalogStore.Require(
                InstallationAttemptJournal.InspectRecovery(
                    pointer.AttemptJournal, pointer.AttemptSha256, profile.Scope).Binding == binding,
                "installation_set_attempt_member");
            attemptMembers.Add(new InstallationSetAttemptMember(
                profile, binding, pointer.AttemptJournal, pointer.AttemptSha256));
        }
        var value = catalog.Value;
        // The catalog hash is taken over the encoded catalog together with versions root and
        // owner, so a change to any of them yields a different identity.
        string catalogSha256 = Convert.ToHexStringLower(SHA256.HashData(
            InstallationProfileCatalogStore.Encode(value, VersionsRoot, OwnerSid)));
        var result = new InstallationSetAttemptBinding(
            "cylavan.installation-set-attempt.v1", attemptId, catalog.Value.InstallationId,
            catalogSha256, VersionsRoot, OwnerSid, value.Profiles.ToArray(), attemptMembers.ToArray());
        InstallationSetAttemptJournal.Validate(result);
        // Checked again after the journal reads, so the binding is returned only if the set was
        // still current at the end.
        RequireCurrent();
        return result;
    }

    /// <summary>
    /// Both active-attempt methods pass to the catalog only after the whole set has passed
    /// RequireCurrent.
    /// </summary>
    internal void RegisterActiveAttempt(InstallationSetAttemptBinding binding, string journal)
    {
        RequireCurrent();
        catalog.RegisterActive(binding, journal);
    }

    internal void RequireActiveAttempt(
        InstallationSetAttemptBinding binding, string journal)
    {
        RequireCurrent();
        catalog.RequireActive(binding, journal);
    }

    /// <summary>
    /// Matches on each member's live binding scope. SingleOrDefault throws if two members report
    /// the same scope; an unknown scope gives installation_catalog_unregistered.
    /// </summary>
    public PendingInstallationLease Member(SourceScope scope)
    {
        RequireCurrent();
        return members.SingleOrDefault(m => m.DescribeAttempt().Scope == scope) ??
            throw new InvalidDataException("installation_catalog_unregistered");
    }
    internal void RequireMember(PendingInstallationLease member, string versionsRoot,
        string ownerSid)
    {
        RequireCurrent();
        // Membership is by reference identity, so an equal but separate lease is rejected. The
        // versions root is compared with the path comparer, and the owner SID by exact string.
        InstallationProfileCatalogStore.Require(
            members.Any(m => ReferenceEquals(m, member)) &&
            InstallationProfileCatalogStore.Paths.Equals(VersionsRoot, versionsRoot) &&
            OwnerSid == ownerSid, "installation_set_member");
    }
    /// <summary>
    /// Unlike RequireCurrent, this method checks the catalog's active record for this binding. It
    /// compares the members' resolution-time bindings, as a set, with the attempts recorded in the
    /// binding.
    /// </summary>
    internal void RequireResolutionWindows(InstallationSetAttemptBinding binding,
        string journal)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        InstallationProfileCatalogStore.Require(!disposed, "installation_set_released");
        catalog.RequireActive(binding, journal);
        var bindings = members.Select(m => m.DescribeDuringResolutionWindows()).ToArray();
        InstallationProfileCatalogStore.Require(bindings.Length == binding.Members.Length &&
            bindings.ToHashSet().SetEquals(binding.Members.Select(m => m.Attempt)),
            "installation_set_resolution_members");
        RequireTargetAgreement(bindings);
    }
    /// <summary>
    /// Same checks as RequireResolutionWindows, except that the catalog must be in the clear phase
    /// named by cleared.
    /// </summary>
    internal void RequireClearResolutionWindows(
        InstallationSetAttemptBinding binding, string journal, bool cleared)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("installation_clear_requires_native_windows");
        InstallationProfileCatalogStore.Require(!disposed, "installation_set_released");
        catalog.RequireClearPhase(binding, journal, cleared);
        var bindings = members.Select(m => m.DescribeDuringResolutionWindows()).ToArray();
        InstallationProfileCatalogStore.Require(bindings.Length == binding.Members.Length &&
            bindings.ToHashSet().SetEquals(binding.Members.Select(m => m.Attempt)),
            "installation_set_resolution_members");
        RequireTargetAgreement(bindings);
    }
    internal void ClearActiveWindows(
        InstallationSetAttemptBinding binding, string journal,
        Action<bool> checkAllPaused)
    {
        // The set must pass the resolution check before the catalog clears the active record.
        RequireResolutionWindows(binding, journal);
        catalog.ClearActiveWindows(binding, journal, checkAllPaused);
    }

    /// <summary>
    /// Idempotent. Releases members in reverse order, then the catalog.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (int i = members.Count - 1; i >= 0; i--) members[i].Dispose();
        catalog.Dispose();
    }
}
