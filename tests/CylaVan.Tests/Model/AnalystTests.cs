/*
 * Tests the analyst model adapter. Prepare turns verified document extractions into a context JSON
 * with its hash, and Analyze posts that JSON through an IAnalystModelTransport and turns the reply
 * into a review with a status and code. The stub transport records what was posted and builds its
 * answer from it, so a reply can cite an evidence id taken from the real request. Each test shapes
 * one reply defect, or one bad Prepare input, and asserts the resulting code. A fixture clock
 * pinned at Now lets a test move time past the policy window.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ralbevia.Documents;
using Ralbevia.Foundation;
using CylaVan.Tests.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

public sealed class AnalystTests
{
    /// <summary>
    /// A fixed instant, so every policy window and receipt time below is measured from the same
    /// point.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly SourceScope Scope = new(Tenant, Project, Guid.Parse("5e4d3c2b-1a09-4f8e-8d7c-6b5a49382716"), Source);
    static readonly AnalystModelProfile Profile = new("lab-analyst", new string('9', 64));

    /// <summary>Answers every post with the bytes the test hands it, or fails as the test says.</summary>
    sealed class Transport(Func<string, byte[]> reply, AnalystModelFailureCode failure = AnalystModelFailureCode.Success) : IAnalystModelTransport
    {
        public string? Posted { get; private set; }
        public bool Disposed { get; private set; }
        public AnalystModelFailureCode LastFailure { get; private set; }
        public Task<ReadOnlyMemory<byte>> PostAsync(AnalystModelProfile profile, string json, CancellationToken cancellationToken)
        {
            Posted = json;
            LastFailure = failure;
            if (failure != AnalystModelFailureCode.Success) throw new IOException("model_down");
            return Task.FromResult<ReadOnlyMemory<byte>>(reply(json));
        }
        /// <summary>
        /// The test checks this flag to confirm Analyze leaves the transport undisposed.
        /// </summary>
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    /// <summary>One verified PDF page extraction under a current document policy.</summary>
    static AnalystDocument Document(string text = "Narudžbu odobrava voditelj nakon provjere cijene.", DateTimeOffset? received = null)
    {
        var processing = new DocumentProcessingProfile("sha256:" + new string('1', 64), "sha256:" + new string('2', 64), 3);
        var policy = new DocumentSourcePolicy(Scope, "1.0.0", Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(30), Now.AddHours(12),
            Guid.Parse("2f3e4d5c-6b7a-4980-a1b2-c3d4e5f60718"), new string('3', 64), processing.Hash(), ["pdf"], 1_000_000, 10, 10_000, 24, 30);
        var request = new DocumentIntakeRequest(Guid.Parse("8c7b6a59-4837-4261-9e0f-a1b2c3d4e5f6"), Scope, policy.Hash(), "doc-1", "v1", new string('4', 64), 1000, "pdf", [new DocumentLocator("page", 1)]);
        var provenance = DocumentProvenance.Bind(policy, request, Now.AddMinutes(-10), received ?? Now.AddMinutes(-5), new string('5', 64));
        var json = new JsonObject
        {
            ["protocol"] = "ralbevia.document.extraction.v1", ["content_sha256"] = provenance.ContentSha256, ["format"] = "pdf",
            ["request_sha256"] = provenance.RequestSha256, ["configuration_sha256"] = provenance.ConfigurationSha256,
            ["segments"] = new JsonArray(new JsonObject { ["locator"] = 1, ["part"] = "page/1", ["text"] = text })
        }.ToJsonString();
        // ExtractionSha256 is the SHA-256 of the extraction JSON's canonical encoding; replacing
        // it is what triggers analyst_context_integrity.
        return new AnalystDocument(policy, provenance, processing, json, Convert.ToHexStringLower(SHA256.HashData(CanonicalJson.Encode(json))));
    }

    /// <summary>A well-formed reply to <paramref name="requestJson"/> citing its first evidence item.</summary>
    static JsonObject Reply(string requestJson)
    {
        var request = JsonNode.Parse(requestJson)!;
        return new JsonObject
        {
            ["protocol"] = "ralbevia.analyst.response.v1", ["output_type"] = "ralbevia.analyst.questions.v1",
            ["request_id"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(requestJson))),
            ["tenant_id"] = Tenant.ToString(), ["project_id"] = Project.ToString(), ["model_id"] = Profile.ModelId, ["model_sha256"] = Profile.ModelSha256,
            ["profile_sha256"] = request["profile_sha256"]!.DeepClone(), ["prompt_sha256"] = AnalystModelAdapter.PromptSha256, ["instruction_refused"] = false,
            ["questions"] = new JsonObject
            {
                ["q1"] = new JsonObject
                {
                    ["question"] = "Tko odobrava narudžbe iznad limita?", ["refusal"] = "", ["uncertainty"] = "Limit nije naveden.",
                    ["evidence_ids"] = new JsonArray(request["evidence"]![0]!["evidence_id"]!.DeepClone())
                }
            }
        };
    }

    static async Task<AnalystModelReview> Analyze(Func<JsonObject, JsonNode> shape, AnalystModelProfile? profile = null)
    {
        // shape receives a well-formed reply and returns what the transport sends, so each call
        // can break one field; profile overrides such as a smaller MaxResponseBytes go into the
        // adapter.
        var adapter = new AnalystModelAdapter(profile ?? Profile, new Transport(json => Encoding.UTF8.GetBytes(shape(Reply(json)).ToJsonString())), new FoundationFixture.Clock(Now));
        return await adapter.Analyze(adapter.Prepare(Tenant, Project, [Scope], [Document()], Now));
    }

    [Fact]
    public async Task PreparedContextCarriesOnlyVerifiedEvidenceAndAStrictReplyBecomesACandidate()
    {
        var transport = new Transport(json => Encoding.UTF8.GetBytes(Reply(json).ToJsonString()));
        var clock = new FoundationFixture.Clock(Now);
        var adapter = new AnalystModelAdapter(Profile, transport, clock);
        // The two documents differ only in text, which is enough to avoid the duplicate refusal
        // that two default documents hit.
        var request = adapter.Prepare(Tenant, Project, [Scope], [Document(), Document("Iznad 10.000 EUR potreban je drugi potpis.")], Now);
        var context = JsonNode.Parse(request.Json)!;
        // Evidence is marked UNTRUSTED_DATA and the context offers no tools.
        Assert.Equal(("ralbevia.analyst.context.v1", 2, "UNTRUSTED_DATA", 0), (context["protocol"]!.GetValue<string>(), context["evidence"]!.AsArray().Count,
            context["evidence"]![0]!["trust"]!.GetValue<string>(), context["tools"]!.AsArray().Count));
        // ContextHash is the SHA-256 of the context JSON's UTF-8 bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Json))), request.ContextHash);

        var review = await adapter.Analyze(request);
        // The transport received exactly the prepared JSON and was not disposed.
        Assert.Equal((request.Json, false), (transport.Posted, transport.Disposed));
        Assert.Equal(("REVIEW_REQUIRED", "analyst_candidates_review_required", request.ContextHash), (review.Status, review.Code, review.ContextHash));
        // The candidate JSON is already in ordered canonical form, and CandidateSha256 is the hash
        // of those bytes.
        Assert.Equal(OrderedCanonicalJson.Encode(JsonNode.Parse(review.CandidateJson!)), review.CandidateJson);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(review.CandidateJson!))), review.CandidateSha256);
        // Once the policy lease has passed, the request is refused before it is sent.
        clock.Now = Now.AddHours(12);
        Assert.Equal("analyst_context_expired", (await adapter.Analyze(request)).Code);
    }

    [Fact]
    public async Task MalformedOrUnboundRepliesNeverBecomeCandidates()
    {
        // An evidence id that isn't in the context is refused as unverified evidence.
        Assert.Equal("analyst_response_evidence_unverified", (await Analyze(r => { r["questions"]!["q1"]!["evidence_ids"] = new JsonArray("made-up"); return r; })).Code);
        Assert.Equal("analyst_response_schema_invalid", (await Analyze(r => { r["questions"]!["q1"]!["question"] = 5; return r; })).Code);
        Assert.Equal("analyst_response_schema_invalid", (await Analyze(_ => new JsonArray())).Code);
        // An extra top-level member or another protocol name is a protocol error, while an extra
        // field inside a question is a question-schema error.
        Assert.Equal("analyst_response_protocol_invalid", (await Analyze(r => { r["decision"] = "approve"; return r; })).Code);
        Assert.Equal("analyst_response_protocol_invalid", (await Analyze(r => { r["protocol"] = "other"; return r; })).Code);
        Assert.Equal("analyst_response_question_schema_invalid", (await Analyze(r => { r["questions"]!["q1"]!["confidence"] = "high"; return r; })).Code);
        // A model id mismatch still keeps the candidate JSON, but carries the context-mismatch
        // code.
        var mismatch = await Analyze(r => { r["model_id"] = "other-model"; return r; });
        Assert.Equal(("analyst_response_context_mismatch", true), (mismatch.Code, mismatch.CandidateJson is not null));
        // A 128-byte limit is smaller than this well-formed reply, so the size check refuses it.
        Assert.Equal("analyst_response_too_large", (await Analyze(r => r, Profile with { MaxResponseBytes = 128 })).Code);

        var down = new AnalystModelAdapter(Profile, new Transport(_ => [], AnalystModelFailureCode.Timeout), new FoundationFixture.Clock(Now));
        var timedOut = await down.Analyze(down.Prepare(Tenant, Project, [Scope], [Document()], Now));
        Assert.Equal(("analyst_model_timeout", (string?)null), (timedOut.Code, timedOut.CandidateJson));

        // No clock is given here because Prepare takes its time from the Now argument.
        var adapter = new AnalystModelAdapter(Profile, new Transport(_ => []));
        // A scope whose source id differs from the document's is refused, as are two identical
        // documents, a future receipt time, a tampered extraction hash and an empty document list.
        Assert.Equal("analyst_context_scope", Code(() => adapter.Prepare(Tenant, Project, [Scope with { SourceId = Guid.NewGuid() }], [Document()], Now)));
        Assert.Equal("analyst_context_duplicate", Code(() => adapter.Prepare(Tenant, Project, [Scope], [Document(), Document()], Now)));
        Assert.Equal("analyst_context_expired", Code(() => adapter.Prepare(Tenant, Project, [Scope], [Document(received: Now.AddMinutes(5))], Now)));
        Assert.Equal("analyst_context_integrity", Code(() => adapter.Prepare(Tenant, Project, [Scope], [Document() with { ExtractionSha256 = new string('0', 64) }], Now)));
        Assert.Equal("analyst_context_invalid", Code(() => adapter.Prepare(Tenant, Project, [Scope], [], Now)));
    }
}
