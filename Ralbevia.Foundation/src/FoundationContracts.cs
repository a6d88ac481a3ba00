using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ralbevia.Foundation;

/// <summary>Carries one normalized business-model property to its governed shared field.</summary>
public sealed record BusinessPropertyBinding(
    string Property,
    string Field,
    // Domain selects a finite catalog-backed field's observed value when its value expression
    // omits an explicit domain; it is never a source rewrite.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Selection = null);

/// <summary>Carries the stored BOOLEAN that tells which naturally inconsistent arm is active.</summary>
public sealed record BusinessStateBinding(
    string Field,
    Dictionary<string, string> Values,
    string Selection = "consistent");

/// <summary>Maps a Business class to a stable mapped source and shared sequence candidate.</summary>
public sealed record BusinessTypeBinding(
    Guid SourceId,
    string SourceType,
    string ModelType,
    BusinessPropertyBinding[] Properties,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BusinessStateBinding? State = null);

/// <summary>Names subject-owned object instances the business model may read even across namespaces.</summary>
public sealed record BusinessInstanceAccess(string Subject, Guid[] SourceIds);

/// <summary>Defines one staged object-table identity without requiring candidate prefixes.</summary>
public sealed record OcelSourceObject(Guid ObjectUid, Guid SourceId, string ObjectType, string SourceObjectId, Guid CanonicalUid);

/// <summary>Snapshots one bundled or stored event body and its canonical-body hash.</summary>
public sealed record OcelSourceEvent(
    Guid EventId,
    Guid SourceId,
    JsonObject Payload,
    string ContentHash,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? RecordedAt = null);

/// <summary>Proves that runtime execution used a mapping digest ratified by core governance.</summary>
public sealed record OcelMappingProof(Guid ProposalId, string ProposalHash, string DecisionHash);
