/*
 * Tests document intake. Requests are bound to a source policy, and provenance gets fixed
 * retention times. The file also covers signed deletion approvals, processing-profile hashing and
 * validation of extraction results. The Request helper builds an xlsx intake with two default cell
 * locators, and each test changes one field or argument to reach a specific refusal code.
 * Provenance from Bind feeds the extraction-result checks, so a result must match the request,
 * policy and processing profile together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.Documents;
using Ralbevia.Foundation;
using static CylaVan.Tests.Foundation.FoundationFixture;

namespace CylaVan.Tests.Foundation;

public sealed class DocumentTests
{
    /// <summary>
    /// With no selection, two cells on the same sheet are used; any locators passed in replace them
    /// entirely.
    /// </summary>
    static DocumentIntakeRequest Request(FoundationFixture f, DocumentSourcePolicy policy, string format = "xlsx", params DocumentLocator[] selection) =>
        new(Guid.NewGuid(), f.Scope, policy.Hash(), "doc-1", "v1", H('4'), 1000, format,
            selection.Length == 0 ? [new("cell", Sheet: "Narudžbe", Cell: "B2"), new("cell", Sheet: "Narudžbe", Cell: "AB10")] : [.. selection]);

    [Fact]
    public void IntakeRequestsBindProvenanceToTheCurrentPolicy()
    {
        using var f = new FoundationFixture();
        var policy = f.Document();
        var request = Request(f, policy);
        // The worker receives each cell as sheet!cell, in the order of the request.
        Assert.Equal("""["Narudžbe!B2","Narudžbe!AB10"]""", OrderedCanonicalJson.Encode(request.WorkerSelection(policy)));
        var provenance = DocumentProvenance.Bind(policy, request, Now.AddMinutes(-10), Now, H('5'));
        // Raw content is kept for 24 hours and normalized content for 30 days, both counted from
        // the bind time.
        Assert.Equal((request.Hash(policy), policy.Hash(), Now.AddHours(24), Now.AddDays(30)),
            (provenance.RequestSha256, provenance.PolicySha256, provenance.RawRetentionUntil, provenance.NormalizedRetentionUntil));
        provenance.RequireBinding(policy, request, Now.AddMinutes(-10), Now, H('5'));

        // Binding again with a different last argument conflicts with the existing binding. A
        // first time later than the second is invalid. A bind time a day later falls outside the
        // policy's validity.
        Refused("document_provenance_conflict", () => provenance.RequireBinding(policy, request, Now.AddMinutes(-10), Now, H('6')));
        Refused("document_provenance_invalid", () => DocumentProvenance.Bind(policy, request, Now.AddMinutes(1), Now, H('5')));
        Refused("policy_expired", () => DocumentProvenance.Bind(policy, request, Now, Now.AddDays(1), H('5')));
        Refused("document_identity_invalid", () => (request with { PolicySha256 = H('0') }).Validate(policy));
        // A docx paragraph locator is outside this policy's scope, and the same cell listed twice
        // is an invalid selection.
        Refused("document_scope_denied", () => Request(f, policy, "docx", new DocumentLocator("paragraph", 1)).Validate(policy));
        Refused("document_selection_invalid", () => Request(f, policy, "xlsx", new("cell", Sheet: "A", Cell: "B2"), new("cell", Sheet: "A", Cell: "B2")).Validate(policy));
        // XFE is one column past XFD, the last xlsx column. A colon in the sheet name and a page
        // locator are also malformed for xlsx.
        foreach (var locator in new DocumentLocator[] { new("cell", Sheet: "A", Cell: "XFE1"), new("cell", Sheet: "A:B", Cell: "B2"), new("page", 1) })
            Refused("document_locator_invalid", () => Request(f, policy, "xlsx", locator).Validate(policy));
    }

    [Fact]
    public void DeletionApprovalsVerifyOnlyTheExpectedSignedApproval()
    {
        using var f = new FoundationFixture();
        // The source ids are sorted ordinally by their string form before they go into the
        // approval.
        Guid[] sources = [.. new[] { Guid.NewGuid(), Guid.NewGuid() }.OrderBy(x => x.ToString("D"), StringComparer.Ordinal)];
        var approval = new DocumentDeletionApproval(DocumentDeletionApproval.Purpose, f.Scope.TenantId, f.Scope.ProjectId, Guid.NewGuid(), Guid.NewGuid(),
            H('1'), H('2'), H('3'), H('4'), [.. sources], H('5'), H('6'), "deletion.key", Now, Now, Now.AddHours(1), Now.AddHours(2));
        var json = JsonSerializer.Serialize(SignedDocumentDeletionApproval.Sign(approval, f.Issuer), PolicyVerifier.JsonOptions);
        var signed = SignedDocumentDeletionApproval.Parse(json);
        // Verifying one minute before the hour returns an approval that encodes exactly like the
        // original.
        Assert.Equal(approval.Encode(), signed.Verify(approval, "deletion.key", H('6'), f.Issuer, Now.AddMinutes(59)).Encode());

        // A different expected hash, or a time at the one-hour mark, is a context refusal. A
        // different issuer key fails the signature check. Editing the JSON makes Parse refuse it.
        Refused("document_deletion_approval_context", () => signed.Verify(approval, "deletion.key", H('7'), f.Issuer, Now));
        Refused("document_deletion_approval_context", () => signed.Verify(approval, "deletion.key", H('6'), f.Issuer, Now.AddHours(1)));
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        Refused("document_deletion_approval_signature", () => signed.Verify(approval, "deletion.key", H('6'), other, Now));
        Refused("document_deletion_approval_invalid", () => SignedDocumentDeletionApproval.Parse(json.Replace(H('5'), H('6'))));
    }

    [Fact]
    public void ProcessingProfilesHashOnlyWithinTheirTimeBudget()
    {
        // A copy hashes the same, and changing one field changes the hash. The two altered
        // profiles below are refused when they are hashed.
        Assert.Equal(Processing.Hash(), (Processing with { }).Hash());
        Assert.NotEqual(Processing.Hash(), (Processing with { DatabaseMaxAgeDays = 4 }).Hash());
        foreach (var bad in new[] { Processing with { ScannerImage = "sha256:" + H('A') }, Processing with { LeaseSeconds = 200 } })
            Refused("document_processing_profile", () => bad.Hash());
    }

    [Fact]
    public void ExtractionResultsAnswerTheSelectionInOrderWithinTheBudget()
    {
        using var f = new FoundationFixture();
        var policy = f.Document();
        var provenance = DocumentProvenance.Bind(policy, Request(f, policy), Now.AddMinutes(-10), Now, H('5'));
        // Builds an extraction result that matches the provenance. Any segments passed in replace
        // the default two, and edit changes the object before it is serialized.
        string Result(Action<JsonObject>? edit = null, params (string Locator, string Part, string Text)[] segments)
        {
            var value = new JsonObject
            {
                ["protocol"] = "ralbevia.document.extraction.v1", ["content_sha256"] = H('4'), ["format"] = "xlsx", ["request_sha256"] = provenance.RequestSha256,
                ["configuration_sha256"] = provenance.ConfigurationSha256,
                ["segments"] = new JsonArray([.. (segments.Length == 0 ? [("Narudžbe!B2", "xl/sheet1", "42"), ("Narudžbe!AB10", "xl/sheet1", "odobreno")] : segments)
                    .Select(s => (JsonNode)new JsonObject { ["locator"] = s.Locator, ["part"] = s.Part, ["text"] = s.Text })]),
            };
            edit?.Invoke(value);
            return value.ToJsonString();
        }
        var result = DocumentExtractionResult.Validate(Result(), provenance, policy, Processing);
        // Two segments hold 10 UTF-8 bytes of text (2 for 42 and 8 for odobreno). The result hash
        // is the canonical hash of the parsed JSON.
        Assert.Equal((2, 10, CanonicalJson.Hash(JsonNode.Parse(Result()))), (result.SegmentCount, result.Utf8TextBytes, result.Sha256));

        // Refused results: segments in reverse order, a 60-character text, a part path containing
        // .., a different request hash, an extra property, and a duplicate format key appended
        // before the closing brace.
        foreach (var json in new[]
                 {
                     Result(null, ("Narudžbe!AB10", "xl/sheet1", "odobreno"), ("Narudžbe!B2", "xl/sheet1", "42")),
                     Result(null, ("Narudžbe!B2", "xl/sheet1", new string('x', 60)), ("Narudžbe!AB10", "xl/sheet1", "odobreno")),
                     Result(null, ("Narudžbe!B2", "xl/../sheet1", "42"), ("Narudžbe!AB10", "xl/sheet1", "odobreno")),
                     Result(v => v["request_sha256"] = H('0')), Result(v => v["extra"] = 1), Result()[..^1] + ",\"format\":\"xlsx\"}",
                 })
            Refused("document_result_invalid", () => DocumentExtractionResult.Validate(json, provenance, policy, Processing));
        // Changing only the processing profile is enough to refuse a result that is otherwise
        // valid.
        Refused("document_result_invalid", () => DocumentExtractionResult.Validate(Result(), provenance, policy, Processing with { DatabaseMaxAgeDays = 4 }));
    }
}
