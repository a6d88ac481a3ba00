/*
 * Posts a collector heartbeat to the ingest service and turns the outcome into an UploadAttempt of
 * "sent", "retry" with a delay, or "blocked". The endpoint must be https, and the report is
 * validated against the current time before any request is built. Network failures, timeouts, 429
 * and 503 ask for a retry, and any other non-200 status blocks. A 200 is accepted only after its
 * size-capped UTF-8 receipt deserializes and matches the report's id and a plausible receive time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Ralbevia.Foundation;

public sealed class HeartbeatClient
{
    HttpClient client;
    Uri ingestEndpoint;

    public HeartbeatClient(HttpClient client, Uri ingestEndpoint)
    {
        this.client = client;
        this.ingestEndpoint = ingestEndpoint;
    }

    public async Task<UploadAttempt> Send(
        CollectorHeartbeat report,
        CancellationToken cancellationToken = default)
    {
        if (ingestEndpoint.Scheme != "https")
        {
            throw new ContractException("https_required");
        }

        report.Validate(DateTimeOffset.UtcNow);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(ingestEndpoint, "/v1/collector/heartbeat")
        );

        request.Content = JsonContent.Create(report, options: PolicyVerifier.JsonOptions);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be streamed and
            // capped below instead of buffered whole.
            response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            );
        }
        catch (HttpRequestException)
        {
            return new UploadAttempt("retry", TimeSpan.FromMinutes(1));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new UploadAttempt("retry", TimeSpan.FromMinutes(1));
        }

        using (response)
        {
            if (
                response.StatusCode == HttpStatusCode.TooManyRequests
                || response.StatusCode == HttpStatusCode.ServiceUnavailable
            )
            {
                // A Retry-After of 30 seconds gives a 30 s delay, an HTTP-date gives its distance
                // from now, and a missing header falls back to one minute.
                return new UploadAttempt(
                    "retry",
                    response.Headers.RetryAfter?.Delta
                        ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow
                        ?? TimeSpan.FromMinutes(1)
                );
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new UploadAttempt("blocked", TimeSpan.Zero);
            }

            var content = await response.Content.ReadAsStreamAsync(cancellationToken);

            try
            {
                using var buffer = new MemoryStream();
                byte[] chunk = new byte[1024];
                int read;
                while ((read = await content.ReadAsync(chunk, cancellationToken)) > 0)
                {
                    // Checked before writing, so a body of exactly 4096 bytes passes and 4097
                    // throws.
                    if (buffer.Length + read > 4096)
                    {
                        throw new ContractException("heartbeat_receipt");
                    }

                    buffer.Write(chunk, 0, read);
                }

                // Invalid UTF-8 throws instead of being replaced with substitute characters.
                string text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(
                    buffer.ToArray()
                );
                CanonicalJson.Encode(text);

                HeartbeatReceipt receipt =
                    JsonSerializer.Deserialize<HeartbeatReceipt>(text, PolicyVerifier.JsonOptions)
                    ?? throw new ContractException("heartbeat_receipt");

                // ReceivedAt must be in UTC, at most 5 s past the local clock, and no earlier than
                // 5 s before the report's ObservedAt.
                if (
                    receipt.ReportId != report.ReportId
                    || receipt.ReceivedAt.Offset != TimeSpan.Zero
                    || receipt.ReceivedAt > DateTimeOffset.UtcNow.AddSeconds(5)
                    || receipt.ReceivedAt < report.ObservedAt.AddSeconds(-5)
                )
                {
                    throw new ContractException("heartbeat_receipt");
                }

                return new UploadAttempt("sent", TimeSpan.Zero);
            }
            finally
            {
                await content.DisposeAsync();
            }
        }
    }
}
