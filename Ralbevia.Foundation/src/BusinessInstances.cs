/*
 * Projects a validated model and an OCEL snapshot of business-log objects into an instances
 * document and a provenance record that ties every projected value, state and relationship back to
 * source event proofs. Project checks scope, bindings and source hashes, merges snapshot objects
 * by canonical id, derives properties through PropertyValues and states through StateValue, then
 * lets ApplyRelationships add relationship links in place. A proof counter shared through the
 * local EventProof caps the evidence that is emitted. Outputs are sorted ordinally so the hashes
 * over them do not depend on input order, and any failed check throws ContractException with a
 * code string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;

namespace Ralbevia.Foundation;

/// <summary>
/// Projects business-log OCEL objects and relationships as deterministic model instances with
/// exact, evidence-cited mappings.
/// </summary>
public static class BusinessInstances
{
    /// <summary>
    /// Used as the protocol only when there is no value evidence and no relationship bindings; the
    /// v2 and v3 protocols are picked further down in Project.
    /// </summary>
    public const string Version = "ralbevia.business.instances.v1";

    public static JsonObject Project(
        JsonObject model,
        OcelSnapshot snapshot,
        BusinessTypeBinding[] bindings,
        JsonObject? parent = null,
        BusinessRelationshipBinding[]? relationshipBindings = null)
    {
        // The returned value is recorded as model_hash in both the instances and the provenance.
        var modelHash = ModelPackage.Validate(model, parent);
        // The model must belong to the same tenant and project as the snapshot, compared through
        // their string forms.
        Require(S(model, "tenant_id") == snapshot.TenantId.ToString()
            && S(model, "project_id") == snapshot.ProjectId.ToString(), "scope_denied");
        var ocel = BusinessOcel.Project(snapshot);
        // A null relationship binding array is allowed only when the OCEL projection has no
        // object-to-object relations; otherwise those relations would be silently dropped.
        Require(relationshipBindings is not null || ocel["manifest"]!["object_object_count"]!.GetValue<int>() == 0,
            "business_instances_relationship_binding_required");
        Require(snapshot.Objects.Length > 0, "business_instances_empty");
        // Bounds: 1 to 500 type bindings with up to 500 properties each; a field is activity,
        // occurred_at_utc or value:<name>, and the "latest" selection is allowed only on value
        // fields.
        Require(bindings is { Length: > 0 and <= 500 } && bindings.All(static b =>
            b is not null && b.SourceId != Guid.Empty && !string.IsNullOrEmpty(b.SourceType)
            && !string.IsNullOrEmpty(b.ModelType) && b.Properties is { Length: <= 500 }
            && b.Properties.All(static p => p is not null && !string.IsNullOrEmpty(p.Property)
                && ((p.Field is "activity" or "occurred_at_utc") || ValueField(p.Field))
                && (p.Selection is null || (p.Selection == "latest" && ValueField(p.Field))))), "business_instances_binding_invalid");
        // Two bindings for the same source id and source type fail here.
        var mapping = bindings.ToDictionaryChecked();
        // Keyed by element id; a duplicate id makes ToDictionary throw ArgumentException rather
        // than ContractException.
        var elements = model["elements"]!.AsArray().ToDictionary(e => S(e!, "id"));
        var businessSources = model["sources"]!.AsArray().Where(static s => S(s!, "kind") == "business").ToArray();
        // Every source in the snapshot must be declared as a business source in the model.
        Require(snapshot.SourceIds.All(id => businessSources.Any(s => S(s!, "source_id") == id.ToString())), "scope_denied");
        // Each event's file_sha256 must equal the sha256 the model records for that source, so the
        // projection uses only the exact files the model cites.
        foreach (var e in snapshot.Events)
            Require(businessSources.Any(s => S(s!, "source_id") == e.SourceId.ToString()
                && S(s!, "sha256") == S(e.Payload, "file_sha256")), "business_instances_source_conflict");
        foreach (var b in bindings)
        {
            // A binding must name a snapshot source and a source type that occurs there, so
            // bindings matching nothing are rejected.
            Require(snapshot.SourceIds.Contains(b.SourceId) && snapshot.Objects.Any(o => o.SourceId == b.SourceId && o.ObjectType == b.SourceType), "business_instances_binding_invalid");
            Require(elements.TryGetValue(b.ModelType, out var type) && S(type!, "kind") == "ObjectType", "business_instances_binding_invalid");
            // Property names within one binding must be unique under ordinal comparison.
            Require(b.Properties.Select(static p => p.Property).Distinct(StringComparer.Ordinal).Count() == b.Properties.Length, "business_instances_binding_invalid");
            // Each property must be a PropertyDefinition whose config object_type equals the
            // binding's model type.
            foreach (var p in b.Properties)
                Require(elements.TryGetValue(p.Property, out var pd) && S(pd!, "kind") == "PropertyDefinition"
                    && S(pd!["config"]!, "object_type") == b.ModelType, "business_instances_binding_invalid");
        }
        // The converse of the check above: every snapshot object must be covered by some binding.
        Require(snapshot.Objects.All(o => mapping.ContainsKey((o.SourceId, o.ObjectType))), "business_instances_binding_incomplete");
        ValidateValueBindings(snapshot, bindings, elements);
        // Objects sharing a CanonicalUid merge into one instance; sorting by the 32-digit hex form
        // gives a stable order.
        var memberships = snapshot.Objects.GroupBy(static o => o.CanonicalUid).OrderBy(static g => g.Key.ToString("N"), StringComparer.Ordinal).ToArray();
        Require(memberships.Length <= 1000, "business_instances_size");
        var objects = new JsonArray();
        var evidence = new JsonArray();
        var proofs = 0;
        var propertyCount = 0;
        // Keys use "e:" plus 32 hex digits to match OCEL event ids; the indexer below throws
        // KeyNotFoundException for an OCEL event absent from the snapshot.
        var eventLookup = snapshot.Events.ToDictionary(e => $"e:{e.EventId:N}");
        // Builds a lookup from OCEL object id to the source events related to that object.
        var ocelRelations = ocel["ocel"]!["events"]!.AsArray()
            .SelectMany(e => e!["relationships"]!.AsArray().Select(r => (r!["objectId"]!.GetValue<string>(), eventLookup[e!["id"]!.GetValue<string>()]))).ToLookup(static x => x.Item1, static x => x.Item2);
        foreach (var membership in memberships)
        {
            // All members of a merged object must have bindings with the same shape hash, so the
            // first binding can stand for all of them even when source ids or types differ.
            var memberBindings = membership.Select(o => mapping[(o.SourceId, o.ObjectType)]).ToArray();
            var binding = memberBindings[0];
            Require(memberBindings.All(b => BindingShapeHash(b) == BindingShapeHash(binding)), "business_instances_mapping_conflict");
            var properties = new JsonObject();
            var values = new JsonArray();
            // Events are ordered by hex event id, not by time; an object with no related event is
            // rejected.
            var orderedEvents = ocelRelations[$"o:{membership.Key:N}"].OrderBy(static e => e.EventId.ToString("N"), StringComparer.Ordinal).ToArray();
            Require(orderedEvents.Length > 0, "business_instances_evidence_missing");
            foreach (var pBinding in binding.Properties.OrderBy(static p => p.Property, StringComparer.Ordinal))
            {
                // The counter spans all objects, capping property bindings at 40000 across the
                // whole projection.
                Require(++propertyCount <= 40000, "business_instances_size");
                // The expected data type comes from the PropertyDefinition's config.
                var selected = PropertyValues(pBinding, [.. membership], orderedEvents, elements[pBinding.Property]!["config"]!["data_type"]!.ToString());
                // At most 16 distinct values per property; more fails the projection instead of
                // being truncated.
                Require(selected.Count <= 16, "business_instances_size");
                // The property holds the distinct values in the ordinal order of their keys.
                properties[pBinding.Property] = new JsonArray([.. selected.Values.Select(static v => v.Value.DeepClone())]);
                foreach (var v in selected.Values) values.Add(new JsonObject
                {
                    ["property"] = pBinding.Property, ["field"] = pBinding.Field, ["value_hash"] = CanonicalJson.Hash(v.Value),
                    ["events"] = new JsonArray([.. v.Events.Select(e => (JsonNode)EventProof(e))])
                });
            }
            // EventProof is passed in so state proofs also count toward the shared proof limit.
            var state = StateValue(binding.State, [.. membership], orderedEvents, EventProof);
            // The relationships object starts empty and ApplyRelationships fills it later.
            objects.Add(new JsonObject
            {
                ["id"] = membership.Key.ToString(), ["type"] = binding.ModelType,
                ["properties"] = properties, ["relationships"] = new JsonObject(), ["state"] = state.State
            });
            var entry = new JsonObject
            {
                ["object_id"] = membership.Key.ToString(), ["model_type"] = binding.ModelType,
                ["members"] = new JsonArray([.. membership.OrderBy(static o => o.ObjectUid.ToString("N"), StringComparer.Ordinal)
                    .Select(static o => (JsonNode)new JsonObject { ["source_id"] = o.SourceId.ToString(), ["object_uid"] = o.ObjectUid.ToString(), ["source_type"] = o.ObjectType })]),
                ["events"] = new JsonArray([.. orderedEvents.Select(e => (JsonNode)EventProof(e))]), ["values"] = values
            };
            // state_mapping appears only when the binding declares a state.
            if (binding.State is not null) entry["state_mapping"] = state.Mapping;
            evidence.Add(entry);
        }
        var objectRelationships = ApplyRelationships(ocel, snapshot, objects, elements, relationshipBindings);
        // Value evidence exists if any event carries object_values or any binding uses a value
        // field or a state.
        var hasValueEvidence = snapshot.Events.Any(static e => e.Payload["observation"]?["object_values"] is not null)
            || bindings.Any(static b => b.State is not null || b.Properties.Any(static p => ValueField(p.Field)));
        // Protocol choice: v3 when there is value evidence, otherwise v1 without relationship
        // bindings and v2 with them.
        var protocol = hasValueEvidence ? "ralbevia.business.instances.v3" : relationshipBindings is null ? Version : "ralbevia.business.instances.v2";
        var instances = new JsonObject
        {
            ["schema_version"] = "ralbevia.instances.v1", ["tenant_id"] = snapshot.TenantId.ToString(), ["project_id"] = snapshot.ProjectId.ToString(),
            ["model_hash"] = modelHash, ["objects"] = objects
        };
        var projection = ModelProjection.Create(model, instances, parent);
        // Bindings are sorted by source id then source type, with properties sorted by name, so
        // binding_hash does not depend on input order.
        var canonicalBindings = JsonSerializer.SerializeToNode(bindings.OrderBy(static b => b.SourceId.ToString("N"), StringComparer.Ordinal)
            .ThenBy(static b => b.SourceType, StringComparer.Ordinal).Select(static b => b with
            {
                Properties = [.. b.Properties.OrderBy(static p => p.Property, StringComparer.Ordinal)]
            }), PolicyVerifier.JsonOptions)!;
        // The NOT_ASSERTED, NOT_GRANTED_BY_PROJECTION and NOT_PERFORMED markers record that the
        // projection itself neither approves the mapping nor infers states or relationships.
        var provenance = new JsonObject
        {
            ["protocol"] = protocol, ["model_hash"] = modelHash, ["instances_hash"] = CanonicalJson.Hash(instances),
            ["binding_hash"] = CanonicalJson.Hash(canonicalBindings),
            ["bindings"] = canonicalBindings, ["snapshot_manifest"] = ocel["manifest"]!.DeepClone(),
            ["snapshot_manifest_hash"] = ocel["manifest_hash"]!.DeepClone(), ["objects"] = evidence,
            ["projection_hash"] = projection["projection_hash"]!.DeepClone(), ["mapping_approval"] = "NOT_ASSERTED",
            ["authority"] = "NOT_GRANTED_BY_PROJECTION", ["state_inference"] = "NOT_PERFORMED", ["object_relationship_inference"] = "NOT_PERFORMED"
        };
        if (relationshipBindings is not null)
        {
            var canonicalRelationships = JsonSerializer.SerializeToNode(relationshipBindings.OrderBy(static b => b.SourceId.ToString("N"), StringComparer.Ordinal)
                .ThenBy(static b => b.FromType, StringComparer.Ordinal).ThenBy(static b => b.ToType, StringComparer.Ordinal)
                .ThenBy(static b => b.Qualifier, StringComparer.Ordinal), PolicyVerifier.JsonOptions)!;
            provenance["relationship_bindings"] = canonicalRelationships;
            provenance["relationship_evidence"] = objectRelationships;
            // With relationship bindings, binding_hash is replaced by a hash covering both object
            // and relationship bindings.
            provenance["binding_hash"] = CanonicalJson.Hash(new JsonObject
            {
                ["objects"] = canonicalBindings.DeepClone(), ["relationships"] = canonicalRelationships.DeepClone()
            });
        }
        if (hasValueEvidence) provenance["value_time_semantics"] = "SOURCE_EVENT_TIME_NOT_VALIDITY_INTERVAL";
        // provenance_hash is computed after every provenance field is set, so any field added to
        // provenance must come before this line.
        var result = new JsonObject { ["protocol"] = protocol, ["instances"] = instances, ["provenance"] = provenance, ["provenance_hash"] = CanonicalJson.Hash(provenance), ["projection"] = projection };
        // The canonical encoding may be at most 16 * 1024 * 1024 = 16,777,216 in length.
        Require(CanonicalJson.Encode(result).Length <= 16 * 1024 * 1024, "business_instances_size");
        return result;

        // Every call increments the shared counter, including repeat proofs of the same event for
        // different values, objects or states.
        JsonObject EventProof(OcelSourceEvent e)
        {
            Require(++proofs <= 40000, "business_instances_size");
            var proof = new JsonObject
            {
                ["event_id"] = e.EventId.ToString(), ["source_id"] = e.SourceId.ToString(), ["content_hash"] = e.ContentHash,
                ["file_sha256"] = e.Payload["file_sha256"]!.DeepClone(), ["row_sha256"] = e.Payload["observation"]!["row_sha256"]!.DeepClone(),
                ["mapping_sha256"] = e.Payload["mapping_sha256"]!.DeepClone(), ["transformation_version"] = e.Payload["transformation_version"]!.DeepClone()
            };
            // Timing fields are added only for events that carry object values.
            if (e.Payload["observation"]?["object_values"] is not null)
            {
                proof["occurred_at_utc"] = e.Payload["observation"]!["occurred_at_utc"]!.DeepClone();
                proof["recorded_at"] = e.RecordedAt?.ToString("O");
            }
            return proof;
        }
    }

    /// <summary>
    /// Maps each OCEL object-relationship proof to a model RelationshipType through a binding keyed
    /// by source, from type, to type and qualifier, adds link ids to the instances in place, and
    /// returns the grouped evidence.
    /// </summary>
    private static JsonArray ApplyRelationships(JsonObject ocel, OcelSnapshot snapshot, JsonArray instances,
        Dictionary<string, JsonNode?> elements, BusinessRelationshipBinding[]? bindings)
    {
        var result = new JsonArray();
        if (bindings is null) return result;
        // At most 500 relationship bindings; here blank strings are rejected, not only empty ones.
        Require(bindings.Length <= 500 && bindings.All(static b => b is not null && b.SourceId != Guid.Empty
            && !string.IsNullOrWhiteSpace(b.FromType) && !string.IsNullOrWhiteSpace(b.ToType)
            && !string.IsNullOrWhiteSpace(b.Qualifier) && !string.IsNullOrWhiteSpace(b.ModelRelationship)),
            "business_instances_relationship_binding_invalid");
        var mapping = new Dictionary<(Guid SourceId, string FromType, string ToType, string Qualifier), BusinessRelationshipBinding>();
        foreach (var b in bindings)
        {
            Require(snapshot.SourceIds.Contains(b.SourceId), "scope_denied");
            // A second binding with the same source, types and qualifier fails.
            Require(mapping.TryAdd((b.SourceId, b.FromType, b.ToType, b.Qualifier), b), "business_instances_relationship_binding_invalid");
            Require(elements.TryGetValue(b.ModelRelationship, out var type) && S(type!, "kind") == "RelationshipType",
                "business_instances_relationship_binding_invalid");
        }
        var objects = instances.ToDictionary(static o => S(o!, "id"));
        // Each canonical object's source type is taken from its first member in snapshot order.
        var types = snapshot.Objects.GroupBy(static o => o.CanonicalUid).ToDictionary(static g => g.Key, static g => g.First().ObjectType);
        var used = new HashSet<(Guid SourceId, string FromType, string ToType, string Qualifier)>();
        var grouped = new Dictionary<(string From, string Relationship, string To), List<JsonObject>>();
        var count = 0;
        var allProofs = ocel["manifest"]!["object_relationship_proofs"]?.AsArray() ?? new JsonArray();
        foreach (var proof in allProofs)
        {
            // Object ids carry a two-character prefix that is stripped before parsing 32 hex
            // digits; any other form makes ParseExact throw FormatException.
            var from = Guid.ParseExact(S(proof!, "from_object_id")[2..], "N");
            var to = Guid.ParseExact(S(proof!, "to_object_id")[2..], "N");
            var fromId = from.ToString();
            var toId = to.ToString();
            var qualifier = S(proof!, "qualifier");
            // Each event in a proof yields one evidence item, keyed by that event's source_id.
            foreach (var source in proof!["events"]!.AsArray())
            {
                (Guid SourceId, string FromType, string ToType, string Qualifier) key = (Guid.Parse(S(source!, "source_id")), types[from], types[to], qualifier);
                // Every proved relation needs a matching binding; there is no fallback.
                Require(mapping.TryGetValue(key, out var binding), "business_instances_relationship_binding_incomplete");
                used.Add(key);
                var config = elements[binding!.ModelRelationship]!["config"]!;
                // The model relationship's endpoint types must match the projected types of both
                // instances.
                Require(S(config, "from_type") == S(objects[fromId]!, "type") && S(config, "to_type") == S(objects[toId]!, "type"),
                    "business_instances_relationship_binding_invalid");
                // Proofs are grouped by from id, relationship and to id, so several qualifiers or
                // sources yield one link.
                var id = (fromId, binding.ModelRelationship, toId);
                if (!grouped.TryGetValue(id, out var list)) grouped[id] = list = [];
                Require(++count <= 40000, "business_instances_size");
                list.Add(new JsonObject
                {
                    ["qualifier"] = qualifier, ["from_type"] = key.FromType, ["to_type"] = key.ToType, ["source_proof"] = source!.DeepClone()
                });
            }
        }
        // Every relationship binding must be used by at least one proof.
        Require(used.Count == mapping.Count, "business_instances_relationship_binding_unused");
        // Sorted iteration makes link arrays and evidence order deterministic; each group adds its
        // target id once.
        foreach (var entry in grouped.OrderBy(static e => e.Key.From, StringComparer.Ordinal)
            .ThenBy(static e => e.Key.Relationship, StringComparer.Ordinal).ThenBy(static e => e.Key.To, StringComparer.Ordinal))
        {
            var links = objects[entry.Key.From]!["relationships"]!.AsObject();
            links[entry.Key.Relationship] ??= new JsonArray();
            links[entry.Key.Relationship]!.AsArray().Add(entry.Key.To);
            result.Add(new JsonObject
            {
                ["from_object_id"] = entry.Key.From, ["relationship"] = entry.Key.Relationship, ["to_object_id"] = entry.Key.To,
                ["proofs"] = new JsonArray([.. entry.Value.OrderBy(static p => S(p["source_proof"]!, "event_id"), StringComparer.Ordinal)
                    .ThenBy(static p => S(p["source_proof"]!, "source_column"), StringComparer.Ordinal)
                    .ThenBy(static p => S(p, "qualifier"), StringComparer.Ordinal).Select(static p => (JsonNode)p)])
            });
        }
        return result;
    }

    /// <summary>
    /// A missing key fails on the null-forgiving access, and a non-string value makes GetValue
    /// throw.
    /// </summary>
    private static string S(JsonNode n, string key) => n[key]!.GetValue<string>();

    private static void Require(bool value, string code = "business_instances_binding_invalid")
    {
        if (!value) throw new ContractException(code);
    }

    private static Dictionary<(Guid SourceId, string SourceType), BusinessTypeBinding> ToDictionaryChecked(this BusinessTypeBinding[] bindings)
    {
        var result = new Dictionary<(Guid, string), BusinessTypeBinding>();
        foreach (var b in bindings) Require(result.TryAdd((b.SourceId, b.SourceType), b), "business_instances_binding_invalid");
        return result;
    }

    /// <summary>
    /// "value:" is six characters, so "value:amount" yields the name "amount", which
    /// BusinessValues.IsName must then accept.
    /// </summary>
    private static bool ValueField(string? field) => field is not null && field.StartsWith("value:", StringComparison.Ordinal)
        && BusinessValues.IsName(field[6..]);

    /// <summary>
    /// Checks state bindings against the model, then requires every object value in every event to
    /// be covered by a property or state binding for its source and object type.
    /// </summary>
    private static void ValidateValueBindings(OcelSnapshot snapshot, BusinessTypeBinding[] bindings, Dictionary<string, JsonNode?> elements)
    {
        foreach (var b in bindings)
        {
            if (b.State is null) continue;
            // A state binding maps 1 to 256 raw strings of up to 4096 characters to non-empty
            // state element ids, with selection "consistent" or "latest".
            Require(BusinessValues.IsName(b.State.Field) && b.State.Selection is "consistent" or "latest"
                && b.State.Values is { Count: > 0 and <= 256 } && b.State.Values.All(static v => !string.IsNullOrEmpty(v.Key)
                    && v.Key.Length <= 4096 && !string.IsNullOrEmpty(v.Value)), "business_instances_state_binding_invalid");
            foreach (var id in b.State.Values.Values)
                Require(elements.TryGetValue(id, out var element) && S(element!, "kind") == "StateDefinition"
                    && S(element!["config"]!, "object_type") == b.ModelType, "business_instances_state_binding_invalid");
        }
        // Duplicates were already rejected, so this cannot collide; the indexer below throws
        // KeyNotFoundException for an object type that has no binding.
        var mapping = bindings.ToDictionary(static b => (b.SourceId, b.SourceType));
        foreach (var source in snapshot.Events)
        {
            var observation = JsonSerializer.Deserialize<BusinessEvent>(source.Payload["observation"]!, PolicyVerifier.JsonOptions)!;
            foreach (var value in observation.ObjectValues ?? [])
            {
                var binding = mapping[(source.SourceId, value.ObjectType)];
                Require(binding.Properties.Any(p => p.Field == $"value:{value.Name}") || binding.State?.Field == value.Name,
                    "business_instances_value_binding_incomplete");
            }
        }
    }

    /// <summary>
    /// Yields, in event order, each object value with the given name that belongs to one of the
    /// members, matched on source, object type and source object id.
    /// </summary>
    private static IEnumerable<(BusinessObjectValue Value, OcelSourceEvent Event, DateTimeOffset OccurredAtUtc)> Values(
        string name, OcelSourceObject[] members, OcelSourceEvent[] events)
    {
        foreach (var source in events)
        {
            var observation = JsonSerializer.Deserialize<BusinessEvent>(source.Payload["observation"]!, PolicyVerifier.JsonOptions)!;
            foreach (var value in observation.ObjectValues ?? [])
                if (value.Name == name && members.Any(o => o.SourceId == source.SourceId && o.ObjectType == value.ObjectType
                    && o.SourceObjectId == value.ObjectId)) yield return (value, source, observation.OccurredAtUtc);
        }
    }

    private static SortedDictionary<string, SelectedValue> PropertyValues(BusinessPropertyBinding binding,
        OcelSourceObject[] members, OcelSourceEvent[] events, string dataType)
    {
        var result = new SortedDictionary<string, SelectedValue>(StringComparer.Ordinal);
        // For activity and occurred_at_utc, each event contributes one value; times use the
        // round-trip "O" format of a UTC DateTime, ending in Z.
        if (!ValueField(binding.Field))
        {
            foreach (var source in events)
            {
                var observation = JsonSerializer.Deserialize<BusinessEvent>(source.Payload["observation"]!, PolicyVerifier.JsonOptions)!;
                var value = binding.Field == "activity"
                    ? observation.Activity : observation.OccurredAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                Add(value, JsonValue.Create(value)!, source);
            }
            return result;
        }
        var values = Values(binding.Field[6..], members, events).ToArray();
        // The value's type must match the property's type, except that an enum property also
        // accepts string values.
        foreach (var value in values) Require(value.Value.DataType == dataType || dataType == "enum" && value.Value.DataType == "string",
            "business_instances_value_type_conflict");
        // "latest" keeps only values at the greatest occurrence time; ties all survive, so two
        // different values at that time give two entries.
        if (binding.Selection == "latest" && values.Length != 0)
        {
            var latest = values.Max(static r => r.OccurredAtUtc);
            values = [.. values.Where(r => r.OccurredAtUtc == latest)];
        }
        foreach (var value in values)
        {
            var node = BusinessValues.JsonValue(value.Value);
            // The key is the value's JSON text, so equal values from different events merge: two
            // events that both report 5 give one entry citing both events.
            Add(node.ToJsonString(), node, value.Event);
        }
        return result;

        void Add(string key, JsonNode value, OcelSourceEvent source)
        {
            // Creates an entry on first sight of a key, then records the event, so each entry
            // lists all its events.
            if (!result.TryGetValue(key, out var selected)) result[key] = selected = new SelectedValue(value, []);
            selected.Events.Add(source);
        }
    }

    /// <summary>
    /// Maps raw state values to state element ids; with no matching values the state is null and
    /// the mapping has an empty events array.
    /// </summary>
    private static (string? State, JsonObject? Mapping) StateValue(BusinessStateBinding? binding,
        OcelSourceObject[] members, OcelSourceEvent[] events, Func<OcelSourceEvent, JsonObject> proof)
    {
        if (binding is null) return (null, null);
        var values = Values(binding.Field, members, events).ToArray();
        // Every raw value must be a string with an entry in the binding's map, even values that
        // "latest" later discards.
        foreach (var value in values) Require(value.Value.DataType == "string" && binding.Values.ContainsKey(value.Value.Value), "business_instances_state_value_unmapped");
        if (binding.Selection == "latest" && values.Length != 0)
        {
            var latest = values.Max(static r => r.OccurredAtUtc);
            values = [.. values.Where(r => r.OccurredAtUtc == latest)];
        }
        var states = values.Select(r => binding.Values[r.Value.Value]).Distinct(StringComparer.Ordinal).ToArray();
        // With "consistent", all values must map to one state; "latest" can still fail when tied
        // values map to different states.
        Require(states.Length <= 1, "business_instances_state_conflict");
        return (states.SingleOrDefault(), new JsonObject
        {
            ["field"] = binding.Field, ["selection"] = binding.Selection, ["state"] = states.SingleOrDefault(),
            ["events"] = new JsonArray([.. values.Select(r => (JsonNode)new JsonObject
                { ["source_value_hash"] = CanonicalJson.Hash(BusinessValues.JsonValue(r.Value)), ["proof"] = proof(r.Event) })])
        });
    }

    private sealed record SelectedValue(JsonNode Value, List<OcelSourceEvent> Events);
    /// <summary>
    /// Leaves out SourceId and SourceType, so bindings from different sources with the same model
    /// type, properties and state hash equally.
    /// </summary>
    internal static string BindingShapeHash(BusinessTypeBinding b)
    {
        var node = JsonSerializer.SerializeToNode(new
        {
            type = b.ModelType,
            properties = b.Properties.OrderBy(static p => p.Property, StringComparer.Ordinal)
        }, PolicyVerifier.JsonOptions)!.AsObject();
        if (b.State is not null) node["state"] = JsonSerializer.SerializeToNode(b.State, PolicyVerifier.JsonOptions);
        return CanonicalJson.Hash(node);
    }
}
