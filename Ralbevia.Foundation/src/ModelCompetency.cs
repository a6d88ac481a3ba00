/*
 * Evaluates a model package's competency questions against the package's own declarations and can
 * grade the results against an expected-answer suite. Answers goes through the questions in id
 * order and builds a value for each question's category from process, transition, action,
 * permission and related elements. It records every element and source it touched as provenance,
 * and marks an answer UNKNOWN, with reasons, when declarations alone cannot settle it. Run checks
 * the suite's shape, version and scope, then overlays resolved evidence (v3 suites) and test and
 * review results (v4 suites), in that order, because each overlay reads fields the step before it
 * wrote. It then compares every answer's canonical hash with the expected answer and tallies the
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using Json.Schema;
using Json.More;
namespace Ralbevia.Foundation;
public static class ModelCompetency
{
 /// <summary>
 /// Evaluator versions stamped into reports. Answers writes Version for model v1 packages and
 /// VersionV2 for model v2 or v3 packages. ApplyEvidence overwrites it with VersionV3, and
 /// ApplyValidation with VersionV4.
 /// </summary>
 public const string Version="ralbevia.competency.evaluator.v1",VersionV2="ralbevia.competency.evaluator.v2",VersionV3="ralbevia.competency.evaluator.v3",VersionV4="ralbevia.competency.evaluator.v4";
 /// <summary>
 /// The schemas load once, at type initialization. If an embedded resource is absent, the first use
 /// of the class fails rather than a later call.
 /// </summary>
 static readonly JsonSchema SuiteSchema=Load("competency.schema.json");
 static readonly JsonSchema SuiteSchemaV2=Load("competency-v2.schema.json");
 static readonly JsonSchema SuiteSchemaV3=Load("competency-v3.schema.json");
 static readonly JsonSchema SuiteSchemaV4=Load("competency-v4.schema.json");
 /// <summary>
 /// Reads a JSON Schema from an embedded resource whose name is the fixed assembly prefix plus the
 /// file name.
 /// </summary>
 static JsonSchema Load(string name)
 {using var stream=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("RALBEVIA.Foundation."+name)!);return JsonSchema.FromText(stream.ReadToEnd());}
 /// <summary>
 /// S throws if the key is missing or not a string. Callers therefore rely on the package having
 /// already passed ModelPackage.Validate, or the suite having passed its schema check.
 /// </summary>
 static string S(JsonNode n,string k)=>n[k]!.GetValue<string>();static IEnumerable<string> Strings(JsonNode n)=>n.AsArray().Select(x=>x!.GetValue<string>());
 /// <summary>
 /// Builds a deduplicated, ordinally sorted string array, so outputs don't depend on declaration
 /// order. For example, ["b","a","b"] becomes ["a","b"].
 /// </summary>
 static JsonArray Array(IEnumerable<string> values)=>new(values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(s=>JsonValue.Create(s)).ToArray());
 /// <summary>
 /// Copies only the named fields. A field missing from the source is still written, as JSON null,
 /// so every copied row has the same keys.
 /// </summary>
 static JsonObject Copy(JsonNode n,params string[] fields){var o=new JsonObject();foreach(var f in fields)o[f]=n[f]?.DeepClone();return o;}
 /// <summary>
 /// Turns every failed check into a ContractException that carries a short error code. Without a
 /// code, the generic suite-invalid code is used.
 /// </summary>
 static void Require(bool value,string code="competency_suite_invalid"){if(!value)throw new ContractException(code);}
 /// <summary>
 /// Produces declaration-only answers with eligible_for_publication always false. The optional
 /// parent package is used only by the version_impact category.
 /// </summary>
 public static JsonObject Answers(JsonObject package,JsonObject parent=null)
 {var modelHash=ModelPackage.Validate(package,parent);
  package=(JsonObject)JsonNode.Parse(CanonicalJson.Encode(package))!;if(parent!=null)parent=(JsonObject)JsonNode.Parse(CanonicalJson.Encode(parent))!;
  // Only model v2 and v3 declare triggers, outputs, agents and structured requirements. Without
  // this flag, those categories report an unknown reason instead of reading fields that are
  // absent.
  var v2=S(package,"schema_version")is"ralbevia.model.v2" or"ralbevia.model.v3";
  var elements=package["elements"]!.AsArray().ToDictionary(x=>S(x!,"id"),x=>x!,StringComparer.Ordinal);
  var sources=package["sources"]!.AsArray().ToDictionary(x=>S(x!,"id"),x=>x!,StringComparer.Ordinal);
  var elementHashes=elements.ToDictionary(p=>p.Key,p=>CanonicalJson.Hash(p.Value),StringComparer.Ordinal);
  // The budget starts at 1024 to leave room for the report envelope. Each answer's encoded length
  // is added after it is built, so an oversized report is rejected partway through rather than
  // after it is fully built.
  var budget=1024;var answers=new JsonArray();
  // Sorting by id keeps answers in a fixed order. The used and sourceIds sets are fresh for each
  // question, so provenance lists only what that one question touched.
  foreach(var q in package["competency_questions"]!.AsArray().OrderBy(x=>S(x!,"id"),StringComparer.Ordinal))
  {var used=new HashSet<string>(StringComparer.Ordinal);var sourceIds=new HashSet<string>(StringComparer.Ordinal);
   // Def records an element as used and follows its system_of_record and authority references one
   // level down. It also collects the element's own source, so provenance covers both the
   // definition and the systems it leans on.
   JsonNode Def(string id){used.Add(id);var e=elements[id];var config=e["config"]!;
    foreach(var field in new[]{"system_of_record","authority"}){var reference=config[field];if(reference!=null)Ref(reference.GetValue<string>());}
    var source=config["source"];if(source!=null)sourceIds.Add(source.GetValue<string>());
    return e;}
   // Ref expects the referenced element's config to name a source. That source id goes into
   // sourceIds, which is later checked against the question's minimum_sources.
   void Ref(string id){used.Add(id);sourceIds.Add(S(elements[id]["config"]!,"source"));}
   JsonNode Config(string id)=>Def(id)["config"]!;
   // Every question, whatever its category, records its process and the process's object type as
   // used definitions.
   var process=S(q!,"process");var p=Config(process);var objectType=S(p,"object_type");Def(objectType);
   var transitions=Strings(p["transitions"]!).Order(StringComparer.Ordinal).ToArray();
   // Calling Config inside Actions and Rules also records each transition and action as used. A
   // call made only for its result therefore still widens provenance.
   string[] Actions()=>transitions.Select(id=>S(Config(id),"action")).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
   // Rules is the union of the rules on each transition and the precondition rules on each action,
   // deduplicated and sorted. For example, a transition with rules [r2,r1] and an action with
   // preconditions [r1,r3] give [r1,r2,r3].
   string[] Rules()=>transitions.SelectMany(id=>Strings(Config(id)["rules"]!)).Concat(Actions().SelectMany(id=>Strings(Config(id)["precondition_rules"]!))).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
   var errors=new List<string>();var category=S(q,"category");JsonNode value;
   switch(category)
   {case "trigger_object":
    {value=new JsonObject{["object_type"]=objectType,["initial_states"]=Array(Strings(p["states"]!).Where(id=>Config(id)["initial"]!.GetValue<bool>())),["trigger"]=null};
     if(v2){Def(S(p,"triggering_event"));value["trigger"]=p["triggering_event"]!.DeepClone();}else errors.Add("process_trigger_not_declared");
     break;}
    case "attribute_authority":
    {var attributes=new JsonArray();
     // Scans all PropertyDefinition elements whose object_type is this process's object type, not
     // just those the process lists. Mapping elements are matched to a property the same way, by
     // their property field.
     foreach(var property in elements.Values.Where(e=>S(e,"kind")=="PropertyDefinition" && S(e["config"]!,"object_type")==objectType).OrderBy(e=>S(e,"id"),StringComparer.Ordinal))
     {var id=S(property,"id");var authority=S(Config(id),"system_of_record");var systemOfRecord=Config(authority);var maps=new JsonArray();
      foreach(var mapping in elements.Values.Where(m=>S(m,"kind")=="Mapping" && S(m["config"]!,"property")==id).OrderBy(m=>S(m,"id"),StringComparer.Ordinal))
      {var c=Copy(Config(S(mapping,"id")),"source","source_field","transform_version");c["id"]=S(mapping,"id");maps.Add(c);}
      attributes.Add(new JsonObject{["property"]=id,["system_of_record"]=authority,["source"]=S(systemOfRecord,"source"),["mappings"]=maps});}
     // If no property targets the object type, the answer is an empty array and the status becomes
     // UNKNOWN.
     value=attributes;if(attributes.Count==0)errors.Add("attributes_not_declared");
     break;}
    case "created_documents":
    {value=new JsonObject{["documents"]=null};
     // Each created document is passed through Def only for provenance. The answer itself is just
     // the sorted id list.
     if(v2){foreach(var document in Strings(p["created_documents"]!))Def(document);value["documents"]=Array(Strings(p["created_documents"]!));}else errors.Add("process_outputs_not_declared");
     break;}
    case "states":
    {var states=new JsonArray();
     foreach(var id in Strings(p["states"]!).Order(StringComparer.Ordinal)){var c=Copy(Config(id),"initial","terminal");c["id"]=id;states.Add(c);}
     value=states;
     break;}
    case "transition_authorization":
    {var rows=new JsonArray();
     foreach(var id in transitions)
     {var t=Config(id);var action=S(t,"action");var a=Config(action);var roles=new JsonArray();var permitted=new HashSet<string>(StringComparer.Ordinal);
      foreach(var e in elements.Values.Where(e=>S(e,"kind")=="Permission" && S(e["config"]!,"operation")=="execute" && S(e["config"]!,"target")==action).OrderBy(e=>S(e,"id"),StringComparer.Ordinal))
      {var role=S(Config(S(e,"id")),"role");Def(role);permitted.Add(role);roles.Add(new JsonObject{["id"]=S(e,"id"),["role"]=role});}
      foreach(var role in Strings(a["allowed_roles"]!))Def(role);
      foreach(var rule in Strings(t["rules"]!).Concat(Strings(a["precondition_rules"]!)))Def(rule);
      // candidate_roles keeps only those allowed_roles that some execute Permission on the action
      // also grants. For example, allowed [clerk, manager] with permissions for manager and
      // auditor gives [manager]. All listed roles and rules are still recorded as used.
      var row=Copy(t,"from_state","to_state","action");row["transition"]=id;row["candidate_roles"]=Array(Strings(a["allowed_roles"]!).Where(permitted.Contains));row["execute_permissions"]=roles;row["transition_rules"]=Array(Strings(t["rules"]!));row["action_rules"]=Array(Strings(a["precondition_rules"]!));
      row["human_approval_required"]=a["human_approval_required"]!.DeepClone();row["runtime_authorization"]="NOT_RUN";rows.Add(row);}
     value=rows;
     break;}
    case "exceptions":
     // The exceptions and coverage categories echo declared text and add no errors, so they are
     // ANSWERED while their execution parts remain NOT_RUN.
     value=new JsonObject{["declared_text"]=p["exceptions"]!.DeepClone(),["executable_handling"]="NOT_RUN"};
     break;
    case "rule_evidence":
    {var evidence=new JsonArray();
     foreach(var id in Rules()){var r=Def(id);evidence.Add(new JsonObject{["rule"]=id,["authority"]=r["config"]!["authority"]!.DeepClone(),["assertion_refs"]=r["assertion_refs"]!.DeepClone()});}
     // Declarations alone can't resolve assertion evidence, so this category is always UNKNOWN
     // here. ApplyEvidence and ApplyValidation revisit it.
     value=evidence;errors.Add("assertion_evidence_not_resolved");
     break;}
    case "coverage":
     value=new JsonObject{["declared_limits"]=p["coverage_limits"]!.DeepClone(),["measured_coverage"]="NOT_RUN"};
     break;
    case "agent_actions":
    {value=new JsonObject{["process_actions"]=Array(Actions())};
     foreach(var action in Actions())Def(action);
     // For each agent, an action counts only if it is also one of the process's actions.
     if(v2)
     {var grants=new JsonArray();var available=Actions().ToHashSet(StringComparer.Ordinal);
      foreach(var agent in Strings(p["agents"]!).Order(StringComparer.Ordinal))
      {var config=Config(agent);var actions=new JsonArray();
       foreach(var action in Strings(config["actions"]!).Where(available.Contains).Order(StringComparer.Ordinal))
       {var contract=Config(action);var authorized=new HashSet<string>(StringComparer.Ordinal);
        foreach(var permission in elements.Values.Where(e=>S(e,"kind")=="Permission" && S(e["config"]!,"operation")=="execute" && S(e["config"]!,"target")==action))
         {var permissionConfig=Config(S(permission,"id"));authorized.Add(S(permissionConfig,"role"));}
        // A role survives only if it appears in three places: the agent's roles, the action's
        // allowed_roles, and some execute Permission targeting the action. Other roles are dropped
        // even if they are declared.
        var roles=Strings(config["roles"]!).Intersect(Strings(contract["allowed_roles"]!),StringComparer.Ordinal).Where(authorized.Contains).ToArray();
        foreach(var role in roles)Def(role);
        actions.Add(new JsonObject{["action"]=action,["candidate_roles"]=Array(roles),["human_approval_required"]=contract["human_approval_required"]!.DeepClone()});}
       grants.Add(new JsonObject{["agent"]=agent,["actions"]=actions});}
      value["agents"]=grants;value["runtime_authorization"]="NOT_RUN";}
     else errors.Add("agent_identity_binding_not_declared");
     break;}
    case "execution_blocks":
    {var blocks=new JsonArray();
     foreach(var action in Actions()){var contract=Config(action);var c=Copy(contract,"human_approval_required");c["action"]=action;c["rules"]=Array(Strings(contract["precondition_rules"]!));blocks.Add(c);}
     foreach(var rule in Rules())Def(rule);
     // known_blockers always starts with model_not_published, and two unknown reasons are always
     // added below. This category is therefore never ANSWERED from declarations alone.
     value=new JsonObject{["model_status"]=package["status"]!.DeepClone(),["known_blockers"]=new JsonArray("model_not_published"),["open_question_ids"]=Array(Strings(package["open_question_ids"]!)),["action_conditions"]=blocks,["declared_rules"]=Array(Rules())};
     errors.AddRange(new[]{"current_question_decisions_not_resolved","rule_predicates_not_executed"});
     break;}
    case "version_impact":
    {var changes=new JsonArray();
     // Compares four id-keyed collections against the parent. An id counts as changed when its
     // canonical hash differs. With no parent, the prior map is empty, so every current id is
     // reported as added.
     foreach(var collection in new[]{"elements","sources","schemas","competency_questions"})
     {var current=package[collection]!.AsArray().ToDictionary(x=>S(x!,"id"),x=>x!,StringComparer.Ordinal);
      // When a parent is given, it must contain each of these collections. Its entries are keyed
      // by id just like the current package.
      var prior=parent==null?new Dictionary<string,JsonNode>(StringComparer.Ordinal):parent[collection]!.AsArray().ToDictionary(x=>S(x!,"id"),x=>x!,StringComparer.Ordinal);
      changes.Add(new JsonObject{["collection"]=collection,["added"]=Array(current.Keys.Except(prior.Keys,StringComparer.Ordinal)),["removed"]=Array(prior.Keys.Except(current.Keys,StringComparer.Ordinal)),["changed"]=Array(current.Keys.Intersect(prior.Keys,StringComparer.Ordinal).Where(id=>CanonicalJson.Hash(current[id])!=CanonicalJson.Hash(prior[id])))});}
     value=new JsonObject{["parent_hash"]=package["parent_hash"]?.DeepClone(),["changes"]=changes,["declared_impact"]=package["impact"]!.DeepClone(),["compatibility"]="NOT_RUN"};
     break;}
    case "requirement_tests":
    {value=new JsonObject{["traceability"]=null};
     if(v2)
     {var traceability=new JsonArray();
      foreach(var requirement in Strings(p["requirements"]!).Order(StringComparer.Ordinal))
      {var r=Config(requirement);var tests=new JsonArray();
       foreach(var target in Strings(r["targets"]!))Def(target);
       foreach(var test in Strings(r["tests"]!).Order(StringComparer.Ordinal)){var row=Copy(Config(test),"test_kind","target");row["id"]=test;row["execution"]="NOT_RUN";tests.Add(row);}
       traceability.Add(new JsonObject{["requirement"]=requirement,["targets"]=Array(Strings(r["targets"]!)),["tests"]=tests});}
      value["traceability"]=traceability;}
     else errors.Add("structured_requirement_test_links_not_declared");
     break;}
    default: throw new ContractException("competency_category");
   }
   // Status depends only on whether any unknown reason was recorded. The provenance definitions
   // carry each used element's canonical hash and assertion_refs, which ApplyEvidence later
   // resolves against pinned assertions.
   answers.Add(new JsonObject{["question_id"]=S(q!,"id"),["process"]=process,["category"]=S(q,"category"),["answer"]=new JsonObject{["status"]=errors.Count==0?"ANSWERED":"UNKNOWN",["value"]=value,["unknown_reasons"]=Array(errors)},
    ["provenance"]=new JsonObject{["kind"]="model_declarations",["definitions"]=new JsonArray(used.Order(StringComparer.Ordinal).Select(id=>new JsonObject{["id"]=id,["sha256"]=elementHashes[id],["assertion_refs"]=elements[id]["assertion_refs"]!.DeepClone()}).ToArray()),["sources"]=new JsonArray(sourceIds.Order(StringComparer.Ordinal).Select(id=>sources[id]!.DeepClone()).ToArray()),["authority_resolution"]="NOT_RUN"},
    ["missing_minimum_sources"]=Array(Strings(q["minimum_sources"]!).Except(sourceIds,StringComparer.Ordinal))});
   // The cap of 4194304 bytes is 4 MiB. It is checked after every answer and again on the whole
   // result.
   budget+=CanonicalJson.Encode(answers[^1]).Length;Require(budget<=4194304,"competency_report_size");}
  // The evaluator version follows the package model version, not the suite. Run later checks that
  // the two agree.
  var result=new JsonObject{["protocol"]="ralbevia.competency.answers.v1",["evaluator_version"]=v2 ? VersionV2 : Version,["model_hash"]=modelHash,["answers"]=answers,["eligible_for_publication"]=false};
  Require(CanonicalJson.Encode(result).Length<=4194304,"competency_report_size");
  return result;
 }
 /// <summary>
 /// Grades a package against a suite. The evidence and validation contexts must be supplied exactly
 /// when the suite version needs them, and must be null otherwise.
 /// </summary>
 public static JsonObject Run(JsonObject package,JsonObject suite,JsonObject parent=null,JsonObject evidenceContext=null,JsonObject validationContext=null)
 {var bytes=CanonicalJson.Encode(suite);Require(bytes.Length<=1048576,"competency_suite_size");suite=ModelPackage.Parse(Encoding.UTF8.GetString(bytes));
  var v4=suite["schema_version"]?.ToString()=="ralbevia.competency.v4";
  // The version flags accumulate, so a later suite version implies the earlier ones. For example,
  // a v3 suite sets v3 and v2 but not v4, and so uses SuiteSchemaV3 and the v2 key set.
  var v3=v4||suite["schema_version"]?.ToString()=="ralbevia.competency.v3";var v2=v3||suite["schema_version"]?.ToString()=="ralbevia.competency.v2";
  Require((v4 ? SuiteSchemaV4 : v3 ? SuiteSchemaV3 : v2 ? SuiteSchemaV2 : SuiteSchema).Evaluate(suite,new EvaluationOptions{RequireFormatValidation=true}).IsValid,"competency_suite_invalid");
  // The top-level keys must match exactly, with no extras and none missing. v2 and v3 suites add
  // evaluator_version, and v4 suites also add validation_refs.
  Require(suite.Select(p=>p.Key).ToHashSet().SetEquals(v4 ? new[]{"schema_version","tenant_id","project_id","model_hash","cases","evaluator_version","validation_refs"}:v2?new[]{"schema_version","tenant_id","project_id","model_hash","cases","evaluator_version"}:new[]{"schema_version","tenant_id","project_id","model_hash","cases"}),"competency_suite_invalid");
  Require(suite["schema_version"]?.ToString()==(v4 ? "ralbevia.competency.v4" : v3 ? "ralbevia.competency.v3" : v2 ? "ralbevia.competency.v2" : "ralbevia.competency.v1"),"competency_suite_invalid");
  // A v2 or later suite requires a v2 or v3 model, and a v1 suite requires a v1 model. v4
  // additionally pins the model to v3 just below.
  Require((v2)==(package["schema_version"]?.ToString() is "ralbevia.model.v2" or "ralbevia.model.v3"),"competency_evaluator");
  Require(Guid.TryParse(suite["tenant_id"]?.ToString(),out var tenant) && tenant==Guid.Parse(S(package,"tenant_id")) && Guid.TryParse(suite["project_id"]?.ToString(),out var project) && project==Guid.Parse(S(package,"project_id")),"competency_scope");
  if(v4)Require(package["schema_version"]?.ToString()=="ralbevia.model.v3","competency_evaluator");
  // Answers runs before any overlay. ApplyEvidence binds to the hash of this exact, unmodified
  // result.
  var result=Answers(package,parent);Require(suite["model_hash"]?.ToString()==S(result,"model_hash"),"competency_model_hash");
  // The overlays run before cases are compared. The expected values in a v3 or v4 suite must
  // therefore match the enriched answers, not the declaration-only ones.
  if(v3){Require(evidenceContext!=null,"competency_context_required");ApplyEvidence(result,package,evidenceContext);}
  else Require(evidenceContext==null,"competency_context_unexpected");
  if(v4){Require(validationContext!=null,"competency_validation_required");ApplyValidation(result,package,ValidationReferences(suite),validationContext);}
  else Require(validationContext==null,"competency_validation_unexpected");
  // The suite must contain between 1 and 1000 cases.
  Require(suite["cases"] is JsonArray cases && cases.Count is >0 and <=1000,"competency_suite_invalid");
  var expected=new Dictionary<string,JsonObject>(StringComparer.Ordinal);
  foreach(var c in suite["cases"]!.AsArray())
  {Require(c is JsonObject && c.AsObject().Select(p=>p.Key).ToHashSet().SetEquals(new[]{"question_id","expected"}),"competency_suite_invalid");
   // Each expected entry must contain exactly status, value and unknown_reasons, with a value that
   // is an object or an array. This matches the shape of the answer objects it is compared
   // against.
   var id=c!["question_id"]?.ToString()??"";Require(c["expected"] is JsonObject && c["expected"]!.AsObject().Select(p=>p.Key).ToHashSet().SetEquals(new[]{"status","value","unknown_reasons"}) && c["expected"]!["status"]?.ToString() is "ANSWERED" or "UNKNOWN" && (c["expected"]!["value"] is JsonObject or JsonArray) && c["expected"]!["unknown_reasons"] is JsonArray,"competency_suite_invalid");
   Require(expected.TryAdd(id,c.AsObject()),"competency_suite_invalid");}
  // The case ids must equal the answer ids exactly. A missing case, an extra case, or a case
  // naming an unknown question fails the whole run.
  var answers=result["answers"]!.AsArray();Require(expected.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(answers.Select(a=>S(a!,"question_id"))),"competency_coverage");
  var failed=0;var unknown=0;foreach(var row in answers)
  {var answer=row!["answer"]!;var equal=CanonicalJson.Hash(answer)==CanonicalJson.Hash(expected[S(row!,"question_id")]["expected"]);
   // A row passes only when its answer hashes equal to the expected one and no minimum source is
   // missing. UNKNOWN answers are counted separately and can still pass if they were expected.
   var complete=row!["missing_minimum_sources"]!.AsArray().Count==0;row["expectation_match"]=equal;row["test_status"]=equal&&complete?"PASS":"FAIL";if(!equal||!complete)failed++;if(S(answer,"status")=="UNKNOWN")unknown++;}
  // The overall status puts failure first, then incompleteness. For example, zero failures with
  // two UNKNOWN answers gives INCOMPLETE, while test_status stays PASS.
  result["protocol"]="ralbevia.competency.report.v1";result["suite_hash"]=CanonicalJson.Hash(suite);result["test_status"]=failed==0?"PASS":"FAIL";result["answer_completeness"]=unknown==0?"COMPLETE":"INCOMPLETE";result["status"]=failed>0?"FAIL":unknown>0?"INCOMPLETE":"PASS";result["failed_count"]=failed;result["unknown_count"]=unknown;result["question_count"]=answers.Count;Require(CanonicalJson.Encode(result).Length<=4194304,"competency_report_size");return result;
 }
 /// <summary>
 /// Rewrites provenance and the rule_evidence and execution_blocks answers using a resolved
 /// evidence snapshot. The snapshot is bound to this model, this tenant and project, and this exact
 /// declaration result.
 /// </summary>
 static void ApplyEvidence(JsonObject result,JsonObject package,JsonObject context)
 {Require(CanonicalJson.Encode(context).Length<=4194304,"competency_report_size");context=(JsonObject)context.DeepClone();
  Require(context["protocol"]?.ToString()=="ralbevia.competency.context.v1" && context["resolver_version"]?.ToString() is "ralbevia.provenance.resolver.v1" or "ralbevia.provenance.resolver.v2","competency_context_invalid");
  // declarations_hash must equal the hash of the result as it stands now. This ties the context to
  // this result before any evidence is applied.
  Require(context["model_hash"]?.ToString()==S(result,"model_hash") && context["declarations_hash"]?.ToString()==CanonicalJson.Hash(result),"competency_context_binding");
  Require(Guid.TryParse(context["tenant_id"]?.ToString(),out var tenant) && tenant==Guid.Parse(S(package,"tenant_id")) && Guid.TryParse(context["project_id"]?.ToString(),out var project) && project==Guid.Parse(S(package,"project_id")),"competency_context_scope");
  Require(context["persisted"]?.GetValue<bool>()==true && context["eligible_for_publication"]?.GetValue<bool>()==false,"competency_context_invalid");
  var pins=context["assertions"]!.AsArray().ToDictionary(a=>S(a!,"key"),a=>a!,StringComparer.Ordinal);
  var proofs=context["evidence"]!.AsArray().ToDictionary(e=>S(e!,"key"),e=>e!,StringComparer.Ordinal);
  // Resolver v2 also pins object-mapping snapshots. Each available business proof must carry a
  // mapping whose hash, computed without its own snapshot_hash field, equals that field. Its
  // revision must equal the context's non-negative revision.
  if(context["resolver_version"]!.ToString()=="ralbevia.provenance.resolver.v2")
  {Require(context["object_mapping_revision"] is JsonValue revision && revision.TryGetValue<long>(out var number) && number>=0,"competency_context_invalid");
   foreach(var proof in proofs.Values.Where(p=>S(p,"kind")=="business" && S(p,"availability")=="NORMALIZED_AVAILABLE"))
   {Require(proof["object_mapping"] is JsonObject,"competency_context_invalid");var mapping=proof["object_mapping"]!.DeepClone().AsObject();var snapshot=mapping["snapshot_hash"]?.ToString()??"";mapping.Remove("snapshot_hash");
    Require(mapping["protocol"]?.ToString()=="ralbevia.object-mapping.evidence.v1" && mapping["mapping_revision"]?.ToString()==context["object_mapping_revision"]!.ToString() && CanonicalJson.Hash(mapping)==snapshot,"competency_context_binding");}}
  // The authority block must describe the same model content. Its status becomes each row's
  // authority_resolution.
  var authority=context["authority"]!;Require(authority["content_hash"]?.ToString()==S(result,"model_hash"),"competency_context_binding");
  var contextHash=CanonicalJson.Hash(context);var budget=CanonicalJson.Encode(context).Length+1024;
  foreach(var row in result["answers"]!.AsArray())
  {var provenance=row!["provenance"]!;
   // Assertions are keyed as id@version. Every assertion referenced by a definition the row used
   // must be pinned, and every evidence key those pins cite must be present, or the run fails.
   var assertionIds=provenance["definitions"]!.AsArray().SelectMany(d=>d!["assertion_refs"]!.AsArray()).Select(p=>S(p!,"assertion_id")+"@"+p!["version"]!.ToString()).Distinct(StringComparer.Ordinal).ToArray();
   Require(assertionIds.All(pins.ContainsKey),"competency_context_binding");
   var evidenceIds=assertionIds.SelectMany(k=>Strings(pins[k]["evidence_refs"]!)).Distinct(StringComparer.Ordinal).ToArray();
   Require(evidenceIds.All(proofs.ContainsKey),"competency_context_binding");
   provenance["kind"]="resolved_evidence_snapshot";provenance["context_hash"]=contextHash;provenance["assertion_refs"]=Array(assertionIds);provenance["evidence_refs"]=Array(evidenceIds);provenance["authority_resolution"]=authority["authority_status"]!.DeepClone();
   // Only proofs marked NORMALIZED_AVAILABLE count as actual sources.
   var actualSources=evidenceIds.Where(k=>S(proofs[k],"availability")=="NORMALIZED_AVAILABLE").SelectMany(k=>Strings(proofs[k]["source_refs"]!)).ToHashSet(StringComparer.Ordinal);
   var question=package["competency_questions"]!.AsArray().Single(q=>S(q!,"id")==S(row,"question_id"));
   var declaredSources=provenance["sources"]!.AsArray().Select(s=>S(s!,"id")).ToHashSet(StringComparer.Ordinal);
   // This is stricter than the declaration-only check. A minimum source counts as missing if it
   // wasn't declared or no available evidence backs it.
   row["missing_minimum_sources"]=Array(Strings(question!["minimum_sources"]!).Where(id=>!actualSources.Contains(id)||!declaredSources.Contains(id)));
   var answer=row["answer"]!;
   if(S(row,"category")=="rule_evidence")
   {var allAvailable=true;
    foreach(var item in answer["value"]!.AsArray())
    {var refs=item!["assertion_refs"]!.AsArray().Select(p=>S(p!,"assertion_id")+"@"+p!["version"]!.ToString()).ToArray();
     // An item is available only if it has at least one assertion ref and every pin for it reports
     // evidence_available. Its refs are always pinned, because the rule was recorded as a used
     // definition.
     var available=refs.Length!=0 && refs.All(k=>pins[k]["evidence_available"]!.GetValue<bool>());
     item["evidence_refs"]=Array(refs.SelectMany(k=>Strings(pins[k]["evidence_refs"]!)));item["evidence_available"]=available;
     item["assertion_authority"]=refs.All(k=>!pins[k]["authority"]!["blocking"]!.GetValue<bool>())?"PASS":"FAIL";item["semantic_entailment"]="NOT_RUN";allAvailable&=available;}
    // The status stays UNKNOWN here whatever the evidence shows, because semantic support is still
    // unreviewed. ApplyValidation can clear this reason.
    answer["status"]="UNKNOWN";answer["unknown_reasons"]=Array(allAvailable?new[]{"semantic_rule_support_not_reviewed"}:new[]{"assertion_evidence_unavailable","semantic_rule_support_not_reviewed"});}
   if(S(row,"category")=="execution_blocks")
   {var value=answer["value"]!;var blockers=Strings(value["known_blockers"]!).ToList();
    if(S(authority,"authority_status")!="PASS")blockers.Add("model_authority_failed");if(S(context,"evidence_status")!="AVAILABLE")blockers.Add("model_evidence_unavailable");
    value["known_blockers"]=Array(blockers);value["authority_status"]=authority["authority_status"]!.DeepClone();
    value["blocking_question_ids"]=Array(authority["questions"]!.AsArray().Where(q=>q!["blocking"]!.GetValue<bool>()).Select(q=>S(q!,"question_id")));
    value["questions_truncated"]=authority["questions_truncated"]!.DeepClone();
    // The unknown reason about undecided current questions is replaced by a truncation reason only
    // when the authority list was cut short.
    answer["unknown_reasons"]=Array(authority["questions_truncated"]!.GetValue<bool>()?new[]{"current_question_decisions_truncated","rule_predicates_not_executed"}:new[]{"rule_predicates_not_executed"});}
   budget+=CanonicalJson.Encode(row).Length;Require(budget<=4194304,"competency_report_size");}
  result["evaluator_version"]=VersionV3;result["evidence_context"]=context;result["evidence_context_hash"]=contextHash;Require(CanonicalJson.Encode(result).Length<=4194304,"competency_report_size");
 }
 /// <summary>
 /// Two ids match only if both parse as GUIDs, the first is not the empty GUID, and the two are
 /// equal.
 /// </summary>
 internal static bool SameId(JsonNode a,JsonNode b){return Guid.TryParse(a?.ToString(),out var x)&&Guid.TryParse(b?.ToString(),out var y)&&x!=Guid.Empty&&x==y;}
 /// <summary>
 /// Validates a suite against the v4 schema and returns a copy of its validation_refs. Every value
 /// must be a non-empty GUID.
 /// </summary>
 public static JsonObject ValidationReferences(JsonObject suite)
 {suite=ModelPackage.Parse(suite.ToJsonString());Require(SuiteSchemaV4.Evaluate(suite,new EvaluationOptions{RequireFormatValidation=true}).IsValid,"competency_suite_invalid");var refs=suite["validation_refs"]!.AsObject();
  Require(refs.All(p=>Guid.TryParse(p.Value?.ToString(),out var id)&&id!=Guid.Empty),"competency_suite_invalid");return(JsonObject)refs.DeepClone();
 }
 /// <summary>
 /// Overlays rule-test, action-test and semantic-review results. It must run after ApplyEvidence,
 /// because it reads the evidence_context and the per-item fields that ApplyEvidence writes.
 /// </summary>
 static void ApplyValidation(JsonObject result,JsonObject package,JsonObject references,JsonObject context)
 {Require(CanonicalJson.Encode(context).Length<=4194304,"competency_report_size");context=(JsonObject)context.DeepClone();
  Require(context["protocol"]?.ToString()=="ralbevia.competency.validation-context.v1" && context["persisted"]?.GetValue<bool>()==true && context["eligible_for_publication"]?.GetValue<bool>()==false,"competency_validation_invalid");
  foreach(var f in new[]{"tenant_id","project_id"})Require(SameId(context[f],package[f]),"competency_validation_scope");Require(context["model_hash"]?.ToString()==S(result,"model_hash"),"competency_validation_binding");
  // Each of the three sub-contexts must be an object. Its run or review id must equal the suite's
  // matching reference, and it must carry this model hash and its own protocol.
  foreach(var(ctxField,refField,runField,protocol)in new[]{("rule_tests","rule_run_id","run_id","ralbevia.rule-tests.v1"),("action_tests","action_run_id","run_id","ralbevia.action-tests.v1"),("semantic_review","semantic_review_id","review_id","ralbevia.model.semantic-review.v1")})
   Require(context[ctxField] is JsonObject value && SameId(value[runField],references[refField])&&value["model_hash"]?.ToString()==S(result,"model_hash")&&value["protocol"]?.ToString()==protocol,"competency_validation_binding");
  var rules=context["rule_tests"]!;var actions=context["action_tests"]!;var review=context["semantic_review"]!;
  Require(S(rules,"evaluator_version")=="ralbevia.predicate.v1"&&S(actions,"evaluator_version")=="ralbevia.action.preflight.v1"&&S(rules,"test_scope")=="DECLARED_FIXTURES"&&S(actions,"test_scope")=="DECLARED_FIXTURES","competency_validation_invalid");
  // A test run counts as passed only when its status, test_status and coverage_status all report
  // success.
  bool Passed(JsonNode test)=>S(test,"status")=="PASS"&&S(test,"test_status")=="PASS"&&S(test,"coverage_status")=="COMPLETE";
  var rulesPassed=Passed(rules);var actionsPassed=Passed(actions);var semanticCurrent=S(review,"status")=="APPROVED";
  var reviewedRules=review["rules"]!.AsArray().Select(r=>S(r!,"rule_id")).ToHashSet(StringComparer.Ordinal);
  var elements=package["elements"]!.AsArray().ToDictionary(e=>S(e!,"id"),e=>e!,StringComparer.Ordinal);
  var actionTests=actions["tests"]!.AsArray().ToDictionary(t=>S(t!,"test_id"),t=>t!,StringComparer.Ordinal);
  // The budget counts both attached contexts, because both end up in the final report.
  var contextHash=CanonicalJson.Hash(context);var budget=1024+CanonicalJson.Encode(context).Length+CanonicalJson.Encode(result["evidence_context"]).Length;
  foreach(var row in result["answers"]!.AsArray())
  {var answer=row!["answer"]!;var value=answer["value"]!;
   row["provenance"]!["validation_context_hash"]=contextHash;
   if(S(row!,"category")=="rule_evidence")
   {var reasons=new HashSet<string>(StringComparer.Ordinal);
    foreach(var evidence in value.AsArray())
    {var available=evidence!["evidence_available"]!.GetValue<bool>();var authorized=S(evidence!,"assertion_authority")=="PASS";
     // Entailment is OWNER_REVIEWED only when four things hold: the review is APPROVED, it lists
     // this rule, the evidence is available, and the assertion authority passed. Each failed
     // condition adds its own reason.
     var entailment=semanticCurrent&&reviewedRules.Contains(S(evidence!,"rule"))&&available&&authorized;evidence!["semantic_entailment"]=entailment?"OWNER_REVIEWED":"NOT_RUN";
     if(!available)reasons.Add("assertion_evidence_unavailable");if(!authorized)reasons.Add("assertion_authority_failed");if(!entailment)reasons.Add("semantic_rule_support_not_reviewed");}
    // With no reasons left, the rule_evidence answer becomes ANSWERED.
    answer["status"]=reasons.Count==0?"ANSWERED":"UNKNOWN";answer["unknown_reasons"]=Array(reasons);}
   if(S(row!,"category")=="execution_blocks")
   {var reasons=Strings(answer["unknown_reasons"]!).Where(r=>r!="rule_predicates_not_executed").ToList();if(!rulesPassed)reasons.Add("rule_tests_not_complete");if(!actionsPassed)reasons.Add("action_tests_not_complete");if(!semanticCurrent)reasons.Add("semantic_review_not_current");
    // The status depends only on reasons. An answer can be ANSWERED while known_blockers still
    // lists model_not_published.
    var blockers=Strings(value["known_blockers"]!).ToList();if(!rulesPassed)blockers.Add("rule_tests_not_passed");if(!actionsPassed)blockers.Add("action_tests_not_passed");if(!semanticCurrent)blockers.Add("semantic_review_not_current");value["known_blockers"]=Array(blockers);
    value["evaluation_scope"]="MODEL_CONTRACT_AND_FIXTURES";value["rule_tests_status"]=rules["status"]!.DeepClone();value["action_tests_status"]=actions["status"]!.DeepClone();value["semantic_status"]=review["status"]!.DeepClone();
    value["runtime_authorization"]="NOT_RUN";value["intent_approval"]="NOT_RUN";value["external_execution"]="NOT_RUN";
    // Attaches each declared rule's predicate, each transition's contract, and each action's roles
    // and schemas. This lets the answer show what the fixture tests exercised.
    value["predicates"]=new JsonArray(Strings(value["declared_rules"]!).Select(id=>new JsonObject{["rule_id"]=id,["predicate"]=elements[id]["config"]!["predicate"]!.DeepClone()}).ToArray());
    var process=elements[S(row!,"process")]["config"]!;value["transitions"]=new JsonArray(Strings(process["transitions"]!).Order(StringComparer.Ordinal).Select(id=>new JsonObject{["transition_id"]=id,["contract"]=Copy(elements[id]["config"]!,"from_state","to_state","action","rules")}).ToArray());
    foreach(var condition in value["action_conditions"]!.AsArray())
    {var contract=elements[S(condition!,"action")]["config"]!;foreach(var f in new[]{"allowed_roles","input_schema","output_schema"})condition![f]=contract[f]!.DeepClone();}
    answer["status"]=reasons.Count==0?"ANSWERED":"UNKNOWN";answer["unknown_reasons"]=Array(reasons);}
   if(S(row!,"category")=="requirement_tests")
    foreach(var r in value["traceability"]!.AsArray()) foreach(var a in r!["tests"]!.AsArray()) if(S(a!,"test_kind")=="action")a!["execution"]=actionTests.TryGetValue(S(a,"id"),out var test)?test["status"]!.DeepClone():"NOT_RUN";
   budget+=CanonicalJson.Encode(row).Length;Require(budget<=4194304,"competency_report_size");}
  // The final stamp and a final size check on the whole report.
  result["evaluator_version"]=VersionV4;result["validation_context"]=context;result["validation_context_hash"]=contextHash;result["evaluation_scope"]="MODEL_CONTRACT_AND_FIXTURES";Require(CanonicalJson.Encode(result).Length<=4194304,"competency_report_size");
 }
}
