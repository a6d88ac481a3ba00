/*
 * Sends one queued item per call over HTTPS and turns the outcome into an UploadAttempt status
 * ("sent", "retry", "empty" or "blocked") with a delay. A signed event batch is tried first, and a
 * gap record is sent only when no batch is ready. The receipt is read with a size cap and passed
 * back to the queue for acknowledgement. QueueStorageUsage turns byte counts into warning and
 * capture-blocking flags.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public sealed record QueueStorageUsage(
    long DatabaseBytes, long WalBytes, long SharedMemoryBytes, long JournalBytes, long MaxBytes,
    long RecoveryReserveBytes, long ExtraBytes = 0, long SharedMemoryReservationBytes = 0)
{
    public long TotalBytes => checked(DatabaseBytes + WalBytes + SharedMemoryBytes + JournalBytes
        + ExtraBytes);
    /// <summary>
    /// Counts WalBytes a second time and adds any shared-memory reservation not yet used; e.g.
    /// database 100, WAL 20, shared memory 4, reservation 32 gives total 124 and budgeted
    /// 124+20+28=172. The checked sums throw OverflowException instead of wrapping.
    /// </summary>
    public long BudgetedBytes => checked(TotalBytes + WalBytes
        + Math.Max(0L, SharedMemoryReservationBytes - SharedMemoryBytes));
    /// <summary>
    /// Integer threshold at 80 percent, e.g. MaxBytes 1000 warns from 800.
    /// </summary>
    public bool Warning => BudgetedBytes >= MaxBytes * 4 / 5;
    /// <summary>
    /// E.g. MaxBytes 1000 and reserve 100 block capture once budgeted bytes reach 900.
    /// </summary>
    public bool CaptureBlocked => BudgetedBytes >= MaxBytes - RecoveryReserveBytes;
}

public sealed record UploadAttempt(string Status, TimeSpan RetryAfter);

public sealed class QueueUploader
{
    private readonly HttpClient client;
    private readonly Uri endpoint;

    public QueueUploader(HttpClient client, Uri endpoint)
    {
        this.client = client;
        this.endpoint = endpoint;
    }

    public async Task<UploadAttempt> SendOnce(EncryptedQueue queue,
        string keyId, System.Security.Cryptography.ECDsa key, DateTimeOffset now,
        int attempt = 0, CancellationToken cancellationToken = default)
    {
        // Checked before any batch or gap is prepared.
        if (endpoint.Scheme != Uri.UriSchemeHttps)
            throw new ContractException("https_required");
        var batch = queue.PrepareBatch(keyId, key, now, cancellationToken);
        var gap = batch is null ? queue.PrepareGap(keyId, key) : null;
        if (batch is null && gap is null)
            return new(queue.UnreportedExpiredCount == 0 ? "empty" : "blocked", TimeSpan.Zero);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            gap is null ? endpoint : new(endpoint, "/v1/ingest/gaps"));
        // Built from the batch or gap id, so a resend of the same item carries the same key.
        request.Headers.Add("Idempotency-Key", gap is null ? $"ralbevia-{batch?["batch_id"]!.GetValue<string>()}"
            : $"ralbevia-gap-{gap.Gap.GapId}");
        request.Content = new ByteArrayContent(gap is null
            ? CanonicalJson.Encode(batch!)
            : CanonicalJson.Encode(JsonSerializer.Serialize(gap, PolicyVerifier.JsonOptions)));
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return new("retry", Backoff(attempt));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new("retry", Backoff(attempt));
        }
        using (response)
        {
        if (response.StatusCode is System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.ServiceUnavailable)
        {
            // Prefers the Retry-After delta, then its date minus now, then backoff; a zero or
            // negative delay also falls back to backoff.
            var delay = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date - now) ?? Backoff(attempt);
            return new("retry", delay > TimeSpan.Zero ? delay : Backoff(attempt));
        }
        // Any other non-OK status blocks without a retry delay.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            return new("blocked", TimeSpan.Zero);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (stream)
        {
        using var body = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Checked before writing, so the body never exceeds 128 KiB.
            if (body.Length + read > 128 * 1024) throw new ContractException("receipt_size");
            body.Write(buffer, 0, read);
        }
        var text = System.Text.Encoding.UTF8.GetString(body.ToArray());
        // The return value is discarded, so the call serves only for any exception it raises.
        CanonicalJson.Encode(text);
        if (gap is not null)
        {
            queue.AcknowledgeGap(gap, JsonSerializer.Deserialize<GapReceipt>(
                text, PolicyVerifier.JsonOptions) ?? throw new ContractException("gap_receipt"));
            return new("sent", TimeSpan.Zero);
        }
        var receipt = (JsonNode.Parse(text) as JsonObject)
            ?? throw new FormatException("invalid_receipt");
        Events.ValidateReceipt(receipt);
        var submitted = batch!["events"]!.AsArray()
            .Select(e => e!["event_id"]!.GetValue<string>()).ToHashSet();
        // Blocks without acknowledging if any rejection is non-permanent or has a code outside
        // these four.
        if (receipt["rejected"]!.AsArray().Any(r => !r!["permanent"]!.GetValue<bool>() ||
            r["code"]!.GetValue<string>() is not ("event_policy" or "event_time" or "outside_schedule" or "policy_superseded")))
            return new("blocked", TimeSpan.Zero);
        queue.Acknowledge(receipt, submitted);
        return new("sent", TimeSpan.Zero);
        }
        }
    }

    private static TimeSpan Backoff(int attempt)
    {
        // Gives 2^attempt seconds plus up to one second of jitter, with attempt clamped to 0..10;
        // attempt 3 gives 8 to 9 s, and attempt 10 hits the 900 s cap.
        var seconds = Math.Min(900.0, Math.Pow(2, Math.Clamp(attempt, 0, 10))
            + Random.Shared.NextDouble());
        return TimeSpan.FromSeconds(seconds);
    }
}
