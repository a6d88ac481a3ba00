/*
 * Describes the policy for a CSV import source, with its validity and event windows, mapping,
 * pending limits and retention, and derives a hash of it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.BusinessLog;

namespace Ralbevia.Foundation;

public sealed partial record CsvSourcePolicy(
    SourceScope Scope,
    string Version,
    Guid ActivationDecisionId,
    string NoticeSha256,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil,
    DateTimeOffset EventFrom,
    DateTimeOffset EventTo,
    CsvMapping Mapping,
    int MaxPendingJobs = 10,
    long MaxPendingBytes = 10_486_040,
    int RawRetentionHours = 24,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? NormalizedRetentionDays = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ConnectorConfigurationSha256 = null)
{
    public string Hash()
    {
        // Validate runs first, so a rejected policy throws before hashing, and the nullable fields
        // are left out of the hashed JSON when null.
        Validate();
        return CanonicalJson.Hash(JsonSerializer.SerializeToNode(this, PolicyVerifier.JsonOptions)!);
    }
}
