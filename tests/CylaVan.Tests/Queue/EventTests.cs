/*
 * Tests how events are built, hash-chained, checked against a policy and packed into signed
 * batches and receipts, each through a QueueFixture. Every refusal is a ContractException whose
 * Code the tests compare. Events.Create stamps an event under a verified policy and its hash,
 * Events.Validate checks it against that policy, and Events.ValidateIntegrity checks only scope,
 * schema and hash against a SourceScope. The batch test chains two events, signs them with the
 * fixture's source key and then breaks copies of the batch and of a receipt one field at a time.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Queue;

public sealed class EventTests
{
    [Fact]
    public void EventsAreBuiltValidatedAndHashChainedUnderThePolicy()
    {
        using var f = new QueueFixture();
        var (policy, hash) = f.Verified();
        var session = Guid.NewGuid();
        // The first event of a session takes sequence 1 and no previous hash, so its previous_hash
        // stays null.
        var first = Events.Create(policy, hash, session, 1, null!, 10, QueueFixture.Now, "ui.focus_observed");
        // The second event links to the first by copying its event_hash as previous_hash and moves
        // sequence and monotonic time forward.
        var second = Events.Create(policy, hash, session, 2, first["event_hash"]!.GetValue<string>(), 20,
            QueueFixture.Now.AddSeconds(1), "ui.invoke_observed");

        // Validation uses the same policy and hash the events were created under; a change to
        // either is refused, as the next test shows.
        Events.Validate(second, policy, hash);
        Assert.Null(first["previous_hash"]);
        Assert.Equal(first["event_hash"]!.GetValue<string>(), second["previous_hash"]!.GetValue<string>());
        // event_hash covers the canonical JSON of every other field, so the test removes it from a
        // copy and hashes the rest to recompute it.
        var unhashed = (JsonObject)second.DeepClone();
        unhashed.Remove("event_hash");
        Assert.Equal(CanonicalJson.Hash(unhashed), second["event_hash"]!.GetValue<string>());
    }

    [Fact]
    public void EventsOutsideTheScheduleOrThePolicyAreRefused()
    {
        using var f = new QueueFixture();
        // 09:00-17:00 Monday to Friday in Zagreb (UTC+1 in March): 15:59 UTC is 16:59 there.
        var office = f.P1(zone: "Europe/Zagreb", start: 9, end: 17,
            days: [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday]);
        // The office policy is signed again and verified so the event carries the hash of this
        // policy rather than the fixture's default one.
        var hash = f.Verified(f.Sign(office)).Hash;
        // Every event here starts a fresh session at sequence 1 with no previous hash, so only the
        // time, the policy and the type decide the outcome.
        JsonObject Create(P1Policy p, DateTimeOffset at, string type = "ui.focus_observed") =>
            Events.Create(p, hash, Guid.NewGuid(), 1, null!, 0, at, type);
        Create(office, QueueFixture.Now.AddMinutes(359));
        void Refused(string code, Action action) => Assert.Equal(code, Assert.Throws<ContractException>(action).Code);

        // Six hours after Now is 17:00 in Zagreb, and the end hour 17 is already outside the
        // schedule although 16:59 is inside.
        Refused("outside_schedule", () => Create(office, QueueFixture.Now.AddHours(6)));
        // Now is a Wednesday, so a policy limited to Monday refuses it although the hour fits.
        Refused("outside_schedule", () => Create(office with { Days = [DayOfWeek.Monday] }, QueueFixture.Now));
        // A day after Now lies past the Now+23h bound in P1, and two hours before Now lies before
        // the Now-1h start; both fail on time even where the office hours would fit.
        Refused("event_time", () => Create(office, QueueFixture.Now.AddDays(1)));
        Refused("event_time", () => Create(office, QueueFixture.Now.AddHours(-2)));
        // The test expects ui.value_changed to be refused under this policy, while the focus and
        // invoke types used elsewhere pass.
        Refused("event_policy", () => Create(office, QueueFixture.Now, "ui.value_changed"));
        var valid = Create(office, QueueFixture.Now);
        // A stored event is refused once the policy it is checked against differs in element IDs,
        // in hash or in version from the one it was created under.
        Refused("event_policy", () => Events.Validate(valid, office with { ElementIds = ["order.cancel"] }, hash));
        Refused("event_policy", () => Events.Validate(valid, office, new string('b', 64)));
        Refused("event_policy", () => Events.Validate(valid, office with { Version = "1.0.1" }, hash));
        // ValidateIntegrity needs no policy, but the event's scope must match; a different source
        // ID is refused as scope_denied.
        Refused("scope_denied", () => Events.ValidateIntegrity(valid, f.Scope with { SourceId = Guid.NewGuid() }));

        var edited = (JsonObject)valid.DeepClone();
        // The field changes while event_hash stays as it was, so the recomputed hash no longer
        // matches.
        edited["monotonic_ms"] = 5;
        Refused("event_hash", () => Events.ValidateIntegrity(edited, f.Scope));
        // Each mutation breaks the schema in one way: a missing field, a zero sequence, an
        // unparsable time, a non-GUID ID, an unknown field, or a previous hash of the wrong form.
        foreach (var broken in new Action<JsonObject>[]
                 {
                     e => e.Remove("session_id"), e => e["sequence"] = 0, e => e["occurred_at"] = "yesterday",
                     e => e["event_id"] = "order-1", e => e["extra"] = 1, e => e["previous_hash"] = "ABC",
                 })
        {
            // Each case works on its own deep copy, so one mutation never leaks into the next.
            var value = (JsonObject)valid.DeepClone();
            broken(value);
            Refused("event_schema", () => Events.ValidateIntegrity(value, f.Scope));
        }
    }

    [Fact]
    public void BatchesAndReceiptsPassTheirSchemas()
    {
        using var f = new QueueFixture();
        var (policy, hash) = f.Verified();
        var session = Guid.NewGuid();
        // The two events form a chain as in the first test; the batch packs them in sequence
        // order.
        var first = Events.Create(policy, hash, session, 1, null!, 1, QueueFixture.Now, "ui.focus_observed");
        var second = Events.Create(policy, hash, session, 2, first["event_hash"]!.GetValue<string>(), 2, QueueFixture.Now, "ui.invoke_observed");

        // The batch is signed with the source key under KeyId, and its manifest carries the scope
        // and policy hash taken from the events.
        var batch = Batches.Create([first, second], QueueFixture.KeyId, f.SourceKey, QueueFixture.Now);
        Events.ValidateBatch(batch);
        f.Scope.Match(batch["manifest"]!.AsObject());
        Assert.Equal(hash, batch["manifest"]!["policy_sha256"]!.GetValue<string>());
        // The signature covers the canonical JSON of the batch without its signature field, in the
        // fixed-length P1363 form, so the test strips that field and checks it with the public
        // key.
        var unsigned = (JsonObject)batch.DeepClone();
        unsigned.Remove("signature");
        Assert.True(f.SourceKey.VerifyData(CanonicalJson.Encode(unsigned), Convert.FromBase64String(batch["signature"]!.GetValue<string>()),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // A receipt may accept one event and reject another; each rejected entry names the event,
        // a code and whether the rejection is permanent.
        Events.ValidateReceipt(QueueFixture.Receipt([QueueFixture.Id(first)], [], (QueueFixture.Id(second), "event_policy", true)));

        void Refused(string code, Action action) => Assert.Equal(code, Assert.Throws<ContractException>(action).Code);
        // Each batch mutation breaks one rule: no events, no signature, a non-GUID batch ID, a
        // manifest without a source, or a short signature.
        foreach (var broken in new Action<JsonObject>[]
                 {
                     b => b["events"] = new JsonArray(), b => b.Remove("signature"), b => b["batch_id"] = "batch-1",
                     b => b["manifest"]!.AsObject().Remove("source_id"), b => b["signature"] = "c2ln",
                 })
        {
            var value = (JsonObject)batch.DeepClone();
            broken(value);
            Refused("batch_schema", () => Events.ValidateBatch(value));
        }
        // Each receipt mutation breaks one rule: durable missing, a non-GUID receipt ID or
        // accepted ID, a rejected entry without permanent, or a duplicate list that repeats an ID.
        foreach (var broken in new Action<JsonObject>[]
                 {
                     r => r.Remove("durable"), r => r["receipt_id"] = "r-1", r => r["accepted_ids"] = new JsonArray("e-1"),
                     r => r["rejected"]![0]!.AsObject().Remove("permanent"), r => r["duplicate_ids"] = new JsonArray(QueueFixture.Id(first), QueueFixture.Id(first)),
                 })
        {
            var value = QueueFixture.Receipt([QueueFixture.Id(first)], [], (QueueFixture.Id(second), "event_time", true));
            broken(value);
            Refused("receipt_invalid", () => Events.ValidateReceipt(value));
        }
    }
}
