/*
 * Runs a self-contained set of checks against IdentityInventoryReconciliation.Observe, using
 * synthetic P-256 keys, a self-signed certificate and a roster that is signed and then verified
 * through SourceIdentityRosterProof. It first builds one consistent baseline of a key, a
 * certificate and a verified roster. A local helper then passes that baseline with any of the
 * three inputs replaced, and the cases vary one field at a time with record `with` expressions.
 * Positive cases assert on the returned metadata, while negative cases must throw one of three
 * accepted exception types. The name of each passing check goes into a shared list, and the list's
 * count is reported in the returned summary.
 */
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal static class NativeIdentityChecks
{
    /// <summary>
    /// The first failing check throws an Exception carrying that check's name, so the run stops
    /// there and no summary is returned.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // k1 is the identity key behind the SPKI hash and the certificate; k2 only signs and
        // verifies the roster, so the roster key is independent of the certificate key.
        using var k1 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var k2 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Lowercase hex of SHA-256 over the DER SubjectPublicKeyInfo gives 64 characters, the same
        // form as the repeated-letter strings used below as mismatching hashes.
        var spki = Convert.ToHexStringLower(SHA256.HashData(k1.ExportSubjectPublicKeyInfo()));
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Each GUID is formatted with "N" (32 hex digits, no hyphens), so the CN is the prefix
        // followed by four dot-separated 32-digit groups; the second scope's certificate name is
        // rebuilt the same way.
        var name = $"ralbevia.{scope.TenantId:N}.{scope.ProjectId:N}.{scope.CampaignId:N}.{scope.SourceId:N}";
        // The validity window runs from three days ago to two days ago, so the certificate is
        // already expired when it is reconciled.
        using var cert = new CertificateRequest("CN=" + name, k1, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow.AddDays(-2));
        var fp = cert.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider;
        // The name has no RALBEVIA prefix on purpose; matching must rest on the SPKI hash, not the
        // name.
        var key = new NativeKeyIdentity(new NativeKeyDescriptor("unprefixed-key", "ECDSA_P256", 0, 0), "unique-1", spki, 2, 0, "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT", null);
        // The certificate links to the key through the shared SPKI hash and through the key's
        // descriptor name used as its container; the trailing zeros are the baseline values that
        // the provider-type, flag and key-spec cases change.
        var local = new NativeCertificateIdentity(fp, spki, cert.GetNameInfo(X509NameType.SimpleName, false), provider, key.Descriptor.Name, 0, 0, 0);
        var now = DateTimeOffset.UtcNow;
        var req = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), scope, new string('b', 64), "source-key", fp);
        var roster = new SourceIdentityRoster("cylavan.source-identity-roster.v1", req, false, "source-key", [new SourceCertificateIdentity("source-key", fp, spki)], [], now, now.AddMinutes(20), "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
        // Signing uses k2, and verification takes the same key, the request, the time and the
        // SHA-256 of the encoded bytes; the verified result replaces roster, so every later case
        // uses it.
        var signed = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster, k2));
        var sha = Convert.ToHexStringLower(SHA256.HashData(signed));
        roster = SourceIdentityRosterProof.Verify(signed, sha, k2, req, now);
        // Only a null argument falls back to the single-element baseline, so an explicit empty
        // array reaches Observe empty.
        IdentityInventoryMetadata fix(NativeKeyIdentity[]? ks = null, NativeCertificateIdentity[]? cs = null, SourceIdentityRoster[]? rs = null)
            => IdentityInventoryReconciliation.Observe(ks ?? [key], cs ?? [local], rs ?? [roster]);
        var metadata = fix();
        Assert(metadata.IdentityRemovalAuthorization == "NOT_GRANTED" && metadata.Status == "METADATA_ONLY_NATIVE_LEASE_AND_OWNERSHIP_PROOFS_REQUIRED", "metadata never grants removal or native ownership");
        Assert(metadata.Keys.Single().Associations.Single().Scope == scope, "actual signed roster and P256 public identity reconciled");
        Assert(metadata.Keys.Single().Key.Descriptor.Name == "unprefixed-key", "matching does not require RALBEVIA prefix");
        Assert(metadata.Certificates.Single().Associations.Single().SourceKeyId == "source-key", "expired synthetic certificate retains recorded identity");
        // Same algorithm and an RALBEVIA-prefixed name, but a different SPKI hash, so the prefix alone
        // must not create an association.
        var wrongHandle = key with { Descriptor = new("RALBEVIA-orphan", "ECDSA_P256", 0, 0), SpkiSha256 = new string('c', 64) };
        // A key of another algorithm whose optional identity fields are all null, so it has no
        // SPKI hash to match on.
        var other = new NativeKeyIdentity(new("foreign-rsa", "RSA", 0, 0), null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
        // A bare positional array binds to ks, leaving the certificates and rosters at their
        // baselines.
        var unrelated = fix(new[] { key, wrongHandle, other });
        Assert(unrelated.Keys.Length == 3, "all names retained including opaque other algorithm");
        Assert(unrelated.Keys.Single(k => k.Key.Descriptor.Name == "RALBEVIA-orphan").Status == "UNASSIGNED_NO_OWNERSHIP_PROOF", "RALBEVIA prefix does not associate orphan");
        Assert(unrelated.Keys.Single(k => k.Key.Descriptor.Name == "foreign-rsa").Associations.Length == 0, "opaque key receives no inferred membership");
        // The certificate keeps the baseline SPKI hash and container but has a different
        // thumbprint and name, so it shares the key without being the recorded certificate.
        var foreign = local with { Sha256 = new string('d', 64), SimpleName = "unrelated" };
        var foreignFix = fix(cs: [local, foreign]);
        Assert(foreignFix.Keys.Single().ForeignCertificateReference && foreignFix.Keys.Single().Status == "FOREIGN_CERTIFICATE_REFERENCE_NO_REMOVAL_GRANT", "foreign certificate sharing SPKI prevents removal claim");
        Assert(foreignFix.Certificates.Single(c => c.Certificate.Sha256 == foreign.Sha256).Associations.Length == 0, "foreign certificate is not adopted from shared SPKI");
        // With the SPKI hash removed, only the matching container still ties this certificate to
        // the key.
        var providerRef = foreign with { SpkiSha256 = null };
        Assert(fix(cs: [local, providerRef]).Keys.Single().ForeignCertificateReference, "provider container reference detected even without public ECDSA metadata");
        // Both the SPKI hash and the container differ, so nothing links this certificate to the
        // key.
        var unrelatedProviderRef = foreign with { SpkiSha256 = new string('e', 64), Container = "another-key" };
        Assert(!fix(cs: [local, unrelatedProviderRef]).Keys.Single().ForeignCertificateReference, "unrelated foreign certificate does not share key");
        // Each case below replaces a single input or field and must be rejected with one of the
        // accepted exception types.
        Throws(() => fix(cs: []), "missing current certificate rejected");
        Throws(() => fix(ks: []), "missing actual named current key rejected");
        Throws(() => fix(cs: [local with { SpkiSha256 = new string('f', 64) }]), "recorded fingerprint with wrong SPKI rejected");
        Throws(() => fix(cs: [local with { SimpleName = "ralbevia.foreign" }]), "recorded fingerprint with wrong fullscope CN rejected");
        Throws(() => fix(cs: [local with { Provider = "other-provider" }]), "foreign current provider rejected");
        Throws(() => fix(cs: [local with { ProviderType = 1 }]), "legacy current provider rejected");
        Throws(() => fix(cs: [local with { Flags = 32 }]), "machine current certificate reference rejected");
        Throws(() => fix(cs: [local with { LegacySpec = 1 }]), "different legacy key spec rejected");
        Throws(() => fix(cs: [local with { Container = "wrong-container" }]), "different actual container rejected");
        Throws(() => fix(ks: [key with { SpkiSha256 = new string('f', 64) }]), "current key public identity mismatch rejected");
        Throws(() => fix(ks: [key with { Usage = 0xFFFFFF }]), "current key usage mismatch rejected");
        Throws(() => fix(ks: [key with { ExportPolicy = 1 }]), "exportable current key rejected");
        Throws(() => fix(ks: [key, key]), "duplicate key name rejected");
        Throws(() => fix(cs: [local, local]), "duplicate certificate rejected");
        Throws(() => fix(rs: [roster, roster]), "duplicate scope rejected");
        // The candidate rotation carries the orphan key's SPKI hash with no source key id and no
        // certificate.
        var candidate = roster with { Rotations = [new(Guid.NewGuid(), "source-key", null, wrongHandle.SpkiSha256, null, "cancelled_without_certificate")] };
        // Passing null for cs keeps the baseline certificate while substituting the keys and
        // rosters.
        var cancelled = fix([key, wrongHandle], null, [candidate]).Keys.Single(k => k.Key.Descriptor.Name == "RALBEVIA-orphan").Associations.Single();
        Assert(cancelled.SourceKeyId is null && cancelled.OperationId == candidate.Rotations[0].OperationId, "unissued cancelled candidate retains operation without invented source key id");
        var scope2 = scope with { SourceId = Guid.NewGuid() };
        // The second roster copies the request and changes only the scope and client certificate
        // hash, so the baseline SPKI appears under two scopes.
        var second = roster with { Request = req with { Scope = scope2, ClientCertificateSha256 = foreign.Sha256 }, Certificates = [new("source-key", foreign.Sha256, spki)] };
        var secondCert = foreign with { SimpleName = "ralbevia." + scope2.TenantId.ToString("N") + "." + scope2.ProjectId.ToString("N") + "." + scope2.CampaignId.ToString("N") + "." + scope2.SourceId.ToString("N") };
        Assert(fix(cs: [local, secondCert], rs: [roster, second]).Keys.Single().Status == "MULTIPLE_SCOPES_NO_REMOVAL_GRANT", "shared SPKI across scopes marked ambiguous");
        // Changing any other request field of the second roster (installation, catalog or
        // operation id) must be rejected rather than counted as another scope.
        Throws(() => fix(cs: [local, secondCert], rs: [roster, second with { Request = second.Request with { InstallationId = Guid.NewGuid() } }]), "foreign installation rejected");
        Throws(() => fix(cs: [local, secondCert], rs: [roster, second with { Request = second.Request with { CatalogSha256 = new string('f', 64) } }]), "foreign catalog rejected");
        Throws(() => fix(cs: [local, secondCert], rs: [roster, second with { Request = second.Request with { UninstallId = Guid.NewGuid() } }]), "foreign operation rejected");
        Throws(() => fix(rs: []), "empty roster rejected");
        // These arrays hold only nulls; a NullReferenceException is not among the accepted types,
        // so it would escape Throws and fail the run.
        Throws(() => fix(ks: new NativeKeyIdentity[4097]), "key bound enforced before dereference");
        Throws(() => fix(cs: new NativeCertificateIdentity[8193]), "certificate bound enforced before dereference");
        // On Windows this block is skipped and adds no check.
        if (!OperatingSystem.IsWindows())
            try
            {
                using var _ = NativeIdentitySnapshot.OpenWindows(false);
                // This exception is not PlatformNotSupportedException, so it escapes the catch and
                // fails the run.
                throw new Exception("native guard missing");
            }
            catch (PlatformNotSupportedException) { checks.Add("native API guard before enumeration on non-Windows"); }
        // NegativeControls is the count of every passed check, positive assertions included.
        return new { Status = "NATIVE_IDENTITY_METADATA_COMPONENT_PASS", NegativeControls = checks.Count, Kernel = "NOT_RUN", Native = "SYNTHETIC", Removal = "NOT_GRANTED" };

        void Assert(bool ok, string name) { if (!ok) throw new Exception(name); checks.Add(name); }
        void Throws(Action action, string name)
        {
            try { action(); }
            catch (Exception caught) when (caught is InvalidDataException or ContractException or JsonException) { checks.Add(name); return; }
            throw new Exception(name);
        }
    }
}
