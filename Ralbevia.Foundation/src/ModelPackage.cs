/*
 * Checks a universal-model package given as JSON and returns a hash of its canonical form. Parse
 * caps the text size, runs the text through CanonicalJson and returns a JsonObject. Validate runs
 * ValidateStructure on the package and, when the package carries a parent_hash, on the supplied
 * parent as well, then compares scope, schema version and version between the two.
 * ValidateStructure canonicalizes and re-parses the package, picks one of three embedded JSON
 * schemas by schema_version, and then checks identifiers, assertion pins, cross-element references
 * and per-kind rules. Failed checks raise a ContractException with a short code.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace Ralbevia.Foundation;

/// <summary>Validates the pure typed universal-model package.</summary>
public static class ModelPackage
{
    /// <summary>
    /// The three schemas are read from embedded resources once, when the class is first used, and
    /// are shared by every later validation call.
    /// </summary>
    private static readonly JsonSchema Schema = LoadSchema("model.schema.json");
    private static readonly JsonSchema SchemaV2 = LoadSchema("model-v2.schema.json");
    private static readonly JsonSchema SchemaV3 = LoadSchema("model-v3.schema.json");

    /// <summary>
    /// The manifest resource name is the fixed prefix plus the file name, so each schema file must
    /// be embedded under exactly that name.
    /// </summary>
    private static JsonSchema LoadSchema(string name)
    {
        using var stream = new StreamReader(Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RALBEVIA.Foundation." + name)!);
        return JsonSchema.FromText(stream.ReadToEnd());
    }

    /// <summary>Parse a model package without mutating its canonical representation.</summary>
    public static JsonObject Parse(string json)
    {
        // The limit is on the UTF-8 byte count, not the character count, so multi-byte characters
        // count more than once toward the 1 MiB cap.
        if (Encoding.UTF8.GetByteCount(json) > 1_048_576)
            throw new ContractException("model_size");
        // The encoded result is discarded, so this call only matters for any exception it raises
        // before the text is parsed.
        CanonicalJson.Encode(json);
        // Valid JSON whose root is not an object, such as an array, makes the cast yield null and
        // is reported as a schema failure.
        return JsonNode.Parse(json) as JsonObject ?? throw new ContractException("model_schema");
    }

    /// <summary>Validate a package and, for successors, its immutably referenced parent.</summary>
    public static string Validate(JsonObject package, JsonObject? parent = null)
    {
        // The package is always fully checked first, and its hash is the value returned on every
        // successful path.
        var hash = ValidateStructure(package);
        // A package without parent_hash is a root package, and a root must not be given a parent.
        if (package["parent_hash"] is null)
        {
            if (parent is not null) throw new ContractException("model_unexpected_parent");
            return hash;
        }
        if (parent is null) throw new ContractException("model_parent_required");
        // The parent is validated in full, and its canonical hash must equal the string the
        // package stores in parent_hash, which ties the successor to one exact parent.
        if (ValidateStructure(parent) != package["parent_hash"]!.GetValue<string>())
            throw new ContractException("model_parent_hash");
        // The schema_version strings are compared ordinally, so a successor may keep the parent's
        // schema or move to one that sorts later, for example from "ralbevia.model.v2" to
        // "ralbevia.model.v3".
        if (StringComparer.Ordinal.Compare(
                parent["schema_version"]!.ToString(),
                package["schema_version"]!.ToString()) > 0)
            throw new ContractException("model_schema_downgrade");
        // A successor must stay in the same tenant, project and model as its parent.
        foreach (var field in new[] { "tenant_id", "project_id", "model_id" })
        {
            if (package[field]!.GetValue<string>() != parent[field]!.GetValue<string>())
                throw new ContractException("model_parent_scope");
        }
        // Versions are compared numerically by component, so "1.10" counts as newer than "1.9".
        // Equal versions are rejected, and Version.Parse needs two to four dot-separated numbers.
        if (Version.Parse(package["version"]!.GetValue<string>()) <=
            Version.Parse(parent["version"]!.GetValue<string>()))
            throw new ContractException("model_parent_version");
        return hash;
    }

    /// <summary>
    /// Returns the canonical hash of the package after every structural and cross-reference check
    /// passes, and throws at the first broken rule.
    /// </summary>
    private static string ValidateStructure(JsonObject package)
    {
        // This flag receives the approved value read from each Rule element's config in the
        // pre-schema scan below.
        var approvedFlag = false;
        // The size cap is applied again to the canonical encoding, because callers of Validate may
        // pass objects that never went through Parse.
        var canonical = CanonicalJson.Encode(package);
        if (canonical.Length > 1_048_576)
            throw new ContractException("model_size");
        package = JsonNode.Parse(canonical)!.AsObject();
        // This scan runs before schema evaluation, so an approved Rule is reported with a JSON
        // pointer to the offending flag. For example, a Rule at index 3 yields
        // "/elements/3/config/approved".
        if (package["elements"] is JsonArray elements)
        {
            for (var index = 0; index < elements.Count; index++)
            {
                // Any element that is not a Rule, or that lacks a boolean approved set to true, is
                // skipped; only an approved Rule reaches the throw.
                if (elements[index] is not JsonObject element ||
                    element["kind"] is not JsonValue kind ||
                    !kind.TryGetValue<string>(out var kindName) ||
                    kindName != "Rule" ||
                    element["config"] is not JsonObject config ||
                    config["approved"] is not JsonValue approved ||
                    !approved.TryGetValue<bool>(out approvedFlag) ||
                    !approvedFlag)
                    continue;
                throw new ContractException(
                    "model_rule_approval_requires_decision",
                    "/elements/" + index.ToString(CultureInfo.InvariantCulture) + "/config/approved");
            }
        }
        // A v3 package also counts as v2, so it gets every v2 process check plus the v3 predicate
        // check. Any other or missing schema_version falls back to the base schema.
        var v3 = package["schema_version"]?.ToString() == "ralbevia.model.v3";
        var v2 = v3 || package["schema_version"]?.ToString() == "ralbevia.model.v2";
        if (!(v3 ? SchemaV3 : v2 ? SchemaV2 : Schema).Evaluate(package, new EvaluationOptions
            {
                RequireFormatValidation = true
            }).IsValid) throw new ContractException("model_schema");
        // After schema validation these fields are expected to be GUID strings; the all-zero GUID
        // is rejected as a scope.
        foreach (var field in new[] { "tenant_id", "project_id" })
            Require(Guid.Parse(Text(package, field)) != Guid.Empty, "model_scope");
        // valid_from must be set and must come strictly before valid_until, and both must be UTC
        // strings ending in 'Z'.
        Require(When(package, "valid_from") != default &&
            When(package, "valid_from") < When(package, "valid_until"), "model_validity");
        // This set is shared by all four Map calls, so an id must be unique across elements,
        // sources, schemas and competency questions together. A source and an element that both
        // use "x" fail with model_duplicate_id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var elementsById = Map("elements");
        var sourcesById = Map("sources");
        var schemasById = Map("schemas");
        var questions = Map("competency_questions");
        foreach (var source in sourcesById.Values)
            Require(Guid.Parse(Text(source, "source_id")) != Guid.Empty, "model_source");
        foreach (var id in package["open_question_ids"]!.AsArray())
            Require(Guid.Parse(id!.GetValue<string>()) != Guid.Empty, "model_question");
        // Each value schema definition is checked on its own before any action refers to it.
        foreach (var schema in schemasById.Values)
            ModelValueSchema.ValidateDefinition(schema["content"]!.AsObject());
        // Maps each assertion id to the single version allowed for it across the whole package.
        var pinned = new Dictionary<Guid, long>();
        foreach (var element in elementsById.Values)
        {
            foreach (var field in new[] { "label_hr", "definition", "boundaries" })
                Require(!string.IsNullOrWhiteSpace(Text(element, field)), "model_text");
            // Within one element an assertion may be pinned only once. Across elements, the same
            // assertion must always carry the same version: if element A pins G at version 3 and
            // element B pins G at version 4, the check fails.
            var pins = new HashSet<Guid>();
            foreach (var pin in element["assertion_refs"]!.AsArray())
            {
                var id = Guid.Parse(Text(pin!, "assertion_id"));
                Require(id != Guid.Empty && pins.Add(id), "model_assertion_pin");
                var version = pin!["version"]!.GetValue<long>();
                Require(!pinned.TryGetValue(id, out var previous) || previous == version, "model_assertion_pin");
                pinned[id] = version;
            }
            var config = element["config"]!;
            // Each case first confirms that a referenced id exists and has an allowed kind, and
            // only then indexes elementsById with it, so lookups inside a case do not hit a
            // missing key.
            switch (Text(element, "kind"))
            {
                case "ObjectType":
                    RequireRef(config, "system_of_record", ["SystemOfRecord"]);
                    break;
                case "PropertyDefinition":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRef(config, "system_of_record", ["SystemOfRecord"]);
                    RequireRefs(config, "read_roles", ["Role"]);
                    RequireRefs(config, "write_roles", ["Role"]);
                    // enum_values must be non-empty exactly when data_type is "enum". A unit is
                    // allowed only on numeric data types.
                    Require((Text(config, "data_type") == "enum") ==
                        (config["enum_values"]!.AsArray().Count > 0), "model_enum");
                    Require(config["unit"] is null || Text(config, "data_type") is "integer" or "decimal_string", "model_unit");
                    break;
                case "RelationshipType":
                    RequireRef(config, "from_type", ["ObjectType"]);
                    RequireRef(config, "to_type", ["ObjectType"]);
                    // minimum is compared only when maximum is present; a missing maximum means no
                    // upper bound.
                    Require(config["maximum"] is null ||
                        config["minimum"]!.GetValue<int>() <= config["maximum"]!.GetValue<int>(), "model_cardinality");
                    break;
                case "StateDefinition":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    // A state may be initial or terminal, but not both.
                    Require(!config["initial"]!.GetValue<bool>() ||
                        !config["terminal"]!.GetValue<bool>(), "model_state");
                    break;
                case "Transition":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRef(config, "from_state", ["StateDefinition"]);
                    RequireRef(config, "to_state", ["StateDefinition"]);
                    RequireRef(config, "action", ["ActionDefinition"]);
                    RequireRefs(config, "rules", ["Rule"]);
                    RequireRef(config, "triggering_event", ["BusinessEvent"]);
                    // The two states, the action and the triggering event must all belong to the
                    // transition's own object type, and a transition may not leave a terminal
                    // state.
                    foreach (var edge in new[] { "from_state", "to_state", "action", "triggering_event" })
                        Require(Text(elementsById[Text(config, edge)]["config"]!, "object_type") ==
                            Text(config, "object_type"), "model_transition_type");
                    Require(!elementsById[Text(config, "from_state")]["config"]!["terminal"]!.GetValue<bool>(),
                        "model_terminal_transition");
                    break;
                case "Permission":
                    RequireRef(config, "role", ["Role"]);
                    // An execute permission must target an action; any other operation must target
                    // an object type or a property.
                    RequireRef(config, "target", Text(config, "operation") == "execute"
                        ? ["ActionDefinition"] : ["ObjectType", "PropertyDefinition"]);
                    break;
                case "ActionDefinition":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRefs(config, "allowed_roles", ["Role"]);
                    RequireRefs(config, "precondition_rules", ["Rule"]);
                    foreach (var schema in new[] { "input_schema", "output_schema" })
                        Require(schemasById.ContainsKey(Text(config, schema)), "model_value_schema_reference");
                    // Only LOW-risk actions may skip human approval; any other risk value needs
                    // human_approval_required set to true.
                    Require(Text(config, "risk") == "LOW" || config["human_approval_required"]!.GetValue<bool>(),
                        "model_risk_approval");
                    break;
                case "Rule":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRef(config, "authority", ["SystemOfRecord"]);
                    // Predicates are checked only in v3 packages, against the rule's object type
                    // and the full element map.
                    if (v3)
                        ModelPredicates.Validate(
                            config["predicate"],
                            Text(config, "object_type"),
                            elementsById);
                    break;
                case "ProcessDefinition":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRefs(config, "states", ["StateDefinition"]);
                    RequireRefs(config, "transitions", ["Transition"]);
                    // The states are collected into a set, so a state listed twice is counted once
                    // when exactly one initial state is required.
                    var states = config["states"]!.AsArray().Select(x => x!.GetValue<string>())
                        .ToHashSet(StringComparer.Ordinal);
                    Require(states.Count(id => elementsById[id]["config"]!["initial"]!.GetValue<bool>()) == 1,
                        "model_initial_state");
                    foreach (var id in states.Concat(config["transitions"]!.AsArray().Select(x => x!.GetValue<string>())))
                        Require(Text(elementsById[id]["config"]!, "object_type") == Text(config, "object_type"),
                            "model_process_type");
                    // Each transition must start and end in states listed by this process.
                    foreach (var id in config["transitions"]!.AsArray())
                    {
                        var transition = elementsById[id!.GetValue<string>()]["config"]!;
                        Require(states.Contains(Text(transition, "from_state")) &&
                            states.Contains(Text(transition, "to_state")), "model_process_transition");
                    }
                    // The v2 checks link the process to its trigger, created documents, agents and
                    // requirements. Each agent must run at least one action used by a transition
                    // of this process, and each requirement must name this process in its own
                    // process field.
                    if (v2)
                    {
                        RequireRef(config, "triggering_event", ["BusinessEvent"]);
                        Require(Text(elementsById[Text(config, "triggering_event")]["config"]!, "object_type") ==
                            Text(config, "object_type"), "model_trigger_type");
                        RequireRefs(config, "created_documents", ["ObjectType"]);
                        foreach (var id in config["created_documents"]!.AsArray())
                            Require(elementsById[id!.GetValue<string>()]["config"]!["is_document"]!.GetValue<bool>(),
                                "model_document_type");
                        RequireRefs(config, "agents", ["AgentDefinition"]);
                        var processActions = config["transitions"]!.AsArray()
                            .Select(t => Text(elementsById[t!.GetValue<string>()]["config"]!, "action"))
                            .ToHashSet(StringComparer.Ordinal);
                        foreach (var id in config["agents"]!.AsArray())
                            Require(elementsById[id!.GetValue<string>()]["config"]!["actions"]!.AsArray().Any(
                                    a => processActions.Contains(a!.GetValue<string>())),
                                "model_agent_process");
                        RequireRefs(config, "requirements", ["RequirementDefinition"]);
                        foreach (var id in config["requirements"]!.AsArray())
                            Require(Text(elementsById[id!.GetValue<string>()]["config"]!, "process") ==
                                Text(element, "id"), "model_requirement_process");
                    }
                    // A process needs exactly twelve competency questions, and their twelve
                    // categories must all differ. Eleven questions, or twelve with a repeated
                    // category, fail.
                    var cases = questions.Values.Where(q => Text(q, "process") == Text(element, "id")).ToArray();
                    Require(cases.Length == 12 && cases.Select(q => Text(q, "category"))
                        .Distinct(StringComparer.Ordinal).Count() == 12, "model_competency_coverage");
                    break;
                case "SystemOfRecord":
                    RequireSource(config);
                    // A system of record may not take its authority from a "ui" source, while an
                    // Observation below must come from one.
                    Require(Text(sourcesById[Text(config, "source")], "kind") != "ui", "model_authority_source");
                    break;
                case "Mapping":
                    RequireRef(config, "property", ["PropertyDefinition"]);
                    RequireSource(config);
                    break;
                case "BusinessEvent":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireRef(config, "system_of_record", ["SystemOfRecord"]);
                    break;
                case "Observation":
                    RequireRef(config, "object_type", ["ObjectType"]);
                    RequireSource(config);
                    Require(Text(sourcesById[Text(config, "source")], "kind") == "ui", "model_observation_source");
                    break;
                case "AgentDefinition":
                    RequireRefs(config, "roles", ["Role"]);
                    RequireRefs(config, "actions", ["ActionDefinition"]);
                    // For each listed action, at least one of the agent's roles must be both in
                    // the action's allowed_roles and the role of an execute Permission that
                    // targets that action. For example, with roles [R1] and allowed [R1, R2], R1
                    // also needs an execute permission on the action.
                    foreach (var actionId in config["actions"]!.AsArray().Select(a => a!.GetValue<string>()))
                    {
                        var allowed = elementsById[actionId]["config"]!["allowed_roles"]!.AsArray()
                            .Select(r => r!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
                        var permissions = elementsById.Values.Where(p =>
                            Text(p, "kind") == "Permission" && Text(p["config"]!, "operation") == "execute" &&
                            Text(p["config"]!, "target") == actionId).Select(p => Text(p["config"]!, "role"))
                            .ToHashSet(StringComparer.Ordinal);
                        Require(config["roles"]!.AsArray().Any(r =>
                                allowed.Contains(r!.GetValue<string>()) &&
                                permissions.Contains(r.GetValue<string>())),
                            "model_agent_permission");
                    }
                    break;
                case "RequirementDefinition":
                    RequireRef(config, "process", ["ProcessDefinition"]);
                    RequireRefs(config, "tests", ["TestDefinition"]);
                    // A requirement target may be any existing element except another requirement
                    // or a test.
                    foreach (var requirementTarget in config["targets"]!.AsArray().Select(t => t!.GetValue<string>()))
                        Require(elementsById.TryGetValue(requirementTarget, out var target) &&
                            Text(target, "kind") is not ("RequirementDefinition" or "TestDefinition"),
                            "model_requirement_target");
                    foreach (var id in config["tests"]!.AsArray())
                        Require(Text(elementsById[id!.GetValue<string>()]["config"]!, "process") == Text(config, "process"),
                            "model_test_process");
                    // The link must run both ways: the requirement's process has to list this
                    // requirement among its own requirements.
                    Require(elementsById[Text(config, "process")]["config"]!["requirements"]!.AsArray()
                        .Any(r => r!.GetValue<string>() == Text(element, "id")), "model_requirement_orphan");
                    break;
                case "TestDefinition":
                    RequireRef(config, "process", ["ProcessDefinition"]);
                    var testProcess = Text(config, "process");
                    var targetId = Text(config, "target");
                    var process = elementsById[testProcess]["config"]!;
                    // The test_kind decides the target: "competency" points at a question of the
                    // same process, "action" at an action used by one of the process's
                    // transitions, and any other kind at the process's object type or one of its
                    // created documents.
                    if (Text(config, "test_kind") == "competency")
                        Require(questions.TryGetValue(targetId, out var target) &&
                            Text(target, "process") == testProcess, "model_test_target");
                    else if (Text(config, "test_kind") == "action")
                    {
                        RequireRef(config, "target", ["ActionDefinition"]);
                        // The listed transitions are confirmed to be Transition elements here,
                        // because this test may be checked before its process is, and the lookup
                        // below would otherwise meet an unchecked id.
                        foreach (var transition in process["transitions"]!.AsArray())
                            RequireId(transition!.GetValue<string>(), ["Transition"]);
                        Require(process["transitions"]!.AsArray().Any(t =>
                            Text(elementsById[t!.GetValue<string>()]["config"]!, "action") == targetId),
                            "model_test_target");
                    }
                    else
                    {
                        RequireRef(config, "target", ["ObjectType"]);
                        Require(targetId == Text(process, "object_type") ||
                            process["created_documents"]!.AsArray().Any(d => d!.GetValue<string>() == targetId),
                            "model_test_target");
                    }
                    // Every test must be listed by some requirement of the same process, or it is
                    // reported as an orphan.
                    Require(elementsById.Values.Any(r => Text(r, "kind") == "RequirementDefinition" &&
                        Text(r["config"]!, "process") == testProcess &&
                        r["config"]!["tests"]!.AsArray().Any(t => t!.GetValue<string>() == Text(element, "id"))),
                        "model_test_orphan");
                    break;
                case "Role":
                    break;
                default:
                    // Any kind not handled above is rejected.
                    throw new ContractException("model_kind");
            }
            // Rules attached to a transition or an action must share its object type. The ids were
            // already confirmed to be Rule elements by the switch, so these lookups find them.
            if (Text(element, "kind") is "Transition" or "ActionDefinition")
                foreach (var rule in config[Text(element, "kind") == "Transition" ? "rules" : "precondition_rules"]!.AsArray())
                    Require(Text(elementsById[rule!.GetValue<string>()]["config"]!, "object_type") ==
                        Text(config, "object_type"), "model_rule_type");
        }
        // Questions are checked after all elements. Each must point to a process, and each minimum
        // source must exist.
        foreach (var question in questions.Values)
        {
            RequireRef(question, "process", ["ProcessDefinition"]);
            foreach (var source in question["minimum_sources"]!.AsArray())
                Require(sourcesById.ContainsKey(source!.GetValue<string>()), "model_source");
        }
        // The hash is taken from the re-parsed canonical package, so equal content gives the same
        // result however the caller built the object.
        return CanonicalJson.Hash(package);

        // The local functions capture package after it was reassigned to the canonical copy, so
        // Map and the checks read that copy.
        string Text(JsonNode node, string key) => node[key]!.GetValue<string>();
        void Require(bool condition, string code)
        {
            if (!condition) throw new ContractException(code);
        }
        // The TryParse guard turns a malformed timestamp into model_validity before the real Parse
        // runs.
        DateTimeOffset When(JsonObject source, string key)
        {
            var text = Text(source, key);
            Require(text.EndsWith('Z') && DateTimeOffset.TryParse(
                text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _), "model_validity");
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        }
        // Builds an ordinal id-to-node map for one collection while adding every id to the shared
        // ids set.
        Dictionary<string, JsonNode> Map(string collection)
        {
            var result = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
            foreach (var node in package[collection]!.AsArray())
            {
                var id = Text(node!, "id");
                Require(ids.Add(id), "model_duplicate_id");
                result.Add(id, node!);
            }
            return result;
        }
        // Resolves ids against elements only, so a reference to a source, schema or question fails
        // here. Sources are checked separately by RequireSource.
        void RequireId(string id, string[] kinds)
        {
            Require(elementsById.TryGetValue(id, out var node) &&
                kinds.Contains(Text(node, "kind"), StringComparer.Ordinal), "model_reference");
        }
        void RequireRef(JsonNode source, string field, string[] kinds)
        {
            RequireId(Text(source, field), kinds);
        }
        void RequireRefs(JsonNode source, string field, string[] kinds)
        {
            foreach (var id in source[field]!.AsArray()) RequireId(id!.GetValue<string>(), kinds);
        }
        void RequireSource(JsonNode config) => Require(sourcesById.ContainsKey(Text(config, "source")), "model_source");
    }
}
