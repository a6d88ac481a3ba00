/*
 * Tests that a two-row CSV order log is imported through a configured mapping, wrapped as an OCEL
 * snapshot and projected into one model instance. The test checks that the instance's provenance
 * and projection manifest hash-bind to the model and the instances, and that a SHACL report binds
 * only when it agrees with that projection. Imported builds the shared model and snapshot, Binding
 * maps the source "order" type onto the model's Order type, and Report builds a validator report
 * by copying hashes and coverage from a given projection. A second test checks the refusal code
 * the projection raises for each binding or source it cannot match.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;
using Ralbevia.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

public sealed class BusinessInstanceTests
{
    /// <summary>
    /// Both rows describe order "o-1"; the later row carries version 2 and status REVIEW_PENDING,
    /// which the "latest" aggregation is expected to keep.
    /// </summary>
    const string Csv = "id,order,step,at,version,status\r\n"
        + "e1,o-1,Created,2026-03-01T10:00:00Z,1,DRAFT\r\n"
        + "e2,o-1,Reviewed,2026-03-01T11:00:00Z,2,REVIEW_PENDING\r\n";

    /// <summary>
    /// Fixed id, used both as the source object's id and as its final constructor argument, so the
    /// projected instance id can be compared with it.
    /// </summary>
    static readonly Guid Order = Guid.Parse("7a1b2c3d-4e5f-4061-8273-948596a7b8c9");

    /// <summary>The two-row order log as an OCEL snapshot, and the model whose business source is that file.</summary>
    static (JsonObject Model, OcelSnapshot Snapshot) Imported()
    {
        // The mapping names the id, order, step and time columns and renames the two step values
        // to event types. It declares version (integer) and status (string) as required value
        // columns of the order object.
        var mapping = new CsvMapping("4.0.0", "utf-8", "explicit-offset", "id", "order", "step", "at", "order",
            ImmutableDictionary<string, string>.Empty.Add("Created", "order.created").Add("Reviewed", "order.reviewed"),
            RelatedColumns: [], ValueColumns: [new CsvValueColumn("version", "order", "version", "integer", true), new CsvValueColumn("status", "order", "status", "string", true)]);
        var import = CsvImport.ParseConfigured(Encoding.UTF8.GetBytes(Csv), mapping);
        var model = Package();
        // The model's first source must carry the imported file's hash; the second test overwrites
        // it to provoke a source conflict.
        model["sources"]![0]!["sha256"] = import.FileSha256;
        var recorded = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // Each event carries the serialized observation with the file, mapping and transformation
        // hashes, its content hash from BusinessContent.Hash, and one shared recorded time; row
        // index i gives ids ending in 1 and 2.
        var events = import.Events.Select((e, i) => new OcelSourceEvent(Guid.Parse($"00000000-0000-4000-8000-00000000000{i + 1}"), Source, new JsonObject
        {
            ["observation"] = JsonSerializer.SerializeToNode(e, PolicyVerifier.JsonOptions), ["file_sha256"] = import.FileSha256,
            ["mapping_sha256"] = import.MappingSha256, ["transformation_version"] = import.TransformationVersion
        }, BusinessContent.Hash(e), recorded)).ToArray();
        // The snapshot window runs from a day before to a day after the recorded time, so both
        // events fall inside it; the single source object ties order key "o-1" to Order.
        return (model, new OcelSnapshot(Tenant, Project, [Source], recorded.AddDays(-1), recorded.AddDays(1), 1, "source_objects",
            [new OcelSourceObject(Order, Source, "order", "o-1", Order)], events, []));
    }

    /// <summary>
    /// The draft parameter replaces the DRAFT key of the state map; with "NEW", the observed DRAFT
    /// status has no mapping. Properties and state both take the "latest" value.
    /// </summary>
    static BusinessTypeBinding Binding(string draft = "DRAFT") => new(Source, "order", "Order",
        [new("Order.status", "value:status", "latest"), new("Order.version", "value:version", "latest")],
        new BusinessStateBinding("status", new() { [draft] = "Order.DRAFT", ["REVIEW_PENDING"] = "Order.REVIEW_PENDING" }, "latest"));

    /// <summary>A pyshacl report as the validator's JSON text would carry it.</summary>
    static JsonObject Report(JsonObject projection, bool conforms, params JsonObject[] results) => JsonNode.Parse(new JsonObject
    {
        ["protocol"] = "ralbevia.shacl-report.v1", ["projection_hash"] = projection["projection_hash"]!.DeepClone(),
        ["model_hash"] = projection["manifest"]!["model_hash"]!.DeepClone(), ["instances_hash"] = projection["manifest"]!["instances_hash"]!.DeepClone(),
        ["projection_version"] = projection["manifest"]!["projection_version"]!.DeepClone(), ["validator"] = "pyshacl", ["validator_version"] = "0.40.1",
        ["status"] = conforms ? "PASS" : "FAIL", ["conforms"] = conforms, ["result_count"] = results.Length, ["results"] = new JsonArray([.. results.Select(r => r.DeepClone())]),
        ["results_truncated"] = false, ["coverage"] = projection["coverage"]!.DeepClone(), ["not_checked"] = projection["not_checked"]!.DeepClone(),
        ["eligible_for_publication"] = false
    }.ToJsonString())!.AsObject();

    [Fact]
    public void BusinessObjectsBecomeModelInstancesAndAShaclReportBindsToTheirProjection()
    {
        var (model, snapshot) = Imported();
        // One source object with the default binding yields exactly one instance.
        var result = BusinessInstances.Project(model, snapshot, [Binding()]);
        Assert.Equal("ralbevia.business.instances.v3", result["protocol"]!.GetValue<string>());
        var instance = Assert.Single(result["instances"]!["objects"]!.AsArray())!;
        // "latest" keeps the value of the later row.
        Assert.Equal((Order.ToString(), "Order", "Order.REVIEW_PENDING", 2L, "REVIEW_PENDING"),
            (instance["id"]!.GetValue<string>(), instance["type"]!.GetValue<string>(), instance["state"]!.GetValue<string>(),
             instance["properties"]!["Order.version"]![0]!.GetValue<long>(), instance["properties"]!["Order.status"]![0]!.GetValue<string>()));
        // The provenance hash is the canonical hash of the provenance node, and the single
        // object's provenance lists both imported events.
        Assert.Equal(CanonicalJson.Hash(result["provenance"]), result["provenance_hash"]!.GetValue<string>());
        Assert.Equal(2, result["provenance"]!["objects"]![0]!["events"]!.AsArray().Count);
        var projection = result["projection"]!.AsObject();
        // The manifest ties the projection to the model hash returned by ModelPackage.Validate and
        // to the canonical hash of the instances node.
        Assert.Equal((Hash(model), CanonicalJson.Hash(result["instances"])),
            (projection["manifest"]!["model_hash"]!.GetValue<string>(), projection["manifest"]!["instances_hash"]!.GetValue<string>()));

        // A conforming report with no results binds as PASS; a failing report with one finding on
        // Order.version binds with result_count 1.
        Assert.Equal("PASS", ShaclReport.Bind(projection, Report(projection, true))["status"]!.GetValue<string>());
        var finding = new JsonObject { ["object_id"] = Order.ToString(), ["definition_id"] = "Order.version", ["constraint"] = "MinCountConstraintComponent" };
        Assert.Equal(1, ShaclReport.Bind(projection, Report(projection, false, finding))["result_count"]!.GetValue<int>());

        // Every malformed report below must raise shacl_report_invalid.
        void Refused(JsonObject report) => Assert.Equal("shacl_report_invalid", Code(() => ShaclReport.Bind(projection, report)));
        // Cases in order: conforms true yet carrying a finding, a finding on an unknown object
        // with a null definition, and an unaccepted constraint kind.
        Refused(Report(projection, true, finding));
        Refused(Report(projection, false, new JsonObject { ["object_id"] = Guid.NewGuid().ToString(), ["definition_id"] = null, ["constraint"] = "MinCountConstraintComponent" }));
        Refused(Report(projection, false, new JsonObject { ["object_id"] = Order.ToString(), ["definition_id"] = "Order.version", ["constraint"] = "SparqlConstraintComponent" }));
        // A report may not claim publication eligibility itself.
        var claim = Report(projection, true);
        claim["eligible_for_publication"] = true;
        Refused(claim);
        var other = Report(projection, true);
        other["projection_hash"] = new string('0', 64);
        Refused(other);
        // other still carries the wrong hash; removing the field checks the missing-hash case
        // separately.
        other.Remove("projection_hash");
        Refused(other);
    }

    [Fact]
    public void ProjectionRefusesBindingsAndSourcesItCannotProve()
    {
        var (model, snapshot) = Imported();
        // Each call changes one input: an unmapped DRAFT status, a model type pointing at a
        // property, and a binding lacking state and the required status property.
        Assert.Equal("business_instances_state_value_unmapped", Code(() => BusinessInstances.Project(model, snapshot, [Binding("NEW")])));
        Assert.Equal("business_instances_binding_invalid", Code(() => BusinessInstances.Project(model, snapshot, [Binding() with { ModelType = "Order.status" }])));
        Assert.Equal("business_instances_value_binding_incomplete", Code(() => BusinessInstances.Project(model, snapshot,
            [Binding() with { State = null, Properties = [new("Order.version", "value:version", "latest")] }])));
        var customer = Guid.NewGuid();
        // An extra "customer" object in the snapshot has no binding, so the projection cannot
        // account for it.
        Assert.Equal("business_instances_binding_incomplete", Code(() => BusinessInstances.Project(model, snapshot with
            { Objects = [.. snapshot.Objects, new OcelSourceObject(customer, Source, "customer", "c-1", customer)] }, [Binding()])));
        // This change persists on model; the scope check below therefore starts from a fresh
        // Package with a foreign tenant.
        model["sources"]![0]!["sha256"] = new string('0', 64);
        Assert.Equal("business_instances_source_conflict", Code(() => BusinessInstances.Project(model, snapshot, [Binding()])));
        Assert.Equal("scope_denied", Code(() => BusinessInstances.Project(Package(), snapshot with { TenantId = Guid.NewGuid() }, [Binding()])));
    }
}
