/*
 * Runs a Windows-only end-to-end check that two registered collector profiles can be held together
 * as one installation set, and that each hold blocks competing users through real Windows file
 * sharing. It builds a private temporary tree. For each profile it writes a signed policy, an
 * issuer key, a use lock, an accepted update journal and a pending-intent marker, then registers
 * both profiles in one catalog. It then exercises runtime admission, the set lease, member and set
 * attempt journals and the publisher, recording each passed label in checks. The first failed
 * assertion throws, and the finally block removes the whole tree.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

static class InstallationProfileSetWindowsChecks
{
    public static object Run()
    {
        // The guard is repeated here so that the Windows identity and ACL calls below cannot run
        // on other hosts, even when Run is called directly.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("installation_set_native_fixture_requires_windows");
        var checks = new List<string>();
        // owner is the current user's SID string, used as directory owner, catalog owner and lease
        // owner. root gets a fresh GUID in N format (32 hex digits), so concurrent runs do not
        // share a tree.
        string owner = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value, root = Path.Combine(Path.GetTempPath(), "ralbevia-installation-set-native-" + Guid.NewGuid().ToString("N"));
        CreatePrivateDirectory(root);
        // versions holds the catalog and the set attempt journal, kept apart from the per-profile
        // directories.
        var versions = Path.Combine(root, "versions"); CreatePrivateDirectory(versions);
        // There are two independent P-256 keys. issuer signs each policy and is exported as the
        // issuer public key file; signer signs the update offer and initializes the acceptance
        // journal.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var profiles = new List<CollectorProfile>(); var entries = new List<RegisteredInstallationProfile>(); var inputs = new List<PendingProfileInstallation>();
        // installBytes are never installed. Only their SHA-256 and length enter the offer and the
        // pending intent.
        var now = DateTimeOffset.UtcNow; byte[] installBytes = "SYNTHETIC PROFILE SET NEVER INSTALLED"u8.ToArray();
        try
        {
        // Two passes build two profiles whose scopes use four fresh GUIDs each, so the catalog
        // holds two distinct members.
        for (int profileIndex = 0; profileIndex < 2; profileIndex++)
        {
            var location = Path.Combine(root, "profile" + profileIndex); CreatePrivateDirectory(location);
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // The policy window opens a minute before now and closes an hour after it, so
            // verification at now succeeds.
            var signed = PolicyVerifier.Sign(new(scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1), now.AddHours(1), now.AddHours(1),
                "Europe/Zagreb", 0, 24, [DayOfWeek.Monday], "ralbevia.lab", ["order.save"], Guid.NewGuid(), new('a', 64), "P1"), issuer);
            // The second item of the verification result is the policy identity. It is reused in
            // the update context, as policy_sha256 in the offer, and in the pending intent.
            var identity = PolicyVerifier.VerifyDocument(signed, issuer, scope, "0.0.0").Item2;
            var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope, Path.Combine(location, "policy.json"), Path.Combine(location, "issuer.pem"), new('a', 64), "lab.key", "https://localhost/v1/ingest/batches");
            var profilePath = Path.Combine(location, "profile.json"); var profileBytes = JsonSerializer.SerializeToUtf8Bytes(profile, PolicyVerifier.JsonOptions);
            File.WriteAllBytes(profilePath, profileBytes); File.WriteAllText(profile.IssuerPublicKeyPath, issuer.ExportSubjectPublicKeyInfoPem());
            File.WriteAllBytes(profile.PolicyPath, JsonSerializer.SerializeToUtf8Bytes(signed, PolicyVerifier.JsonOptions));
            // The use lock must exist before any lease is taken. Its content is a placeholder;
            // later steps hold it open to prove the set respects it.
            File.WriteAllText(profile.PolicyPath + ".use.lock", "SYNTHETIC USE LOCK");
            // The current context sits at version 1.0.0 with sequence 10 and a package hash of 64
            // 'b' characters. The offer moves to 2.0.0 with sequence 11 and names that hash as
            // from_package_sha256.
            var current = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, identity, new('b', 64), new(1, 0, 0), 10, "lab", "fixture-release");
            Guid offeredUpdateId = Guid.NewGuid();
            byte[] unsigned = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["protocol"] = "cylavan.update.v1", ["update_id"] = offeredUpdateId.ToString("D"), ["action"] = "update", ["tenant_id"] = scope.TenantId.ToString("D"), ["project_id"] = scope.ProjectId.ToString("D"),
                ["campaign_id"] = scope.CampaignId.ToString("D"), ["source_id"] = scope.SourceId.ToString("D"), ["policy_sha256"] = identity, ["from_package_sha256"] = current.CurrentPackageSha256,
                ["package_sha256"] = Sha256Hex(installBytes), ["package_bytes"] = installBytes.Length, ["target_version"] = "2.0.0", ["sequence"] = 11L, ["ring"] = "lab", ["key_id"] = "fixture-release",
                ["issued_at"] = Timestamp(now.AddMinutes(-1)), ["expires_at"] = Timestamp(now.AddHours(1))
            });
            // IEEE P1363 format concatenates r and s at fixed width, which is 64 bytes for P-256.
            byte[] unsignedSignature = signer.SignData(unsigned, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var journal = Path.Combine(location, "acceptance.sqlite"); UpdateAcceptanceJournal.Initialize(journal, current, signer);
            // offeredResult hashes the serialized acceptance result, so the marker and the set
            // inputs bind the exact accepted outcome, not only the offer.
            string offeredResult = Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(UpdateAcceptanceJournal.Accept(journal, unsigned, unsignedSignature, installBytes, signer, current, now)));
            // The pending-intent marker puts each profile into the maintenance state the set lease
            // works on. It binds the update id, offer hash, result hash, policy identity and
            // package hash.
            File.WriteAllBytes(UpdateBarrier.PathFor(profile), PendingInstallationLease.EncodePendingIntent(offeredUpdateId, Sha256Hex(unsigned), offeredResult, identity, Sha256Hex(installBytes)));
            profiles.Add(profile);
            entries.Add(new(scope, profilePath, profile.PolicyPath, Sha256Hex(profileBytes)));
            inputs.Add(new(profilePath, journal, offeredUpdateId, Sha256Hex(unsigned), offeredResult, unsigned, unsignedSignature, installBytes, signer, issuer, current));
        }
        // The catalog is created only after both profiles and markers exist, with versions as its
        // root and the current user as owner.
        InstallationProfileCatalogStore.InitializeNewWindows(new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), versions, owner, entries.ToArray()));
        Check(true, "explicit catalog initialization verifies two signed P1 profiles with actual private Windows DACLs");
        var catalogPath = InstallationProfileCatalogStore.PathFor(versions);
        // Catalog bytes are captured here and compared at the end, to prove no denied operation
        // changed membership.
        byte[] before = File.ReadAllBytes(catalogPath);
        // While a runtime reader holds the first profile, acquiring the whole set must fail with a
        // sharing violation. Leaving the using block releases the reader.
        using (InstallationProfileAdmission.AcquireRuntimeWindows(versions, owner, entries[0].ProfilePath))
            Denied(() => { using var _ = InstallationSetLease.AcquireExistingWindows(versions, owner, inputs, now); }, "actual runtime catalog reader blocks installation set with Windows sharing32");
        Check(true, "runtime reader releases before next acquisition");
        // Holding the second profile's use lock, even read-only with read sharing, must still
        // block the set.
        using (var heldLock = new FileStream(profiles[1].PolicyPath + ".use.lock", FileMode.Open, FileAccess.Read, FileShare.Read))
            Denied(() => { using var _ = InstallationSetLease.AcquireExistingWindows(versions, owner, inputs, now); }, "active second policy use lock blocks set even after first profile prepared");
        // Opening the first use lock with no sharing succeeds only if no other handle remains.
        // This proves the failed set acquisition released the first member it had taken.
        using (var releaseProbe = new FileStream(profiles[0].PolicyPath + ".use.lock", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Check(true, "failure on second member releases first member's actual Windows use lock");
        // With nothing else held, the set lease succeeds, and everything inside this block runs
        // while both members stay held.
        using (var group = InstallationSetLease.AcquireExistingWindows(versions, owner, inputs, now))
        {
            group.RequireCurrent();
            Check(group.ProfileCount == 2 && group.InstallAuthorization == "NOT_GRANTED", "all registered profiles hold independent fresh signed approval/policy/marker leases without install grant");
            var memberAttempts = new List<InstallationMemberAttemptPointer>();
            foreach (var entry in entries)
            {
                // Each member gets its own attempt journal beside its profile file. The receipt's
                // binding hash is what the set journal records for that member.
                var attemptJournalPath = Path.Combine(Path.GetDirectoryName(entry.ProfilePath)!, "installation-attempt.sqlite");
                var memberReceipt = InstallationAttemptJournal.BeginNew(attemptJournalPath, group.Member(entry.Scope));
                memberAttempts.Add(new(entry.ProfilePath, attemptJournalPath, memberReceipt.BindingSha256));
            }
            var setJournalPath = Path.Combine(versions, "set-attempt.sqlite");
            // The set journal is created under versions with a fresh id and the member pointers,
            // tying both attempt journals to the held group.
            var setReceipt = InstallationSetAttemptJournal.BeginNewWindows(setJournalPath, group, Guid.NewGuid(), memberAttempts);
            Check(setReceipt.Status == "PREPARED_NOT_INSTALLED" && setReceipt.Members.Length == 2 && setReceipt.InstallAuthorization == "NOT_GRANTED",
                "actual Windows set journal initialization binds both signed approved profiles without binary evidence or install grant");
            Check(InstallationSetAttemptJournal.RequireWindows(setJournalPath, setReceipt.BindingSha256, group).Status == "PREPARED_NOT_INSTALLED",
                "native set journal readback revalidates catalog, all approvals and independent attempt journals");
            bool legacyOverloadClosed = false;
            // The group-only publisher overload is called with placeholder strings and must refuse
            // with installation_set_attempt_required. Any other exception escapes and fails the
            // run.
            try { using (NativeVersionPublisher.PublishWindows(group, group.Member(entries[0].Scope), "missing", "pin", "missing", versions, owner, "pin")) { } }
            catch (InvalidDataException exception) when (exception.Message == "installation_set_attempt_required") { legacyOverloadClosed = true; }
            Check(legacyOverloadClosed, "group-only legacy publisher overload cannot bypass durable set journal");
            Denied(() => { using var _ = InstallationProfileAdmission.AcquireRuntimeWindows(versions, owner, entries[0].ProfilePath); }, "held set blocks first runtime admission with Windows sharing32");
            Denied(() => { using var _ = InstallationProfileAdmission.AcquireRuntimeWindows(versions, owner, entries[1].ProfilePath); }, "held set blocks second runtime admission with Windows sharing32");
            foreach (var entry in entries)
            {
                // Write opens on the profile and policy files are refused even when the opener
                // shares read and write, so the set's own handles must not share writing.
                Denied(() => { using var _ = new FileStream(entry.ProfilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite); }, "held profile metadata denies Windows write access");
                Denied(() => { using var _ = new FileStream(entry.PolicyPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite); }, "held signed policy denies Windows write access");
            }
            Denied(() => { using var _ = new FileStream(catalogPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite); }, "catalog membership remains frozen under actual Windows sharing");
        }
        // Once the group is disposed, no file handle blocks admission. Runtime admission must
        // still fail with installation_active_attempt, because the durable set journal remains
        // active.
        bool postGroupRuntimeClosed = false;
        try { using var _ = InstallationProfileAdmission.AcquireRuntimeWindows(versions, owner, entries[1].ProfilePath); }
        catch (InvalidDataException exception) when (exception.Message == "installation_active_attempt") { postGroupRuntimeClosed = true; }
        Check(postGroupRuntimeClosed, "after group disposal durable active attempt still blocks runtime admission");
        // Inspection must find the active attempt with no group held and without resuming it.
        Check(InstallationActiveAttemptStore.InspectWindows(versions, owner) is not null,
            "native read-only active attempt inspection survives released group lease without resume");
        Check(File.ReadAllBytes(catalogPath).AsSpan().SequenceEqual(before), "all denied operations preserve exact catalog bytes");
        // Both pending markers must still exist, showing nothing installed or cleared them.
        Check(profiles.All(p => File.Exists(UpdateBarrier.PathFor(p))), "both approved pending markers remain; no binary mutation or resume");
        return new { Command = "NATIVE_REGISTERED_PROFILE_SET_LEASE_PASS", Checks = checks, Upgrade = "ACTUAL_WINDOWS_ONLY", ServiceInstall = "NOT_RUN", MsiService = "NOT_RUN", CleanRebootService = "NOT_RUN", TwoArtifactHardwarePair = "NOT_RUN", ReleasePublication = "NONE" };
        }
        finally
        {
            // The whole tree, including journals and catalog, is deleted whether the checks pass
            // or throw.
            Directory.Delete(root, true);
        }
        // Check records the label on success and throws it as the message on failure, so the first
        // failed assertion names itself.
        void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        // Denied passes only on Win32 error 32, a sharing violation, read from the low 16 bits of
        // HResult (for example, 0x80070020 & 0xffff = 32). A normal return throws the label, and
        // any other exception propagates unchanged.
        void Denied(Action action, string label)
        {
            try { action(); }
            catch (IOException error) when ((error.HResult & 0xffff) == 32) { checks.Add(label); return; }
            throw new Exception(label);
        }

        // Each directory gets a protected DACL that drops inherited entries. It sets the current
        // user as owner and grants full control to that user, LocalSystem (S-1-5-18) and
        // Administrators (S-1-5-32-544), inherited by children. WindowsPrivateDirectory then
        // validates the result.
        void CreatePrivateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            var security = new System.Security.AccessControl.DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new System.Security.Principal.SecurityIdentifier(owner));
            foreach (var sid in new[] { owner, "S-1-5-18", "S-1-5-32-544" })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(directory).SetAccessControl(security);
            WindowsPrivateDirectory.Validate(directory, owner);
        }
    }

    /// <summary>
    /// Formats the instant as UTC text with seven fractional digits and a literal Z. The offset is
    /// not converted; both callers here pass values derived from UtcNow, whose offset is zero.
    /// </summary>
    static string Timestamp(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

    /// <summary>
    /// Lowercase hex SHA-256 digest of the bytes, 64 characters for any input.
    /// </summary>
    static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
