/*
 * Validates and canonically encodes a request to inventory Windows uninstall identity state, then
 * holds every input file that the request names while it observes. The static class checks SHA-256
 * pins, the uniqueness of paths and scopes, and an exact byte round trip. It also derives the
 * roster requests expected from a draft and keeps input paths apart from installation-managed
 * files. HeldIdentityInventory.OpenWindows first holds the request file, then the draft, then each
 * roster, and then opens the native inventories, recording each resource for disposal. Observation
 * and cleanup-draft preparation recheck that everything is still current before and after they
 * produce output.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

public static class InstallationUninstallIdentityInventory
{
    public const string Protocol = "cylavan.uninstall-identity-inventory-request.v1";

    /// <summary>
    /// Delegates to the shared store check; the attribute lets flow analysis treat `ok` as true
    /// after a normal return.
    /// </summary>
    static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the lowercase hex form of a SHA-256 digest, so
    /// null, uppercase "A" or 63 characters fail.
    /// </summary>
    static bool Pin(string? p) => p is { Length: 64 } && p.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// All checks run before serializing, so every encoded request has passed them; Decode relies
    /// on this by re-encoding.
    /// </summary>
    public static byte[] EncodeRequest(UninstallIdentityInventoryRequest value)
    {
        Require(value is not null && value.Protocol == Protocol && Pin(value.DraftSha256)
            && value.Rosters is { Length: > 0 and <= 64 }, "identity_inventory_request");
        InstallationProfileCatalogStore.PathValue(value.DraftPath);
        // The set uses the store's path comparer and starts with the draft path, so a roster that
        // points at the draft file fails the duplicate check below.
        var paths = new HashSet<string>(InstallationProfileCatalogStore.Paths) { value.DraftPath };
        var scopes = new HashSet<SourceScope>();
        foreach (var roster in value.Rosters)
        {
            Require(roster is not null && roster.Scope is not null && Pin(roster.Sha256),
                "identity_inventory_input");
            roster.Scope.Validate();
            InstallationProfileCatalogStore.PathValue(roster.Path);
            // A repeated path or a repeated scope makes one Add return false, and either case
            // fails with the duplicate code.
            Require(paths.Add(roster.Path) && scopes.Add(roster.Scope), "identity_inventory_input_duplicate");
        }
        var encoded = JsonSerializer.SerializeToUtf8Bytes(value, SourceIdentityRosterProof.Json);
        // The 1 MiB cap equals the bound Decode applies to raw bytes, so any request this method
        // encodes can be decoded.
        Require(encoded.Length <= 1_048_576,
            "identity_inventory_request_bound");
        return encoded;
    }

    /// <summary>
    /// Checks the size, the pin format and the lowercase SHA-256 match before any JSON is parsed.
    /// </summary>
    internal static UninstallIdentityInventoryRequest Decode(byte[] raw, string pin)
    {
        Require(raw is { Length: > 0 and <= 1_048_576 } && Pin(pin)
            && Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant() == pin,
            "identity_inventory_request_pin");
        var value = JsonSerializer.Deserialize<UninstallIdentityInventoryRequest>(raw,
            SourceIdentityRosterProof.Json) ?? throw new InvalidDataException("identity_inventory_request");
        // Re-encoding must reproduce the exact input bytes, so only the canonical form of a value
        // is accepted; this also reruns every structural check in EncodeRequest.
        Require(raw.AsSpan().SequenceEqual(EncodeRequest(value)), "identity_inventory_request_encoding");
        return value;
    }

    /// <summary>
    /// Profiles and configs are parallel lists, so index i of each describes draft member i, and
    /// each member yields one roster request.
    /// </summary>
    internal static SourceIdentityRosterRequest[] Expected(UninstallDraftRequest draft,
        IReadOnlyList<CylaVan.Windows.CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs)
    {
        // Called only for its validation; the encoded bytes are discarded.
        InstallationUninstallDraft.Encode(draft);
        Require(profiles.Count == draft.Members.Length && configs.Count == profiles.Count,
            "identity_inventory_members");
        var requests = new List<SourceIdentityRosterRequest>();
        for (var index = 0; index < profiles.Count; index++)
        {
            var profile = profiles[index];
            var configuration = configs[index];
            ProfileConfigurationStore.RequireValue(configuration);
            var update = configuration.Context;
            // The scope must agree in three places: the profile, the configuration's current
            // scope, and the scope rebuilt from the update context ids.
            Require(profile.Scope == configuration.Current.Scope && configuration.Current.PolicyPath == profile.PolicyPath
                && profile.Scope == new SourceScope(update.TenantId, update.ProjectId, update.CampaignId, update.SourceId),
                "identity_inventory_profile_scope");
            var request = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1",
                draft.UninstallId, draft.InstallationId, draft.CatalogSha256, profile.Scope,
                update.PolicySha256, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant());
            SourceIdentityRosterProof.Validate(request);
            requests.Add(request);
        }
        Require(requests.Select(r => r.Scope).Distinct().Count() == requests.Count,
            "identity_inventory_profile_duplicate");
        return requests.ToArray();
    }

    /// <summary>
    /// Requires the rosters to list exactly the expected scopes in the same order, so expected [A,
    /// B] against rosters [B, A] fails.
    /// </summary>
    internal static void RequireRosterOrder(UninstallIdentityInventoryRequest request,
        IReadOnlyList<SourceIdentityRosterRequest> expected)
    {
        EncodeRequest(request);
        Require(request.Rosters.Length == expected.Count
            && request.Rosters.Select(r => r.Scope).SequenceEqual(expected.Select(r => r.Scope)),
            "identity_inventory_roster_members");
    }

    internal static void RequireInputSeparation(IEnumerable<string> paths,
        UninstallDraftRequest request, IReadOnlyList<CylaVan.Windows.CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs)
    {
        var values = paths.ToArray();
        // Takes one to 65 paths, with no two equal under the store's path comparer.
        Require(values.Length is > 0 and <= 65
            && values.Distinct(InstallationProfileCatalogStore.Paths).Count() == values.Length,
            "identity_inventory_input_alias");
        // Collects the catalog, lock, attempt, fence and member files that an input path may not
        // equal.
        var protectedFiles = new HashSet<string>(InstallationProfileCatalogStore.Paths)
        {
            request.VersionsRoot, InstallationProfileCatalogStore.PathFor(request.VersionsRoot),
            InstallationProfileCatalogStore.LockPath(request.VersionsRoot),
            InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot),
            InstallationActiveAttemptStore.ActivePath(request.VersionsRoot),
            InstallationUninstallFenceStore.PathFor(request.VersionsRoot) };
        protectedFiles.UnionWith(request.Members.SelectMany(m => new[] { m.ProfilePath, m.StatePath,
            m.ConfigurationPath, m.PackagePath }));
        protectedFiles.UnionWith(profiles.SelectMany(p => new[] { p.PolicyPath, p.IssuerPublicKeyPath }));
        protectedFiles.UnionWith(configs.Select(c => c.JournalPath));
        // Matches the root itself or anything beneath it; the separator is appended after
        // trimming, so root "C:\v" does not match "C:\v2\x".
        static bool Inside(string p, string root) => InstallationProfileCatalogStore.Paths.Equals(p, root)
            || p.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        foreach (var value in values)
        {
            InstallationProfileCatalogStore.PathValue(value);
            Require(!protectedFiles.Contains(value), "identity_inventory_protected_input_alias");
            // Rejects every path under the versions root, not only the protected files listed
            // above.
            Require(!Inside(value, request.VersionsRoot), "identity_inventory_package_input_alias");
            // For a state path "s.db", inputs such as "s.db-wal", "s.db-shm" or "s.db.bak" are
            // rejected because they start with the path plus "-" or ".".
            foreach (var residue in request.Members.SelectMany(m => new[] { m.ProfilePath, m.StatePath,
                m.ConfigurationPath }).Concat(configs.Select(c => c.JournalPath)))
            {
                Require(!value.StartsWith(residue + ".", OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    && !value.StartsWith(residue + "-", OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal),
                    "identity_inventory_sqlite_control_input_alias");
            }
            foreach (var profile in profiles)
            {
                // Only the "." suffix is checked for policy paths, and then any path inside the
                // profile's source data directory is rejected.
                Require(!value.StartsWith(profile.PolicyPath + ".", OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal),
                    "identity_inventory_control_input_alias");
                Require(!Inside(value, CylaVan.Windows.UserStorage.SourceDirectoryFor(profile.Scope)),
                    "identity_inventory_data_input_alias");
            }
        }
    }

    /// <summary>
    /// The held inventory is disposed on return or on an exception, so every lease lives only for
    /// this call.
    /// </summary>
    public static byte[] PrepareCleanupDraftWindows(string requestPath, string requestSha256)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
        }

        using var held = HeldIdentityInventory.OpenWindows(requestPath, requestSha256);
        return held.PrepareCleanupDraftWindows();
    }

    /// <summary>
    /// Same lifetime as the cleanup path, but returns the encoded observation instead of a draft.
    /// </summary>
    public static byte[] InspectWindows(string requestPath, string requestSha256)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
        }

        using var held = HeldIdentityInventory.OpenWindows(requestPath, requestSha256);
        return held.ObserveWindows();
    }
}

/// <summary>
/// Owns every lease taken while inventorying; `held` records acquisition order so that Dispose can
/// release in reverse.
/// </summary>
sealed class HeldIdentityInventory : IDisposable
{
    /// <summary>
    /// These stay null until OpenWindows assigns them, and RequireCurrentWindows fails while the
    /// required ones are null.
    /// </summary>
    UninstallDraftLease? draft; NativeIdentitySnapshot? snapshot; NativeRotationOriginInventory? origins;
    NativeEnrollmentOriginInventory? enrollmentOrigins; NativeUninstallControlInventory? controls;
    NativeUninstallPackageInventory? packages; UninstallIdentityInventoryRequest? request;
    bool disposed; readonly List<IDisposable> held = [];
    readonly List<InputFile> inputs = [];
    readonly List<(InputFile File, UninstallIdentityRosterInput Input)> rosters = [];

    HeldIdentityInventory() { }
    static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
    /// <summary>
    /// The file goes into `held` for disposal and into `inputs` for the ownership and ACL rechecks.
    /// </summary>
    InputFile Hold(string path, string pin)
    {
        var file = InputFile.OpenWindows(path, pin); held.Add(file); inputs.Add(file); return file;
    }

    internal static HeldIdentityInventory OpenWindows(string requestPath, string requestSha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
        var value = new HeldIdentityInventory();
        try
        {
            // The request bytes are decoded from the held file, so the parsed value comes from the
            // same pinned bytes that stay held.
            var requestInput = value.Hold(requestPath, requestSha256);
            var request = InstallationUninstallIdentityInventory.Decode(requestInput.Bytes, requestSha256);
            value.request = request;
            // The request file may not also serve as the draft or as a roster input.
            Require(!InstallationProfileCatalogStore.Paths.Equals(requestPath, request.DraftPath)
                && !request.Rosters.Any(r => InstallationProfileCatalogStore.Paths.Equals(requestPath, r.Path)),
                "identity_inventory_wrapper_alias");
            // The draft file is held as a pinned input and is also opened separately as a lease.
            value.Hold(request.DraftPath, request.DraftSha256);
            value.draft = UninstallDraftLease.OpenWindows(request.DraftPath, request.DraftSha256);
            value.held.Add(value.draft);
            // Passes the roster paths together with the request path to the draft's input-path
            // check.
            value.draft.RequireIdentityInputPaths(request.Rosters.Select(r => r.Path).Append(requestPath));
            // Roster order is checked against the draft before any roster file is opened.
            InstallationUninstallIdentityInventory.RequireRosterOrder(request,
                value.draft.IdentityRosterRequests());
            foreach (var roster in request.Rosters)
            {
                value.rosters.Add((value.Hold(roster.Path, roster.Sha256), roster));
            }
            // Every held input, including the request and draft files, must satisfy the directory
            // and ACL rules for the draft's owner SID.
            foreach (var file in value.inputs)
            {
                file.RequireCurrentWindows(value.draft.Request.OwnerSid);
            }

            // Rosters are verified once before the snapshot is taken and again for each inventory,
            // so each inventory gets a set verified at the time it opens.
            value.VerifyRosters(DateTimeOffset.UtcNow);
            value.snapshot = NativeIdentitySnapshot.OpenWindows(false); value.held.Add(value.snapshot);
            value.origins = NativeRotationOriginInventory.OpenWindows(value.draft.Request, value.draft.Profiles,
                value.VerifyRosters(DateTimeOffset.UtcNow)); value.held.Add(value.origins);
            value.enrollmentOrigins = NativeEnrollmentOriginInventory.OpenWindows(value.draft.Request,
                value.draft.Profiles, value.VerifyRosters(DateTimeOffset.UtcNow));
            value.held.Add(value.enrollmentOrigins);
            value.controls = NativeUninstallControlInventory.OpenWindows(value.draft, value.origins,
                value.enrollmentOrigins);
            value.held.Add(value.controls);
            value.packages = NativeUninstallPackageInventory.OpenWindows(value.draft);
            value.held.Add(value.packages);
            // One full recheck after every resource is acquired and before the inventory is handed
            // out.
            value.RequireCurrentWindows();
            return value;
        }
        catch { value.Dispose(); throw; }
    }

    /// <summary>
    /// Each roster's bytes are verified by the draft against its scope and pin at `now`, in request
    /// order.
    /// </summary>
    SourceIdentityRoster[] VerifyRosters(DateTimeOffset now)
    {
        Require(draft is not null, "identity_inventory_released");
        return rosters.Select(r => draft.VerifyIdentityRoster(r.Input.Scope, r.File.Bytes, r.Input.Sha256, now)).ToArray();
    }

    /// <summary>
    /// The draft is checked first and last, so a change that happens during the checks in between
    /// is still detected; null inventories are skipped.
    /// </summary>
    void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
        Require(!disposed && draft is not null && snapshot is not null && request is not null, "identity_inventory_released");
        draft.RequireCurrent();
        foreach (var file in inputs) file.RequireCurrentWindows(draft.Request.OwnerSid);
        InstallationUninstallIdentityInventory.RequireRosterOrder(request!, draft.IdentityRosterRequests());
        VerifyRosters(DateTimeOffset.UtcNow);
        snapshot!.RequireCurrentWindows(); origins?.RequireCurrentWindows();
        enrollmentOrigins?.RequireCurrentWindows();
        controls?.RequireCurrentWindows(); packages?.RequireCurrentWindows(); draft.RequireCurrent();
    }

    internal byte[] ObserveWindows()
    {
        RequireCurrentWindows();
        // The identity observation is built from the snapshot's keys and certificates together
        // with freshly verified rosters.
        var identity = IdentityInventoryReconciliation.Observe(snapshot!.Keys, snapshot.Certificates,
            VerifyRosters(DateTimeOffset.UtcNow));
        CngKeyOwnerAclModel.RequireRosteredOwner(identity, draft!.Request.OwnerSid);
        var value = new UninstallIdentityInventoryObservation("cylavan.uninstall-identity-inventory-observation.v8",
            draft!.Request.InstallationId, draft.Request.UninstallId, draft.Request.CatalogSha256,
            identity, origins!.ObserveWindows(snapshot!.Keys),
            enrollmentOrigins!.ObserveWindows(snapshot.Keys),
            controls!.ObserveWindows(), packages!.ObserveWindows(), "NOT_GRANTED", "NOT_GRANTED");
        // Serialized with the same options and 1 MiB cap as requests, then everything is rechecked
        // before the bytes are returned.
        var encoded = JsonSerializer.SerializeToUtf8Bytes(value, SourceIdentityRosterProof.Json);
        Require(encoded.Length <= 1_048_576, "identity_inventory_output_bound");
        RequireCurrentWindows();
        return encoded;
    }

    /// <summary>
    /// The identity plan is built inside the data-scan callback, and RequireCurrentWindows is
    /// passed as the scan's second argument.
    /// </summary>
    internal byte[] PrepareCleanupDraftWindows()
    {
        RequireCurrentWindows();
        byte[]? output = null;
        InstallationUninstallDataInventory.ScanDraftWindows(draft!, data =>
        {
            // The observation is parsed back from its own encoded bytes, so the plan uses exactly
            // what ObserveWindows emits.
            var identity = JsonSerializer.Deserialize<UninstallIdentityInventoryObservation>(
                        ObserveWindows(), SourceIdentityRosterProof.Json)
                    ?? throw new InvalidDataException("full_cleanup_identity");
            var identityPlan = UninstallIdentityCleanupPlan.Create(identity, request!,
                VerifyRosters(DateTimeOffset.UtcNow), draft!.Request.OwnerSid);
            output = UninstallFullCleanupDraft.Encode(identity, data, draft.Create(data), identityPlan);
            RequireCurrentWindows();
        }, RequireCurrentWindows);
        RequireCurrentWindows();
        // If the scan never invokes the callback, `output` stays null and the method throws
        // instead of returning an empty draft.
        return output ?? throw new InvalidDataException("full_cleanup_draft_missing");
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Reverse order releases later resources before earlier ones, and held input files are
        // released here too.
        for (var i = held.Count - 1; i >= 0; i--) held[i].Dispose();
    }

    /// <summary>
    /// Reads a pinned file of at most 1 MiB while a lease on its parent directory is held, and
    /// keeps the bytes in memory.
    /// </summary>
    sealed class InputFile : IDisposable
    {
        readonly string path; readonly NativeDirectoryLease parent; readonly NativeInventoryFile file;
        internal readonly byte[] Bytes;
        InputFile(string path, NativeDirectoryLease parent, NativeInventoryFile file, byte[] bytes)
        { this.path = path; this.parent = parent; this.file = file; Bytes = bytes; }
        internal static InputFile OpenWindows(string path, string pin)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
            InstallationProfileCatalogStore.PathValue(path);
            // The parent lease is taken before the file is opened; if a later step fails, both the
            // file and the lease are released.
            var parent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(path)!]);
            NativeInventoryFile? file = null;
            try
            {
                file = NativeInventoryFile.OpenWindows(path, 1_048_576L, false);
                Require(file.Sha256 == pin, "identity_inventory_file_pin");
                using var memory = new MemoryStream(); file.CopyToMemoryWindows(memory);
                return new InputFile(path, parent, file, memory.ToArray());
            }
            catch { file?.Dispose(); parent.Dispose(); throw; }
        }
        /// <summary>
        /// The lease checks run both before and after the ACL reads, so a change in between is
        /// caught.
        /// </summary>
        internal void RequireCurrentWindows(string owner)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_inventory_requires_native_windows");
            parent.RequireCurrentWindows(); file.RequireCurrentWindows();
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(path)!, owner);
            var security = new FileInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access
                | System.Security.AccessControl.AccessControlSections.Owner);
            var rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .Cast<System.Security.AccessControl.FileSystemAccessRule>().ToArray();
            // The allowed SIDs are the owner, LocalSystem and the built-in Administrators group.
            var trusted = new HashSet<string>(StringComparer.Ordinal) { owner, "S-1-5-18", "S-1-5-32-544" };
            // Passes with an owner rule plus a SYSTEM rule, each allowing FullControl without
            // inheritance; adding a Users read rule fails it.
            Require((security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as
                    System.Security.Principal.SecurityIdentifier)?.Value == owner && security.AreAccessRulesCanonical
                && rules is { Length: > 0 and <= 3 } && rules.Any(r => ((System.Security.Principal.SecurityIdentifier)
                    r.IdentityReference).Value == owner)
                && rules.Select(r => r.IdentityReference.Value).Distinct().Count() == rules.Length
                && rules.All(r => r.AccessControlType == AccessControlType.Allow
                    && r.FileSystemRights == FileSystemRights.FullControl
                    && trusted.Contains(((System.Security.Principal.SecurityIdentifier)r.IdentityReference).Value)
                    && r.InheritanceFlags == System.Security.AccessControl.InheritanceFlags.None
                    && r.PropagationFlags == System.Security.AccessControl.PropagationFlags.None),
                "identity_inventory_file_owner_acl");
            // Rehashes the in-memory bytes against the file's hash, so later callers read the same
            // pinned content.
            Require(Convert.ToHexStringLower(SHA256.HashData(Bytes)) == file.Sha256,
                "identity_inventory_input_bytes_changed");
            parent.RequireCurrentWindows(); file.RequireCurrentWindows();
        }
        /// <summary>
        /// The file is released before its parent directory lease.
        /// </summary>
        public void Dispose() { file.Dispose(); parent.Dispose(); }
    }
}
