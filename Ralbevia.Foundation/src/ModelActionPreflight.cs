/*
 * Decides, without running anything, whether a requested action could proceed against a model
 * package. It first re-parses and validates the package and indexes its elements and schemas. It
 * then checks the request's shape, actor, roles, input and observed object and state. For each
 * transition the action can take from that state, it evaluates the rule predicates. Deny reasons
 * outrank missing-information reasons, which gives an outcome of DENIED, UNKNOWN or READY. The
 * returned document records the hashes, branches and rule evaluations, and marks the later
 * authorization stages as NOT_RUN.
 */
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
public static class ModelActionPreflight {
  public const string Version = "ralbevia.action.preflight.v1";
  /// <summary>
  /// A missing key gives a null node, and calling GetValue on it raises a runtime exception rather
  /// than a ContractException.
  /// </summary>
  internal static string S(JsonNode n, string key) => n[key]!.GetValue<string>();
  internal static string[] Strings(JsonNode n) => n.AsArray().Select(v => v!.GetValue<string>()).ToArray();
  /// <summary>
  /// Removes duplicates and sorts ordinally, so output arrays do not depend on insertion order:
  /// ["b","a","b"] becomes ["a","b"].
  /// </summary>
  internal static JsonArray Array(IEnumerable<string> items) => new(items.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(v => (JsonNode)JsonValue.Create(v)!).ToArray());
  internal static void Require(bool value, string code = "action_test_schema") { if (!value) throw new ContractException(code); }
  internal sealed record Plan(JsonObject Package, string Hash, Dictionary<string, JsonNode> Elements, Dictionary<string, Json.Schema.JsonSchema> Schemas);
  /// <summary>
  /// Parsing the serialized text gives the plan its own copies of the package and parent. Only v3
  /// packages are accepted, and ToDictionary throws on a repeated element or schema id.
  /// </summary>
  internal static Plan Prepare(JsonObject package, JsonObject? parent) {
    package = ModelPackage.Parse(package.ToJsonString());
    parent = parent is null ? null : ModelPackage.Parse(parent.ToJsonString());
    var hash = ModelPackage.Validate(package, parent);
    Require(S(package, "schema_version") == "ralbevia.model.v3", "model_predicate_required");
    return new(package, hash, package["elements"]!.AsArray().ToDictionary(e => S(e!, "id"), e => e!, StringComparer.Ordinal),
      package["schemas"]!.AsArray().ToDictionary(s => S(s!, "id"), s => Json.Schema.JsonSchema.FromText(s!["content"]!.ToJsonString()), StringComparer.Ordinal));
  }
  /// <summary>
  /// Prepares the package on every call; the internal overload lets one Plan serve many requests.
  /// </summary>
  public static JsonObject Evaluate(JsonObject package, JsonObject request, JsonObject? parent = null) => Evaluate(Prepare(package, parent), request);
  internal static JsonObject Evaluate(Plan plan, JsonObject request) {
    request = ModelPackage.Parse(request.ToJsonString());
    // The request must have exactly these seven keys, so agent_id and input must appear even when
    // they are null.
    Require(request.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["process_id", "action_id", "actor_kind", "roles", "agent_id", "observation", "input"]), "action_test_schema");
    // Only a string of 1 to 128 characters passes; null or a non-string value fails.
    bool IsValidId(string key) { if (request[key] is JsonValue v && v.TryGetValue<string>(out var s)) { var c = s.Length; return c > 0 && c <= 128; } return false; }
    Require(IsValidId("process_id") && IsValidId("action_id") && IsValidId("actor_kind") && S(request, "actor_kind") is "HUMAN" or "AGENT", "action_test_schema");
    // At most 500 roles, and each must be a non-blank string of at most 128 characters.
    Require(request["roles"] is JsonArray r1 && r1.Count <= 500 && request["roles"]!.AsArray().All(n => n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && s.Length <= 128), "action_test_schema");
    // Repeated roles reject the request instead of being merged.
    var roles = Strings(request["roles"]!); Require(roles.Distinct(StringComparer.Ordinal).Count() == roles.Length, "action_test_schema");
    // An AGENT request needs a valid agent_id, and a HUMAN request must send it as null.
    var agentActor = S(request, "actor_kind") == "AGENT"; Require(agentActor ? IsValidId("agent_id") : request["agent_id"] is null, "action_test_schema");
    Require(request["observation"] is JsonObject, "action_test_schema");
    var elements = plan.Elements;
    Require(elements.TryGetValue(S(request, "process_id"), out var process) && S(process, "kind") == "ProcessDefinition", "action_test_reference");
    Require(elements.TryGetValue(S(request, "action_id"), out var action) && S(action, "kind") == "ActionDefinition", "action_test_reference");
    var processConfig = process["config"]!; var ac = action["config"]!; var actionId = S(action, "id");
    // Keeps the process's transitions whose action is this action, ordered by id so branch output
    // is stable.
    var transitions = Strings(processConfig["transitions"]!).Select(id => elements[id]!).Where(t => S(t["config"]!, "action") == actionId).OrderBy(t => S(t, "id"), StringComparer.Ordinal).ToArray();
    Require(transitions.Length > 0, "action_test_reference");
    // Entries in reasons deny the request, while entries in missingReasons only lower the outcome
    // to UNKNOWN.
    var reasons = new HashSet<string>(StringComparer.Ordinal); var missingReasons = new HashSet<string>(StringComparer.Ordinal);
    var permittedRoles = elements.Values.Where(e => S(e, "kind") == "Permission" && S(e["config"]!, "operation") == "execute" && S(e["config"]!, "target") == actionId).Select(e => S(e["config"]!, "role")).ToHashSet(StringComparer.Ordinal);
    // A role must be in the request, in the action's allowed_roles and in an execute Permission
    // for the action. With request [a,b], allowed [b,c] and permissions for b and c, the result is
    // {b}.
    var candidateRoles = roles.Intersect(Strings(ac["allowed_roles"]!), StringComparer.Ordinal).Where(permittedRoles.Contains).ToHashSet(StringComparer.Ordinal);
    if (agentActor) {
      // The agent must be an AgentDefinition, be listed by the process and be allowed the action;
      // otherwise candidate roles are left unnarrowed.
      if (!elements.TryGetValue(S(request, "agent_id"), out var ag) || S(ag, "kind") != "AgentDefinition" || !Strings(processConfig["agents"]!).Contains(S(request, "agent_id"), StringComparer.Ordinal) || !Strings(ag["config"]!["actions"]!).Contains(actionId, StringComparer.Ordinal)) reasons.Add("agent_denied");
      else candidateRoles.IntersectWith(Strings(ag["config"]!["roles"]!));
    }
    if (candidateRoles.Count == 0) reasons.Add("role_denied");
    // A null input, or one failing the action's input schema, is invalid.
    if (request["input"] is null || !plan.Schemas[S(ac, "input_schema")].Evaluate(request["input"]!).IsValid) reasons.Add("input_invalid");
    var observation = request["observation"]!.AsObject();
    // A failure here throws, so any reasons already collected are discarded.
    Require(observation.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["object_type", "state", "properties"])
      && observation["object_type"] is JsonValue ot && ot.TryGetValue<string>(out var ott) && ott.Length is > 0 and <= 128
      && observation["properties"] is JsonObject propsNode && propsNode.Count <= 500, "action_test_schema");
    Require(observation["state"] is null || (observation["state"] is JsonValue stateValue && stateValue.TryGetValue<string>(out var ss) && ss.Length is > 0 and <= 128), "action_test_schema");
    var objectApplicable = S(observation, "object_type") == S(ac, "object_type");
    if (!objectApplicable) reasons.Add("object_type_denied");
    var branches = new JsonArray(); var evaluations = new Dictionary<string, JsonObject>(StringComparer.Ordinal); var invalid = new List<string>(); var missing = new List<string>();
    // bytes starts with a 1024 allowance and grows with each new rule evaluation and branch;
    // passing 4194304 throws action_tests_size.
    string? target = null; string? targetState = null; int bytes = 1024;
    // When the object type does not match, properties, state and branches are left unchecked and
    // stay empty.
    if (objectApplicable) {
      var props = observation["properties"]!.AsObject();
      var propIds = elements.Values.Where(e => S(e, "kind") == "PropertyDefinition" && S(e["config"]!, "object_type") == S(ac, "object_type")).ToDictionary(e => S(e, "id"), e => e["config"]!, StringComparer.Ordinal);
      // A property is invalid if this object type does not define it or its value fails the
      // definition.
      foreach (var (id, spec) in props) if (!propIds.TryGetValue(id, out var pd) || !ModelPredicates.ValueMatches(spec, pd)) invalid.Add(id);
      // Absent required properties only make the outcome UNKNOWN.
      foreach (var (id, pd) in propIds) if (pd["required"]!.GetValue<bool>() && !props.ContainsKey(id)) missing.Add(id);
      if (invalid.Count > 0) reasons.Add("object_invalid");
      if (missing.Count > 0) missingReasons.Add("object_missing");
      var state = observation["state"]?.GetValue<string>();
      bool knownState = state is not null && Strings(processConfig["states"]!).Contains(state, StringComparer.Ordinal);
      if (state is null) missingReasons.Add("state_unknown");
      else if (!knownState) reasons.Add("state_denied");
      // An invalid property blocks branch evaluation, but missing ones do not; their rules may
      // then yield UNKNOWN.
      if (knownState && invalid.Count == 0) {
        var matching = transitions.Where(t => S(t["config"]!, "from_state") == state).ToArray();
        if (matching.Length == 0) reasons.Add("state_denied");
        foreach (var tr in matching) {
          // Combines the action's precondition rules with the transition's rules, removing
          // duplicates and sorting them.
          var tc = tr["config"]!; var ids = Strings(ac["precondition_rules"]!).Concat(Strings(tc["rules"]!)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
          // Evaluations are cached across branches, so a shared rule is evaluated and counted
          // toward the size limit once.
          var values = ids.Select(id => { if (!evaluations.TryGetValue(id, out var e)) { evaluations[id] = e = ModelPredicates.EvaluateValidated(plan.Package, id, observation, plan.Hash, elements); bytes += CanonicalJson.Encode(e).Length; Require(bytes <= 4194304, "action_tests_size"); } return S(e, "result"); }).ToArray();
          // Three-valued AND: [TRUE, UNKNOWN] gives UNKNOWN, any FALSE gives FALSE, and an empty
          // list gives TRUE.
          string result = values.Contains("FALSE", StringComparer.Ordinal) ? "FALSE" : values.Contains("UNKNOWN", StringComparer.Ordinal) ? "UNKNOWN" : "TRUE";
          var branch = new JsonObject { ["transition_id"] = S(tr, "id"), ["to_state"] = tc["to_state"]!.DeepClone(), ["rule_ids"] = Array(ids), ["result"] = result };
          bytes += CanonicalJson.Encode(branch).Length; Require(bytes <= 4194304, "action_tests_size"); branches.Add(branch);
        }
        var trueBranches = branches.Where(b => S(b!, "result") == "TRUE").ToArray();
        bool anyUnknown = branches.Any(b => S(b!, "result") == "UNKNOWN");
        // Ambiguity is checked first, so two TRUE branches deny even if another is UNKNOWN. When
        // there are no matches, state_denied has already been added at the previous check.
        if (trueBranches.Length > 1) reasons.Add("transition_ambiguous"); else if (anyUnknown) missingReasons.Add("rule_unknown"); else if (trueBranches.Length == 0 && matching.Length != 0) reasons.Add("rule_false");
        else if (trueBranches.Length == 1) { target = S(trueBranches[0]!, "transition_id"); targetState = S(trueBranches[0]!, "to_state"); }
      }
    }
    // Any deny reason wins over missing information; READY requires both sets to be empty.
    var outcome = reasons.Count > 0 ? "DENIED" : missingReasons.Count > 0 ? "UNKNOWN" : "READY";
    var preflight = new JsonObject { ["protocol"] = Version, ["model_hash"] = plan.Hash, ["request_hash"] = CanonicalJson.Hash(request), ["process_id"] = S(process, "id"), ["action_id"] = actionId, ["action_version"] = ac["version"]!.DeepClone(), ["outcome"] = outcome, ["reasons"] = Array(reasons.Concat(missingReasons)) };
    // READY can only occur after exactly one TRUE branch, so target is always set in that case.
    preflight["transition_id"] = outcome == "READY" ? target : null; preflight["to_state"] = outcome == "READY" ? targetState : null; preflight["candidate_roles"] = Array(candidateRoles);
    preflight["missing_properties"] = Array(missing); preflight["invalid_properties"] = Array(invalid); preflight["branches"] = branches; preflight["rules"] = new JsonArray(evaluations.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => (JsonNode)e.Value).ToArray());
    // Preflight never authorizes execution; the later stages are reported as not run.
    preflight["human_approval_required"] = ac["human_approval_required"]!.DeepClone(); preflight["runtime_authorization"] = "NOT_RUN"; preflight["intent_approval"] = "NOT_RUN"; preflight["execution_authorized"] = false;
    // Checks the whole encoded result, not just the accumulated parts.
    Require(CanonicalJson.Encode(preflight).Length <= 4194304, "action_tests_size"); return preflight;
  }
}
