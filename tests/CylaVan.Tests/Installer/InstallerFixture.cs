/*
 * Builds the installer's portable test inputs inside a temporary directory that belongs to one
 * fixture instance and is deleted recursively by Dispose. Instance builders derive every path from
 * Root through Under, so all the files they name or write stay inside that directory; the static
 * builders need no directory at all. Uninstall returns an UninstallWorld, and CleanupManifest
 * reads that world's profiles, configurations, catalog and request, so it must receive the world
 * built by the same fixture. PendingLease writes a policy, a lock file, an acceptance journal and
 * a pending marker, and only then acquires the lease over them. Now is read once per fixture, so
 * every validity window is measured from that one instant.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

/// <summary>
/// A private scratch root and builders for the installer's portable inputs, following the
/// construction the 007 Probe checks use: set and cleanup attempt bindings, identity and package
/// removal intents, a two-profile uninstall request with signed approvals, and a held pending
/// installation lease.
/// </summary>
internal sealed class InstallerFixture : IDisposable
{
    /// <summary>
    /// The same owner string is given to every catalog, context, request, binding and manifest
    /// built here, so their owner comparisons agree.
    /// </summary>
    public const string Owner = "S-1-5-21-101-102-103-1001";
    public const string ProfileType = "ralbevia.synthetic-lab.v1";
    public const string IngestUrl = "https://localhost/v1/ingest/batches";
    /// <summary>
    /// Each value is 64 lowercase hex characters, the length and case of a SHA-256 hex digest.
    /// Because the letters differ, putting one where another was (as a test does with
    /// DataPhaseSha256 = A) changes what is encoded.
    /// </summary>
    public static readonly string A = new('a', 64), B = new('b', 64), C = new('c', 64), D = new('d', 64), E = new('e', 64);

    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits, no hyphens) names the root, so separate fixtures
    /// get separate directories.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralbevia-installer-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read once at construction, so approvals, the policy and the update manifest all measure
    /// their time windows from the same instant.
    /// </summary>
    public DateTimeOffset Now { get; } = DateTimeOffset.UtcNow;

    public InstallerFixture()
    {
        // On Unix the root is created with read, write and execute for its owner only. The
        // UnixFileMode overload is not supported on Windows, so Windows takes the plain call.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(Root);
        else Directory.CreateDirectory(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Recursive delete removes everything the builders and tests wrote under Root. It throws if
    /// Root has already been removed.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>
    /// Root comes first and the parts are spread after it, so Under("versions", "old") gives
    /// Root/versions/old and Under() gives Root itself.
    /// </summary>
    public string Under(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>
    /// Creating a directory that already exists is not an error, so calling this twice with the
    /// same name returns the same path.
    /// </summary>
    public string NewDirectory(string name) { var path = Under(name); Directory.CreateDirectory(path); return path; }

    /// <summary>
    /// Produces the 64-character lowercase hex form that matches A to E and the pins the installer
    /// compares.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// The P1363 format is r followed by s at fixed width (64 bytes for P-256), not DER.
    /// </summary>
    public static byte[] Sign(ECDsa key, byte[] raw) => key.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>A refusal is a data or SQLite error; any other exception, or none, fails.</summary>
    public static void Refused(Action action)
    {
        // Record.Exception returns null when the action completes, and that null fails the type
        // test below.
        var error = Record.Exception(action);
        // The failure message is either the text of the unexpected exception or "not refused".
        Assert.True(error is InvalidDataException or Microsoft.Data.Sqlite.SqliteException, error?.ToString() ?? "not refused");
    }

    /// <summary>
    /// All four GUIDs are new, so scopes from separate calls share no tenant, project, campaign or
    /// source id.
    /// </summary>
    public static SourceScope Scope() => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

    /// <summary>
    /// The profile file name holds spaces, "$(" and parentheses; LauncherTests shows it survives
    /// building the launch arguments and parsing them back. A is the publisher hash, and every path
    /// sits under Root.
    /// </summary>
    public InstalledCollectorContext Context() => new(Under("profile with spaces $(literal).json"), Under("state.sqlite"), Under("versions"),
        Under("package.zip"), Owner, A, Under("configuration.sqlite"));

    /// <summary>Two registered profiles, each with its own attempt, sharing one target (Probe InstallationSetAttemptChecks.Fixture).</summary>
    public InstallationSetAttemptBinding SetBinding()
    {
        var members = new List<InstallationSetAttemptMember>();
        // Each of the two members gets its own scope, profile file, policy file and attempt
        // journal path, named after "a" or "b".
        foreach (var name in new[] { "a", "b" })
        {
            var scope = Scope();
            var profile = new RegisteredInstallationProfile(scope, Under(name + ".profile"), Under(name + ".policy"), A);
            // Apart from the scope and the new update id, every argument is the same for both
            // members, so both attempts carry identical package hashes, versions and sequence.
            var attempt = new InstallationAttemptBinding("cylavan.installation-attempt-binding.v1", Guid.NewGuid(), A, B, scope, C, D, "1.0.0", E, "2.0.0", 11, "update", "lab", "fixture", new string('f', 64));
            // The stored pin is computed from this attempt, so an attempt changed later with
            // "with" no longer matches the pin its member carries.
            members.Add(new InstallationSetAttemptMember(profile, attempt, Under(name + ".attempt.sqlite"), InstallationAttemptJournal.BindingPin(attempt)));
        }
        // The profiles are passed in reverse, b before a. Binding.Members and binding.Profiles
        // therefore list the two profiles in opposite orders.
        var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), Under("versions"), Owner, members.Select(m => m.Profile).Reverse().ToArray());
        // The commitment is the SHA-256 of the catalog encoded against its own versions root and
        // owner, the same values the binding carries next to it.
        var commitment = Hash(InstallationProfileCatalogStore.Encode(catalog, catalog.VersionsRoot, catalog.OwnerSid));
        return new InstallationSetAttemptBinding("cylavan.installation-set-attempt.v1", Guid.NewGuid(), catalog.InstallationId, commitment, catalog.VersionsRoot, Owner, catalog.Profiles, members.ToArray());
    }

    /// <summary>The member's activation from its bound source version to the shared target under the versions root.</summary>
    public static ProfileActivationReceipt Activation(InstallationSetAttemptBinding binding, int ordinal)
    {
        // Only ordinals 0 and 1 exist for a binding built by SetBinding; any other ordinal throws
        // an index exception.
        var member = binding.Members[ordinal];
        var attempt = member.Attempt;
        // The source version is given sequence 10, and its directory is the versions root joined
        // with the source package hash.
        var previous = new ProfileVersion("cylavan.profile-version.v1", attempt.Scope, member.Profile.PolicyPath, attempt.FromPackageSha256, attempt.FromVersion, 10, Path.Combine(binding.VersionsRoot, attempt.FromPackageSha256));
        // "with" copies the scope and policy path from previous and replaces the package, version
        // and sequence with the attempt's target values. The directory moves to the target hash,
        // so both members of SetBinding resolve to the same target directory.
        var current = previous with { PackageSha256 = attempt.TargetPackageSha256, Version = attempt.TargetVersion, Sequence = attempt.Sequence, Directory = Path.Combine(binding.VersionsRoot, attempt.TargetPackageSha256) };
        return new ProfileActivationReceipt("cylavan.profile-activation.v1", attempt.UpdateId, member.AttemptSha256, previous, current, "ACTIVATED_CAPTURE_PAUSED");
    }

    /// <summary>
    /// The profile count defaults to 1, and both GUIDs are new on every call.
    /// </summary>
    public static UninstallCleanupAttemptBinding CleanupBinding(int profiles = 1) => new("cylavan.uninstall-cleanup-attempt-binding.v1",
        Guid.NewGuid(), Guid.NewGuid(), A, B, C, D, Owner, profiles);

    /// <summary>Files in strictly ascending path order with distinct, non-zero file ids.</summary>
    public InventoryDataFile[] DataFiles(int count) => Enumerable.Range(1, count)
        .Select(i => new InventoryDataFile(Under("original" + i + ".bin"), 10, A, new string('0', 16), i.ToString("x32"))).ToArray();

    /// <summary>
    /// One persisted RALBEVIA key and the certificate that references it, both owned by one
    /// member; the plan therefore has a certificate step followed by a key step.
    /// </summary>
    public static IdentityRemovalIntents IdentityIntents(UninstallCleanupAttemptBinding binding, SourceScope member)
    {
        // The key is disposed when the method returns; only the hash of its public key info and
        // its name survive in the intents.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Hash(key.ExportSubjectPublicKeyInfo());
        var name = "RALBEVIA-" + Guid.NewGuid().ToString("N");
        // The observed ACL holds a single rule, and that rule names the binding's owner.
        var acl = CngKeyOwnerAclModel.Observe(binding.OwnerSid, A, true, true, [new CngKeyAclRule(0, 0, 2032127u, binding.OwnerSid, false)]);
        var native = new NativeKeyIdentity(new NativeKeyDescriptor(name, "ECDSA_P256", 0, 0), "synthetic-unique", spki, 2, 0, "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT", acl);
        // The certificate reuses the key's name and public key hash, which ties it to the key and
        // makes the plan remove the certificate before the key.
        var certificate = new NativeCertificateIdentity(C, spki, "ralbevia.synthetic", CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider, name, 0, 0, 0);
        // There is one key intent and one certificate intent, both Pending and both owned only by
        // the given member. OperationTests shows that PlanCore refuses these intents if
        // PreservedKeys also names this key, or if RemovalAuthorization is "GRANTED".
        return new IdentityRemovalIntents("cylavan.identity-removal-intents.v1", binding, D, E,
            [new IdentityKeyIntent(native, [member], UninstallIdentityIntents.Pending)],
            [new IdentityCertificateIntent(certificate, [member], UninstallIdentityIntents.Pending)],
            ["foreign-rsa"], [new string('2', 64)], "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    /// <summary>
    /// One current package (an archive outside its directory and one file inside) and one older
    /// version tree that must be preserved (Probe PackageIntentChecks).
    /// </summary>
    public (byte[] Intents, UninstallPackageInventoryObservation Packages) PackageIntents(UninstallCleanupAttemptBinding binding, SourceScope scope)
    {
        // The current package directory is Root/versions/current.
        var directory = Under("versions", "current");
        // Local helper that builds a 12-byte inventory entry with hash A and the given file id.
        InventoryDataFile File(string path, string id) => new(path, 12, A, "symbolic-volume", id);
        // The archive current.zip lies beside the package directory and UI.exe lies inside it.
        // OperationTests shows the plan turns these into a FILE step and then an ARCHIVE step.
        var package = new InventoryPackageObservation(A, directory, [new InventoryPackageProfile(Under("profile.json"), scope, "1.0.0", 1, A)],
            [File(Under("versions", "current.zip"), "archive")], [], [], [File(Path.Combine(directory, "UI.exe"), "exe")], [], "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
        // The older tree is listed both by its root and as a full tree, and it contributes no step
        // to the plan.
        var other = new InventoryOtherVersionTree(Under("versions", "old"), [], [File(Under("versions", "old", "opaque"), "old")], [], "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
        var packages = new UninstallPackageInventoryObservation("cylavan.uninstall-package-inventory-observation.v2", [package], [other.Root], [other], "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
        // Both the encoded intent bytes and the observation they were encoded from are returned,
        // because the operation methods take both. Encoding the same inputs with C in place of B
        // gives bytes that the journal refuses as changed.
        return (UninstallPackageIntents.EncodeCore(binding, B, packages, [scope]), packages);
    }

    /// <summary>
    /// Two registered profiles of one tenant, their current update configurations, the catalog,
    /// and an uninstall request whose members carry approvals signed by the release key.
    /// </summary>
    public UninstallWorld Uninstall(ECDsa release)
    {
        var versions = Under("versions");
        var package = C;
        // Tenant, project and campaign are shared by both profiles; only the source id differs per
        // profile.
        var tenant = Guid.NewGuid(); var project = Guid.NewGuid(); var campaign = Guid.NewGuid();
        var profiles = new List<CollectorProfile>(); var configs = new List<ProfileUpdateConfiguration>(); var registered = new List<RegisteredInstallationProfile>();
        for (var i = 0; i < 2; i++)
        {
            // Profile i keeps its files under Root/0 or Root/1.
            var directory = Under(i.ToString());
            var scope = new SourceScope(tenant, project, campaign, Guid.NewGuid());
            var profile = new CollectorProfile(ProfileType, scope, Path.Combine(directory, "policy.json"), Path.Combine(directory, "issuer.pem"), A, "source.key." + i, IngestUrl);
            // Both profiles record package C at version 1.0.0 with sequence 11, in ring "lab".
            var context = new UpdateContext(tenant, project, campaign, scope.SourceId, B, package, new Version(1, 0, 0), 11, "lab", "release.key");
            var version = new ProfileVersion("cylavan.profile-version.v1", scope, profile.PolicyPath, package, "1.0.0", 11, Path.Combine(versions, package));
            profiles.Add(profile);
            // Each configuration pins the release public key, so approvals signed with that key
            // below match it.
            configs.Add(new ProfileUpdateConfiguration("cylavan.update-configuration.v1", version, Path.Combine(directory, "acceptance.sqlite"), ProfileConfigurationStore.PublicKeyPin(release), context, "CONFIGURED_CAPTURE_PAUSED"));
            // The registered profile path is Root/i/profile.json, and the runtime context below
            // reuses it.
            registered.Add(new RegisteredInstallationProfile(scope, Path.Combine(directory, "profile.json"), profile.PolicyPath, D));
        }
        var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), versions, Owner, registered.ToArray());
        // The catalog pin is computed once and embedded in every approval and in the request, so
        // all of them refer to the same catalog.
        var catalogPin = InstallationActiveAttemptStore.CatalogPin(catalog);
        var uninstallId = Guid.NewGuid();
        var approvals = new List<(UninstallApprovalDocument Value, byte[] Raw, byte[] Signature)>();
        var members = new List<UninstallProfileInput>();
        for (var i = 0; i < 2; i++)
        {
            var directory = Under(i.ToString());
            // Each approval is valid from one minute before Now until five minutes after it, and
            // carries the shared uninstall id.
            var value = new UninstallApprovalDocument("cylavan.uninstall-approval.v1", Guid.NewGuid(), catalog.InstallationId, catalogPin, uninstallId,
                profiles[i].Scope, B, package, "1.0.0", 11, "lab", "release.key", profiles[i].SourceKeyId, A, D, E,
                SignedUninstallApproval.RemoveData, SignedUninstallApproval.RemoveIdentity, Now.AddMinutes(-1), Now.AddMinutes(5));
            // The signature covers these exact encoded bytes, and the member records their hash as
            // its approval pin.
            var raw = SignedUninstallApproval.Encode(value);
            approvals.Add((value, raw, Sign(release, raw)));
            // The state and configuration databases are per profile, while the versions root and
            // package.zip are shared.
            var runtime = new InstalledCollectorContext(registered[i].ProfilePath, Path.Combine(directory, "state.sqlite"), versions, Under("package.zip"), Owner, A, Path.Combine(directory, "configuration.sqlite"));
            members.Add(new UninstallProfileInput(runtime, Under("release.der"), Path.Combine(directory, "approval.json"), Hash(raw), Path.Combine(directory, "approval.sig"),
                Path.Combine(directory, "cleanup.json"), D, Path.Combine(directory, "revocation.json"), E));
        }
        // Request members, approvals, profiles and configurations all share the same index order,
        // 0 then 1.
        var request = new InstallationUninstallRequest("cylavan.uninstall-request.v1", uninstallId, catalog.InstallationId, versions, Owner, catalogPin, members.ToArray());
        return new UninstallWorld(profiles.ToArray(), configs.ToArray(), catalog, request, approvals.ToArray());
    }

    /// <summary>A data-only (v1) cleanup manifest for a source whose storage was never provisioned.</summary>
    public UninstallCleanupManifestDocument CleanupManifest(UninstallWorld world, int ordinal)
    {
        // The ordinal selects the same index in Profiles and Configs; only 0 and 1 exist.
        var profile = world.Profiles[ordinal]; var config = world.Configs[ordinal];
        // The data section points at Root/<ordinal>/source, marks it as never provisioned and
        // lists no files.
        var data = new InventoryProfileData(profile.Scope, Under(ordinal.ToString(), "source"), "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION", []);
        // The policy hash and sequence come from the update context, the package and version from
        // the current configuration, and the identifiers from the world's catalog and request.
        return new UninstallCleanupManifestDocument(UninstallCleanupManifest.Protocol, world.Catalog.InstallationId, world.Request.UninstallId, world.Request.CatalogSha256, Owner,
            profile.Scope, config.Context.PolicySha256, config.Current.PackageSha256, config.Current.Version, config.Context.LastSequence, config.Context.Ring,
            config.Context.TrustedKeyId, profile.SourceKeyId, profile.ClientCertificateSha256, data,
            "REMOVE_ALL_LOCAL_PROFILE_DATA", "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY", UninstallCleanupManifest.RemovePackages);
    }

    /// <summary>
    /// A signed policy, an accepted update in a real acceptance journal and the matching pending
    /// marker on disk, then the lease held over them (Probe PendingInstallationChecks).
    /// </summary>
    public PendingInstallationLease PendingLease(out SourceScope scope)
    {
        // Both keys exist only for this call and are disposed when it returns.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        scope = Scope();
        var policy = PolicyVerifier.Sign(new P1Policy(scope, "1.0.0", Now.AddMinutes(-1), Now.AddMinutes(-1), Now.AddHours(1), Now.AddHours(1), "Europe/Zagreb", 0, 24,
            [DayOfWeek.Monday], "ralbevia.lab", ["order.save"], Guid.NewGuid(), A, "P1"), issuer);
        // The verified policy's hash feeds the update context, the manifest and the pending
        // marker, so all three agree.
        var policySha = PolicyVerifier.VerifyDocument(policy, issuer, scope, "0.0.0").PolicySha256;
        var profile = new CollectorProfile(ProfileType, scope, Under("policy.json"), Under("issuer.pem"), A, "lab.key", IngestUrl);
        var payload = "SYNTHETIC PAYLOAD NEVER INSTALLED"u8.ToArray();
        // Sequence 10 and the current package B here are the values the manifest below advances
        // from.
        var context = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, policySha, B, new Version(1, 0, 0), 10, "lab", "memory-only-release-key");
        var id = Guid.NewGuid();
        // UtcNow has offset zero, so the literal Z is accurate; the timestamp has seven fractional
        // digits.
        static string Ts(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
        // The manifest moves from B to the payload's hash at version 1.1.0 with sequence 11, one
        // above the context's 10, and is valid for the same window as the approvals.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["protocol"] = "cylavan.update.v1", ["update_id"] = id.ToString("D"), ["action"] = "update", ["tenant_id"] = scope.TenantId.ToString("D"),
            ["project_id"] = scope.ProjectId.ToString("D"), ["campaign_id"] = scope.CampaignId.ToString("D"), ["source_id"] = scope.SourceId.ToString("D"),
            ["policy_sha256"] = policySha, ["from_package_sha256"] = context.CurrentPackageSha256, ["package_sha256"] = Hash(payload), ["package_bytes"] = payload.Length,
            ["target_version"] = "1.1.0", ["sequence"] = 11, ["ring"] = "lab", ["key_id"] = context.TrustedKeyId, ["issued_at"] = Ts(Now.AddMinutes(-1)), ["expires_at"] = Ts(Now.AddMinutes(5))
        });
        var signature = Sign(release, raw);
        var journal = Under("journal.sqlite");
        // The signed policy is written to Root/policy.json using the verifier's JSON options.
        File.WriteAllBytes(profile.PolicyPath, JsonSerializer.SerializeToUtf8Bytes(policy, PolicyVerifier.JsonOptions));
        // A policy use lock already exists beside the policy file before the lease is acquired.
        File.WriteAllText(profile.PolicyPath + ".use.lock", "SYNTHETIC EXISTING POLICY USE LOCK");
        // The journal must be initialised with this context and release key before Accept can
        // record an update in it.
        UpdateAcceptanceJournal.Initialize(journal, context, release);
        var accepted = UpdateAcceptanceJournal.Accept(journal, raw, signature, payload, release, context, Now);
        // The manifest pin is the hash of the signed bytes; the receipt pin is the hash of the
        // accepted receipt serialised with default options.
        var manifestPin = Hash(raw); var receiptPin = Hash(JsonSerializer.SerializeToUtf8Bytes(accepted));
        // The pending marker is written at the profile's barrier path and carries the same id,
        // pins, policy hash and payload hash as the accepted update.
        File.WriteAllBytes(UpdateBarrier.PathFor(profile), PendingInstallationLease.EncodePendingIntent(id, manifestPin, receiptPin, policySha, Hash(payload)));
        // AcquireExisting receives the same inputs that produced the files on disk, so the lease
        // is taken over an existing marker and is not created here.
        return PendingInstallationLease.AcquireExisting(profile, journal, id, manifestPin, receiptPin, raw, signature, payload, release, issuer, context, Now);
    }
}

/// <summary>
/// Approvals follows the same index order as Profiles and Configs; each entry holds the approval,
/// its encoded bytes and the release-key signature over those bytes.
/// </summary>
internal sealed record UninstallWorld(CollectorProfile[] Profiles, ProfileUpdateConfiguration[] Configs, InstallationProfileCatalog Catalog,
    InstallationUninstallRequest Request, (UninstallApprovalDocument Value, byte[] Raw, byte[] Signature)[] Approvals);
