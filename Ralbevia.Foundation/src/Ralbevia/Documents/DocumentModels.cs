/*
 * Validates a document intake request against a source policy, then turns it into a provenance
 * record that can be rebuilt and compared by hash. DocumentContract holds the shared checks for
 * lowercase hex SHA-256 strings and bounded opaque identifiers. The request checks the policy,
 * then scope, identity, format, size and each selection locator; its hash and worker selection
 * both revalidate first. Bind derives retention deadlines from the first receipt time, and
 * RequireBinding rebuilds that record from verified inputs and compares canonical hashes.
 */
namespace Ralbevia.Documents;

using Ralbevia.Foundation;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class DocumentContract
{
    /// <summary>
    /// Only lowercase hex passes, so an uppercase digest is rejected.
    /// </summary>
    public static bool IsHash(string? value) => value is not null && value.Length == 64 && Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Rejects blank values, values longer than max, values with leading or trailing whitespace,
    /// control characters, and text that cannot be encoded as UTF-8.
    /// </summary>
    public static bool Opaque(string? value, int max) => !string.IsNullOrWhiteSpace(value) && value.Length <= max && value.Trim() == value && !value.Any(char.IsControl) && Unicode(value);
    public static bool Unicode(string value)
    {
        // The throwing encoder fails on unpaired surrogates, so a string holding a lone high
        // surrogate returns false.
        try { new System.Text.UTF8Encoding(false, true).GetBytes(value); return true; } catch (System.Text.EncoderFallbackException) { return false; }
    }
}

public sealed record DocumentIntakeRequest(
    Guid RequestId,
    SourceScope Scope,
    string PolicySha256,
    string SourceDocumentId,
    string SourceVersion,
    string ContentSha256,
    int ContentBytes,
    string Format,
    ImmutableArray<DocumentLocator> Selection)
{
    public void Validate(DocumentSourcePolicy policy)
    {
        policy.Validate();
        // A null request scope is denied before the equality comparison with the policy scope
        // runs.
        if (Scope is null || Scope != policy.Scope) throw new ContractException("scope_denied");
        if (RequestId == Guid.Empty || !DocumentContract.IsHash(PolicySha256) || PolicySha256 != policy.Hash() || !DocumentContract.IsHash(ContentSha256) || !DocumentContract.Opaque(SourceDocumentId, 256) || !DocumentContract.Opaque(SourceVersion, 128)) throw new ContractException("document_identity_invalid");
        if (!policy.Formats.Contains(Format, StringComparer.Ordinal) || ContentBytes < 1 || ContentBytes > policy.MaxDocumentBytes) throw new ContractException("document_scope_denied");
        // IsDefaultOrEmpty also catches a default array, which would otherwise throw when
        // enumerated below.
        if (Selection.IsDefaultOrEmpty || Selection.Length > policy.MaxSelectedSegments || Selection.Any(x => x is null)) throw new ContractException("document_selection_invalid");
        foreach (var locator in Selection) locator.Validate(Format);
        // Duplicates are detected by locator equality only after every locator has passed its
        // format check.
        if (Selection.Distinct().Count() != Selection.Length) throw new ContractException("document_selection_invalid");
    }
    /// <summary>
    /// Every serialized property feeds the hash, so changing any field, including the selection,
    /// changes it.
    /// </summary>
    public string Hash(DocumentSourcePolicy policy) { Validate(policy); return CanonicalJson.Hash(JsonSerializer.SerializeToNode(this, PolicyVerifier.JsonOptions)!); }
    public JsonArray WorkerSelection(DocumentSourcePolicy policy) { Validate(policy); return new JsonArray(Selection.Select(x => x.WorkerValue(Format)).ToArray()); }
}

public sealed record DocumentProvenance(
    SourceScope Scope,
    string SourceDocumentId,
    string SourceVersion,
    string ContentSha256,
    int ContentBytes,
    string Format,
    string PolicySha256,
    string ConfigurationSha256,
    Guid ActivationDecisionId,
    DateTimeOffset RetrievedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset RawRetentionUntil,
    DateTimeOffset NormalizedRetentionUntil,
    string PermissionsSha256,
    string RequestSha256,
    ImmutableArray<DocumentLocator> Selection,
    string Trust = "UNTRUSTED_DATA",
    string Admission = "NOT_VERIFIED")
{
    public static DocumentProvenance Bind(DocumentSourcePolicy policy, DocumentIntakeRequest request, DateTimeOffset retrievedAt, DateTimeOffset firstReceivedAt, string permissionsSha256)
    {
        request.Validate(policy);
        DocumentPolicyVerifier.RequireCurrent(policy, firstReceivedAt);
        // Both times must carry a zero UTC offset. A retrieval at 10:00 with first receipt at
        // 09:59 fails, as does a retrieval before the policy's ValidFrom.
        if (!DocumentContract.IsHash(permissionsSha256) || retrievedAt.Offset != TimeSpan.Zero || firstReceivedAt.Offset != TimeSpan.Zero || retrievedAt > firstReceivedAt || retrievedAt < policy.ValidFrom) throw new ContractException("document_provenance_invalid");
        DateTimeOffset raw, normalized;
        // With RawRetentionHours of 48, a receipt at noon gives a raw deadline at noon two days
        // later. Overflow past the DateTimeOffset range becomes a contract error.
        try { raw = firstReceivedAt.AddHours(policy.RawRetentionHours); normalized = firstReceivedAt.AddDays(policy.NormalizedRetentionDays); } catch (ArgumentOutOfRangeException) { throw new ContractException("document_retention_overflow"); }
        // Trust and Admission keep their default values here.
        return new DocumentProvenance(policy.Scope!, request.SourceDocumentId, request.SourceVersion, request.ContentSha256, request.ContentBytes, request.Format, policy.Hash(), policy.ConfigurationSha256, policy.ActivationDecisionId, retrievedAt, firstReceivedAt, raw, normalized, permissionsSha256, request.Hash(policy), request.Selection);
    }
    public void RequireBinding(DocumentSourcePolicy policy, DocumentIntakeRequest request, DateTimeOffset retrievedAt, DateTimeOffset firstReceivedAt, string independentlyVerifiedPermissionsSha256)
    {
        var expected = Bind(policy, request, retrievedAt, firstReceivedAt, independentlyVerifiedPermissionsSha256);
        // The comparison covers the whole record, so a stored record whose Trust or Admission
        // differs from the defaults conflicts too.
        if (Hash() != expected.Hash()) throw new ContractException("document_provenance_conflict");
    }
    public string Hash() => CanonicalJson.Hash(JsonSerializer.SerializeToNode(this, PolicyVerifier.JsonOptions)!);
}
