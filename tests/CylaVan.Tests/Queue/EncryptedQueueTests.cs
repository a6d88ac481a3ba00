/*
 * Tests the encrypted queue's life cycle: events captured or enqueued per session form a hash
 * chain, Peek and PrepareBatch hand them out as one signed batch, and a receipt settles them. A
 * policy floor recorded in the queue refuses older or conflicting policies, and PurgeExpired turns
 * expired events into a signed retention gap that must be acknowledged before later events are
 * batched. Refusals are checked by their ContractException code, and refused calls are shown to
 * leave the queue unchanged. QueueFixture supplies the keys, scope, signed policy and fixed time.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Queue;

public sealed class EncryptedQueueTests
{
    private static readonly DateTimeOffset Now = QueueFixture.Now;

    /// <summary>
    /// Assert.Throws matches the exact exception type, so a subclass of ContractException would
    /// fail here.
    /// </summary>
    private static void Refused(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<ContractException>(action).Code);

    /// <summary>
    /// An event's own hash, the value the next event of its session carries as previous_hash.
    /// </summary>
    private static string Hash(JsonObject value) => value["event_hash"]!.GetValue<string>();

    [Fact]
    public void QueueCapturesPeeksBatchesAndAcknowledges()
    {
        using var f = new QueueFixture();
        using var q = f.Open();
        var (policy, hash) = f.Verified();
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        // Capture builds and chains session a itself; session b is built with Events.Create and
        // given to Enqueue, first with sequence 1 and no previous hash, then with b1's hash.
        var a1 = q.Capture(a, "ui.focus_observed", 5, f.Policy, f.Issuer, Now);
        var a2 = q.Capture(a, "ui.invoke_observed", 6, f.Policy, f.Issuer, Now.AddSeconds(1));
        var b1 = Events.Create(policy, hash, b, 1, null!, 7, Now, "ui.focus_observed");
        q.Enqueue(b1, f.Policy, f.Issuer, Now);
        var b2 = Events.Create(policy, hash, b, 2, Hash(b1), 8, Now, "ui.invoke_observed");
        q.Enqueue(b2, f.Policy, f.Issuer, Now);
        string[] ids = [QueueFixture.Id(a1), QueueFixture.Id(a2), QueueFixture.Id(b1), QueueFixture.Id(b2)];

        Assert.Equal(Hash(a1), a2["previous_hash"]!.GetValue<string>());
        // Peek returns all four in insertion order, across both sessions.
        Assert.Equal(ids, q.Peek(Now).Select(QueueFixture.Id));
        // The batch is signed with the source key and holds the same four events in the same
        // order.
        var batch = q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now)!;
        Events.ValidateBatch(batch);
        Assert.Equal(ids, batch["events"]!.AsArray().Select(e => QueueFixture.Id(e!)));
        var a3 = q.Capture(a, "ui.focus_observed", 9, f.Policy, f.Issuer, Now.AddSeconds(2));
        // Until it is acknowledged the same signed batch is resent, without the later event.
        Assert.Equal(CanonicalJson.Encode(batch), CanonicalJson.Encode(q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now.AddMinutes(1))));
        // Key rotation is refused while events are pending.
        Refused("rotation_queue_pending", q.RequireDrainedForRotation);

        // The receipt accounts for all four submitted ids: two in its first list, one in its
        // second, and the fourth rejected with reason outside_schedule, which raises RejectedCount
        // to 1.
        q.Acknowledge(QueueFixture.Receipt(ids[..2], [ids[2]], (ids[3], "outside_schedule", true)), ids.ToHashSet());
        Assert.Equal(1, q.RejectedCount);
        // After the receipt a new batch id is issued, holding only a3.
        var next = q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now)!;
        Assert.NotEqual(batch["batch_id"]!.GetValue<string>(), next["batch_id"]!.GetValue<string>());
        Assert.Equal([QueueFixture.Id(a3)], next["events"]!.AsArray().Select(e => QueueFixture.Id(e!)));
        // Once a3 is acknowledged nothing is pending, PrepareBatch returns null and rotation no
        // longer throws.
        q.Acknowledge(QueueFixture.Receipt([QueueFixture.Id(a3)]), new HashSet<string> { QueueFixture.Id(a3) });
        Assert.Empty(q.Peek(Now));
        Assert.Null(q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now));
        q.RequireDrainedForRotation();
    }

    [Fact]
    public void QueueRefusesBrokenChainsForeignPoliciesAndUnsettledReceipts()
    {
        using var f = new QueueFixture();
        var (policy, hash) = f.Verified();
        var a = Guid.NewGuid();
        using (var q = f.Open())
        {
            var a1 = q.Capture(a, "ui.focus_observed", 5, f.Policy, f.Issuer, Now);
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Captures refused: an empty session id, a policy checked against another key, a check
            // one day later, and a policy re-signed for another campaign.
            Refused("invalid_session", () => q.Capture(Guid.Empty, "ui.focus_observed", 1, f.Policy, f.Issuer, Now));
            Refused("policy_signature", () => q.Capture(a, "ui.focus_observed", 6, f.Policy, other, Now));
            Refused("policy_expired", () => q.Capture(a, "ui.focus_observed", 6, f.Policy, f.Issuer, Now.AddDays(1)));
            Refused("scope_denied", () => q.Capture(a, "ui.focus_observed", 6,
                PolicyVerifier.Sign(f.P1() with { Scope = f.Scope with { CampaignId = Guid.NewGuid() } }, f.Issuer), f.Issuer, Now));
            // Each event breaks a chain: a new session starting at 2, a second sequence 1, a wrong
            // previous hash, a value of 4 after a1's 5, and a jump to sequence 3.
            foreach (var broken in new[]
                     {
                         Events.Create(policy, hash, Guid.NewGuid(), 2, Hash(a1), 6, Now, "ui.focus_observed"),
                         Events.Create(policy, hash, a, 1, null!, 6, Now, "ui.focus_observed"),
                         Events.Create(policy, hash, a, 2, new string('f', 64), 6, Now, "ui.focus_observed"),
                         Events.Create(policy, hash, a, 2, Hash(a1), 4, Now, "ui.focus_observed"),
                         Events.Create(policy, hash, a, 3, Hash(a1), 6, Now, "ui.focus_observed"),
                     })
                Refused("queue_sequence", () => q.Enqueue(broken, f.Policy, f.Issuer, Now));

            var batch = q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now)!;
            var id = QueueFixture.Id(a1);
            var submitted = new HashSet<string> { id };
            // Receipts refused for this one-event batch: nothing accepted, an extra unknown id,
            // the same id in both lists, an event_time rejection with a false flag, a server_busy
            // rejection, and durable set to false.
            Refused("receipt_scope", () => q.Acknowledge(QueueFixture.Receipt([]), submitted));
            Refused("receipt_scope", () => q.Acknowledge(QueueFixture.Receipt([id, Guid.NewGuid().ToString()]), submitted));
            Refused("receipt_scope", () => q.Acknowledge(QueueFixture.Receipt([id], [id]), submitted));
            Refused("receipt_rejection_unsupported", () => q.Acknowledge(QueueFixture.Receipt([], null, (id, "event_time", false)), submitted));
            Refused("receipt_rejection_unsupported", () => q.Acknowledge(QueueFixture.Receipt([], null, (id, "server_busy", true)), submitted));
            var undurable = QueueFixture.Receipt([id]);
            undurable["durable"] = false;
            Refused("receipt_invalid", () => q.Acknowledge(undurable, submitted));
            // Nothing refused above changed the queue: the same event and batch are still there.
            Assert.Equal([id], q.Peek(Now).Select(QueueFixture.Id));
            Assert.Equal(CanonicalJson.Encode(batch), CanonicalJson.Encode(q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now)));
        }
        // A 31-byte key throws ArgumentException rather than a contract refusal, and opening the
        // file with another source id is refused whether or not requireExisting is set.
        Assert.Throws<ArgumentException>(() => new EncryptedQueue(f.PathOf("queue.db"), new byte[31], f.Scope));
        Refused("queue_scope", () => new EncryptedQueue(f.PathOf("queue.db"), f.Key, f.Scope with { SourceId = Guid.NewGuid() }));
        Refused("queue_scope", () => new EncryptedQueue(f.PathOf("queue.db"), f.Key, f.Scope with { SourceId = Guid.NewGuid() }, requireExisting: true));
        // Reopening the same file with its scope still finds a1 pending.
        using var reopened = f.Open(existing: true);
        Assert.Single(reopened.Peek(Now));
    }

    [Fact]
    public void PolicyFloorIsRecordedAndHeld()
    {
        using var f = new QueueFixture();
        using var q = f.Open();
        var session = Guid.NewGuid();
        // The fixture's policy is accepted first; recording 1.1.0 then raises the floor without
        // capturing anything.
        q.CheckPolicy(f.Policy, f.Issuer, Now);
        var newer = f.Sign(f.P1("1.1.0"));
        q.RecordPolicyDocument(newer, f.Issuer);

        // The original policy is now a rollback for both Capture and CheckPolicy.
        Refused("policy_rollback", () => q.Capture(session, "ui.focus_observed", 1, f.Policy, f.Issuer, Now));
        Refused("policy_rollback", () => q.CheckPolicy(f.Policy, f.Issuer, Now));
        // A separately signed 1.1.0 document is refused as a conflict, not accepted as the
        // recorded version.
        Refused("policy_conflict", () => q.CheckPolicy(f.Sign(f.P1("1.1.0")), f.Issuer, Now));
        var value = q.Capture(session, "ui.focus_observed", 1, newer, f.Issuer, Now);
        Assert.Equal("1.1.0", value["policy_version"]!.GetValue<string>());
        // A newer policy cannot be recorded while the event captured under 1.1.0 is still queued.
        Refused("policy_queue_pending", () => q.RecordPolicyDocument(f.Sign(f.P1("1.2.0")), f.Issuer));
        var latest = f.Sign(f.P1("1.2.0"));
        // CheckPolicy with 1.2.0 succeeds and also raises the floor, so 1.1.0 is a rollback
        // afterwards.
        q.CheckPolicy(latest, f.Issuer, Now);
        Refused("policy_rollback", () => q.CheckPolicy(newer, f.Issuer, Now));
    }

    [Fact]
    public void ExpiredEventsBecomeASignedGapThatIsAcknowledged()
    {
        using var f = new QueueFixture();
        using var q = f.Open();
        var session = Guid.NewGuid();
        var first = q.Capture(session, "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
        var second = q.Capture(session, "ui.invoke_observed", 2, f.Policy, f.Issuer, Now);
        // Two events at Now and one two hours later; at Now plus 73 hours the purge removes the
        // two earlier ones and keeps the third.
        var third = q.Capture(session, "ui.focus_observed", 3, f.Policy, f.Issuer, Now.AddHours(2));
        var later = Now.AddHours(73);

        q.PurgeExpired(later);
        Assert.Equal(2, q.ExpiredCount);
        Assert.Equal(2, q.UnreportedExpiredCount);
        // The event after the gap waits until the gap is receipted.
        Assert.Null(q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, later));
        // The gap covers sequences 1 to 2 of the session with no previous hash, ends at the second
        // event's hash and value 2, and is stamped with the purge time.
        var gap = q.PrepareGap(QueueFixture.KeyId, f.SourceKey)!;
        Assert.Equal(new RetentionGap(f.Scope, gap.Gap.GapId, session, 1, 2, null, Hash(second), 2, later), gap.Gap);
        // Verify returns the same gap, and a second PrepareGap yields the same signature.
        Assert.Equal(gap.Gap, gap.Verify(f.Scope, QueueFixture.KeyId, f.SourceKey, later));
        Assert.Equal(gap.Signature, q.PrepareGap(QueueFixture.KeyId, f.SourceKey)!.Signature);
        // An unacknowledged gap still blocks rotation.
        Refused("rotation_queue_pending", q.RequireDrainedForRotation);

        // The same receipt is accepted twice, so a repeated acknowledgement is accepted.
        var receipt = new GapReceipt(gap.Gap.GapId, Guid.NewGuid(), true, 1, 1);
        q.AcknowledgeGap(gap, receipt);
        q.AcknowledgeGap(gap, receipt);
        // Afterwards no expired events are unreported, no gap remains, and the third event is
        // batched.
        Assert.Equal(0, q.UnreportedExpiredCount);
        Assert.Null(q.PrepareGap(QueueFixture.KeyId, f.SourceKey));
        var batch = q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, later)!;
        Assert.Equal([QueueFixture.Id(third)], batch["events"]!.AsArray().Select(e => QueueFixture.Id(e!)));
        Assert.Equal(Hash(first), second["previous_hash"]!.GetValue<string>());
    }

    [Fact]
    public void GapReceiptsAndSignaturesThatDoNotMatchAreRefused()
    {
        using var f = new QueueFixture();
        using var q = f.Open();
        // One purged event gives a one-event gap.
        q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
        q.PurgeExpired(Now.AddHours(73));
        var gap = q.PrepareGap(QueueFixture.KeyId, f.SourceKey)!;
        var id = gap.Gap.GapId;

        // Refused receipts, each unlike the one accepted below: counts 1 and 1, a false flag,
        // another gap id, or an empty second id.
        foreach (var receipt in new[]
                 {
                     new GapReceipt(id, Guid.NewGuid(), true, 1, 1), new GapReceipt(id, Guid.NewGuid(), false, 1, 0),
                     new GapReceipt(Guid.NewGuid(), Guid.NewGuid(), true, 1, 0), new GapReceipt(id, Guid.Empty, true, 0, 1),
                 })
            Refused("gap_receipt", () => q.AcknowledgeGap(gap, receipt));
        // A gap with a replaced signature is refused even with a well-formed receipt.
        Refused("gap_receipt", () => q.AcknowledgeGap(gap with { Signature = Convert.ToBase64String(new byte[64]) }, new GapReceipt(id, Guid.NewGuid(), true, 1, 0)));
        // After one receipt is accepted, a second receipt with a new id for the same gap is
        // refused, unlike repeating the identical receipt.
        q.AcknowledgeGap(gap, new GapReceipt(id, Guid.NewGuid(), true, 0, 1));
        Refused("gap_receipt", () => q.AcknowledgeGap(gap, new GapReceipt(id, Guid.NewGuid(), true, 0, 1)));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var later = Now.AddHours(73);
        // A wrong verification key or an edited field fails the signature.
        Refused("gap_signature", () => gap.Verify(f.Scope, QueueFixture.KeyId, other, later));
        Refused("gap_signature", () => (gap with { Gap = gap.Gap with { LastMonotonicMs = 9 } }).Verify(f.Scope, QueueFixture.KeyId, f.SourceKey, later));
        // Another key id, or a verify time six seconds before the gap's time, makes the gap
        // invalid; another tenant is a scope denial.
        Refused("gap_invalid", () => gap.Verify(f.Scope, "other.key", f.SourceKey, later));
        Refused("gap_invalid", () => gap.Verify(f.Scope, QueueFixture.KeyId, f.SourceKey, later.AddSeconds(-6)));
        Refused("scope_denied", () => gap.Verify(f.Scope with { TenantId = Guid.NewGuid() }, QueueFixture.KeyId, f.SourceKey, later));
        // Sign checks the gap before signing: PreviousHash equal to LastHash, or FirstSequence
        // moved to 2, is refused.
        Refused("gap_invalid", () => SignedRetentionGap.Sign(gap.Gap with { PreviousHash = gap.Gap.LastHash }, QueueFixture.KeyId, f.SourceKey));
        Refused("gap_invalid", () => SignedRetentionGap.Sign(gap.Gap with { FirstSequence = 2 }, QueueFixture.KeyId, f.SourceKey));
    }
}
