/*
 * Covers governance contracts over business data: the content hash of a business event, OCEL
 * export preview and archiving under approval, question and assertion lifecycles, planning of
 * object merges and splits, and strict review JSON. Each test drives the accepted path and checks
 * the versions, states, hashes or outputs. It then changes one input and asserts the refusal code
 * through the fixture's Refused. The export test chains CsvImport, OcelExport.Preview and
 * OcelExportArchive.Create, and the preview callback hands over the bundle that the archive later
 * packs.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;
using Ralbevia.Foundation;
using static CylaVan.Tests.Foundation.FoundationFixture;

namespace CylaVan.Tests.Foundation;

public sealed class GovernanceTests
{

    [Fact]
    public void BusinessContentHashCoversTheEventAndItsSortedObjectsOnly()
    {
        // The related objects are given out of order, c-2 before c-1, while the expected object
        // below lists them sorted.
        var entry = new BusinessEvent("e1", "order", "o-1", "order.created", Now, "2026-03-04T11:00:00+01:00", 60, 2, H('7'),
            [new("customer", "customer", "c-2"), new("customer", "customer", "c-1")], [], null);
        // Only five event fields and the sorted related objects appear, so everything else on the
        // event stays outside the hash.
        var expected = new JsonObject
        {
            ["source_record_id"] = "e1", ["object_type"] = "order", ["object_id"] = "o-1", ["activity"] = "order.created", ["occurred_at_utc"] = Now,
            ["related_objects"] = new JsonArray(new JsonObject { ["object_type"] = "customer", ["object_id"] = "c-1" }, new JsonObject { ["object_type"] = "customer", ["object_id"] = "c-2" }),
        };
        Assert.Equal(CanonicalJson.Hash(expected), BusinessContent.Hash(entry));
        // Row provenance, object order and an empty relationship list do not change the content.
        Assert.Equal(BusinessContent.Hash(entry), BusinessContent.Hash(entry with
            { RelatedObjects = [.. entry.RelatedObjects!.Reverse()], ObjectRelationships = null, SourceLine = 9, RowSha256 = H('8'), OriginalTimestamp = "x" }));
    }

    [Fact]
    public void OcelExportsArePreviewedThenArchivedOnlyAsApproved()
    {
        using var f = new FoundationFixture();
        // A one-row CSV with CRLF line endings whose headers match Mapping, read from a UTF-8
        // literal.
        var import = CsvImport.Parse("id,order,step,at\r\ne1,o-1,Created,2026-03-04T09:00:00Z\r\n"u8, Mapping());
        var (source, order) = (f.Scope.SourceId, Guid.NewGuid());
        // Each event is stored with its observation, the import's file and mapping hashes and its
        // business content hash.
        var events = import.Events.Select(e => new OcelSourceEvent(Guid.NewGuid(), source, new JsonObject
        {
            ["observation"] = Node(e), ["file_sha256"] = import.FileSha256, ["mapping_sha256"] = import.MappingSha256, ["transformation_version"] = import.TransformationVersion,
        }, BusinessContent.Hash(e), Now)).ToArray();
        var snapshot = new OcelSnapshot(f.Scope.TenantId, f.Scope.ProjectId, [source], Now.AddDays(-1), Now, 1, "source_objects", [new(order, source, "order", "o-1", order)], events, []);
        // The scope expires half an hour after Now. Two hours is refused below.
        var scope = new OcelExportScope([source], snapshot.From, snapshot.To, 1, "source_objects", "Analiza procesa narudžbi", "RESTRICTED", Now.AddMinutes(30));
        var access = new OcelExportAccess("analyst", [source], CanRequest: true);
        JsonObject? bundle = null;
        // The callback captures the bundle built during the preview, and the archive checks are
        // later made against it.
        var preview = OcelExport.Preview(snapshot, scope, access, Now, b => bundle = b);
        Assert.Equal(("1", "analyst"), (preview["event_count"]!.ToJsonString(), preview["requested_by"]!.GetValue<string>()));

        // JsonNode allows only one parent, so the preview and its scope are deep-cloned before
        // being attached to the request.
        var request = new JsonObject
        {
            ["protocol"] = "ralbevia.ocel.export.request.v1", ["export_id"] = Guid.NewGuid().ToString(), ["actor"] = "analyst",
            ["preview"] = preview.DeepClone(), ["scope"] = preview["scope"]!.DeepClone(),
        };
        // The approval binds the request by its canonical hash and repeats the preview hash, so a
        // later change to either no longer matches.
        JsonObject Approval(JsonObject asked, string actor = "owner") => new()
        {
            ["protocol"] = "ralbevia.ocel.export.decision.v1", ["actor"] = actor, ["decision"] = "approve", ["export_id"] = asked["export_id"]!.DeepClone(),
            ["request_receipt_hash"] = CanonicalJson.Hash(asked), ["preview_hash"] = asked["preview"]!["preview_hash"]!.DeepClone(),
            ["decision_id"] = Guid.NewGuid().ToString(), ["recorded_at"] = Now.ToString("O"),
        };
        var approval = Approval(request);
        var job = Guid.NewGuid();
        // 1 << 20 is a limit of 1,048,576 bytes. The 1024-byte limit further down is too small for
        // the same package.
        var archive = OcelExportArchive.Create(bundle!, request, approval, job, 1 << 20);
        // Building twice from the same inputs gives the same SHA-256, so the archive bytes are
        // reproducible.
        Assert.Equal(archive.Sha256, OcelExportArchive.Create(bundle!, request, approval, job, 1 << 20).Sha256);
        using (var zip = new ZipArchive(new MemoryStream(archive.Bytes)))
            Assert.Equal(["manifest.json", "ocel.json", "provenance.json"], zip.Entries.Select(e => e.FullName));

        Refused("ocel_export_access", () => OcelExport.Preview(snapshot, scope, access with { SourceIds = [] }, Now));
        Refused("export_expiry", () => OcelExport.Preview(snapshot, scope with { ExpiresAt = Now.AddHours(2) }, access, Now));
        Refused("ocel_export_snapshot_mismatch", () => OcelExport.Preview(snapshot, scope with { MappingRevision = 2 }, access, Now));
        // The requesting analyst also appears as the approver, and the archive is refused.
        Refused("export_package_integrity", () => OcelExportArchive.Create(bundle!, request, Approval(request, "analyst"), job, 1 << 20));
        var edited = (JsonObject)request.DeepClone();
        edited["preview"]!["event_count"] = 0;
        // The approval is rebuilt over the edited request, yet changing event_count is still
        // refused.
        Refused("export_package_integrity", () => OcelExportArchive.Create(bundle!, edited, Approval(edited), job, 1 << 20));
        var swapped = (JsonObject)bundle!.DeepClone();
        // Changing only the first file's content breaks package integrity.
        swapped["files"]![0]!["content"] = "{}";
        Refused("export_package_integrity", () => OcelExportArchive.Create(swapped, request, approval, job, 1 << 20));
        Refused("export_package_size", () => OcelExportArchive.Create(bundle!, request, approval, job, 1024));
    }

    /// <summary>
    /// Questions and assertions move through their states by versioned changes made by their
    /// owners. Wrong actions, missing reasons or replacements, and self-approval are refused.
    /// </summary>
    [Fact]
    public void QuestionsAndAssertionsFollowTheirOwnersDecisions()
    {
        var question = new QuestionDefinition("Tko odobrava popust?", "owner", Now.AddDays(7), "high", ["order.discount"], [Guid.NewGuid()]);
        var open = new QuestionSnapshot(1, "OPEN", question, "analyst", "analyst", Now);
        var decision = new QuestionDecision("Voditelj prodaje", "Potvrđeno na sastanku", null!, Now, Now.AddDays(30));
        QuestionChange Ask(long version, string action, QuestionDefinition? definition = null, QuestionDecision? answer = null, string? reason = null) =>
            new(Guid.NewGuid(), version, action, definition!, answer!, reason!);
        var resolved = open.Change(Ask(1, "resolve", answer: decision), "owner", "process_owner", Now);
        // The decision's second time, Now plus 30 days, is when a resolved question starts
        // blocking again.
        Assert.Equal((false, true), (resolved.IsBlocking(Now), resolved.IsBlocking(Now.AddDays(30))));
        // Each change raises the version by one, so a reopen at version 2 yields version 3 in
        // OPEN.
        Assert.Equal((3L, "OPEN"), (resolved.Change(Ask(2, "reopen", reason: "Novi podaci"), "analyst", "analyst", Now) is var r ? (r.Version, r.State) : default));
        Refused("question_decision_invalid", () => open.Change(Ask(1, "assume", answer: decision), "owner", "process_owner", Now));
        Refused("question_invalid", () => (question with { Priority = "urgent" }).Validate());
        Refused("question_transition_invalid", () => open.Change(Ask(1, "reopen", reason: "x"), "analyst", "analyst", Now));

        var statement = new AssertionDefinition("order", "approved_by", "Voditelj prodaje", "OBSERVED", "owner", Now, Now.AddDays(30),
            [new AssertionEvidence("ui", Guid.NewGuid())], [], "Iz promatranja");
        // Each step carries the snapshot's current version as its expected version.
        AssertionChange Step(AssertionSnapshot s, string action, AssertionReplacement? replacement = null) => new(Guid.NewGuid(), s.Version, action, Reason: "Pregled", Replacement: replacement);
        var draft = new AssertionSnapshot(1, "DRAFT", statement, "analyst", "analyst", "analyst", Now);
        var proposed = draft.Change(Step(draft, "propose"), "analyst", "analyst", Now);
        var review = proposed.Change(Step(proposed, "begin_review"), "owner", "process_owner", Now);
        var approved = review.Change(Step(review, "approve"), "owner", "process_owner", Now);
        // The chain runs draft 1, proposed 2, in review 3, approved 4. The assertion stops being
        // in force at its end time.
        Assert.Equal((4L, true, false), (approved.Version, approved.InForce(Now), approved.InForce(Now.AddDays(30))));
        Assert.Equal("SUPERSEDED", approved.Change(Step(approved, "supersede", new(Guid.NewGuid(), 1)), "owner", "process_owner", Now).State);
        Refused("assertion_invalid", () => approved.Change(Step(approved, "supersede"), "owner", "process_owner", Now));
        // An approver who is also the author is refused with scope_denied.
        Refused("scope_denied", () => (review with { AuthoredBy = "owner" }).Change(Step(review, "approve"), "owner", "process_owner", Now));
        Refused("assertion_invalid", () => (statement with { Evidence = [new("business", Guid.NewGuid())] }).Validate());
        // This change gives no reason, and propose is refused for it.
        Refused("assertion_reason_required", () => draft.Change(new(Guid.NewGuid(), 1, "propose"), "analyst", "analyst", Now));
    }

    /// <summary>
    /// Merge and split plans come back in the Ordered order, whichever ids are selected.
    /// </summary>
    [Fact]
    public void ObjectMappingPlansMergeAndSplitIntoOneOrder()
    {
        var ids = ObjectResolution.Ordered(Enumerable.Range(0, 4).Select(_ => Guid.NewGuid()));
        Assert.Equal(ids, ObjectResolution.Plan("MERGE", [ids[3], ids[0]], [[ids[3], ids[1]], [ids[2], ids[0]]]).Single());
        Guid[][] halves = [[ids[0], ids[2]], [ids[1], ids[3]]];
        // Selecting ids 2 and 0 or their complement 3 and 1 gives the same two sorted halves.
        Assert.Equal(halves, ObjectResolution.Plan("SPLIT", [ids[2], ids[0]], [[ids[3], ids[2], ids[1], ids[0]]]));
        Assert.Equal(halves, ObjectResolution.Plan("SPLIT", [ids[3], ids[1]], [[ids[3], ids[2], ids[1], ids[0]]]));
        Refused("object_mapping_no_change", () => ObjectResolution.Plan("MERGE", [ids[0]], [[ids[0], ids[1]]]));
        Refused("object_mapping_no_change", () => ObjectResolution.Plan("SPLIT", [ids[0], ids[1]], [[ids[0], ids[1]]]));
        // Merging one selected object with singleton groups is refused as invalid, not as no
        // change.
        Refused("object_mapping_invalid", () => ObjectResolution.Plan("MERGE", [ids[0]], [[ids[0]], [ids[1]]]));

        new ObjectMappingRequest(0, "MERGE", ids, [Guid.NewGuid()], "Isti kupac").Validate();
        new ObjectMappingDecision(Guid.NewGuid(), 0, "approve", "Potvrđeno").Validate();
        // The action JOIN and the decision maybe are outside the accepted values.
        Refused("object_mapping_invalid", () => new ObjectMappingRequest(0, "JOIN", ids, [Guid.NewGuid()], "x").Validate());
        Refused("object_mapping_invalid", () => new ObjectMappingDecision(Guid.NewGuid(), 0, "maybe", "x").Validate());
    }

    [Fact]
    public void ReviewJsonRefusesDuplicateNamesAndInexactNumbers()
    {
        // Names are case-sensitive, so A and a are distinct members. Plain decimals such as 1.25
        // and -3 pass.
        ReviewJson.Validate("""{"a":[1.25,-3,{"A":1,"a":2}]}""");
        // A duplicate is found even inside an object nested in an array.
        Refused("duplicate_property", () => ReviewJson.Validate("""{"x":[{"a":1,"a":2}]}"""));
        Refused("unsupported_number", () => ReviewJson.Validate("[1e3]"));
        // A decimal with 29 fractional digits is refused, unlike 1.25.
        Refused("unsupported_number", () => ReviewJson.Validate("0." + new string('1', 29)));
    }
}
