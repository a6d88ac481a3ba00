/*
 * Runs a suite of declared action test cases against a prepared model package and builds a report
 * of results, coverage gaps and requirement traceability. Run first prepares the package through
 * ModelActionPreflight, checks that the suite's shape, scope and model hash match that plan, then
 * evaluates each case with ModelActionPreflight.Evaluate and compares the observed outcome with
 * the case's expected object. Each case adds coverage labels to its test, and those labels are
 * then checked against the labels each test's action could produce. Any failed Require check stops
 * the whole run rather than producing a partial report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Json.Schema;
namespace Ralbevia.Foundation;
public static class ModelActionTests
{
    /// <summary>
    /// Protocol identifier that the suite's schema_version must equal and that the report echoes.
    /// </summary>
    public const string Version = "ralbevia.action-tests.v1";
    public static JsonObject Run(JsonObject package, JsonObject suite, JsonObject? parent = null)
    {
        var plan = ModelActionPreflight.Prepare(package, parent);
        // Re-parses the suite from its JSON text, so every later read and the suite hash use the
        // object Parse returns rather than the caller's node.
        suite = ModelPackage.Parse(suite.ToJsonString());
        // The suite must have exactly these five keys, with no extras and none missing.
        ModelActionPreflight.Require(suite.Select(p => p.Key).ToHashSet(StringComparer.Ordinal)
            .SetEquals(["schema_version", "tenant_id", "project_id", "model_hash", "cases"]), "action_test_schema");
        ModelActionPreflight.Require(suite["schema_version"]?.ToString() == Version, "action_test_schema");
        // Both scope ids must parse as GUIDs equal to the package's own, so a suite written for
        // another tenant or project is refused.
        foreach (var k in new[] { "tenant_id", "project_id" })
            ModelActionPreflight.Require(Guid.TryParse(suite[k]?.ToString(), out var g) && g == Guid.Parse(ModelActionPreflight.S(plan.Package, k)), "action_test_scope");
        ModelActionPreflight.Require(suite["model_hash"]?.ToString() == plan.Hash, "action_test_model_hash");
        // Case count must be from 1 to 1000, so an empty suite is refused.
        ModelActionPreflight.Require(suite["cases"] is JsonArray sa && sa.Count is > 0 and <= 1000, "action_test_schema");
        // Only TestDefinition elements whose config test_kind is "action" take part, keyed by
        // their id.
        var tests = plan.Elements.Values.Where(e => ModelActionPreflight.S(e, "kind") == "TestDefinition" && ModelActionPreflight.S(e["config"], "test_kind") == "action").ToDictionary(e => ModelActionPreflight.S(e, "id"), e => e, StringComparer.Ordinal);
        // Coverage labels collected per test, starting empty, so a test with no cases reports
        // every applicable label as a gap.
        var covered = tests.Keys.ToDictionary(id => id, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var results = new JsonArray();
        // Running encoded size of the results, checked against the same cap as the final report.
        var fail = 0; var total = 1024;
        foreach (var input in suite["cases"]!.AsArray())
        {
            ModelActionPreflight.Require(input is JsonObject o && o.Select(p => p.Key).ToHashSet(StringComparer.Ordinal)
                .SetEquals(["id", "test_id", "actor_kind", "roles", "agent_id", "observation", "input", "output", "expected"]), "action_test_schema");
            // ids.Add sits inside the check, so a repeated case id fails the run.
            ModelActionPreflight.Require(input["id"] is JsonValue jv && jv.TryGetValue<string>(out var caseId) && !string.IsNullOrWhiteSpace(caseId) && caseId.Length <= 128 && ids.Add(caseId), "action_test_schema");
            ModelActionPreflight.Require(input["test_id"] is JsonValue tv && tv.TryGetValue<string>(out var tid) && tests.ContainsKey(tid), "action_test_reference");
            var test = tests[ModelActionPreflight.S(input,"test_id")]; var tc = test["config"]!;
            var actionConfig = plan.Elements[ModelActionPreflight.S(tc,"target")]["config"]!;
            // The preflight request takes process and action from the test config and the
            // caller-side fields from the case.
            var pre = new JsonObject { ["process_id"] = tc["process"]!.DeepClone(), ["action_id"] = tc["target"]!.DeepClone() };
            foreach (var k in new[] { "actor_kind","roles","agent_id","observation","input" }) pre[k] = input[k]?.DeepClone();
            var actual = ModelActionPreflight.Evaluate(plan, pre); var outcome = ModelActionPreflight.S(actual,"outcome");
            var outStatus = "NOT_RUN";
            // A case may supply output only when the action is READY; output on DENIED or UNKNOWN
            // is refused.
            ModelActionPreflight.Require(outcome == "READY" || input["output"] is null, "action_test_output_unexpected");
            // Output is checked against the action's output_schema; with no output the status
            // stays NOT_RUN.
            if (input["output"] is not null) outStatus = plan.Schemas[ModelActionPreflight.S(actionConfig,"output_schema")].Evaluate(input["output"]).IsValid ? "PASS" : "FAIL";
            var observed = new JsonObject { ["outcome"] = outcome, ["reasons"] = actual["reasons"]!.DeepClone(), ["transition_id"] = actual["transition_id"]?.DeepClone(), ["output_status"] = outStatus };
            // The expected object is validated only after evaluation, and it must carry exactly
            // the four observed keys.
            ModelActionPreflight.Require(input["expected"] is JsonObject ex && ex.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["outcome","reasons","transition_id","output_status"]), "action_test_schema");
            var eo = input["expected"]!["outcome"]?.ToString(); ModelActionPreflight.Require(eo is "READY" or "DENIED" or "UNKNOWN" && input["expected"]!["output_status"]?.ToString() is "PASS" or "FAIL" or "NOT_RUN", "action_test_schema");
            var er = input["expected"]!["reasons"] as JsonArray; ModelActionPreflight.Require(er is not null && er.Count <= 32 && er.All(n => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length is > 0 and <= 128), "action_test_schema");
            if (input["expected"]!["transition_id"] is not null) ModelActionPreflight.Require(input["expected"]!["transition_id"] is JsonValue tv2 && tv2.TryGetValue<string>(out var tr) && tr.Length <= 128, "action_test_schema");
            // A case passes only when the canonical hash of the observed object equals that of the
            // expected one, so every field, including reasons and transition_id, must match.
            var pass = CanonicalJson.Hash(observed) == CanonicalJson.Hash(input["expected"]!); if (!pass) fail++;
            var clabels = covered[ModelActionPreflight.S(test,"id")];
            var reasons = ModelActionPreflight.Strings(actual["reasons"]).ToHashSet(StringComparer.Ordinal);
            if (outcome == "READY")
            {
                // A valid READY output credits the transition taken and either the human path or
                // the specific agent.
                if (outStatus == "PASS") { clabels.Add("ready_valid_output"); clabels.Add("transition:" + ModelActionPreflight.S(actual,"transition_id")); clabels.Add(ModelActionPreflight.S(pre,"actor_kind") == "HUMAN" ? "ready_human" : "ready_agent:" + ModelActionPreflight.S(pre,"agent_id")); }
                if (outStatus == "FAIL") clabels.Add("output_invalid");
            }
            // A denial label counts only when it is the sole reason, e.g. reasons {role_denied,
            // input_invalid} adds neither label.
            foreach (var r in new[] { "role_denied", "input_invalid", "object_type_denied", "state_unknown", "agent_denied", "rule_false" }) if (reasons.SetEquals([r])) clabels.Add(r);
            // rule_unknown counts when the outcome is UNKNOWN and the reasons hold rule_unknown
            // and at most object_missing besides.
            if (outcome == "UNKNOWN" && reasons.Contains("rule_unknown") && reasons.IsSubsetOf(["rule_unknown", "object_missing"])) clabels.Add("rule_unknown");
            var result = new JsonObject { ["case_id"] = input["id"]!.DeepClone(), ["test_id"] = ModelActionPreflight.S(test,"id"), ["action_id"] = tc["target"]!.DeepClone(), ["expected"] = input["expected"]!.DeepClone(), ["actual"] = observed, ["preflight"] = actual, ["test_status"] = pass ? "PASS" : "FAIL" };
            // Each result adds its encoded length; once the running total passes 4194304 the run
            // fails.
            total += CanonicalJson.Encode(result).Length; ModelActionPreflight.Require(total <= 4194304, "action_tests_size"); results.Add(result);
        }
        var gaps = new JsonArray();
        foreach (var test in tests.Values.OrderBy(t => ModelActionPreflight.S(t,"id"), StringComparer.Ordinal))
        {
            var tc = test["config"]!; var processConfig = plan.Elements[ModelActionPreflight.S(tc,"process")]["config"]!; var actionConfig = plan.Elements[ModelActionPreflight.S(tc,"target")]["config"]!;
            // Labels every action test can reach; the rest are added below only when the model
            // makes them possible.
            var applicable = new HashSet<string>(["ready_valid_output", "ready_human", "role_denied", "input_invalid", "object_type_denied", "state_unknown", "output_invalid"], StringComparer.Ordinal);
            // Transitions of the test's process that use the test's target action.
            var transitions = ModelActionPreflight.Strings(processConfig["transitions"]).Select(t => plan.Elements[t]).Where(t => ModelActionPreflight.S(t["config"], "action") == ModelActionPreflight.S(tc,"target")).ToArray();
            foreach (var t in transitions) applicable.Add("transition:" + ModelActionPreflight.S(t,"id"));
            // Rule outcomes apply only when the action or one of its transitions declares rules.
            if (ModelActionPreflight.Strings(actionConfig["precondition_rules"]).Length > 0 || transitions.Any(t => ModelActionPreflight.Strings(t["config"]!["rules"]).Length > 0)) { applicable.Add("rule_false"); applicable.Add("rule_unknown"); }
            // Each process agent allowed to run the action adds its own ready label and makes
            // agent_denied applicable.
            foreach (var a in ModelActionPreflight.Strings(processConfig["agents"]).Where(a => ModelActionPreflight.Strings(plan.Elements[a]["config"]!["actions"]).Contains(ModelActionPreflight.S(tc,"target"), StringComparer.Ordinal))) { applicable.Add("ready_agent:" + a); applicable.Add("agent_denied"); }
            // One gap per applicable label never covered, in ordinal order for a stable report.
            foreach (var missing in applicable.Except(covered[ModelActionPreflight.S(test,"id")], StringComparer.Ordinal).Order(StringComparer.Ordinal)) gaps.Add(new JsonObject { ["test_id"] = ModelActionPreflight.S(test,"id"), ["action_id"] = tc["target"]!.DeepClone(), ["missing"] = missing });
        }
        // Actions that no test targets produce a gap with a null test_id.
        foreach (var id in plan.Elements.Values.Where(e => ModelActionPreflight.S(e,"kind") == "ActionDefinition").Select(e => ModelActionPreflight.S(e,"id")).Order(StringComparer.Ordinal))
            if (!tests.Values.Any(t => ModelActionPreflight.S(t["config"], "target") == id)) gaps.Add(new JsonObject { ["test_id"] = null, ["action_id"] = id, ["missing"] = "test_definition" });
        // Traceability lists, per test, the requirements whose config names that test.
        var traceability = new JsonArray(tests.Values.OrderBy(t => ModelActionPreflight.S(t,"id"), StringComparer.Ordinal).Select(t => (JsonNode)new JsonObject { ["test_id"] = ModelActionPreflight.S(t,"id"), ["action_id"] = t["config"]!["target"]!.DeepClone(), ["requirement_ids"] = ModelActionPreflight.Array(plan.Elements.Values.Where(r => ModelActionPreflight.S(r,"kind") == "RequirementDefinition" && ModelActionPreflight.Strings(r["config"]!["tests"]).Contains(ModelActionPreflight.S(t,"id"), StringComparer.Ordinal)).Select(r => ModelActionPreflight.S(r,"id"))) }).ToArray());
        var report = new JsonObject { ["protocol"] = Version, ["evaluator_version"] = "ralbevia.action.preflight.v1", ["model_hash"] = plan.Hash, ["suite_hash"] = CanonicalJson.Hash(suite) };
        // Failures outrank coverage gaps: any failed case makes the status FAIL even when coverage
        // is also incomplete.
        report["status"] = fail > 0 ? "FAIL" : gaps.Count > 0 ? "INCOMPLETE" : "PASS";
        report["test_status"] = fail == 0 ? "PASS" : "FAIL"; report["coverage_status"] = gaps.Count == 0 ? "COMPLETE" : "INCOMPLETE";
        report["coverage_gaps"] = gaps; report["traceability"] = traceability; report["results"] = results;
        // Fixed markers record that only the declared fixtures were checked and that the report is
        // not eligible for publication.
        report["test_scope"] = "DECLARED_FIXTURES"; report["external_execution"] = "NOT_RUN"; report["intent_approval"] = "NOT_RUN"; report["eligible_for_publication"] = false;
        // The whole report is held to the same size cap as the results.
        ModelActionPreflight.Require(CanonicalJson.Encode(report).Length <= 4194304, "action_tests_size"); return report;
    }
}
