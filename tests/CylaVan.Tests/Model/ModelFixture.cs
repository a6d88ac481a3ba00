/*
 * Builds the shared JSON inputs. Package assembles elements through E and strips fields for lower
 * schema numbers. Successor, Hash and Suite derive from a package through ModelPackage.Validate,
 * and Plan builds a blueprint plan against a package's hash. Code captures a ContractException's
 * refusal code, while Observation and TempDirectory give per-test instance data and scratch space.
 * The fixed GUIDs tie tenant, project, source and assertion together across packages, plans,
 * snapshots and suites.
 */
using System.Text.Json.Nodes;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Model;

/// <summary>
/// One small "Order" model (draft → review pending → approved, two actions, one rule, one process
/// with its twelve competency questions), reused by every model, action and migration test.
/// </summary>
internal static class ModelFixture
{
    /// <summary>
    /// Fixed ids keep package and plan hashes equal across tests.
    /// </summary>
    public static readonly Guid Tenant = Guid.Parse("1b4e28ba-2fa1-4d3b-a3f5-ef19b5a7633b");
    public static readonly Guid Project = Guid.Parse("6f1c2d3e-4a5b-4c6d-8e7f-9a0b1c2d3e4f");
    public static readonly Guid Source = Guid.Parse("0d9e8f7a-6b5c-4d3e-9f1a-2b3c4d5e6f70");
    public static readonly Guid Assertion = Guid.Parse("3c2b1a09-8f7e-4d6c-a5b4-0e1f2a3b4c5d");
    /// <summary>
    /// A 64-character hex value in SHA-256 digest form; BusinessInstanceTests replaces it with the
    /// imported file's real hash.
    /// </summary>
    public static readonly string ErpSha256 = new('e', 64);
    /// <summary>
    /// Twelve categories, one competency question each, numbered cq.01 to cq.12 in this order.
    /// </summary>
    public static readonly string[] Categories = ["trigger_object", "attribute_authority", "created_documents", "states",
        "transition_authorization", "exceptions", "rule_evidence", "coverage", "agent_actions", "execution_blocks",
        "version_impact", "requirement_tests"];

    /// <summary>
    /// Labels, definitions and boundaries are derived from the id. Only RequirementDefinition
    /// elements get an assertion reference, version 1, to the fixed Assertion. config is parsed
    /// from the given JSON text.
    /// </summary>
    static JsonObject E(string id, string kind, string config) => new()
    {
        ["id"] = id, ["kind"] = kind, ["label_hr"] = "Oznaka " + id, ["definition"] = "Definicija " + id, ["boundaries"] = "Granice " + id,
        ["assertion_refs"] = kind == "RequirementDefinition" ? new JsonArray(new JsonObject { ["assertion_id"] = Assertion.ToString(), ["version"] = 1 }) : new JsonArray(),
        ["config"] = JsonNode.Parse(config)
    };

    /// <summary>The v3 package; v2 drops rule predicates, v1 also drops every v2-only field and kind.</summary>
    public static JsonObject Package(int schema = 3, string version = "1.0.0")
    {
        // Order matters: Plan copies ids in this order into source_ids, and tests remove by index
        // (17 is req.order).
        JsonObject[] elements =
        [
            E("erp", "SystemOfRecord", """{"source":"src.erp"}"""),
            E("Order", "ObjectType", """{"system_of_record":"erp","is_document":false}"""),
            E("Order.status", "PropertyDefinition", """{"object_type":"Order","system_of_record":"erp","read_roles":["clerk"],"write_roles":[],"data_type":"string","enum_values":[],"required":true}"""),
            E("Order.version", "PropertyDefinition", """{"object_type":"Order","system_of_record":"erp","read_roles":["clerk"],"write_roles":[],"data_type":"integer","enum_values":[],"required":true}"""),
            E("clerk", "Role", "{}"),
            E("Order.DRAFT", "StateDefinition", """{"object_type":"Order","initial":true,"terminal":false}"""),
            E("Order.REVIEW_PENDING", "StateDefinition", """{"object_type":"Order","initial":false,"terminal":false}"""),
            E("Order.APPROVED", "StateDefinition", """{"object_type":"Order","initial":false,"terminal":true}"""),
            E("order.request_approval", "ActionDefinition", """{"object_type":"Order","version":"0.1.0","allowed_roles":["clerk"],"precondition_rules":[],"input_schema":"schema.reason","output_schema":"schema.accepted","risk":"LOW","human_approval_required":false}"""),
            E("order.approve", "ActionDefinition", """{"object_type":"Order","version":"0.1.0","allowed_roles":["clerk"],"precondition_rules":["Order.rule.versioned"],"input_schema":"schema.empty","output_schema":"schema.accepted","risk":"LOW","human_approval_required":false}"""),
            E("perm.request_approval", "Permission", """{"role":"clerk","operation":"execute","target":"order.request_approval"}"""),
            E("perm.approve", "Permission", """{"role":"clerk","operation":"execute","target":"order.approve"}"""),
            E("Order.rule.versioned", "Rule", """{"object_type":"Order","authority":"erp","approved":false,"predicate":{"op":"gte","property":"Order.version","value":1}}"""),
            E("ev.order", "BusinessEvent", """{"object_type":"Order","system_of_record":"erp"}"""),
            E("t.request", "Transition", """{"object_type":"Order","from_state":"Order.DRAFT","to_state":"Order.REVIEW_PENDING","action":"order.request_approval","rules":[],"triggering_event":"ev.order"}"""),
            E("t.approve", "Transition", """{"object_type":"Order","from_state":"Order.REVIEW_PENDING","to_state":"Order.APPROVED","action":"order.approve","rules":[],"triggering_event":"ev.order"}"""),
            E("proc.order", "ProcessDefinition", """{"object_type":"Order","states":["Order.DRAFT","Order.REVIEW_PENDING","Order.APPROVED"],"transitions":["t.request","t.approve"],"exceptions":"Odbijanje ide ručno.","coverage_limits":"Samo laboratorij.","triggering_event":"ev.order","created_documents":[],"agents":[],"requirements":["req.order"]}"""),
            E("req.order", "RequirementDefinition", """{"process":"proc.order","targets":["Order"],"tests":["test.approve"]}"""),
            E("test.approve", "TestDefinition", """{"process":"proc.order","test_kind":"action","target":"order.approve"}"""),
        ];
        // schema_version is "ralbevia.model.v" plus the schema number, so Package(2) yields a v2
        // package.
        var package = new JsonObject
        {
            ["schema_version"] = "ralbevia.model.v" + schema, ["tenant_id"] = Tenant.ToString(), ["project_id"] = Project.ToString(),
            ["model_id"] = "lab.order", ["version"] = version, ["status"] = "DRAFT",
            ["valid_from"] = "2025-01-01T00:00:00Z", ["valid_until"] = "2030-01-01T00:00:00Z", ["impact"] = "Prva verzija.",
            ["open_question_ids"] = new JsonArray(),
            ["sources"] = JsonNode.Parse($$"""[{"id":"src.erp","source_id":"{{Source}}","kind":"business","sha256":"{{ErpSha256}}"}]"""),
            ["schemas"] = JsonNode.Parse("""
                [{"id":"schema.reason","content":{"type":"object","properties":{"reason":{"type":"string","maxLength":200}},"required":["reason"],"additionalProperties":false}},
                 {"id":"schema.empty","content":{"type":"object","properties":{},"required":[],"additionalProperties":false}},
                 {"id":"schema.accepted","content":{"type":"object","properties":{"accepted":{"type":"boolean"}},"required":["accepted"],"additionalProperties":false}}]
                """),
            ["competency_questions"] = new JsonArray([.. Categories.Select((c, i) => (JsonNode)new JsonObject
            {
                // Format "00" on i + 1 gives cq.01 through cq.12; Plan's report entry refers to
                // cq.01.
                ["id"] = $"cq.{i + 1:00}", ["process"] = "proc.order", ["category"] = c, ["question"] = "Pitanje " + c, ["minimum_sources"] = new JsonArray()
            })]),
            ["elements"] = new JsonArray(elements),
        };
        // The elements are the same objects held by the package array, so config edits here change
        // the package.
        foreach (var e in elements)
        {
            var config = e["config"]!.AsObject();
            // Schemas 1 and 2 both drop rule predicates.
            if (schema < 3) config.Remove("predicate");
            if (schema < 2 && e["kind"]!.GetValue<string>() is "ObjectType" or "ProcessDefinition")
                foreach (var field in new[] { "is_document", "triggering_event", "created_documents", "agents", "requirements" }) config.Remove(field);
        }
        // Removal is by reference from the package array; the local elements array still holds all
        // nineteen.
        if (schema < 2)
            foreach (var e in elements.Where(e => e["kind"]!.GetValue<string>() is "RequirementDefinition" or "TestDefinition"))
                package["elements"]!.AsArray().Remove(e);
        return package;
    }

    /// <summary>A minor successor of <paramref name="parent"/> that only relabels the order type.</summary>
    public static JsonObject Successor(JsonObject parent, string version = "1.1.0")
    {
        // Deep clone leaves the parent untouched; parent_hash links the successor to the parent's
        // validated hash.
        var next = (JsonObject)parent.DeepClone();
        next["parent_hash"] = ModelPackage.Validate(parent);
        next["version"] = version;
        // Only Order's label changes, so states and properties keep their ids and identity
        // migration maps fit.
        next["elements"]!.AsArray().Single(e => e!["id"]!.GetValue<string>() == "Order")!["label_hr"] = "Narudžba";
        return next;
    }

    /// <summary>
    /// The model hash is whatever ModelPackage.Validate returns; Validate refusals therefore
    /// surface wherever Hash is used.
    /// </summary>
    public static string Hash(JsonObject package) => ModelPackage.Validate(package);

    /// <summary>The refusal code the action throws.</summary>
    public static string Code(Action action) => Assert.Throws<ContractException>(action).Code;

    /// <summary>A suite envelope of the given schema bound to the package.</summary>
    public static JsonObject Suite(string schemaVersion, JsonObject package, JsonArray cases) => new()
    {
        ["schema_version"] = schemaVersion, ["tenant_id"] = Tenant.ToString(), ["project_id"] = Project.ToString(),
        ["model_hash"] = Hash(package), ["cases"] = cases
    };

    /// <summary>A blueprint plan with one entry per modelled component and one per remaining category.</summary>
    public static JsonObject Plan(JsonObject package)
    {
        // Every element id, in element order, goes into each entry's source_ids.
        var all = package["elements"]!.AsArray().Select(e => e!["id"]!.DeepClone()).ToArray();
        (string Category, string Config)[] entries =
        [
            ("modules", """{"process_id":"proc.order"}"""), ("objects", """{"object_type":"Order"}"""),
            ("fields", """{"property_id":"Order.status"}"""), ("fields", """{"property_id":"Order.version"}"""),
            ("validations", """{"rule_id":"Order.rule.versioned"}"""), ("roles", """{"role_id":"clerk"}"""),
            ("actions", """{"action_id":"order.request_approval"}"""), ("actions", """{"action_id":"order.approve"}"""),
            ("handoffs", """{"transition_id":"t.request"}"""), ("handoffs", """{"transition_id":"t.approve"}"""),
            ("tests", """{"test_id":"test.approve"}"""),
            ("integrations", """{"system_id":"erp","disposition":"KEEP","synchronization":"Dnevno.","latency":"Jedan dan.","data_owner":"Financije.","conflict_handling":"ERP prevladava."}"""),
            ("views", """{"object_type":"Order","field_ids":["Order.status"],"role_ids":["clerk"],"action_ids":["order.approve"],"view_kind":"list"}"""),
            ("reports", """{"object_type":"Order","field_ids":["Order.status"],"role_ids":["clerk"],"question_ids":["cq.01"],"aggregation_description":"Broj narudžbi po stanju."}"""),
            ("migration", """{"object_types":["Order"],"mapping_description":"Jedan na jedan.","reconciliation":"Zbrojevi.","freeze_plan":"Zamrzni unos.","rollback_plan":"Vrati kopiju."}"""),
        ];
        // Entries are numbered entry.00 to entry.14. Each one references req.order and one
        // acceptance criterion on test.approve.
        return new JsonObject
        {
            ["schema_version"] = "ralbevia.blueprint-plan.v1", ["tenant_id"] = Tenant.ToString(), ["project_id"] = Project.ToString(),
            ["model_hash"] = Hash(package),
            ["entries"] = new JsonArray([.. entries.Select((e, i) => (JsonNode)new JsonObject
            {
                ["id"] = $"entry.{i:00}", ["category"] = e.Category, ["title"] = "Stavka " + e.Category, ["requirement_id"] = "req.order",
                ["source_ids"] = new JsonArray([.. all.Select(id => id.DeepClone())]), ["criticality"] = "MEDIUM",
                ["acceptance_criteria"] = JsonNode.Parse($$"""[{"id":"ac.{{i}}","description":"Odobrenje prolazi test.","test_ids":["test.approve"]}]"""),
                ["config"] = JsonNode.Parse(e.Config)
            })])
        };
    }

    /// <summary>
    /// status defaults to the state without its "Order." prefix: "Order.DRAFT" gives "DRAFT".
    /// </summary>
    public static JsonObject Observation(string state, long version, string? status = null) => new()
    {
        ["object_type"] = "Order", ["state"] = state,
        ["properties"] = new JsonObject { ["Order.status"] = status ?? state["Order.".Length..], ["Order.version"] = version }
    };

    /// <summary>
    /// Each call gets a unique directory under the temp path; callers delete it.
    /// </summary>
    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "ralbevia-model-" + Guid.NewGuid().ToString("N"));
        // On non-Windows systems the directory is created readable, writable and searchable by its
        // owner only.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
