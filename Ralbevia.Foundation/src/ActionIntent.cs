/*
 * Validates a model action request against a prepared model package and a caller context, then
 * freezes the accepted request as a canonical JSON document with a hash. Create first checks the
 * context (scope ids, pinned hashes, actor, expiry), then runs ModelActionPreflight.Prepare on the
 * package. It then resolves the requested action, process and optional agent among the package
 * elements and validates the input against the action's schema. Each failed check throws
 * ContractException with a short code. The instance keeps only the canonical text and its hash.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Ralbevia.Foundation;
public sealed class ActionIntent
{
    public const string Protocol = "ralbevia.action.intent.v1";
    public string CanonicalDocument { get; }
    public string Hash { get; }
    /// <summary>
    /// Parses CanonicalDocument again on every access, so edits to the returned object never reach
    /// the stored text or Hash.
    /// </summary>
    public JsonObject Document => JsonNode.Parse(CanonicalDocument)!.AsObject();
    private ActionIntent(JsonObject document) { CanonicalDocument = Encoding.UTF8.GetString(CanonicalJson.Encode(document)); Hash = CanonicalJson.Hash(document); }
    private static void Require(bool condition, string code){if(!condition) throw new ContractException(code);}
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; \A and \z anchor the whole string, so uppercase
    /// digits or a trailing newline fail.
    /// </summary>
    private static bool Pin(string? value)=>value is not null && Regex.IsMatch(value,@"\A[a-f0-9]{64}\z");
    /// <summary>
    /// Returns the field only when it is a JSON string that is non-blank and at most maximum
    /// characters (default 128); a missing, numeric or overlong field throws
    /// "action_intent_request".
    /// </summary>
    private static string Text(JsonObject value,string field,int maximum=128)=>value[field] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && s.Length<=maximum ? value[field]!.GetValue<string>():throw new ContractException("action_intent_request");
    public static ActionIntent Create(ActionIntentContext context,JsonObject package,JsonObject request,DateTimeOffset now,JsonObject? parent=null)
    {
        Require(context.TenantId!=Guid.Empty && context.ProjectId!=Guid.Empty && context.ModelVersionId!=Guid.Empty,"action_intent_scope");
        Require(Pin(context.ReleaseHash) && Pin(context.AuthorizationHash),"action_intent_context");
        Require(!string.IsNullOrWhiteSpace(context.ActorId) && context.ActorId!.Length<=512 && context.ActorKind is "HUMAN" or "OPERATIONAL_AGENT",
            "action_intent_actor");
        // Humans must carry no AgentId, while operational agents need a non-blank AgentId of at
        // most 128 characters.
        Require(context.ActorKind=="HUMAN"?context.AgentId is null:!string.IsNullOrWhiteSpace(context.AgentId) && context.AgentId!.Length<=128,"action_intent_actor");
        // A default now is rejected outright, and ExpiresAt must be strictly later than now.
        Require(now!=default && context.ExpiresAt>now,"action_intent_expired");
        var plan=ModelActionPreflight.Prepare(package,parent);Require(Guid.Parse(plan.Package["tenant_id"]!.GetValue<string>())==context.TenantId && Guid.Parse(plan.Package["project_id"]!.GetValue<string>())==context.ProjectId,"action_intent_scope");
        // Replaces the caller's object with one parsed from its serialized text, so the checks and
        // DeepClone calls below work on that copy.
        request=ModelPackage.Parse(request.ToJsonString());
        // The key set must equal these eight names exactly under ordinal comparison; an extra or
        // missing key fails.
        Require(request.Select(p=>p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(new[]{"process_id","action_id","action_version","object_id","expected_object_version","input",
            "ontology_version","idempotency_key"}),"action_intent_request");
        var process=Text(request,"process_id");var action=Text(request,"action_id");var version=Text(request,"action_version");var ontologyVersion=Text(request,"ontology_version");var idempotency=Text(request,"idempotency_key",256);
        // The "D" format needs the hyphenated 36-character form, and the all-zero Guid is refused.
        Require(Guid.TryParseExact(Text(request,"object_id"),"D",out var objectId) && objectId!=Guid.Empty,"action_intent_object");
        Require(request["expected_object_version"] is JsonValue expectedVersion && expectedVersion.TryGetValue<long>(out var expectedObjectVersion) && expectedObjectVersion>=0,"action_intent_object");
        Require(plan.Package["version"]!.GetValue<string>()==ontologyVersion,"action_intent_model_version");
        Require(plan.Elements.TryGetValue(action,out var actionElement) && actionElement!["kind"]!.GetValue<string>()=="ActionDefinition","action_intent_action");
        var actionConfig=actionElement["config"]!;Require(actionConfig["version"]!.GetValue<string>()==version,"action_intent_action_version");
        // The process must be a ProcessDefinition with at least one transition, looked up by id in
        // plan.Elements, whose config.action names this action.
        Require(plan.Elements.TryGetValue(process,out var processElement) && processElement["kind"]!.GetValue<string>()=="ProcessDefinition" && processElement["config"]!["transitions"]!.AsArray().Any(t=>
            plan.Elements[t!.GetValue<string>()]["config"]!["action"]!.GetValue<string>()==action),"action_intent_process");
        // An agent must list this action in its config, and the chosen process must list the
        // agent.
        if(context.AgentId is not null)
        {
            Require(plan.Elements.TryGetValue(context.AgentId,out var agent) && agent["kind"]!.GetValue<string>()=="AgentDefinition" && agent["config"]!["actions"]!.AsArray().Any(a=>a!.GetValue<string>()==action) &&
                processElement["config"]!["agents"]!.AsArray().Any(a=>a!.GetValue<string>()==context.AgentId),"action_intent_agent");
        }
        Require(request["input"] is not null && plan.Schemas[actionConfig["input_schema"]!.GetValue<string>()].Evaluate(request["input"]!).IsValid,"action_intent_input");
        // Pins the model hash, the canonical hash of the action element, and the risk and approval
        // flags copied from the action config; expires_at is written in UTC round-trip "O" form.
        var document=new JsonObject{["protocol"]=Protocol,["tenant_id"]=context.TenantId.ToString(),["project_id"]=context.ProjectId.ToString(),["model_version_id"]=context.ModelVersionId.ToString(),
            ["model_hash"]=plan.Hash,["release_hash"]=context.ReleaseHash,["authorization_hash"]=context.AuthorizationHash,["actor_id"]=context.ActorId,["actor_kind"]=context.ActorKind,["agent_id"]=context.AgentId,
            ["expires_at"]=context.ExpiresAt.UtcDateTime.ToString("O",CultureInfo.InvariantCulture),["process_id"]=process,["action_id"]=action,["action_version"]=version,
            ["action_definition_hash"]=CanonicalJson.Hash(actionElement),["object_id"]=objectId.ToString(),
            ["expected_object_version"]=request["expected_object_version"]!.DeepClone(),["input"]=request["input"]!.DeepClone(),["ontology_version"]=ontologyVersion,
            ["idempotency_key"]=idempotency,["risk"]=actionConfig["risk"]!.DeepClone(),["human_approval_required"]=actionConfig["human_approval_required"]!.DeepClone()};
        // Caps the canonical encoding at 1048576 bytes (1 MiB).
        Require(CanonicalJson.Encode(document).Length<=1048576,"action_intent_size");return new ActionIntent(document);
    }
}
