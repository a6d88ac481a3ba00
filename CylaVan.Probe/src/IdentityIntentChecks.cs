/*
 * Builds a synthetic uninstall scenario and checks how an identity removal intent document derived
 * from it is encoded, written, read back and rejected. The scenario has a real P-256 key with a
 * self-signed certificate, a signed and verified source identity roster, four-phase enrollment
 * origin records, and a foreign RSA key and certificate. Each passing assertion or expected
 * rejection adds its label to a list returned in a status object, and the first failure throws
 * with its label. All file checks share one output file in a fresh temporary directory, whose
 * original bytes are restored after each tampering step, and the directory is removed in the
 * finally block.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class IdentityIntentChecks
{
    /// <summary>
    /// The callbacks run only after every check has passed: capture receives the approved
    /// inventory, the document and the data checkpoint bytes, and consume receives the document.
    /// </summary>
    internal static object Run(Action<IdentityRemovalIntents>? consume = null, Action<UninstallCombinedInventory, IdentityRemovalIntents, byte[]>? capture = null)
    {
        var checks = new List<string>();
        // A false condition throws a plain Exception carrying the label, which stops the run; a
        // true one records the label.
        void Assert(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Only ContractException or InvalidDataException counts as a rejection and records the
        // label. Any other exception type escapes the filter unchanged, and a call that completes
        // normally throws with the label.
        void Deny(Action run, string label) { try { run(); } catch (Exception ex) when (ex is ContractException or InvalidDataException) { checks.Add(label); return; } throw new Exception(label); }
        // The GUID in "N" format gives every run its own directory, so concurrent runs cannot
        // share intent files.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-identity-intents-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var output = Path.Combine(root, "intents.json");
        // The source key signs the certificate and supplies the SPKI hash, while the separate
        // issuer key signs only the roster.
        using var source = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var rosterIssuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var op = Guid.NewGuid();
        // The same operation-derived name is used in the key descriptor, the certificate container
        // and every origin record, so all of them refer to one key.
        var name = "RALBEVIA-" + op.ToString("N");
        // Produces 64 lowercase hex characters, the format compared against every digest field
        // below.
        string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
        var commonName = $"ralbevia.{scope.TenantId:N}.{scope.ProjectId:N}.{scope.CampaignId:N}.{scope.SourceId:N}";
        var notBefore = DateTimeOffset.UtcNow;
        // The validity window runs from one day before to one day after the current time.
        using var selectedCertificate = new CertificateRequest("CN=" + commonName, source, HashAlgorithmName.SHA256).CreateSelfSigned(notBefore.AddDays(-1), notBefore.AddDays(1));
        // The lowercase SHA-256 certificate hash serves as the roster thumbprint and the origin
        // thumbprint, and later as a forged preserved-certificate entry.
        var thumb = selectedCertificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        var spki = Sha(source.ExportSubjectPublicKeyInfo());
        const string owner = "S-1-5-21-101-102-103-1001";
        var ownerAcl = CngKeyOwnerAclModel.Observe(owner, new string('a', 64), true, true, [new(0, 0, 2032127u, owner, false)]);
        var selectedKey = new NativeKeyIdentity(new NativeKeyDescriptor(name, "ECDSA_P256", 0, 0), "synthetic-unique", spki,
            2,
            0,
            "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT", ownerAcl);
        var selectedCertificateIdentity = new NativeCertificateIdentity(thumb, spki, commonName, CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider, name, 0, 0, 0);
        // The request names the source-key identity and its thumbprint, which the roster below
        // must repeat.
        var rosterRequest = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", Guid.NewGuid(), Guid.NewGuid(), new string('b', 64), scope, new string('c', 64), "source-key", thumb);
        // The roster lists exactly one identity, pairing the thumbprint with the SPKI, and expires
        // twenty minutes after notBefore.
        var rosterValue = new SourceIdentityRoster("cylavan.source-identity-roster.v1", rosterRequest, false,
            "source-key", [new("source-key", thumb, spki)], [], notBefore, notBefore.AddMinutes(20),
            "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
        var signedRoster = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(rosterValue, rosterIssuer));
        // rosterValue is replaced by the result of verifying the encoded bytes against their own
        // hash, the issuer key and the request, so later steps use the verified roster.
        rosterValue = SourceIdentityRosterProof.Verify(signedRoster, Sha(signedRoster), rosterIssuer, rosterRequest, notBefore);
        var inventoryRequest = new UninstallIdentityInventoryRequest("cylavan.uninstall-identity-inventory-request.v1",
            Path.Combine(root, "draft.json"), new string('d', 64), [new(scope, Path.Combine(root, "roster.json"), Sha(signedRoster))]);
        // The intent phase carries no SPKI, and only the issued and completed phases carry the
        // identity name and thumbprint. The last file field is the phase-name length plus one as
        // 32 hex digits; for example, "csr" gives 4, zero-padded.
        var origin = new EnrollmentOriginBundleObservation(Path.Combine(root, "profile.json"), scope, null,
            new[] { "intent", "csr", "issued", "completed" }.Select(phase => new EnrollmentOriginObservation(new(scope, op, phase, name,
                phase == "intent" ? null : spki,
                phase is "issued" or "completed" ? "source-key" : null,
                phase is "issued" or "completed" ? thumb : null,
                new string('f', 64),
                phase is "issued" or "completed" ? "LOCAL_ENROLLMENT_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT" : "INTENT_OR_CSR_SYNTHETIC"),
                new(Path.Combine(root, "origin-" + phase), 42, new string('e', 64), new string('0', 16), (phase.Length + 1).ToString("x32")),
                phase == "intent" ? "NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN" : "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT")).ToArray(),
            "COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT");
        // The foreign key and certificate lack a unique name, SPKI and ACL, and are expected to
        // end up in the preserved lists rather than the selected ones.
        var foreignKey = new NativeKeyIdentity(new NativeKeyDescriptor("foreign-rsa", "RSA", 0, 0), null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
        var foreignCertificate = new NativeCertificateIdentity(new string('2', 64), null, "foreign", null, null, 0, 0, 0);
        // Reconciliation sees both keys and both certificates against the roster; the control and
        // package inventories are empty and marked NOT_GRANTED.
        var observation = new UninstallIdentityInventoryObservation("cylavan.uninstall-identity-inventory-observation.v8",
            rosterRequest.InstallationId, rosterRequest.UninstallId, rosterRequest.CatalogSha256,
            IdentityInventoryReconciliation.Observe([selectedKey, foreignKey], [selectedCertificateIdentity, foreignCertificate], [rosterValue]), [], [origin],
            new("cylavan.uninstall-control-inventory-observation.v1", rosterRequest.InstallationId, rosterRequest.UninstallId, rosterRequest.CatalogSha256, [], [], [], [], [], [], "SYNTHETIC", "NOT_GRANTED"),
            new("cylavan.uninstall-package-inventory-observation.v2", [], [], [], "SYNTHETIC", "NOT_GRANTED"), "NOT_GRANTED", "NOT_GRANTED");
        var membershipPlan = UninstallIdentityCleanupPlan.Create(observation, inventoryRequest, [rosterValue], owner);
        var dataCheckpoint = new UninstallDataInventoryObservation("cylavan.uninstall-data-inventory-observation.v1",
            rosterRequest.InstallationId, rosterRequest.UninstallId, [], "SYNTHETIC", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
        var approved = new UninstallCombinedInventory("cylavan.uninstall-combined-inventory.v2", owner, observation, dataCheckpoint, membershipPlan);
        // The binding repeats the roster request's installation, uninstall and catalog IDs;
        // changing UninstallId later makes CreateCore refuse it.
        var binding = new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1", rosterRequest.InstallationId, rosterRequest.UninstallId, rosterRequest.CatalogSha256,
            new string('c', 64), new string('d', 64), new string('e', 64), owner, 1);
        // The checkpoint bytes passed here are the ones whose hash is asserted as DataPhaseSha256.
        var document = UninstallIdentityIntents.CreateCore(approved, binding, "synthetic checkpoint no native proof"u8.ToArray());
        try
        {
            Assert(document.Keys.Length == 1 && document.Keys[0].Key == selectedKey && document.Certificates.Length == 1 && document.Certificates[0].Certificate == selectedCertificateIdentity,
                "approved candidate plan retains complete original unique-name/ACL/SPKI and certificate reference tuples");
            Assert(document.PreservedKeys.SequenceEqual(["foreign-rsa"]) && document.PreservedCertificates.SequenceEqual([foreignCertificate.Sha256]), "opaque foreign identities explicitly preserved");
            // The membership plan hash is taken over its System.Text.Json serialization.
            Assert(document.DataPhaseSha256 == Sha("synthetic checkpoint no native proof"u8.ToArray()) && document.MembershipPlanSha256 == Sha(JsonSerializer.SerializeToUtf8Bytes(membershipPlan)), "intent document binds exact data checkpoint and signed-membership proposal");
            var calls = 0;
            // The callback is counted so the assertion can require exactly three invocations for a
            // single write.
            var documentBytes = UninstallIdentityIntents.WriteCore(output, document, () => calls++);
            Assert(calls == 3 && UninstallIdentityIntents.ReadCore(output, document).AsSpan().SequenceEqual(documentBytes), "CreateNew flushed intentions have exact canonical readback");
            Assert(document.RemovalAuthorization == "NOT_GRANTED" && document.UninstallCompletion == "NOT_CONFIRMED" && document.Keys.All(k => k.Status == "IDENTITY_INTENT_PENDING_NOT_REMOVED"), "intentions cannot become native removal confirmations");
            var retryRejected = false;
            // A second write to an existing path must throw IOException and leave the first bytes
            // untouched.
            try { UninstallIdentityIntents.WriteCore(output, document, () => { }); }
            catch (IOException) { retryRejected = true; }
            Assert(retryRejected && File.ReadAllBytes(output).AsSpan().SequenceEqual(documentBytes), "retry cannot overwrite original identity intent plan");
            // Each forged expectation differs from the stored file in a hash, the operation ID or
            // an emptied candidate list, so ReadCore must reject it.
            foreach (var forged in new[] {
                document with { DataPhaseSha256 = new string('f', 64) },
                document with { MembershipPlanSha256 = new string('f', 64) },
                document with { Binding = binding with { UninstallId = Guid.NewGuid() } },
                document with { Keys = [] },
                document with { Certificates = [] } })
                Deny(() => UninstallIdentityIntents.ReadCore(output, forged), "foreign checkpoint/plan/operation or incomplete candidate roster rejected");
            // EncodeCore alone must refuse any grant, any duplicated entry and any selected
            // identity that also appears in a preserved list.
            foreach (var forged in new[] {
                document with { RemovalAuthorization = "GRANTED" },
                document with { UninstallCompletion = "CONFIRMED" },
                document with { CaptureAuthorization = "GRANTED" },
                document with { Keys = [document.Keys[0], document.Keys[0]] },
                document with { PreservedKeys = [name] },
                document with { PreservedCertificates = [thumb] },
                document with { Certificates = [document.Certificates[0], document.Certificates[0]] } })
                Deny(() => UninstallIdentityIntents.EncodeCore(forged), "grant-bearing duplicate or overlapping selected/preserved document rejected");
            // Each variant changes one field of the selected key tuple, so a key that is similar
            // but not identical cannot be encoded.
            foreach (var changed in new[] { selectedKey with { UniqueName = null }, selectedKey with { OwnerAcl = ownerAcl with { OwnerSid = "S-1-5-21-9" } },
                selectedKey with { ExportPolicy = 1 }, selectedKey with { Usage = 0 }, selectedKey with { SpkiSha256 = new string('G', 64) }, selectedKey with { Descriptor = selectedKey.Descriptor with { Name = "RALBEVIA-looking-foreign" } } })
                Deny(() => UninstallIdentityIntents.EncodeCore(document with { Keys = [document.Keys[0] with { Key = changed }] }), "unproven persisted name/owner/usage/export/SPKI tuple rejected");
            foreach (var changed in new[] { selectedCertificateIdentity with { Flags = 0x20 }, selectedCertificateIdentity with { Container = "foreign" }, selectedCertificateIdentity with { SpkiSha256 = new string('f', 64) } })
                Deny(() => UninstallIdentityIntents.EncodeCore(document with { Certificates = [document.Certificates[0] with { Certificate = changed }] }), "certificate cannot replace original candidate key reference");
            // A trailing space keeps the content meaning but changes the bytes, and the following
            // line restores the file.
            File.AppendAllText(output, " ");
            Deny(() => UninstallIdentityIntents.ReadCore(output, document), "noncanonical identity intent bytes rejected");
            File.WriteAllBytes(output, documentBytes);
            // 1048577 is one byte over 1 MiB (1048576).
            File.WriteAllBytes(output, new byte[1048577]);
            Deny(() => UninstallIdentityIntents.ReadCore(output, document), "oversized identity intent bytes rejected");
            File.WriteAllBytes(output, documentBytes);
            var interrupted = Path.Combine(root, "interrupted.json"); int afterData = 0;
            var interruptedAttempt = false;
            // The callback throws on its second invocation, yet the assertion requires the file to
            // read back complete, so the data is already durable by then.
            try { UninstallIdentityIntents.WriteCore(interrupted, document, () => { if (++afterData == 2) throw new OperationCanceledException(); }); }
            catch (OperationCanceledException) { interruptedAttempt = true; }
            Assert(interruptedAttempt && UninstallIdentityIntents.ReadCore(interrupted, document).AsSpan().SequenceEqual(documentBytes), "lost response after identity plan flush leaves original pending intentions");
            // An empty checkpoint is passed as well; the rejection is expected from the mismatched
            // binding.
            Deny(() => UninstallIdentityIntents.CreateCore(approved, binding with { UninstallId = Guid.NewGuid() }, []), "foreign binding cannot derive actual candidate plan");
            // Outside Windows both native entry points must throw PlatformNotSupportedException
            // even with null arguments, showing the refusal happens before any argument is used;
            // on Windows this block is skipped.
            if (!OperatingSystem.IsWindows())
                foreach (var prepare in new[] { true, false })
                {
                    bool refused;
                    try { if (prepare) UninstallIdentityIntents.PrepareWindows(null, null, null, null, null, null!); else UninstallIdentityIntents.InspectWindows(null, null, null, null, null, null!); refused = false; }
                    catch (PlatformNotSupportedException) { refused = true; }
                    Assert(refused, "native identity intention path refuses Linux before evidence access");
                }
            capture?.Invoke(approved, document, "synthetic checkpoint no native proof"u8.ToArray());
            consume?.Invoke(document);
            return new { Status = "IDENTITY_REMOVAL_INTENTS_COMPONENT_PASS", Checks = checks, Cryptography="ACTUAL_P256", Events="NOT_RUN", Verifier="NOT_IMPLEMENTED", Native="NOT_RUN", Authorization="NOT_GRANTED" };
        }
        finally
        {
            // The recursive delete runs on success or failure and removes the output and
            // interrupted files together.
            Directory.Delete(root, true);
        }
    }
}
