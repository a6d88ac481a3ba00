using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class Batches
{
    /// <summary>
    /// Wraps queued events of one scope and one policy hash as a signed upload batch:
    /// { batch_id, manifest, events, key_id, signature }. The signature is the P-256 P1363
    /// signature over the canonical batch without its signature member, so key_id is signed too.
    /// </summary>
    public static JsonObject Create(IReadOnlyList<JsonObject> events, string keyId, ECDsa key, DateTimeOffset now)
    {
        if (events is null || events.Count is < 1 or > 500 || string.IsNullOrEmpty(keyId)) throw new ContractException("batch_invalid");
        if (key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new ContractException("source_key");
        var first = events[0];
        string[] shared = ["tenant_id", "project_id", "campaign_id", "source_id", "policy_sha256"];
        // The manifest speaks for every event, so all of them must carry its scope and policy hash.
        if (events.Any(e => e is null || shared.Any(name => e[name] is null || !JsonNode.DeepEquals(e[name], first[name]))))
            throw new ContractException("batch_scope");
        var manifest = new JsonObject();
        foreach (var name in shared) manifest[name] = first[name]!.DeepClone();
        manifest["event_count"] = events.Count;
        manifest["created_at"] = now.UtcDateTime.ToString("O");
        var batch = new JsonObject
        {
            ["batch_id"] = Guid.NewGuid().ToString(), ["manifest"] = manifest,
            ["events"] = new JsonArray(events.Select(e => (JsonNode?)e.DeepClone()).ToArray()), ["key_id"] = keyId
        };
        batch["signature"] = Convert.ToBase64String(key.SignData(CanonicalJson.Encode(batch), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // Returned in canonical member order, the form the queue stores, so a resent pending batch
        // reads exactly like the first one.
        return JsonNode.Parse(CanonicalJson.Encode(batch))!.AsObject();
    }
}
