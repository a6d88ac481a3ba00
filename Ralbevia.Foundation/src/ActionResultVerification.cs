/*
 * Decides whether an adapter's reported result for an intent may be accepted, returning a JSON
 * verdict rather than throwing. A failed check yields status UNKNOWN with a reason and the intent
 * hash. A result goes on only when the verifier returns exactly the canonical hash of its
 * document. APPLIED results are then rechecked against a fresh model plan, the preflight document,
 * the action's output schema and the after-snapshot.
 */
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
public static class ActionResultVerification
{
    public static async Task<JsonObject> Verify(Guid attempt,ActionIntent intent,ActionAccess access,JsonObject model,JsonObject? parent,JsonObject preflight,ActionAdapterResult result,
        IActionResultVerifier verifier,CancellationToken cancellationToken)
    {
        JsonObject Reject(string reason)=>new(){["status"]="UNKNOWN",["reason"]=reason,["intent_hash"]=intent.Hash};
        if(result.Status=="UNKNOWN") return Reject("adapter_unknown");
        var hash=CanonicalJson.Hash(result.Document);
        // The verifier must return the same hash string; any other value rejects the result.
        if(await verifier.VerifyResultAsync(attempt,intent,result,cancellationToken)!=hash) return Reject("adapter_proof_unverified");
        if(result.Status=="APPLIED")
        {
            var plan=ModelActionPreflight.Prepare(model,parent);
            // The freshly prepared model, the intent and the preflight must share one model hash,
            // and the preflight must belong to this intent with outcome READY.
            if(plan.Hash != intent.Document["model_hash"]!.ToString() ||
                preflight["model_hash"]?.ToString()!=plan.Hash ||preflight["intent_hash"]?.ToString()!=intent.Hash ||preflight["outcome"]?.ToString()!="READY")
                return Reject("model_or_preflight_mismatch");
            var config=plan.Elements[intent.Document["action_id"]!.ToString()]["config"]!;
            if(result.Output is not {} output || !plan.Schemas[config["output_schema"]!.ToString()].Evaluate(output).IsValid)
                return Reject("output_schema_invalid");
            // Requires the same tenant, project, source and object, and a strictly higher version:
            // expected 4 needs an after-version of at least 5.
            if(result.After is not { } after || after.TenantId!=access.TenantId || after.ProjectId!=access.ProjectId || after.SourceId!=access.SourceId ||
                after.ObjectId.ToString()!=intent.Document["object_id"]!.ToString() || after.Version<=intent.Document["expected_object_version"]!.GetValue<long>())
                return Reject("result_object_mismatch");
            var observation=after.Observation;
            // The observed state must equal the to_state that the preflight predicted.
            if(observation["object_type"]?.ToString()!=config["object_type"]!.ToString() || observation["state"]?.ToString()!=preflight["to_state"]?.ToString())
                return Reject("result_state_mismatch");
        }
        else if(result.Status!="NOT_APPLIED") return Reject("adapter_status_invalid");
        // APPLIED maps to SUCCEEDED, and NOT_APPLIED passes through without model checks; both
        // record the evidence hash.
        return new JsonObject{["status"]=result.Status=="APPLIED"?"SUCCEEDED":"NOT_APPLIED",["intent_hash"]=intent.Hash,["evidence_hash"]=hash,
            ["evidence"]=result.Document,["verification"]="REGISTERED_ADAPTER_PROOF_AND_MODEL_CONTRACT"};
    }
}
