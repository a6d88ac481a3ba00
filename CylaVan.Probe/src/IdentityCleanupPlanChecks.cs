/*
 * Runs a sequence of expectations against identity-cleanup planning, using real P-256 keys,
 * self-signed certificates and an issuer-signed roster, with synthetic native key and inventory
 * metadata. Run first builds one consistent baseline: a key, a local certificate, a verified
 * roster and a four-phase enrollment origin bundle. ObservationFor and planner then rebuild
 * observations and plans from that baseline, changing one piece at a time through optional
 * arguments and record with-expressions. The good plan is then combined with data, draft and
 * package observations into a full cleanup envelope, which the optional suites selected by the
 * flags reuse. The first failed expectation throws; otherwise an anonymous summary lists every
 * passed label in order.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class IdentityCleanupPlanChecks
{
    internal static object Run(bool inventoryAdmission = false, bool currentInventory = false, bool fenceTransition = false)
    {
        var checks = new List<string>();
        // Check throws with the label as its message when the condition fails, so the run stops at
        // the first broken expectation. Otherwise it appends the label to the list that Run
        // returns.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Reject passes only when the action throws InvalidDataException, ContractException or
        // JsonException. Any other exception type does not match the filter and propagates. An
        // action that returns normally makes Reject throw with the label.
        void Reject(Action action, string label)
        {
            try { action(); }
            catch (Exception error) when (error is InvalidDataException or ContractException or JsonException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // Lowercase hex SHA-256, always 64 characters. Roster pins and manifest hashes are built
        // with it so they compare exactly with the planner's own values.
        static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        // keyOwner supplies the certificate public key and SPKI. issuer is a separate key that
        // signs and later verifies the roster, so the roster signature is a real P-256 signature.
        using var keyOwner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The four scope GUIDs are formatted with N, which gives 32 hex digits with no dashes. The
        // same pattern is rebuilt for secondScope later, so the subject name, roster and inventory
        // all agree on one source identity string.
        var sourceKeyId = $"ralbevia.{scope.TenantId:N}.{scope.ProjectId:N}.{scope.CampaignId:N}.{scope.SourceId:N}";
        var certificateRequest = new CertificateRequest($"CN={sourceKeyId}", keyOwner, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        // Both certificates come from the same request and key, so they share the same SPKI and
        // differ only in validity. current spans one day either side of now, while expired ended
        // two days ago.
        using var current = certificateRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        using var expired = certificateRequest.CreateSelfSigned(now.AddDays(-3), now.AddDays(-2));
        // Thumbprints are lowercased so they match Hash output and the ordinal comparisons used
        // for the roster order.
        var thumb = current.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        var oldThumb = expired.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        var spki = Hash(keyOwner.ExportSubjectPublicKeyInfo());
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-identity-plan-" + Guid.NewGuid().ToString("N"));
        var op = Guid.NewGuid();
        var name = "RALBEVIA-" + op.ToString("N");
        // Builds one origin file record per phase. The last value is the phase length plus one as
        // 32 hex digits: "intent" gives 7, which is 31 zeros followed by 7, and "csr" gives 31
        // zeros followed by 4, so each phase gets a distinct value.
        InventoryDataFile OriginFile(string phase) => new(Path.Combine(root, "enrollment-origin." + phase + ".dpapi"), 42,
            new string('e', 64), "0000000000000001", (phase.Length + 1).ToString("x32"));
        // Only intent lacks the SPKI, and only issued and completed carry the "source-key" name
        // and the current thumbprint. The four records therefore form the chain that the planner
        // must see complete before it proposes removal.
        EnrollmentOriginObservation Record(string phase) => new(new EnrollmentOriginValue(scope, op, phase, name,
                phase == "intent" ? null : spki, phase is "issued" or "completed" ? "source-key" : null,
                phase is "issued" or "completed" ? thumb : null, new string('f', 64),
                phase is "issued" or "completed" ? "LOCAL_ENROLLMENT_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT" : "INTENT_OR_CSR_SYNTHETIC"),
            OriginFile(phase),
            phase == "intent" ? "NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN" : "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT");
        var provider = System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider;
        // The ACL owner SID is the same string later passed to UninstallIdentityCleanupPlan.Create
        // and RequireBinding. The bad-key cases change this owner or the descriptor hash to show
        // that a mismatch preserves the key.
        var aclObservation = CngKeyOwnerAclModel.Observe(
            "S-1-5-21-101-102-103-1001", new string('a', 64), true, true, [
                new CngKeyAclRule(0, 0, 2032127, "S-1-5-21-101-102-103-1001", false),
            ]);
        // The key name, SPKI and ACL here are the baseline key. Most later variants are built from
        // this value with with-expressions.
        var key = new NativeKeyIdentity(new NativeKeyDescriptor(name, "ECDSA_P256", 0, 0),
            "unique-file", spki, 2, 0, "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT", aclObservation);
        // The local certificate points at the software provider and at the key's container name.
        // That link ties the certificate to key and is what the ambiguous-reference variants
        // disturb.
        var local = new NativeCertificateIdentity(thumb, spki, sourceKeyId, provider, name, 0, 0, 0);
        var request = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1",
            Guid.NewGuid(), Guid.NewGuid(), new string('b', 64), scope, new string('c', 64), "source-key", thumb);
        // Both the current and the expired thumbprint are listed under the same SPKI, sorted
        // ordinally by hash. The expired one is never placed in the local inventory, which
        // produces the NOT_OBSERVED coverage entry checked later.
        var roster = new SourceIdentityRoster("cylavan.source-identity-roster.v1", request, false, "source-key",
            new[] { new SourceCertificateIdentity("source-key", thumb, spki), new SourceCertificateIdentity("source-key", oldThumb, spki) }
                .OrderBy(c => c.CertificateSha256, StringComparer.Ordinal).ToArray(), [], now, now.AddMinutes(20), "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
        // The roster is signed, encoded and then verified against the hash of its encoded bytes.
        // roster is reassigned to the value Verify returns, so every later statement is the
        // verified roster and not the unsigned one.
        var signed = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster, issuer));
        roster = SourceIdentityRosterProof.Verify(signed, Hash(signed), issuer, request, now);
        // The inventory request pins the roster input by Hash(signed), which the good plan must
        // echo back in Inputs.Rosters.
        var inputs = new UninstallIdentityInventoryRequest("cylavan.uninstall-identity-inventory-request.v1",
            Path.Combine(root, "draft.json"), new string('d', 64),
            [new UninstallIdentityRosterInput(scope, Path.Combine(root, "roster.json"), Hash(signed))]);
        var bundle = new EnrollmentOriginBundleObservation(Path.Combine(root, "profile.json"), scope, null,
            new[] { "intent", "csr", "issued", "completed" }.Select(Record).ToArray(),
            "COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT");
        // A null argument falls back to the baseline value, but an empty array is used as given.
        // noOrigin relies on this: it passes [] for enrollment to mean no origin bundle at all.
        // The reconciliation is recomputed here from keys, certificates and rosters rather than
        // copied from a caller.
        UninstallIdentityInventoryObservation ObservationFor(NativeKeyIdentity[]? keys = null,
            NativeCertificateIdentity[]? certs = null, SourceIdentityRoster[]? statements = null,
            EnrollmentOriginBundleObservation[]? enrollment = null, RotationOriginObservation[]? rotations = null)
            => new("cylavan.uninstall-identity-inventory-observation.v8", request.InstallationId, request.UninstallId, request.CatalogSha256,
                IdentityInventoryReconciliation.Observe(keys ?? [key], certs ?? [local], statements ?? [roster]),
                rotations ?? [], enrollment ?? [bundle],
                new UninstallControlInventoryObservation("cylavan.uninstall-control-inventory-observation.v1",
                    request.InstallationId, request.UninstallId, request.CatalogSha256,
                    [], [], [], [], [], [], "SYNTHETIC",
                    "NOT_GRANTED"),
                new UninstallPackageInventoryObservation("cylavan.uninstall-package-inventory-observation.v2", [], [], [],
                    "SYNTHETIC", "NOT_GRANTED"),
                "NOT_GRANTED", "NOT_GRANTED");
        // A null observation, input or statement set falls back to the baseline. Every plan is
        // created for the same owner SID as the ACL observation.
        var planner = (UninstallIdentityInventoryObservation? observed = null, UninstallIdentityInventoryRequest? input = null,
            SourceIdentityRoster[]? statements = null) => UninstallIdentityCleanupPlan.Create(
            observed ?? ObservationFor(), input ?? inputs, statements ?? [roster], "S-1-5-21-101-102-103-1001");
        var good = planner();
        // The binding check is run against a freshly rebuilt observation, not the one the plan
        // came from. The later tampered plans rely on the same call throwing.
        UninstallIdentityCleanupPlan.RequireBinding(good, ObservationFor(), "S-1-5-21-101-102-103-1001");
        Check(good.Keys.Single().Disposition == "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS" &&
            good.Certificates.Single().Disposition == "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS" &&
            good.Unresolved.Length == 0, "closed local origin and exact signed roster propose own key and certificate");
        Check(good.RemovalAuthorization == "NOT_GRANTED",
            "proposal never grants native deletion authority");
        Check(good.Inputs.Rosters.Single().Sha256 == Hash(signed) && good.Statements.Single() == roster,
            "actual P256 signed issuer input pin and statement retained");
        Check(good.Coverage.Single(c => c.Identity == oldThumb).Observation == "NOT_OBSERVED_AT_SNAPSHOT_NO_REMOVAL_ASSERTION",
            "expired historical certificate missing locally remains explicit coverage without absence grant");
        // Two independent planner calls must serialize to identical bytes. Any ordering that
        // depends on dictionary or hash order would break this.
        Check(JsonSerializer.SerializeToUtf8Bytes(good).AsSpan().SequenceEqual(
            JsonSerializer.SerializeToUtf8Bytes(planner())), "deterministic proposal bytes for same observations");
        // The orphan keeps the valid ACL and the RALBEVIA- name prefix but has a different SPKI and
        // unique name, so only the prefix could tie it to this installation.
        var orphan = key with { Descriptor = new NativeKeyDescriptor("RALBEVIA-orphan", "ECDSA_P256", 0, 0), UniqueName = "orphan-unique", SpkiSha256 = new string('1', 64) };
        // The foreign RSA key has no SPKI, unique name, ACL or state, so there is nothing that
        // could link it to the installation.
        var foreignKey = new NativeKeyIdentity(new NativeKeyDescriptor("foreign-rsa", "RSA", 0, 0), null, null, null, null,
            "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
        var foreign = new NativeCertificateIdentity(new string('2', 64), new string('3', 64), "personal", null, null, 0, 0, 0);
        var preserved = planner(ObservationFor([key, orphan, foreignKey], [local, foreign]));
        Check(preserved.Keys.Where(k => k.Name != name).All(k => k.Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL") &&
            preserved.Unresolved.Length == 0, "RALBEVIA prefix and opaque foreign key remain preserved without invented membership");
        Check(preserved.Certificates.Single(c => c.Sha256 == foreign.Sha256).Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL",
            "foreign certificate preserved");
        // wrongFlags is the foreign certificate redirected at the baseline provider, container and
        // SPKI. Each variant in the loop removes or changes one part of that reference: the SPKI,
        // flags, provider type, or the case of the container or provider.
        var wrongFlags = foreign with { SpkiSha256 = spki, Provider = provider, Container = name };
        // Even a case-only change to the container or provider name must count as ambiguous. It
        // must preserve the known key and add a KEY item to Unresolved.
        foreach (var ambiguous in new[] { wrongFlags, wrongFlags with { SpkiSha256 = null },
            wrongFlags with { SpkiSha256 = null, Flags = 0x20 }, wrongFlags with { SpkiSha256 = null, ProviderType = 1 },
            wrongFlags with { SpkiSha256 = null, Container = name.ToLowerInvariant() },
            wrongFlags with { SpkiSha256 = null, Provider = provider.ToLowerInvariant() } })
        {
            var ambiguousPlan = planner(ObservationFor(null, [local, ambiguous]));
            Check(ambiguousPlan.Keys.Single().Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL" &&
                ambiguousPlan.Keys.Single().Reason == "FOREIGN_OR_AMBIGUOUS_CERTIFICATE_REFERENCE" &&
                ambiguousPlan.Unresolved.Any(i => i.Kind == "KEY"),
                "foreign SPKI or ambiguous container flags/type preserve known key and expose blocker");
        }
        // Passing an empty enrollment array removes the origin bundle while the public identity
        // still matches the roster. The plan must then keep the key and report
        // LOCAL_CREATION_ORIGIN_UNPROVEN.
        var noOrigin = planner(ObservationFor(null, null, null, []));
        Check(noOrigin.Keys.Single().Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL" &&
            noOrigin.Unresolved.Any(i => i.Reason == "LOCAL_CREATION_ORIGIN_UNPROVEN"),
            "matching public identity alone cannot adopt a key");
        // The chain stops after intent and csr, so it lacks the issued and completed records that
        // carry the key name and thumbprint.
        var incompleteOrigin = bundle with
        {
            Records = [Record("intent"), Record("csr")],
            Status = "INCOMPLETE_ENROLLMENT_CHAIN_KEY_OR_REMOTE_OUTCOME_UNPROVEN"
        };
        Check(planner(ObservationFor(null, null, null, [incompleteOrigin])).Unresolved.Any(i => i.Kind == "LOCAL_ORIGIN"),
            "present key with incomplete enrollment chain requires review");
        // A bundle whose only record is completed still lacks the earlier phases, so the key must
        // not become a removal candidate.
        Check(planner(ObservationFor(null, null, null, [bundle with { Records = [Record("completed")] }])).Keys.Single().Disposition ==
                "PRESERVE_NOT_APPROVED_FOR_REMOVAL",
            "completed label without complete phase set cannot propose removal");
        // Each variant breaks one native precondition: no ACL, a different owner SID, a different
        // descriptor hash, no unique name, or a state string other than the observed one. Each
        // must preserve the key.
        foreach (var badKey in new[]
        {
            key with { OwnerAcl = null },
            key with { OwnerAcl = aclObservation with { OwnerSid = "S-1-5-21-9" } },
            key with { OwnerAcl = aclObservation with { DescriptorSha256 = new string('G', 64) } },
            key with { UniqueName = null },
            key with { State = "CALLER_VERIFIED" },
        })
        {
            Check(planner(ObservationFor([badKey])).Keys.Single().Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL",
                "missing owner descriptor unique name or native state preserves key");
        }
        // alias has a different container name but the same persisted unique name as the baseline
        // key. The planner must flag the baseline key as an unresolved physical alias.
        var alias = orphan with { UniqueName = key.UniqueName };
        Check(planner(ObservationFor([key, alias])).Keys.Single(k => k.Name == name).Reason ==
            "PERSISTED_KEY_ALIAS_UNRESOLVED", "same persisted unique name is unresolved physical alias");
        // clone repeats the baseline SPKI under a different name and unique name. A signed SPKI
        // match alone must not adopt it.
        var clone = key with { Descriptor = new NativeKeyDescriptor("other-container", "ECDSA_P256", 0, 0), UniqueName = "different-unique" };
        Check(planner(ObservationFor([key, clone])).Keys.Single(k => k.Name == clone.Descriptor.Name).Disposition == "PRESERVE_NOT_APPROVED_FOR_REMOVAL",
            "same SPKI in different named key is not adopted from signed association");
        // The expired certificate is present locally with no provider or container. It is
        // public-only, so it can be proposed on its own. The next check adds a foreign provider
        // reference to it, which must turn it into an unresolved item.
        var oldCertificate = new NativeCertificateIdentity(oldThumb, spki, sourceKeyId, null, null, 0, 0, 0);
        Check(planner(ObservationFor(null, [local, oldCertificate], null, null)).Certificates.Single(c => c.Sha256 == oldThumb).Disposition ==
                "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS", "known historical public-only certificate proposed separately");
        Check(planner(ObservationFor(null, [local, oldCertificate with { Provider = "foreign-provider", Container = "foreign-key" }], null, null)).Unresolved.Any(i => i.Identity == oldThumb),
            "known DER with foreign private-provider reference requires review");
        var rotationOp = Guid.NewGuid();
        // The rotation key reuses the orphan's SPKI but is named with the RALBEVIA-rotation-
        // prefix and the rotation operation GUID.
        var rotationKey = orphan with { Descriptor = new NativeKeyDescriptor("RALBEVIA-rotation-" + rotationOp.ToString("N"), "ECDSA_P256", 0, 0) };
        // The roster records the rotation as cancelled without a certificate, so only the SPKI
        // links it to the local rotation key.
        var canceled = roster with
        {
            Rotations = [new SourceRotationIdentity(rotationOp, "source-key", null, rotationKey.SpkiSha256, null,
                "cancelled_without_certificate")],
        };
        // The local rotation origin names the rotation key and its SPKI with outcome "cancelled",
        // matching the signed cancellation.
        var rotation = new RotationOriginObservation(new RotationOriginValue(scope, rotationOp, "cancelled",
                rotationKey.Descriptor.Name, rotationKey.SpkiSha256, null, null, new string('4', 64),
                "LOCAL_ROTATION_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT"), OriginFile("rotation"), "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT");
        // The signed cancellation must reach the planner twice: as the observation's statements
        // and as the planner's statement set.
        var rotationPlan = planner(ObservationFor([key, rotationKey], null, [canceled], null, [rotation]), null, [canceled]);
        Check(rotationPlan.Keys.Single(k => k.Name == rotationKey.Descriptor.Name).Disposition ==
                "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS", "cancelled unissued rotation key with closed origin retains scoped operation membership");
        Check(rotationPlan.Coverage.Any(c => c.Kind == "ROSTER_ROTATION" &&
            c.Identity == rotationOp.ToString("N")), "signed cancelled rotation has explicit coverage");
        // Without the rotation key in inventory, the signed rotation must still appear in
        // coverage, marked NOT_OBSERVED.
        Check(planner(ObservationFor(null, null, [canceled], null, null), null, [canceled]).Coverage.Any(
                c => c.Kind == "ROSTER_ROTATION" && c.Observation.StartsWith("NOT_OBSERVED")),
            "missing historical rotation key remains explicit nonasserting coverage");
        // The second scope differs only in SourceId. It gets its own certificate hash and subject
        // name but the same SPKI, so both scopes point at the one baseline key.
        var secondScope = scope with { SourceId = Guid.NewGuid() };
        var secondInventory = local with
        {
            Sha256 = new string('5', 64),
            SimpleName = $"ralbevia.{secondScope.TenantId:N}.{secondScope.ProjectId:N}.{secondScope.CampaignId:N}.{secondScope.SourceId:N}",
        };
        var secondRoster = roster with
        {
            Request = request with { Scope = secondScope, ClientCertificateSha256 = secondInventory.Sha256 },
            Certificates = [new SourceCertificateIdentity("source-key", secondInventory.Sha256, spki)],
        };
        // The second roster input is pinned with an arbitrary hash. The statements passed in are
        // the in-memory second roster, and the check then expects one key listing both scopes as
        // members.
        var shared = planner(ObservationFor(null, [local, secondInventory], [roster, secondRoster]), inputs with
        {
            Rosters = [inputs.Rosters[0], new UninstallIdentityRosterInput(secondScope, Path.Combine(root, "second-roster.json"), new string('6', 64))],
        }, [roster, secondRoster]);
        Check(shared.Keys.Single().Members.Length == 2 && shared.Keys.Single().Disposition == "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS",
            "shared installation key lists both scopes and requires all member approvals");
        // Each tampered plan changes one field: authorization, uninstall id, a key decision, the
        // coverage, or the unresolved list. RequireBinding must reject every one of them.
        foreach (var badPlan in new[]
        {
            good with { RemovalAuthorization = "GRANTED" },
            good with { UninstallId = Guid.NewGuid() },
            good with { Keys = [good.Keys[0] with { Disposition = "REMOVE_NOW" }] },
            good with { Coverage = [] },
            good with { Unresolved = [new IdentityCleanupIssue("KEY", name, [scope], "invented")] },
        })
        {
            Reject(() => UninstallIdentityCleanupPlan.RequireBinding(badPlan, ObservationFor(), "S-1-5-21-101-102-103-1001"),
                "changed decision coverage operation or authority invalidates plan binding");
        }
        // These cases feed inputs or observations that disagree with the statements or catalog, or
        // that carry caller-supplied flags. Each must be rejected with one of the exception types
        // Reject accepts.
        Reject(() => planner(null, inputs with { Rosters = [] }, null), "empty issuer input set denied");
        Reject(() => planner(null, inputs with
        {
            Rosters = [inputs.Rosters[0] with { Scope = secondScope }],
        }, null), "input and statement scope mismatch denied");
        Reject(() => planner(ObservationFor() with { CatalogSha256 = new string('7', 64) }, null, null),
            "foreign catalog cannot propose cleanup membership");
        // The only change is setting ForeignCertificateReference on the reconciled key. The
        // planner must reject this rather than trust the flag.
        Reject(() => planner(ObservationFor() with { Inventory = ObservationFor().Inventory with
        {
            Keys = [ObservationFor().Inventory.Keys[0] with { ForeignCertificateReference = true }],
        } }, null, null), "caller-supplied association flags cannot substitute recomputed reconciliation");
        Reject(() => planner(ObservationFor(null, null, null, [bundle with { Scope = secondScope }]), null, null), "foreign origin scope denied");
        Reject(() => planner(ObservationFor(null, null, null, [bundle with
        {
            Records = [Record("completed") with { KeyObservation = "CALLER_VERIFIED" }],
        }]), null, null), "caller-supplied key-observation flag denied");
        // Only the completed record's certificate hash changes, so the chain is still complete but
        // no longer matches the signed roster.
        var changed = bundle.Records.Select(r => r.Origin.Phase == "completed" ? r with { Origin = r.Origin with { CertificateSha256 = new string('8', 64) } } : r).ToArray();
        Reject(() => planner(ObservationFor(null, null, null, [bundle with { Records = changed }]), null, null),
            "completed origin must match exact signed certificate and SPKI");
        Reject(() => planner(ObservationFor(null, null, null, null, [rotation with
        {
            Origin = rotation.Origin with { Outcome = "completed" },
        }]), null, [canceled]), "completed rotation cannot replace issuer-confirmed cancellation");
        // The profile data reports source storage not provisioned with no entries. It is shared by
        // the data observation and the manifest, so both describe the same profile.
        var profileData = new InventoryProfileData(scope, Path.Combine(root, "source-not-provisioned"),
            "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION", []);
        var dataObserved = new UninstallDataInventoryObservation("cylavan.uninstall-data-inventory-observation.v1", request.InstallationId,
            request.UninstallId, [profileData], "DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED",
            "NOT_GRANTED", "NOT_GRANTED",
            "NOT_GRANTED");
        // The manifest takes installation, catalog, policy and source key values from the request,
        // and the current thumbprint. The badManifest loop later changes only the source key id or
        // the certificate hash.
        var manifest = new UninstallCleanupManifestDocument("cylavan.uninstall-cleanup-manifest.v1", request.InstallationId,
            request.UninstallId, request.CatalogSha256, "S-1-5-21-101-102-103-1001", scope, request.PolicySha256,
            new string('9', 64), "1.0.0", 11, "lab", "release.key", request.SourceKeyId, thumb, profileData,
            "REMOVE_ALL_LOCAL_PROFILE_DATA", "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY",
            "REMOVE_MANAGED_INSTALLATION_AFTER_ALL_PROFILE_DATA_IDENTITIES_VERIFIED", null);
        var manifestBytes = UninstallCleanupManifest.Encode(manifest);
        var draft = new UninstallDraftObservation("cylavan.uninstall-draft-observation.v1", request.InstallationId, request.UninstallId,
            request.CatalogSha256, [new UninstallDraftManifest(scope, Hash(manifestBytes), manifestBytes)],
            "UNSIGNED_DATA_DRAFT_RELEASE_APPROVAL_REMOTE_RECEIPT_CONTROL_IDENTITY_PACKAGE_PROOFS_REQUIRED", "NOT_GRANTED",
            "NOT_GRANTED", "NOT_GRANTED");
        // The package observation reuses the manifest's package hash, version, sequence and policy
        // hash for the same profile path as the origin bundle.
        var withPackage = ObservationFor() with { Packages = new UninstallPackageInventoryObservation(
            "cylavan.uninstall-package-inventory-observation.v2",
            [new InventoryPackageObservation(manifest.PackageSha256, Path.Combine(root, manifest.PackageSha256),
                [new InventoryPackageProfile(Path.Combine(root, "profile.json"), scope, manifest.Version, manifest.LastSequence,
                    manifest.PolicySha256)], [], [], [], [], [],
                "SYNTHETIC", "NOT_GRANTED")],
            [], [], "SYNTHETIC",
            "NOT_GRANTED") };
        // Encode combines the package-bearing observation, data observation, draft and good plan.
        // The result is deserialized so the checks read the same bytes another reader would.
        var full = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(
            UninstallFullCleanupDraft.Encode(withPackage, dataObserved, draft, good))!;
        using var fullJson = JsonDocument.Parse(full.InventoryCanonicalBytes);
        // The combined inventory must declare the combined v2 protocol and carry the identity plan
        // with exactly one key.
        Check(fullJson.RootElement.GetProperty(nameof(UninstallIdentityInventoryObservation.Protocol)).GetString() ==
            "cylavan.uninstall-combined-inventory.v2" &&
            fullJson.RootElement.GetProperty("IdentityPlan").GetProperty(nameof(IdentityCleanupPlan.Keys)).GetArrayLength() == 1,
            "full native-shaped envelope pins identity proposal in combined v2 inventory");
        // RequireInventoryMatch is expected to throw on a mismatch. Reaching the next line is what
        // records this expectation as passed.
        UninstallCleanupManifest.Decode(full.Manifests[0].CanonicalBytes, full.Manifests[0].Sha256)
            .RequireInventoryMatch(full.InventoryCanonicalBytes);
        checks.Add("per-profile v2 manifest matches complete proposal-bearing inventory");
        // Only the roster input hash in the plan changes. Both the combined inventory hash and the
        // manifest hash must change with it.
        var changedIssuerInput = good with { Inputs = inputs with
        {
            Rosters = [inputs.Rosters[0] with { Sha256 = new string('0', 64) }],
        } };
        var changedFull = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(
            UninstallFullCleanupDraft.Encode(withPackage, dataObserved, draft, changedIssuerInput))!;
        Check(changedFull.InventorySha256 != full.InventorySha256 &&
            changedFull.Manifests[0].Sha256 != full.Manifests[0].Sha256,
            "issuer raw input pin change repins combined inventory and every manifest");
        Reject(() => UninstallFullCleanupDraft.Encode(withPackage, dataObserved, draft, good with { OwnerSid = "S-1-5-21-9" }),
            "foreign plan owner denied by full envelope");
        foreach (var badManifest in new[] { manifest with { SourceKeyId = "other-key" }, manifest with { ClientCertificateSha256 = new string('a', 64) } })
        {
            var changedDraft = draft with
            {
                Manifests = [new UninstallDraftManifest(scope, Hash(UninstallCleanupManifest.Encode(badManifest)),
                    UninstallCleanupManifest.Encode(badManifest))],
            };
            Reject(() => UninstallFullCleanupDraft.Encode(withPackage, dataObserved, changedDraft, good),
                "plan current source key or certificate must match profile manifest");
        }
        // An observation that carries a granted data-deletion authorization must not become a
        // proposal.
        Reject(() => planner(ObservationFor() with { DataDeletionAuthorization = "GRANTED" }, null, null),
            "grant-bearing identity observation cannot become proposal");
        Reject(() => planner(null, null, []), "empty signed-statement set cannot become proposal");
        // 4097 copies of the same rotation origin. The planner must reject this count rather than
        // process every entry.
        var more = Enumerable.Range(0, 4097).Select(_ => rotation).ToArray();
        Reject(() => planner(ObservationFor() with { RotationOrigins = more },
            null, null), "local origin count bound enforced before unbounded processing");
        // The optional suites receive the full envelope together with the same Check and Reject,
        // so their labels are added to the same list and their failures stop the run.
        if (inventoryAdmission)
            CombinedInventoryAdmissionChecks.RunInventory(full, Check, Reject);
        if (currentInventory)
            CurrentInventoryMatchChecks.Run(full, Check, Reject);
        if (fenceTransition)
            FenceTransitionChecks.Run(full, Check, Reject);
        // The summary lists every passed label in order. The remaining fields are fixed strings.
        return new
        {
            Result = "IDENTITY_CLEANUP_MEMBERSHIP_COMPONENT_PASS",
            Checks = checks,
            Roster = "ACTUAL_P256_ISSUER_ROSTER_AND_CERTIFICATE_PUBLIC_IDENTITIES",
            KeyMetadata = "SYNTHETIC_METADATA_NOT_NATIVE_PROOF",
            CurrentInventory = "NOT_RUN",
            RemovalAuthorization = "NOT_GRANTED",
            FenceTransition = "NOT_RUN",
        };
    }
}
