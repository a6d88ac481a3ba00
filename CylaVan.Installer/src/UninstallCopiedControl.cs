using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

// Duplicate of CopiedControlProfile.cs, whose member names the callers use; kept out of the build.
#if false
/// <summary>
/// One entry per registered member, carrying the profile as decoded from copied bytes with its
/// configuration, history and handoff receipts; the counts record how many resume, pause, rotation
/// and enrollment-origin files were checked for it.
/// </summary>
internal sealed record CopiedControlProfile(string OriginalProfilePath, CollectorProfile Profile, ProfileUpdateConfiguration Configuration, ProfileActivationReceipt[] History, ConfigurationHandoffReceipt[] ConfigurationHistory, int Resumes, int Pauses, int Rotations, int EnrollmentOrigins);
#endif
internal static class CopiedControlReplay
{
    /// <summary>
    /// Stricter than the policy options: unknown members, missing required parameters and nulls in
    /// non-nullable members all fail decoding instead of being ignored or defaulted.
    /// </summary>
    private static readonly JsonSerializerOptions ProfileJson = new(PolicyVerifier.JsonOptions)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 16,
    };

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    internal static CollectorProfile ProfileCore(byte[] raw, string originalPath)
    {
        var bytes = raw.Length;
        // An empty file or one over 32 KiB is rejected before parsing, matching the bound used
        // when the registered profile row is read.
        Require(bytes > 0 && bytes <= 32768, "copied_control_profile_bound");
        using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 16 });
        // Duplicate property names are rejected, so a second value for a field cannot silently
        // override the first during decoding.
        NoDuplicates(document.RootElement);
        InstallationProfileCatalogStore.PathValue(originalPath);
        // Registration remains in the original identity; every authority file
        // and update state is replayed from its bound copied-root location.
        return CollectorProfile.Decode(raw, originalPath, ProfileJson);
    }

    internal static byte[] DecryptOriginWindows(byte[] ciphertext, string profilePath, bool enrollment)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("copied_origin_requires_native_windows");
        InstallationProfileCatalogStore.PathValue(profilePath);
        var length = ciphertext.Length; Require(length > 0 && length <= 262144, "copied_origin_cipher_bound");
        // Bind the entropy to the profile directory (enrollment) or to the
        // profile path (rotation).
        var scoped = enrollment ? "ralbevia.enrollment-origin.v1\n" + Path.GetDirectoryName(profilePath) : profilePath;
        var entropy = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scoped));
        // CurrentUser scope means the copy only decrypts under the account that protected it; the
        // hashed entropy is cleared whether or not unprotect succeeds.
        try { return System.Security.Cryptography.ProtectedData.Unprotect(ciphertext, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(entropy); }
    }

    internal static CopiedControlProfile[] ReadCore(UninstallDraftRequest request, InventoryControlFile[] rows, Func<string, string> copiedPath, SourceIdentityRoster[] rosters, Func<byte[], string, bool, byte[]> decrypt, Action current)
    {
        // Between 1 and 4096 rows, and no path may repeat under the catalog path comparer, so
        // every later single-row lookup is unambiguous.
        Require(rows.Length > 0 && rows.Length <= 4096 && rows.Select(r => r.File.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() == rows.Length, "copied_control_unique_inputs");
        // Exactly one roster per member with distinct scopes; combined with the per-profile scope
        // lookup below, each profile is paired with one roster.
        Require(rosters.Length == request.Members.Length && rosters.Select(r => r.Request.Scope).Distinct().Count() == rosters.Length, "copied_control_roster_set");
        foreach (var roster in rosters) SourceIdentityRosterProof.Encode(roster);
        InventoryControlFile Exact(string path, string role)
        {
            // A path must appear in exactly one row; an absent row throws here, and
            // SingleOrDefault throws on duplicates, which the uniqueness check above already
            // excludes.
            var row = rows.SingleOrDefault(r => InstallationProfileCatalogStore.Paths.Equals(r.File.Path, path))
                      ?? throw new InvalidDataException("copied_control_role_binding");
            Require(row.Role == role && row.RemovalAuthorization == "NOT_GRANTED", "copied_control_role_binding");
            return row;
        }

        byte[] Bytes(InventoryControlFile row, int maximum)
        {
            Require(row.File.Bytes >= 0 && row.File.Bytes <= maximum, "copied_control_document_bound");
            // The callback runs before and after reading, so a caller can abort between files
            // while long replays are in progress.
            current();
            var path = copiedPath(row.File.Path);
            // Size is compared before reading so an oversized copy fails without loading it; the
            // length is rechecked on the bytes actually read along with the SHA-256.
            Require(new FileInfo(path).Length == row.File.Bytes, "copied_control_document_length");
            var raw = File.ReadAllBytes(path); Require(raw.Length == row.File.Bytes && UninstallPackagePhase.Hash(raw) == row.File.Sha256, "copied_control_document_digest"); current();
            return raw;
        }

        // The catalog is capped at 1 MiB (1 << 20) and must itself be an inventoried row marked as
        // not granting removal.
        var catalog = InstallationProfileCatalogStore.Decode(Bytes(Exact(InstallationProfileCatalogStore.PathFor(request.VersionsRoot), "INSTALLATION_CATALOG"), InstallationProfileCatalogStore.MaximumBytes), request.VersionsRoot, request.OwnerSid);
        InstallationUninstallDraft.RequireRegistered(request, catalog);
        CollectorProfile ProfileAt(InstalledCollectorContext member) => ProfileCore(Bytes(Exact(member.ProfilePath, "REGISTERED_PROFILE"), 32768), member.ProfilePath);
        var profiles = request.Members.Select(ProfileAt).ToArray();
        // Replay the core control comparisons on copied bytes.
        foreach (var expected in UninstallCoreControl.Expected(request, catalog, profiles))
        {
            var row = rows.SingleOrDefault(r => InstallationProfileCatalogStore.Paths.Equals(r.File.Path, expected.Path));
            // An expected file may be absent only when it keeps an opaque lock or is the active
            // key epoch; every other expected core file must be inventoried.
            if (row is null) { Require(expected.PreserveOpaqueLock || expected.Role == "ACTIVE_KEY_EPOCH", "copied_control_required_core"); continue; }
            Require(row.SemanticVerification == "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT"
                    && UninstallCoreControl.Match(expected, row) == "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT", "copied_control_core_semantics");
            // Profiles are read at the 32 KiB limit; other core files at 1 MiB.
            Bytes(row, expected.Role == "REGISTERED_PROFILE" ? 32768 : 1048576);
        }
        var result = new List<CopiedControlProfile>();
        for (var i = 0; i < profiles.Length; i++)
        {
            current();
            var member = request.Members[i]; var profile = profiles[i];
            var roster = rosters.Where(r => r.Request.Scope == profile.Scope).ToArray();
            Require(roster.Length == 1, "copied_control_roster_scope");
            var state = Exact(member.StatePath, "PROFILE_VERSION_STATE");
            var config = Exact(member.ConfigurationPath, "PROFILE_CONFIGURATION");
            Require(state.SemanticVerification == "CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT"
                    && config.SemanticVerification == "CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT"
                    && state.Scopes.SequenceEqual([profile.Scope]) && config.Scopes.SequenceEqual([profile.Scope]), "copied_control_profile_history_scope");
            var configuration = ProfileConfigurationStore.Read(copiedPath(member.ConfigurationPath), profile.Scope, profile.PolicyPath);
            // The roster must show the source as revoked and its request must match this
            // uninstall, catalog, scope, policy hash, source key and lowercased certificate hash
            // field by field.
            Require(roster[0].SourceRevoked && roster[0].Request == new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", request.UninstallId, request.InstallationId, request.CatalogSha256, profile.Scope, configuration.Context.PolicySha256, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant()), "copied_control_roster_binding");
            // The version state and the configuration must agree on the current version before
            // either history is trusted.
            Require(ProfileVersionStore.Read(copiedPath(member.StatePath), profile.Scope, profile.PolicyPath) == configuration.Current, "copied_control_state_config");
            var history = ProfileVersionStore.ReadCleanupHistory(copiedPath(member.StatePath), configuration.Current);
            var receipts = ProfileConfigurationStore.ReadCleanupHistory(copiedPath(member.ConfigurationPath), configuration);
            UninstallProfileHistory.RequireComplete(configuration, history, receipts);
            var issuer = Exact(profile.IssuerPublicKeyPath, "P1_ISSUER"); var policy = Exact(profile.PolicyPath, "P1_POLICY");
            Require(issuer.Scopes.Contains(profile.Scope) && policy.Scopes.Contains(profile.Scope) && issuer.SemanticVerification == "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT" && policy.SemanticVerification == "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT", "copied_control_policy_scope");
            Bytes(issuer, 16384); Bytes(policy, 65536);
            // Signature checks use the verified copies, while the returned profile keeps the
            // original paths.
            var copiedProfile = profile with { IssuerPublicKeyPath = copiedPath(profile.IssuerPublicKeyPath), PolicyPath = copiedPath(profile.PolicyPath) };
            using var check = copiedProfile.OpenIssuer();
            // The policy hash must equal the one recorded in the configuration, so the copied
            // policy is the one the history refers to.
            Require(PolicyVerifier.VerifyDocument(copiedProfile.ReadPolicy(), check, profile.Scope, "0.0.0").Item2 == configuration.Context.PolicySha256, "copied_control_policy_history");
            var resumes = 0; var pauses = 0; var rotations = 0; var enrollments = 0;
            var used = rows.SingleOrDefault(r => InstallationProfileCatalogStore.Paths.Equals(r.File.Path, profile.PolicyPath + ".resume.sqlite"));
            if (used is not null)
            {
                Require(used.Role == "PROFILE_RESUME_SQLITE" && used.Scopes.SequenceEqual([profile.Scope]) && used.RemovalAuthorization == "NOT_GRANTED", "copied_control_resume_scope");
                Require(UninstallResumeHistory.Require(configuration, history, receipts, CaptureResumeAuditStore.ReadCleanupHistory(copiedPath(used.File.Path))) == used.SemanticVerification, "copied_control_resume_semantics"); resumes = 1;
            }
            var pause = rows.SingleOrDefault(r => InstallationProfileCatalogStore.Paths.Equals(r.File.Path, profile.PolicyPath + ".update-paused"));
            if (pause is not null)
            {
                Require(pause.SemanticVerification == "CURRENT_UPDATE_PAUSE_BOUND_TO_PROMOTION_NO_REMOVAL_GRANT" && UninstallResumeHistory.RequirePause(configuration, receipts, pause) == pause.SemanticVerification, "copied_control_pause_semantics");
                // The marker of the current promotion is compared byte for byte.
                var currentReceipt = receipts.Single(p => p.Current == configuration);
                Require(Bytes(pause, 16384).AsSpan().SequenceEqual(PauseMarkerStore.Encode(UninstallResumeHistory.Pause(currentReceipt))), "copied_control_pause_bytes"); pauses = 1;
            }
            var origins = new Dictionary<(Guid, string), RotationOriginValue>();
            var enrollmentValues = new List<EnrollmentOriginDecoded>();
            var copiedEnrollmentLock = false;
            foreach (var held in rows.Where(r => r.Scopes.Contains(profile.Scope) && r.Role is "HELD_ROTATION_ORIGIN" or "HELD_ENROLLMENT_ORIGIN"))
            {
                Require(held.Scopes.SequenceEqual([profile.Scope]) && held.SemanticVerification == "VERIFIED_BY_SIBLING_ORIGIN_HOLDER" && held.RemovalAuthorization == "NOT_GRANTED", "copied_control_origin_scope");
                var enrollment = held.Role == "HELD_ENROLLMENT_ORIGIN";
                var content = Bytes(held, 262144);
                // The enrollment lock is not encrypted, so it is not passed to decrypt.
                if (enrollment && EnrollmentOriginInventory.Name(Path.GetDirectoryName(member.ProfilePath), held.File.Path) == "lock")
                {
                    // The original lock must be zero bytes and appear only once.
                    Require(content.Length == 0 && !copiedEnrollmentLock, "copied_control_enrollment_lock");
                    copiedEnrollmentLock = true;
                    continue;
                }
                var plain = decrypt(content, member.ProfilePath, enrollment);
                try
                {
                    if (enrollment)
                    {
                        enrollmentValues.Add(EnrollmentOriginInventory.Inspect(plain, held.File.Path, member.ProfilePath, request.OwnerSid, profile, check, roster[0]));
                        enrollments++;
                        continue;
                    }
                    var origin = RotationOriginInventory.Inspect(plain, held.File.Path, member.ProfilePath, profile, roster[0]);
                    // Reject contradictory evidence for the same operation and outcome.
                    var identity = (origin.OperationId, origin.Outcome); if (origins.TryGetValue(identity, out var previous)) RotationOriginInventory.RequireReplay(previous, origin); origins[identity] = origin; rotations++;
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
            }
            // Enrollment records without the copied lock are rejected; a lock alone with no
            // records is allowed.
            Require(enrollmentValues.Count == 0 || copiedEnrollmentLock, "copied_control_enrollment_lock_missing");
            EnrollmentOriginInventory.RequireSet(enrollmentValues.ToArray());
            result.Add(new CopiedControlProfile(member.ProfilePath, profile, configuration, history, receipts, resumes, pauses, rotations, enrollments));
            current();
        }
        return result.ToArray();
    }

    /// <summary>
    /// Walks every nested object and array; names compare ordinally, so names differing only by
    /// case are distinct.
    /// </summary>
    internal static void NoDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name), "copied_control_duplicate_profile_field"); NoDuplicates(property.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) NoDuplicates(item);
    }
}
