/*
 * Exercises the model package contract end to end: parsing and validating packages of each schema,
 * comparing a successor with its parent, evaluating rule predicates and value schemas, action
 * preflight, and the rule, action and competency suites run against a package. Packages,
 * successors, observations and suites come from ModelFixture, and Code returns the refusal code a
 * call throws. Tests edit these JsonObjects in place and then check either a named report field or
 * a refusal code, so each assertion pins one rule. Suites are built from the package they run
 * against, and changing their model_hash makes a run refuse.
 */
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

/// <summary>
/// Every test calls Package for its own packages, and the local Refused helper calls it again for
/// each case, so only one edit is checked at a time.
/// </summary>
public sealed class ModelPackageTests
{
    /// <summary>
    /// Looks up the single element whose id matches; Single throws when the id is absent or
    /// repeated, so a fixture change fails here rather than in a later assertion. The node returned
    /// is part of the package, so writing to it changes the package itself.
    /// </summary>
    static JsonObject Element(JsonObject package, string id) =>
        package["elements"]!.AsArray().Single(e => e!["id"]!.GetValue<string>() == id)!.AsObject();

    /// <summary>
    /// Builds a preflight request for order.approve in proc.order by a HUMAN actor with no agent
    /// and empty input; calling it with no roles yields an empty roles array, which the preflight
    /// test uses to get role_denied.
    /// </summary>
    static JsonObject Request(JsonObject observation, params string[] roles) => new()
    {
        ["process_id"] = "proc.order", ["action_id"] = "order.approve", ["actor_kind"] = "HUMAN",
        ["roles"] = new JsonArray([.. roles.Select(r => (JsonNode)r)]), ["agent_id"] = null, ["observation"] = observation, ["input"] = new JsonObject()
    };

    /// <summary>
    /// Validate returns the canonical hash of a package it accepts, which is how the successful
    /// cases are checked.
    /// </summary>
    [Fact]
    public void PackagesOfEverySchemaValidateAndASuccessorComparesWithItsParent()
    {
        foreach (var schema in new[] { 1, 2, 3 })
        {
            // The fixture package is serialized and parsed back, so the checks run on what Parse
            // produces from text.
            var parsed = ModelPackage.Parse(Package(schema).ToJsonString());
            Assert.Equal(CanonicalJson.Hash(parsed), ModelPackage.Validate(parsed));
        }
        var parent = Package();
        // A successor validates only when its parent is passed as well; without the parent the
        // refusal is model_parent_required.
        var next = Successor(parent);
        Assert.Equal(CanonicalJson.Hash(next), ModelPackage.Validate(next, parent));

        // Compare takes the new package first and the parent second.
        var report = ModelCompatibility.Compare(next, parent);
        // The label change needs only a PATCH bump while the successor declares MINOR, and the
        // policy still passes, so declaring more than the required bump is accepted.
        Assert.Equal(("COMPARED", "PATCH", "MINOR", "PASS", "1.0.1"),
            (report["comparison_status"]!.GetValue<string>(), report["required_bump"]!.GetValue<string>(), report["declared_bump"]!.GetValue<string>(),
             report["version_policy_status"]!.GetValue<string>(), report["minimum_version"]!.GetValue<string>()));
        // Exactly one change is reported: element Order, with the changed field given as the path
        // /label_hr.
        var change = Assert.Single(report["changes"]!.AsArray());
        Assert.Equal(("Order", "display_label_changed", "/label_hr"), (change!["id"]!.GetValue<string>(), change["reason"]!.GetValue<string>(), change["fields"]![0]!.GetValue<string>()));
        Assert.Contains("Order", report["impact_ids"]!["data"]!.AsArray().Select(n => n!.GetValue<string>()));
        // report_hash is the canonical hash of the report without that field; the report is cloned
        // first so removing the field leaves the returned report intact.
        var unhashed = (JsonObject)report.DeepClone();
        unhashed.Remove("report_hash");
        Assert.Equal(CanonicalJson.Hash(unhashed), report["report_hash"]!.GetValue<string>());
        // A changed rule is a contract change, so the same minor bump no longer satisfies the policy.
        var changed = Successor(parent);
        // A second successor is built so the package already compared keeps its single change.
        Element(changed, "Order.rule.versioned")["config"]!["predicate"]!["value"] = 2;
        var major = ModelCompatibility.Compare(changed, parent);
        Assert.Equal(("MAJOR", "FAIL"), (major["required_bump"]!.GetValue<string>(), major["version_policy_status"]!.GetValue<string>()));
    }

    /// <summary>
    /// Each refusal is checked by its code, so a call refused under a different rule fails the test
    /// even though it throws.
    /// </summary>
    [Fact]
    public void PackageRefusalsNameTheirRule()
    {
        var parent = Package();
        // A successor validated without any parent.
        Assert.Equal("model_parent_required", Code(() => ModelPackage.Validate(Successor(parent))));
        // The default package validates without a parent, and giving it one is refused.
        Assert.Equal("model_unexpected_parent", Code(() => ModelPackage.Validate(parent, parent)));
        // The supplied parent is a different package, built at version 1.0.5, so the successor's
        // parent hash check fails.
        Assert.Equal("model_parent_hash", Code(() => ModelPackage.Validate(Successor(parent), Package(version: "1.0.5"))));
        // A successor declaring version 1.0.0 is refused against this parent by the version check.
        Assert.Equal("model_parent_version", Code(() => ModelPackage.Validate(Successor(parent, "1.0.0"), parent)));
        // Only the schema version is changed, to v2, so the refusal comes from comparing schemas
        // with the parent.
        var downgrade = Successor(parent);
        downgrade["schema_version"] = "ralbevia.model.v2";
        Assert.Equal("model_schema_downgrade", Code(() => ModelPackage.Validate(downgrade, parent)));

        // Applies one edit to a fresh package and validates it without a parent, expecting the
        // given code.
        void Refused(string code, Action<JsonObject> change)
        {
            var package = Package();
            change(package);
            Assert.Equal(code, Code(() => ModelPackage.Validate(package)));
        }
        // An unknown top-level property, an overwritten schema_version and an unknown key inside
        // an element's config are all reported as model_schema.
        Refused("model_schema", p => p["owner"] = "ana");
        Refused("model_schema", p => p["schema_version"] = "ralbevia.model.v1");
        Refused("model_schema", p => Element(p, "Order")["config"]!["extra"] = true);
        // Marking the versioned rule approved is refused under its own code rather than as a
        // schema error.
        Refused("model_rule_approval_requires_decision", p => Element(p, "Order.rule.versioned")["config"]!["approved"] = true);
        // A validity start written with a non-zero UTC offset is refused, even though it names a
        // real instant.
        Refused("model_validity", p => p["valid_from"] = "2025-01-01T02:00:00+02:00");
        // Pointing the approve transition at Order.CLOSED, a state the model does not declare, is
        // a reference error.
        Refused("model_reference", p => Element(p, "t.approve")["config"]!["to_state"] = "Order.CLOSED");
        // Starting the approve transition from Order.APPROVED, the state it leads to in the READY
        // case below, trips the terminal-transition rule.
        Refused("model_terminal_transition", p => Element(p, "t.approve")["config"]!["from_state"] = "Order.APPROVED");
        // Removing one competency question is enough to fail coverage.
        Refused("model_competency_coverage", p => p["competency_questions"]!.AsArray().RemoveAt(0));
        // A gt comparison of Order.status against the string value A is refused as an ordering
        // predicate error.
        Refused("model_predicate_order", p => Element(p, "Order.rule.versioned")["config"]!["predicate"] =
            JsonNode.Parse("""{"op":"gt","property":"Order.status","value":"A"}"""));
        // Opening the first value schema to additional properties is refused when the package is
        // validated.
        Refused("model_value_schema", p => p["schemas"]![0]!["content"]!["additionalProperties"] = true);
        // Parse checks size on the raw text: 1,048,577 blanks, one more than 1024 × 1024, are
        // refused as model_size rather than as invalid JSON.
        Assert.Equal("model_size", Code(() => ModelPackage.Parse(new string(' ', 1_048_577))));
    }

    /// <summary>
    /// Rule evaluation, rule suites and the first value schema of the default package.
    /// </summary>
    [Fact]
    public void RuleSuiteCoversEveryOutcomeAndValueSchemasBoundClaims()
    {
        var package = Package();
        // Version 2 in state DRAFT makes the rule TRUE, yet the verdict still reports
        // execution_authorized as false.
        var verdict = ModelPredicates.Evaluate(package, "Order.rule.versioned", Observation("Order.DRAFT", 2));
        Assert.Equal(("TRUE", false), (verdict["result"]!.GetValue<string>(), verdict["execution_authorized"]!.GetValue<bool>()));

        // Builds a case for the versioned rule with no state and the given properties JSON.
        JsonNode Case(string id, string properties, string expected) => new JsonObject
        {
            ["id"] = id, ["rule_id"] = "Order.rule.versioned", ["expected"] = expected,
            ["observation"] = new JsonObject { ["object_type"] = "Order", ["state"] = null, ["properties"] = JsonNode.Parse(properties) }
        };
        // One case per outcome: version 2 gives TRUE, 0 gives FALSE, and an empty property set
        // gives UNKNOWN because the rule's input is missing.
        var suite = Suite("ralbevia.rule-tests.v1", package, [Case("true", """{"Order.version":2}""", "TRUE"), Case("false", """{"Order.version":0}""", "FALSE"), Case("unknown", "{}", "UNKNOWN")]);
        var report = ModelRuleTests.Run(package, suite);
        Assert.Equal(("PASS", "COMPLETE"), (report["status"]!.GetValue<string>(), report["coverage_status"]!.GetValue<string>()));
        // The UNKNOWN result names Order.version as the input it lacked.
        Assert.Equal("Order.version", report["results"]![2]!["actual"]!["unknown_inputs"]![0]!.GetValue<string>());
        // Making the FALSE case expect TRUE fails the run, and dropping the UNKNOWN case leaves
        // that outcome uncovered, so status and coverage fail independently.
        suite["cases"]![1]!["expected"] = "TRUE";
        suite["cases"]!.AsArray().RemoveAt(2);
        report = ModelRuleTests.Run(package, suite);
        Assert.Equal(("FAIL", "INCOMPLETE", "UNKNOWN"), (report["status"]!.GetValue<string>(), report["coverage_status"]!.GetValue<string>(),
            report["coverage_gaps"]![0]!["missing_outcome"]!.GetValue<string>()));

        // The first schema requires a reason string: a short one passes, while an empty object,
        // null and a 201-character reason are refused.
        var reason = package["schemas"]![0]!["content"]!.AsObject();
        Assert.True(ModelValueSchema.Accepts(reason, JsonNode.Parse("""{"reason":"Provjera"}""")));
        Assert.False(ModelValueSchema.Accepts(reason, new JsonObject()));
        Assert.False(ModelValueSchema.Accepts(reason, null));
        Assert.False(ModelValueSchema.Accepts(reason, JsonNode.Parse($$"""{"reason":"{{new string('x', 201)}}"}""")));
    }

    /// <summary>
    /// Refusals from predicate evaluation, rule suites and value schema definitions.
    /// </summary>
    [Fact]
    public void PredicateRuleTestAndValueSchemaRefusals()
    {
        var package = Package();
        // With Package(2), evaluating the same rule is refused as model_predicate_required.
        Assert.Equal("model_predicate_required", Code(() => ModelPredicates.Evaluate(Package(2), "Order.rule.versioned", Observation("Order.DRAFT", 1))));
        // An observation in Order.CLOSED, which the model does not declare, is refused.
        Assert.Equal("model_predicate_observation", Code(() => ModelPredicates.Evaluate(package, "Order.rule.versioned", Observation("Order.CLOSED", 1))));
        // order.approve is an action id, not a rule id, so it is refused as a reference.
        Assert.Equal("model_predicate_reference", Code(() => ModelPredicates.Evaluate(package, "order.approve", Observation("Order.DRAFT", 1))));
        // A suite whose only case names a rule that does not exist.
        var suite = Suite("ralbevia.rule-tests.v1", package, [new JsonObject { ["id"] = "a", ["rule_id"] = "nope", ["observation"] = Observation("Order.DRAFT", 1), ["expected"] = "TRUE" }]);
        Assert.Equal("rule_tests_reference", Code(() => ModelRuleTests.Run(package, suite)));
        // With a wrong model hash the code changes to rule_tests_model_hash although the bad rule
        // reference remains, so the hash is checked first.
        suite["model_hash"] = new string('0', 64);
        Assert.Equal("rule_tests_model_hash", Code(() => ModelRuleTests.Run(package, suite)));
        // Each definition is refused on its own: an array-typed property, a maxLength of 2 with a
        // three-character enum value, a required name with no property, and a number-typed
        // property.
        foreach (var schema in new[]
        {
            """{"type":"object","properties":{"tags":{"type":"array","items":{"type":"string","maxLength":8}}},"required":[],"additionalProperties":false}""",
            """{"type":"object","properties":{"code":{"type":"string","maxLength":2,"enum":["ABC"]}},"required":[],"additionalProperties":false}""",
            """{"type":"object","properties":{},"required":["missing"],"additionalProperties":false}""",
            """{"type":"object","properties":{"n":{"type":"number"}},"required":[],"additionalProperties":false}""",
        })
            Assert.Equal("model_value_schema", Code(() => ModelValueSchema.ValidateDefinition(JsonNode.Parse(schema)!.AsObject())));
    }

    /// <summary>
    /// Preflight outcomes and the coverage report of an action test suite.
    /// </summary>
    [Fact]
    public void PreflightDecidesTheBranchAndActionSuitesReportCoverage()
    {
        var package = Package();
        // The baseline: version 2 in REVIEW_PENDING with role clerk is READY through t.approve to
        // Order.APPROVED, still without execution authorized.
        var ready = ModelActionPreflight.Evaluate(package, Request(Observation("Order.REVIEW_PENDING", 2), "clerk"));
        Assert.Equal(("READY", "t.approve", "Order.APPROVED", "clerk", false),
            (ready["outcome"]!.GetValue<string>(), ready["transition_id"]!.GetValue<string>(), ready["to_state"]!.GetValue<string>(),
             ready["candidate_roles"]![0]!.GetValue<string>(), ready["execution_authorized"]!.GetValue<bool>()));
        // Joins outcome and reasons into one string such as DENIED:rule_false, so each case is a
        // single comparison.
        string Outcome(JsonObject request) { var r = ModelActionPreflight.Evaluate(package, request); return r["outcome"] + ":" + string.Join(",", r["reasons"]!.AsArray().Select(n => n!.GetValue<string>())); }
        // Each of the next four requests changes one thing from the READY request (no state,
        // version 0, no roles, state DRAFT), and each yields exactly one reason.
        var unknownState = Observation("Order.REVIEW_PENDING", 2);
        unknownState["state"] = null;
        Assert.Equal("UNKNOWN:state_unknown", Outcome(Request(unknownState, "clerk")));
        Assert.Equal("DENIED:rule_false", Outcome(Request(Observation("Order.REVIEW_PENDING", 0), "clerk")));
        Assert.Equal("DENIED:role_denied", Outcome(Request(Observation("Order.REVIEW_PENDING", 2))));
        Assert.Equal("DENIED:state_denied", Outcome(Request(Observation("Order.DRAFT", 2), "clerk")));

        // Builds an action test case for test.approve in REVIEW_PENDING at version 2; output is
        // the produced output, or null when none is expected.
        JsonNode Case(string id, string[] roles, JsonNode? output, string expected) => new JsonObject
        {
            ["id"] = id, ["test_id"] = "test.approve", ["actor_kind"] = "HUMAN", ["roles"] = new JsonArray([.. roles.Select(r => (JsonNode)r)]),
            ["agent_id"] = null, ["observation"] = Observation("Order.REVIEW_PENDING", 2), ["input"] = new JsonObject(), ["output"] = output,
            ["expected"] = JsonNode.Parse(expected)
        };
        // The READY case carries output and expects PASS; the no-role case is DENIED, carries none
        // and expects NOT_RUN.
        var suite = Suite("ralbevia.action-tests.v1", package,
        [
            Case("ready", ["clerk"], JsonNode.Parse("""{"accepted":true}"""), """{"outcome":"READY","reasons":[],"transition_id":"t.approve","output_status":"PASS"}"""),
            Case("no-role", [], null, """{"outcome":"DENIED","reasons":["role_denied"],"transition_id":null,"output_status":"NOT_RUN"}"""),
        ]);
        // Both cases pass, but coverage gaps keep the suite INCOMPLETE and not eligible for
        // publication.
        var report = ModelActionTests.Run(package, suite);
        Assert.Equal(("PASS", "INCOMPLETE", false), (report["test_status"]!.GetValue<string>(), report["status"]!.GetValue<string>(), report["eligible_for_publication"]!.GetValue<bool>()));
        // Gaps flattened to action:missing strings.
        var gaps = report["coverage_gaps"]!.AsArray().Select(g => g!["action_id"] + ":" + g["missing"]).ToArray();
        // No case reaches input_invalid for order.approve, order.request_approval has no test
        // definition at all, and role_denied is not a gap because the no-role case covers it.
        Assert.Contains("order.approve:input_invalid", gaps);
        Assert.Contains("order.request_approval:test_definition", gaps);
        Assert.DoesNotContain("order.approve:role_denied", gaps);
        // Traceability links the test back to requirement req.order.
        Assert.Equal("req.order", report["traceability"]![0]!["requirement_ids"]![0]!.GetValue<string>());

        // Output on a case expected NOT_RUN is refused; naming an unknown test next is refused as
        // a reference.
        suite["cases"]![1]!["output"] = JsonNode.Parse("""{"accepted":true}""");
        Assert.Equal("action_test_output_unexpected", Code(() => ModelActionTests.Run(package, suite)));
        suite["cases"]![1]!["test_id"] = "test.other";
        Assert.Equal("action_test_reference", Code(() => ModelActionTests.Run(package, suite)));
        // Preflight reuses the action_test codes: an action the model lacks is a reference error,
        // and a request without input fails the schema check.
        var request = Request(Observation("Order.REVIEW_PENDING", 2), "clerk");
        request["action_id"] = "order.cancel";
        Assert.Equal("action_test_reference", Code(() => ModelActionPreflight.Evaluate(package, request)));
        request.Remove("input");
        Assert.Equal("action_test_schema", Code(() => ModelActionPreflight.Evaluate(package, request)));
    }

    /// <summary>
    /// Competency answers derived from a package, and suites built from them.
    /// </summary>
    [Fact]
    public void CompetencySuitesMatchTheDerivedAnswers()
    {
        // Schema 1 is paired with the v1 suite format and schema 3 with v2.
        foreach (var (schema, suiteVersion) in new[] { (1, "ralbevia.competency.v1"), (3, "ralbevia.competency.v2") })
        {
            var package = Package(schema);
            var answers = ModelCompetency.Answers(package);
            // Both packages yield 12 answers.
            Assert.Equal(12, answers["answers"]!.AsArray().Count);
            // Each derived answer is copied in as the expected one, so the suite matches by
            // construction; DeepClone is needed because a JsonNode can have only one parent.
            var suite = Suite(suiteVersion, package, [.. answers["answers"]!.AsArray().Select(a => (JsonNode)new JsonObject
                { ["question_id"] = a!["question_id"]!.DeepClone(), ["expected"] = a["answer"]!.DeepClone() })]);
            // The v2 suite also names its evaluator version.
            if (schema == 3) suite["evaluator_version"] = "ralbevia.competency.evaluator.v2";
            var report = ModelCompetency.Run(package, suite);
            // Rule evidence and execution blocks stay UNKNOWN without an evidence context.
            Assert.Equal(("PASS", "INCOMPLETE", 0), (report["test_status"]!.GetValue<string>(), report["status"]!.GetValue<string>(), report["failed_count"]!.GetValue<int>()));
            // Changing one expected unknown_reasons list is enough to fail the run.
            suite["cases"]![0]!["expected"]!["unknown_reasons"] = new JsonArray("changed");
            Assert.Equal("FAIL", ModelCompetency.Run(package, suite)["status"]!.GetValue<string>());
        }
        // In a schema 1 package the trigger_object answer is unknown, with reason
        // process_trigger_not_declared.
        var v1 = Package(1);
        var trigger = ModelCompetency.Answers(v1)["answers"]!.AsArray().Single(a => a!["category"]!.GetValue<string>() == "trigger_object")!;
        Assert.Equal("process_trigger_not_declared", trigger["answer"]!["unknown_reasons"]![0]!.GetValue<string>());
    }

    /// <summary>
    /// Refusal codes for competency suites and their validation references.
    /// </summary>
    [Fact]
    public void CompetencySuiteRefusals()
    {
        var package = Package();
        // Builds a suite matching the package's derived answers with the given suite and evaluator
        // versions, so each refusal below comes from the one field changed.
        JsonObject Suite2(string version, string evaluator)
        {
            var answers = ModelCompetency.Answers(package)["answers"]!.AsArray();
            var suite = Suite(version, package, [.. answers.Select(a => (JsonNode)new JsonObject { ["question_id"] = a!["question_id"]!.DeepClone(), ["expected"] = a["answer"]!.DeepClone() })]);
            suite["evaluator_version"] = evaluator;
            return suite;
        }
        // A v2 suite naming evaluator v3 is invalid, while a v3 suite with evaluator v3 is refused
        // because no context is supplied.
        Assert.Equal("competency_suite_invalid", Code(() => ModelCompetency.Run(package, Suite2("ralbevia.competency.v2", "ralbevia.competency.evaluator.v3"))));
        Assert.Equal("competency_context_required", Code(() => ModelCompetency.Run(package, Suite2("ralbevia.competency.v3", "ralbevia.competency.evaluator.v3"))));
        // A v1 suite without evaluator_version is refused; the x given to Suite2 is removed at
        // once.
        var v1 = Suite2("ralbevia.competency.v1", "x");
        v1.Remove("evaluator_version");
        Assert.Equal("competency_evaluator", Code(() => ModelCompetency.Run(package, v1)));
        // Dropping one case fails coverage.
        var missing = Suite2("ralbevia.competency.v2", "ralbevia.competency.evaluator.v2");
        missing["cases"]!.AsArray().RemoveAt(0);
        Assert.Equal("competency_coverage", Code(() => ModelCompetency.Run(package, missing)));
        // With the hash of another package the code becomes competency_model_hash even though the
        // case is still missing, so the hash is checked before coverage.
        missing["model_hash"] = Hash(Package(version: "1.0.1"));
        Assert.Equal("competency_model_hash", Code(() => ModelCompetency.Run(package, missing)));

        // For a v4 suite ValidationReferences returns the three run and review ids unchanged,
        // compared by canonical hash.
        var v4 = Suite2("ralbevia.competency.v4", "ralbevia.competency.evaluator.v4");
        var refs = new JsonObject { ["rule_run_id"] = Guid.NewGuid().ToString(), ["action_run_id"] = Guid.NewGuid().ToString(), ["semantic_review_id"] = Guid.NewGuid().ToString() };
        v4["validation_refs"] = refs.DeepClone();
        Assert.Equal(CanonicalJson.Hash(refs), CanonicalJson.Hash(ModelCompetency.ValidationReferences(v4)));
        // Guid.Empty in place of an id, or a removed id, makes the suite invalid.
        v4["validation_refs"]!["rule_run_id"] = Guid.Empty.ToString();
        Assert.Equal("competency_suite_invalid", Code(() => ModelCompetency.ValidationReferences(v4)));
        v4["validation_refs"]!.AsObject().Remove("rule_run_id");
        Assert.Equal("competency_suite_invalid", Code(() => ModelCompetency.ValidationReferences(v4)));
    }
}
