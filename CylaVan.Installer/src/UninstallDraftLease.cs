using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Owns the complete private input set for one native uninstall-draft use so that no separate resume or crash
/// interval can replace the bundle, attempt, catalog, policy, metadata, issuer key, or private JSON supports.
/// </summary>
internal sealed class UninstallDraftLease : IDisposable
{
    readonly List<IDisposable> resources = [];
    readonly List<Held> held = [];
    readonly List<NativeDirectoryLease> directories = [];
    readonly HashSet<string> parents = new(InstallationProfileCatalogStore.Paths);
    readonly byte[] document;
    readonly List<CollectorProfile> profiles = [];
    readonly List<ProfileUpdateConfiguration> configs = [];
    InstallationCatalogLease? catalog;
    bool useHeld;
    bool disposed;
    /// <summary>
    /// Gets the minimal identity grammar that needs no address input; the remaining draft commitment is supplied
    /// later and checked again when the complete request is created or submitted.
    /// </summary>
    internal UninstallDraftRequest Request { get; }
    /// <summary>
    /// Gets the profiles in the order stored by this leased bundle binding. The returned array is only available
    /// while a private use-fenced protocol step is active.
    /// </summary>
    internal IReadOnlyList<CollectorProfile> Profiles
    {
        get { RequireCurrent(); Require(useHeld, "uninstall_draft_use"); return [.. profiles]; }
    }

    UninstallDraftLease(UninstallDraftRequest request, byte[] document)
    {
        Request = request;
        this.document = document.ToArray();
    }

    static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);

    void Parent(string path)
    {
        // Each parent directory is leased and validated once; a path already in the set, including
        // the catalog store paths seeded at construction, is skipped.
        if (!parents.Add(path)) return;
        var value = NativeDirectoryLease.AcquireWindows(path);
        resources.Add(value);
        directories.Add(value);
        WindowsPrivateDirectory.Validate(path, Request.OwnerSid);
    }

    byte[] Hold(string path, int maximum, bool use = false)
    {
        // The parent directory is leased and checked as private to the owner before the file
        // inside it is opened.
        Parent(Path.GetDirectoryName(path)!);
        var value = NativeCaptureResume.HoldRegular(
            path, maximum, use ? FileAccess.ReadWrite : FileAccess.Read, use ? FileShare.None : FileShare.Read, use);
        resources.Add(value);
        value.Position = 0;
        // A held file longer than int.MaxValue throws here rather than truncating; the maximum
        // passed to HoldRegular bounds it further.
        var bytes = new byte[checked((int)value.Length)];
        value.ReadExactly(bytes);
        held.Add(new(value, bytes, maximum));
        return bytes;
    }

    /// <summary>
    /// Opens one Windows bundle binding after validating its strict document. Every proposed Bundle, resume, quarantine,
    /// exported-snapshot, policy, rotation, uninstall, state, metadata, issuer, and use-fence input is already open before release.
    /// </summary>
    internal static UninstallDraftLease OpenWindows(string documentPath, string expectedSha256)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("uninstall_draft_requires_native_windows");
        InstallationProfileCatalogStore.PathValue(documentPath);
        using var draftParent = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(documentPath)!);
        var resume = NativeCaptureResume.HoldRegular(documentPath, 1_048_576, FileAccess.Read, FileShare.Read, false);
        UninstallDraftLease? result = null;
        try
        {
            var bytes = new byte[checked((int)resume.Length)];
            resume.ReadExactly(bytes);
            var request = InstallationUninstallDraft.Decode(bytes, expectedSha256);
            using var identity = WindowsIdentity.GetCurrent();
            // Only the account named as owner in the request may open the lease; a token with no
            // user SID fails this check.
            Require(identity.User?.Value == request.OwnerSid, "uninstall_draft_owner");
            // The lease keeps its own copy of the document bytes so later comparisons do not
            // depend on the caller's buffer.
            result = new(request, bytes);
            result.resources.Add(resume);
            result.held.Add(new(resume, bytes, 1_048_576));
            result.Parent(Path.GetDirectoryName(documentPath)!);
            result.catalog = InstallationCatalogLease.OpenWindows(request.VersionsRoot, request.OwnerSid, true);
            result.resources.Add(result.catalog);
            InstallationActiveAttemptStore.RequireClearCore(request.VersionsRoot);
            InstallationUninstallDraft.RequireRegistered(request, result.catalog.Value);
            var protection = new HashSet<string>(InstallationProfileCatalogStore.Paths)
            {
                request.VersionsRoot, InstallationProfileCatalogStore.PathFor(request.VersionsRoot),
                InstallationProfileCatalogStore.LockPath(request.VersionsRoot),
                InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot),
                InstallationActiveAttemptStore.ActivePath(request.VersionsRoot),
                InstallationUninstallFenceStore.PathFor(request.VersionsRoot)
            };
            protection.UnionWith(request.Members.SelectMany(m =>
                new[] { m.ProfilePath, m.StatePath, m.ConfigurationPath, m.PackagePath }));
            var owned = new HashSet<string>(InstallationProfileCatalogStore.Paths);
            foreach (var member in request.Members)
            {
                var profile = result.catalog.HoldProfile(member.ProfilePath);
                result.Parent(Path.GetDirectoryName(profile.PolicyPath)!);
                result.Parent(Path.GetDirectoryName(member.StatePath)!);
                result.Parent(Path.GetDirectoryName(member.ConfigurationPath)!);
                var configuration = ProfileConfigurationStore.Read(member.ConfigurationPath, profile.Scope, profile.PolicyPath);
                // The stored state version must match the configuration's current version at open,
                // and the same pairing is checked again on every RequireCurrent.
                Require(ProfileVersionStore.Read(member.StatePath, profile.Scope, profile.PolicyPath) == configuration.Current, "uninstall_draft_state");
                result.profiles.Add(profile);
                result.configs.Add(configuration);
                foreach (var path in new[]
                {
                    profile.PolicyPath, profile.IssuerPublicKeyPath, configuration.JournalPath,
                    profile.PolicyPath + ".use.lock", profile.PolicyPath + ".active-key", profile.PolicyPath + ".rotation-pending",
                    profile.PolicyPath + ".uninstall-pending", profile.PolicyPath + ".update-pending",
                    profile.PolicyPath + ".update-paused", profile.PolicyPath + ".update-resume-pending",
                    profile.PolicyPath + ".resume.sqlite"
                })
                {
                    InstallationProfileCatalogStore.PathValue(path); owned.Add(path);
                }
            }
            // Any policy-derived path that is also a protected catalog, attempt, fence or member
            // path, or the request document itself, would let one file stand for two roles, so the
            // lease refuses instead of holding it twice.
            Require(!owned.Any(protection.Contains) && !protection.Contains(documentPath) && !owned.Contains(documentPath), "uninstall_draft_alias");
            foreach (var item in result.profiles)
            {
                // The use lock is opened read-write with no sharing, so no other process can take
                // the same profile's use fence while this lease lives; policy and issuer key are
                // only read-shared.
                result.Hold(item.PolicyPath + ".use.lock", 4096, true);
                result.Hold(item.PolicyPath, 65_536);
                result.Hold(item.IssuerPublicKeyPath, 16_384);
            }
            // The use fence is marked active only after every per-profile lock and input is held,
            // so accessors that require it fail during a partial open.
            result.useHeld = true;
            result.RequireCurrent();
            return result;
        }
        catch
        {
            // Before the lease object exists the document stream is the only resource, so it is
            // closed directly; afterwards the lease disposes everything it collected in reverse
            // order.
            if (result is null) resume.Dispose(); else result.Dispose();
            throw;
        }
    }

    internal void RequireCurrent()
    {
        Require(!disposed && catalog is not null, "uninstall_draft_released");
        catalog!.RequireCurrent();
        InstallationActiveAttemptStore.RequireClearCore(Request.VersionsRoot);
        InstallationUninstallDraft.RequireRegistered(Request, catalog.Value);
        // Re-encoding the decoded request must give back exactly the bytes read at open; any drift
        // between the held document and the in-memory request aborts every later step.
        Require(InstallationUninstallDraft.Encode(Request).AsSpan().SequenceEqual(document), "uninstall_draft_request_changed");
        foreach (var input in held)
        {
            // An empty held file, such as a fresh use lock, has no content to read back, so only
            // its handle being open and its length staying zero are checked.
            if (input.Bytes.Length == 0)
                Require(!input.File.SafeFileHandle.IsClosed && input.File.CanRead && input.File.Length == 0L, "uninstall_draft_use_changed");
            else BoundedFileReadback.RequireHeld(input.File, input.Bytes, input.Maximum);
        }
        foreach (var directory in directories) directory.RequireCurrentWindows();
        foreach (var parent in parents) WindowsPrivateDirectory.Validate(parent, Request.OwnerSid);
        // Profiles were added in the same order as Request.Members, so the same index pairs each
        // held profile with its member paths.
        for (var index = 0; index < profiles.Count; index++)
        {
            var profile = profiles[index];
            var member = Request.Members[index];
            UninstallBarrier.RequireClear(profile);
            foreach (var path in new[] { profile.PolicyPath + ".update-pending", profile.PolicyPath + ".rotation-pending", profile.PolicyPath + ".update-resume-pending" })
                Require(!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)!, Path.GetFileName(path)).Any(), "uninstall_draft_profile_pending");
            RotationBarrier.RequireClear(profile);
            var configuration = ProfileConfigurationStore.Read(member.ConfigurationPath, profile.Scope, profile.PolicyPath);
            Require(configuration == configs[index] && ProfileVersionStore.Read(member.StatePath, profile.Scope, profile.PolicyPath) == configuration.Current,
                "uninstall_draft_configuration_changed");
            using var issuer = profile.OpenIssuer();
            // The policy is re-verified against the issuer key on each check, and its digest must
            // still equal the one recorded in the configuration context.
            Require(PolicyVerifier.VerifyDocument(profile.ReadPolicy(), issuer, profile.Scope, "0.0.0").Item2 == configuration.Context.PolicySha256,
                "uninstall_draft_policy");
        }
    }

    /// <summary>
    /// Exposes only the already held full scope transactions for the core configuration/verifier phase. They cannot be
    /// changed through the public CLI object and are released only after this lease disposes its independent use locks.
    /// </summary>
    internal ProfileUpdateConfiguration[] ControlConfigurations() { RequireCurrent(); Require(useHeld, "uninstall_draft_use"); return [.. configs]; }

    /// <summary> Exposes the leased catalog only while its use fence is active; the catalog remains owned by this object. </summary>
    internal InstallationProfileCatalog InventoryCatalogWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("inventory_context_requires_native_windows");
        RequireCurrent(); Require(useHeld, "uninstall_draft_use"); return catalog!.Value;
    }

    /// <summary>
    /// Exposes the already-held catalog and exact currently-open private authorization prefixes needed by the core
    /// operation. Callers do not name these files; the streams are released only when this lease is disposed.
    /// </summary>
    internal FileStream[] ControlStreams()
    {
        RequireCurrent(); Require(useHeld, "uninstall_draft_use");
        // The wanted set uses the catalog store's path comparer, so stream names are matched by
        // the same rules as the catalog paths.
        var wanted = new HashSet<string>(profiles.SelectMany(p =>
            new[] { p.PolicyPath, p.IssuerPublicKeyPath, p.PolicyPath + ".use.lock" }), InstallationProfileCatalogStore.Paths);
        return catalog!.ControlStreams().Concat(held.Where(h => wanted.Contains(h.File.Name)).Select(h => h.File)).ToArray();
    }

    /// <summary>
    /// Produces the exact one-use roster scopes for the current catalog and authenticated Journal/CAS bundle.
    /// </summary>
    internal SourceIdentityRosterRequest[] IdentityRosterRequests() { RequireCurrent(); Require(useHeld, "uninstall_draft_use"); return InstallationUninstallIdentityInventory.Expected(Request, profiles, configs); }

    /// <summary>
    /// Rejects a caller-provided path whose global or syntactic object class overlaps audit authority, while leaving
    /// ordinary source/check paths independent so a mutable notice never changes request or receipt addresses.
    /// </summary>
    internal void RequireIdentityInputPaths(IEnumerable<string> paths)
    {
        RequireCurrent(); Require(useHeld, "uninstall_draft_use");
        InstallationUninstallIdentityInventory.RequireInputSeparation(paths, Request, profiles, configs);
    }

    /// <summary>
    /// Verifies exactly the scope's local roster for the current draft commitment.
    /// </summary>
    internal SourceIdentityRoster VerifyIdentityRoster(SourceScope scope, byte[] raw, string pin, DateTimeOffset now)
    {
        // A scope with no expected roster request, or more than one, is rejected before any proof
        // is verified.
        var request = IdentityRosterRequests().SingleOrDefault(r => r.Scope == scope);
        Require(request is not null, "identity_inventory_scope");
        var index = profiles.FindIndex(p => p.Scope == scope);
        using var issuer = profiles[index].OpenIssuer();
        var result = SourceIdentityRosterProof.Verify(raw, pin, issuer, request!, now);
        // The lease is checked again after verification so a change made during the proof is not
        // returned as valid.
        RequireCurrent();
        return result;
    }

    internal UninstallDraftObservation Create(UninstallDataInventoryObservation data)
    {
        RequireCurrent(); Require(useHeld, "uninstall_draft_use");
        var result = InstallationUninstallDraft.Create(Request, catalog!.Value, profiles, configs, data);
        // The draft is only returned if every held input is still unchanged after it was built.
        RequireCurrent(); return result;
    }

    public void Dispose()
    {
        // Dispose is idempotent; later calls do nothing, and RequireCurrent fails once disposed is
        // set.
        if (disposed) return; disposed = true;
        // Resources are released in reverse acquisition order, so the use locks and held files
        // close before the catalog lease and the parent directory leases they were opened under.
        for (var index = resources.Count - 1; index >= 0; index--) resources[index].Dispose();
    }

    sealed record Held(FileStream File, byte[] Bytes, int Maximum);
}
