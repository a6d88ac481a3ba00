/*
 * Runs a suite of declared fixture cases against the Rule elements of a model package and builds a
 * test report. The package, the optional parent and the suite are copied first. The package is
 * validated to obtain its model hash, and the suite's keys, version, tenant and project scope and
 * model hash are checked against it. Each case's observation is then evaluated with
 * ModelPredicates.EvaluateValidated and the returned result is compared with the expected outcome.
 * The outcomes produced for each rule are collected, so that a second pass can report any rule
 * that never yielded TRUE, FALSE or UNKNOWN.
 */
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
public static class ModelRuleTests
{
    public const string Version = "ralbevia.rule-tests.v1";
    /// <summary>
    /// Throws a ContractException carrying the given code when the condition is false, and
    /// otherwise does nothing.
    /// </summary>
    private static void Require(bool value, string code = "rule_tests_schema")
    {
        if (!value)
        {
            throw new ContractException(code);
        }
    }
    public static JsonObject Run(JsonObject package, JsonObject suite, JsonObject? parent = null)
    {
        // validate deep copies so callers keep ownership.
        package = ModelPackage.Parse(package.ToJsonString());
        parent = parent is null ? null : ModelPackage.Parse(parent.ToJsonString());
        suite = ModelPackage.Parse(suite.ToJsonString());
        var modelHash = ModelPackage.Validate(package, parent);
        // Only v3 packages are accepted. The check runs after Validate, so a malformed package
        // fails with Validate's error first.
        Require(package["schema_version"]!.ToString() == "ralbevia.model.v3", "model_predicate_required");
        // SetEquals requires exactly these five keys, so a missing key or an extra key both fail.
        Require(suite
            .Select(p => p.Key)
            .ToHashSet(StringComparer.Ordinal)
            .SetEquals(new[] { "schema_version", "tenant_id", "project_id", "model_hash", "cases" }), "rule_tests_schema");
        Require(suite["schema_version"]?.ToString() == Version, "rule_tests_schema");
        foreach (var key in new[] { "tenant_id", "project_id" })
        {
            // Both sides are compared as parsed Guids, so two ids with differently formatted text
            // still match when their values are equal.
            Require(Guid.TryParse(suite[key]?.ToString(), out var actual) &&
                actual == Guid.Parse(package[key]!.GetValue<string>()), "rule_tests_scope");
        }
        Require(suite["model_hash"]?.ToString() == modelHash, "rule_tests_model_hash");
        // An empty cases array is rejected, and so is one with more than 1000 entries.
        Require(suite["cases"] is JsonArray { Count: > 0 and <= 1000 }, "rule_tests_schema");
        var rules = package["elements"]!.AsArray()
            .Where(e => e!["kind"]!.ToString() == "Rule")
            .Select(e => e!["id"]!.GetValue<string>())
            .ToHashSet(StringComparer.Ordinal);
        // Every Rule id starts with an empty set, so a rule that no case targets later produces
        // three coverage gaps.
        var outcomes = rules.ToDictionary(id => id, _ => new HashSet<string>(StringComparer.Ordinal));
        var caseIds = new HashSet<string>(StringComparer.Ordinal);
        var results = new JsonArray();
        var failures = 0;
        foreach (var raw in suite["cases"]!.AsArray())
        {
            Require(raw is JsonObject && raw.AsObject().Select(p => p.Key)
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(new[] { "id", "rule_id", "observation", "expected" }), "rule_tests_schema");
            // Add returns false for an id that was already seen, which makes duplicate case ids
            // fail. Ids must also be non-blank and at most 128 characters.
            Require(raw!["id"] is JsonValue idNode && idNode.TryGetValue<string>(out var id) &&
                !string.IsNullOrWhiteSpace(id) && id.Length <= 128 && caseIds.Add(id), "rule_tests_schema");
            Require(raw["rule_id"] is JsonValue ruleNode && ruleNode.TryGetValue<string>(out var ruleId) &&
                rules.Contains(ruleId), "rule_tests_reference");
            var caseRuleId = raw["rule_id"]!.GetValue<string>();
            Require(raw["observation"] is JsonObject, "rule_tests_schema");
            Require(raw["expected"]?.ToString() is "TRUE" or "FALSE" or "UNKNOWN", "rule_tests_schema");
            var actual = ModelPredicates.EvaluateValidated(package, caseRuleId,
                raw["observation"]!.AsObject(), modelHash);
            var actualOutcome = actual["result"]!.GetValue<string>();
            var pass = actualOutcome == raw["expected"]!.ToString();
            if (!pass)
            {
                failures++;
            }
            // The actual outcome is recorded, not the expected one, so a failing case still counts
            // toward coverage of whatever outcome it produced.
            _ = outcomes[caseRuleId].Add(actualOutcome);
            results.Add(new JsonObject
            {
                ["case_id"] = raw["id"]!.DeepClone(),
                ["rule_id"] = caseRuleId,
                ["expected"] = raw["expected"]!.DeepClone(),
                ["actual"] = actual,
                ["test_status"] = pass ? "PASS" : "FAIL"
            });
        }
        // every rule's decision outcomes are checked for coverage.
        var gaps = new JsonArray();
        // Ordinal ordering of rule ids keeps the gap list in the same order on every run.
        foreach (var coverage in outcomes.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            foreach (var required in new[] { "TRUE", "FALSE", "UNKNOWN" })
            {
                if (!coverage.Value.Contains(required))
                {
                    gaps.Add(new JsonObject { ["rule_id"] = coverage.Key, ["missing_outcome"] = required });
                }
            }
        }
        var report = new JsonObject
        {
            ["protocol"] = Version,
            ["model_hash"] = modelHash,
            ["suite_hash"] = CanonicalJson.Hash(suite),
            ["evaluator_version"] = "ralbevia.predicate.v1"
        };
        // Failures take precedence over gaps. For example, 0 failures with 2 gaps gives
        // INCOMPLETE, while 1 failure gives FAIL whatever the coverage.
        report["status"] = failures > 0 ? "FAIL" : gaps.Count > 0 ? "INCOMPLETE" : "PASS";
        report["test_status"] = failures == 0 ? "PASS" : "FAIL";
        report["coverage_status"] = gaps.Count == 0 ? "COMPLETE" : "INCOMPLETE";
        report["coverage_gaps"] = gaps;
        report["results"] = results;
        report["test_scope"] = "DECLARED_FIXTURES";
        report["semantic_approval"] = "NOT_RUN";
        report["action_execution"] = "NOT_RUN";
        report["eligible_for_publication"] = false;
        // A report whose canonical encoding is longer than 4,194,304 (4 × 1,048,576) is rejected
        // instead of returned.
        Require(CanonicalJson.Encode(report).Length <= 4 * 1_048_576, "rule_tests_size");
        return report;
    }
}
