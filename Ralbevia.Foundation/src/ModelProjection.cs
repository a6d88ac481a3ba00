/*
 * Projects a validated model and its instances into two Turtle graphs, returned in one hashed JSON
 * envelope. The instances must carry the model's hash, tenant and project. Every ObjectType
 * becomes one closed node shape, and the PropertyDefinition, RelationshipType and StateDefinition
 * elements that point at that type add property constraints to it. Each instance object becomes
 * one subject in the data graph. Elements and keys are sorted ordinally, so the same inputs always
 * produce the same text and hash.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// Turns a validated model and its instances into the RDF graphs an external SHACL validator
/// (pyshacl) checks: shapes from the model's object, property, relationship and state
/// definitions, data from the instances. ShaclReport.Bind later ties the report to this envelope.
/// </summary>
public static class ModelProjection
{
    /// <summary>
    /// Used as both protocol and projection_version, so changing it changes projection_hash.
    /// </summary>
    public const string Version = "ralbevia.shacl-projection.v1";
    private const string Prefixes = "@prefix rdf: <http://www.w3.org/1999/02/22-rdf-syntax-ns#> .\n@prefix sh: <http://www.w3.org/ns/shacl#> .\n@prefix xsd: <http://www.w3.org/2001/XMLSchema#> .\n";
    /// <summary>
    /// This IRI lies outside the term prefix, so no definition id can produce the same predicate.
    /// </summary>
    private const string StatePath = "<urn:ralbevia:state>";

    /// <summary>
    /// The default code covers any instance document that breaks the expected shape.
    /// </summary>
    private static void Require(bool value, string code = "model_projection_instances") { if (!value) throw new ContractException(code); }
    /// <summary>
    /// A missing key or a non-string value throws an ordinary exception, not a ContractException.
    /// </summary>
    private static string S(JsonNode n, string key) => n[key]!.GetValue<string>();
    /// <summary>
    /// Escaping keeps any id a single IRI; for example, "a b" becomes urn:ralbevia:term:a%20b.
    /// </summary>
    private static string Term(string id) => "urn:ralbevia:term:" + Uri.EscapeDataString(id);
    private static string Shape(string id) => "urn:ralbevia:shape:" + Uri.EscapeDataString(id);
    /// <summary>
    /// Guid formats in the hyphenated lowercase "D" form here.
    /// </summary>
    private static string Object(Guid id) => "urn:ralbevia:object:" + id;

    /// <summary>
    /// Returns { protocol, manifest{model_hash, instances_hash, projection_version, object_count},
    /// coverage, not_checked, objects{iri: object id}, terms{iri: definition id}, shapes_turtle,
    /// data_turtle, projection_hash }; the hash covers every other member.
    /// </summary>
    public static JsonObject Create(JsonObject model, JsonObject instances, JsonObject? parent)
    {
        // The hash returned for the model is the value that instances must cite as model_hash.
        var modelHash = ModelPackage.Validate(model, parent);
        Require(instances["schema_version"]?.GetValue<string>() == "ralbevia.instances.v1" && instances["model_hash"]?.GetValue<string>() == modelHash &&
            instances["tenant_id"]?.GetValue<string>() == S(model, "tenant_id") && instances["project_id"]?.GetValue<string>() == S(model, "project_id"), "model_projection_scope");
        var elements = model["elements"]!.AsArray().Select(e => e!.AsObject()).ToArray();
        // Each kind is ordered by id with ordinal comparison, so constraint order never depends on
        // the input array.
        IEnumerable<JsonObject> Kind(string kind) => elements.Where(e => S(e, "kind") == kind).OrderBy(e => S(e, "id"), StringComparer.Ordinal);
        var types = Kind("ObjectType").Select(e => S(e, "id")).ToHashSet(StringComparer.Ordinal);
        var terms = new JsonObject();
        // The terms map sends each IRI back to its definition id, so validator results can be read
        // in model terms.
        foreach (var e in elements.OrderBy(e => S(e, "id"), StringComparer.Ordinal)) terms[Term(S(e, "id"))] = S(e, "id");
        foreach (var type in types.Order(StringComparer.Ordinal)) terms[Shape(type)] = type;

        var shapes = new StringBuilder(Prefixes);
        foreach (var type in types.Order(StringComparer.Ordinal))
        {
            // Closed shapes refuse any predicate the model does not define for the type.
            shapes.Append('<').Append(Shape(type)).Append("> a sh:NodeShape ;\n  sh:targetClass <").Append(Term(type))
                .Append("> ;\n  sh:closed true ;\n  sh:ignoredProperties ( rdf:type )");
            // Every property gets maxCount 1, so an object that holds two values for one property
            // fails.
            foreach (var property in Kind("PropertyDefinition").Where(p => S(p["config"]!, "object_type") == type))
            {
                var config = property["config"]!;
                shapes.Append(" ;\n  sh:property [ sh:path <").Append(Term(S(property, "id"))).Append("> ; sh:maxCount 1");
                // A required property also gets minCount 1, so an empty value array or an absent
                // property fails.
                if (config["required"]!.GetValue<bool>()) shapes.Append(" ; sh:minCount 1");
                // Text-typed values carry the same lexical rules as ModelPredicates.
                shapes.Append(S(config, "data_type") switch
                {
                    "boolean" => " ; sh:datatype xsd:boolean",
                    "integer" => " ; sh:datatype xsd:integer",
                    "string" => " ; sh:datatype xsd:string ; sh:maxLength 65536",
                    "enum" => " ; sh:datatype xsd:string ; sh:in ( " + string.Join(" ", config["enum_values"]!.AsArray().Select(v => Literal(v!.GetValue<string>(), "string"))) + " )",
                    "decimal_string" => " ; sh:datatype xsd:string ; sh:maxLength 128 ; sh:pattern " + Literal("^-?(0|[1-9][0-9]*)(\\.[0-9]+)?$", null),
                    "utc_datetime" => " ; sh:datatype xsd:string ; sh:maxLength 40 ; sh:pattern " + Literal("^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]{1,7})?Z$", null),
                    _ => throw new ContractException("model_projection_type")
                }).Append(" ]");
            }
            // When maximum is absent, no maxCount is written and the relationship is unbounded
            // above.
            foreach (var relationship in Kind("RelationshipType").Where(r => S(r["config"]!, "from_type") == type))
            {
                var config = relationship["config"]!;
                shapes.Append(" ;\n  sh:property [ sh:path <").Append(Term(S(relationship, "id"))).Append("> ; sh:nodeKind sh:IRI ; sh:class <")
                    .Append(Term(S(config, "to_type"))).Append("> ; sh:minCount ").Append(config["minimum"]!.GetValue<int>().ToString(CultureInfo.InvariantCulture));
                if (config["maximum"] is not null) shapes.Append(" ; sh:maxCount ").Append(config["maximum"]!.GetValue<int>().ToString(CultureInfo.InvariantCulture));
                shapes.Append(" ]");
            }
            // If a type has no states, the state path is never declared, and the closed shape
            // refuses any state an object carries.
            var states = Kind("StateDefinition").Where(s => S(s["config"]!, "object_type") == type).Select(s => "<" + Term(S(s, "id")) + ">").ToArray();
            if (states.Length != 0) shapes.Append(" ;\n  sh:property [ sh:path ").Append(StatePath).Append(" ; sh:maxCount 1 ; sh:in ( ").Append(string.Join(" ", states)).Append(" ) ]");
            shapes.Append(" .\n");
        }

        var data = new StringBuilder(Prefixes);
        var objects = new JsonObject();
        var ids = new HashSet<Guid>();
        Require(instances["objects"] is JsonArray);
        foreach (var item in instances["objects"]!.AsArray())
        {
            // Each object needs a D-form, non-empty GUID string that no earlier object used, a
            // known type, and both properties and relationships as JSON objects.
            Require(item is JsonObject && item["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var idText) &&
                Guid.TryParseExact(idText, "D", out var id) && id != Guid.Empty && ids.Add(id) && item["type"] is JsonValue typeValue &&
                typeValue.TryGetValue<string>(out var type) && types.Contains(type) && item["properties"] is JsonObject && item["relationships"] is JsonObject);
            // The subject IRI uses Guid's own formatting, while objects keeps the id text exactly
            // as given.
            var subject = Object(Guid.Parse(S(item!, "id")));
            objects[subject] = S(item!, "id");
            data.Append('<').Append(subject).Append("> a <").Append(Term(S(item!, "type"))).Append('>');
            // Property names are not checked against the model here; the closed shape rejects
            // names it does not declare.
            foreach (var (property, values) in item!["properties"]!.AsObject().OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Each property's values must form an array, and an empty array emits no triple.
                Require(values is JsonArray);
                foreach (var value in values!.AsArray())
                    data.Append(" ;\n  <").Append(Term(property)).Append("> ").Append(Value(value));
            }
            foreach (var (relationship, targets) in item["relationships"]!.AsObject().OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                Require(targets is JsonArray);
                foreach (var target in targets!.AsArray())
                {
                    // The target need not appear among the objects. If it doesn't, it has no type
                    // triple in the data graph, so the sh:class check on that relationship fails.
                    Require(target is JsonValue t && t.TryGetValue<string>(out var text) && Guid.TryParseExact(text, "D", out _));
                    data.Append(" ;\n  <").Append(Term(relationship)).Append("> <").Append(Object(Guid.Parse(target!.GetValue<string>()))).Append('>');
                }
            }
            // A state that is absent or JSON null adds no triple, and any value other than a
            // string is refused.
            if (item["state"] is JsonValue state)
            {
                Require(state.TryGetValue<string>(out var stateId));
                data.Append(" ;\n  ").Append(StatePath).Append(" <").Append(Term(stateId!)).Append('>');
            }
            else Require(item["state"] is null);
            data.Append(" .\n");
        }

        var envelope = new JsonObject
        {
            ["protocol"] = Version,
            ["manifest"] = new JsonObject { ["model_hash"] = modelHash, ["instances_hash"] = CanonicalJson.Hash(instances), ["projection_version"] = Version, ["object_count"] = ids.Count },
            ["coverage"] = new JsonArray("closed_object_shapes", "property_datatypes", "property_enum_values", "property_required", "property_single_value",
                "property_text_patterns", "relationship_cardinality", "relationship_targets", "state_membership"),
            ["not_checked"] = new JsonArray("action_preconditions", "integer_range", "permissions", "rules", "transitions"),
            ["objects"] = objects, ["terms"] = terms, ["shapes_turtle"] = shapes.ToString(), ["data_turtle"] = data.ToString()
        };
        // The hash is taken before projection_hash is added, so it covers every other member of
        // the envelope.
        envelope["projection_hash"] = CanonicalJson.Hash(envelope);
        return envelope;
    }

    /// <summary>
    /// A JSON scalar as a typed literal: strings as xsd:string, whole numbers as xsd:integer, other
    /// numbers as xsd:decimal or xsd:double, booleans as xsd:boolean. A wrong type then fails the datatype check.
    /// </summary>
    private static string Value(JsonNode? value)
    {
        // A null or a nested array or object inside a value list is refused with
        // model_projection_instances.
        Require(value is JsonValue);
        return value!.GetValueKind() switch
        {
            JsonValueKind.String => Literal(value.GetValue<string>(), "string"),
            JsonValueKind.True or JsonValueKind.False => Literal(value.GetValueKind() == JsonValueKind.True ? "true" : "false", "boolean"),
            JsonValueKind.Number => Encoding.UTF8.GetString(CanonicalJson.Encode(value)) is var number
                ? Literal(number, number.Contains('e') ? "double" : number.Contains('.') ? "decimal" : "integer") : "",
            _ => throw new ContractException("model_projection_instances")
        };
    }

    private static string Literal(string text, string? datatype)
    {
        var result = new StringBuilder("\"");
        foreach (var c in text)
            result.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                _ when char.IsControl(c) => "\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture),
                _ => c.ToString()
            });
        result.Append('"');
        // A null datatype leaves a plain literal, which is how the sh:pattern regexes are written.
        if (datatype is not null) result.Append("^^xsd:").Append(datatype);
        return result.ToString();
    }
}
