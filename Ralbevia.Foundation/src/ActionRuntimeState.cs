/*
 * Holds an observed object snapshot and runs the runtime preflight for an intent.
 * ActionRuntimePreflight.Evaluate checks that the intent, the access grant and the snapshot agree
 * on scope, authority, expiry, freshness and version. It then calls ModelActionPreflight.Evaluate
 * and annotates the result with snapshot details. That preflight document is the one
 * ActionResultVerification later checks.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
public sealed class ActionObjectSnapshot
{
    /// <summary>
    /// Stored as a string, and Observation re-parses it on each read, so callers never share a
    /// mutable object.
    /// </summary>
    private readonly string observation;
    public Guid TenantId {get;} public Guid ProjectId {get;} public Guid SourceId {get;} public Guid ObjectId {get;} public long Version {get;} public DateTimeOffset ObservedAt {get;}
    public JsonObject Observation=>ModelPackage.Parse(observation);
    public ActionObjectSnapshot(Guid tenant,Guid project,Guid source,Guid objectId,long version,DateTimeOffset observedAt,JsonObject state)
    {
        // Versions must lie between 0 and 9007199254740991, which is 2^53−1.
        if(tenant==Guid.Empty||project==Guid.Empty||source==Guid.Empty||objectId==Guid.Empty||version<0 || version>9007199254740991 || observedAt==default)throw new ContractException("action_object_snapshot");
        TenantId=tenant;ProjectId=project;SourceId=source;ObjectId=objectId;Version=version;ObservedAt=observedAt;observation=ModelPackage.Parse(state.ToJsonString()).ToJsonString();
    }
}
public static class ActionRuntimePreflight
{
    private static void Require(bool value,string code){if(!value)throw new ContractException(code);}
    public static JsonObject Evaluate(ActionIntent intent,ActionAccess access,ActionObjectSnapshot snapshot,JsonObject model,DateTimeOffset now,TimeSpan maximumAge,JsonObject? parent=null)
    {
        var document=intent.Document;
        // Any mismatch among intent, access, snapshot and model scope, or a non-execute operation
        // or empty role list, fails with "scope_denied".
        Require(access.Operation=="execute" && !access.Roles.IsDefaultOrEmpty && access.TenantId==snapshot.TenantId && access.ProjectId==snapshot.ProjectId && access.SourceId==snapshot.SourceId &&
            document["tenant_id"]!.ToString()==access.TenantId.ToString() && document["project_id"]!.ToString()==access.ProjectId.ToString() && document["object_id"]!.ToString()==snapshot.ObjectId.ToString() &&
            model["model_id"]!.ToString()==access.ModelId && document["action_id"]!.ToString()==access.ActionId,"scope_denied");
        // agent_id is compared with ?. so a human intent's null matches a null AgentId.
        Require(document["actor_id"]!.ToString()==access.ActorId && document["actor_kind"]!.ToString()==access.ActorKind && document["agent_id"]?.ToString()==access.AgentId && document["authorization_hash"]!.ToString()==access.AuthorizationHash,"action_authority_changed");
        Require(DateTimeOffset.ParseExact(document["expires_at"]!.GetValue<string>(),"O",CultureInfo.InvariantCulture)>now,"action_intent_expired");
        // maximumAge must be above zero and at most five minutes.
        Require(maximumAge>TimeSpan.Zero && maximumAge<=TimeSpan.FromMinutes(5),"action_snapshot_age_policy");
        // Rejects snapshots from the future or older than maximumAge: observed 11:58:30 with now
        // 12:00:00 and a one-minute limit is 90 seconds old, so stale.
        Require(snapshot.ObservedAt<=now && now-snapshot.ObservedAt<=maximumAge,"action_snapshot_stale");
        // The snapshot version must equal the intent's expected version exactly.
        Require(snapshot.Version==document["expected_object_version"]!.GetValue<long>(),"action_object_version_conflict");
        // Actor kinds other than HUMAN are passed to the model as AGENT.
        var state=new JsonObject{["process_id"]=document["process_id"]!.DeepClone(),["action_id"]=document["action_id"]!.DeepClone(),["actor_kind"]=access.ActorKind=="HUMAN"?"HUMAN":"AGENT",
            ["agent_id"]=access.AgentId,["roles"]=new JsonArray(access.Roles.Select(r=>JsonValue.Create(r))!.ToArray()),
            ["input"]=document["input"]!.DeepClone(),["observation"]=snapshot.Observation};
        var preflight=ModelActionPreflight.Evaluate(model,state,parent);
        // A model whose hash differs from the one pinned in the intent fails as changed authority.
        Require(preflight["model_hash"]!.ToString()==document["model_hash"]!.ToString(),"action_authority_changed");
        preflight["intent_hash"]=intent.Hash;preflight["source_id"]=snapshot.SourceId.ToString();preflight["object_id"]=snapshot.ObjectId.ToString();preflight["object_version"]=snapshot.Version;
        preflight["observed_at"]=snapshot.ObservedAt.UtcDateTime.ToString("O",CultureInfo.InvariantCulture);
        // Marks that only a snapshot was checked and no atomic apply has run.
        preflight["observation_hash"]=CanonicalJson.Hash(snapshot.Observation);preflight["object_state_verification"]="SNAPSHOT_ONLY";preflight["atomic_apply"]="NOT_RUN";return preflight;
    }
}
