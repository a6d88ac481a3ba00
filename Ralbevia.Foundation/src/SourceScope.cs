using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public sealed record SourceScope(Guid TenantId, Guid ProjectId, Guid CampaignId, Guid SourceId)
{
    public void Validate()
    {
        if (TenantId == Guid.Empty || ProjectId == Guid.Empty || CampaignId == Guid.Empty || SourceId == Guid.Empty)
            throw new ContractException("scope_invalid");
    }

    /// <summary>
    /// Requires the four snake_case id members of an event or batch manifest to name this scope,
    /// in the lowercase text form Events.Create writes.
    /// </summary>
    public void Match(JsonObject value)
    {
        foreach (var (name, id) in new[] { ("tenant_id", TenantId), ("project_id", ProjectId), ("campaign_id", CampaignId), ("source_id", SourceId) })
            if (value[name] is not JsonValue text || !text.TryGetValue<string>(out var actual) || actual != id.ToString())
                throw new ContractException("scope_denied");
    }
}
