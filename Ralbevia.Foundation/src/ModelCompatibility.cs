/*
 * Builds a compatibility report for a model package, optionally against its parent package.
 * Compare normalizes both packages and diffs the top-level contract keys and each id-keyed
 * collection into change records. Each change has a severity (1 patch, 2 minor, 3 major), and the
 * highest severity becomes the required bump. The changed ids then seed a breadth-first walk over
 * a reference graph built from both packages, and the definitions it reaches are grouped by kind
 * into impact areas. Finally the declared version step is checked against the required one, a
 * minimum version is derived, and the report is size-checked and hashed.
 */
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class ModelCompatibility
{
    public const string Version = "ralbevia.compatibility.v1";

    static string S(JsonNode n, string k) => n[k]!.GetValue<string>();
    /// <summary>
    /// Removes duplicates and sorts with ordinal comparison, so the output order does not depend on
    /// input order and stays stable for hashing.
    /// </summary>
    static JsonArray Strings(IEnumerable<string> values) => new(values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(s => JsonValue.Create(s)!).ToArray());
    /// <summary>
    /// Maps each entry of a collection by its "id"; ToDictionary throws if two entries share an id.
    /// </summary>
    static Dictionary<string, JsonNode> Index(JsonObject p, string key) => p[key]!.AsArray().ToDictionary(n => S(n, "id"), n => n, StringComparer.Ordinal);

    /// <summary>
    /// Yields the slash-separated paths where two nodes differ, recursing only while both sides are
    /// objects. A key present on one side only is reported at that key. Arrays, scalars and type
    /// mismatches are reported at the current path, which is the empty string when the roots
    /// themselves differ.
    /// </summary>
    static IEnumerable<string> Fields(JsonNode? before, JsonNode? after, string path = "")
    {
        // Equal subtrees yield nothing, so a modified entry always produces at least one path.
        if (JsonNode.DeepEquals(before, after)) yield break;
        if (before is JsonObject a && after is JsonObject b)
        {
            foreach (var k in a.Select(x => x.Key).Union(b.Select(x => x.Key), StringComparer.Ordinal).Order(StringComparer.Ordinal))
            {
                if (a.ContainsKey(k) != b.ContainsKey(k)) yield return path + "/" + Escape(k);
                else foreach (var f in Fields(a[k], b[k], path + "/" + Escape(k))) yield return f;
            }
        }
        else yield return path;
    }
    /// <summary>
    /// Escapes in JSON Pointer style; "~" must be replaced before "/", otherwise the "~" of a new
    /// "~1" would be escaped again.
    /// </summary>
    static string Escape(string s) => s.Replace("~", "~0").Replace("/", "~1");
    /// <summary>
    /// Collects every string leaf at any depth. Numbers, booleans and nulls contribute nothing.
    /// </summary>
    static IEnumerable<string> Values(JsonNode? node)
    {
        if (node is JsonValue v && v.TryGetValue<string>(out var s)) yield return s;
        else if (node is JsonObject o) foreach (var c in o) foreach (var item in Values(c.Value)) yield return item;
        else if (node is JsonArray arr) foreach (var c in arr) foreach (var item in Values(c)) yield return item;
    }

    /// <summary>
    /// Severity for a newly added element: kinds that can constrain existing data or behavior
    /// (permissions, rules, mappings, required properties, relationships with minimum &gt; 0,
    /// initial states) count as major; anything else counts as minor.
    /// </summary>
    static int AddedElement(JsonNode n)
    {
        var kind = S(n, "kind"); var c = n["config"]!;
        if (kind is "Permission" or "Rule" or "Mapping") return 3;
        if (kind == "PropertyDefinition" && c["required"]!.GetValue<bool>()) return 3;
        if (kind == "RelationshipType" && c["minimum"]!.GetValue<int>() > 0) return 3;
        if (kind == "StateDefinition" && c["initial"]!.GetValue<bool>()) return 3;
        return 2;
    }

    public static JsonObject Compare(JsonObject package, JsonObject? parent = null)
    {
        package = ModelPackage.Parse(package.ToJsonString());
        parent = parent is null ? null : ModelPackage.Parse(parent.ToJsonString());
        var modelHash = ModelPackage.Validate(package, parent);
        // required starts at 1, so an unchanged package against a parent still needs at least a
        // patch bump.
        var changes = new JsonArray(); int required = 1;
        var seeds = new HashSet<string>(StringComparer.Ordinal);
        void Add(string collection, string? id, JsonNode? before, JsonNode? after, int severity, string reason)
        {
            // The required bump is the maximum severity seen across all changes.
            required = Math.Max(required, severity);
            if (id is not null) seeds.Add(id);
            changes.Add(new JsonObject { ["collection"] = collection, ["id"] = id, ["operation"] = before is null ? "added" : after is null ? "removed" : "modified", ["required_bump"] = BumpName(severity), ["reason"] = reason, ["fields"] = Strings(Fields(before, after)), ["before"] = before?.DeepClone(), ["after"] = after?.DeepClone(), ["before_hash"] = before is null ? null : CanonicalJson.Hash(before), ["after_hash"] = after is null ? null : CanonicalJson.Hash(after) });
        }
        if (parent is not null)
        {
            // Package-level keys carry no id; a changed impact declaration is only a patch, while
            // any other key counts as a major contract change.
            foreach (var key in new[] { "schema_version", "valid_from", "valid_until", "open_question_ids", "impact" })
                if (!JsonNode.DeepEquals(parent[key], package[key])) Add(key, null, parent[key], package[key], key == "impact" ? 1 : 3, key == "impact" ? "declared_impact_changed" : "package_contract_changed");
            foreach (var collection in new[] { "elements", "sources", "schemas", "competency_questions" })
            {
                var before = Index(parent, collection); var after = Index(package, collection);
                // Ids are visited in ordinal order so the change list is deterministic.
                foreach (var id in before.Keys.Union(after.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
                {
                    before.TryGetValue(id, out var a); after.TryGetValue(id, out var b);
                    if (JsonNode.DeepEquals(a, b)) continue;
                    int severity;
                    string reason;
                    if (b is null) { severity = 3; reason = "definition_removed"; }
                    else if (a is null) { severity = collection == "elements" ? AddedElement(b) : 2; reason = severity == 3 ? "existing_behavior_may_change" : "definition_added"; }
                    else
                    {
                        // Only an element whose sole differing path is "/label_hr" counts as a
                        // patch; any other modification is major.
                        if (collection == "elements" && Fields(a, b).All(f => f == "/label_hr")) { severity = 1; reason = "display_label_changed"; }
                        else { severity = 3; reason = collection == "schemas" ? "value_contract_changed" : collection == "sources" ? "source_contract_changed" : collection == "competency_questions" ? "test_contract_changed" : "meaning_or_contract_changed"; }
                    }
                    Add(collection, id, a, b, severity, reason);
                }
            }
        }
        // Stable behavior/impact graph: every current and parent reference, applied recursively.
        var outgoing = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Holds each id's kinds, taken from both packages, so removed definitions still land in
        // impact groups.
        var definitions = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var p in parent is null ? new[] { package } : [parent, package])
        foreach (var collection in new[] { "elements", "sources", "schemas", "competency_questions" })
        foreach (var (id, node) in Index(p, collection))
        {
            if (!definitions.TryGetValue(id, out var kinds)) definitions[id] = kinds = [];
            kinds.Add(collection == "elements" ? S(node, "kind") : collection);
            // Reverse edges: every string inside an element's config or a competency question
            // points back to the defining id, so a change to a referenced value reaches its users.
            // Self references are skipped.
            foreach (var value in (collection == "elements" ? Values(node["config"]) : collection == "competency_questions" ? Values(node) : []).Where(t => t != id))
            {
                if (!outgoing.TryGetValue(value, out var refs)) outgoing[value] = refs = [];
                refs.Add(id);
            }
            if (collection == "elements")
            {
                var config = node["config"]!;
                // Forward edges from the element to the ids named under kind-specific config keys;
                // for example, a Permission points to the strings under "target".
                var refs = S(node, "kind") switch
                {
                    "RelationshipType" => new[] { "from_type", "to_type" },
                    "Permission" => new[] { "target" },
                    "Mapping" => new[] { "property" },
                    "AgentDefinition" => new[] { "actions" },
                    "RequirementDefinition" or "TestDefinition" => new[] { "process" },
                    _ => new[] { "object_type" },
                };
                foreach (var value in refs.SelectMany(key => Values(config[key])))
                {
                    if (!outgoing.TryGetValue(id, out var refs2)) outgoing[id] = refs2 = [];
                    refs2.Add(value);
                }
            }
        }
        // A change to a package-level key other than impact marks every known definition as
        // affected.
        if (parent is not null && changes.Any(n => n["id"] is null && S(n, "collection") != "impact")) seeds.UnionWith(definitions.Keys);
        var affected = new HashSet<string>(seeds, StringComparer.Ordinal);
        var queue = new Queue<string>(seeds);
        while (queue.TryDequeue(out var id)) if (outgoing.TryGetValue(id, out var refs)) foreach (var next in refs) if (affected.Add(next)) queue.Enqueue(next);
        var groups = new JsonObject();
        // affected can hold strings that are not definitions; they are kept in affected_ids but
        // filtered out of the groups. An id is listed in a group when any of its kinds matches.
        JsonArray Ids(string[] kinds) => Strings(affected.Where(id => definitions.TryGetValue(id, out var actual) && actual.Overlaps(kinds)));
        foreach (var (group, kinds) in new[] { ("data", new[] { "ObjectType", "PropertyDefinition", "RelationshipType", "schemas" }), ("ui", new[] { "ObjectType", "PropertyDefinition", "StateDefinition", "ActionDefinition" }), ("agents", new[] { "AgentDefinition", "Role", "Permission", "ActionDefinition", "Rule" }), ("processes", new[] { "ProcessDefinition", "StateDefinition", "Transition", "BusinessEvent" }), ("tests", new[] { "TestDefinition", "RequirementDefinition", "competency_questions" }), ("integrations", new[] { "SystemOfRecord", "Mapping", "sources", "ActionDefinition" })}) groups[group] = Ids(kinds);
        var declared = "NONE"; var policy = "NOT_APPLICABLE"; string? min = null;
        if (parent is not null)
        {
            var before = System.Version.Parse(S(parent, "version")); var after = System.Version.Parse(S(package, "version"));
            // Only increases count: 1.4.0 → 2.0.0 declares major, 1.4.0 → 1.5.3 minor, and
            // anything else, including no change, patch.
            var declaredKind = after.Major > before.Major ? 3 : after.Minor > before.Minor ? 2 : 1;
            declared = BumpName(declaredKind);
            policy = declaredKind >= required ? "PASS" : "FAIL";
            // Example: parent 1.4.7 with required minor gives minimum 1.5.0; with required patch
            // it gives 1.4.8.
            long major = before.Major, minor = before.Minor, patch = before.Build;
            if (required == 3) { major++; minor = 0; patch = 0; }
            else if (required == 2) { minor++; patch = 0; }
            else patch++;
            // Components are capped at 999999999 and carry upward; if major then exceeds the cap,
            // minimum_version stays null.
            if (patch > 999_999_999) { patch = 0; minor++; }
            if (minor > 999_999_999) { minor = 0; major++; }
            if (major <= 999_999_999) min = $"{major}.{minor}.{patch}";
        }
        var report = new JsonObject { ["protocol"] = Version, ["tenant_id"] = package["tenant_id"]!.DeepClone(), ["project_id"] = package["project_id"]!.DeepClone(), ["model_id"] = package["model_id"]!.DeepClone(), ["model_hash"] = modelHash, ["parent_hash"] = package["parent_hash"]?.DeepClone(), ["version"] = package["version"]!.DeepClone(), ["parent_version"] = parent?["version"]?.DeepClone(), ["comparison_status"] = parent is null ? "BASELINE" : "COMPARED", ["required_bump"] = parent is null ? "NONE" : BumpName(required), ["declared_bump"] = declared, ["minimum_version"] = min, ["version_policy_status"] = policy, ["changes"] = changes, ["affected_ids"] = Strings(affected), ["impact_ids"] = groups, ["declared_impact"] = package["impact"]!.DeepClone(), ["semantic_equivalence"] = "NOT_RUN", ["data_migration"] = "NOT_RUN", ["runtime_compatibility"] = "NOT_RUN", ["eligible_for_publication"] = false };
        // Rejects reports whose canonical encoding exceeds 4194304.
        if (CanonicalJson.Encode(report).Length > 4_194_304) throw new ContractException("model_compatibility_size");
        // The hash covers the report before report_hash is added, so the field must be removed to
        // recompute it.
        report["report_hash"] = CanonicalJson.Hash(report);
        return report;
    }
    static string BumpName(int value) => value == 3 ? "MAJOR" : value == 2 ? "MINOR" : "PATCH";
}
