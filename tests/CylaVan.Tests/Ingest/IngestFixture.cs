using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using CylaVan.IngestStub;
using CylaVan.Tests.Queue;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Ingest;

/// <summary>
/// The ingest stand-in on a free loopback port under a certificate made here, a client that trusts
/// only that certificate, and the queue fixture's scope, keys and policy.
/// </summary>
internal sealed class IngestFixture : IAsyncDisposable
{
    private readonly X509Certificate2 certificate;

    public QueueFixture Queue { get; } = new();
    public IngestServer Stub { get; private set; } = null!;
    public HttpClient Client { get; }
    public Uri IngestUrl => new($"https://127.0.0.1:{Stub.Port}/v1/ingest/batches");

    private IngestFixture()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var created = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Reloaded from PFX so the TLS stack can use the private key on every platform.
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var pinned = certificate.RawData;
        Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.RawData.AsSpan().SequenceEqual(pinned) == true,
        });
    }

    /// <summary>Serves the queue fixture's policy unless another is given; throttle answers that many first requests with 429.</summary>
    public static async Task<IngestFixture> Start(Func<QueueFixture, SignedPolicy>? served = null, int throttle = 0)
    {
        var f = new IngestFixture();
        f.Stub = await IngestServer.Start(0, f.certificate, served?.Invoke(f.Queue) ?? f.Queue.Policy, QueueFixture.KeyId, f.Queue.SourceKey, throttle);
        return f;
    }

    public QueueUploader Uploader() => new(Client, IngestUrl);

    /// <summary>Posts canonical JSON under an idempotency key as the uploader does, and returns the answer's text.</summary>
    public async Task<string> Post(string path, string idempotencyKey, JsonNode body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(IngestUrl, path)) { Content = new ByteArrayContent(CanonicalJson.Encode(body)) };
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        request.Content.Headers.ContentType = new("application/json");
        using var response = await Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (Stub is not null) await Stub.DisposeAsync();
        certificate.Dispose();
        Queue.Dispose();
    }
}
