/*
 * Restricts claim-value schemas to a small subset of JSON Schema and evaluates values against them
 * with the Json.Schema library. ValidateDefinition re-parses the schema from its canonical
 * encoding and requires an object at the root. Walk then recurses through properties and items,
 * allowing only the keywords listed for each type and range-checking every numeric bound. Enum
 * lists are checked for size, member type and duplicates, and each member must satisfy the rest of
 * its own schema. Accepts repeats the full definition check on every call before it evaluates a
 * value.
 */
using System.Text.Json.Nodes;
using Json.Schema;
namespace Ralbevia.Foundation;
/// <summary>Deterministic bounded JSON Schema value subset for claim values.</summary>
public static class ModelValueSchema
{
    public static void ValidateDefinition(JsonObject schema)
    {
        // Fail always throws. The return statements after some calls only end the path, because
        // the pattern variables used further down are unassigned when a check fails.
        static void Fail() => throw new ContractException("model_value_schema");
        static void Walk(JsonObject node, int depth)
        {
            // An absent key passes unless it is mandatory. A present key must be an integer within
            // [minimum, maximum], so for example maxItems 20000 fails.
            bool Bound(string name, long minimum, long maximum, bool mandatory = false)
            {
                if (!node.ContainsKey(name))
                {
                    return !mandatory;
                }
                return node[name] is JsonValue boundNode && boundNode.TryGetValue<long>(out var limit) &&
                    limit >= minimum && limit <= maximum;
            }
            // The root is at depth 0, so a schema nested more than eight levels below the root
            // fails.
            if (depth > 8 || node["type"] is not JsonValue typeNode || !typeNode.TryGetValue<string>(out var type))
            {
                Fail();
                return;
            }
            var allowed = type switch
            {
                "object" => new[] { "type", "properties", "required", "additionalProperties" },
                "array" => new[] { "type", "items", "minItems", "maxItems", "uniqueItems" },
                "string" => new[] { "type", "minLength", "maxLength", "enum" },
                "integer" => new[] { "type", "minimum", "maximum", "enum" },
                "boolean" => new[] { "type" },
                _ => Array.Empty<string>()
            };
            // An unknown type maps to an empty list and fails, as does any keyword that is not
            // allowed for the type.
            if (allowed.Length == 0 || node.Any(x => !allowed.Contains(x.Key, StringComparer.Ordinal)))
            {
                Fail();
            }
            if (type == "object")
            {
                // additionalProperties must be present and literally false, properties must be an
                // object with at most 100 entries, and required must be an array, though it may be
                // empty.
                if (node["additionalProperties"] is not JsonValue additional ||
                    !additional.TryGetValue<bool>(out var allowAdditional) || allowAdditional ||
                    node["properties"] is not JsonObject properties || properties.Count > 100 ||
                    node["required"] is not JsonArray required)
                {
                    Fail();
                    return;
                }
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in required)
                {
                    // Each required name must be a declared property and may appear only once.
                    if (item is not JsonValue value || !value.TryGetValue<string>(out var name) ||
                        !properties.ContainsKey(name) || !names.Add(name))
                    {
                        Fail();
                    }
                }
                foreach (var property in properties)
                {
                    if (string.IsNullOrWhiteSpace(property.Key) || property.Key.Length > 128 ||
                        property.Value is not JsonObject childSchema)
                    {
                        Fail();
                        return;
                    }
                    Walk(childSchema, depth + 1);
                }
            }
            if (type == "array")
            {
                if (node["items"] is not JsonObject itemSchema || !Bound("minItems", 0, 10000) ||
                    !Bound("maxItems", 0, 10000, true))
                {
                    Fail();
                    return;
                }
                // maxItems is mandatory, so it is always present here. For example, minItems 5
                // with maxItems 3 fails.
                if (node["minItems"] is not null && node["minItems"]!.GetValue<long>() > node["maxItems"]!.GetValue<long>())
                {
                    Fail();
                }
                // uniqueItems is optional, but when it is present it must be a boolean.
                if (node.ContainsKey("uniqueItems") && (node["uniqueItems"] is not JsonValue uniqueNode ||
                    !uniqueNode.TryGetValue<bool>(out _)))
                {
                    Fail();
                }
                Walk(itemSchema, depth + 1);
            }
            if (type == "string")
            {
                if (!Bound("minLength", 0, 65536) || !Bound("maxLength", 0, 65536, true))
                {
                    Fail();
                }
                // For example, minLength 10 with maxLength 4 fails.
                if (node["minLength"] is not null && node["minLength"]!.GetValue<long>() > node["maxLength"]!.GetValue<long>())
                {
                    Fail();
                }
            }
            if (type == "integer")
            {
                // The limit 9,007,199,254,740,991 is 2^53−1, the largest integer that a double
                // holds exactly.
                if (!Bound("minimum", -9_007_199_254_740_991L, 9_007_199_254_740_991L) ||
                    !Bound("maximum", -9_007_199_254_740_991L, 9_007_199_254_740_991L))
                {
                    Fail();
                }
                // The bounds are compared only when both are given.
                if (node["minimum"] is not null && node["maximum"] is not null &&
                    node["minimum"]!.GetValue<long>() > node["maximum"]!.GetValue<long>())
                {
                    Fail();
                }
            }
            // Other types already failed on the enum keyword above, so only string and integer
            // schemas reach this check.
            if (node.ContainsKey("enum"))
            {
                if (node["enum"] is not JsonArray values || values.Count is < 1 or > 100 ||
                    values.Any(v => v is not JsonValue))
                {
                    Fail();
                    return;
                }
                var serialized = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in values)
                {
                    if (type == "string")
                    {
                        if (item is not JsonValue sv || !sv.TryGetValue<string>(out var text) || text.Length > 65536)
                        {
                            Fail();
                        }
                    }
                    if (type == "integer" && (item is not JsonValue iv || !iv.TryGetValue<long>(out var number) ||
                        number is < -9_007_199_254_740_991L or > 9_007_199_254_740_991L))
                    {
                        Fail();
                    }
                    // Members are compared by their serialized JSON text, so ["a","a"] fails.
                    if (!serialized.Add(item!.ToJsonString()))
                    {
                        Fail();
                    }
                }
                // Each member is checked against the schema without its enum, so for example enum
                // ["abc"] with maxLength 2 fails.
                var withoutEnum = node.DeepClone().AsObject();
                withoutEnum.Remove("enum");
                var validator = JsonSchema.FromText(withoutEnum.ToJsonString());
                if (values.Any(v => !validator.Evaluate(v).IsValid))
                {
                    Fail();
                }
            }
        }
        // The walk runs on a fresh object parsed from the canonical encoding, not on the caller's
        // instance.
        schema = JsonNode.Parse(CanonicalJson.Encode(schema))!.AsObject();
        if (schema["type"]?.ToString() != "object")
        {
            Fail();
        }
        Walk(schema, 0);
    }
    public static bool Accepts(JsonObject schema, JsonNode? value)
    {
        ValidateDefinition(schema);
        // The value is canonically encoded and the result discarded, so any exception from
        // encoding is raised before evaluation.
        _ = CanonicalJson.Encode(value);
        // Evaluation uses the text of the caller's schema, not the canonical copy that was walked.
        var validator = JsonSchema.FromText(schema.ToJsonString());
        return validator.Evaluate(value).IsValid;
    }
}
