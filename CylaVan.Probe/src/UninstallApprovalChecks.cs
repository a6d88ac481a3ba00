/*
 * Builds a two-profile installation under a fresh temporary directory and signs one uninstall
 * approval per profile with a P-256 release key. It checks that verification accepts the genuine
 * documents and rejects each single-field or byte-level change. The first loop writes each
 * profile's policy, profile file, acceptance journal and configuration store, then both are
 * registered in a catalog. The second loop builds the approvals, cleanup and revocation documents
 * and request members, and profile 0 also carries the rejection cases. The assembled uninstall
 * request is then round-tripped and attacked, optional suites run on the shared `Check`/`Throws`
 * helpers, stores and marker files are re-checked as unchanged, and a flag-selected summary is
 * returned before the directory is deleted.
 */
using System.Collections.Immutable;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

/// <summary>
/// Stateless holder; all state lives in locals of `Run`, so separate calls share nothing but the
/// system temporary directory.
/// </summary>
internal static class UninstallApprovalChecks
{
    /// <summary>
    /// Each flag switches on one optional suite, and several flags can be set together. The flags
    /// also pick which summary object is returned, using the fixed order of the `if` chain at the
    /// end. `consume`, when given, receives the valid request, catalog, profiles, configurations
    /// and the same `now`, and it also switches the cleanup and revocation documents to their
    /// signed canonical forms. Any failed check throws a plain `Exception` whose message is the
    /// check label.
    /// </summary>
    public static object Run(
        bool evidence = false,
        bool fence = false,
        bool profileFences = false,
        bool cleanupManifest = false,
        bool draft = false,
        bool identityBinding = false,
        bool fullDraft = false,
        bool cleanupAdmission = false,
        bool inventoryAdmission = false,
        bool currentInventory = false,
        Action<
            InstallationUninstallRequest,
            InstallationProfileCatalog,
            CollectorProfile[],
            ProfileUpdateConfiguration[],
            DateTimeOffset> consume = null)
    {
        // Labels of passed checks, in execution order; the optional suites append here too, and
        // the list is returned as `Checks`.
        var checks = new List<string>();
        // A failing assertion throws at once, so the run stops at the first failure and its label
        // is never added to the list.
        void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only when `run` throws one of the four listed exception types. An exception of
        // any other type does not match the filter and escapes unchanged, and a normal return is
        // turned into a failure. So a `NullReferenceException` from an unguarded null aborts the
        // run instead of counting as a denial.
        void Throws(Action run, string label)
        {
            try { run(); }
            catch (Exception exception) when (
                exception is ContractException or IOException or InvalidDataException or JsonException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }
        // Lowercase hex SHA-256, always 64 characters; every pin compared here (approval, cleanup,
        // revocation, profile file) is produced this way.
        static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        // A new GUID per run keeps concurrent runs apart; everything created below lives under
        // this root and is removed recursively in `finally`.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-uninstall-approval-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // `key` is the release authority that signs approvals and journals, and its public key is
        // written to `release.der`. `issuer` signs policies and revocation receipts. `other` is
        // never written to any store and is used only where a rejection is expected.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            // Captured once so every validity window below is relative to the same instant. For
            // example, the approval runs from `now`-1 min to `now`+5 min, and the freshness checks
            // probe `now`+5 and `now`-2.
            var now = DateTimeOffset.UtcNow;
            // Tenant, project and campaign are shared, and each profile's scope gets its own
            // source GUID. The two profiles therefore differ in scope only by source, which is
            // what the foreign-profile and foreign-config cases rely on.
            var tenant = Guid.NewGuid(); var project = Guid.NewGuid(); var campaign = Guid.NewGuid();
            var uninstallId = Guid.NewGuid();
            var versions = Path.Combine(root, "versions");
            Directory.CreateDirectory(versions);
            var profiles = new List<CollectorProfile>();
            var configs = new List<ProfileUpdateConfiguration>();
            var registered = new List<RegisteredInstallationProfile>();
            var configPaths = new List<string>();
            // These bytes are only hashed and written to disk; `packageSha` feeds the update
            // context, the profile version and the approval, which must all agree.
            var packageBytes = "SYNTHETIC UNSIGNED PACKAGE NEVER INSTALLED"u8.ToArray();
            var packageSha = Hash(packageBytes);
            var packagePath = Path.Combine(root, "package.zip");
            var keyPath = Path.Combine(root, "release.der");
            File.WriteAllBytes(packagePath, packageBytes);
            File.WriteAllBytes(keyPath, key.ExportSubjectPublicKeyInfo());
            // One directory per ordinal ("0" and "1"), holding that profile's policy, issuer key,
            // profile file, journal, configuration and marker files.
            for (var ordinal = 0; ordinal < 2; ordinal++)
            {
                var directory = Path.Combine(root, ordinal.ToString());
                Directory.CreateDirectory(directory);
                var scope = new SourceScope(tenant, project, campaign, Guid.NewGuid());
                var profile = new CollectorProfile(
                    "ralbevia.synthetic-lab.v1", scope,
                    Path.Combine(directory, "policy.json"),
                    Path.Combine(directory, "issuer.pem"),
                    new string('a', 64), "source.key." + ordinal,
                    "https://localhost/v1/ingest/batches");
                // The policy window opens one minute before `now` and closes one hour after. When
                // any cleanup-related flag (or `currentInventory`) is set, all seven days are
                // allowed; otherwise only Monday is allowed.
                var policy = PolicyVerifier.Sign(new P1Policy(
                    scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1),
                    now.AddHours(1), now.AddHours(1), "Europe/Zagreb", 0, 24,
                    cleanupManifest || draft || fullDraft || cleanupAdmission || inventoryAdmission || currentInventory
                        ? Enum.GetValues<DayOfWeek>().ToArray().ToImmutableArray()
                        : new[] { DayOfWeek.Monday }.ToImmutableArray(),
                    "ralbevia.lab", new[] { "order.save" }.ToImmutableArray(),
                    Guid.NewGuid(), new string('b', 64), "P1"), issuer);
                File.WriteAllBytes(profile.PolicyPath,
                    JsonSerializer.SerializeToUtf8Bytes(policy, PolicyVerifier.JsonOptions));
                File.WriteAllText(profile.IssuerPublicKeyPath, issuer.ExportSubjectPublicKeyInfoPem());
                var profilePath = Path.Combine(directory, "profile.json");
                // The catalog entry below pins the SHA-256 of exactly these serialized bytes, so
                // the profile file must not be rewritten afterwards.
                var profileBytes = JsonSerializer.SerializeToUtf8Bytes(profile, PolicyVerifier.JsonOptions);
                File.WriteAllBytes(profilePath, profileBytes);
                // Reloads from disk and compares with record equality, so any field lost or
                // altered by the loader fails here before anything depends on `loaded`.
                var loaded = CollectorProfile.Load(profilePath);
                Check(loaded == profile,
                    "actual strict profile loader preserves fixture scope and identity " + ordinal);
                registered.Add(new(scope, profilePath, profile.PolicyPath, Hash(profileBytes)));
                profiles.Add(loaded);
                // Only the second tuple element, the policy digest, is kept; it becomes
                // `PolicySha256` in the context and later must match the approval's value.
                var policySha256 = PolicyVerifier.VerifyDocument(
                    profile.ReadPolicy(), issuer, scope, "0.0.0").Item2;
                // Version 1.0.0, sequence 11, ring "lab" and key ID "release.key" are repeated
                // verbatim in the approval below. `ReplaceApprovalDocument` changes each of these
                // in turn to show that a mismatch with this context is rejected.
                var context = new UpdateContext(
                    scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId,
                    policySha256, packageSha, new Version(1, 0, 0), 11, "lab",
                    "release.key", null);
                var journal = Path.Combine(directory, "acceptance.sqlite");
                // The journal is initialised with `key` before the configuration that points at it
                // is created.
                UpdateAcceptanceJournal.Initialize(journal, context, key);
                var profileVersion = new ProfileVersion(
                    "cylavan.profile-version.v1", scope, profile.PolicyPath,
                    packageSha, "1.0.0", 11, Path.Combine(versions, packageSha));
                // The configuration pins `key` through `PublicKeyPin`, which is why
                // `RequireCurrent` with `other` and a config carrying `other`'s pin are both
                // expected to fail.
                var configValue = new ProfileUpdateConfiguration(
                    "cylavan.update-configuration.v1", profileVersion, journal,
                    ProfileConfigurationStore.PublicKeyPin(key), context,
                    "CONFIGURED_CAPTURE_PAUSED");
                var configPath = Path.Combine(directory, "configuration.sqlite");
                // The callback passed here does nothing. The value read back from the store, not
                // `configValue`, is what the later checks use, and the final loop compares a fresh
                // read against it.
                ProfileConfigurationStore.InitializeNew(configPath, configValue, () => { });
                configs.Add(ProfileConfigurationStore.Read(configPath, scope, profile.PolicyPath));
                configPaths.Add(configPath);
                // Marker files whose exact contents are re-read at the end, to show that no
                // approval or verification step removed or changed per-profile data.
                File.WriteAllBytes(Path.Combine(directory, "queue-preserved"), "SYNTHETIC QUEUE"u8.ToArray());
                File.WriteAllBytes(Path.Combine(directory, "identity-preserved"), "SYNTHETIC IDENTITY"u8.ToArray());
            }
            // The catalog lists both registered profiles in ordinal order; dropping either one is
            // expected to make `RequireInstallation` and `RequireRegistered` fail.
            var catalog = new InstallationProfileCatalog(
                "cylavan.installation-profiles.v1", Guid.NewGuid(), versions,
                "S-1-5-21-1-2-3-1001", registered.ToArray());
            // The encoded catalog goes to the store path derived from `versions`. That same path
            // is later used as a forbidden alias for runtime state.
            var catalogBytes = InstallationProfileCatalogStore.Encode(catalog, versions, catalog.OwnerSid);
            File.WriteAllBytes(InstallationProfileCatalogStore.PathFor(versions), catalogBytes);
            var catalogPin = InstallationActiveAttemptStore.CatalogPin(catalog);
            // Second pass over the same two profiles, now that the catalog and its pin exist,
            // since every approval must carry `catalogPin`.
            var members = new List<UninstallProfileInput>();
            for (var ordinal = 0; ordinal < 2; ordinal++)
            {
                var profile = profiles[ordinal];
                var config = configs[ordinal];
                var directory = Path.GetDirectoryName(profile.PolicyPath)!;
                // The defaults are plain JSON of anonymous objects. When `consume` is supplied,
                // both are replaced by a canonical manifest and a signed receipt. Either way the
                // final bytes are hashed into the approval and the request member.
                byte[] cleanupBytes = JsonSerializer.SerializeToUtf8Bytes(
                    new { profile.Scope, RemoveData = true, RemoveIdentity = true });
                byte[] revocationBytes = JsonSerializer.SerializeToUtf8Bytes(
                    new { profile.Scope, profile.SourceKeyId, Revoked = true });
                if (consume is not null)
                {
                    // Inventory metadata names a directory that is never created, and its session
                    // list is empty.
                    var inventoryMetadata = new InventoryProfileData(
                        profile.Scope,
                        Path.Combine(directory, "synthetic-unprovisioned-source"),
                        "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION",
                        Array.Empty<InventoryDataSession>());
                    // The manifest restates the current configuration's policy, package, version,
                    // sequence, ring and key ID, plus the profile's source key and lowercased
                    // certificate digest.
                    var cleanupValue = new UninstallCleanupManifestDocument(
                        "cylavan.uninstall-cleanup-manifest.v1", catalog.InstallationId, uninstallId,
                        catalogPin, catalog.OwnerSid, profile.Scope,
                        config.Context.PolicySha256, config.Current.PackageSha256,
                        config.Current.Version, config.Context.LastSequence,
                        config.Context.Ring, config.Context.TrustedKeyId,
                        profile.SourceKeyId,
                        profile.ClientCertificateSha256.ToLowerInvariant(), inventoryMetadata,
                        "REMOVE_ALL_LOCAL_PROFILE_DATA",
                        "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY",
                        "REMOVE_MANAGED_INSTALLATION_AFTER_ALL_PROFILE_DATA_IDENTITIES_VERIFIED");
                    cleanupBytes = UninstallCleanupManifest.Encode(cleanupValue);
                    // The request embeds the hash of the encoded manifest, so `cleanupBytes` must
                    // be final before this line and the receipt is tied to that exact encoding.
                    var revocation = new SourceRevocationRequest(
                        "cylavan.source-revocation-request.v1", uninstallId,
                        catalog.InstallationId, catalogPin, profile.Scope,
                        config.Context.PolicySha256, profile.SourceKeyId,
                        profile.ClientCertificateSha256.ToLowerInvariant(), Hash(cleanupBytes));
                    // Signed with `issuer`, not `key`, so release and profile-issuer signatures
                    // come from distinct P-256 keys; the windows are `now`-2 min, `now`-1 min and
                    // `now`+10 min.
                    var receipt = SourceRevocationProof.Sign(new SourceRevocationReceipt(
                        "cylavan.source-revocation-receipt.v1", revocation, Guid.NewGuid(),
                        now.AddMinutes(-2), now.AddMinutes(-1), now.AddMinutes(10),
                        "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED"), issuer);
                    revocationBytes = SourceRevocationProof.EncodeSigned(receipt);
                }
                // Computed after the optional replacement, so the pins cover the bytes actually
                // written to `cleanupPath` and `revocationPath`.
                var cleanupPin = Hash(cleanupBytes);
                var revocationPin = Hash(revocationBytes);
                // Valid from `now`-1 min until `now`+5 min; the context values must match `config`
                // and the pins must match this member's files.
                var value = new UninstallApprovalDocument(
                    "cylavan.uninstall-approval.v1", Guid.NewGuid(),
                    catalog.InstallationId, catalogPin, uninstallId, profile.Scope,
                    config.Context.PolicySha256, packageSha, "1.0.0", 11,
                    "lab", "release.key", profile.SourceKeyId,
                    profile.ClientCertificateSha256, cleanupPin, revocationPin,
                    "REMOVE_ALL_LOCAL_PROFILE_DATA",
                    "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY",
                    now.AddMinutes(-1), now.AddMinutes(5));
                var raw = SignedUninstallApproval.Encode(value);
                // IEEE P1363 format for P-256 is exactly 64 bytes (32-byte r followed by 32-byte
                // s), which is why a 63-byte signature is one of the rejection cases.
                var signature = key.SignData(raw, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                // All four steps must succeed for each profile before the assertion: signature and
                // profile/config binding, catalog, operation pins, and a fresh read of the durable
                // configuration.
                var verified = SignedUninstallApproval.Verify(
                    raw, signature, key, profile, config, now);
                verified.RequireInstallation(catalog);
                verified.RequireOperation(uninstallId, cleanupPin, revocationPin);
                verified.RequireCurrent(
                    profile, ProfileConfigurationStore.Read(configPaths[ordinal], profile.Scope, profile.PolicyPath),
                    key, now);
                // Besides digest identity, this asserts that a verified approval reports
                // `NOT_GRANTED` for data deletion, identity removal and capture.
                Check(verified.ApprovalSha256 == Hash(raw)
                    && verified.DataDeletionAuthorization == "NOT_GRANTED"
                    && verified.IdentityRemovalAuthorization == "NOT_GRANTED"
                    && verified.CaptureAuthorization == "NOT_GRANTED",
                    "actual P256 uninstall intent binds current config and grants no destructive authority " + ordinal);
                // Rejection cases run only once, against profile 0; profile 1 and its
                // configuration serve as the foreign counterparts.
                if (ordinal == 0)
                {
                    // Flipping the caller's arrays after `Verify` must leave `ApprovalSha256`
                    // equal to the hash of the original body. Both arrays are restored before any
                    // later case, because those cases and the files written below need the valid
                    // pair.
                    var savedRaw = raw.ToArray();
                    var savedSignature = signature.ToArray();
                    raw[0] ^= 1;
                    signature[0] ^= 1;
                    verified.RequireFresh(now);
                    Check(verified.ApprovalSha256 == Hash(savedRaw),
                        "verified uninstall intent owns independent immutable body and signature snapshots");
                    savedRaw.CopyTo(raw, 0);
                    savedSignature.CopyTo(signature, 0);
                    // Corrupts a copy so `signature` itself stays valid for the cases that follow.
                    var corrupt = signature.ToArray(); corrupt[0] ^= 1;
                    Throws(() => SignedUninstallApproval.Verify(raw, corrupt, key, profile, config, now), "modified detached uninstall signature denied");
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, other, profile, config, now), "untrusted signing key denied");
                    // Trailing space plus a fresh valid signature by `key`: the signature checks
                    // out, so only the byte-form check can reject it.
                    byte[] spaced = [.. raw, 0x20];
                    Throws(() => SignedUninstallApproval.Verify(
                        spaced,
                        key.SignData(spaced, HashAlgorithmName.SHA256,
                            DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                        key, profile, config, now),
                        "valid signature on noncanonical intent denied");
                    // Replaces the final character of the body with an extra boolean property,
                    // then signs the result validly. Rejection must therefore come from the closed
                    // field set, not from the signature.
                    byte[] unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw)[..^1] + ",\"DeleteNow\":true}");
                    Throws(() => SignedUninstallApproval.Verify(
                        unknown,
                        key.SignData(unknown, HashAlgorithmName.SHA256,
                            DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                        key, profile, config, now),
                        "signed unknown destructive switch denied");
                    // 65,537 zero bytes paired with the original signature; the label places this
                    // rejection before any cryptographic work.
                    Throws(() => SignedUninstallApproval.Verify(
                        new byte[65537], signature,
                        key, profile, config, now),
                        "oversized uninstall intent denied before crypto");
                    Throws(() => SignedUninstallApproval.Verify(raw, new byte[63], key, profile, config, now), "short detached signature denied");
                    // Each `with` copy changes one field of the valid value and expects `Encode`
                    // itself to throw, so none of these ever reach signing.
                    Throws(() => SignedUninstallApproval.Encode(value with { Scope = null! }), "null uninstall source scope denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { UninstallId = Guid.Empty }), "empty shared operation denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { Version = "01.0.0" }), "noncanonical current version denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { Version = "1.0" }), "two-component version cannot represent installed profile version");
                    Throws(() => SignedUninstallApproval.Encode(value with { Version = "1.0.0.0" }), "four-component version cannot represent installed profile version");
                    Throws(() => SignedUninstallApproval.Encode(value with { LastSequence = -1 }), "negative current sequence denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { DataDisposition = "KEEP_DATA" }), "preserve-data shortcut cannot satisfy final uninstall intent");
                    Throws(() => SignedUninstallApproval.Encode(value with { IdentityDisposition = "KEEP_KEY" }), "identity retention shortcut denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { CleanupManifestSha256 = new string('A', 64) }), "noncanonical cleanup digest denied");
                    Throws(() => SignedUninstallApproval.Encode(value with { SourceKeyId = "bad key" }), "malformed source identity denied");
                    // Two days out, well past the 24-hour horizon named in the label.
                    Throws(() => SignedUninstallApproval.Encode(value with { ExpiresAt = now.AddDays(2) }), "uninstall approval horizon beyond24 hours denied");
                    // `ExpiresAt` is `now`+5 min, so being rejected exactly at that instant means
                    // the window is treated as exclusive at its end.
                    Throws(() => verified.RequireFresh(now.AddMinutes(5)), "expiry at exact endpoint denied");
                    // Two minutes before `now` falls before `NotBefore` (`now`-1 min).
                    Throws(() => verified.RequireFresh(now.AddMinutes(-2)), "not-yet-valid approval denied");
                    // `ToOffset` keeps the same instant but carries a +1 h offset, so only the
                    // offset can cause rejection.
                    Throws(() => verified.RequireFresh(now.ToOffset(TimeSpan.FromHours(1))), "non-UTC freshness input denied");
                    Throws(() => verified.RequireCurrent(profile, config, other, now), "another current release authority denied");
                    // Valid body and signature, but a different profile or configuration is passed
                    // to `Verify`; each case changes exactly one binding input.
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profiles[1], config, now), "different profile cannot consume signed source intent");
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profile with { SourceKeyId = "rotated.key" }, config, now), "changed source key identity denied");
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profile with { ClientCertificateSha256 = new string('c', 64) }, config, now), "changed certificate identity denied");
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profile, config with { ReleaseKeySha256 = ProfileConfigurationStore.PublicKeyPin(other) }, now), "signed key must match actual configuration release pin");
                    // Identical configuration except for a rollback approval digest in the
                    // context.
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profile, config with { Context = config.Context with { RollbackApprovalSha256 = new string('a', 64) } }, now), "temporary rollback context cannot authorize uninstall intent");
                    Throws(() => SignedUninstallApproval.Verify(raw, signature, key, profile, config with { Current = config.Current with { Scope = null! } }, now), "null current configuration scope denied before comparison");
                    // Using profile 1's configuration against profile 0's approval must fail.
                    Throws(() => verified.RequireCurrent(profile, configs[1], key, now), "foreign durable configuration denied");
                    Throws(() => verified.RequireInstallation(null!), "null actual installation denied");
                    Throws(() => verified.RequireInstallation(catalog with { InstallationId = Guid.NewGuid() }), "another installation denied");
                    // The same installation ID with only the first registered profile listed.
                    Throws(() => verified.RequireInstallation(catalog with { Profiles = [registered[0]] }), "changed registered roster denied");
                    // Each case swaps exactly one of the three operation pins.
                    Throws(() => verified.RequireOperation(Guid.NewGuid(), cleanupPin, revocationPin), "different uninstall transaction denied");
                    Throws(() => verified.RequireOperation(uninstallId, new string('d', 64), revocationPin), "different cleanup plan denied");
                    Throws(() => verified.RequireOperation(uninstallId, cleanupPin, new string('e', 64)), "different revocation receipt denied");
                    // Re-encodes and re-signs with the trusted `key`, so the signature is always
                    // valid and rejection can only come from comparing the signed fields with
                    // `profile` and `config`.
                    void ReplaceApprovalDocument(UninstallApprovalDocument replacement, string label)
                    {
                        var changed = SignedUninstallApproval.Encode(replacement);
                        Throws(() => SignedUninstallApproval.Verify(
                            changed,
                            key.SignData(changed, HashAlgorithmName.SHA256,
                                DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                            key, profile, config, now), label);
                    }
                    // The policy, package, version, sequence, ring and key-ID cases each
                    // contradict one value set in the `UpdateContext` built in the first loop.
                    ReplaceApprovalDocument(value with { PolicySha256 = new string('c', 64) }, "signed changed P1 policy cannot substitute current policy");
                    ReplaceApprovalDocument(value with { PackageSha256 = new string('d', 64) }, "signed changed current package denied");
                    ReplaceApprovalDocument(value with { Version = "2.0.0" }, "signed changed current version denied");
                    ReplaceApprovalDocument(value with { LastSequence = 12 }, "signed changed current sequence denied");
                    ReplaceApprovalDocument(value with { Ring = "pilot" }, "signed changed rollout ring denied");
                    ReplaceApprovalDocument(value with { TrustedKeyId = "other.key" }, "signed changed release key ID denied");
                }
                // Written after the rejection cases, so profile 0's files hold the restored
                // original `raw` and `signature`.
                var approvalPath = Path.Combine(directory, "uninstall-approval.json");
                var signaturePath = Path.Combine(directory, "uninstall-approval.sig");
                var cleanupPath = Path.Combine(directory, "cleanup-manifest.json");
                var revocationPath = Path.Combine(directory, "revocation.json");
                File.WriteAllBytes(approvalPath, raw);
                File.WriteAllBytes(signaturePath, signature);
                File.WriteAllBytes(cleanupPath, cleanupBytes);
                File.WriteAllBytes(revocationPath, revocationBytes);
                // Reuses the registered profile path, the shared `versions` directory, the package
                // path, the catalog owner and the configuration path; `state.sqlite` is only named
                // here and not created.
                var runtime = new InstalledCollectorContext(
                    registered[ordinal].ProfilePath,
                    Path.Combine(directory, "state.sqlite"),
                    versions, packagePath, catalog.OwnerSid,
                    new string('a', 64), configPaths[ordinal]);
                // The member carries the approval digest and both document pins computed above, so
                // the request restates everything the approval was checked against.
                members.Add(new(runtime, keyPath, approvalPath, Hash(raw), signaturePath,
                    cleanupPath, cleanupPin, revocationPath, revocationPin));
            }
            var request = new InstallationUninstallRequest(
                "cylavan.uninstall-request.v1", uninstallId, catalog.InstallationId,
                versions, catalog.OwnerSid, catalogPin, members.ToArray());
            // `Decode` is given the hash of the exact encoded bytes, and `RequireRegistered` then
            // matches the decoded members against the catalog roster.
            var encoded = InstallationUninstall.Encode(request);
            var decoded = InstallationUninstall.Decode(encoded, Hash(encoded));
            InstallationUninstall.RequireRegistered(decoded, catalog);
            Check(decoded.Members.Length == 2,
                "closed two-profile uninstall transport covers exact actual catalog roster");
            // Invoked after the positive round trip and before the request rejection cases, with
            // array copies of the lists. An exception from the callback leaves `Run`, and
            // `finally` still deletes the root.
            consume?.Invoke(request, catalog, profiles.ToArray(), configs.ToArray(), now);
            // The same closing-brace replacement as the approval case, now on the request; the
            // matching hash is supplied so only the unknown field can cause rejection.
            byte[] unknownRequest = Encoding.UTF8.GetBytes(
                Encoding.UTF8.GetString(encoded)[..^1] + ",\"Force\":true}");
            Throws(() => InstallationUninstall.Decode(unknownRequest, Hash(unknownRequest)), "unknown forced uninstall transport field denied");
            Throws(() => InstallationUninstall.Encode(request with { Members = [null!, members[1]] }), "null uninstall member denied");
            Throws(() => InstallationUninstall.Decode(encoded, new string('0', 64)), "wrong uninstall request hash denied");
            byte[] extra = [.. encoded, 0x20];
            Throws(() => InstallationUninstall.Decode(extra, Hash(extra)), "noncanonical uninstall request denied");
            // One byte over 1 MiB (1,048,577 bytes).
            Throws(() => InstallationUninstall.Decode(new byte[1024 * 1024 + 1], new string('a', 64)), "oversized uninstall request denied");
            // These three go through `RequireRegistered` with the catalog: omitted member, foreign
            // installation ID, and wrong catalog digest.
            Throws(() => InstallationUninstall.RequireRegistered(request with { Members = [members[0]] }, catalog), "omitted registered profile denied");
            Throws(() => InstallationUninstall.Encode(request with { Members = [members[0], members[0]] }), "duplicate profile cannot substitute second registered member");
            Throws(() => InstallationUninstall.RequireRegistered(request with { InstallationId = Guid.NewGuid() }, catalog), "wrong request installation denied");
            Throws(() => InstallationUninstall.RequireRegistered(request with { CatalogSha256 = new string('d', 64) }, catalog), "wrong catalog digest denied");
            // Keeps `members[1]` intact and alters only the first member, so each rejection comes
            // from the single change under test.
            void MemberMutationDenied(UninstallProfileInput first, string label) =>
                Throws(() => InstallationUninstall.Encode(
                    request with { Members = [first, members[1]] }), label);
            // Each path case points a member file at another file the installation already uses: a
            // configuration store, a profile, a receipt, the catalog, or the package.
            MemberMutationDenied(members[0] with { CleanupManifestPath = configPaths[0] }, "cleanup plan cannot alias mutable configuration");
            MemberMutationDenied(members[0] with { ApprovalPath = members[1].Runtime.ProfilePath }, "approval cannot alias another registered profile");
            MemberMutationDenied(members[0] with { SignaturePath = members[1].RevocationReceiptPath }, "signature cannot substitute second identity receipt");
            MemberMutationDenied(members[0] with { Runtime = members[0].Runtime with { StatePath = InstallationProfileCatalogStore.PathFor(versions) } }, "runtime state cannot alias installation catalog");
            MemberMutationDenied(members[0] with { ReleasePublicKeyPath = packagePath }, "release key cannot alias package bytes");
            MemberMutationDenied(members[0] with { RevocationReceiptSha256 = "bad" }, "malformed revocation digest denied");
            MemberMutationDenied(members[0] with { Runtime = members[0].Runtime with { OwnerSid = "bad" } }, "malformed native owner rejected by shared runtime validation");
            // These two aliases point at policy files (or a path derived from one) that are known
            // through the catalog, and they are checked with `RequireRegistered`.
            Throws(() => InstallationUninstall.RequireRegistered(request with {
                Members = [members[0] with { ApprovalPath = profiles[0].PolicyPath }, members[1]]
            }, catalog), "approval cannot alias independently registered P1 policy");
            Throws(() => InstallationUninstall.RequireRegistered(request with {
                Members = [members[0] with { CleanupManifestPath = profiles[1].PolicyPath + ".update-paused" }, members[1]]
            }, catalog), "cleanup manifest cannot alias another source pause fence");
            // Optional suites get the same `Check` and `Throws`, so their labels land in `checks`
            // and their failures abort the run in the same way.
            if (fence)
            {
                UninstallFenceChecks.Run(request, catalog, Check, Throws);
            }
            if (identityBinding)
            {
                IdentityRosterBindingChecks.Run(
                    request, profiles, configs, issuer, now, Check, Throws);
            }
            if (evidence)
            {
                UninstallEvidenceChecks.Run(
                    request, profiles, configs, catalog, key, issuer, now, Check, Throws);
            }
            if (profileFences)
            {
                UninstallProfileFenceChecks.Run(request, catalog, profiles, Check, Throws);
            }
            // Runs for any of six flags and receives the sub-mode flags. These are also the flags
            // that widened the policy to every weekday in the first loop.
            if (cleanupManifest || draft || fullDraft || cleanupAdmission
                || inventoryAdmission || currentInventory)
            {
                UninstallCleanupManifestChecks.Run(
                    request, profiles, configs, catalog, key, issuer, now, Check, Throws,
                    draft, fullDraft, cleanupAdmission, inventoryAdmission, currentInventory);
            }
            // Runs after every optional suite. Each configuration read now must still equal the
            // one read at setup, and both marker files must still hold their original bytes.
            for (var ordinal = 0; ordinal < 2; ordinal++)
            {
                var directory = Path.GetDirectoryName(profiles[ordinal].PolicyPath)!;
                Check(ProfileConfigurationStore.Read(
                        configPaths[ordinal], profiles[ordinal].Scope, profiles[ordinal].PolicyPath)
                    == configs[ordinal],
                    "signed intent validation does not mutate actual SQLite configuration " + ordinal);
                Check(File.ReadAllBytes(Path.Combine(directory, "queue-preserved")).AsSpan().SequenceEqual("SYNTHETIC QUEUE"u8)
                    && File.ReadAllBytes(Path.Combine(directory, "identity-preserved")).AsSpan().SequenceEqual("SYNTHETIC IDENTITY"u8),
                    "metadata approvals cannot delete queue or identity before native admission " + ordinal);
            }
            // Only one summary is returned: the first flag that is true in this chain decides it.
            // Suites for later flags may still have run, and their labels appear in `Checks`.
            if (currentInventory)
            {
                return new
                {
                    Checks = checks,
                    Current = "CURRENT_INVENTORY_MATCH_COMPONENT_PASS",
                    Store = "ACTUAL_SQLITE_AES_GCM",
                    Material = "SYNTHETIC_METADATA",
                    Transport = "NOT_RUN",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_RUN",
                };
            }
            // Reached only when `currentInventory` is false, even though the shared cleanup suite
            // may already have run for `inventoryAdmission`.
            if (inventoryAdmission)
            {
                return new
                {
                    Checks = checks,
                    Current = "COMBINED_INVENTORY_INTENT_ADMISSION_COMPONENT_PASS",
                    Release = "ACTUAL_P256_RELEASE_ISSUER",
                    Store = "ACTUAL_SQLITE_AES_GCM",
                    Material = "SYNTHETIC_METADATA",
                    Transport = "NOT_RUN",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_RUN",
                };
            }
            // Takes effect only when neither inventory flag is set.
            if (cleanupAdmission)
            {
                return new
                {
                    Checks = checks,
                    Current = "CLEANUP_INTENT_ADMISSION_COMPONENT_PASS",
                    Release = "ACTUAL_P256_RELEASE_AND_ISSUER",
                    Store = "ACTUAL_SQLITE",
                    Material = "NOT_RUN",
                    Production = "IMPLEMENTED_NOT_RUN",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_RUN",
                };
            }
            // Placed after the three cleanup-related flags; with `identityBinding` and
            // `cleanupAdmission` both set, the cleanup-admission summary is returned although both
            // suites ran.
            if (identityBinding)
            {
                return new
                {
                    Checks = checks,
                    Current = "HELD_IDENTITY_ROSTER_BINDING_COMPONENT_PASS",
                    Disk = "NOT_RUN",
                    Store = "ACTUAL_SQLITE_P1_ISSUER",
                    Material = "ACTUAL_P256",
                    Fingerprint = "SYNTHETIC_FINGERPRINT",
                    Production = "NOT_RUN",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_RUN",
                };
            }
            // `fullDraft` comes before `draft`, so setting both returns this summary.
            if (fullDraft)
            {
                return new
                {
                    Checks = checks,
                    Current = "COMBINED_CLEANUP_DRAFT_BINDING_COMPONENT_PASS",
                    Disk = "ACTUAL_SQLITE_RAM_AES_GCM_AND_CANONICAL_MANIFEST",
                    Identity = "SYNTHETIC_METADATA_NOT_NATIVE_PROOF",
                    Source = "NOT_RUN",
                    Production = "REQUIRED_NOT_GRANTED",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_RUN",
                };
            }
            // Checked before `cleanupManifest`, although all three draft-related flags run the
            // same cleanup suite.
            if (draft)
            {
                return new
                {
                    Checks = checks,
                    Current = "UNINSTALL_PRE_APPROVAL_DRAFT_COMPONENT_PASS",
                    Inventory = "CANONICAL_METADATA_OVER_ACTUAL_FIXTURE_SQLITE_RAM_DATA",
                    ActualFactory = "IMPLEMENTED_PRIVATE_ACTUAL_WINDOWS_FACTORY_NOT_RUN",
                    NativeProof = "SYNTHETIC_VOLUME_FILEID_DPAPI",
                    Source = "REQUIRED_AFTER_DRAFT_NOT_PROVIDED_BY_DRAFT",
                    Production = "NOT_IMPLEMENTED",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_GRANTED",
                    Desktop = "NOT_RUN",
                };
            }
            // Reached when `cleanupManifest` is the only cleanup-related flag set.
            if (cleanupManifest)
            {
                return new
                {
                    Checks = checks,
                    Current = "SIGNED_CLEANUP_MANIFEST_DATA_MATCH_COMPONENT_PASS",
                    Metadata = "ACTUAL_P256_RELEASE_AND_SYNTHETIC_PROFILE_ISSUER_RECEIPT",
                    Store = "ACTUAL_SQLITE_RAM_AES_GCM",
                    NativeProof = "SYNTHETIC_VOLUME_FILEID_DPAPI_NOT_NATIVE",
                    ActualFactory = "IMPLEMENTED_HELD_ACTUAL_WINDOWS_FACTORY_NOT_RUN",
                    Production = "NOT_IMPLEMENTED",
                    SourceBuild = "NOT_IMPLEMENTED",
                    Admission = "NOT_GRANTED",
                    ForeignHelper = "NOT_GRANTED",
                    Desktop = "NOT_RUN",
                };
            }
            // The remaining three summaries cover the suites that do not share the cleanup path,
            // in the order `profileFences`, `fence`, then `evidence`.
            if (profileFences)
            {
                return new { Checks = checks, Current = "UNINSTALL_PROFILE_FENCES_COMPONENT_PASS",
                    Scenarios = 3, Native = "IMPLEMENTED_FRESH_BOUND_GLOBAL_WITH_ALL_ACTUAL_PROFILE_USE_LOCKS_NOT_RUN_ON_WINDOWS",
                    Metadata = "PRESENCE_ONLY_NO_OPERATION_OR_CLEANUP_AUTHORITY",
                    Desktop = "NOT_RUN", Production = "NOT_IMPLEMENTED",
                    SourceBuild = "NOT_IMPLEMENTED", Admission = "NOT_IMPLEMENTED",
                    Disk = "NOT_IMPLEMENTED",
                    Cleanup = "CANONICAL_CURRENT_PROFILE_INTENT_BOUND_NATIVE_INVENTORY_NOT_MATCHED",
                    ForeignHelper = "NOT_GRANTED", Retention = "NOT_RUN" };
            }
            if (fence)
            {
                return new { Checks = checks, Current = "UNINSTALL_PERSISTENT_FENCE_COMPONENT_PASS",
                    Scenarios = 2, Native = "IMPLEMENTED_MANAGED_AND_EXISTING_PROFILE_USE_LOCKS_NOT_RUN_ON_WINDOWS",
                    Desktop = "NOT_RUN", Production = "NOT_IMPLEMENTED",
                    SourceBuild = "NOT_IMPLEMENTED", Admission = "NOT_IMPLEMENTED",
                    Disk = "NOT_IMPLEMENTED",
                    Cleanup = "CANONICAL_CURRENT_PROFILE_INTENT_BOUND_NATIVE_INVENTORY_NOT_MATCHED",
                    ForeignHelper = "NOT_GRANTED", Retention = "NOT_RUN" };
            }
            // Lowest-priority flag; any other true flag above takes precedence.
            if (evidence)
            {
                return new { Checks = checks,
                    Current = "ACTUAL_DISTINCT_P256_RELEASE_AND_PROFILE_ISSUER",
                    Stores = "ACTUAL_SQLITE_READ_ONLY",
                    Revocation = "SIGNED_FIXTURE_STATEMENT_NOT_SERVER_DATABASE_PROOF",
                    Native = "IMPLEMENTED_READ_ONLY_NOT_RUN_ON_WINDOWS",
                    Production = "NOT_IMPLEMENTED", SourceBuild = "NOT_IMPLEMENTED",
                    Admission = "NOT_IMPLEMENTED", Disk = "NOT_IMPLEMENTED",
                    Cleanup = "CANONICAL_CURRENT_PROFILE_INTENT_BOUND_NATIVE_INVENTORY_NOT_MATCHED",
                    ForeignHelper = "NOT_IMPLEMENTED", Retention = "NOT_RUN",
                    Execution = "NOT_GRANTED", Desktop = "NOT_RUN" };
            }
            // Returned when no flag is set, after only the base approval and request checks have
            // run.
            return new { Checks = checks, Current = "ACTUAL_P256",
                Store = "ACTUAL_SQLITE_READ_ONLY", Session = "NOT_IMPLEMENTED",
                Revocation = "NOT_IMPLEMENTED",
                Native = "NOT_IMPLEMENTED", Production = "NOT_IMPLEMENTED",
                Admission = "NOT_IMPLEMENTED",
                SourceBuild = "NOT_IMPLEMENTED_APPROVAL_TRANSPORT_ONLY",
                Retention = "NOT_RUN",
                Execution = "NOT_GRANTED", Desktop = "NOT_RUN" };
        }
        finally { Directory.Delete(root, true); }
    }
}
