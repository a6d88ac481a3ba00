/*
 * Verifies a locally installed signed browser policy, binds it to a profile key and collector
 * fingerprint, then asks a remote HTTPS authority to confirm that same policy and binding. Each
 * Check is one POST with a five-second limit and a 64 KiB response cap, and any mismatch throws a
 * ContractException. The handshake places a BrowserProfileProof between two Checks: Begin checks
 * and issues a challenge, and Complete uses up the pending proof, checks again and requires the
 * second observation to equal the first. One semaphore makes Begin, Complete and Dispose run one
 * at a time over the shared proof and observation.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralbevia.Foundation;

internal sealed record BrowserAuthorityResponse(SignedPolicy Policy, BrowserProfileBinding Binding,
    long CampaignVersion);

public sealed class BrowserAuthorityClient
{
    private readonly HttpClient client;
    private readonly Uri endpoint;
    private readonly SignedPolicy installed;
    private readonly byte[] issuerKey;
    private readonly SourceScope scope;
    private readonly string collectorFingerprint;
    private readonly string profilePublicKey;
    private readonly TimeProvider clock;
    public BrowserAuthorityClient(HttpClient client, Uri origin, SignedPolicy installed, ECDsa issuer,
        SourceScope scope, string collectorFingerprint, string profilePublicKey, TimeProvider? clock = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length > 0 ||
            origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0)
            throw new ContractException("browser_authority_endpoint");
        this.client = client;
        endpoint = new Uri(origin, "/v1/browser-lab/profile-authority");
        this.installed = installed;
        // Only the SubjectPublicKeyInfo bytes are kept, and each Check imports them into a fresh
        // ECDsa that it disposes.
        issuerKey = issuer.ExportSubjectPublicKeyInfo();
        this.scope = scope;
        this.collectorFingerprint = collectorFingerprint;
        this.profilePublicKey = profilePublicKey;
        this.clock = clock ?? TimeProvider.System;
    }
    public async Task<BrowserAuthorityObservation> Check(CancellationToken cancellation = default)
    {
        using var issuer = ECDsa.Create();
        issuer.ImportSubjectPublicKeyInfo(issuerKey, out _);
        // The installed policy is verified first with "0.0.0" in this argument, and the returned
        // policy and the later re-check then use the installed policy's verified version in its
        // place.
        var observed = BrowserPolicyVerifier.VerifyCurrentDocument(installed, issuer, scope, "0.0.0",
            clock.GetUtcNow());
        var binding = BrowserProfileBinding.Bind(observed.Policy, profilePublicKey, collectorFingerprint);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        bounded.CancelAfter(TimeSpan.FromSeconds(5));
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { profilePublicKey })
        };
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, bounded.Token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new ContractException("browser_authority_denied");
        // A response is rejected if its request URI no longer equals the endpoint, or if it
        // declares a length over 65536 bytes.
        if (response.RequestMessage?.RequestUri != endpoint ||
            response.Content.Headers.ContentLength is > 64L * 1024)
            throw new ContractException("browser_authority_response");
        await using var stream = await response.Content.ReadAsStreamAsync(bounded.Token);
        // The buffer is one byte larger than the limit, so a 65536-byte body passes while a longer
        // one reads 65537 bytes and fails the count check.
        var buffer = new byte[(64L * 1024) + 1];
        var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, bounded.Token);
        if (count > (64 * 1024)) throw new ContractException("browser_authority_response");
        // Strict UTF-8 decoding throws on malformed bytes before the text reaches
        // CanonicalJson.Encode, and the encoded result is not used.
        CanonicalJson.Encode(new UTF8Encoding(false, true).GetString(buffer, 0, count));
        var decoded = JsonSerializer.Deserialize<BrowserAuthorityResponse>(buffer.AsSpan(0, count),
            PolicyVerifier.JsonOptions) ?? throw new ContractException("browser_authority_response");
        var returned = BrowserPolicyVerifier.VerifyCurrentDocument(decoded.Policy, issuer, scope,
            observed.Policy.Version, clock.GetUtcNow());
        // The installed policy is verified again after the network wait, against the clock at that
        // moment.
        BrowserPolicyVerifier.VerifyCurrentDocument(installed, issuer, scope, observed.Policy.Version,
            clock.GetUtcNow());
        // Success needs the same policy hash, an identical binding and a campaign version of at
        // least 1.
        if (returned.PolicyHash != observed.PolicyHash ||
            decoded.Binding != binding || decoded.CampaignVersion < 1)
            throw new ContractException("browser_authority_changed");
        return new BrowserAuthorityObservation(binding, decoded.CampaignVersion);
    }
}

public sealed class BrowserProfileHandshake : IDisposable
{
    private BrowserAuthorityClient authority;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock;
    private BrowserProfileProof? proof;
    private BrowserAuthorityObservation? observation;
    private long issued;
    private bool disposed;
    public BrowserProfileHandshake(BrowserAuthorityClient authority, TimeProvider? clock = null)
    {
        this.authority = authority;
        this.clock = clock ?? TimeProvider.System;
    }
    public async Task<BrowserProfileChallenge> Begin(string extensionOrigin,
        CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            proof?.Dispose();
            proof = null;
            observation = null;
            // Both fields are cleared before the await, so if Check throws no earlier proof or
            // observation is left for Complete.
            observation = await authority.Check(cancellation);
            // The proof accepts one initial and one final proof only while both
            // independent observations remain for the exact same complete pair.
            var binding = observation.Binding;
            proof = new BrowserProfileProof(binding, b => b == binding, clock);
            issued = clock.GetTimestamp();
            return proof.Begin(extensionOrigin, observation.Binding.CollectorCertificateSha256);
        }
        finally { gate.Release(); }
    }
    public async Task<BrowserAuthorityObservation> Complete(string extensionOrigin, string signature,
        CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The proof and observation are taken and cleared before any check, so each challenge
            // can be completed at most once, even when completion throws.
            var pendingProof = proof;
            proof = null;
            var initial = observation;
            observation = null;
            if (pendingProof is null || initial is null)
                throw new ContractException("browser_profile_challenge");
            using (pendingProof)
                pendingProof.Complete(extensionOrigin, initial.Binding.CollectorCertificateSha256,
                    signature);
            var final = await authority.Check(cancellation);
            // Time is measured from the timestamp taken in Begin; a Complete that finishes 10
            // seconds or more after Begin throws even when both observations match.
            if (final != initial || clock.GetElapsedTime(issued) >= TimeSpan.FromSeconds(10))
                throw new ContractException("browser_authority_changed");
            return final;
        }
        finally { gate.Release(); }
    }
    public void Dispose()
    {
        // Waits synchronously until a running Begin or Complete releases the gate, and a second
        // call returns early.
        gate.Wait();
        try
        {
            if (disposed) return;
            proof?.Dispose();
            proof = null;
            observation = null;
            disposed = true;
        }
        finally { gate.Release(); }
    }
}
