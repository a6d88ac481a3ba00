/*
 * Adds a version counter advance to a migration dry run without committing anything. Inputs are
 * round-tripped through JSON text and ModelPackage.Parse, and ModelInstanceMigration.DryRun builds
 * the plan and instances. Each instance's mapped version property is then set one above its
 * snapshot version. The plan is relabeled with a version_transition block, and the per-instance
 * and plan hashes are recomputed after those edits.
 */
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
/// <summary>
/// Non-committing preflight only.
/// </summary>

public static class VersionedModelInstanceMigration
{
    public static JsonObject DryRun(
        JsonObject sourceModel, JsonObject targetModel, ModelInstanceMigration.Proposal proposal,
        IReadOnlyList<ActionObjectSnapshot> snapshots, string sourceVersionProperty,
        JsonObject? sourceParent = null)
    {
        sourceModel = ModelPackage.Parse(sourceModel.ToJsonString());
        targetModel = ModelPackage.Parse(targetModel.ToJsonString());
        sourceParent = sourceParent is null ? null : ModelPackage.Parse(sourceParent.ToJsonString());
        snapshots = [.. snapshots];
        JsonObject dryRun = ModelInstanceMigration.DryRun(
            sourceModel, targetModel, proposal, snapshots, sourceParent);
        JsonObject propertyMap = dryRun["plan"]!["property_map"]!.AsObject();
        // The version property must map to a target property, and both fields must be required,
        // unitless integers.
        Require(!string.IsNullOrWhiteSpace(sourceVersionProperty)
            && propertyMap[sourceVersionProperty] is JsonValue, "migration_version_counter");
        string targetVersionProperty = propertyMap[sourceVersionProperty]!.GetValue<string>();
        foreach (JsonNode field in new[] { Field(sourceModel, sourceVersionProperty), Field(targetModel, targetVersionProperty) })
            Require(field["data_type"]?.ToString() == "integer" && field["required"]?.GetValue<bool>() == true
                && field["unit"] is null, "migration_version_counter");
        // ToDictionary throws if two snapshots share an ObjectId.
        Dictionary<Guid, ActionObjectSnapshot> byId = snapshots.ToDictionary(s => s.ObjectId);
        // Promote exactly one already-observed version and leave every other
        // matched value unchanged. No durable receipt is introduced here.
        foreach (JsonNode? node in dryRun["instances"]!.AsArray())
        {
            JsonObject instance = node!.AsObject();
            ActionObjectSnapshot snapshot = byId[Guid.Parse(instance["object_id"]!.ToString())];
            // The observed property must equal the snapshot Version. For example, Version 7 with
            // property value 7 yields 8 in both the after property and after_version.
            Require(snapshot.Observation["properties"]?[sourceVersionProperty] is JsonValue observed
                && observed.TryGetValue<long>(out long observedVersion) && observedVersion == snapshot.Version,
                "migration_version_snapshot");
            // The bound keeps next at most 2^53−1, the largest integer that JSON numbers hold
            // exactly.
            Require(snapshot.Version is > 0 and < 9007199254740991L, "migration_version_overflow");
            long next = snapshot.Version + 1;
            instance["after"]!["properties"]![targetVersionProperty] = next;
            instance["after_version"] = next;
            // Hashing after the edits keeps after_hash in step with the advanced value.
            instance["after_hash"] = CanonicalJson.Hash(instance["after"]!);
        }
        JsonObject innerPlan = dryRun["plan"]!.AsObject();
        innerPlan["protocol"] = "ralbevia.instance-migration-plan.v2";
        innerPlan["version_transition"] = new JsonObject
        {
            ["source_property"] = sourceVersionProperty,
            ["target_property"] = targetVersionProperty,
            ["increment"] = 1
        };
        // The plan hash is recomputed because protocol and version_transition changed the plan.
        dryRun["plan_hash"] = CanonicalJson.Hash(innerPlan);
        dryRun["value_comparison"] = "EXACT_EXCEPT_DECLARED_VERSION_ADVANCE";
        // The combined canonical size of plan and instances is capped at 4 MiB.
        Require(CanonicalJson.Encode(innerPlan).Length + CanonicalJson.Encode(dryRun["instances"]!).Length
            <= 4 * 1024 * 1024, "migration_plan_size");
        return dryRun;
    }
    internal static void Require(bool ok, string code = "migration_invalid")
    {
        if (!ok) throw new ContractException(code);
    }
    /// <summary>
    /// Single throws unless exactly one element has the given id.
    /// </summary>
    internal static JsonNode Field(JsonObject model, string id) =>
        model["elements"]!.AsArray().Single(e => e!["id"]!.ToString() == id)!["config"]!;
}
