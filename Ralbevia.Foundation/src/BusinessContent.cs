/*
 * Computes a canonical content hash for a business event, so the same content yields the same hash
 * whatever order its collections arrive in. The five scalar fields are serialized with
 * PolicyVerifier.JsonOptions. The related-object, relationship and value lists are then added as
 * arrays sorted by ordinal keys, and CanonicalJson.Hash runs over the result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;

namespace Ralbevia.Foundation;

public static class BusinessContent
{
    public static string Hash(BusinessEvent entry)
    {
        var value = JsonSerializer.SerializeToNode(new
        {
            entry.SourceRecordId,
            entry.ObjectType,
            entry.ObjectId,
            entry.Activity,
            entry.OccurredAtUtc
        }, PolicyVerifier.JsonOptions)!.AsObject();
        // A null list and an empty list both leave the key out, so they hash alike.
        if (entry.RelatedObjects?.Length > 0)
            value["related_objects"] = new JsonArray(entry.RelatedObjects.OrderBy(r => r.ObjectType, StringComparer.Ordinal)
                .ThenBy(r => r.ObjectId, StringComparer.Ordinal)
                .Select(r => (JsonNode)new JsonObject { ["object_type"] = r.ObjectType, ["object_id"] = r.ObjectId }).ToArray());
        // Sorting on all five fields gives duplicates identical JSON, so input order cannot affect
        // this array.
        if (entry.ObjectRelationships?.Length > 0)
            value["object_relationships"] = new JsonArray(entry.ObjectRelationships
                .OrderBy(r => r.FromObjectType, StringComparer.Ordinal).ThenBy(r => r.FromObjectId, StringComparer.Ordinal)
                .ThenBy(r => r.ToObjectType, StringComparer.Ordinal).ThenBy(r => r.ToObjectId, StringComparer.Ordinal)
                .ThenBy(r => r.Qualifier, StringComparer.Ordinal)
                .Select(r => (JsonNode)new JsonObject { ["from_object_type"] = r.FromObjectType, ["from_object_id"] = r.FromObjectId,
                    ["to_object_type"] = r.ToObjectType, ["to_object_id"] = r.ToObjectId, ["qualifier"] = r.Qualifier }).ToArray());
        // Values tied on type, id and name keep their input order because OrderBy is stable, so
        // such ties with differing data type or value can change the hash.
        if (entry.ObjectValues?.Length > 0)
            value["object_values"] = new JsonArray(entry.ObjectValues.OrderBy(v => v.ObjectType, StringComparer.Ordinal)
                .ThenBy(v => v.ObjectId, StringComparer.Ordinal).ThenBy(v => v.Name, StringComparer.Ordinal)
                .Select(v => (JsonNode)new JsonObject { ["object_type"] = v.ObjectType, ["object_id"] = v.ObjectId,
                    ["name"] = v.Name, ["data_type"] = v.DataType, ["value"] = v.Value }).ToArray());
        return CanonicalJson.Hash(value);
    }
}

/// <summary>
/// Pairs a source and a typed, qualified relationship with a model relationship name.
/// </summary>
public sealed record BusinessRelationshipBinding(Guid SourceId, string FromType, string ToType,
    string Qualifier, string ModelRelationship);
