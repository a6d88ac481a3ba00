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
    const string ExtensionOrigin = "chrome-extension://" + Extension + "/";
    static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, PolicyVerifier.JsonOptions);

    /// <summary>The profile authority: echoes <see cref="Policy"/> and binds it to the posted profile key.</summary>
    sealed class Authority(FoundationFixture f, SignedPolicy policy) : HttpMessageHandler
    {
        public SignedPolicy Policy { get; set; } = policy;
        public long CampaignVersion { get; set; } = 1;
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var key = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!["profilePublicKey"]!.GetValue<string>();
            var policy = BrowserPolicyVerifier.VerifyDocument(Policy, f.Issuer, f.Scope, "0.0.0").Policy;
            var body = new JsonObject { ["policy"] = Node(Policy), ["binding"] = Node(BrowserProfileBinding.Bind(policy, key, f.Collector)), ["campaign_version"] = CampaignVersion };
            return new(Status) { RequestMessage = request, Content = new ByteArrayContent(CanonicalJson.Encode(body)) };
        }
    }

    static string Sign(FoundationFixture f, BrowserProfileChallenge challenge) => Convert.ToBase64String(
        f.ProfileKey.SignData(BrowserProfileProof.Bytes(challenge), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    [Fact]
    public async Task ProfileHandshakeProvesTheKeyBetweenTwoEqualAuthorityChecks()
    {
        using var f = new FoundationFixture();
        var signed = BrowserPolicyVerifier.Sign(f.Browser(), f.Issuer);
        var authority = new Authority(f, signed);
        var clock = new Clock(Now);
        var client = new BrowserAuthorityClient(new HttpClient(authority), new Uri("https://authority.example/"), signed, f.Issuer, f.Scope, f.Collector, f.Spki, clock);
        using var handshake = new BrowserProfileHandshake(client, clock);
        var challenge = await handshake.Begin(ExtensionOrigin);
        Assert.Equal(new BrowserAuthorityObservation(f.Binding(), 1), await handshake.Complete(ExtensionOrigin, Sign(f, challenge)));

        await RefusedAsync("browser_profile_challenge", () => handshake.Complete(ExtensionOrigin, Sign(f, challenge)));
        await RefusedAsync("browser_profile_denied", () => handshake.Begin("chrome-extension://" + new string('b', 32) + "/"));
        await handshake.Begin(ExtensionOrigin);
        await RefusedAsync("browser_profile_signature", () => handshake.Complete(ExtensionOrigin, Sign(f, challenge)));
        var next = await handshake.Begin(ExtensionOrigin);
        authority.CampaignVersion = 2;
        await RefusedAsync("browser_authority_changed", () => handshake.Complete(ExtensionOrigin, Sign(f, next)));
        authority.Policy = BrowserPolicyVerifier.Sign(f.Browser("1.1.1"), f.Issuer);
        await RefusedAsync("browser_authority_changed", () => client.Check());
        authority.Status = HttpStatusCode.Forbidden;
        await RefusedAsync("browser_authority_denied", () => client.Check());
        clock.Now = Now.AddDays(1);
        await RefusedAsync("policy_expired", () => client.Check());
        Refused("browser_authority_endpoint", () => new BrowserAuthorityClient(new HttpClient(), new Uri("http://authority.example/"), signed, f.Issuer, f.Scope, f.Collector, f.Spki));
    }

    [Fact]
    public async Task CaptureGrantsProjectOnlyDeclaredFieldsFromAnUnchangedPage()
    {
        using var f = new FoundationFixture();
        var observed = new BrowserAuthorityObservation(f.Binding(), 1);
        var current = observed;
        var clock = new Clock(Now);
        var page = new BrowserDocumentContext(Extension, f.ProfileId, 7, "doc-1", 1, Origin + "/orders/42", false, true, 0);
        var grant = new BrowserCaptureGrant(f.Browser(), observed, _ => Task.FromResult(current), () => page, clock);
        var permit = await grant.Issue();
        var evidence = await grant.Accept(permit, new Dictionary<string, string> { ["total"] = "12,50 EUR" });
        Assert.Equal((f.Browser().Hash(), "/orders/{order_id}", "12,50 EUR"), (evidence.PolicyHash, evidence.RouteTemplate, evidence.Fields["total"]));

        await RefusedAsync("browser_capture_missing", () => grant.Accept(permit, evidence.Fields));
        permit = await grant.Issue();
        grant.Invalidate();
        await RefusedAsync("browser_capture_missing", () => grant.Accept(permit, evidence.Fields));
        permit = await grant.Issue();
        await RefusedAsync("browser_capture_permit", () => grant.Accept(permit with { Nonce = H('0') }, evidence.Fields));
        foreach (var fields in new[] { new Dictionary<string, string> { ["total"] = "1\u200b2" }, new() { ["total"] = "1", ["name"] = "x" }, new() { ["total"] = new string('9', 17) } })
        {
            permit = await grant.Issue();
            await RefusedAsync("browser_capture_fields", () => grant.Accept(permit, fields));
        }
        permit = await grant.Issue();
        page = page with { Url = Origin + "/orders/43" };
        await RefusedAsync("browser_capture_navigation", () => grant.Accept(permit, evidence.Fields));
        foreach (var (code, moved) in new[] { ("browser_capture_origin", page with { Url = Origin + "/orders/43?x=1" }), ("browser_capture_route", page with { Url = Origin + "/customers/1" }),
                     ("browser_capture_context", page with { Incognito = true }), ("browser_capture_context", page with { FrameId = 1 }) })
        {
            page = moved;
            await RefusedAsync(code, () => grant.Issue());
        }
        page = page with { Url = Origin + "/orders/1", Incognito = false, FrameId = 0 };
        current = observed with { CampaignVersion = 2 };
        await RefusedAsync("browser_capture_authority", () => grant.Issue());
        clock.Now = Now.AddHours(23);
        await RefusedAsync("browser_capture_expired", () => grant.Issue());
        Refused("browser_capture_identity", () => new BrowserCaptureGrant(f.Browser("1.1.1"), observed, _ => Task.FromResult(observed), () => page));
    }

    [Fact]
    public async Task NativeMessagesAreLengthFramedCanonicalObjects()
    {
        using var stream = new MemoryStream();
        await BrowserNativeFraming.Write(stream, new JsonObject { ["b"] = 1, ["a"] = "š" });
        Assert.Equal(BitConverter.GetBytes(16u), stream.ToArray()[..4]);
        stream.Position = 0;
        Assert.Equal("""{"a":"š","b":1}""", OrderedCanonicalJson.Encode(await BrowserNativeFraming.Read(stream)));
        Assert.Null(await BrowserNativeFraming.Read(stream));

        static MemoryStream Frame(uint size, string body) => new([.. BitConverter.GetBytes(size), .. System.Text.Encoding.UTF8.GetBytes(body)]);
        await RefusedAsync("native_size", () => BrowserNativeFraming.Read(Frame(0, "")));
        await RefusedAsync("native_size", () => BrowserNativeFraming.Read(Frame(64 * 1024 + 1, "{}")));
        await RefusedAsync("native_truncated", () => BrowserNativeFraming.Read(Frame(10, "{}")));
        await RefusedAsync("native_truncated", () => BrowserNativeFraming.Read(new MemoryStream([1, 0])));
        await RefusedAsync("native_object_required", () => BrowserNativeFraming.Read(Frame(3, "[1]")));
        await Assert.ThrowsAnyAsync<JsonException>(() => BrowserNativeFraming.Read(Frame(13, """{"a":1,"a":2}""")));
        await RefusedAsync("native_size", () => BrowserNativeFraming.Write(new MemoryStream(), new JsonObject { ["a"] = new string('x', 64 * 1024) }));
    }

    /// <summary>Two chained observations of one session, the policy history that admits them and their stored rows.</summary>
    sealed record Evidence(BrowserPolicyHistory History, BrowserObservation First, BrowserObservation Second, JsonArray Observations, JsonArray Receipts, JsonArray Outbox);

    static Evidence Observed(FoundationFixture f)
    {
        var (policy, binding) = (f.Browser(), f.Binding());
        var history = BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(BrowserPolicyVerifier.Sign(policy, f.Issuer), f.Spki, f.Collector)]);
        var fields = new BrowserProjectedEvidence(policy.Hash(), "/orders/{order_id}", ImmutableDictionary<string, string>.Empty.Add("total", "12"));
        var session = Guid.NewGuid();
        var first = BrowserObservation.Create(policy, binding, fields, Guid.NewGuid(), session, 1, null, Now, 100, 50);
        var second = BrowserObservation.Create(policy, binding, fields, Guid.NewGuid(), session, 2, first.Hash(policy, binding), Now.AddSeconds(1), 200, 50);
        JsonObject Ids(BrowserObservation o, bool source = true)
        {
            var row = new JsonObject { ["tenant_id"] = f.Scope.TenantId.ToString(), ["project_id"] = f.Scope.ProjectId.ToString(), ["observation_id"] = o.ObservationId.ToString() };
            if (source) row["source_id"] = f.Scope.SourceId.ToString();
            return row;
        }
        JsonObject Row(BrowserObservation o)
        {
            var row = Ids(o);
            row["campaign_id"] = f.Scope.CampaignId.ToString(); row["session_id"] = o.SessionId.ToString(); row["sequence"] = o.Sequence;
            row["observation_hash"] = o.Hash(policy, binding); row["retain_until"] = o.RetainUntil.ToString("O"); row["payload"] = Node(o);
            return row;
        }
        JsonObject Receipt(BrowserObservation o)
        {
            var row = Ids(o);
            row["request_id"] = Guid.NewGuid().ToString(); row["observation_hash"] = o.Hash(policy, binding);
            row["receipt"] = new JsonObject { ["receipt_id"] = Guid.NewGuid().ToString(), ["observation_id"] = o.ObservationId.ToString(), ["observation_hash"] = o.Hash(policy, binding), ["durable"] = true };
            return row;
        }
        JsonObject Outbox(BrowserObservation o) { var row = Ids(o, false); row["state"] = "pending"; return row; }
        return new(history, first, second, [Row(first), Row(second)], [Receipt(first), Receipt(second)], [Outbox(first), Outbox(second)]);
    }

    [Fact]
    public void ObservationsAreChainedParsedAndStoredWithOneReceiptAndOutboxRow()
    {
        using var f = new FoundationFixture();
        var (policy, binding) = (f.Browser(), f.Binding());
        var e = Observed(f);
        var parsed = BrowserObservation.Parse(CanonicalJson.Encode(Node(e.Second)), policy, binding);
        Assert.Equal(e.Second.Hash(policy, binding), parsed.Hash(policy, binding));
        Assert.Equal(Now.AddSeconds(1).AddDays(30), parsed.RetainUntil);
        parsed.ValidateForAdmission(policy, binding, Now.AddSeconds(1));
        Refused("browser_observation_admission_time", () => parsed.ValidateForAdmission(policy, binding, Now));
        Assert.Equal(new[] { e.First.ObservationId, e.Second.ObservationId }.Order(), BrowserObservationRows.Verify(e.Observations, e.Receipts, e.Outbox, e.History).Keys.Order());

        var fields = new BrowserProjectedEvidence(policy.Hash(), "/orders/{order_id}", e.First.Fields);
        BrowserObservation Create(long sequence, string? previous, DateTimeOffset at, BrowserProjectedEvidence? evidence = null, BrowserProfileBinding? by = null) =>
            BrowserObservation.Create(policy, by ?? binding, evidence ?? fields, Guid.NewGuid(), Guid.NewGuid(), sequence, previous, at, 0, 0);
        Refused("browser_observation_chain", () => Create(2, null, Now));
        Refused("browser_observation_chain", () => Create(1, H('0'), Now));
        Refused("browser_observation_time", () => Create(1, null, Now.AddHours(23)));
        Refused("browser_observation_policy", () => Create(1, null, Now, fields with { PolicyHash = H('0') }));
        Refused("browser_observation_fields", () => Create(1, null, Now, fields with { Fields = ImmutableDictionary<string, string>.Empty.Add("other", "1") }));
        Refused("browser_observation_binding", () => Create(1, null, Now, by: binding with { PolicyHash = H('0') }));
        Refused("browser_observation_rows", () => BrowserObservationRows.Verify(e.Observations, [e.Receipts[0]!.DeepClone()], e.Outbox, e.History));
        Refused("browser_observation_rows", () => BrowserObservationRows.Verify(e.Observations, [.. e.Receipts.Select(r => r!.DeepClone()), e.Receipts[0]!.DeepClone()], e.Outbox, e.History));
        var broken = e.Observations.DeepClone().AsArray();
        broken[1]!["observation_hash"] = H('0');
        Refused("browser_observation_rows", () => BrowserObservationRows.Verify(broken, e.Receipts, e.Outbox, e.History));
    }

    /// <summary>A control history of one deletion request and the reviewer's approval, as the journal stores it.</summary>
    static JsonObject Control(FoundationFixture f, Guid job, BrowserDeletionApproval requested, string reviewer)
    {
        JsonObject Event(int version, Guid operation, string kind, JsonObject input, DateTimeOffset at) => new()
        {
            ["version"] = version, ["operation_id"] = operation.ToString(),
            ["command_hash"] = CanonicalJson.Hash(new JsonObject { ["kind"] = kind, ["input"] = input.DeepClone() }),
            ["payload"] = new JsonObject { ["kind"] = kind, ["input"] = input, ["at"] = at.ToString("O") },
        };
        return new()
        {
            ["protocol"] = "ralbevia.browser.control-history.draft.v1", ["tenant_id"] = f.Scope.TenantId.ToString(), ["project_id"] = f.Scope.ProjectId.ToString(),
            ["source_id"] = f.Scope.SourceId.ToString(), ["campaign_id"] = f.Scope.CampaignId.ToString(), ["job_id"] = job.ToString(),
            ["events"] = new JsonArray(
                Event(1, job, "request", new()
                {
                    ["policy"] = Node(f.Browser()), ["plan_hash"] = requested.PlanHash, ["actor"] = requested.Requester, ["metadata_hash"] = requested.MetadataHash,
                    ["control_metadata_hash"] = requested.Profile.ControlSha256, ["cutoff"] = requested.Cutoff, ["execute_before"] = requested.ExecuteBefore, ["manifest_until"] = requested.ManifestUntil,
                }, requested.RequestedAt),
                Event(2, Guid.NewGuid(), "decision", new() { ["actor"] = reviewer, ["decision"] = "approve", ["expected_version"] = 1, ["request_hash"] = requested.RequestHash }, Now.AddMinutes(5))),
        };
    }

    [Fact]
    public void PolicyHistoriesReplayDeletionApprovalsIntoIntents()
    {
        using var f = new FoundationFixture();
        var policy = f.Browser();
        var history = BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(BrowserPolicyVerifier.Sign(policy, f.Issuer), f.Spki, f.Collector)]);
        var newer = BrowserPolicyVerifier.Sign(f.Browser("1.2.0"), f.Issuer);
        Assert.Equal(BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(newer, f.Spki, f.Collector), (BrowserPolicyVerifier.Sign(policy, f.Issuer), f.Spki, f.Collector)]).Digest,
            BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(BrowserPolicyVerifier.Sign(policy, f.Issuer), f.Spki, f.Collector), (newer, f.Spki, f.Collector)]).Digest);
        Refused("browser_history_binding", () => BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(newer, f.Spki, f.Collector), (newer, f.Spki, f.Collector)]));
        Refused("policy_rollback", () => BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(BrowserPolicyVerifier.Sign(f.Browser("1.0.0", null), f.Issuer), f.Spki, f.Collector)]));
        Refused("browser_collector_binding", () => BrowserPolicyHistory.Verify(f.Issuer, f.Scope, [(newer, f.Spki, H('0'))]));
        Refused("browser_history_empty", () => BrowserPolicyHistory.Verify(f.Issuer, f.Scope, []));
        Refused("browser_history_unknown_policy", () => history.RequirePolicy(H('0')));

        var (job, requester, reviewer, plan) = (Guid.NewGuid(), H('1'), H('2'), H('d'));
        var profile = BrowserDeletionProfile.Resolve(BrowserDeletionProfile.Installed.DataSha256, BrowserDeletionProfile.Installed.ControlSha256);
        var requested = BrowserDeletionApproval.Request(job, policy, plan, requester, Now, Now.AddHours(-1), Now.AddHours(2), Now.AddHours(8), profile);
        var approved = requested.Decide(reviewer, "approve", 1, requested.RequestHash, Now.AddMinutes(5));
        Assert.Equal((2L, "approved", requested.RequestHash), (approved.Version, approved.State, approved.RequestHash));
        var draft = approved.IntentDraft(f.Scope, policy.Hash(), plan, profile.DataSha256, Now.AddMinutes(10));
        Assert.Equal((requested.RequestHash, 2L), (draft["request_hash"]!.GetValue<string>(), draft["approval_version"]!.GetValue<long>()));
        var control = Control(f, job, requested, reviewer);
        var replayed = history.VerifyControl(control, job, CanonicalJson.Hash(control), policy.Hash());
        Assert.Equal(CanonicalJson.Hash(BrowserControlBindings.Intent(approved, history.Digest)), CanonicalJson.Hash(BrowserControlBindings.Intent(replayed, history.Digest)));
        Assert.Equal("withdrawn", approved.Decide(reviewer, "withdraw", 2, requested.RequestHash, Now.AddMinutes(6)).State);

        Refused("browser_deletion_transition", () => requested.Decide(requester, "approve", 1, requested.RequestHash, Now));
        Refused("browser_deletion_transition", () => approved.Decide(requester, "withdraw", 2, requested.RequestHash, Now.AddMinutes(6)));
        Refused("browser_deletion_conflict", () => requested.Decide(reviewer, "approve", 2, requested.RequestHash, Now));
        Refused("browser_deletion_clock", () => requested.Decide(reviewer, "approve", 1, requested.RequestHash, Now.AddMinutes(-1)));
        Refused("browser_deletion_not_approved", () => requested.IntentDraft(f.Scope, policy.Hash(), plan, profile.DataSha256, Now));
        Refused("browser_deletion_basis_changed", () => approved.IntentDraft(f.Scope, policy.Hash(), H('e'), profile.DataSha256, Now.AddMinutes(10)));
        Refused("browser_deletion_expired", () => approved.IntentDraft(f.Scope, policy.Hash(), plan, profile.DataSha256, Now.AddHours(2)));
        Refused("browser_deletion_window", () => BrowserDeletionApproval.Request(job, policy, plan, requester, Now, Now.AddHours(1), Now.AddHours(2), Now.AddHours(8), profile));
        Refused("browser_deletion_profile_unknown", () => BrowserDeletionProfile.Resolve(H('0'), profile.ControlSha256));
        Refused("browser_control_history_invalid", () => history.VerifyControl(control, job, H('0'), policy.Hash()));
        var foreign = Control(f, Guid.NewGuid(), requested, reviewer);
        Refused("browser_control_history_invalid", () => history.VerifyControl(foreign, job, CanonicalJson.Hash(foreign), policy.Hash()));
        Refused("browser_history_unknown_policy", () => history.VerifyControl(control, job, CanonicalJson.Hash(control), H('0')));
    }

    [Fact]
    public void EvidenceTablesAndSnapshotsMatchTheVerifiedJournalCut()
    {
        using var f = new FoundationFixture();
        var e = Observed(f);
        var (job, stream, head) = (Guid.NewGuid(), Guid.NewGuid(), H('b'));
        var requested = BrowserDeletionApproval.Request(job, f.Browser(), H('d'), H('1'), Now, Now.AddHours(-1), Now.AddHours(2), Now.AddHours(8), BrowserDeletionProfile.Installed);
        var intent = BrowserControlBindings.Intent(requested.Decide(H('2'), "approve", 1, requested.RequestHash, Now.AddMinutes(5)), e.History.Digest);
        var plan = new JsonObject { ["head_transitions"] = new JsonArray(), ["delete_candidates"] = new JsonArray() };
        JsonObject Published(string action, JsonObject payload) => new() { ["action"] = action, ["payload"] = payload };
        JsonObject[] events = [Published("browser_control", Control(f, job, requested, H('2'))), Published("intent", intent),
            Published("completed", new() { ["intent_hash"] = CanonicalJson.Hash(intent), ["manifest"] = new JsonObject { ["plan"] = plan } })];
        JsonObject Cut(params JsonObject[] published) => new()
        {
            ["protocol"] = "ralbevia.browser.verified-journal-cut.v1", ["scope"] = Node(f.Scope), ["stream_id"] = stream.ToString(), ["head_hash"] = head, ["entry_count"] = (long)published.Length,
            ["publications"] = new JsonArray([.. published.Select((p, i) => (JsonNode)new JsonObject
                { ["event"] = p.DeepClone(), ["ack"] = new JsonObject { ["sequence"] = i + 1L, ["stream_id"] = stream.ToString(), ["event_hash"] = CanonicalJson.Hash(p) } })]),
        };
        JsonObject Rows(params JsonObject[] heads) => new()
        {
            ["ralbevia.browser_observations"] = e.Observations.DeepClone(), ["ralbevia.browser_receipts"] = e.Receipts.DeepClone(),
            ["ralbevia.browser_outbox"] = e.Outbox.DeepClone(), ["ralbevia.browser_heads"] = new JsonArray([.. heads]),
        };
        JsonObject Head(long sequence) => new()
        {
            ["tenant_id"] = f.Scope.TenantId.ToString(), ["project_id"] = f.Scope.ProjectId.ToString(), ["source_id"] = f.Scope.SourceId.ToString(),
            ["session_id"] = e.Second.SessionId.ToString(), ["sequence"] = sequence, ["observation_hash"] = e.Observations[(int)sequence - 1]!["observation_hash"]!.DeepClone(),
            ["monotonic_ms"] = sequence * 100,
        };
        var receipt = BrowserEvidenceSemantics.Verify(f.Scope, stream, head, Cut(events), Rows(Head(2)), e.History);
        Assert.Equal((2, e.History.Digest), (receipt.ObservationCount, receipt.PolicyHistorySha256));

        void Denied(string code, JsonObject cut, JsonObject rows) => Refused(code, () => BrowserEvidenceSemantics.Verify(f.Scope, stream, head, cut, rows, e.History));
        var forged = (JsonObject)intent.DeepClone();
        forged["history_hash"] = H('0');
        Denied("browser_control_intent_binding", Cut(events[0], Published("intent", forged)), Rows(Head(2)));
        Denied("browser_control_intent_binding", Cut(events[0], events[2]), Rows(Head(2)));
        Denied("browser_control_intent_binding", Cut(events[1]), Rows(Head(2)));
        Denied("browser_head_rows", Cut(events), Rows());
        Denied("browser_head_rows", Cut(events), Rows(Head(1)));
        Denied("browser_evidence_semantics", Cut(events), new JsonObject { ["ralbevia.browser_observations"] = new JsonArray() });

        // With no policy history only the genesis cut of an empty stream passes.
        var genesis = CanonicalJson.Hash(new JsonObject { ["protocol"] = "ralbevia.deletion.journal.v1", ["stream_id"] = stream.ToString() });
        var empty = Cut();
        empty["head_hash"] = genesis; empty["latest_controls"] = new JsonArray(); empty["pending_intents"] = new JsonArray();
        var none = Rows();
        none["ralbevia.browser_observations"] = new JsonArray(); none["ralbevia.browser_receipts"] = new JsonArray(); none["ralbevia.browser_outbox"] = new JsonArray();
        Assert.Null(BrowserEvidenceSemantics.Verify(f.Scope, stream, genesis, empty, none, null).PolicyHistorySha256);
        Refused("browser_evidence_semantics", () => BrowserEvidenceSemantics.Verify(f.Scope, stream, head, empty, none, null));
        Refused("browser_evidence_semantics", () => BrowserEvidenceSemantics.Verify(f.Scope, stream, genesis, empty, Rows(Head(2)), null));

        // A snapshot pairs each inventory stream with its prepared cut and rows.
        JsonObject Stream(long sequence, bool revoked = false) => new()
        {
            ["tenant_id"] = f.Scope.TenantId.ToString(), ["project_id"] = f.Scope.ProjectId.ToString(), ["source_id"] = f.Scope.SourceId.ToString(),
            ["campaign_id"] = f.Scope.CampaignId.ToString(), ["revoked"] = revoked, ["stream_id"] = stream.ToString(), ["sequence"] = sequence, ["head_hash"] = head, ["tables"] = new JsonObject(),
        };
        JsonObject Inventory(JsonObject source, int orphans = 0) => new()
            { ["protocol"] = "ralbevia.browser.stream-inventory.v1", ["source_count"] = 1, ["orphan_outboxes"] = orphans, ["streams"] = new JsonArray(source) };
        JsonArray Prepared(JsonObject source) => [new JsonObject
            { ["source"] = source, ["cut"] = Cut(events), ["coverage"] = new JsonObject(), ["postconditions"] = new JsonObject(), ["rows"] = Rows(Head(2)) }];
        var trusted = new Dictionary<SourceScope, BrowserPolicyHistory> { [f.Scope] = e.History };
        Assert.Equal(2, BrowserSnapshotSemantics.Verify(Inventory(Stream(3)), Prepared(Stream(3)), trusted).Sources.Single().Evidence.ObservationCount);
        Refused("browser_snapshot_semantics", () => BrowserSnapshotSemantics.Verify(Inventory(Stream(2)), Prepared(Stream(2)), trusted));
        Refused("browser_snapshot_semantics", () => BrowserSnapshotSemantics.Verify(Inventory(Stream(3), 1), Prepared(Stream(3)), trusted));
        Refused("browser_snapshot_semantics", () => BrowserSnapshotSemantics.Verify(Inventory(Stream(3)), Prepared(Stream(3, true)), trusted));
        Refused("browser_evidence_semantics", () => BrowserSnapshotSemantics.Verify(Inventory(Stream(3)), Prepared(Stream(3)), new Dictionary<SourceScope, BrowserPolicyHistory>()));
    }
}
