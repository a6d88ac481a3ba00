using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ralbevia.BusinessLog;
namespace Ralbevia.Foundation;

/// <summary>Exports verified OCEL 2.0 JSON snapshots of canonical objects, events, and proofs.</summary>
public static class BusinessOcel
{
    public const string Version = "ralbevia.ocel-json.v1";
    public const int MaxEvents = 5_000;
    /// <summary>
    /// With 5,000 events this allows 40,000 objects, eight per event.
    /// </summary>
    public const int MaxObjects = 8 * MaxEvents;
    public const int MaxBytes = 32 * 1024 * 1024;
    private static readonly string[] Attributes =
    [
        "ralbevia:source_id","ralbevia:content_hash","ralbevia:file_sha256",
        "ralbevia:row_sha256","ralbevia:mapping_sha256","ralbevia:original_timestamp",
    ];
    private static void Require(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,
        string code = "ocel_snapshot_invalid") { if (!value) throw new ContractException(code); }
    /// <summary>
    /// Accepts only lowercase 64-digit hex, so uppercase digests fail.
    /// </summary>
    private static bool Hash(string? s)
        => s is not null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    private static bool Vocabulary(string? s)
        => s is not null && Regex.IsMatch(
            s,
            "\\A[a-z][a-z0-9_.-]{0,63}\\z",
            RegexOptions.CultureInvariant);
    /// <summary>
    /// "N" gives 32 lowercase hex digits with no hyphens, which keeps names and sort keys stable.
    /// </summary>
    private static string Id(Guid id) => id.ToString("N");
    private static string S(JsonNode? n, string key) => n![key]?.ToString() ?? "";
    private static JsonArray Array(IEnumerable<JsonObject> nodes)
        => new(nodes.Select(n => (JsonNode?)n).ToArray());
    private sealed record ValueProjection(
        bool Enabled,
        Dictionary<Guid, JsonArray> Attributes,
        Dictionary<string, JsonArray> Types,
        JsonArray Proofs);
    private static ValueProjection ProjectValues(
        OcelSnapshot snapshot,
        Dictionary<Guid, OcelSourceObject> objects,
        Dictionary<(Guid Source, string Type, string Id), Guid> keys)
    {
        bool enabled = false;
        var attributes = new Dictionary<Guid, JsonArray>();
        var types = new Dictionary<string, JsonArray>();
        var proofs = new JsonArray();
        var types2 = new Dictionary<(string Type, string Name), string>();
        var conflicts = new Dictionary<(Guid Id, string Name, long Time), (BusinessObjectValue V,
            List<JsonObject> Events)>();
        foreach (var e in snapshot.Events)
        {
            // Recorded times must be UTC or absent; any other offset is rejected rather than
            // normalised.
            Require(e.RecordedAt is null || e.RecordedAt.Value.Offset == TimeSpan.Zero,
                "ocel_evidence_invalid");
            var ev = JsonSerializer.Deserialize<BusinessEvent>(e.Payload["observation"],
                PolicyVerifier.JsonOptions)!;
            // Turns on when any event has a value list, even an empty one, so the export can tell
            // "no values" from "not recorded".
            enabled |= ev.ObjectValues is not null;
            foreach (var v in ev.ObjectValues ?? [])
            {
                // Both lookups throw if an event names an object missing from the keys, and the
                // canonical uid must itself be a key of objects.
                var id = objects[keys[(e.SourceId, v.ObjectType, v.ObjectId)]].CanonicalUid;
                // The source id is part of the attribute name, so equal column names from
                // different sources never meet in the type or value checks.
                var name = "ralbevia:value:" + Id(e.SourceId) + ":" + v.Name;
                // Data types are fixed per object type and attribute, so one type cannot carry a
                // name as text in one object and a number in another.
                var key = (objects[id].ObjectType, name);
                if (types2.TryGetValue(key, out var existing))
                    Require(existing == v.DataType, "ocel_value_type_conflict");
                else types2[key] = v.DataType;
                // Keying on UtcTicks makes the same instant given with different offsets one slot,
                // so those values must agree too.
                var ck = (id, name, ev.OccurredAtUtc.UtcTicks);
                if (conflicts.TryGetValue(ck, out var c))
                    Require(c.V.Value == v.Value && c.V.DataType == v.DataType,
                        "ocel_value_conflict");
                else conflicts[ck] = (v, []);
                // First-wins: at one (entity, attribute, time) the full value
                // tuple is equal-or-rejected, so the retained (V, events) is
                // identical in any order.
                var entry = conflicts[ck];
                entry.Events.Add(new() {
                    ["event_id"] = e.EventId.ToString(), ["source_id"] = e.SourceId.ToString(),
                    ["source_column"] = v.SourceColumn, ["content_hash"] = e.ContentHash,
                    ["file_sha256"] = S(e.Payload, "file_sha256"),
                    ["row_sha256"] = ev.RowSha256,
                    ["mapping_sha256"] = S(e.Payload, "mapping_sha256"),
                    ["transformation_version"] = S(e.Payload, "transformation_version"),
                    ["recorded_at"] = e.RecordedAt?.ToString("O")});
            }
        }
        // Ordinal sort on hex id, then name, then ticks makes the output independent of event
        // order.
        foreach (var g in conflicts.OrderBy(v => Id(v.Key.Id), StringComparer.Ordinal)
            .ThenBy(v => v.Key.Name, StringComparer.Ordinal).ThenBy(v => v.Key.Time))
        {
            if (!attributes.TryGetValue(g.Key.Id, out var arr))
                attributes[g.Key.Id] = arr = new JsonArray();
            var time = new DateTimeOffset(g.Key.Time, TimeSpan.Zero).ToString("O");
            var tagged = BusinessValues.JsonValue(g.Value.V);
            arr.Add(new JsonObject { ["name"] = g.Key.Name, ["time"] = time, ["value"] = g.Value.V.Value });
            proofs.Add(new JsonObject { ["object_id"] = "o:" + Id(g.Key.Id), ["attribute"] = g.Key.Name, ["time"] = time,
                ["name"] = g.Value.V.Name, ["data_type"] = g.Value.V.DataType,
                ["value_hash"] = CanonicalJson.Hash(tagged),
                ["lexical_hash"] = CanonicalJson.Hash(JsonValue.Create(g.Value.V.Value)),
                ["events"] = Array(g.Value.Events.OrderBy(
                    p => S(p, "event_id"), StringComparer.Ordinal))});
        }
        foreach (var d in types2.OrderBy(d => d.Key.Type, StringComparer.Ordinal)
            .ThenBy(d => d.Key.Name, StringComparer.Ordinal))
        {
            if (!types.TryGetValue(d.Key.Type, out var arr))
                types[d.Key.Type] = arr = new JsonArray();
            // Every attribute is declared as a string; the typed value is kept in each proof's
            // data_type and value_hash.
            arr.Add(new JsonObject { ["name"] = d.Key.Name, ["type"] = "string" });
        }
        return new(enabled, attributes, types, proofs);
    }
}
