/*
 * Exercises the enrollment and device-identity contracts: certificates issued from a CSR under a
 * self-signed root, rotation proofs, signed source revocation receipts, signed identity rosters
 * and their renewal, and signed backup abandonment approvals. Each test takes a fresh
 * FoundationFixture for its scope and issuer key. It first shows a well-formed artefact being
 * accepted, then changes one field, key, pin or time and asserts the refusal code through Refused.
 * Pin and Spaced let the tests reach the pin check and the encoding check separately.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Foundation.FoundationFixture;

namespace CylaVan.Tests.Foundation;

public sealed class EnrollmentTests
{
    // Certificates are checked by the platform chain at the real time, so these tests use it.
    static readonly DateTimeOffset Today = DateTimeOffset.UtcNow;

    /// <summary>
    /// Makes a throwaway P-256 root whose critical basic constraints mark it as a CA with no path
    /// length limit, allowed to sign certificates and data. Its validity starts a day before Today,
    /// so it is already valid when the chain is built at the real current time, and it lasts a
    /// year.
    /// </summary>
    static X509Certificate2 Authority(string name)
    {
        var request = new CertificateRequest("CN=" + name, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, true));
        return request.CreateSelfSigned(Today.AddDays(-1), Today.AddDays(365));
    }

    /// <summary>
    /// Every request carries the fixed subject CN=device. Calling this twice for one key signs two
    /// separate requests over the same public key.
    /// </summary>
    static string Csr(ECDsa key) => new CertificateRequest("CN=device", key, HashAlgorithmName.SHA256).CreateSigningRequestPem();

    /// <summary>
    /// The expected pin handed to the Verify calls is the lower-case hex SHA-256 of the exact
    /// bytes, so any byte change yields a different pin.
    /// </summary>
    static string Pin(byte[] raw) => Convert.ToHexStringLower(SHA256.HashData(raw));

    /// <summary>
    /// Decodes the bytes as UTF-8 and puts a space after each comma that comes before a quote. The
    /// JSON keeps its meaning but its bytes change, so with a pin recomputed over the new bytes
    /// only the encoding rule can fail.
    /// </summary>
    static byte[] Spaced(byte[] raw) => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw).Replace(",\"", ", \""));

    /// <summary>
    /// A leaf issued under the old root reports its scope only through that root. The authority set
    /// then honours the retiring root until its trust-until instant, refuses an overlap that is too
    /// long, and can load the same root from a JSON file.
    /// </summary>
    [Fact]
    public void DeviceCertificatesCarryTheirScopeUnderActiveAndRetiringRoots()
    {
        using var f = new FoundationFixture();
        using var old = Authority("old");
        using var current = Authority("current");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var leaf = EnrollmentCertificates.Issue(Csr(key), f.Scope, old, Today);
        Assert.Equal(f.Scope, EnrollmentCertificates.TrustedScope(leaf, old));
        // The current root did not sign the leaf, so checking the leaf against it yields no scope
        // rather than an exception.
        Assert.Null(EnrollmentCertificates.TrustedScope(leaf, current));

        // The set starts at Today with the old root trusted until one day later, and the
        // hand-moved clock decides when that trust ends.
        var clock = new Clock(Today);
        using (var set = new EnrollmentAuthoritySet(current, [(old, Today.AddDays(1))], clock))
        {
            Assert.Equal(old.RawData, set.FindAuthority(leaf)!.RawData);
            Assert.Equal(f.Scope, set.TrustedScope(leaf));
            // Moving the clock to exactly the trust-until instant already drops the old root, so
            // the cutoff itself is no longer trusted.
            clock.Now = Today.AddDays(1);
            Assert.Null(set.TrustedScope(leaf));
        }
        // A one-day overlap is accepted and a 92-day one is refused, so the allowed window lies
        // somewhere between the two.
        Refused("authority_overlap_invalid", () => new EnrollmentAuthoritySet(current, [(old, Today.AddDays(92))], clock));

        // The retiring roots can come from a configuration file next to their PEM files.
        var folder = Directory.CreateTempSubdirectory("ralbevia-authority-").FullName;
        // The finally block removes the temporary folder and its files even when an assertion
        // fails.
        try
        {
            // The config names the PEM by the bare relative path old.pem, and the test passes only
            // if Load resolves that path against the config's own folder.
            File.WriteAllText(Path.Combine(folder, "old.pem"), old.ExportCertificatePem());
            var config = Path.Combine(folder, "retiring.json");
            // The $$ raw string keeps single braces as JSON literals and interpolates only inside
            // double braces. The format O writes the trust-until time in round-trip ISO 8601.
            File.WriteAllText(config, $$"""[{"certificate_path":"old.pem","trust_until":"{{Today.AddDays(1):O}}"}]""");
            using (var loaded = EnrollmentAuthoritySet.Load(current, config))
                Assert.Equal(f.Scope, loaded.TrustedScope(leaf));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The prepared rotation must match the candidate key that the leaf certifies. Activation and
    /// cancellation receipts must still match the hash sealed into them.
    /// </summary>
    [Fact]
    public void RotationProofsBindTheCandidateKeyCertificateAndReceipts()
    {
        using var f = new FoundationFixture();
        using var authority = Authority("ca");
        using var candidate = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var op = Guid.NewGuid();
        var deadline = Today.AddHours(1);
        using var leaf = EnrollmentCertificates.Issue(Csr(candidate), f.Scope, authority, Today);
        // The key id joins the source id and the operation id in N format, 32 hex digits with no
        // dashes. The final true is the flag flipped on the refused line below.
        var prepared = new DeviceRotationPrepared(f.Scope, op, "device.parent", $"device.{f.Scope.SourceId:N}.r.{op:N}",
            leaf.ExportCertificatePem(), authority.ExportCertificatePem(), deadline, true);
        DeviceRotationProof.ValidatePrepared(prepared, f.Scope, op, "device.parent", deadline, candidate);
        Refused("rotation_certificate_binding", () => DeviceRotationProof.ValidatePrepared(prepared, f.Scope, op, "device.parent", deadline, other));
        // The record with-expression changes only the drained flag, yet validation refuses it, so
        // that flag is part of what the prepared binding requires.
        Refused("rotation_prepared_binding", () => DeviceRotationProof.ValidatePrepared(prepared with { ClientQueueDrained = false }, f.Scope, op, "device.parent", deadline, candidate));

        // The right-hand side runs before the member is set, so the hash covers every other member
        // but not receipt_hash itself.
        static JsonObject Sealed(JsonObject value) { value["receipt_hash"] = CanonicalJson.Hash(value); return value; }
        // Each call builds a fresh receipt, so changing one copy leaves the others intact.
        JsonObject Activated() => Sealed(new()
        {
            ["protocol"] = "ralbevia.device-key-rotation.v1", ["operation_id"] = op.ToString(), ["scope"] = JsonSerializer.SerializeToNode(f.Scope, PolicyVerifier.JsonOptions),
            ["key_id"] = prepared.KeyId, ["fingerprint"] = leaf.GetCertHashString(HashAlgorithmName.SHA256), ["status"] = "activated", ["activated_at"] = Today.ToString("O"),
        });
        DeviceRotationProof.ValidateReceipt(Activated(), prepared);
        var unsealed = Activated();
        // Changing a member after sealing leaves the stored receipt_hash stale, and validation
        // refuses it as a binding failure.
        unsealed["activated_at"] = Today.AddMinutes(1).ToString("O");
        Refused("rotation_receipt_binding", () => DeviceRotationProof.ValidateReceipt(unsealed, prepared));

        // spki_hash is the lower-case hex SHA-256 of the candidate's SubjectPublicKeyInfo.
        // Validation gets a newly signed CSR for that key, not the one that was certified.
        var cancelled = Sealed(new()
        {
            ["protocol"] = "ralbevia.device-key-rotation-cancellation.v1", ["operation_id"] = op.ToString(), ["scope"] = JsonSerializer.SerializeToNode(f.Scope, PolicyVerifier.JsonOptions),
            ["parent_key_id"] = "device.parent", ["spki_hash"] = Convert.ToHexStringLower(SHA256.HashData(candidate.ExportSubjectPublicKeyInfo())),
            ["execute_before"] = deadline.ToString("O"), ["status"] = "cancelled", ["cancelled_at"] = Today.ToString("O"),
        });
        DeviceRotationProof.ValidateCancellation(cancelled, f.Scope, op, "device.parent", Csr(candidate), deadline);
    }

    /// <summary>
    /// A revocation receipt signed by the fixture issuer verifies only with its exact bytes and
    /// pin, the right key, the matching request and a time before expiry. Encoding and signer setup
    /// refuse bad inputs before any verification takes place.
    /// </summary>
    [Fact]
    public void RevocationReceiptsAreSignedPinnedAndBoundToTheirRequest()
    {
        using var f = new FoundationFixture();
        var request = new SourceRevocationRequest("cylavan.source-revocation-request.v1", Guid.NewGuid(), Guid.NewGuid(), H('1'), f.Scope, H('2'), "device.key", H('3'), H('4'));
        var receipt = new SourceRevocationReceipt("cylavan.source-revocation-receipt.v1", request, Guid.NewGuid(), Now.AddMinutes(-1), Now, Now.AddHours(1),
            "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED");
        // The signer needs the private key PEM together with the issuer's public key. Pairing it
        // with another key's PEM is refused further down.
        using var signer = SourceRevocationProof.CreateSigner(f.Issuer.ExportPkcs8PrivateKeyPem(), f.Issuer);
        var raw = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(receipt, signer));
        // Verification half an hour into the receipt's one-hour window returns a receipt equal to
        // the original.
        Assert.Equal(receipt, SourceRevocationProof.Verify(raw, Pin(raw), f.Issuer, request, Now.AddMinutes(30)));

        // The pin is recomputed from the bytes under test, so each case fails on the one check it
        // targets. The defaults are the fixture issuer, the original request and Now.
        void Denied(string code, byte[] bytes, ECDsa? issuer = null, SourceRevocationRequest? expected = null, int minutes = 0) =>
            Refused(code, () => SourceRevocationProof.Verify(bytes, Pin(bytes), issuer ?? f.Issuer, expected ?? request, Now.AddMinutes(minutes)));
        Refused("source_revocation_pin", () => SourceRevocationProof.Verify(raw, H('0'), f.Issuer, request, Now));
        Denied("source_revocation_encoding", Spaced(raw));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Denied("source_revocation_signature", raw, other);
        Denied("source_revocation_binding", raw, expected: request with { PolicySha256 = H('5') });
        // At Now plus 60 minutes the receipt's last time, Now plus one hour, has been reached, and
        // that already counts as expired.
        Denied("source_revocation_expiry", raw, minutes: 60);
        // Stretching the expiry to two hours after Now is refused by Encode itself, before any
        // signing.
        Refused("source_revocation_time", () => SourceRevocationProof.Encode(receipt with { ExpiresAt = Now.AddHours(2) }));
        Refused("source_revocation_signer", () => SourceRevocationProof.CreateSigner(other.ExportPkcs8PrivateKeyPem(), f.Issuer));
    }

    /// <summary>
    /// Rosters list the current certificate and its rotation successor. A newer roster with the
    /// same inventory renews an older one, and the ordering and consistency rules are enforced at
    /// encoding.
    /// </summary>
    [Fact]
    public void IdentityRostersAreSignedVerifiedAndRenewedWithoutInventoryChanges()
    {
        using var f = new FoundationFixture();
        var request = new SourceIdentityRosterRequest(SourceIdentityRosterProof.RequestProtocol, Guid.NewGuid(), Guid.NewGuid(), H('1'), f.Scope, H('2'), "device.key", H('3'));
        var rotation = new SourceRotationIdentity(Guid.NewGuid(), "device.key", "device.next", H('6'), H('7'), "activated");
        // Each roster holds device.key and device.next in that order, plus any extras. It is valid
        // for one hour from its issue time.
        SourceIdentityRoster Roster(DateTimeOffset issued, params SourceCertificateIdentity[] extra) => new(SourceIdentityRosterProof.RosterProtocol, request, false, "device.key",
            [new("device.key", H('3'), H('5')), new("device.next", H('7'), H('6')), .. extra], [rotation], issued, issued.AddHours(1), SourceIdentityRosterProof.Status);
        // Evidence pairs the signed bytes with their pin, as the verifier expects.
        SourceIdentityRosterEvidence Signed(SourceIdentityRoster roster)
        {
            var raw = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster, f.Issuer));
            return new(raw, Pin(raw));
        }
        var first = Signed(Roster(Now.AddMinutes(-30)));
        var verified = SourceIdentityRosterProof.Verify(first.Raw, first.Sha256, f.Issuer, request, Now);
        Assert.Equal("device.next", verified.Rotations.Single().SourceKeyId);
        // The first roster expired at Now plus 30 minutes and the second lasts until Now plus 50.
        // Checking at Now plus 40 therefore relies on the renewal, and the result is the later
        // roster.
        var renewed = SourceIdentityRosterRenewal.Verify([first, Signed(Roster(Now.AddMinutes(-10)))], f.Issuer, request, Now.AddMinutes(40));
        Assert.Equal(Now.AddMinutes(-10), renewed.IssuedAt);

        Refused("source_identity_renewal_inventory_changed", () => SourceIdentityRosterRenewal.Verify(
            [first, Signed(Roster(Now.AddMinutes(-10), new SourceCertificateIdentity("device.spare", H('8'), H('9'))))], f.Issuer, request, Now));
        // Passing the same evidence twice is refused as an ordering fault, not treated as a
        // renewal.
        Refused("source_identity_renewal_order", () => SourceIdentityRosterRenewal.Verify([first, first], f.Issuer, request, Now));
        var roster = Roster(Now);
        // Only the certificate order is reversed, and Encode refuses it, so the list must keep a
        // fixed order.
        Refused("source_identity_order", () => SourceIdentityRosterProof.Encode(roster with { Certificates = [.. roster.Certificates.Reverse()] }));
        // A rotation whose parent key id is not in the roster is refused.
        Refused("source_identity_parent", () => SourceIdentityRosterProof.Encode(roster with { Rotations = [rotation with { ParentSourceKeyId = "device.gone" }] }));
        // The request's client certificate hash no longer matches the H('3') certificate listed
        // for device.key, so the current identity is refused.
        Refused("source_identity_current", () => SourceIdentityRosterProof.Encode(roster with { Request = request with { ClientCertificateSha256 = H('4') } }));
    }

    /// <summary>
    /// A signed approval survives a JSON round trip and verifies only for the expected approval,
    /// key id, approver, issuer key and time.
    /// </summary>
    [Fact]
    public void BackupAbandonmentApprovalsVerifyOnlyTheExpectedSignedApproval()
    {
        using var f = new FoundationFixture();
        var approval = new BackupAbandonmentApproval(BackupAbandonmentApproval.Purpose, Guid.NewGuid(), Guid.NewGuid(), H('1'), H('2'), H('3'), Guid.NewGuid(), H('4'),
            false, "approver@lab", "backup.key", Now, Now.AddHours(1));
        var json = JsonSerializer.Serialize(SignedBackupAbandonmentApproval.Sign(approval, f.Issuer), PolicyVerifier.JsonOptions);
        var signed = SignedBackupAbandonmentApproval.Parse(json);
        // Verification at 59 minutes, just inside the one-hour validity, returns the original
        // approval.
        Assert.Equal(approval, signed.Verify(approval, "backup.key", "approver@lab", f.Issuer, Now.AddMinutes(59)));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        void Denied(string code, string approver = "approver@lab", ECDsa? key = null, int minutes = 0) =>
            Refused(code, () => signed.Verify(approval, "backup.key", approver, key ?? f.Issuer, Now.AddMinutes(minutes)));
        Denied("backup_abandonment_approval_context", "someone");
        // Reaching the expiry instant at 60 minutes gives the context code, not a separate expiry
        // code.
        Denied("backup_abandonment_approval_context", minutes: 60);
        Denied("backup_abandonment_approval_signature", key: other);
        // json[..^1] drops the closing brace so that one more signature member can be added before
        // the object is closed again.
        Refused("backup_abandonment_approval_invalid", () => SignedBackupAbandonmentApproval.Parse(json[..^1] + ",\"signature\":\"x\"}"));
        // Every run of 64 '1' characters becomes 'A's, an upper-case hex value, and Parse already
        // refuses the result.
        Refused("backup_abandonment_approval_invalid", () => SignedBackupAbandonmentApproval.Parse(json.Replace(H('1'), H('A'))));
    }
}
