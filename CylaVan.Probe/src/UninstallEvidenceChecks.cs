/*
 * Builds and checks signed source revocation evidence for each member of a two-member uninstall
 * request. Per member, the issuer key signs a revocation receipt that is bound to the profile
 * scope, policy hash, source key, client certificate and cleanup manifest. The receipt hash is
 * written into the member's approval document, which the release key signs and verifies. Both pins
 * are stored in a copied request, `request2`, which every later `Verify` uses. Further steps swap
 * receipts and pins, and re-sign receipts whose request fields differ from the real ones. They
 * also temporarily overwrite the profile's issuer key and policy files, restoring them in
 * `finally`. Alias checks and the non-Windows refusal of native entry points run last.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class UninstallEvidenceChecks
{
    private static string Hash(byte[] raw) => Convert.ToHexStringLower(SHA256.HashData(raw));

    internal static void Run(
        InstallationUninstallRequest original,
        IReadOnlyList<CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs,
        InstallationProfileCatalog catalog,
        ECDsa release,
        ECDsa issuer,
        DateTimeOffset now,
        Action<bool, string> check,
        Action<Action, string> deny)
    {
        // Copied so that `original.Members` keeps its pins while `inputs` collects the new ones.
        UninstallProfileInput[] inputs = original.Members.ToArray();
        var bodies = new List<byte[]>();
        var approvals = new List<SignedUninstallApproval>();
        for (int index = 0; index < inputs.Length; index++)
        {
            CollectorProfile profile = profiles[index];
            UninstallProfileInput input = inputs[index];
            // The certificate hash is lowercased, presumably to match the lowercase hex form that
            // `Hash` produces.
            var request = new SourceRevocationRequest(
                "cylavan.source-revocation-request.v1",
                original.UninstallId,
                original.InstallationId,
                original.CatalogSha256,
                profile.Scope,
                configs[index].Context.PolicySha256,
                profile.SourceKeyId,
                profile.ClientCertificateSha256.ToLowerInvariant(),
                input.CleanupManifestSha256);
            var receipt = new SourceRevocationReceipt(
                "cylavan.source-revocation-receipt.v1",
                request,
                Guid.NewGuid(),
                now.AddMinutes(-2),
                now.AddMinutes(-1),
                now.AddMinutes(10),
                "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED");
            byte[] body = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(receipt, issuer));
            bodies.Add(body);
            // The approval JSON on disk is reused, with only the receipt pin replaced. It is then
            // encoded and signed by the release key in fixed-width r‖s form before `Verify` checks
            // it against this profile and config at `now`.
            UninstallApprovalDocument approvalDocument = System.Text.Json.JsonSerializer.Deserialize<UninstallApprovalDocument>(File.ReadAllBytes(input.ApprovalPath))! with { RevocationReceiptSha256 = Hash(body) };
            byte[] approvalRaw = SignedUninstallApproval.Encode(approvalDocument);
            SignedUninstallApproval signedApproval = SignedUninstallApproval.Verify(approvalRaw, release.SignData(approvalRaw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), release, profile, configs[index], now);
            approvals.Add(signedApproval);
            // Both pins are updated together, so `request2` holds pins for the exact approval
            // bytes and receipt body used below.
            inputs[index] = input with { ApprovalSha256 = Hash(approvalRaw), RevocationReceiptSha256 = Hash(body) };
        }
        InstallationUninstallRequest request2 = original with { Members = inputs };

        // Uses `request2` unless a variant request is passed; the member is then taken from the
        // same request at index `i`, so a changed member pin reaches the verifier.
        SourceRevocationReceipt Verify(int i, byte[] raw, InstallationUninstallRequest? selected = null) =>
            InstallationUninstallEvidence.Verify(selected ?? request2, (selected ?? request2).Members[i], profiles[i], configs[i], catalog, approvals[i], release, raw, now);
        for (int index = 0; index < 2; index++)
        {
            check(Verify(index, bodies[index]).Request.Scope == profiles[index].Scope, "actual profile issuer/P1, current SQLite config, distinct release approval and exact signed receipt bind member " + index);
        }
        // Member 0 is paired with member 1's receipt, whose hash differs from the pin in member
        // 0's approval.
        deny(() => Verify(0, bodies[1]), "another profile revocation receipt cannot satisfy approval pin");
        UninstallProfileInput wrongMember = inputs[0] with { ApprovalSha256 = new string('f', 64) };
        deny(() => Verify(0, bodies[0], request2 with { Members = [wrongMember, inputs[1]] }), "wrong input approval pin denied");
        deny(() => Verify(0, bodies[0], request2 with { UninstallId = Guid.NewGuid() }), "different uninstall operation denied");
        deny(() => Verify(0, bodies[0], request2 with { InstallationId = Guid.NewGuid() }), "different actual installation denied");
        // `inputs[0]` is passed directly as the member; only the verification time moves to the
        // receipt's last timestamp.
        deny(() => InstallationUninstallEvidence.Verify(request2, inputs[0], profiles[0], configs[0], catalog, approvals[0], release, bodies[0], now.AddMinutes(10)), "expired remote receipt cannot become local admission");

        SignedSourceRevocationReceipt signed = System.Text.Json.JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(bodies[0], SourceRevocationProof.Json)!;
        SourceRevocationRequest expected = signed.Receipt.Request;
        // Re-signs the receipt with the genuine issuer and re-approves it with the release key,
        // with the member pins updated to match. Signatures and pins are therefore all valid, and
        // only the mismatched request field against the real request, profile and config can cause
        // the refusal.
        void RejectSignedIssuerMismatch(SourceRevocationRequest mismatched, string label)
        {
            byte[] mismatchedBody = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(signed.Receipt with { Request = mismatched }, issuer));
            byte[] mismatchedApproval = SignedUninstallApproval.Encode(System.Text.Json.JsonSerializer.Deserialize<UninstallApprovalDocument>(File.ReadAllBytes(inputs[0].ApprovalPath))! with { RevocationReceiptSha256 = Hash(mismatchedBody) });
            SignedUninstallApproval mismatchedSigned = SignedUninstallApproval.Verify(mismatchedApproval, release.SignData(mismatchedApproval, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), release, profiles[0], configs[0], now);
            UninstallProfileInput mismatchedInput = inputs[0] with { ApprovalSha256 = Hash(mismatchedApproval), RevocationReceiptSha256 = Hash(mismatchedBody) };
            InstallationUninstallRequest mismatchedRequest = request2 with { Members = [mismatchedInput, inputs[1]] };
            deny(() => InstallationUninstallEvidence.Verify(mismatchedRequest, mismatchedInput, profiles[0], configs[0], catalog, mismatchedSigned, release, mismatchedBody, now), label);
        }
        // Each call changes exactly one bound field of the receipt request: operation,
        // installation, catalog, the four scope ids, policy, source key, certificate and cleanup
        // manifest.
        RejectSignedIssuerMismatch(expected with { UninstallId = Guid.NewGuid() }, "release-pinned valid issuer statement for wrong operation denied");
        RejectSignedIssuerMismatch(expected with { InstallationId = Guid.NewGuid() }, "release-pinned valid issuer statement for wrong installation denied");
        RejectSignedIssuerMismatch(expected with { CatalogSha256 = new string('e', 64) }, "release-pinned valid issuer statement for wrong catalog denied");
        RejectSignedIssuerMismatch(expected with { Scope = expected.Scope with { TenantId = Guid.NewGuid() } }, "release-pinned valid issuer statement for foreign tenant denied");
        RejectSignedIssuerMismatch(expected with { Scope = expected.Scope with { ProjectId = Guid.NewGuid() } }, "release-pinned valid issuer statement for foreign project denied");
        RejectSignedIssuerMismatch(expected with { Scope = expected.Scope with { CampaignId = Guid.NewGuid() } }, "release-pinned valid issuer statement for foreign campaign denied");
        RejectSignedIssuerMismatch(expected with { Scope = expected.Scope with { SourceId = Guid.NewGuid() } }, "release-pinned valid issuer statement for foreign source denied");
        RejectSignedIssuerMismatch(expected with { PolicySha256 = new string('e', 64) }, "release-pinned valid issuer statement for different P1 denied");
        RejectSignedIssuerMismatch(expected with { SourceKeyId = "source.other" }, "release-pinned valid issuer statement for other source key denied");
        RejectSignedIssuerMismatch(expected with { ClientCertificateSha256 = new string('e', 64) }, "release-pinned valid issuer statement for other certificate denied");
        RejectSignedIssuerMismatch(expected with { CleanupManifestSha256 = new string('e', 64) }, "release-pinned valid issuer statement for other cleanup inventory denied");

        // Original file bytes are kept so each `finally` block restores them; later checks and
        // callers read these same profile files.
        byte[] originalPolicy = File.ReadAllBytes(profiles[0].PolicyPath);
        byte[] originalIssuer = File.ReadAllBytes(profiles[0].IssuerPublicKeyPath);
        using ECDsa otherIssuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            // A fresh P-256 public key replaces the issuer key file, so the genuinely signed
            // receipt no longer verifies against the profile.
            File.WriteAllText(profiles[0].IssuerPublicKeyPath, otherIssuer.ExportSubjectPublicKeyInfoPem());
            deny(() => Verify(0, bodies[0]), "actual profile issuer replacement rejects trusted signed P1");
        }
        finally { File.WriteAllBytes(profiles[0].IssuerPublicKeyPath, originalIssuer); }
        try
        {
            // The real issuer's private key in PKCS#8 PEM form is written where the public key
            // belongs; the matching key must still be refused.
            File.WriteAllText(profiles[0].IssuerPublicKeyPath, issuer.ExportPkcs8PrivateKeyPem());
            deny(() => Verify(0, bodies[0]), "actual profile private issuer key forbidden on device");
        }
        finally { File.WriteAllBytes(profiles[0].IssuerPublicKeyPath, originalIssuer); }
        try
        {
            // Member 1's policy bytes are copied over member 0's, giving a valid policy for a
            // different source.
            File.WriteAllBytes(profiles[0].PolicyPath, File.ReadAllBytes(profiles[1].PolicyPath));
            deny(() => Verify(0, bodies[0]), "actual P1 replacement with foreign source denied");
        }
        finally { File.WriteAllBytes(profiles[0].PolicyPath, originalPolicy); }

        // The request document path is placed under `VersionsRoot`, away from every profile and
        // config path.
        string document = Path.Combine(request2.VersionsRoot, "uninstall-request.json");
        InstallationUninstallEvidence.RequireAliases(request2, document, profiles, configs);
        check(true, "actual discovered issuer/P1/journal/fence paths do not alias request inputs");
        // The issuer key path of member 0 is passed as the request document path.
        deny(() => InstallationUninstallEvidence.RequireAliases(request2, profiles[0].IssuerPublicKeyPath, profiles, configs), "request document cannot alias actual profile issuer");
        // `aliased` is rebuilt from `request2` each time, so each case carries only one aliased
        // path.
        var aliased = request2 with { Members = [inputs[0] with { RevocationReceiptPath = profiles[1].IssuerPublicKeyPath }, inputs[1]] };
        deny(() => InstallationUninstallEvidence.RequireAliases(aliased, document, profiles, configs), "receipt cannot alias another actual profile issuer");
        aliased = request2 with { Members = [inputs[0] with { CleanupManifestPath = configs[1].JournalPath }, inputs[1]] };
        deny(() => InstallationUninstallEvidence.RequireAliases(aliased, document, profiles, configs), "cleanup inventory cannot alias another acceptance journal");
        // As in the draft checks, the explicit `throw` is reached only if a native entry point
        // fails to raise `PlatformNotSupportedException`.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                InstallationUninstallEvidence.InspectWindows("missing", new string('a', 64));
                throw new Exception("native admission bypass");
            }
            catch (PlatformNotSupportedException) { check(true, "public native observation refuses Linux before any input IO"); }
            try
            {
                UninstallEvidenceLease.OpenWindows("missing", new string('a', 64));
                throw new Exception("native lease bypass");
            }
            catch (PlatformNotSupportedException) { check(true, "sealed native lease factory refuses Linux before any input IO"); }
        }
    }
}
