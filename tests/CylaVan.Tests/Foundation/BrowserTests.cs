/*
 * Exercises the browser evidence chain: the profile handshake, capture grants, native message
 * framing, chained observations, deletion approvals, and the verified journal cut and snapshot
 * checks. A FoundationFixture supplies keys, scope, policies and row builders. An in-memory
 * Authority handler answers the HTTP requests, and a settable Clock controls time, so each test
 * changes one input at a time and expects an exact refusal code. Observed builds the
 * two-observation evidence set that the row, journal and snapshot tests reuse. Control builds the
 * matching control history of a request and its approval.
 */
using System.Collections.Immutable;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Foundation.FoundationFixture;

namespace CylaVan.Tests.Foundation;

public sealed class BrowserTests
{
    /// <summary>
    /// The fixture's extension id forms the allowed origin. A 32-character id made of another
    /// letter is used later as the denied origin.
    /// </summary>
    const string ExtensionOrigin = "chrome-extension://" + Extension + "/";

    /// <summary>The profile authority: echoes <see cref="Policy"/> and binds it to the posted profile key.</summary>
    sealed class Authority(FoundationFixture f, SignedPolicy policy) : HttpMessageHandler
    {
        /// <summary>
        /// These properties can be set, so a test can change the policy, campaign version or HTTP
        /// status between calls and see how the client reacts.
        /// </summary>
        public SignedPolicy Policy { get; set; } = policy;
        public long CampaignVersion { get; set; } = 1;
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The handler reads the profile key from the posted JSON and binds the verified policy
            // to it, so the returned binding always matches the key the client sent.
            var key = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!["profilePublicKey"]!.GetValue<string>();
            var policy = BrowserPolicyVerifier.VerifyDocument(Policy, f.Issuer, f.Scope, "0.0.0").Policy;
            // The response is canonical JSON with the policy, the binding and the current campaign
            // version. Changing CampaignVersion is what makes two successive authority checks
            // differ.
            var body = new JsonObject { ["policy"] = Node(Policy), ["binding"] = Node(BrowserProfileBinding.Bind(policy, key, f.Collector)), ["campaign_version"] = CampaignVersion };
            return new(Status) { RequestMessage = request, Content = new ByteArrayContent(CanonicalJson.Encode(body)) };
        }
    }

    [Fact]
    public async Task ProfileHandshakeProvesTheKeyBetweenTwoEqualAuthorityChecks()
    {
        using var f = new FoundationFixture();
        var signed = BrowserPolicyVerifier.Sign(f.Browser(), f.Issuer);
        var authority = new Authority(f, signed);
        var clock = new Clock(Now);
        // The client checks each authority response against the signed policy, issuer key, scope,
        // collector and SPKI it is given here.
        var client = new BrowserAuthorityClient(new HttpClient(authority), new Uri("https://authority.example/"), signed, f.Issuer, f.Scope, f.Collector, f.Spki, clock);
        using var handshake = new BrowserProfileHandshake(client, clock);
        // Signs the challenge bytes with the profile key in fixed-width P1363 form, the form the
        // handshake verifies.
        string Sign(BrowserProfileChallenge challenge) => Convert.ToBase64String(
            f.ProfileKey.SignData(BrowserProfileProof.Bytes(challenge), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var challenge = await handshake.Begin(ExtensionOrigin);
        // A completed handshake returns the binding and campaign version 1, which both authority
        // checks saw.
        Assert.Equal(new BrowserAuthorityObservation(f.Binding(), 1), await handshake.Complete(ExtensionOrigin, Sign(challenge)));

        // A challenge that has already been completed cannot be used again. Beginning from any
        // origin other than the extension's is refused.
        await RefusedAsync("browser_profile_challenge", () => handshake.Complete(ExtensionOrigin, Sign(challenge)));
        await RefusedAsync("browser_profile_denied", () => handshake.Begin("chrome-extension://" + new string('b', 32) + "/"));
        var next = await handshake.Begin(ExtensionOrigin);
        // Raising the version between Begin and Complete makes the two authority checks unequal,
        // which is refused.
        authority.CampaignVersion = 2;
        await RefusedAsync("browser_authority_changed", () => handshake.Complete(ExtensionOrigin, Sign(next)));
        // A forbidden status is refused on a direct Check. A plain http authority URI is refused
        // in the constructor itself.
        authority.Status = HttpStatusCode.Forbidden;
        await RefusedAsync("browser_authority_denied", () => client.Check());
        Refused("browser_authority_endpoint", () => new BrowserAuthorityClient(new HttpClient(), new Uri("http://authority.example/"), signed, f.Issuer, f.Scope, f.Collector, f.Spki));
    }

    [Fact]
    public async Task CaptureGrantsProjectOnlyDeclaredFieldsFromAnUnchangedPage()
    {
        using var f = new FoundationFixture();
        // The lambda captures current, so assigning a new value later changes what the grant sees
        // at its next authority check.
        var observed = new BrowserAuthorityObservation(f.Binding(), 1);
        var current = observed;
        var clock = new Clock(Now);
        // The page is read through the closure on every Issue and Accept, so assigning a new page
        // acts as navigation or a context change.
        var page = new BrowserDocumentContext(Extension, f.ProfileId, 7, "doc-1", 1, Origin + "/orders/42", false, true, 0);
        var grant = new BrowserCaptureGrant(f.Browser(), observed, _ => Task.FromResult(current), () => page, clock);
        var permit = await grant.Issue();
        // Accept maps the URL to its declared route template and returns only the declared field,
        // together with the policy hash.
        var evidence = await grant.Accept(permit, new Dictionary<string, string> { ["total"] = "12,50 EUR" });
        Assert.Equal((f.Browser().Hash(), "/orders/{order_id}", "12,50 EUR"), (evidence.PolicyHash, evidence.RouteTemplate, evidence.Fields["total"]));

        // The permit was used up by the first Accept, so a second Accept with it is refused.
        await RefusedAsync("browser_capture_missing", () => grant.Accept(permit, evidence.Fields));
        permit = await grant.Issue();
        // A zero-width space inside the value is enough to refuse the field content.
        await RefusedAsync("browser_capture_fields", () => grant.Accept(permit, new Dictionary<string, string> { ["total"] = "1\u200b2" }));
        permit = await grant.Issue();
        // A different order id after Issue counts as navigation and is refused at Accept, even
        // though the route template is the same.
        page = page with { Url = Origin + "/orders/43" };
        await RefusedAsync("browser_capture_navigation", () => grant.Accept(permit, evidence.Fields));
        // An undeclared route and an incognito page are both refused at Issue, before any permit
        // exists.
        foreach (var (code, moved) in new[] { ("browser_capture_route", page with { Url = Origin + "/customers/1" }), ("browser_capture_context", page with { Incognito = true }) })
        {
            page = moved;
            await RefusedAsync(code, () => grant.Issue());
        }
        // The page is restored to a valid state, so the only difference left is the campaign
        // version reported by the authority.
        page = page with { Url = Origin + "/orders/1", Incognito = false };
        current = observed with { CampaignVersion = 2 };
        await RefusedAsync("browser_capture_authority", () => grant.Issue());
        // Moving the clock forward 23 hours puts Issue outside the allowed window.
        clock.Now = Now.AddHours(23);
        await RefusedAsync("browser_capture_expired", () => grant.Issue());
    }

    [Fact]
    public async Task NativeMessagesAreLengthFramedCanonicalObjects()
    {
        using var stream = new MemoryStream();
        // Keys are written in ordinal order, so the body is {"a":"š","b":1}. That is 15 characters
        // but 16 UTF-8 bytes, because š takes two, and BitConverter writes that length as the
        // 4-byte prefix.
        await BrowserNativeFraming.Write(stream, new JsonObject { ["b"] = 1, ["a"] = "š" });
        Assert.Equal(BitConverter.GetBytes(16u), stream.ToArray()[..4]);
        stream.Position = 0;
        Assert.Equal("""{"a":"š","b":1}""", OrderedCanonicalJson.Encode(await BrowserNativeFraming.Read(stream)));
        // A second read at the end of the stream returns null.
        Assert.Null(await BrowserNativeFraming.Read(stream));

        static MemoryStream Frame(uint size, string body) => new([.. BitConverter.GetBytes(size), .. System.Text.Encoding.UTF8.GetBytes(body)]);
        // A zero length, a length larger than the bytes available, and a non-object body each get
        // their own code. A duplicate key comes out as a JsonException from the parser.
        await RefusedAsync("native_size", () => BrowserNativeFraming.Read(Frame(0, "")));
        await RefusedAsync("native_truncated", () => BrowserNativeFraming.Read(Frame(10, "{}")));
        await RefusedAsync("native_object_required", () => BrowserNativeFraming.Read(Frame(3, "[1]")));
        await Assert.ThrowsAnyAsync<JsonException>(() => BrowserNativeFraming.Read(Frame(13, """{"a":1,"a":2}""")));
        // A 64 KiB string makes the encoded message too large to write.
        await RefusedAsync("native_size", () => BrowserNativeFraming.Write(new MemoryStream(), new JsonObject { ["a"] = new string('x', 64 * 1024) }));
    }

    /// <summary>Two chained observations of one session, the history that admits them and their stored rows.</summary>
    sealed record Evidence(BrowserPolicyHistory History, BrowserObservation First, BrowserObservation Second, JsonArray Observations, JsonArray Receipts, JsonArray Outbox);

    /// <summary>
    /// Builds two observations in one session, where the second has sequence 2 and carries the
    /// first one's hash. Each observation is stored as an observation row, a durable receipt row
    /// and a pending outbox row.
    /// </summary>
    static Evidence Observed(FoundationFixture f)
    {
        var (policy, binding) = (f.Browser(), f.Binding());
        var fields = new BrowserProjectedEvidence(policy.Hash(), "/orders/{order_id}", ImmutableDictionary<string, string>.Empty.Add("total", "12"));
        var session = Guid.NewGuid();
        var first = BrowserObservation.Create(policy, binding, fields, Guid.NewGuid(), session, 1, null, Now, 100, 50);
        var second = BrowserObservation.Create(policy, binding, fields, Guid.NewGuid(), session, 2, first.Hash(policy, binding), Now.AddSeconds(1), 200, 50);
        BrowserObservation[] both = [first, second];
        return new(f.History(policy), first, second,
            [.. both.Select(o => f.Row(true, true, ("observation_id", o.ObservationId.ToString()), ("session_id", o.SessionId.ToString()), ("sequence", o.Sequence),
                ("observation_hash", o.Hash(policy, binding)), ("retain_until", o.RetainUntil.ToString("O")), ("payload", Node(o))))],
            [.. both.Select(o => f.Row(true, false, ("request_id", Guid.NewGuid().ToString()), ("observation_id", o.ObservationId.ToString()), ("observation_hash", o.Hash(policy, binding)),
                ("receipt", new JsonObject { ["receipt_id"] = Guid.NewGuid().ToString(), ["observation_id"] = o.ObservationId.ToString(), ["observation_hash"] = o.Hash(policy, binding), ["durable"] = true })))],
            [.. both.Select(o => f.Row(false, false, ("observation_id", o.ObservationId.ToString()), ("state", "pending")))]);
    }

    [Fact]
    public void ObservationsAreChainedParsedAndStoredWithOneReceiptAndOutboxRow()
    {
        using var f = new FoundationFixture();
        var (policy, binding) = (f.Browser(), f.Binding());
        var e = Observed(f);
        // Encoding and then parsing the second observation must keep its hash, and its retention
        // ends 30 days after its own time.
        var parsed = BrowserObservation.Parse(CanonicalJson.Encode(Node(e.Second)), policy, binding);
        Assert.Equal((e.Second.Hash(policy, binding), Now.AddSeconds(1).AddDays(30)), (parsed.Hash(policy, binding), parsed.RetainUntil));
        // Admission at the observation's time is accepted, and an earlier admission time is
        // refused.
        parsed.ValidateForAdmission(policy, binding, Now.AddSeconds(1));
        Refused("browser_observation_admission_time", () => parsed.ValidateForAdmission(policy, binding, Now));
        // Verify returns a map keyed by observation id that covers both stored observations.
        Assert.Equal(new[] { e.First.ObservationId, e.Second.ObservationId }.Order(), BrowserObservationRows.Verify(e.Observations, e.Receipts, e.Outbox, e.History).Keys.Order());

        var fields = new BrowserProjectedEvidence(policy.Hash(), "/orders/{order_id}", e.First.Fields);
        // Builds an unchained observation in a new session, so each refusal below differs from a
        // valid call in exactly one argument.
        BrowserObservation Create(long sequence, DateTimeOffset at, BrowserProfileBinding? by = null) =>
            BrowserObservation.Create(policy, by ?? binding, fields, Guid.NewGuid(), Guid.NewGuid(), sequence, null, at, 0, 0);
        // Sequence 2 with no previous hash breaks the chain. A time 23 hours later is outside the
        // window. A binding with a different policy hash does not match the policy.
        Refused("browser_observation_chain", () => Create(2, Now));
        Refused("browser_observation_time", () => Create(1, Now.AddHours(23)));
        Refused("browser_observation_binding", () => Create(1, Now, binding with { PolicyHash = H('0') }));
        // With one receipt missing, the three row sets no longer line up.
        Refused("browser_observation_rows", () => BrowserObservationRows.Verify(e.Observations, [e.Receipts[0]!.DeepClone()], e.Outbox, e.History));
    }

    /// <summary>A control history of one deletion request and the reviewer's approval, as the journal stores it.</summary>
    static JsonObject Control(FoundationFixture f, Guid job, BrowserDeletionApproval requested, string reviewer)
    {
        // Each event stores the canonical hash of its kind and input next to the full payload, so
        // replay can check one against the other.
        JsonObject Event(int version, Guid operation, string kind, JsonObject input, DateTimeOffset at) => new()
        {
            ["version"] = version, ["operation_id"] = operation.ToString(), ["command_hash"] = CanonicalJson.Hash(new JsonObject { ["kind"] = kind, ["input"] = input.DeepClone() }),
            ["payload"] = new JsonObject { ["kind"] = kind, ["input"] = input, ["at"] = at.ToString("O") },
        };
        // Version 1 is the request under the job id as its operation, and version 2 is the
        // reviewer approving that request hash.
        return f.Row(true, true, ("job_id", job.ToString()), ("protocol", "ralbevia.browser.control-history.draft.v1"), ("events", new JsonArray(
            Event(1, job, "request", new()
            {
                ["policy"] = Node(f.Browser()), ["plan_hash"] = requested.PlanHash, ["actor"] = requested.Requester, ["metadata_hash"] = requested.MetadataHash,
                ["control_metadata_hash"] = requested.Profile.ControlSha256, ["cutoff"] = requested.Cutoff, ["execute_before"] = requested.ExecuteBefore, ["manifest_until"] = requested.ManifestUntil,
            }, requested.RequestedAt),
            Event(2, Guid.NewGuid(), "decision", new() { ["actor"] = reviewer, ["decision"] = "approve", ["expected_version"] = 1, ["request_hash"] = requested.RequestHash }, Now.AddMinutes(5)))));
    }

    [Fact]
    public void PolicyHistoriesReplayDeletionApprovalsIntoIntents()
    {
        using var f = new FoundationFixture();
        var policy = f.Browser();
        var history = f.History(policy);
        // Two policy versions give the same history digest whichever order they are passed in.
        Assert.Equal(f.History(policy, f.Browser("1.2.0")).Digest, f.History(f.Browser("1.2.0"), policy).Digest);
        // Passing the same policy twice is refused, and the 1.0.0 policy built here is refused as
        // a rollback.
        Refused("browser_history_binding", () => f.History(policy, policy));
        Refused("policy_rollback", () => f.History(f.Browser("1.0.0", null)));

        var (job, requester, reviewer, plan) = (Guid.NewGuid(), H('1'), H('2'), H('d'));
        var profile = BrowserDeletionProfile.Resolve(BrowserDeletionProfile.Installed.DataSha256, BrowserDeletionProfile.Installed.ControlSha256);
        var requested = BrowserDeletionApproval.Request(job, policy, plan, requester, Now, Now.AddHours(-1), Now.AddHours(2), Now.AddHours(8), profile);
        var approved = requested.Decide(reviewer, "approve", 1, requested.RequestHash, Now.AddMinutes(5));
        // The draft carries the request hash and approval version 2, the version reached after the
        // decision.
        var draft = approved.IntentDraft(f.Scope, policy.Hash(), plan, profile.DataSha256, Now.AddMinutes(10));
        Assert.Equal((requested.RequestHash, 2L), (draft["request_hash"]!.GetValue<string>(), draft["approval_version"]!.GetValue<long>()));
        var control = Control(f, job, requested, reviewer);
        // Replaying the stored control history must rebuild an approval whose intent hash equals
        // that of the approval built directly.
        var replayed = history.VerifyControl(control, job, CanonicalJson.Hash(control), policy.Hash());
        Assert.Equal(CanonicalJson.Hash(BrowserControlBindings.Intent(approved, history.Digest)), CanonicalJson.Hash(BrowserControlBindings.Intent(replayed, history.Digest)));

        // Refusals: the requester approving their own request, expected version 2 when the actual
        // version is 1, drafting an intent from an undecided request, a changed plan, and a
        // control hash that does not match the history.
        Refused("browser_deletion_transition", () => requested.Decide(requester, "approve", 1, requested.RequestHash, Now));
        Refused("browser_deletion_conflict", () => requested.Decide(reviewer, "approve", 2, requested.RequestHash, Now));
        Refused("browser_deletion_not_approved", () => requested.IntentDraft(f.Scope, policy.Hash(), plan, profile.DataSha256, Now));
        Refused("browser_deletion_basis_changed", () => approved.IntentDraft(f.Scope, policy.Hash(), H('e'), profile.DataSha256, Now.AddMinutes(10)));
        Refused("browser_control_history_invalid", () => history.VerifyControl(control, job, H('0'), policy.Hash()));
    }

    [Fact]
    public void EvidenceTablesAndSnapshotsMatchTheVerifiedJournalCut()
    {
        using var f = new FoundationFixture();
        var e = Observed(f);
        var (job, stream, head) = (Guid.NewGuid(), Guid.NewGuid(), H('b'));
        var requested = BrowserDeletionApproval.Request(job, f.Browser(), H('d'), H('1'), Now, Now.AddHours(-1), Now.AddHours(2), Now.AddHours(8), BrowserDeletionProfile.Installed);
        var intent = BrowserControlBindings.Intent(requested.Decide(H('2'), "approve", 1, requested.RequestHash, Now.AddMinutes(5)), e.History.Digest);
        // An empty plan keeps the completed event small while still giving it a manifest.
        var plan = new JsonObject { ["head_transitions"] = new JsonArray(), ["delete_candidates"] = new JsonArray() };
        static JsonObject Published(string action, JsonObject payload) => new() { ["action"] = action, ["payload"] = payload };
        JsonObject[] events = [Published("browser_control", Control(f, job, requested, H('2'))), Published("intent", intent),
            Published("completed", new() { ["intent_hash"] = CanonicalJson.Hash(intent), ["manifest"] = new JsonObject { ["plan"] = plan } })];
        // Each publication is acknowledged with sequence i + 1 and its event's canonical hash, and
        // entry_count equals the number of publications.
        JsonObject Cut(params JsonObject[] published) => new()
        {
            ["protocol"] = "ralbevia.browser.verified-journal-cut.v1", ["scope"] = Node(f.Scope), ["stream_id"] = stream.ToString(), ["head_hash"] = head, ["entry_count"] = (long)published.Length,
            ["publications"] = new JsonArray([.. published.Select((p, i) => (JsonNode)new JsonObject
                { ["event"] = p.DeepClone(), ["ack"] = new JsonObject { ["sequence"] = i + 1L, ["stream_id"] = stream.ToString(), ["event_hash"] = CanonicalJson.Hash(p) } })]),
        };
        // The head row points at the second observation, with sequence 2 and its stored hash, so
        // it matches the last stored row.
        var top = f.Row(true, false, ("session_id", e.Second.SessionId.ToString()), ("sequence", 2L), ("observation_hash", e.Observations[1]!["observation_hash"]!.DeepClone()), ("monotonic_ms", 200L));
        JsonObject Rows(bool stored = true, bool headed = true) => new()
        {
            ["ralbevia.browser_observations"] = stored ? e.Observations.DeepClone() : new JsonArray(), ["ralbevia.browser_receipts"] = stored ? e.Receipts.DeepClone() : new JsonArray(),
            ["ralbevia.browser_outbox"] = stored ? e.Outbox.DeepClone() : new JsonArray(), ["ralbevia.browser_heads"] = headed ? new JsonArray(top.DeepClone()) : new JsonArray(),
        };
        // A complete cut with all rows gives a receipt that counts both observations and names the
        // history digest.
        var receipt = BrowserEvidenceSemantics.Verify(f.Scope, stream, head, Cut(events), Rows(), e.History);
        Assert.Equal((2, e.History.Digest), (receipt.ObservationCount, receipt.PolicyHistorySha256));

        void Denied(string code, JsonObject cut, JsonObject rows) => Refused(code, () => BrowserEvidenceSemantics.Verify(f.Scope, stream, head, cut, rows, e.History));
        // Leaving out the intent publication breaks the link from control to intent, and missing
        // head rows are refused.
        Denied("browser_control_intent_binding", Cut(events[0], events[2]), Rows());
        Denied("browser_head_rows", Cut(events), Rows(headed: false));

        // With no policy history only the genesis cut of an empty stream passes.
        var genesis = CanonicalJson.Hash(new JsonObject { ["protocol"] = "ralbevia.deletion.journal.v1", ["stream_id"] = stream.ToString() });
        // The empty cut has no publications, uses the genesis hash as its head, and has empty
        // control and intent lists.
        var empty = Cut();
        empty["head_hash"] = genesis; empty["latest_controls"] = new JsonArray(); empty["pending_intents"] = new JsonArray();
        // With no rows and no history, the receipt has no history digest. Stored rows with no
        // history are refused.
        Assert.Null(BrowserEvidenceSemantics.Verify(f.Scope, stream, genesis, empty, Rows(false, false), null).PolicyHistorySha256);
        Refused("browser_evidence_semantics", () => BrowserEvidenceSemantics.Verify(f.Scope, stream, genesis, empty, Rows(), null));

        // A snapshot pairs each inventory stream with its prepared cut and rows.
        JsonObject Stream(long sequence) => f.Row(true, true,
            ("revoked", false), ("stream_id", stream.ToString()), ("sequence", sequence), ("head_hash", head), ("tables", new JsonObject()));
        JsonObject Inventory(JsonObject source) => new()
            { ["protocol"] = "ralbevia.browser.stream-inventory.v1", ["source_count"] = 1, ["orphan_outboxes"] = 0, ["streams"] = new JsonArray(source) };
        JsonArray Prepared(JsonObject source) => [new JsonObject
            { ["source"] = source, ["cut"] = Cut(events), ["coverage"] = new JsonObject(), ["postconditions"] = new JsonObject(), ["rows"] = Rows() }];
        var trusted = new Dictionary<SourceScope, BrowserPolicyHistory> { [f.Scope] = e.History };
        // Sequence 3, which equals the number of publications in the cut, passes with the two
        // observations, and sequence 2 is refused.
        Assert.Equal(2, BrowserSnapshotSemantics.Verify(Inventory(Stream(3)), Prepared(Stream(3)), trusted).Sources.Single().Evidence.ObservationCount);
        Refused("browser_snapshot_semantics", () => BrowserSnapshotSemantics.Verify(Inventory(Stream(2)), Prepared(Stream(2)), trusted));
    }
}
