using System.Net;
using System.Text;
using System.Text.Json;

namespace Ralbevia.Foundation;

/// <summary>
/// Asks the ingest host which P1 policy is current for this source and compares it with the
/// installed one. It never replaces the installed policy; Enroll policy does that.
/// </summary>
public sealed class PolicyPollClient
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private readonly HttpClient client;
    private readonly Uri ingestUrl;
    private readonly SignedPolicy installed;
    private readonly System.Security.Cryptography.ECDsa issuer;
    private readonly SourceScope scope;

    public PolicyPollClient(HttpClient client, Uri ingestUrl, SignedPolicy installed, System.Security.Cryptography.ECDsa issuer, SourceScope scope)
    {
        this.client = client;
        this.ingestUrl = ingestUrl;
        this.installed = installed;
        this.issuer = issuer;
        this.scope = scope;
    }

    /// <summary>
    /// Current when the server holds the same signed bytes, Renewed for a newer verified version,
    /// Revoked on 403 or 410, Unreachable on network errors, 429 or 503, and Blocked for anything
    /// else, including an invalid, older or conflicting document.
    /// </summary>
    public async Task<PolicyPollResult> Check(CancellationToken cancellationToken = default)
    {
        if (ingestUrl.Scheme != Uri.UriSchemeHttps) throw new ContractException("https_required");
        (P1Policy Policy, string PolicySha256) current;
        try { current = PolicyVerifier.VerifyDocument(installed, issuer, scope); }
        catch (ContractException) { return new(PolicyPollStatus.Blocked, TimeSpan.Zero); }
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(new Uri(ingestUrl, "/v1/collector/policy"), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException) { return new(PolicyPollStatus.Unreachable, Interval); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(PolicyPollStatus.Unreachable, Interval); }
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            {
                // Retry-After as a delta wins, then as a date minus now; a past date, zero or no
                // header waits one minute, so the caller never polls in a tight loop.
                var wait = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow ?? Interval;
                return new(PolicyPollStatus.Unreachable, wait > TimeSpan.Zero ? wait : Interval);
            }
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone) return new(PolicyPollStatus.Revoked, TimeSpan.Zero);
            if (response.StatusCode != HttpStatusCode.OK) return new(PolicyPollStatus.Blocked, TimeSpan.Zero);
            // One byte past the 64 KiB limit is read so an oversized body is seen without a length
            // header.
            var buffer = new byte[64 * 1024 + 1];
            int count;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken);
            }
            catch (Exception e) when (e is HttpRequestException or IOException) { return new(PolicyPollStatus.Unreachable, Interval); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(PolicyPollStatus.Unreachable, Interval); }
            try
            {
                if (count > 64 * 1024) throw new ContractException("policy_size");
                CanonicalJson.Encode(new UTF8Encoding(false, true).GetString(buffer, 0, count));
                var offered = JsonSerializer.Deserialize<SignedPolicy>(buffer.AsSpan(0, count), PolicyVerifier.JsonOptions)
                    ?? throw new ContractException("invalid_policy");
                // The installed version is the floor, so an older offer fails as a rollback; the
                // same version under another digest is a conflict.
                var candidate = PolicyVerifier.VerifyDocument(offered, issuer, scope, current.Policy.Version);
                if (candidate.PolicySha256 == current.PolicySha256) return new(PolicyPollStatus.Current, Interval);
                if (candidate.Policy.Version == current.Policy.Version) return new(PolicyPollStatus.Blocked, TimeSpan.Zero);
                return new(PolicyPollStatus.Renewed, TimeSpan.Zero);
            }
            catch (Exception e) when (e is ContractException or JsonException or DecoderFallbackException)
            {
                return new(PolicyPollStatus.Blocked, TimeSpan.Zero);
            }
        }
    }
}
