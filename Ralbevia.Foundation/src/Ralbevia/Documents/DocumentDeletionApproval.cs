/*
 * Defines a deletion approval for document metadata, its canonical byte encoding and an
 * ECDSA-signed wrapper around it. Encode runs Validate first, then produces the bytes that both
 * Sign and Verify use. Parse reads a signed approval from JSON and validates the inner approval,
 * but it does not check the signature. A caller then calls Verify with the approval it expects,
 * the trusted key id and approver hash, the public key and the current UTC time.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Ralbevia.Foundation;
namespace Ralbevia.Documents;
public sealed record DocumentDeletionApproval(
    string Protocol,
    Guid TenantId,
    Guid ProjectId,
    Guid JobId,
    Guid StreamId,
    string PolicySha256,
    string DataProfileSha256,
    string PlanSha256,
    string SqlPlanSha256,
    ImmutableArray<Guid> SourceIds,
    string RequesterSha256,
    string ApproverSha256,
    string KeyId,
    DateTimeOffset RequestedAt,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExecuteBefore,
    DateTimeOffset ManifestUntil)
{
    /// <summary>
    /// Protocol must equal this string exactly, or Validate fails.
    /// </summary>
    public const string Purpose = "ralbevia.document.metadata-deletion-approval.v1";
    public void Validate()
    {
        // Every failure throws the same error code. SourceIds must hold 1 to 100 non-empty,
        // distinct ids, ascending by ordinal comparison of their "D" strings. All four times must
        // have zero offset and satisfy RequestedAt <= IssuedAt < ExecuteBefore < ManifestUntil.
        // The requester and approver hashes must differ.
        if (Protocol != Purpose ||
            new[] { TenantId, ProjectId, JobId, StreamId }.Any(x => x == Guid.Empty) ||
            new[] { PolicySha256, DataProfileSha256, PlanSha256, SqlPlanSha256, RequesterSha256, ApproverSha256 }.Any(x => !DocumentContract.IsHash(x)) ||
            RequesterSha256 == ApproverSha256 || !DocumentContract.Opaque(KeyId, 128) ||
            SourceIds.IsDefaultOrEmpty || SourceIds.Length > 100 ||
            SourceIds.Any(x => x == Guid.Empty) || SourceIds.Distinct().Count() != SourceIds.Length ||
            !SourceIds.SequenceEqual(SourceIds.OrderBy(x => x.ToString("D"), StringComparer.Ordinal)) ||
            new[] { RequestedAt, IssuedAt, ExecuteBefore, ManifestUntil }.Any(x => x.Offset != TimeSpan.Zero) ||
            RequestedAt > IssuedAt || IssuedAt >= ExecuteBefore || ExecuteBefore >= ManifestUntil)
        { throw new ContractException("document_deletion_approval_invalid"); }
    }
    /// <summary>
    /// Because Encode validates first, Sign and Verify never work on bytes from an approval that
    /// fails Validate.
    /// </summary>
    public byte[] Encode() { Validate(); return CanonicalJson.Encode(JsonSerializer.Serialize(this, PolicyVerifier.JsonOptions)); }
}
public sealed record SignedDocumentDeletionApproval(DocumentDeletionApproval Approval, string Signature)
{
    /// <summary>
    /// Rejects any key whose curve OID is not the one fixed here. Only public parameters are
    /// exported, so public-only keys pass too.
    /// </summary>
    static void Key(ECDsa key)
    { var p = key.ExportParameters(false); if (p.Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new ContractException("document_deletion_approval_key"); }
    public static SignedDocumentDeletionApproval Parse(string json)
    {
        // Null input, or text over 65536 characters, fails before any parsing.
        if (json == null || json.Length > 65536) throw new ContractException("document_deletion_approval_invalid");
        try
        {
            // Only a JsonException from this step or from deserialization becomes the invalid
            // error; other exceptions propagate unchanged.
            CanonicalJson.Encode(json);
            var value = JsonSerializer.Deserialize<SignedDocumentDeletionApproval>(json, PolicyVerifier.JsonOptions);
            if (value?.Approval == null || value.Signature == null) throw new ContractException("document_deletion_approval_invalid");
            value.Approval.Validate();
            return value;
        }
        catch (JsonException) { throw new ContractException("document_deletion_approval_invalid"); }
    }
    public static SignedDocumentDeletionApproval Sign(DocumentDeletionApproval approval, ECDsa key)
    {
        Key(key);
        // Uses the fixed-field signature format, matching the format Verify checks.
        var signature = Convert.ToBase64String(key.SignData(approval.Encode(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return new(approval, signature);
    }
    public DocumentDeletionApproval Verify(DocumentDeletionApproval expected, string trustedKeyId, string trustedApproverSha256, ECDsa publicKey, DateTimeOffset now)
    {
        Key(publicKey);
        // 88 is the base64 length of 64 bytes: 22 four-character groups, including padding.
        if (Approval == null || Signature == null || Signature.Length != 88) throw new ContractException("document_deletion_approval_invalid");
        var encoded = Approval.Encode();
        // The stored approval must encode to exactly the bytes of the expected one, so every field
        // must match. The time now must fall in the range from IssuedAt up to, but not including,
        // ExecuteBefore. ManifestUntil is not checked here. Failures here use a different error
        // code from signature failures.
        if (now.Offset != TimeSpan.Zero || now < Approval.IssuedAt || now >= Approval.ExecuteBefore ||
            Approval.KeyId != trustedKeyId || Approval.ApproverSha256 != trustedApproverSha256 ||
            !encoded.AsSpan().SequenceEqual(expected.Encode())) throw new ContractException("document_deletion_approval_context");
        // Decoding must yield exactly 64 bytes, so shorter payloads are rejected.
        Span<byte> raw = stackalloc byte[64];
        // Require canonical base64 as well as a signature over CanonicalJson.
        if (!Convert.TryFromBase64String(Signature, raw, out int n) || n != 64 || Convert.ToBase64String(raw) != Signature ||
            !publicKey.VerifyData(encoded, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { throw new ContractException("document_deletion_approval_signature"); }
        // Returns the stored approval only after both the context and signature checks pass.
        return Approval;
    }
}
