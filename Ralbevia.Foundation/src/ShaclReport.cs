/*
 * Checks a SHACL validation report against the envelope it belongs to, and returns a deep copy
 * only if every check passes. Any failed check, or a missing or mistyped field that makes the JSON
 * accessors throw, ends as a ContractException with code shacl_report_invalid.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class ShaclReport
{
    private static void Require(bool value)
    {
        if (!value) throw new ContractException("shacl_report_invalid");
    }
    public static JsonObject Bind(JsonObject envelope, JsonObject report)
    {
        try
        {
            // The report must have exactly these keys, with none missing and none extra.
            Require(report.Select(p => p.Key).ToHashSet().SetEquals([
                "protocol","projection_hash","model_hash","instances_hash","projection_version","validator",
                "validator_version","status","conforms","result_count","results","results_truncated","coverage",
                "not_checked","eligible_for_publication"]));
            // Pins the protocol and validator identity, and ties the report to the envelope's
            // projection hash.
            Require(report["protocol"]!.GetValue<string>() == "ralbevia.shacl-report.v1" &&
                report["validator"]!.GetValue<string>() == "pyshacl" &&
                report["validator_version"]!.GetValue<string>() == "0.40.1" &&
                JsonNode.DeepEquals(report["projection_hash"], envelope["projection_hash"]));
            // These three fields must match the envelope's manifest, while coverage and
            // not_checked must match top-level envelope fields.
            foreach (var field in new[] { "model_hash", "instances_hash", "projection_version" })
                Require(JsonNode.DeepEquals(report[field], envelope["manifest"]![field]));
            foreach (var field in new[] { "coverage", "not_checked" })
                Require(JsonNode.DeepEquals(report[field], envelope[field]));
            // The report itself must not mark publication as eligible.
            Require(!report["eligible_for_publication"]!.GetValue<bool>());
            var conforms = report["conforms"]!.GetValue<bool>();
            var count = report["result_count"]!.GetValue<long>();
            // Conforming means count 0 with PASS, and otherwise count above 0 with FAIL.
            Require(count >= 0 && (conforms ? count == 0 : count > 0) &&
                report["status"]!.GetValue<string>() == (conforms ? "PASS" : "FAIL"));
            var results = report["results"]!.AsArray();
            // At most 200 results are carried: a count of 250 needs 200 entries and truncated
            // true, while a count of 7 needs 7 entries and false.
            Require(results.Count == Math.Min(count, 200) && report["results_truncated"]!.GetValue<bool>() == count > 200);
            // Results may only reference identifiers found among the values of the envelope's
            // objects and terms, compared ordinally.
            var objects = envelope["objects"]!.AsObject().Select(p => p.Value!.GetValue<string>())
                .ToHashSet(StringComparer.Ordinal);
            var definitions = envelope["terms"]!.AsObject().Select(p => p.Value!.GetValue<string>())
                .ToHashSet(StringComparer.Ordinal);
            var allowed = new HashSet<string>(["ClosedConstraintComponent","NodeKindConstraintComponent",
                "MinCountConstraintComponent","MaxCountConstraintComponent","DatatypeConstraintComponent",
                "InConstraintComponent","ClassConstraintComponent","PatternConstraintComponent",
                "MinLengthConstraintComponent","MaxLengthConstraintComponent"], StringComparer.Ordinal);
            foreach (var item in results)
            {
                Require(item!.AsObject().Select(p => p.Key).ToHashSet().SetEquals([
                    "object_id", "definition_id", "constraint"]));
                Require(item!["object_id"] is not null && objects.Contains(item["object_id"]!.GetValue<string>()));
                // A null definition_id is allowed, and otherwise it must be a known term.
                Require(item!["definition_id"] is null ||
                    definitions.Contains(item["definition_id"]!.GetValue<string>()));
                Require(allowed.Contains(item!["constraint"]!.GetValue<string>()));
            }
            // Returns a detached copy, so later edits do not reach the caller's report.
            return (JsonObject)report.DeepClone();
        }
        catch (ContractException) { throw; }
        catch (Exception ex) when (
            ex is InvalidOperationException or NullReferenceException or ArgumentException or FormatException)
        {
            throw new ContractException("shacl_report_invalid");
        }
    }
}
