using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Tests.Queue;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Ingest;

public sealed class IngestTests
{
    private static readonly DateTimeOffset Now = QueueFixture.Now;
    private const string KeyId = QueueFixture.KeyId;
    /// <summary>
    /// A completed send reports "sent" with no wait before the next attempt.
    /// </summary>
    private static readonly UploadAttempt Sent = new("sent", TimeSpan.Zero);

    [Fact]
    public async Task PendingBatchIsUploadedAcknowledgedAndAResendGetsTheSameReceipt()
    {
        await using var f = await IngestFixture.Start();
        using var q = f.Queue.Open();
        var session = Guid.NewGuid();
        string[] ids =
        [
            QueueFixture.Id(q.Capture(session, "ui.focus_observed", 1, f.Queue.Policy, f.Queue.Issuer, Now)),
            QueueFixture.Id(q.Capture(session, "ui.invoke_observed", 2, f.Queue.Policy, f.Queue.Issuer, Now)),
        ];
        var batch = q.PrepareBatch(KeyId, f.Queue.SourceKey, Now)!;
        // The key is built the way the uploader builds it, so the uploader's later send of the
        // same batch is a replay of this one.
        var key = $"ralbevia-{batch["batch_id"]!.GetValue<string>()}";

        // The first answer is lost on its way back, so the queue still holds the batch and resends it.
        var lost = await f.Post("/v1/ingest/batches", key, batch);
        // Both captured events are accepted, in capture order.
        Assert.Equal(ids, JsonNode.Parse(lost)!["accepted_ids"]!.AsArray().Select(id => id!.GetValue<string>()));
        var uploader = f.Uploader();
        // The queue still holds the batch because no acknowledgement was recorded. SendOnce
        // resends it, gets the stored answer and settles the queue.
        Assert.Equal(Sent, await uploader.SendOnce(q, KeyId, f.Queue.SourceKey, Now));
        Assert.Empty(q.Peek(Now));
        // Posting the same key and body again returns byte-identical text.
        Assert.Equal(lost, await f.Post("/v1/ingest/batches", key, batch));
        Assert.Equal("empty", (await uploader.SendOnce(q, KeyId, f.Queue.SourceKey, Now)).Status);
    }

    [Fact]
    public async Task GapNoticeIsUploadedAndAcknowledged()
    {
        await using var f = await IngestFixture.Start();
        using var q = f.Queue.Open();
        var session = Guid.NewGuid();
        q.Capture(session, "ui.focus_observed", 1, f.Queue.Policy, f.Queue.Issuer, Now);
        var batch = q.PrepareBatch(KeyId, f.Queue.SourceKey, Now)!;
        // The server keeps event 1 but its answer is lost; then both events expire in the queue.
        await f.Post("/v1/ingest/batches", $"ralbevia-{batch["batch_id"]!.GetValue<string>()}", batch);
        q.Capture(session, "ui.invoke_observed", 2, f.Queue.Policy, f.Queue.Issuer, Now);
        // 73 hours later both events have expired and been purged. That includes event 2, which
        // never reached the server.
        var later = Now.AddHours(73);
        q.PurgeExpired(later);
        // The gap notice is prepared before sending, so its body can be replayed afterwards.
        var gap = q.PrepareGap(KeyId, f.Queue.SourceKey)!;

        Assert.Equal(Sent, await f.Uploader().SendOnce(q, KeyId, f.Queue.SourceKey, later));
        // Acknowledging the gap clears the unreported-expired count, so no second notice is
        // prepared.
        Assert.Equal(0, q.UnreportedExpiredCount);
        Assert.Null(q.PrepareGap(KeyId, f.Queue.SourceKey));
        // A resend gets the receipt the uploader acknowledged: one of the two events was known.
        var receipt = JsonNode.Parse(await f.Post("/v1/ingest/gaps", $"ralbevia-gap-{gap.Gap.GapId}",
            JsonNode.Parse(JsonSerializer.Serialize(gap, PolicyVerifier.JsonOptions))!))!;
        // Of the two events in the gap, the server already held event 1 from the earlier post and
        // never saw event 2.
        Assert.Equal((1, 1), (receipt["missing_count"]!.GetValue<long>(), receipt["known_count"]!.GetValue<long>()));
    }

    [Fact]
    public async Task ThrottledRequestsAreRetriedAfterTheServersWait()
    {
        // The stub answers the first three requests with 429. Each client below uses up one of
        // them.
        await using var f = await IngestFixture.Start(throttle: 3);
        using var q = f.Queue.Open();
        q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Queue.Policy, f.Queue.Issuer, Now);
        var uploader = f.Uploader();
        var heartbeat = new HeartbeatClient(f.Client, f.IngestUrl);
        var poll = new PolicyPollClient(f.Client, f.IngestUrl, f.Queue.Policy, f.Queue.Issuer, f.Queue.Scope);
        var wait = TimeSpan.FromSeconds(5);

        // The uploader and the heartbeat both report a retry with the 5-second wait. The poll
        // client reports Unreachable with the same wait.
        Assert.Equal(new UploadAttempt("retry", wait), await uploader.SendOnce(q, KeyId, f.Queue.SourceKey, Now));
        Assert.Equal(new UploadAttempt("retry", wait), await heartbeat.Send(q.Heartbeat(DateTimeOffset.UtcNow)));
        Assert.Equal(new PolicyPollResult(PolicyPollStatus.Unreachable, wait), await poll.Check());
        // The fourth request gets through, and the batch is settled.
        Assert.Equal(Sent, await uploader.SendOnce(q, KeyId, f.Queue.SourceKey, Now));
        Assert.Empty(q.Peek(Now));
    }

    [Fact]
    public async Task HeartbeatIsSent()
    {
        await using var f = await IngestFixture.Start();
        using var q = f.Queue.Open();
        Assert.Equal(Sent, await new HeartbeatClient(f.Client, f.IngestUrl).Send(q.Heartbeat(DateTimeOffset.UtcNow)));
    }

    [Fact]
    public async Task PolicyPollFindsTheSamePolicyOrANewerOne()
    {
        // When the stub serves the same policy, the poll reports Current and waits one minute
        // before the next check.
        await using (var f = await IngestFixture.Start())
            Assert.Equal(new PolicyPollResult(PolicyPollStatus.Current, TimeSpan.FromMinutes(1)),
                await new PolicyPollClient(f.Client, f.IngestUrl, f.Queue.Policy, f.Queue.Issuer, f.Queue.Scope).Check());

        await using var renewed = await IngestFixture.Start(queue => queue.Sign(queue.P1("1.1.0")));
        // A newer signed policy is reported as Renewed with no wait.
        Assert.Equal(new PolicyPollResult(PolicyPollStatus.Renewed, TimeSpan.Zero),
            await new PolicyPollClient(renewed.Client, renewed.IngestUrl, renewed.Queue.Policy, renewed.Queue.Issuer, renewed.Queue.Scope).Check());
        // Draining the old policy's events before the update: the server rejects them as superseded
        // and the queue settles them.
        using var q = renewed.Queue.Open();
        q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, renewed.Queue.Policy, renewed.Queue.Issuer, Now);
        // The event was captured under the superseded policy. The send still counts as "sent", the
        // rejection is recorded, and the queue ends up empty.
        Assert.Equal(Sent, await renewed.Uploader().SendOnce(q, KeyId, renewed.Queue.SourceKey, Now));
        Assert.Equal(1, q.RejectedCount);
        Assert.Empty(q.Peek(Now));
    }
}
