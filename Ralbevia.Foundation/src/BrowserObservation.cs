using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

public sealed record BrowserObservation(
    string Schema, SourceScope Scope, Guid ObservationId, Guid SessionId, long Sequence,
    string? PreviousHash, DateTimeOffset ObservedAt, long MonotonicMs, int ClockUncertaintyMs,
    BrowserProfileBinding Binding, string RouteTemplate, ImmutableDictionary<string, string> Fields,
    int RetentionDays, DateTimeOffset RetainUntil, string Kind = "browser.fields_observed")
{
    public static BrowserObservation Create(
        BrowserPolicy policy, BrowserProfileBinding authenticated, BrowserProjectedEvidence evidence,
        Guid observationId, Guid sessionId, long sequence, string? previousHash,
        DateTimeOffset observedAt, long monotonicMs, int clockUncertaintyMs)
    {
        var retention = policy.RequireDurableEvidence();
        // The evidence must have been projected under this exact policy, so its policy hash has to
        // match before any of its fields are copied in.
        if (evidence.PolicyHash != policy.Hash()) throw new ContractException("browser_observation_policy");
        DateTimeOffset retainUntil;
        // AddDays throws ArgumentOutOfRangeException when the result would pass DateTimeOffset's
        // maximum, so that failure is reported as a retention contract error.
        try { retainUntil = observedAt.AddDays(retention); }
        catch (ArgumentOutOfRangeException) { throw new ContractException("browser_observation_retention"); }
        var item = new BrowserObservation(
            "ralbevia.browser.observation.v1", policy.Scope, observationId, sessionId, sequence,
            previousHash, observedAt, monotonicMs, clockUncertaintyMs, authenticated,
            evidence.RouteTemplate, evidence.Fields, retention, retainUntil);
        // Create runs the same full validation as Parse, so a record it returns has passed every
        // check in Validate.
        item.Validate(policy, authenticated);
        return item;
    }

    public void Validate(BrowserPolicy policy, BrowserProfileBinding authenticated)
    {
        var retention = policy.RequireDurableEvidence();
        // The Sequence and MonotonicMs bounds stop at 2^53−1, the largest integer a double holds
        // exactly, and ClockUncertaintyMs is capped at one day (86,400,000 ms).
        if (Schema != "ralbevia.browser.observation.v1" ||
            Kind != "browser.fields_observed" ||
            Scope != policy.Scope ||
            ObservationId == Guid.Empty ||
            SessionId == Guid.Empty ||
            Sequence is < 1 or > 9007199254740991 ||
            MonotonicMs is < 0 or > 9007199254740991 ||
            ClockUncertaintyMs is < 0 or > 86_400_000)
            throw new ContractException("browser_observation_identity");
        // The stored binding must equal the authenticated one, and a binding rebuilt from that key
        // and certificate under this policy must match it too.
        if (Binding is null ||
            Binding != authenticated ||
            BrowserProfileBinding.Bind(policy, authenticated.PublicKeySpki, authenticated.CollectorCertificateSha256) != authenticated)
            throw new ContractException("browser_observation_binding");
        // The first record of a session carries no previous hash, and every later one needs 64
        // lowercase hex characters, which is the format Hash produces.
        if ((Sequence == 1 && PreviousHash is not null) ||
            (Sequence > 1 && (PreviousHash is null || !Regex.IsMatch(PreviousHash, "^[a-f0-9]{64}$"))))
            throw new ContractException("browser_observation_chain");
        // ObservedAt must be in UTC and fall inside the policy's window; ValidUntil and LeaseUntil
        // are exclusive ends.
        if (ObservedAt.Offset != TimeSpan.Zero ||
            ObservedAt < policy.IssuedAt ||
            ObservedAt < policy.ValidFrom ||
            ObservedAt >= policy.ValidUntil ||
            ObservedAt >= policy.LeaseUntil)
            throw new ContractException("browser_observation_time");
        // RetainUntil must be exactly the policy's retention after ObservedAt. For example, with
        // 30 days it must equal ObservedAt plus 720 hours, in UTC.
        if (RetentionDays != retention ||
            RetainUntil.Offset != TimeSpan.Zero ||
            RetainUntil <= ObservedAt ||
            RetainUntil - ObservedAt != TimeSpan.FromDays(retention))
            throw new ContractException("browser_observation_retention");
        // The field keys must match the declared field names exactly, by ordinal comparison, with
        // no extra or missing keys, and the route must be one the policy lists.
        if (!policy.Routes.Contains(RouteTemplate, StringComparer.Ordinal) ||
            Fields is null ||
            Fields.Count != policy.Fields.Length ||
            !Fields.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(policy.Fields.Select(f => f.Name)))
            throw new ContractException("browser_observation_fields");
        foreach (var declared in policy.Fields)
        {
            // This lookup cannot miss, because the key set was matched against the declared names
            // just above.
            var value = Fields[declared.Name];
            // Length is counted in UTF-16 code units. The pattern rejects C0 and C1 control
            // characters, zero-width and bidirectional formatting characters, the word-joiner
            // block and the byte order mark.
            if (string.IsNullOrEmpty(value) || value.Length > declared.MaxChars ||
                Regex.IsMatch(value, @"[\u0000-\u001f\u007f-\u009f\u200b-\u200f\u202a-\u202e\u2060-\u206f\ufeff]"))
                throw new ContractException("browser_observation_fields");
            // The strict encoder throws on unpaired surrogates, so the byte count is taken only to
            // detect text that cannot be encoded as UTF-8.
            try { _ = new UTF8Encoding(false, true).GetByteCount(value); }
            catch (EncoderFallbackException) { throw new ContractException("browser_observation_fields"); }
        }
        // The canonical serialized form must fit the same 65,536-byte limit that Parse applies to
        // its input.
        if (Bytes().Length > 65536) throw new ContractException("browser_observation_size");
    }
    public void ValidateForAdmission(
        BrowserPolicy policy, BrowserProfileBinding authenticated, DateTimeOffset now)
    {
        // Admission adds checks against the receiving clock. Now must be UTC, retention must not
        // have expired, and ObservedAt may run ahead of now by at most ClockUncertaintyMs. With an
        // uncertainty of 500, a record 300 ms in the future passes and one 600 ms ahead fails.
        Validate(policy, authenticated);
        if (now.Offset != TimeSpan.Zero ||
            RetainUntil <= now ||
            ObservedAt > now &&
            ObservedAt - now > TimeSpan.FromMilliseconds(ClockUncertaintyMs))
            throw new ContractException("browser_observation_admission_time");
    }
    /// <summary>
    /// Both the size check and Hash rely on this serialization of the whole record, so any new
    /// property changes both the size and the hash.
    /// </summary>
    private byte[] Bytes() => CanonicalJson.Encode(JsonSerializer.Serialize(this, PolicyVerifier.JsonOptions));
    /// <summary>
    /// Hash validates first and returns lowercase hex SHA-256 of the canonical bytes, the form that
    /// later records store as PreviousHash.
    /// </summary>
    public string Hash(BrowserPolicy policy, BrowserProfileBinding authenticated)
    { Validate(policy, authenticated); return Convert.ToHexStringLower(SHA256.HashData(Bytes())); }

    public static BrowserObservation Parse(
        ReadOnlySpan<byte> bytes, BrowserPolicy policy, BrowserProfileBinding authenticated)
    {
        // Size is bounded before decoding, so oversized input is rejected without being decoded.
        if (bytes.Length is < 1 or > 65536) throw new ContractException("browser_observation_size");
        string text;
        // A decoder that throws on invalid bytes turns malformed UTF-8 into an encoding error
        // instead of replacement characters.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { throw new ContractException("browser_observation_encoding"); }
        _ = CanonicalJson.Encode(text);
        BrowserObservation item;
        try
        { item = JsonSerializer.Deserialize<BrowserObservation>(bytes, PolicyVerifier.JsonOptions) ??
            throw new ContractException("browser_observation_shape"); }
        catch (JsonException) { throw new ContractException("browser_observation_shape"); }
        // Parsed values are not accepted as they stand: the full validation runs against the
        // caller's policy and authenticated binding.
        item.Validate(policy, authenticated);
        return item;
    }
}

/// <summary>
/// Cross-checks stored observation, receipt and outbox rows against each other and the policy
/// history, and returns the observations keyed by id.
/// </summary>
public static class BrowserObservationRows
{
    private static void Check(bool ok) { if (!ok) throw new ContractException("browser_observation_rows"); }
    /// <summary>
    /// A missing key gives a NullReferenceException, and a non-string value throws from GetValue;
    /// Verify maps both to a rows contract error.
    /// </summary>
    private static string Text(System.Text.Json.Nodes.JsonNode row, string key) =>
        row[key]!.GetValue<string>();
    private static Guid Id(System.Text.Json.Nodes.JsonNode row, string key)
    {
        var text = Text(row, key);
        // The round-trip comparison accepts only the lowercase hyphenated form that Guid.ToString
        // produces, so braces or uppercase fail.
        Check(Guid.TryParse(text, out var value) && value != Guid.Empty && value.ToString() == text);
        return value;
    }
    private static long Integer(System.Text.Json.Nodes.JsonNode row, string key)
    {
        if (row[key] is System.Text.Json.Nodes.JsonValue value)
        {
            // Any other JSON kind, or a missing key, falls through to the throw below.
            if (value.TryGetValue<long>(out var longValue)) return longValue;
            if (value.TryGetValue<int>(out var intValue)) return intValue;
        }
        throw new ContractException("browser_observation_rows");
    }
    /// <summary>
    /// The object's key set must equal the given names exactly, so both extra and missing keys
    /// fail.
    /// </summary>
    private static void Keys(
        System.Text.Json.Nodes.JsonObject row, params string[] keys) =>
        Check(row.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(keys));
    private static void Scope(
        System.Text.Json.Nodes.JsonObject row, SourceScope scope, bool source)
    {
        Check(Id(row, "tenant_id") == scope.TenantId && Id(row, "project_id") == scope.ProjectId);
        // Outbox rows carry no source_id, so they pass false and are checked only for tenant and
        // project.
        if (source) Check(Id(row, "source_id") == scope.SourceId);
    }
    public static ImmutableDictionary<Guid, BrowserObservation> Verify(
        System.Text.Json.Nodes.JsonArray observations,
        System.Text.Json.Nodes.JsonArray receipts,
        System.Text.Json.Nodes.JsonArray outboxes,
        BrowserPolicyHistory policies)
    {
        // Only the listed exception types become a rows contract error; any other exception
        // propagates unchanged.
        try { return Core(observations, receipts, outboxes, policies); }
        catch (Exception e) when (
            e is JsonException or InvalidOperationException or
            FormatException or OverflowException or NullReferenceException or
            KeyNotFoundException) { throw new ContractException("browser_observation_rows"); }
    }

    private static ImmutableDictionary<Guid, BrowserObservation> Core(
        System.Text.Json.Nodes.JsonArray observations,
        System.Text.Json.Nodes.JsonArray receipts,
        System.Text.Json.Nodes.JsonArray outboxes,
        BrowserPolicyHistory policies)
    {
        // Counts are capped before cloning, and the combined JSON is then limited to 4 MiB.
        Check(observations.Count <= 1000 && receipts.Count <= 1000 && outboxes.Count <= 1000);
        // The arrays are deep-cloned into one array so they can be measured together, and every
        // later read works on this copy.
        var clone = new System.Text.Json.Nodes.JsonArray(
            observations.DeepClone(), receipts.DeepClone(), outboxes.DeepClone());
        Check(System.Text.Encoding.UTF8.GetByteCount(clone.ToJsonString()) <= 4194304);
        var parsed = ImmutableDictionary.CreateBuilder<Guid, BrowserObservation>();
        var digest = new Dictionary<Guid, string>();
        var byKey = new Dictionary<(Guid Session, long Sequence), (BrowserObservation Item, string Hash)>();
        foreach (var rowNode in clone[0]!.AsArray())
        {
            var row = rowNode!.AsObject();
            Keys(row, "tenant_id", "project_id", "source_id", "campaign_id", "observation_id",
                "session_id", "sequence", "observation_hash", "retain_until", "payload");
            Scope(row, policies.Scope, true);
            // The payload is parsed through the policy history, which supplies the policy and
            // binding that the hash is then computed under.
            var (item, policy, binding) = policies.Parse(row["payload"]!.ToJsonString());
            var hash = item.Hash(policy, binding);
            Check(Id(row, "campaign_id") == policies.Scope.CampaignId &&
                Id(row, "observation_id") == item.ObservationId &&
                Id(row, "session_id") == item.SessionId &&
                Integer(row, "sequence") == item.Sequence &&
                Text(row, "observation_hash") == hash);
            Check(DateTimeOffset.TryParse(
                    Text(row, "retain_until"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var retain) &&
                retain.Offset == TimeSpan.Zero &&
                retain.UtcTicks == item.RetainUntil.UtcTicks / 10 * 10);
            // A repeated observation id, or a repeated session and sequence pair, rejects the
            // whole batch.
            Check(parsed.TryAdd(item.ObservationId, item) &&
                byKey.TryAdd((item.SessionId, item.Sequence), (item, hash)));
            digest.Add(item.ObservationId, hash);
        }
        foreach (var (item, hash) in byKey.Values)
        {
            // For session S at sequence 3, the lookup is (S, 2). When that row exists,
            // PreviousHash must equal its hash and MonotonicMs must not decrease. A row whose
            // predecessor is absent from the batch is not link-checked.
            if (byKey.TryGetValue((item.SessionId, item.Sequence - 1), out var previous))
                Check(item.PreviousHash == previous.Hash && item.MonotonicMs >= previous.Item.MonotonicMs);
        }
        var receiptIds = new HashSet<Guid>();
        var requestIds = new HashSet<Guid>();
        var receiptObservations = new HashSet<Guid>();
        foreach (var rowNode in clone[1]!.AsArray())
        {
            var row = rowNode!.AsObject();
            Keys(row, "tenant_id", "project_id", "source_id", "request_id", "observation_id",
                "observation_hash", "receipt");
            Scope(row, policies.Scope, true);
            var observationId = Id(row, "observation_id");
            // Each observation may have only one receipt, request ids must be distinct, and the
            // row's hash must equal the one computed for that observation.
            Check(digest.TryGetValue(observationId, out var hash) && receiptObservations.Add(observationId) &&
                requestIds.Add(Id(row, "request_id")) && Text(row, "observation_hash") == hash);
            var receipt = row["receipt"]!.AsObject();
            Keys(receipt, "receipt_id", "observation_id", "observation_hash", "durable");
            // The nested receipt must repeat the row's observation id and hash, carry a distinct
            // receipt id and be marked durable.
            Check(receiptIds.Add(Id(receipt, "receipt_id")) &&
                Id(receipt, "observation_id") == observationId &&
                Text(receipt, "observation_hash") == hash &&
                receipt["durable"]!.GetValue<bool>());
        }
        var outboxObservations = new HashSet<Guid>();
        foreach (var rowNode in clone[2]!.AsArray())
        {
            var row = rowNode!.AsObject();
            Keys(row, "tenant_id", "project_id", "observation_id", "state");
            Scope(row, policies.Scope, false); var id = Id(row, "observation_id");
            // Only outbox rows in the pending state are accepted, one per known observation.
            Check(digest.ContainsKey(id) && outboxObservations.Add(id) && Text(row, "state") == "pending");
        }
        // Each add above rejected duplicates and unknown ids, so set equality here means every
        // observation has exactly one receipt and exactly one outbox row.
        Check(receiptObservations.SetEquals(digest.Keys) && outboxObservations.SetEquals(digest.Keys));
        return parsed.ToImmutable();
    }
}
