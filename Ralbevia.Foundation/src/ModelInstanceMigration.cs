/*
 * Builds a dry-run plan for moving the instances of one process's object type from a source model
 * to a target model, without authorizing execution. DryRun prepares both models with
 * ModelActionPreflight and binds the proposal to their hashes, tenant, project and model id. It
 * then checks that the state and property maps are one-to-one covers and that each snapshot still
 * matches its expected version and observation hash. Only after those checks does it rewrite each
 * observation into its target form. Each failed check throws ContractException with a code naming
 * the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class ModelInstanceMigration
{
    /// <summary>
    /// Every check in DryRun goes through this helper, so the thrown code identifies the failed
    /// rule; it defaults to migration_plan_invalid.
    /// </summary>
    private static void Require(bool value, string code="migration_plan_invalid"){if(!value)throw new ContractException(code);}
    private static string S(JsonNode n,string key)=>n[key]!.GetValue<string>();
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, so a hash written in uppercase fails.
    /// </summary>
    private static bool Hash(string s)=>s.Length==64&&s.All(c=>c is>='0'and<='9'or>='a'and<='f');
    /// <summary>
    /// Used for the incompatibilities, freeze and rollback texts: each must be non-blank and at
    /// most 8192 characters.
    /// </summary>
    private static bool Description(string s)=>!string.IsNullOrWhiteSpace(s)&&s.Length<=8192;
    public sealed record Proposal(Guid TenantId,Guid ProjectId,Guid SourceId,string ProcessId,string SourceModelHash,string TargetModelHash,JsonObject StateMap,JsonObject PropertyMap,IReadOnlyList<Instance> Instances,string Incompatibilities,string FreezePlan,string RollbackPlan);
    public sealed record Instance(Guid ObjectId,long ExpectedVersion,string ObservationHash);

    public static JsonObject DryRun(JsonObject sourceModel,JsonObject targetModel,Proposal proposal,IReadOnlyList<ActionObjectSnapshot> snapshots,JsonObject? sourceParent=null)
    {
        // The prepared source package is passed as the second argument when preparing the target.
        var sourcePlan=ModelActionPreflight.Prepare(sourceModel,sourceParent); var targetPlan=ModelActionPreflight.Prepare(targetModel,sourcePlan.Package);
        // Both hashes must match the proposal and differ from each other, so a plan from a model
        // to itself is rejected.
        Require(proposal.SourceModelHash==sourcePlan.Hash&&proposal.TargetModelHash==targetPlan.Hash&&sourcePlan.Hash!=targetPlan.Hash,"migration_model_binding");
        // The package ids are compared with Guid.ToString output, which is lowercase and
        // hyphenated, so the package strings must use that exact form.
        Require(proposal.TenantId!=Guid.Empty&&proposal.ProjectId!=Guid.Empty&&proposal.SourceId!=Guid.Empty&&
            S(sourcePlan.Package,"tenant_id")==proposal.TenantId.ToString()&&S(targetPlan.Package,"tenant_id")==proposal.TenantId.ToString()&&
            S(sourcePlan.Package,"project_id")==proposal.ProjectId.ToString()&&S(targetPlan.Package,"project_id")==proposal.ProjectId.ToString()&&
            S(sourcePlan.Package,"model_id")==S(targetPlan.Package,"model_id"),"migration_scope");
        Require(Description(proposal.Incompatibilities)&&Description(proposal.FreezePlan)&&Description(proposal.RollbackPlan),"migration_plan_invalid");
        Require(sourcePlan.Elements.TryGetValue(proposal.ProcessId,out var sourceProcess)&&S(sourceProcess,"kind")=="ProcessDefinition"&&
            targetPlan.Elements.TryGetValue(proposal.ProcessId,out var targetProcess)&&S(targetProcess,"kind")=="ProcessDefinition","migration_process");
        var sourceConfig=sourcePlan.Elements[proposal.ProcessId]["config"]!;var targetConfig=targetPlan.Elements[proposal.ProcessId]["config"]!;
        var objectType=S(sourceConfig,"object_type");Require(S(targetConfig,"object_type")==objectType,"migration_object_type");
        var stateMap=ModelPackage.Parse(proposal.StateMap.ToJsonString()); var propertyMap=ModelPackage.Parse(proposal.PropertyMap.ToJsonString());
        static string[] States(JsonNode config)=>config["states"]!.AsArray().Select(state=>state!.GetValue<string>()).ToArray();
        // Collects the property definitions for this process's object type, keyed by id, with
        // their config.
        Dictionary<string,JsonNode> Properties(ModelActionPreflight.Plan model)=>model.Elements.Values.Where(n=>S(n,"kind")=="PropertyDefinition"&&S(n["config"]!,"object_type")==objectType)
            .ToDictionary(n=>S(n,"id"),n=>n["config"]!,StringComparer.Ordinal);
        // Requires the map's keys to equal the old set exactly and every value to be a string. The
        // values must be distinct and equal the new set, which makes the map a bijection: with new
        // keys {x,y}, {a:x,b:x} fails as lossy.
        void Mapping(JsonObject map,IEnumerable<string> oldKeys,IEnumerable<string> newKeys){var keys=map.Select(p=>p.Key).ToHashSet(StringComparer.Ordinal);
            Require(keys.SetEquals(oldKeys),"migration_mapping_coverage");Require(map.All(p=>p.Value is JsonValue value&&value.TryGetValue<string>(out _)),"migration_mapping_invalid");
            var values=map.Select(p=>p.Value!.GetValue<string>()).ToArray();Require(values.Distinct(StringComparer.Ordinal).Count()==values.Length&&values.ToHashSet(StringComparer.Ordinal).SetEquals(newKeys),"migration_mapping_lossy");}
        Dictionary<string,JsonNode> source=Properties(sourcePlan);var target=Properties(targetPlan);Mapping(stateMap,States(sourceConfig),States(targetConfig));Mapping(propertyMap,source.Keys,target.Keys);
        // Each mapped property must keep its data_type and a deep-equal unit, because values are
        // copied without conversion.
        foreach(var entry in propertyMap){var sp=entry.Key;var tp=entry.Value!.GetValue<string>();Require(S(source[sp],"data_type")==S(target[tp],"data_type")&&JsonNode.DeepEquals(source[sp]["unit"],target[tp]["unit"]),"migration_conversion_unsupported");}
        var instances=proposal.Instances.ToArray();var snapshotsOrdered=snapshots.ToArray();
        // Allows 1 to 1000 instances, one snapshot per instance, and versions from 1 up to but
        // excluding 9007199254740991 (2^53 − 1). Object ids must be distinct on both sides.
        Require(instances.Length is>0 and<=1000&&instances.Length==snapshotsOrdered.Length&&instances.All(i=>i.ObjectId!=Guid.Empty&&i.ExpectedVersion is>0 and<9007199254740991&&Hash(i.ObservationHash))&&
            instances.Select(i=>i.ObjectId).Distinct().Count()==instances.Length&&snapshotsOrdered.Select(s=>s.ObjectId).Distinct().Count()==snapshotsOrdered.Length,"migration_instance_set");
        var instanceArray=new JsonArray();var planInstances=new JsonArray();
        // Sorting by ObjectId makes the output order independent of input order, which keeps
        // plan_hash stable.
        foreach(var instance in instances.OrderBy(i=>i.ObjectId)){
            // Duplicate snapshot ids were already rejected, so a null here means no snapshot
            // exists for this instance.
            var snapshot=snapshotsOrdered.SingleOrDefault(s=>s.ObjectId==instance.ObjectId);Require(snapshot!=null,"migration_instance_set");
            Require(snapshot!.TenantId==proposal.TenantId&&snapshot.ProjectId==proposal.ProjectId&&snapshot.SourceId==proposal.SourceId,"migration_scope");
            var observation=ModelPackage.Parse(snapshot.Observation.ToJsonString());
            Require(snapshot.Version==instance.ExpectedVersion&&CanonicalJson.Hash(observation)==instance.ObservationHash,"migration_snapshot_changed");
            // The observation must hold exactly object_type, state and properties, and its state
            // must be a state_map key.
            Require(observation.Select(p=>p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["object_type","state","properties"])&&
                S(observation,"object_type")==objectType&&observation["properties"] is JsonObject&&stateMap.ContainsKey(S(observation,"state")),"migration_observation");
            var properties=observation["properties"]!.AsObject();var mapped=new JsonObject();
            // Each property must be defined in the source and its value must fit the source
            // definition. The same value must also fit the mapped target definition.
            foreach(var p in properties){var sourceId=p.Key;var current=p.Value;Require(source.TryGetValue(sourceId,out var type)&&ModelPredicates.ValueMatches(current,type),"migration_source_value");
                var targetId=propertyMap[sourceId]!.GetValue<string>();Require(ModelPredicates.ValueMatches(current,target[targetId]),"migration_target_value");
                // The value is copied as is, which the EXACT_COPY marker in the result reflects; a
                // null value stays null.
                mapped[targetId]=current?.DeepClone();}
            // Required properties must be present before mapping in the source and after mapping
            // in the target.
            Require(source.All(p=>!p.Value["required"]!.GetValue<bool>()||properties.ContainsKey(p.Key))&&target.All(p=>!p.Value["required"]!.GetValue<bool>()||mapped.ContainsKey(p.Key)),"migration_required_value");
            var after=new JsonObject{["object_type"]=objectType,["state"]=stateMap[S(observation,"state")]!.DeepClone(),["properties"]=mapped};
            instanceArray.Add(new JsonObject{["object_id"]=instance.ObjectId.ToString(),["expected_version"]=instance.ExpectedVersion,["observation_hash"]=instance.ObservationHash});
            // The after documents sit outside the plan object, so plan_hash covers the instance
            // ids, versions and before hashes but not the after values.
            planInstances.Add(new JsonObject{["object_id"]=instance.ObjectId.ToString(),["before_hash"]=instance.ObservationHash,["after_hash"]=CanonicalJson.Hash(after),["after"]=after});
        }
        var plan=new JsonObject{["protocol"]="ralbevia.instance-migration-plan.v1",["tenant_id"]=proposal.TenantId.ToString(),["project_id"]=proposal.ProjectId.ToString(),["source_id"]=proposal.SourceId.ToString(),
            ["model_id"]=S(sourcePlan.Package,"model_id"),["process_id"]=proposal.ProcessId,["source_model_hash"]=sourcePlan.Hash,["target_model_hash"]=targetPlan.Hash,["state_map"]=stateMap,["property_map"]=propertyMap,["instances"]=instanceArray,
            ["incompatibilities"]=proposal.Incompatibilities,["freeze_plan"]=proposal.FreezePlan,["rollback_plan"]=proposal.RollbackPlan};
        // The combined canonical encoding of the plan and the per-instance entries may not exceed
        // 4194304 in length.
        Require(CanonicalJson.Encode(plan).Length+CanonicalJson.Encode(planInstances).Length<=4194304,"migration_plan_size");
        // Every gate is reported as NOT_RUN and execution_authorized is false, so the result
        // describes the plan only.
        return new JsonObject{["plan"]=plan,["plan_hash"]=CanonicalJson.Hash(plan),["instances"]=planInstances,["instance_count"]=planInstances.Count,
            ["value_comparison"]="EXACT_COPY",["status"]="DRY_RUN",["publication_check"]="NOT_RUN",["gateway_quiescence"]="NOT_RUN",["freeze"]="NOT_RUN",["owner_approval"]="NOT_RUN",
            ["execution_authorized"]=false,["execution"]="NOT_RUN"};
    }
}
