/*
 * Puts either an uninstall draft lease or an uninstall evidence lease, the latter plain or fenced,
 * behind one inventory context. The static factories check native Windows and acquire or check the
 * lease. After that, every member first confirms the lease is still current and routes reads of
 * request, profiles, configurations, control streams and catalog to whichever lease is held.
 * Approved-file checks, trust capture, copied-history checks and fence bindings need fenced
 * evidence and otherwise throw InvalidDataException with a code. Core control checks build their
 * expectations once per context and tie P1 policy and issuer files to the live profiles' signed
 * policy hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
namespace CylaVan.Installer;

/// <summary>
/// Exactly one of draft or evidence is set by the private constructors, and fenced can only be true
/// alongside evidence; members test draft first and otherwise dereference evidence with the
/// null-forgiving operator.
/// </summary>
internal sealed class NativeUninstallInventoryContext
{
    private readonly UninstallDraftLease? draft;
    private readonly UninstallEvidenceLease? evidence;
    private readonly bool fenced;
    /// <summary>
    /// Built on the first core-control check and reused after that, with
    /// InstallationProfileCatalogStore.Paths as the key comparer so lookups follow that path
    /// equality rather than ordinal string equality.
    /// </summary>
    private Dictionary<string, CoreControlExpectation>? coreExpectations;
    private NativeUninstallInventoryContext(UninstallDraftLease draft)
    { this.draft = draft; }
    private NativeUninstallInventoryContext(UninstallEvidenceLease evidence, bool fenced = false)
    {
        this.evidence = evidence;
        this.fenced = fenced;
    }
    /// <summary>
    /// Unlike the evidence factories, no use is acquired here; the draft only has to be current
    /// when the context is made.
    /// </summary>
    internal static NativeUninstallInventoryContext FromDraftWindows(
        UninstallDraftLease draft)
    {
        Windows();
        draft.RequireCurrent();
        // Touch the retained-runtime seal before exposing the read-only
        // IO-1 draft/control context to inventory and precondition checks.
        IReadOnlyList<CollectorProfile> retained = draft.Profiles;
        return new NativeUninstallInventoryContext(draft);
    }
    internal static NativeUninstallInventoryContext FromEvidenceWindows(
        UninstallEvidenceLease evidence)
    {
        Windows();
        // The acquisition runs before construction, so a failed acquisition throws and no context
        // is returned.
        evidence.AcquireInventoryUseWindows();
        NativeUninstallInventoryContext context = new(evidence);
        return context;
    }
    internal static NativeUninstallInventoryContext FromFencedEvidenceWindows(
        UninstallEvidenceLease evidence)
    {
        Windows();
        // The true flag makes RequireCurrent ask for the fenced inventory phase and opens the
        // operations that need fenced evidence.
        evidence.AcquireFencedInventoryUseWindows();
        return new NativeUninstallInventoryContext(evidence, true);
    }

    /// <summary>
    /// The file must occur exactly once across every session file of every approved profile; both
    /// zero and duplicate occurrences throw, with matching done by == on InventoryDataFile.
    /// </summary>
    internal void RequireApprovedDataFileWindows(InventoryDataFile file)
    {
        // Checking currency before and after the lookup means a lease that lapses during the scan
        // still fails the call.
        RequireCurrent();
        if (!fenced || evidence is null)
            throw new InvalidDataException("data_removal_fenced_evidence_required");
        int matches = evidence.ApprovedInventoryWindows().Item2
            .Data.Profiles
            .SelectMany(p => p.Sessions).SelectMany(s => s.Files)
            .Count(f => f == file);
        if (matches != 1)
            throw new InvalidDataException(
                "data_removal_approved_file_required");
        // No removal capability is minted here.
        RequireCurrent();
    }
    /// <summary>
    /// This applies the same one-match rule over the files and archives of the approved current
    /// packages; a file listed both as a file and as an archive counts twice and is rejected.
    /// </summary>
    internal void RequireApprovedPackageFileWindows(InventoryDataFile file)
    {
        RequireCurrent();
        if (!fenced || evidence is null)
            throw new InvalidDataException("package_removal_fenced_evidence_required");
        int matches = evidence.ApprovedInventoryWindows().Item2.Identity.Packages
            .CurrentPackages
            .SelectMany(p => p.Files.Concat(p.Archives))
            .Count(f => f == file);
        if (matches != 1)
            throw new InvalidDataException(
                "package_removal_approved_file_required");
        RequireCurrent();
    }
    internal bool IsFenced => fenced;

    internal void VerifyCurrentJournalWindows(SourceScope scope)
    {
        RequireCurrent();
        // Draft contexts have no evidence, so signed-history checks are refused for them.
        if (evidence is null)
            throw new InvalidDataException(
                "signed_history_requires_actual_approval_evidence");
        evidence.VerifyCurrentJournalWindows(scope);
        RequireCurrent();
    }
    internal void VerifyHistoricalOperationWindows(
        ConfigurationHandoffReceipt promotion)
    {
        RequireCurrent();
        if (evidence is null)
            throw new InvalidDataException(
                "signed_history_requires_actual_approval_evidence");
        // The acceptance from this call is passed into the binding check below, so the two calls
        // must run in this order for the same scope and promotion.
        Ralbevia.Updates.HistoricalSignedUpdateAcceptance acceptance =
            evidence.VerifyHistoricalOperationWindows(
                promotion.Previous.Current.Scope,
                promotion.Previous.JournalPath, promotion.UpdateId,
                promotion.Previous.Context);
        evidence.RequireHistoricalBindingWindows(
            promotion.Previous.Current.Scope, promotion, acceptance);
        RequireCurrent();
    }

    internal InventoryFenceTransition[] FenceBindingsWindows()
    {
        RequireCurrent();
        // Only fenced contexts pass this guard, and they always hold evidence, which keeps the
        // dereference below from being null.
        if (!fenced)
            throw new InvalidDataException("inventory_context_not_fenced");
        return evidence!.InventoryFenceBindingsWindows();
    }

    private static void Windows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "inventory_context_requires_native_windows");
    }
    internal void RequireCurrent()
    {
        Windows();
        // Draft contexts check only the draft; evidence contexts check the inventory phase that
        // matches their fenced flag.
        if (draft is not null) { draft.RequireCurrent(); return; }
        evidence!.RequireInventoryPhaseWindows(fenced);
    }

    internal UninstallDraftRequest Request
    {
        get
        {
            RequireCurrent();
            if (draft is not null) return draft.Request;
            // A new draft-shaped request is built on each read, copying ids, versions root, owner
            // SID and catalog hash, and taking each member's runtime in member order.
            InstallationUninstallRequest r = evidence!.Request;
            return new UninstallDraftRequest(
                "cylavan.uninstall-draft-request.v1", r.UninstallId,
                r.InstallationId, r.VersionsRoot, r.OwnerSid, r.CatalogSha256,
                r.Members.Select(m => m.Runtime).ToArray());
        }
    }
    internal IReadOnlyList<CollectorProfile> Profiles
    {
        get
        {
            RequireCurrent();
            if (draft is null)
            {
                IReadOnlyList<CollectorProfile> sealedProfiles =
                    evidence!.InventoryProfilesWindows();
                return sealedProfiles;
            }
            return draft.Profiles;
        }
    }
    internal ProfileUpdateConfiguration[] ControlConfigurations()
    {
        RequireCurrent();
        // VerifyCoreControlWindows indexes this array by profile position, so its order has to
        // match Profiles.
        if (draft is null) return evidence!.InventoryConfigurationsWindows();
        return draft.ControlConfigurations();
    }
    internal FileStream[] ControlStreams()
    {
        RequireCurrent();
        if (draft is null) return evidence!.InventoryControlStreamsWindows();
        return draft.ControlStreams();
    }

    // ------------------------------------------------------------------
    // IO-3b: core control files. Current signed content is bound to the
    // live installation; no decision grants removal.
    // ------------------------------------------------------------------
    internal string? VerifyCoreControlWindows(InventoryControlFile file)
    {
        // Roles outside these nine return null before any lease check, and callers read null as
        // "not verified here".
        string role = file.Role;
        if (role is not ("INSTALLATION_CATALOG" or "INSTALLATION_CATALOG_LOCK"
            or "INSTALLATION_REGISTRY" or "REGISTERED_PROFILE"
            or "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK"
            or "ACTIVE_KEY_EPOCH" or "P1_POLICY" or "P1_ISSUER"))
            return null;
        RequireCurrent();
        InstallationProfileCatalog catalog =
            draft is not null ? draft.InventoryCatalogWindows()
            : evidence!.InventoryCatalogWindows();
        // With two profiles, Expected yields their catalog, registry and similar entries by path.
        // A later file whose path equals a key under the catalog path comparer is matched against
        // that entry, and its result string is returned.
        coreExpectations ??= UninstallCoreControl.Expected(
            Request, catalog, Profiles).ToDictionary(
            e => e.Path, InstallationProfileCatalogStore.Paths);
        coreExpectations.TryGetValue(file.File.Path, out CoreControlExpectation? expected);
        if (expected is not null)
        {
            string evidenceValue = UninstallCoreControl.Match(expected, file);
            RequireCurrent();
            return evidenceValue;
        }
        // Other core roles whose path has no expectation also return null; only P1 policy and
        // issuer files go on to the control plan.
        if (role is not ("P1_POLICY" or "P1_ISSUER")) return null;
        ProfileUpdateConfiguration[] configurations = ControlConfigurations();
        IReadOnlyList<CollectorProfile> profiles = Profiles;
        // Single throws when the planned bindings hold no entry, or more than one, for this path.
        InventoryControlBinding binding = UninstallControlInventory.Plan(
            Request, profiles, configurations.Select(c => c.JournalPath).ToArray())
            .Single(b => InstallationProfileCatalogStore.Paths.Equals(
                b.Path, file.File.Path));
        // The row has to repeat the planned role and the planned scopes in the same order, and
        // must carry NOT_GRANTED.
        if (binding.Role != file.Role ||
            !binding.Scopes.AsSpan().SequenceEqual(file.Scopes) ||
            file.RemovalAuthorization != "NOT_GRANTED")
            throw new InvalidDataException("core_control_binding");
        foreach (SourceScope scope in binding.Scopes)
        {
            // Each bound scope must belong to exactly one profile, and that profile's index also
            // selects its configuration.
            int index = Enumerable.Range(0, profiles.Count)
                .Single(i => profiles[i].Scope == scope);
            CollectorProfile profile = profiles[index];
            using ECDsa key = profile.OpenIssuer();
            // The policy hash returned by verifying the profile's policy under its issuer key has
            // to equal the hash the configuration context records.
            if (PolicyVerifier.VerifyDocument(profile.ReadPolicy(), key,
                    scope, "0.0.0").Item2 !=
                configurations[index].Context.PolicySha256)
                throw new InvalidDataException("core_control_policy");
        }
        RequireCurrent();
        return "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT";
    }

    internal NativeTrustSource[] TrustCaptureSourcesWindows()
    {
        RequireCurrent();
        if (!fenced || evidence is null)
            throw new InvalidDataException(
                "trust_capture_actual_fenced_evidence_required");
        NativeTrustSource[] result = evidence.TrustCaptureSourcesWindows();
        RequireCurrent();
        return result;
    }
    internal void VerifyCopiedCapturedTrustWindows(
        Func<string, string> copiedPath, InventoryControlFile[] rows,
        SourceIdentityRoster[] rosters, NativeControlTrustCapture trust)
    {
        RequireCurrent();
        if (!fenced || evidence is null)
            throw new InvalidDataException(
                "trust_capture_actual_fenced_evidence_required");
        evidence.VerifyCopiedCapturedTrustWindows(
            copiedPath, rows, rosters, trust);
        RequireCurrent();
    }

    // ------------------------------------------------------------------
    // IO-3b: verify copied control history.
    // ------------------------------------------------------------------
    internal int VerifyCopiedControlHistoryWindows(
        Func<string, string> copiedPath,
        InventoryControlFile[] rows, SourceIdentityRoster[] rosters)
    {
        RequireCurrent();
        if (!fenced || evidence is null)
            throw new InvalidDataException(
                "control_recovery_actual_fenced_history_required");
        int accepted = evidence.VerifyCopiedControlHistoryWindows(
            copiedPath, rows, rosters);
        RequireCurrent();
        return accepted;
    }

    /// <summary>
    /// The roster's scope selects the expected request. Evidence contexts try the renewed-roster
    /// path first; draft contexts, or a failed try, fall back to proof verification with the
    /// profile's issuer key and the input's stated SHA-256.
    /// </summary>
    internal SourceIdentityRoster VerifyRoster(
        UninstallIdentityRosterInput input, byte[] raw, DateTimeOffset now)
    {
        RequireCurrent();
        IReadOnlyList<CollectorProfile> profiles = Profiles;
        SourceIdentityRosterRequest[] expected =
            InstallationUninstallIdentityInventory.Expected(
                Request, profiles, ControlConfigurations());
        // The same index then picks profiles[index], so Expected has to list scopes in profile
        // order.
        int index = Array.FindIndex(expected, r => r.Scope == input.Scope);
        if (index < 0) throw new InvalidDataException("identity_inventory_scope");
        if (evidence is not null &&
            evidence.TryVerifyRenewedRosterWindows(
                input, raw, expected[index], now, out SourceIdentityRoster renewed))
        {
            RequireCurrent();
            return renewed;
        }
        using ECDsa key = profiles[index].OpenIssuer();
        SourceIdentityRoster verified = SourceIdentityRosterProof.Verify(
            raw, input.Sha256, key, expected[index], now);
        RequireCurrent();
        return verified;
    }
    internal void RequireIdentityInputPaths(params string[] paths)
    {
        RequireCurrent();
        // The separation rule from the request, profiles and configurations applies to both lease
        // kinds; evidence contexts add their own input checks on the same paths.
        InstallationUninstallIdentityInventory.RequireInputSeparation(
            paths, Request, Profiles, ControlConfigurations());
        evidence?.RequireAdditionalInventoryInputsWindows(paths);
    }
}
