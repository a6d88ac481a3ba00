/*
 * Checks an OcelSnapshot and turns it into an OCEL JSON document, plus a manifest of counts and
 * evidence proofs and a hash of that manifest. Project validates the header, the objects, their
 * canonical representatives, the mapping proofs and each event. Along the way it builds lookup
 * tables by uid and by (source, type, source object id), and ProjectValues then reuses them to
 * attach timestamped attribute values to objects. Event relationships and object-to-object links
 * come from each event's observation. Every output collection is sorted ordinally, so the result
 * does not depend on input order, and every Require failure throws ContractException with a code.
 */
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
    /// Eight objects per allowed event, which is 40,000.
    /// </summary>
    public const int MaxObjects = 8 * MaxEvents;
    /// <summary>
    /// 32 MiB, or 33,554,432, compared with the length of the canonical encoding of the whole
    /// result.
    /// </summary>
    public const int MaxBytes = 32 * 1024 * 1024;
    /// <summary>
    /// These are zipped by index with attributeValues in Project, so this order must match that
    /// array. Every event type also declares all six as strings.
    /// </summary>
    private static readonly string[] Attributes =
    [
        "ralbevia:source_id","ralbevia:content_hash","ralbevia:file_sha256",
        "ralbevia:row_sha256","ralbevia:mapping_sha256","ralbevia:original_timestamp",
    ];
    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, so
    /// null checks made inside Require narrow the later code.
    /// </summary>
    private static void Require(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,
        string code = "ocel_snapshot_invalid") { if (!value) throw new ContractException(code); }
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits. \A and \z anchor the whole string, so a trailing
    /// newline is rejected, which $ would have allowed.
    /// </summary>
    private static bool Hash(string? s)
        => s is not null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts 1 to 64 characters, starting with a lowercase letter followed by lowercase letters,
    /// digits, '_', '.' or '-'. For example, "order_item" passes and "Order" fails.
    /// </summary>
    private static bool Vocabulary(string? s)
        => s is not null && Regex.IsMatch(
            s,
            "\\A[a-z][a-z0-9_.-]{0,63}\\z",
            RegexOptions.CultureInvariant);
    /// <summary>
    /// Gives 32 hex digits with no hyphens. Output ids and ordinal sort keys both use this form.
    /// </summary>
    private static string Id(Guid id) => id.ToString("N");
    /// <summary>
    /// A missing key or a JSON null gives "", which makes the Hash and length checks fail rather
    /// than throw. The node itself must not be null.
    /// </summary>
    private static string S(JsonNode? n, string key) => n![key]?.ToString() ?? "";
    private static JsonArray Array(IEnumerable<JsonObject> nodes)
        => new(nodes.Select(n => (JsonNode?)n).ToArray());
    /// <summary>
    /// Enabled is true when any event carried an ObjectValues list, even an empty one.
    /// </summary>
    private sealed record ValueProjection(
        bool Enabled,
        Dictionary<Guid, JsonArray> Attributes,
        Dictionary<string, JsonArray> Types,
        JsonArray Proofs);
    /// <summary>
    /// Called only after Project has checked every event, so the observation deserialization here
    /// is not guarded again. Values are grouped by canonical object, attribute name and UTC tick.
    /// </summary>
    private static ValueProjection ProjectValues(
        OcelSnapshot snapshot,
        Dictionary<Guid, OcelSourceObject> objects,
        Dictionary<(Guid Source, string Type, string Id), Guid> keys)
    {
        bool enabled = false;
        var attributes = new Dictionary<Guid, JsonArray>();
        var types = new Dictionary<string, JsonArray>();
        var proofs = new JsonArray();
        // Keeps the first data type seen for each (object type, attribute name). A later different
        // type throws.
        var dataTypes = new Dictionary<(string Type, string Name), string>();
        // Keyed by canonical uid, attribute name and UTC ticks, it holds the first value and the
        // evidence of every event that reported it.
        var conflicts = new Dictionary<(Guid Id, string Name, long Time), (BusinessObjectValue V,
            List<JsonObject> Events)>();
        foreach (var e in snapshot.Events)
        {
            // RecordedAt, when present, must be UTC because it is written in "O" form into the
            // value proofs.
            Require(e.RecordedAt is null || e.RecordedAt.Value.Offset == TimeSpan.Zero,
                "ocel_evidence_invalid");
            var ev = JsonSerializer.Deserialize<BusinessEvent>(e.Payload["observation"],
                PolicyVerifier.JsonOptions)!;
            // Set by a non-null list even if it is empty, which decides whether the manifest gets
            // object_value_proofs.
            enabled |= ev.ObjectValues is not null;
            foreach (var v in ev.ObjectValues ?? [])
            {
                // Maps the value's source key to its object and then to that object's
                // representative, so values of merged objects land on the representative.
                var id = objects[keys[(e.SourceId, v.ObjectType, v.ObjectId)]].CanonicalUid;
                // Scoping the name by source keeps the same column name from two sources as two
                // separate attributes.
                var name = "ralbevia:value:" + Id(e.SourceId) + ":" + v.Name;
                var key = (objects[id].ObjectType, name);
                if (dataTypes.TryGetValue(key, out var existing))
                    Require(existing == v.DataType, "ocel_value_type_conflict");
                else dataTypes[key] = v.DataType;
                // Two events at the same instant for the same object and attribute share a key,
                // and their values must then be identical.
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
        // The order is canonical uid in N form, then attribute name, then time, so the per-object
        // arrays and the proofs come out deterministic.
        foreach (var g in conflicts.OrderBy(v => Id(v.Key.Id), StringComparer.Ordinal)
            .ThenBy(v => v.Key.Name, StringComparer.Ordinal).ThenBy(v => v.Key.Time))
        {
            if (!attributes.TryGetValue(g.Key.Id, out var arr))
                attributes[g.Key.Id] = arr = new JsonArray();
            var time = new DateTimeOffset(g.Key.Time, TimeSpan.Zero).ToString("O");
            // value_hash covers the typed JSON form while lexical_hash covers only the raw string,
            // so a proof pins down both.
            var tagged = BusinessValues.JsonValue(g.Value.V);
            // The OCEL value is the raw lexical string, which is why every declared attribute type
            // below is "string".
            arr.Add(new JsonObject { ["name"] = g.Key.Name, ["time"] = time, ["value"] = g.Value.V.Value });
            proofs.Add(new JsonObject { ["object_id"] = "o:" + Id(g.Key.Id), ["attribute"] = g.Key.Name, ["time"] = time,
                ["name"] = g.Value.V.Name, ["data_type"] = g.Value.V.DataType,
                ["value_hash"] = CanonicalJson.Hash(tagged),
                ["lexical_hash"] = CanonicalJson.Hash(JsonValue.Create(g.Value.V.Value)),
                ["events"] = Array(g.Value.Events.OrderBy(
                    p => S(p, "event_id"), StringComparer.Ordinal))});
        }
        foreach (var d in dataTypes.OrderBy(d => d.Key.Type, StringComparer.Ordinal)
            .ThenBy(d => d.Key.Name, StringComparer.Ordinal))
        {
            if (!types.TryGetValue(d.Key.Type, out var arr))
                types[d.Key.Type] = arr = new JsonArray();
            // Declared as "string" whatever the DataType, matching the raw strings emitted per
            // object.
            arr.Add(new JsonObject { ["name"] = d.Key.Name, ["type"] = "string" });
        }
        return new(enabled, attributes, types, proofs);
    }

    /// <summary>
    /// Checks the snapshot and returns its OCEL 2.0 JSON with a manifest of counts and proofs:
    /// { ocel, manifest, manifest_hash }. Objects are named "o:" plus the canonical uid and events
    /// "e:" plus the event id, both in "N" form.
    /// </summary>
    public static JsonObject Project(OcelSnapshot snapshot)
    {
        // Requires non-empty ids, 1 to 500 distinct non-empty sources, a UTC window with From
        // before To, a known perspective, and the size caps. A null array fails its property
        // pattern.
        Require(snapshot is not null && snapshot.TenantId != Guid.Empty && snapshot.ProjectId != Guid.Empty &&
            snapshot.SourceIds is { Length: > 0 and <= 500 } && snapshot.SourceIds.All(x => x != Guid.Empty) &&
            snapshot.SourceIds.Distinct().Count() == snapshot.SourceIds.Length && snapshot.From.Offset == TimeSpan.Zero &&
            snapshot.To.Offset == TimeSpan.Zero && snapshot.From < snapshot.To && snapshot.MappingRevision >= 0 &&
            snapshot.Perspective is "source_objects" or "resolved_objects" && snapshot.Objects is { Length: <= MaxObjects } &&
            snapshot.Events is { Length: <= MaxEvents } && snapshot.MappingProofs is not null);
        var objects = new Dictionary<Guid, OcelSourceObject>();
        // Maps (source, type, source object id) to an object uid, so events can resolve the
        // objects they name.
        var keys = new Dictionary<(Guid Source, string Type, string Id), Guid>();
        // Because && short-circuits, TryAdd runs only after the other checks pass, and a duplicate
        // uid or a duplicate source key fails. All objects are registered before the next loop, so
        // representatives may appear in any order.
        foreach (var o in snapshot.Objects)
            // Source objects stand for themselves; resolved objects may point at another object
            // as their canonical representative.
            Require(o is not null && o.ObjectUid != Guid.Empty && snapshot.SourceIds.Contains(o.SourceId) && Vocabulary(o.ObjectType) &&
                !string.IsNullOrEmpty(o.SourceObjectId) && (snapshot.Perspective == "resolved_objects" || o.CanonicalUid == o.ObjectUid) &&
                objects.TryAdd(o.ObjectUid, o) && keys.TryAdd((o.SourceId, o.ObjectType, o.SourceObjectId), o.ObjectUid), "ocel_object_invalid");
        // The representative must be an object of the snapshot that stands for itself and has the
        // member's type, since one OCEL object has one type.
        foreach (var o in snapshot.Objects)
            Require(objects.TryGetValue(o.CanonicalUid, out var canonical) && canonical.CanonicalUid == canonical.ObjectUid &&
                canonical.ObjectType == o.ObjectType, "ocel_object_invalid");
        // Proposal ids must be non-empty and distinct, and both hashes must be 64 lowercase hex
        // digits.
        var mappingIds = new HashSet<Guid>();
        foreach (var m in snapshot.MappingProofs)
            Require(m is not null && m.ProposalId != Guid.Empty && mappingIds.Add(m.ProposalId) && Hash(m.ProposalHash) && Hash(m.DecisionHash),
                "ocel_mapping_proof_invalid");
        var eventIds = new HashSet<Guid>();
        // Time is kept beside each node so the final sort uses the instant, not the formatted
        // string.
        var events = new List<(DateTimeOffset Time, string Id, JsonObject Node)>();
        var related = new Dictionary<Guid, List<(string Object, string Qualifier)>>();
        // Keyed by canonical from, to and qualifier, so one link reported by several events keeps
        // one entry with several proofs.
        var links = new Dictionary<(string From, string To, string Qualifier), List<JsonObject>>();
        var eventObjects = 0;
        foreach (var e in snapshot.Events)
        {
            // A payload missing file_sha256, mapping_sha256 or transformation_version fails here,
            // because S returns "" for it.
            Require(e is not null && e.EventId != Guid.Empty && eventIds.Add(e.EventId) && snapshot.SourceIds.Contains(e.SourceId) &&
                e.Payload is not null && Hash(e.ContentHash) && Hash(S(e.Payload, "file_sha256")) && Hash(S(e.Payload, "mapping_sha256")) &&
                S(e.Payload, "transformation_version").Length != 0, "ocel_evidence_invalid");
            BusinessEvent? ev;
            // A malformed observation becomes a contract error instead of a JsonException.
            try { ev = JsonSerializer.Deserialize<BusinessEvent>(e.Payload["observation"], PolicyVerifier.JsonOptions); }
            catch (JsonException) { throw new ContractException("ocel_evidence_invalid"); }
            // The content hash must be the event's own, and the event must fall inside the
            // snapshot window, From inclusive and To exclusive.
            Require(ev is not null && BusinessContent.Hash(ev) == e.ContentHash && Hash(ev.RowSha256) && ev.OccurredAtUtc.Offset == TimeSpan.Zero &&
                ev.OccurredAtUtc >= snapshot.From && ev.OccurredAtUtc < snapshot.To && Vocabulary(ev.Activity) && Vocabulary(ev.ObjectType),
                "ocel_evidence_invalid");
            // Lookups are scoped to this event's source and return the representative's id. An
            // unknown object fails the event.
            string Canonical(string type, string id) =>
                keys.TryGetValue((e.SourceId, type, id), out var uid) ? "o:" + Id(objects[uid].CanonicalUid) : throw new ContractException("ocel_evidence_invalid");
            // Link evidence. Unlike value evidence, it carries no recorded_at.
            JsonObject Proof(string column) => new()
            {
                ["event_id"] = e.EventId.ToString(), ["source_id"] = e.SourceId.ToString(), ["source_column"] = column,
                ["content_hash"] = e.ContentHash, ["file_sha256"] = S(e.Payload, "file_sha256"), ["row_sha256"] = ev.RowSha256,
                ["mapping_sha256"] = S(e.Payload, "mapping_sha256"), ["transformation_version"] = S(e.Payload, "transformation_version")
            };
            // The row's own object is qualified "object"; a related object by the column it came
            // from. A repeated pair is kept once.
            var relationships = new List<(string Object, string Qualifier)> { (Canonical(ev.ObjectType, ev.ObjectId), "object") };
            foreach (var r in ev.RelatedObjects ?? [])
                relationships.Add((Canonical(r.ObjectType, r.ObjectId), r.SourceColumn));
            // Drops only exact repeats of (object, qualifier). If the row's object and a related
            // object resolve to one representative, both pairs stay because their qualifiers
            // differ.
            relationships = [.. relationships.Distinct().OrderBy(r => r.Object, StringComparer.Ordinal).ThenBy(r => r.Qualifier, StringComparer.Ordinal)];
            // Counted after deduplication, so event_object_count equals the relationships actually
            // emitted.
            eventObjects += relationships.Count;
            foreach (var r in ev.ObjectRelationships ?? [])
            {
                Require(Vocabulary(r.Qualifier), "ocel_evidence_invalid");
                var key = (Canonical(r.FromObjectType, r.FromObjectId), Canonical(r.ToObjectType, r.ToObjectId), r.Qualifier);
                if (!links.TryGetValue(key, out var proofs)) links[key] = proofs = [];
                proofs.Add(Proof(r.SourceColumn));
            }
            // OccurredAtUtc was checked to have zero offset, so this fixes the "O" output to the
            // "+00:00" form.
            var time = new DateTimeOffset(ev.OccurredAtUtc.UtcTicks, TimeSpan.Zero).ToString("O");
            // Same order as Attributes.
            string[] attributeValues = [e.SourceId.ToString(), e.ContentHash, S(e.Payload, "file_sha256"), ev.RowSha256,
                S(e.Payload, "mapping_sha256"), ev.OriginalTimestamp];
            events.Add((ev.OccurredAtUtc, "e:" + Id(e.EventId), new JsonObject
            {
                ["id"] = "e:" + Id(e.EventId), ["type"] = ev.Activity, ["time"] = time,
                ["attributes"] = Array(Attributes.Select((name, i) => new JsonObject { ["name"] = name, ["value"] = attributeValues[i] })),
                ["relationships"] = Array(relationships.Select(r => new JsonObject { ["objectId"] = r.Object, ["qualifier"] = r.Qualifier }))
            }));
        }
        // Runs after the loop so that every payload it deserializes has already passed the
        // evidence checks.
        var values = ProjectValues(snapshot, objects, keys);
        foreach (var link in links.Keys)
        {
            // Strips the "o:" prefix to recover the representative uid. A link is listed only on
            // its from object.
            var from = Guid.ParseExact(link.From[2..], "N");
            if (!related.TryGetValue(from, out var list)) related[from] = list = [];
            list.Add((link.To, link.Qualifier));
        }
        // Only objects that stand for themselves are emitted. Members appear through their
        // representative's id.
        var canonicalObjects = objects.Values.Where(o => o.CanonicalUid == o.ObjectUid).OrderBy(o => Id(o.ObjectUid), StringComparer.Ordinal).ToArray();
        var ocel = new JsonObject
        {
            ["objectTypes"] = Array(canonicalObjects.Select(o => o.ObjectType).Distinct().Order(StringComparer.Ordinal).Select(type => new JsonObject
            {
                ["name"] = type, ["attributes"] = values.Types.TryGetValue(type, out var declared) ? declared : new JsonArray()
            })),
            ["eventTypes"] = Array(events.Select(e => e.Node["type"]!.GetValue<string>()).Distinct().Order(StringComparer.Ordinal).Select(type => new JsonObject
            {
                ["name"] = type, ["attributes"] = Array(Attributes.Select(name => new JsonObject { ["name"] = name, ["type"] = "string" }))
            })),
            ["objects"] = Array(canonicalObjects.Select(o => new JsonObject
            {
                ["id"] = "o:" + Id(o.ObjectUid), ["type"] = o.ObjectType,
                ["attributes"] = values.Attributes.TryGetValue(o.ObjectUid, out var attributes) ? attributes : new JsonArray(),
                ["relationships"] = Array((related.TryGetValue(o.ObjectUid, out var list) ? list : [])
                    .OrderBy(r => r.Item1, StringComparer.Ordinal).ThenBy(r => r.Item2, StringComparer.Ordinal)
                    .Select(r => new JsonObject { ["objectId"] = r.Item1, ["qualifier"] = r.Item2 }))
            })),
            // Events are ordered by time, then by id, so the output does not depend on input order.
            ["events"] = Array(events.OrderBy(e => e.Time).ThenBy(e => e.Id, StringComparer.Ordinal).Select(e => e.Node))
        };
        // Source ids are ordered by N form. object_object_count counts distinct links, not their
        // proofs.
        var manifest = new JsonObject
        {
            ["projection_version"] = Version, ["tenant_id"] = snapshot.TenantId.ToString(), ["project_id"] = snapshot.ProjectId.ToString(),
            ["source_ids"] = new JsonArray(snapshot.SourceIds.OrderBy(Id, StringComparer.Ordinal).Select(x => (JsonNode?)x.ToString()).ToArray()),
            ["from"] = snapshot.From.ToString("O"), ["to"] = snapshot.To.ToString("O"), ["mapping_revision"] = snapshot.MappingRevision,
            ["perspective"] = snapshot.Perspective, ["event_count"] = events.Count, ["object_count"] = canonicalObjects.Length,
            ["event_object_count"] = eventObjects, ["object_object_count"] = links.Count,
            ["object_relationship_proofs"] = Array(links.OrderBy(l => l.Key.From, StringComparer.Ordinal).ThenBy(l => l.Key.To, StringComparer.Ordinal)
                .ThenBy(l => l.Key.Qualifier, StringComparer.Ordinal).Select(l => new JsonObject
                {
                    ["from_object_id"] = l.Key.From, ["to_object_id"] = l.Key.To, ["qualifier"] = l.Key.Qualifier,
                    ["events"] = Array(l.Value.OrderBy(p => S(p, "event_id"), StringComparer.Ordinal).ThenBy(p => S(p, "source_column"), StringComparer.Ordinal))
                })),
            ["mapping_proofs"] = Array(snapshot.MappingProofs.OrderBy(m => Id(m.ProposalId), StringComparer.Ordinal).Select(m => new JsonObject
            {
                ["proposal_id"] = m.ProposalId.ToString(), ["proposal_hash"] = m.ProposalHash, ["decision_hash"] = m.DecisionHash
            }))
        };
        // Added only when some event carried ObjectValues, so snapshots without values keep the
        // manifest shape they had.
        if (values.Enabled) manifest["object_value_proofs"] = values.Proofs;
        // manifest_hash covers the manifest alone, not the ocel body.
        var result = new JsonObject { ["ocel"] = ocel, ["manifest"] = manifest, ["manifest_hash"] = CanonicalJson.Hash(manifest) };
        // Checked after the whole result is built. An oversized result throws ocel_snapshot_size
        // instead of being returned.
        Require(CanonicalJson.Encode(result).Length <= MaxBytes, "ocel_snapshot_size");
        return result;
    }
}
