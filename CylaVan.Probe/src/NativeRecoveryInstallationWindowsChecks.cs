/*
 * Builds a two-profile installation on Windows and then runs the uninstall recovery checks against
 * it. Each profile is enrolled under a shared issuer key. The previous package is published into a
 * shared versions root, and the target package is accepted, staged and left as a pending intent.
 * Setup then installs the target from a serialized handoff request. After that,
 * borrowed-publisher, data, approval and identity checks run in a fixed order, and each one uses
 * the outputs of the earlier ones. Package bytes must match the caller's SHA-256 pins before
 * anything is created.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CylaVan.Enroll;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Probe;
using Ralbevia.Updates;

/// <summary>
/// Builds a real two-profile installation from the two packages (enrolled CNG identities, the
/// previous version published and the target installed through the public Setup coordinator),
/// then runs the native uninstall recovery phases on it: data, approval, data removal and the
/// identity/package/control checks selected by the flags.
/// </summary>
internal static class NativeRecoveryInstallationWindowsChecks
{
    /// <summary>
    /// Throws InvalidDataException with the code as its message, so a failed precondition surfaces
    /// as a named code rather than a boolean.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    /// <summary>
    /// Produces lowercase hex, and callers compare it to pins with ordinal string equality, so a
    /// pin written in uppercase hex never matches.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static void Write(string path, byte[] bytes)
    {
        // CreateNew makes each path single-write: if the file already exists, the write throws
        // instead of overwriting it, so rerunning into the same directory fails early.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // Flushing to disk before returning means later readers of the same path see the complete
        // bytes.
        stream.Flush(true);
    }

    /// <summary>
    /// Returns an anonymous summary object; the boolean flags are passed unchanged to the approval
    /// and identity phases and do not affect how the installation itself is built.
    /// </summary>
    internal static object Run(
        string previousPackage,
        string previousSha256,
        string targetPackage,
        string targetSha256,
        string publisherSha256,
        bool renewed,
        bool lateExpiry = false,
        bool packageApply = false,
        bool packageAbsence = false,
        bool packageResume = false,
        bool controlCrash = false,
        ControlResumeBoundary controlBoundary = ControlResumeBoundary.KernelConfirmed,
        bool controlLateExpiry = false,
        bool prepareForSetup = false,
        bool expiryDuringResume = false)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("native_recovery_installation_fixture_requires_windows");
        var previous = File.ReadAllBytes(previousPackage);
        var target = File.ReadAllBytes(targetPackage);
        // Both pins are checked before the temporary root is created, so a wrong package leaves
        // nothing on disk.
        Require(Hash(previous) == previousSha256 && Hash(target) == targetSha256, "fixture_package_pins");
        // The current user's SID string becomes the owner of the root, the versions directory, the
        // catalog and the setup request.
        var owner = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidDataException("fixture_installation_owner");
        // The root is kept afterwards: it is the installation the uninstall phases act on.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-recovery-installation-" + Guid.NewGuid().ToString("N"));
        EnrollmentOrigin.CreateWindowsDirectory(root);
        var versions = Path.Combine(root, "versions");
        UserPrivateDirectory.CreateWindows(versions, true);
        // Setup requires the package and its folder to be private, so the pinned bytes are copied in.
        var packagePath = Path.Combine(root, "target.zip");
        Write(packagePath, target);
        var releasePath = Path.Combine(root, "release-public.der");
        // The issuer key signs policies and the release key signs update manifests; both keys are
        // in-memory and generated per run, so every artifact built here is consistent only within
        // this run.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Write(releasePath, release.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow;
        var profiles = new List<CollectorProfile>();
        var entries = new List<RegisteredInstallationProfile>();
        var members = new List<InstallationSetupMember>();
        // Both profiles share one root, one versions directory, one issuer and one release key;
        // only the scope, journals and stage directory differ between them.
        for (var i = 0; i < 2; i++)
        {
            var location = Path.Combine(root, "profile" + i);
            var profilePath = Path.Combine(location, "profile.json");
            var profile = Enroll(location, owner, issuer, i, now);
            var profileBytes = File.ReadAllBytes(profilePath);
            // The second element of the verification result is carried forward as the identity in
            // both update contexts and in the pending intent.
            var identity = PolicyVerifier.VerifyDocument(profile.ReadPolicy(), issuer, profile.Scope, "0.0.0").Item2;
            File.WriteAllText(profile.PolicyPath + ".use.lock", "SYNTHETIC USE LOCK");
            // The previous version is published into the versions root by the real stager under a
            // bootstrap journal; the second profile finds and verifies the same tree.
            var bootstrap = new UpdateContext(profile.Scope.TenantId, profile.Scope.ProjectId, profile.Scope.CampaignId,
                profile.Scope.SourceId, identity, new string('0', 64), new(0, 0, 0), 9, "lab", "fixture-release");
            var bootstrapJournal = Path.Combine(root, "bootstrap" + i + ".sqlite");
            UpdateAcceptanceJournal.Initialize(bootstrapJournal, bootstrap, release);
            var (previousManifest, previousSignature, _) = Offer(bootstrap, previous, "1.0.0", 10, release, now);
            PackageStager.Stage(versions, bootstrapJournal, previousManifest, previousSignature, previous, release, bootstrap, now);
            // The with-copy advances the context to the previous package, so the target offer's
            // from_package_sha256 equals previousSha256.
            var current = bootstrap with { CurrentPackageSha256 = previousSha256, CurrentVersion = new(1, 0, 0), LastSequence = 10 };
            var journal = Path.Combine(location, "acceptance.sqlite");
            UpdateAcceptanceJournal.Initialize(journal, current, release);
            var (manifest, signature, updateId) = Offer(current, target, "2.0.0", 11, release, now);
            // The receipt pin is the SHA-256 of the JSON serialization of whatever Accept returns,
            // so it must hash the same bytes that Setup and the pending lease later derive.
            var receiptPin = Hash(JsonSerializer.SerializeToUtf8Bytes(
                UpdateAcceptanceJournal.Accept(journal, manifest, signature, target, release, current, now)));
            var stage = Path.Combine(root, "stage" + i);
            UserPrivateDirectory.CreateWindows(stage, true);
            PackageStager.Stage(stage, journal, manifest, signature, target, release, current, now);
            // The pending intent ties the update id, manifest hash, receipt pin, identity and
            // target package hash together at the profile's barrier path.
            File.WriteAllBytes(UpdateBarrier.PathFor(profile), PendingInstallationLease.EncodePendingIntent(
                updateId, Hash(manifest), receiptPin, identity, targetSha256));
            var member = new InstallationSetupMember(profilePath, Path.Combine(location, "state.sqlite"),
                Path.Combine(location, "configuration.sqlite"), releasePath, Path.Combine(location, "update.json"),
                Hash(manifest), Path.Combine(location, "update.sig"), receiptPin,
                Path.Combine(location, "installation-attempt.sqlite"), stage);
            // These use CreateNew, so the manifest and signature paths named in the member must
            // not already exist in the profile location.
            Write(member.ManifestPath, manifest);
            Write(member.SignaturePath, signature);
            // The pending session initializes the previous version as current and the update
            // configuration that Setup later promotes.
            using (var session = PendingInstallationLease.AcquireExisting(profile, journal, updateId, Hash(manifest),
                receiptPin, manifest, signature, target, release, issuer, current, now))
            {
                NativeVersionActivation.InitializeCurrentWindows(member.StatePath, session, versions, previous, owner, publisherSha256);
                NativeConfigurationHandoff.InitializeWindows(member.ConfigurationPath, member.StatePath, session, versions, owner);
            }
            profiles.Add(profile);
            // The catalog entry pins the hash of profile.json as read back after enrollment, so
            // the file must not change before Setup reads it.
            entries.Add(new(profile.Scope, profilePath, profile.PolicyPath, Hash(profileBytes)));
            members.Add(member);
        }
        // The catalog is stored before Setup runs, and both use the same versions root and owner.
        var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), versions, owner, [.. entries]);
        InstallationProfileCatalogStore.InitializeNewWindows(catalog);
        var update = new InstallationSetupRequest("cylavan.setup-request.v1", Guid.NewGuid(), versions, owner, publisherSha256,
            packagePath, targetSha256, Path.Combine(root, "set-attempt.sqlite"), [.. members]);
        // Each handoff member is given an acceptance-next.sqlite beside its profile, and the whole
        // request is serialized to the exact bytes that get hashed below.
        var setup = JsonSerializer.SerializeToUtf8Bytes(new InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1",
            update, Path.Combine(root, "setup-receipt.json"),
            [.. members.Select(m => new InstallationSetupHandoffMember(m.ProfilePath,
                Path.Combine(Path.GetDirectoryName(m.ProfilePath)!, "acceptance-next.sqlite")))]));
        var setupPath = Path.Combine(root, "setup-request.json");
        Write(setupPath, setup);
        // Setup receives the request path together with the hash of the bytes written, so any
        // change to the file between writing and applying breaks the match.
        var installed = InstallationSetupCoordinator.ApplyAndCompleteWindows(setupPath, Hash(setup));
        // Inspects the installed target under versions/<targetSha256>, the directory name being
        // the target's pinned hash.
        var borrowedPublisher = BorrowedPublisherWindowsChecks.Run(Path.Combine(versions, targetSha256), owner, publisherSha256);
        // Order matters here: data sources are provisioned first, then approval is prepared from
        // the catalog and members, data is removed under that approval, and the identity phase
        // receives both results plus the remaining flags.
        var sources = NativeRecoveryDataWindowsChecks.Provision(profiles, owner);
        var approval = NativeRecoveryApprovalWindowsChecks.Prepare(root, catalog, members, packagePath, publisherSha256,
            issuer, release, lateExpiry, controlLateExpiry);
        var data = NativeRecoveryDataWindowsChecks.Remove(approval, sources);
        var identities = NativeRecoveryIdentityWindowsChecks.Run(approval, data, issuer, release, renewed, lateExpiry,
            packageApply, packageAbsence, packageResume, controlCrash, controlBoundary, controlLateExpiry,
            prepareForSetup, expiryDuringResume);
        return new
        {
            status = "NATIVE_INSTALLATION_SETUP_COMPLETE_AND_UNINSTALL_RECOVERY_FIXTURE_RUN",
            installationRoot = root,
            installed,
            borrowedPublisher,
            approval,
            data,
            identities
        };
    }

    /// <summary>
    /// Stands in for the enrollment server only: the key, CSR, origin journal phases, certificate
    /// store entry and profile files are written as Enroll writes them, with a self-issued
    /// certificate and an issuer-signed policy.
    /// </summary>
    private static CollectorProfile Enroll(string location, string owner, ECDsa issuer, int index, DateTimeOffset now)
    {
        // Every identifier in the scope is random, so two enrollments never share a tenant,
        // project, campaign or source.
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var nonce = Guid.NewGuid();
        var issuerPem = issuer.ExportSubjectPublicKeyInfoPem();
        var origin = new EnrollmentOriginRecord("ralbevia.enrollment-origin.v1", nonce, location, owner, scope.TenantId,
            scope.ProjectId, "https://localhost/", issuerPem, "RALBEVIA-" + nonce.ToString("N"), now, "intent");
        EnrollmentOrigin.CreateWindowsDirectory(location);
        // The lock file is opened with CreateNew and no sharing and is held until the method
        // returns, so a second enrollment into the same location fails at this line.
        using var initializationMutex = new FileStream(Path.Combine(location, "enrollment-origin.lock"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // The origin record is saved at each phase in turn (intent, csr, issued, completed), and
        // every later save carries the fields added before it.
        EnrollmentOrigin.SaveWindows(origin);
        // A persisted, non-exportable signing key named by the origin record; the CSR, the
        // self-signed certificate and the later key id all come from it.
        using var persistedKey = CngKey.Create(CngAlgorithm.ECDsaP256, origin.KeyName, new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None
        });
        using var device = new ECDsaCng(persistedKey);
        origin = origin with
        {
            Phase = "csr",
            CsrPem = new CertificateRequest("CN=RALBEVIA enrollment request", device, HashAlgorithmName.SHA256).CreateSigningRequestPem()
        };
        EnrollmentOrigin.SaveWindows(origin);
        // Twelve hours outlasts the longest flag combination (expiry waits plus a fifty-minute
        // re-approval) while staying inside the 24-hour policy lease bound.
        var policy = PolicyVerifier.Sign(new(scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1), now.AddHours(12), now.AddHours(12),
            "Europe/Zagreb", 0, 24, [DayOfWeek.Monday], "ralbevia.lab", ["order.save"], Guid.NewGuid(), new('a', 64), "P1"), issuer);
        // Validity starts a minute in the past so that checks made immediately afterwards are not
        // rejected as not-yet-valid, and it lasts one day.
        using var installed = new CertificateRequest("CN=RALBEVIA synthetic source " + scope.SourceId.ToString("N"), device,
            HashAlgorithmName.SHA256).CreateSelfSigned(now.AddMinutes(-1), now.AddDays(1));
        var result = new EnrollmentOriginResult(scope, installed.ExportCertificatePem(), "fixture-source-" + index, policy);
        // Assigning origin inside the call keeps Result on the record, so the completed phase
        // saved later still includes it.
        EnrollmentOrigin.SaveWindows(origin = origin with { Phase = "issued", Result = result });
        // The certificate goes into the current user's personal store, which is where the
        // profile's SHA-256 certificate hash is expected to be found.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(installed);
        }
        Write(Path.Combine(location, "policy.json"), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions)));
        Write(Path.Combine(location, "issuer-public.pem"), Encoding.UTF8.GetBytes(issuerPem));
        var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope, "policy.json", "issuer-public.pem",
            installed.GetCertHashString(HashAlgorithmName.SHA256), result.KeyId, "https://localhost/v1/ingest/batches");
        Write(Path.Combine(location, "profile.json"), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(profile, PolicyVerifier.JsonOptions)));
        EnrollmentOrigin.SaveWindows(origin with { Phase = "completed" });
        // The profile is reloaded from disk, so the returned object reflects the files exactly as
        // written.
        return CollectorProfile.Load(Path.Combine(location, "profile.json"));
    }

    /// <summary>A release-signed update offer moving the context's current package to this one.</summary>
    private static (byte[] Manifest, byte[] Signature, Guid UpdateId) Offer(UpdateContext current, byte[] package,
        string version, long sequence, ECDsa release, DateTimeOffset now)
    {
        // Seven fractional digits plus a literal Z; callers pass times derived from UtcNow, so the
        // suffix matches the offset.
        static string Stamp(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
        var id = Guid.NewGuid();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["protocol"] = "cylavan.update.v1", ["update_id"] = id.ToString("D"), ["action"] = "update",
            ["tenant_id"] = current.TenantId.ToString("D"), ["project_id"] = current.ProjectId.ToString("D"),
            ["campaign_id"] = current.CampaignId.ToString("D"), ["source_id"] = current.SourceId.ToString("D"),
            ["policy_sha256"] = current.PolicySha256, ["from_package_sha256"] = current.CurrentPackageSha256,
            ["package_sha256"] = Hash(package), ["package_bytes"] = package.Length, ["target_version"] = version,
            ["sequence"] = sequence, ["ring"] = current.Ring, ["key_id"] = current.TrustedKeyId,
            ["issued_at"] = Stamp(now.AddMinutes(-1)), ["expires_at"] = Stamp(now.AddHours(1))
        });
        // IEEE P1363 format gives the fixed-length r||s encoding, which is 64 bytes for P-256,
        // rather than DER.
        return (manifest, release.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), id);
    }
}
