/*
 * Checks browser_heads rows against observation rows, verified observations and completed
 * publication events. A head row may point at its session's newest observation. Otherwise it must
 * be the state recorded as before_hash by a completed head transition, whose retained evidence
 * lists exactly that session's observations with matching hashes, policies and retention times.
 * Every session with observations needs exactly one head, and a session whose head a completed
 * plan deletes may not have one.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class BrowserHeadRows
{
    private static void Check(bool ok)
    {
        if (!ok) {
            throw new ContractException("browser_head_rows");
        }
    }

    /// <summary>
    /// A missing key or a non-string value throws, and Verify turns that into the contract error.
    /// </summary>
    private static string Text(JsonNode row, string key) =>
        row[key]!.GetValue<string>();

    /// <summary>
    /// Only the canonical form passes: a non-empty GUID whose default ToString (lowercase,
    /// hyphenated) equals the text, so uppercase or braced forms fail.
    /// </summary>
    private static Guid Id(JsonNode row, string key)
    {
        string text = Text(row, key);
        Check(Guid.TryParse(text, out var value) && value != Guid.Empty &&
              value.ToString() == text);
        return value;
    }

    /// <summary>
    /// Accepts any JSON value readable as long or int; anything else fails directly with the
    /// contract code.
    /// </summary>
    private static long Integer(JsonNode row, string key)
    {
        if (row[key] is JsonValue value) {
            if (value.TryGetValue<long>(out var int64)) {
                return int64;
            }
            if (value.TryGetValue<int>(out var int32)) {
                return int32;
            }
        }
        throw new ContractException("browser_head_rows");
    }

    /// <summary>
    /// The text must parse with the invariant culture and carry a zero offset, so "Z" or "+00:00"
    /// pass and "+02:00" fails.
    /// </summary>
    private static DateTimeOffset Time(JsonNode row, string key)
    {
        Check(DateTimeOffset.TryParse(
                  Text(row, key), CultureInfo.InvariantCulture,
                  DateTimeStyles.None, out var value) &&
              value.Offset == TimeSpan.Zero);
        return value;
    }

    public static void Verify(
        JsonArray heads, JsonArray rows,
        System.Collections.Immutable.ImmutableDictionary<Guid, BrowserObservation> observations,
        JsonArray completed, SourceScope scope)
    {
        try {
            Core(heads, rows, observations, completed, scope);
        } catch (Exception exception) when (exception is JsonException or
                InvalidOperationException or FormatException or OverflowException or
                NullReferenceException or KeyNotFoundException or ArgumentException) {
            throw new ContractException("browser_head_rows");
        }
    }

    private static void Core(
        JsonArray heads, JsonArray rows,
        System.Collections.Immutable.ImmutableDictionary<Guid, BrowserObservation> observations,
        JsonArray completed, SourceScope scope)
    {
        scope.Validate();
        // Each input is limited to 1000 entries.
        Check(heads.Count <= 1000 && rows.Count <= 1000 && completed.Count <= 1000);
        // Snapshot positions are 0 heads, 1 observation rows and 2 completed events; their
        // combined size is capped at 4 MiB.
        var copies = new JsonNode[] { heads.DeepClone(), rows.DeepClone(), completed.DeepClone() };
        var snapshot = new JsonArray(copies);
        Check(Encoding.UTF8.GetByteCount(snapshot.ToJsonString()) <= 4 * 1024 * 1024);
        var rowsBy = new Dictionary<Guid, JsonNode>();
        foreach (var row in snapshot[1]!.AsArray()) {
            // Observation rows are indexed by id, and a duplicate id fails.
            Check(rowsBy.TryAdd(Id(row!, "observation_id"), row!));
        }
        // Row ids must equal the verified observation ids exactly.
        Check(rowsBy.Keys.ToHashSet().SetEquals(observations.Keys));
        foreach (var o in observations.Values) {
            Check(o.Scope == scope);
        }
        // Assignment overwrites, so if several completed plans transition the same session, the
        // last one read is the control used.
        var controls = new Dictionary<Guid, JsonNode>();
        var deleted = new HashSet<Guid>();
        foreach (var publication in snapshot[2]!.AsArray()) {
            Check(Text(publication!, "action") == "completed");
            var plan = publication!["payload"]!["manifest"]!["plan"]!;
            foreach (var transition in plan["head_transitions"]!.AsArray()) {
                controls[Id(transition!, "session_id")] = transition!;
            }
            foreach (var delete in plan["delete_candidates"]!.AsArray()) {
                if (Text(delete!, "table") == "browser_heads") {
                    deleted.Add(Id(delete!, "session_id"));
                }
            }
        }
        // Retained observations grouped by session; each key has at least one observation.
        var by = observations.Values.GroupBy(o => o.SessionId)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var seenSessions = new HashSet<Guid>();
        foreach (var head in snapshot[0]!.AsArray()) {
            var row = head!.AsObject();
            // Exactly these seven columns are allowed, no more and no fewer.
            Check(row.Select(p => p.Key).ToHashSet().SetEquals(new[]
            {
                "tenant_id", "project_id", "source_id", "session_id", "sequence",
                "observation_hash", "monotonic_ms"
            }));
            Check(Id(row, "tenant_id") == scope.TenantId &&
                  Id(row, "project_id") == scope.ProjectId &&
                  Id(row, "source_id") == scope.SourceId);
            var session = Id(row, "session_id");
            // Fails on a second head for a session, a session whose head was deleted, or a session
            // with no retained observations.
            Check(seenSessions.Add(session) && !deleted.Contains(session) &&
                  by.ContainsKey(session));
            var retained = by[session];
            long sequence = Integer(row, "sequence");
            long monotonic = Integer(row, "monotonic_ms");
            // Both values must fit 2^53−1, the largest integer a double holds exactly.
            Check(sequence is >= 1 and <= 9007199254740991 &&
                  monotonic is >= 0 and <= 9007199254740991);
            // Two observations sharing a sequence make SingleOrDefault throw, which becomes a
            // contract error.
            var current = retained.SingleOrDefault(o => o.Sequence == sequence);
            if (current is not null) {
                // A head naming a retained sequence must be the newest one and must repeat its
                // monotonic time and observation hash.
                Check(sequence == retained.Max(o => o.Sequence) &&
                      monotonic == current.MonotonicMs &&
                      Text(row, "observation_hash") ==
                          Text(rowsBy[current.ObservationId], "observation_hash"));
                continue;
            }
            // Otherwise the head is a pre-transition state: its canonical hash must equal the
            // control's before_hash.
            Check(controls.TryGetValue(session, out var control) &&
                  CanonicalJson.Hash(row) == Text(control, "before_hash"));
            // Every retained observation must come strictly before the head's sequence and no
            // later in monotonic time.
            Check(retained.All(o => o.Sequence < sequence && o.MonotonicMs <= monotonic));
            var evidence = control!["retained_evidence"]!.AsArray();
            int count = evidence.Count;
            // Between 1 and 20 evidence entries, one per retained observation of the session.
            Check(count >= 1 && count <= 20 && evidence.Count == retained.Length);
            var ids = new HashSet<Guid>();
            DateTimeOffset? latest = null;
            foreach (var reference in evidence) {
                Guid id = Id(reference!, "observation_id");
                // Each reference must be distinct, known and in the same session.
                Check(ids.Add(id) && observations.TryGetValue(id, out var retainedObservation) &&
                      retainedObservation.SessionId == session);
                var observation = observations[id];
                // The observation the transition removed cannot be listed as retained.
                Check(id != Id(control, "removed_target"));
                Check(Text(reference!, "row_hash") == CanonicalJson.Hash(rowsBy[id]) &&
                      Text(reference!, "observation_hash") ==
                          Text(rowsBy[id], "observation_hash") &&
                      Text(reference!, "policy_hash") == observation.Binding.PolicyHash &&
                      Time(reference!, "retain_until") == observation.RetainUntil);
                // Tracks the latest retention time; for example, with 10:00 and 12:00 it ends at
                // 12:00.
                latest = latest is null || observation.RetainUntil > latest ? observation.RetainUntil : latest;
            }
            // The references must cover exactly the retained set, and the control's retain_until
            // must equal that latest value.
            Check(ids.SetEquals(retained.Select(o => o.ObservationId)) &&
                  Time(control, "retain_until") == latest);
        }
        // Every session that has observations must have had a head row.
        Check(seenSessions.SetEquals(by.Keys));
    }
}
