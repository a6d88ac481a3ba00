/*
 * Validates rule predicates over typed object observations and evaluates them with strong Kleene
 * three-valued logic. Validate walks an expression tree once, enforcing size, depth, node count,
 * exact key sets, matching referenced elements to the object type and typed literals. Evaluate
 * re-parses the package and optional parent, validates the model to obtain its hash, and hands off
 * to EvaluateValidated. That method checks the observation's shape, evaluates the rule's stored
 * predicate and collects the names of missing or mistyped inputs. It returns a result object
 * holding TRUE, FALSE or UNKNOWN.
 */
using System.Text.Json.Nodes;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

/// <summary>Total deterministic strong Kleene (K3) three-valued Boolean evaluator for reviewed predicate artifacts.</summary>
public static class ModelPredicates
{
    public const string Version = "ralbevia.predicate.v1";
    static string S(JsonNode n, string key) => n[key].GetValue<string>();
    static void Require(bool condition, string code = "model_predicate") { if (!condition) throw new ContractException(code); }
    /// <summary>
    /// Accepts an optional minus sign, an integer part without leading zeros and an optional
    /// fraction, so "-0.50" passes while "01" and ".5" fail; the length cap also bounds the later
    /// BigInteger parse.
    /// </summary>
    static bool Decimal(string s) => s.Length <= 128 && Regex.IsMatch(s, "\\A-?(?:0|[1-9][0-9]*)(?:\\.[0-9]+)?\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The regex fixes only the shape, so a string such as month 13 still matches it; TryParse then
    /// rejects dates that do not exist on the calendar.
    /// </summary>
    static bool Time(string s) => s.Length <= 40 && Regex.IsMatch(s, "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]{1,7})?Z\\z", RegexOptions.CultureInvariant) && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
    /// <summary>
    /// Non-scalar or missing nodes never match, and an unrecognised data_type yields false.
    /// Integers are limited to ±(2^53−1). Enum membership is checked with exact ordinal string
    /// equality against enum_values.
    /// </summary>
    internal static bool ValueMatches(JsonNode n, JsonNode config) {
        if (n is not JsonValue value) return false;
        string type = S(config, "data_type");
        return type switch { "boolean" => value.TryGetValue<bool>(out _), "integer" => value.TryGetValue<long>(out var longValue) && longValue >= -9007199254740991L && longValue <= 9007199254740991L, "string" => value.TryGetValue<string>(out var s) && s.Length <= 65536, "enum" => value.TryGetValue<string>(out var s) && config["enum_values"]!.AsArray().Any(v => v!.GetValue<string>() == s), "decimal_string" => value.TryGetValue<string>(out var s) && Decimal(s), "utc_datetime" => value.TryGetValue<string>(out var s) && Time(s), _ => false };
    }
    /// <summary>
    /// Brings both numbers to the larger scale before comparing: "1.5" vs "1.25" gives (15,1) and
    /// (125,2), then 150 vs 125, so the result is positive.
    /// </summary>
    static int Numeric(string a, string b) { var (avalue, ascale) = DecimalParts(a); var (bvalue, bscale) = DecimalParts(b); int scale = Math.Max(ascale, bscale); return (avalue * BigInteger.Pow(10, scale - ascale)).CompareTo(bvalue * BigInteger.Pow(10, scale - bscale)); }
    /// <summary>
    /// Expects text already accepted by Decimal; the scale is the count of digits after the dot, so
    /// "-3.07" becomes (-307, 2).
    /// </summary>
    internal static (BigInteger Value, int Scale) DecimalParts(string text) { int dot = text.IndexOf('.'); return (BigInteger.Parse(text.Replace(".", ""), System.Globalization.CultureInfo.InvariantCulture), dot < 0 ? 0 : text.Length - dot - 1); }
    /// <summary>
    /// String and enum values fall back to ordinal comparison; both nodes must already hold the
    /// property's data type.
    /// </summary>
    static int Compare(JsonNode a, JsonNode b, string type) => type switch { "integer" => a.GetValue<long>().CompareTo(b.GetValue<long>()), "boolean" => a.GetValue<bool>().CompareTo(b.GetValue<bool>()), "decimal_string" => Numeric(a.GetValue<string>(), b.GetValue<string>()), "utc_datetime" => DateTimeOffset.Parse(a.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture).CompareTo(DateTimeOffset.Parse(b.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture)), _ => StringComparer.Ordinal.Compare(a.GetValue<string>(), b.GetValue<string>()) };
    /// <summary>Validates the full predicate expression before any observation-specific evaluation.</summary>
    public static void Validate(JsonNode expression, string objectType, IReadOnlyDictionary<string, JsonNode> elements) { Require(CanonicalJson.Encode(expression).Length <= 16384, "model_predicate_size"); int nodes = 0; Check(expression, 0);
    void Check(JsonNode n, int depth) {
        Require(depth <= 8 && ++nodes <= 128, "model_predicate_size");
        Require(n is JsonObject && n["op"] is JsonValue op && op.TryGetValue<string>(out _), "model_predicate");
        var o = n.AsObject(); string name = S(o, "op");
        // Empty argument lists are rejected, so every all/any node has at least one operand to
        // fold.
        if (name is "all" or "any") { Exact(o, "op", "args"); Require(o["args"] is JsonArray and { Count: > 0 and <= 16 }, "model_predicate"); foreach (var i in o["args"]!.AsArray()) Check(i!, depth + 1); return; }
        if (name == "not") { Exact(o, "op", "arg"); Check(o["arg"]!, depth + 1); return; }
        // A reference that resolves to the wrong kind or object type fails with a separate
        // reference code rather than the structural one.
        if (name == "state_is") { Exact(o, "op", "state"); Require(o["state"] is JsonValue st && st.TryGetValue<string>(out _), "model_predicate"); Require(elements.TryGetValue(S(o, "state"), out var state) && S(state, "kind") == "StateDefinition" && S(state["config"]!, "object_type") == objectType, "model_predicate_reference"); return; }
        Require(name is "present" or "eq" or "ne" or "gt" or "lt" or "gte" or "lte", "model_predicate"); Exact(o, name == "present" ? ["op", "property"] : ["op", "property", "value"]); Require(o["property"] is JsonValue p && p.TryGetValue<string>(out _), "model_predicate");
        // Ordering operators are limited to integer, decimal and datetime properties, while eq and
        // ne also allow boolean, string and enum. Typing the literal here lets Compare cast both
        // sides without checks.
        Require(elements.TryGetValue(S(o, "property"), out var property) && S(property, "kind") == "PropertyDefinition" && S(property["config"]!, "object_type") == objectType, "model_predicate_reference"); var config = property["config"]!; if (name != "present") Require(ValueMatches(o["value"]!, config), "model_predicate_literal"); if (name is "gt" or "gte" or "lt" or "lte") { string t = S(config, "data_type"); Require(t is "integer" or "decimal_string" or "utc_datetime", "model_predicate_order"); }
    }
    }
    /// <summary>
    /// Extra or missing keys both fail, because the key set must equal the given names exactly.
    /// </summary>
    static void Exact(JsonObject o, params string[] names) => Require(o.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(names), "model_predicate");
    /// <summary>Evaluates exact structural and bounded ontology references against a validated reviewed model.</summary>
    public static JsonObject Evaluate(JsonObject package, string ruleId, JsonObject observation, JsonObject? parent = null) { package = ModelPackage.Parse(package.ToJsonString()); parent = parent is null ? null : ModelPackage.Parse(parent.ToJsonString()); var model = ModelPackage.Validate(package, parent); return EvaluateValidated(package, ruleId, observation, model, null); }
    internal static JsonObject EvaluateValidated(JsonObject package, string ruleId, JsonObject observation, string modelHash, IReadOnlyDictionary<string, JsonNode>? indexed = null) {
        // The size cap runs before re-parsing. The observation needs exactly these three keys,
        // although state may be JSON null.
        Require(package["schema_version"]!.ToString() == "ralbevia.model.v3", "model_predicate_required"); Require(CanonicalJson.Encode(observation).Length <= 1_048_576, "model_size"); observation = ModelPackage.Parse(observation.ToJsonString()); Require(observation.Select(x => x.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["object_type", "state", "properties"]), "model_predicate_observation");
        var elements = indexed ?? package["elements"]!.AsArray().ToDictionary(e => S(e!, "id"), e => e!, StringComparer.Ordinal);
        Require(elements.TryGetValue(ruleId, out var rule) && S(rule, "kind") == "Rule", "model_predicate_reference");
        string objectType = S(rule["config"]!, "object_type");
        Require(observation["object_type"] is JsonValue ov && ov.TryGetValue<string>(out var ot) && ot == objectType && observation["properties"] is JsonObject, "model_predicate_observation");
        var props = observation["properties"]!.AsObject();
        // Every supplied property must be a PropertyDefinition of the rule's object type, even if
        // the predicate never reads it.
        Require(props.All(p => elements.TryGetValue(p.Key, out var e) && S(e, "kind") == "PropertyDefinition" && S(e["config"]!, "object_type") == objectType), "model_predicate_observation");
        if (observation["state"] is not null) Require(observation["state"] is JsonValue sv && sv.TryGetValue<string>(out var s) && elements.TryGetValue(s, out var se) && S(se, "kind") == "StateDefinition" && S(se["config"]!, "object_type") == objectType, "model_predicate_observation");
        // An ordinal sorted set keeps unknown_inputs deterministic and free of duplicates.
        var unknown = new SortedSet<string>(StringComparer.Ordinal); var expression = rule["config"]!["predicate"]!;
        bool? Eval(JsonNode n) {
            string op = S(n, "op");
            // Every argument is evaluated without short-circuiting, so unknown collects names from
            // all branches. all(true, null, false) gives false, and all(true, null) gives null.
            if (op is "all" or "any") { var values = n["args"]!.AsArray().Select(a => Eval(a!)).ToArray(); if (op == "all") return values.Any(v => v == false) ? false : values.Any(v => v is null) ? (bool?)null : true; return values.Any(v => v == true) ? true : values.Any(v => v is null) ? (bool?)null : false; }
            // The lifted negation keeps null as null.
            if (op == "not") { return !Eval(n["arg"]!); }
            if (op == "state_is") { if (observation["state"] is null) { unknown.Add("state"); return null; } return S(observation, "state") == S(n, "state"); }
            string property = S(n, "property"); var config = elements[property]["config"]!;
            // An absent property makes present false but makes every comparison unknown.
            if (!props.ContainsKey(property)) { if (op == "present") return false; unknown.Add(property); return null; }
            // A value whose type does not match is unknown even for present.
            if (!ValueMatches(props[property]!, config)) { unknown.Add(property); return null; }
            if (op == "present") return true;
            int c = Compare(props[property]!, n["value"]!, S(config, "data_type"));
            // The sign of c maps to each operator, so a property equal to the literal yields true
            // for eq, gte and lte.
            return op switch { "eq" => c == 0, "ne" => c != 0, "gt" => c > 0, "gte" => c >= 0, "lt" => c < 0, "lte" => c <= 0, _ => throw new ContractException("model_predicate") };
        }
        bool? result = Eval(expression);
        // The output records the predicate and observation hashes, and execution_authorized is
        // always false.
        return new JsonObject { ["protocol"] = Version, ["model_hash"] = modelHash, ["rule_id"] = ruleId, ["predicate_hash"] = CanonicalJson.Hash(expression), ["observation_hash"] = CanonicalJson.Hash(observation), ["result"] = result is null ? "UNKNOWN" : (result.Value ? "TRUE" : "FALSE"), ["unknown_inputs"] = new JsonArray(unknown.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()), ["execution_authorized"] = false };
    }
}
