/*
 * Checks a model package and a blueprint plan against each other and turns them into a hashed
 * specification blueprint, which Bundle then renders as Croatian HTML and packs with the blueprint
 * JSON into a manifest. Compile parses all inputs through ModelPackage, validates the package,
 * checks the plan against the embedded schema and exact key sets, and then checks each plan
 * entry's references against the package's elements by kind. Each accepted entry becomes a new
 * entry that pins its sources by element hash and carries their assertion references. After the
 * loop, the plan must cover every category, every element and every component of nine kinds. Every
 * failed check throws ContractException with a short code, so one bad reference rejects the whole
 * plan.
 */
using System.Collections.Frozen;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Json.Schema;

namespace Ralbevia.Foundation;

public static class ModelBlueprint
{
    /// <summary>
    /// Stamped as generator_version into both the blueprint and the bundle manifest, so it is
    /// covered by both hashes.
    /// </summary>
    public const string Version = "ralbevia.blueprint.generator.v1";

    /// <summary>
    /// The twelve categories a plan must cover in full; their order also sets the order of sections
    /// in the HTML.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories = System.Array.AsReadOnly(new[]
    {
        "modules","objects","views","fields","validations","roles","actions","handoffs","integrations",
        "reports","tests","migration"
    });

    /// <summary>
    /// Loaded once, when the class is first used; an exception thrown while loading surfaces as a
    /// TypeInitializationException on that first use.
    /// </summary>
    private static readonly JsonSchema Schema = LoadSchema();

    private static JsonSchema LoadSchema()
    {
        using var stream = typeof(ModelBlueprint).Assembly.GetManifestResourceStream(
            "RALBEVIA.Foundation.blueprint-plan.schema.json")!;
        using var reader = new StreamReader(stream);
        // The embedded resource is read whole as text and parsed as the schema that every plan is
        // evaluated against.
        return JsonSchema.FromText(reader.ReadToEnd());
    }

    /// <summary>
    /// Croatian section headings for the HTML; an unknown category is used unchanged as its own
    /// heading.
    /// </summary>
    private static string CategoryName(string category) => category switch
    {
        "modules" => "Moduli", "objects" => "Objekti", "views" => "Prikazi", "fields" => "Polja",
        "validations" => "Validacije", "roles" => "Uloge", "actions" => "Akcije",
        "handoffs" => "Procesne predaje", "integrations" => "Integracije", "reports" => "Izvještaji",
        "tests" => "Testovi", "migration" => "Migracija podataka", _ => category
    };

    /// <summary>
    /// Returns "" for a missing key or a JSON null, so equality checks treat an absent value as
    /// empty text; for example S({"kind":"Role"}, "kind") is "Role" and S({}, "kind") is "".
    /// </summary>
    private static string S(JsonNode n, string key) => n[key]?.ToString() ?? "";

    /// <summary>
    /// Every rule in this class fails through here, with "blueprint_invalid" unless a more specific
    /// code is passed.
    /// </summary>
    private static void Require(bool yes, string code = "blueprint_invalid")
    {
        if (!yes) throw new ContractException(code);
    }

    /// <summary>
    /// The node must be a JSON object whose property names equal the given set exactly, with
    /// nothing missing and nothing extra; a null or non-object node fails.
    /// </summary>
    private static void Keys(JsonNode n, params string[] keys)
    {
        var obj = n as JsonObject;
        Require(obj is not null && obj.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(keys));
    }

    private static string Text(JsonNode n, int max = 4000)
    {
        Require(n is JsonValue value && value.TryGetValue(out string? text) &&
                !string.IsNullOrWhiteSpace(text) && text.Length <= max &&
                !text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')));
        return n.GetValue<string>();
    }

    private static string Id(JsonNode n)
    {
        var text = Text(n, 128);
        // The first character is an ASCII letter or digit, followed by at most 127 of letters,
        // digits and . _ : / -; for example "order:1" passes and "-x" fails, and \z, unlike $,
        // also rejects a trailing newline.
        Require(Regex.IsMatch(text, "\\A[A-Za-z0-9][A-Za-z0-9._:/-]{0,127}\\z", RegexOptions.CultureInvariant));
        return text;
    }

    private static string[] Ids(JsonNode n, bool empty = false)
    {
        // The array holds at most 500 ids and must be non-empty unless empty is true; a non-array
        // node fails here.
        Require(n is JsonArray a && a.Count <= 500 && (empty || a.Count > 0));
        var ids = n.AsArray().Select(Id).ToArray();
        // Duplicates are rejected rather than merged, for example ["a","a"]; the ids are returned
        // in input order.
        Require(ids.Distinct(StringComparer.Ordinal).Count() == ids.Length);
        return ids;
    }

    // Identifiers are re-emitted in ordinal order so the output never depends on the input array order.
    private static JsonArray Array(IEnumerable<string> values) => new(
        values.Order(StringComparer.Ordinal).Select(v => JsonValue.Create(v)).ToArray<JsonNode>());

    public static JsonObject Compile(JsonObject package, JsonObject plan, JsonObject? parent = null)
    {
        package = ModelPackage.Parse(package.ToJsonString());
        parent = parent is null ? null : ModelPackage.Parse(parent.ToJsonString());
        plan = ModelPackage.Parse(plan.ToJsonString());
        // Validation supplies the model hash that the plan must cite, so it has to run before the
        // model_hash check below; the parent package takes part in that validation.
        var modelHash = ModelPackage.Validate(package, parent);
        Require(S(package, "schema_version") == "ralbevia.model.v3", "blueprint_model_version");
        Require(Schema.Evaluate(plan).IsValid);
        Keys(plan, "schema_version", "tenant_id", "project_id", "model_hash", "entries");
        Require(S(plan, "schema_version") == "ralbevia.blueprint-plan.v1");
        // GUIDs are compared as values, not as text, so the same GUID written in upper and lower
        // case still matches the package.
        foreach (var field in new[] { "tenant_id", "project_id" })
            Require(Guid.TryParse(S(plan, field), out var parsed) && parsed == Guid.Parse(S(package, field)),
                "blueprint_scope");
        // Pins the plan to one exact model state; any change to the model makes the plan stale.
        Require(S(plan, "model_hash") == modelHash, "blueprint_model_hash");
        // A plan holds between 1 and 1000 entries.
        Require(plan["entries"] is JsonArray planEntries && planEntries.Count is > 0 and <= 1000);

        // Lookup tables by id with ordinal keys; the reference checks below resolve ids through
        // these.
        var elements = package["elements"]!.AsArray().ToDictionary(e => S(e, "id"), e => e, StringComparer.Ordinal);
        var questions = package["competency_questions"]!.AsArray().ToDictionary(q => S(q, "id"), q => q, StringComparer.Ordinal);
        var entries = new JsonArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // State gathered across all entries and checked after the loop: covered element ids,
        // covered categories and the running output size.
        var coveredSources = new HashSet<string>(StringComparer.Ordinal);
        var coveredCategories = new HashSet<string>(StringComparer.Ordinal);
        var size = 0;
        foreach (var n in plan["entries"]!.AsArray())
        {
            Keys(n, "id", "category", "title", "requirement_id", "source_ids", "criticality", "acceptance_criteria", "config");
            var entry = n!;
            var id = Id(entry["id"]);
            var category = Text(entry["category"], 32);
            // Entry ids are unique across the whole plan, and the category must be one of the
            // twelve.
            Require(ids.Add(id) && Categories.Contains(category, StringComparer.Ordinal));
            coveredCategories.Add(category);
            Text(entry["title"], 256);
            var criticality = S(entry, "criticality");
            Require(criticality is "LOW" or "MEDIUM" or "HIGH");
            var requirement = Id(entry["requirement_id"]);
            // The requirement must be an element of kind RequirementDefinition; its config
            // supplies the targets, tests and process used below.
            Require(elements.TryGetValue(requirement, out var requirementDefinition) &&
                    S(requirementDefinition, "kind") == "RequirementDefinition", "blueprint_requirement");
            var sourceIds = Ids(entry["source_ids"]).ToHashSet(StringComparer.Ordinal);
            // Every source must be a known element, and the requirement itself must be among the
            // sources.
            Require(sourceIds.All(elements.ContainsKey) && sourceIds.Contains(requirement), "blueprint_source");
            // At least one of the requirement's targets must also be a source of this entry.
            Require(requirementDefinition["config"]!["targets"]!.AsArray().Any(n => sourceIds.Contains(n!.GetValue<string>())),
                    "blueprint_requirement_target");
            // The requirement's tests must form a non-empty, duplicate-free list; they bound which
            // tests the criteria may name.
            var allowedTests = Ids(requirementDefinition["config"]!["tests"]!).ToHashSet(StringComparer.Ordinal);
            Require(entry["acceptance_criteria"] is JsonArray { Count: > 0 and <= 32 });
            var criteria = new JsonArray();
            var criterionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in entry["acceptance_criteria"]!.AsArray())
            {
                Keys(c, "id", "description", "test_ids");
                // Criterion ids are unique only within this entry.
                Require(criterionIds.Add(Id(c["id"])));
                Text(c["description"]);
                var testIds = Ids(c["test_ids"]);
                // A test counts only if the requirement allows it and the entry also lists it
                // among its sources.
                Require(testIds.All(t => allowedTests.Contains(t) && sourceIds.Contains(t)), "blueprint_test_reference");
                // The criterion is copied and its test_ids re-emitted sorted, so ["t2","t1"]
                // becomes ["t1","t2"].
                var criterion = c!.DeepClone().AsObject();
                criterion["test_ids"] = Array(testIds);
                criteria.Add(criterion);
            }
            var config = entry["config"]!;
            // A referenced id must be one of this entry's sources and name a model element of the expected kind.
            void RequireSourceOfKind(string field, string kind)
            {
                var target = Id(config[field]!);
                Require(sourceIds.Contains(target) && elements.TryGetValue(target, out var element) &&
                        S(element, "kind") == kind, "blueprint_reference");
            }
            // Same check for a list of ids; with empty true an empty list passes and nothing is
            // checked.
            void RequireSourceIdsOfKind(string field, string kind, bool empty = false)
            {
                foreach (var target in Ids(config[field]!, empty))
                {
                    Require(sourceIds.Contains(target) && elements.TryGetValue(target, out var element) &&
                            S(element, "kind") == kind, "blueprint_reference");
                }
            }

            // Each category has its own exact config key set and expected element kinds.
            switch (category)
            {
                case "modules": Keys(config, "process_id"); RequireSourceOfKind("process_id", "ProcessDefinition"); break;
                case "objects": Keys(config, "object_type"); RequireSourceOfKind("object_type", "ObjectType"); break;
                case "fields": Keys(config, "property_id"); RequireSourceOfKind("property_id", "PropertyDefinition"); break;
                case "validations": Keys(config, "rule_id"); RequireSourceOfKind("rule_id", "Rule"); break;
                case "roles": Keys(config, "role_id"); RequireSourceOfKind("role_id", "Role"); break;
                case "actions": Keys(config, "action_id"); RequireSourceOfKind("action_id", "ActionDefinition"); break;
                case "handoffs": Keys(config, "transition_id"); RequireSourceOfKind("transition_id", "Transition"); break;
                // A test entry's test must also be one of the requirement's allowed tests.
                case "tests": Keys(config, "test_id"); RequireSourceOfKind("test_id", "TestDefinition"); Require(allowedTests.Contains(S(config, "test_id")), "blueprint_test_reference"); break;
                case "integrations":
                    Keys(config, "system_id", "disposition", "synchronization", "latency", "data_owner", "conflict_handling");
                    RequireSourceOfKind("system_id", "SystemOfRecord");
                    // The four text fields below are only checked as non-blank text of at most
                    // 4000 characters.
                    Require(S(config, "disposition") is "KEEP" or "INTEGRATE" or "REPLACE" or "RETIRE");
                    foreach (var field in new[] { "synchronization", "latency", "data_owner", "conflict_handling" })
                        Text(config[field]!);
                    break;
                case "reports":
                case "views":
                    // Views and reports share object, field and role checks but have their own key sets.
                    if (category is "views")
                        Keys(config, "object_type", "field_ids", "role_ids", "action_ids", "view_kind");
                    else
                        Keys(config, "object_type", "field_ids", "role_ids", "question_ids", "aggregation_description");
                    RequireSourceOfKind("object_type", "ObjectType");
                    RequireSourceIdsOfKind("field_ids", "PropertyDefinition");
                    RequireSourceIdsOfKind("role_ids", "Role");
                    // Each field belongs to the entry's object type and is readable by every role of the entry.
                    foreach (var fieldId in Ids(config["field_ids"]!))
                    {
                        var prop = elements[fieldId]["config"]!;
                        Require(S(prop, "object_type") == S(config, "object_type"), "blueprint_field_owner");
                        // Each role of the entry must appear in the field's read_roles; an empty
                        // read_roles passes Ids but then rejects every role.
                        Require(Ids(config["role_ids"]!).All(role => Ids(prop["read_roles"]!, true).Contains(role, StringComparer.Ordinal)), "blueprint_field_read_role");
                    }
                    if (category is "views")
                    {
                        // A view may have no actions; any action it has must be a source of kind
                        // ActionDefinition.
                        RequireSourceIdsOfKind("action_ids", "ActionDefinition", true);
                        Require(S(config, "view_kind") is "list" or "form" or "queue");
                        foreach (var action in Ids(config["action_ids"]!, true))
                        {
                            // The action belongs to the view's object type.
                            var actionConfig = elements[action]["config"]!;
                            Require(S(actionConfig, "object_type") == S(config, "object_type"), "blueprint_action_owner");
                            // Every role of the view is allowed to run the action.
                            foreach (var role in Ids(config["role_ids"]!))
                            {
                                // The action's allowed_roles must be a non-empty, duplicate-free
                                // list that includes the role.
                                Require(Ids(actionConfig["allowed_roles"]!).Contains(role, StringComparer.Ordinal), "blueprint_action_role");
                                // And a Permission grants that role execution of that action.
                                Require(elements.Values.Any(p => S(p, "kind") == "Permission" &&
                                    S(p["config"]!, "role") == role && S(p["config"]!, "target") == action &&
                                    S(p["config"]!, "operation") == "execute"), "blueprint_action_role");
                            }
                        }
                    }
                    else
                    {
                        // The report's questions are looked up among competency questions, not
                        // elements, so they need not be sources.
                        Text(config["aggregation_description"]!);
                        foreach (var questionId in Ids(config["question_ids"]!))
                        {
                            // A report answers only competency questions of the requirement's own process.
                            Require(questions.TryGetValue(questionId, out var question) &&
                                    S(question, "process") == S(requirementDefinition["config"]!, "process"),
                                    "blueprint_question_reference");
                        }
                    }
                    break;
                case "migration":
                    Keys(config, "object_types", "mapping_description", "reconciliation", "freeze_plan", "rollback_plan");
                    // A migration entry needs at least one object type, and each must be a source.
                    RequireSourceIdsOfKind("object_types", "ObjectType");
                    foreach (var field in new[] { "mapping_description", "reconciliation", "freeze_plan", "rollback_plan" })
                        Text(config[field]!);
                    break;
            }

            // Each entry references its source elements by hash and carries every assertion those elements cite.
            var sourceRefs = new JsonArray();
            // Keyed by assertion id and version, so an assertion cited by several sources appears
            // once; the last copy seen is kept.
            var assertionRefs = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
            // Iterating in ordinal order makes source_refs sorted by element id.
            foreach (var proofElement in sourceIds.Order(StringComparer.Ordinal))
            {
                coveredSources.Add(proofElement);
                sourceRefs.Add(new JsonObject
                {
                    ["element_id"] = proofElement,
                    ["element_hash"] = CanonicalJson.Hash(elements[proofElement])
                });
                foreach (var reference in elements[proofElement]["assertion_refs"]!.AsArray())
                    assertionRefs[S(reference!, "assertion_id") + ":" + S(reference!, "version")] = reference!.DeepClone();
            }
            // An entry whose sources cite no assertions is rejected.
            Require(assertionRefs.Count > 0, "blueprint_evidence_required");
            var resultEntry = new JsonObject
            {
                ["id"] = id,
                ["category"] = category,
                ["title"] = entry["title"]!.DeepClone(),
                ["requirement_id"] = requirement,
                ["ontology_version"] = package["version"]!.DeepClone(),
                ["model_hash"] = modelHash,
                ["criticality"] = entry["criticality"]!.DeepClone(),
                ["acceptance_criteria"] = new JsonArray(criteria.OrderBy(c => S(c!, "id"), StringComparer.Ordinal).Select(c => c!.DeepClone()).ToArray()),
                ["source_refs"] = sourceRefs,
                ["assertion_refs"] = new JsonArray(assertionRefs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value!.DeepClone()).ToArray()),
                ["config"] = config.DeepClone(),
                ["authority_status"] = "NOT_RUN", ["acceptance_execution"] = "NOT_RUN"
            };
            // Action and view entries are marked as requiring the action gateway for execution.
            if (category is "actions" or "views") resultEntry["action_execution_path"] = "ACTION_GATEWAY_REQUIRED";
            // Running total of canonical encodings in bytes; the plan fails once it passes 4 MiB
            // (4,194,304 bytes).
            size += CanonicalJson.Encode(resultEntry).Length;
            Require(size <= 4 * 1024 * 1024, "blueprint_size");
            entries.Add(resultEntry);
        }
        // The plan must have at least one entry in each of the twelve categories.
        Require(coveredCategories.SetEquals(Categories), "blueprint_categories_incomplete");
        // Every selected element is represented in at least one generated specification entry.
        Require(coveredSources.SetEquals(elements.Keys), "blueprint_model_coverage");

        // Every modelled component of these kinds has an entry of its category that names it.
        foreach (var (kind, category, field) in new[]
        {
            ("ProcessDefinition", "modules", "process_id"), ("ObjectType", "objects", "object_type"),
            ("PropertyDefinition", "fields", "property_id"), ("Rule", "validations", "rule_id"),
            ("Role", "roles", "role_id"), ("ActionDefinition", "actions", "action_id"),
            ("Transition", "handoffs", "transition_id"), ("SystemOfRecord", "integrations", "system_id"),
            ("TestDefinition", "tests", "test_id")
        })
        {
            // For each listed kind, every element of that kind must be named in the given config
            // field of some entry of the matching category; for example each Role needs a "roles"
            // entry whose role_id equals its id.
            Require(elements.Values.Where(e => S(e, "kind") == kind).All(e => entries.Any(r =>
                S(r, "category") == category && S(r["config"]!, field) == S(e, "id"))),
                "blueprint_component_coverage");
        }

        // Entries are sorted by category and then id, and the parsed package is embedded whole as
        // model_contract.
        var result = new JsonObject
        {
            ["protocol"] = "ralbevia.blueprint.v1", ["generator_version"] = Version,
            ["status"] = "DRAFT_REQUIRES_REVIEW", ["level"] = "A_SPECIFICATION",
            ["tenant_id"] = package["tenant_id"]!.DeepClone(), ["project_id"] = package["project_id"]!.DeepClone(),
            ["model_id"] = package["model_id"]!.DeepClone(), ["ontology_version"] = package["version"]!.DeepClone(),
            ["model_hash"] = modelHash, ["plan_hash"] = CanonicalJson.Hash(plan),
            ["entries"] = new JsonArray(entries.OrderBy(e => S(e, "category"), StringComparer.Ordinal)
                .ThenBy(e => S(e, "id"), StringComparer.Ordinal).Select(e => e!.DeepClone()).ToArray()),
            ["model_contract"] = package,
            ["structure_status"] = "PASS", // automated plan, source reference and schema verification only.
            ["authority_resolution"] = "NOT_RUN", ["export_authorization"] = "NOT_RUN",
            ["runtime_execution"] = "NOT_RUN", ["migration_execution"] = "NOT_RUN"
        };
        // The whole blueprint is capped at 6 MiB of canonical encoding before it is hashed.
        Require(CanonicalJson.Encode(result).Length <= 6 * 1024 * 1024, "blueprint_size");
        // The hash covers the blueprint without this field, so checking it means removing
        // blueprint_hash first.
        result["blueprint_hash"] = CanonicalJson.Hash(result);
        return result;
    }

    /// <summary>
    /// Every model or plan value is HTML-encoded through E before it goes into the document.
    /// </summary>
    private static string E(string value) => HtmlEncoder.Default.Encode(value);
    /// <summary>
    /// Renders a node as its canonical encoding, decoded as UTF-8 text.
    /// </summary>
    private static string J(JsonNode n) => Encoding.UTF8.GetString(CanonicalJson.Encode(n));
    public static JsonObject Bundle(JsonObject package, JsonObject plan, JsonObject? parent = null)
    {
        // Bundle runs the full compile, so a bundle exists only for a plan that passed every
        // check.
        var blueprint = Compile(package, plan, parent);
        var doc = new StringBuilder("<!doctype html><html lang=\"hr\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>RALBEVIA razvojna specifikacija</title><style>body{font:1rem/1.6 system-ui,sans-serif;max-width:70rem;margin:auto;padding:1.25rem;color:#183343}h2{border-bottom:2px solid #aac}section{margin:2rem 0}pre{white-space:pre-wrap;overflow-wrap:anywhere;background:#f3f6f8;padding:.75rem}details{margin:.5rem 0}summary{cursor:pointer}p,li,summary{overflow-wrap:anywhere}@media print{details{break-inside:avoid}}</style><body><h1>Razvojna specifikacija</h1><p>Nacrt za pregled. Autoritet dokaza, odobrenje izvoza, izvršavanje akcija i migracija nisu provjereni.</p>");
        doc.Append($"<p>Model: {E(S(blueprint, "model_id"))} · {E(S(blueprint, "ontology_version"))}</p>");
        // Source element definitions, rendered next to each entry's source references.
        var sourceDefinitions = blueprint["model_contract"]!["elements"]!.AsArray().ToDictionary(e => S(e!, "id"), e => e!, StringComparer.Ordinal);
        foreach (var category in Categories)
        {
            doc.Append($"<h2>{E(CategoryName(category))}</h2>");
            // Within a category, entries keep the blueprint's sort by id.
            foreach (var e in blueprint["entries"]!.AsArray().Where(x => S(x!, "category") == category))
            {
                doc.Append($"<section><h3>{E(S(e!, "title"))}</h3><p>Zahtjev: {E(S(e!, "requirement_id"))} · Kritičnost: {E(S(e!, "criticality"))}</p><h4>Kriteriji prihvata</h4><ul>");
                foreach (var c in e["acceptance_criteria"]!.AsArray())
                    doc.Append($"<li>{E(S(c!, "description"))} (testovi: {E(string.Join(", ", Ids(c!["test_ids"]!)))})</li>");
                doc.Append($"</ul><h4>Razvojni ugovor</h4><pre>{E(J(e["config"]!))}</pre><h4>Izvorne definicije i dokazni pinovi</h4>");
                foreach (var reference in e["source_refs"]!.AsArray())
                {
                    var source = sourceDefinitions[S(reference!, "element_id")];
                    doc.Append($"<details><summary>{E(S(source, "label_hr"))} · {E(S(source, "id"))}</summary><p>{E(S(source, "definition"))}</p><p>{E(S(source, "boundaries"))}</p><pre>{E(J(source["config"]!))}</pre><p>Dokazni pinovi (autoritet NOT_RUN): {E(J(source["assertion_refs"]!))}</p></details>");
                    // The 8 MiB cap counts UTF-16 characters in the builder while the document
                    // grows; the byte limit is applied later, when each file is encoded.
                    Require(doc.Length <= 8 * 1024 * 1024, "blueprint_size");
                }
                Require(doc.Length <= 8 * 1024 * 1024, "blueprint_size");
                doc.Append("</section>");
            }
        }
        doc.Append("<h2>Dodatni modelni ugovori</h2>");
        // Four further parts of the model contract are shown as canonical JSON in collapsible
        // sections.
        foreach (var (field, label) in new[] { ("sources", "Izvori i klasifikacija"), ("schemas", "Ulazne i izlazne sheme"),
                                                ("competency_questions", "Kompetencijska pitanja i očekivanja"), ("impact", "Deklarirani utjecaj promjene") })
        {
            doc.Append($"<details><summary>{E(label)}</summary><pre>{E(J(blueprint["model_contract"]![field]!))}</pre></details>");
            Require(doc.Length <= 8 * 1024 * 1024, "blueprint_size");
        }
        doc.Append("</body></html>");
        var files = new JsonArray();
        // Two files: the canonical blueprint JSON and the HTML specification.
        foreach (var (path, content) in new[] { ("blueprint.json", Encoding.UTF8.GetString(CanonicalJson.Encode(blueprint))), ("specification.html", doc.ToString()) })
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            Require(bytes.Length <= 16 * 1024 * 1024, "blueprint_size");
            // The digest is lowercase hex SHA-256 of the UTF-8 bytes, and bytes records their
            // count; content holds the same text as a string.
            files.Add(new JsonObject { ["path"] = path, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), ["bytes"] = bytes.Length, ["content"] = content });
        }
        var manifest = new JsonObject { ["protocol"] = "ralbevia.blueprint.bundle.v1", ["generator_version"] = Version,
            ["blueprint_hash"] = blueprint["blueprint_hash"]!.DeepClone(), ["files"] = files, ["export_authorization"] = "NOT_RUN" };
        // The bundle hash covers the manifest before this field is added, so the file digests and
        // the blueprint hash are bound into it.
        manifest["bundle_hash"] = CanonicalJson.Hash(manifest);
        return manifest;
    }
}
