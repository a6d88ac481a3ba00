/*
 * Checks that a journal cut and the four browser tables agree with each other and with a policy
 * history, then returns a receipt hashed over deep copies of both inputs. Verify wraps Core so
 * that lookup, parsing and cast failures all surface as one ContractException code. Without a
 * policy history, only the genesis state is accepted: all tables empty, zero entries, the head
 * equal to the stream's genesis hash, and a cut equal to the empty template. With a history, cut
 * semantics, observation rows and head rows are checked in turn. The head rows are checked against
 * the cut's completed publications.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class BrowserEvidenceSemantics
{
    /// <summary>
    /// The exact table keys that rows must contain. Core also addresses them by index: 0
    /// observations, 1 receipts, 2 outbox, 3 heads.
    /// </summary>
    private static readonly string[] Tables =
    [
        "ralbevia.browser_observations", "ralbevia.browser_receipts",
        "ralbevia.browser_outbox", "ralbevia.browser_heads"
    ];

    private static void Require(bool ok)
    {
        if (!ok) {
            throw new ContractException("browser_evidence_semantics");
        }
    }

    /// <summary>
    /// A missing node, a string or any non-value node gives false rather than throwing.
    /// </summary>
    private static bool IntegerZero(JsonNode node)
    {
        return node is JsonValue value &&
               ((value.TryGetValue<long>(out var int64) && int64 == 0) ||
                (value.TryGetValue<int>(out var int32) && int32 == 0));
    }

    public static BrowserEvidenceSemanticReceipt Verify(
        SourceScope scope, Guid stream, string head,
        JsonObject verifiedCut, JsonObject rows,
        BrowserPolicyHistory? policies)
    {
        try {
            return Core(scope, stream, head, verifiedCut, rows, policies);
        } catch (Exception exception) when (exception is JsonException or
                InvalidOperationException or FormatException or OverflowException or
                NullReferenceException or KeyNotFoundException or ArgumentException) {
            throw new ContractException("browser_evidence_semantics");
        }
    }

    private static BrowserEvidenceSemanticReceipt Core(
        SourceScope scope, Guid stream, string head,
        JsonObject verifiedCut, JsonObject rows,
        BrowserPolicyHistory? policies)
    {
        scope.Validate();
        // The head must be exactly 64 lowercase hex characters, so uppercase digits fail.
        Require(stream != Guid.Empty && head.Length == 64 && head.All(c =>
            (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')));
        // Each input is capped at 4 MiB of serialized UTF-8 JSON.
        Require(Encoding.UTF8.GetByteCount(verifiedCut.ToJsonString()) <= 4 * 1024 * 1024 &&
                Encoding.UTF8.GetByteCount(rows.ToJsonString()) <= 4 * 1024 * 1024);
        // Later checks and the receipt hashes use these detached copies rather than the caller's
        // objects.
        var cutCopy = verifiedCut.DeepClone()!.AsObject();
        var rowsCopy = rows.DeepClone()!.AsObject();
        // The key set must match Tables exactly, so an extra or a missing table fails.
        Require(rowsCopy.Select(p => p.Key).ToHashSet().SetEquals(Tables));
        foreach (var table in Tables) {
            Require(rowsCopy[table] is JsonArray value && value.Count <= 1000);
        }
        if (policies is null) {
            foreach (var table in Tables) {
                Require(rowsCopy[table]!.AsArray().Count == 0);
            }
            // A missing or non-numeric entry_count fails here, as does any non-zero value.
            Require(IntegerZero(cutCopy["entry_count"]!));
            var genesisHash = CanonicalJson.Hash(new JsonObject {
                ["protocol"] = "ralbevia.deletion.journal.v1", ["stream_id"] = stream.ToString()
            });
            // At genesis the head must be the hash of the protocol name and stream id alone.
            Require(head == genesisHash);
            var emptyCut = new JsonObject {
                ["protocol"] = "ralbevia.browser.verified-journal-cut.v1",
                ["scope"] = JsonSerializer.SerializeToNode(scope, PolicyVerifier.JsonOptions),
                ["stream_id"] = stream.ToString(), ["head_hash"] = genesisHash,
                ["entry_count"] = 0, ["publications"] = new JsonArray(),
                ["latest_controls"] = new JsonArray(), ["pending_intents"] = new JsonArray()
            };
            // Comparing canonical hashes means every field must match the template, including the
            // scope as serialized with PolicyVerifier.JsonOptions.
            Require(CanonicalJson.Hash(cutCopy) == CanonicalJson.Hash(emptyCut));
            // A null policy digest and a count of 0 mark a genesis receipt.
            return new BrowserEvidenceSemanticReceipt(
                scope, stream, head, CanonicalJson.Hash(cutCopy),
                CanonicalJson.Hash(rowsCopy), null, 0);
        }
        Require(policies.Scope == scope);
        BrowserControlBindings.VerifySemantics(cutCopy, scope, stream, head, policies);
        var observations = BrowserObservationRows.Verify(
            rowsCopy[Tables[0]]!.AsArray(), rowsCopy[Tables[1]]!.AsArray(),
            rowsCopy[Tables[2]]!.AsArray(), policies);
        // Keeps the event objects of publications whose action is "completed". A publication that
        // lacks event or action throws and becomes a contract error.
        var completed = new JsonArray(cutCopy["publications"]!.AsArray()
            .Where(p => p!["event"]!["action"]!.GetValue<string>() == "completed")
            .Select(p => p!["event"]!.DeepClone()).ToArray());
        // Head rows are checked against the raw observation rows (Tables[0]), the verified
        // observations and the completed events.
        BrowserHeadRows.Verify(
            rowsCopy[Tables[3]]!.AsArray(), rowsCopy[Tables[0]]!.AsArray(),
            observations, completed, scope);
        return new BrowserEvidenceSemanticReceipt(
            scope, stream, head, CanonicalJson.Hash(cutCopy), CanonicalJson.Hash(rowsCopy),
            policies.Digest, observations.Count);
    }
}
