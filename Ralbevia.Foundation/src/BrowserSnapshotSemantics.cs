/*
 * Checks a browser stream inventory against prepared evidence for each stream and returns a
 * receipt of hashes. Verify is the only entry point. It runs Core and turns JSON, parse and lookup
 * failures into the same ContractException that the private checks throw. Core validates the
 * inventory envelope and indexes the prepared entries by stream id. It then walks the streams in
 * order, matches each one to its prepared entry and hands it to BrowserEvidenceSemantics.Verify.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// Holds the canonical hash of the whole inventory plus one receipt per stream, in the inventory's
/// stream order.
/// </summary>
public sealed record BrowserSnapshotSemanticReceipt(string InventorySha256,
    System.Collections.Immutable.ImmutableArray<BrowserSourceSemanticReceipt> Sources);

public static class BrowserSnapshotSemantics
{
    private static void Require(bool ok)
    {
        if (!ok) throw new ContractException("browser_snapshot_semantics");
    }

    /// <summary>
    /// Accepts only JSON numbers that read as whole integers, so 3 passes while 3.5, a string or a
    /// non-value node throws.
    /// </summary>
    private static long Integer(JsonNode value)
    {
        if (value is JsonValue v)
        {
            if (v.TryGetValue(out long big)) return big;
            if (v.TryGetValue(out int small)) return small;
        }
        throw new ContractException("browser_snapshot_semantics");
    }

    private static string Text(JsonNode value, string key) => value[key]!.GetValue<string>();

    private static Guid Id(JsonNode value, string key)
    {
        var raw = Text(value, key);
        // Round-tripping through ToString demands the lowercase hyphenated form, so an uppercase
        // or braced spelling of a valid id is refused, as is the all-zero id.
        Require(Guid.TryParse(raw, out var id) && id != Guid.Empty && id.ToString() == raw);
        return id;
    }

    /// <summary>
    /// The object must carry exactly these keys, so a missing or an extra key fails.
    /// </summary>
    private static void Keys(JsonObject value, params string[] keys) =>
        Require(value.Select(p => p.Key).ToHashSet().SetEquals(keys));

    public static BrowserSnapshotSemanticReceipt Verify(JsonObject inventory, JsonArray preparedSources,
        IReadOnlyDictionary<SourceScope, BrowserPolicyHistory> trustedHistories)
    {
        // The filter lets other exception types, including ContractException, propagate unchanged.
        try { return Core(inventory, preparedSources, trustedHistories); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or OverflowException
            or NullReferenceException or KeyNotFoundException or ArgumentException) { throw new ContractException("browser_snapshot_semantics"); }
    }

    private static BrowserSnapshotSemanticReceipt Core(JsonObject inventory, JsonArray preparedSources,
        IReadOnlyDictionary<SourceScope, BrowserPolicyHistory> trustedHistories)
    {
        // The combined UTF-8 size of both inputs is capped at 64 MiB before any other work, and
        // the long cast keeps the sum from overflowing int.
        Require((long)System.Text.Encoding.UTF8.GetByteCount(inventory.ToJsonString()) +
            System.Text.Encoding.UTF8.GetByteCount(preparedSources.ToJsonString()) <= 64L * 1024 * 1024);
        // Later reads and hashes use detached copies rather than the caller's nodes.
        var root = inventory.DeepClone().AsObject();
        var prepared = preparedSources.DeepClone().AsArray();
        Keys(root, "protocol", "source_count", "orphan_outboxes", "streams");
        Require(Text(root, "protocol") == "ralbevia.browser.stream-inventory.v1" && Integer(root["orphan_outboxes"]!) == 0);
        var count = Integer(root["source_count"]!);
        Require(count is >= 0 and <= 1000 && root["streams"] is JsonArray);
        var sources = root["streams"]!.AsArray();
        // Equal counts, plus unique stream ids on both sides below, make the match between streams
        // and prepared entries one-to-one.
        Require(sources.Count == count && prepared.Count == count);
        var semanticByStream = new Dictionary<Guid, JsonObject>();
        foreach (var item in prepared)
        {
            var semantic = item!.AsObject();
            Keys(semantic, "source", "cut", "coverage", "postconditions", "rows");
            Require(semanticByStream.TryAdd(Id(semantic["source"]!, "stream_id"), semantic));
        }
        var entries = System.Collections.Immutable.ImmutableArray.CreateBuilder<BrowserSourceSemanticReceipt>();
        var seen = new HashSet<Guid>(); string? previous = null;
        foreach (var item in sources)
        {
            var stream = item!.AsObject();
            Keys(stream, "tenant_id", "project_id", "source_id", "campaign_id",
                "revoked", "stream_id", "sequence", "head_hash", "tables");
            var scope = new SourceScope(Id(stream, "tenant_id"), Id(stream, "project_id"),
                Id(stream, "campaign_id"), Id(stream, "source_id"));
            var id = scope.TenantId + "|" + scope.ProjectId + "|" + scope.SourceId;
            // Streams must be strictly ascending by the ordinal order of tenant|project|source, so
            // a repeated key also fails, and campaign id plays no part in the key.
            Require(previous is null || StringComparer.Ordinal.Compare(previous, id) < 0); previous = id;
            var streamId = Id(stream, "stream_id"); Require(seen.Add(streamId) && semanticByStream.ContainsKey(streamId));
            var semantic = semanticByStream[streamId];
            // The prepared entry must echo the inventory stream exactly, compared by canonical
            // hash.
            Require(CanonicalJson.Hash(stream) == CanonicalJson.Hash(semantic["source"]!));
            var cut = semantic["cut"]!.AsObject();
            Require(Integer(cut["entry_count"]!) == Integer(stream["sequence"]!));
            // A scope with no trusted history leaves history at its default, which is passed on
            // unchanged.
            trustedHistories.TryGetValue(scope, out var history);
            var evidence = BrowserEvidenceSemantics.Verify(scope, streamId, Text(stream, "head_hash"),
                cut, semantic["rows"]!.AsObject(), history);
            entries.Add(new(CanonicalJson.Hash(stream), stream["revoked"]!.GetValue<bool>(), evidence));
        }
        return new(CanonicalJson.Hash(root), entries.ToImmutable());
    }
}
