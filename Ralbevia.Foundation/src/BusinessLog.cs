using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>Authority subject for one relational business action request.</summary>
public sealed record ActionAccess(Guid TenantId, Guid ProjectId, Guid SourceId, string ModelId,
    string ActionId, string ActorId, string ActorKind, string AgentId,
    ImmutableArray<string> Roles, string AuthorizationHash, string Operation)
{
    /// <summary>
    /// Optional and settable after construction, unlike the positional members.
    /// </summary>
    public string? GrantHash { get; init; }
}

/// <summary>Validated relational action at one model, source, and version.</summary>
public sealed record ActionAdapterRoute(Guid TenantId, Guid ProjectId, Guid SourceId,
    string ModelId, string ActionId, string ActionVersion);

/// <summary>Adapter bound to one model contract and normalized action version.</summary>
public sealed record ModelActionAdapterRegistration(ActionAdapterRoute Route,
    string ModelHash, IActionAdapter Adapter);

/// <summary>Closed adapter application result.</summary>
public sealed class ActionAdapterResult
{
    /// <summary>
    /// Output is held as a JSON string so the result stays immutable; each read of Output parses a
    /// fresh node the caller may change freely.
    /// </summary>
    private readonly string? output;

    /// <summary>
    /// Private so that only the three factories can build a result, keeping each status paired with
    /// its required fields.
    /// </summary>
    private ActionAdapterResult(string status, string? evidence,
        ActionObjectSnapshot? after, JsonNode? value)
    {
        Status = status;
        EvidenceId = evidence;
        After = after;
        output = value?.ToJsonString();
    }

    public string Status { get; }
    public string? EvidenceId { get; }
    public ActionObjectSnapshot? After { get; }

    /// <summary>Returns the validated adapter output value.</summary>
    public JsonNode? Output => output is null ? null : JsonNode.Parse(output);

    /// <summary>Creates an unknown result with no adapter evidence.</summary>
    public static ActionAdapterResult Unknown() =>
        new("UNKNOWN", null, null, null);

    /// <summary>Creates a retryable result backed by opaque evidence.</summary>
    public static ActionAdapterResult NotApplied(string evidence)
    {
        CheckEvidence(evidence);
        return new("NOT_APPLIED", evidence, null, null);
    }

    /// <summary>Creates a complete applied result with an after snapshot.</summary>
    public static ActionAdapterResult Applied(string evidence,
        ActionObjectSnapshot after, JsonNode output)
    {
        CheckEvidence(evidence);
        // The output limit applies to its canonical encoding, up to 1,048,576 bytes.
        if (after is null || output is null ||
            CanonicalJson.Encode(output).Length > 1_048_576)
            throw new ContractException("action_adapter_result");
        return new("APPLIED", evidence, after, output);
    }

    /// <summary>Exports the adapter result as a canonical JSON object.</summary>
    public JsonObject Document => new()
    {
        ["status"] = Status,
        ["evidence_id"] = EvidenceId,
        ["output"] = Output,
        ["after"] = After is null ? null : new JsonObject
        {
            ["tenant_id"] = After.TenantId.ToString(),
            ["project_id"] = After.ProjectId.ToString(),
            ["source_id"] = After.SourceId.ToString(),
            ["object_id"] = After.ObjectId.ToString(),
            ["version"] = After.Version,
            ["observed_at"] = After.ObservedAt.UtcDateTime
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["observation"] = After.Observation?.DeepClone()
        }
    };

    private static void CheckEvidence(string evidence)
    {
        // Evidence must be non-blank and at most 512 characters for both NOT_APPLIED and APPLIED
        // results.
        if (string.IsNullOrWhiteSpace(evidence) || evidence.Length > 512)
            throw new ContractException("action_adapter_result");
    }
}
