using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Ralbevia.Foundation;

namespace CylaVan.IngestStub;

/// <summary>
/// The running stand-in for one source: it serves one signed policy and checks batches and gaps
/// with that source's public key. Accepted events and receipts live in memory, so a resent batch
/// or gap gets the receipt it got the first time.
/// </summary>
public sealed class IngestServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly byte[] served;
    private readonly P1Policy policy;
    private readonly string policyHash;
    private readonly string keyId;
    private readonly ECDsa sourceKey;
    private readonly Lock gate = new();
    private readonly Dictionary<string, (string Session, long Sequence)> accepted = [];
    private readonly Dictionary<string, (byte[] Body, byte[] Receipt)> receipts = [];
    private int throttle;

    public int Port { get; private set; }

    /// <summary>Port 0 binds a free port; Port then holds the bound one. Any client certificate, or none, is accepted.</summary>
    public static async Task<IngestServer> Start(int port, X509Certificate2 certificate, SignedPolicy policy, string keyId, ECDsa sourceKey, int throttle = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
        {
            ServerCertificate = certificate, ClientCertificateMode = ClientCertificateMode.AllowCertificate, ClientCertificateValidation = (_, _, _) => true,
        })));
        var stub = new IngestServer(builder.Build(), policy, keyId, sourceKey, throttle);
        await stub.app.StartAsync();
        stub.Port = new Uri(stub.app.Urls.Single()).Port;
        return stub;
    }

    private IngestServer(WebApplication app, SignedPolicy policy, string keyId, ECDsa sourceKey, int throttle)
    {
        this.app = app;
        this.keyId = keyId;
        this.sourceKey = sourceKey;
        this.throttle = throttle;
        // The policy is this server's own issue, so it is read, not verified; its hash is the one
        // PolicyVerifier gives, the SHA-256 of the signed payload.
        var payload = Convert.FromBase64String(policy.Payload);
        this.policy = JsonSerializer.Deserialize<P1Policy>(payload, PolicyVerifier.JsonOptions) ?? throw new ContractException("invalid_policy");
        policyHash = Convert.ToHexStringLower(SHA256.HashData(payload));
        served = CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions));
        app.Use(async (context, next) =>
        {
            // The first N requests, on any route, are asked to come back later.
            if (Interlocked.Decrement(ref this.throttle) >= 0)
            {
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                context.Response.Headers.RetryAfter = "5";
                return;
            }
            await next(context);
        });
        app.MapPost("/v1/ingest/batches", (HttpRequest request) => Answer(request, Batch));
        app.MapPost("/v1/ingest/gaps", (HttpRequest request) => Answer(request, Gap));
        app.MapPost("/v1/collector/heartbeat", (HttpRequest request) => Answer(request, Heartbeat));
        app.MapGet("/v1/collector/policy", () => Results.Bytes(served, "application/json"));
    }

    public Task WaitForShutdown() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>Answers 200 with the canonical receipt, 409 for another body under a used idempotency key, else 400 with the refusal code.</summary>
    private static async Task<IResult> Answer(HttpRequest request, Func<byte[], string, byte[]> handle)
    {
        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body);
        try { return Results.Bytes(handle(body.ToArray(), request.Headers["Idempotency-Key"].ToString()), "application/json"); }
        catch (Exception e) when (e is ContractException or JsonException or InvalidOperationException or FormatException)
        {
            var code = (e as ContractException)?.Code ?? "invalid_request";
            return Results.Json(new { code }, statusCode: code == "idempotency_conflict" ? 409 : 400);
        }
    }

    private byte[] Batch(byte[] body, string idempotencyKey)
    {
        var batch = JsonNode.Parse(body)!.AsObject();
        Events.ValidateBatch(batch);
        var batchId = batch["batch_id"]!.GetValue<string>();
        if (idempotencyKey != $"ralbevia-{batchId}") throw new ContractException("idempotency_key");
        // The signature covers the canonical batch without its signature member, key_id included.
        var unsigned = batch.DeepClone().AsObject();
        unsigned.Remove("signature");
        if (batch["key_id"]!.GetValue<string>() != keyId || !sourceKey.VerifyData(CanonicalJson.Encode(unsigned),
                Convert.FromBase64String(batch["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new ContractException("batch_signature");
        var manifest = batch["manifest"]!.AsObject();
        policy.Scope.Match(manifest);
        var events = batch["events"]!.AsArray().Select(e => e!.AsObject()).ToList();
        if (manifest["event_count"]!.GetValue<int>() != events.Count || events.Any(e => !JsonNode.DeepEquals(e["policy_sha256"], manifest["policy_sha256"])))
            throw new ContractException("batch_manifest");
        var canonical = CanonicalJson.Encode(batch);
        lock (gate)
        {
            if (Repeat(idempotencyKey, canonical) is { } receipt) return receipt;
            JsonArray acceptedIds = [], duplicateIds = [], rejected = [];
            foreach (var value in events)
            {
                var id = value["event_id"]!.GetValue<string>();
                if (accepted.ContainsKey(id)) duplicateIds.Add(id);
                else if (Judge(value) is { } code) rejected.Add(new JsonObject { ["event_id"] = id, ["code"] = code, ["permanent"] = true });
                else
                {
                    accepted[id] = (value["session_id"]!.GetValue<string>(), value["sequence"]!.GetValue<long>());
                    acceptedIds.Add(id);
                }
            }
            return Keep(idempotencyKey, canonical, CanonicalJson.Encode(new JsonObject
            {
                ["receipt_id"] = Guid.NewGuid().ToString(), ["durable"] = true, ["accepted_ids"] = acceptedIds,
                ["duplicate_ids"] = duplicateIds, ["rejected"] = rejected,
            }));
        }
    }

    /// <summary>Null accepts the event; otherwise the code it is rejected with.</summary>
    private string? Judge(JsonObject value)
    {
        try
        {
            if (value["policy_sha256"]!.GetValue<string>() == policyHash)
            {
                Events.Validate(value, policy, policyHash);
                return null;
            }
            // Only the served policy is known here, so an event under another one is checked for
            // integrity alone; an older version has been superseded.
            Events.ValidateIntegrity(value, policy.Scope);
            return Version.Parse(value["policy_version"]!.GetValue<string>()) < Version.Parse(policy.Version) ? "policy_superseded" : "event_policy";
        }
        catch (ContractException e) { return e.Code; }
    }

    private byte[] Gap(byte[] body, string idempotencyKey)
    {
        var submitted = JsonSerializer.Deserialize<SignedRetentionGap>(body, PolicyVerifier.JsonOptions) ?? throw new ContractException("gap_invalid");
        var gap = submitted.Verify(policy.Scope, keyId, sourceKey, DateTimeOffset.UtcNow);
        if (idempotencyKey != $"ralbevia-gap-{gap.GapId}") throw new ContractException("idempotency_key");
        var canonical = CanonicalJson.Encode(JsonSerializer.Serialize(submitted, PolicyVerifier.JsonOptions));
        lock (gate)
        {
            if (Repeat(idempotencyKey, canonical) is { } receipt) return receipt;
            // Known are the events of the range this server accepted before the queue purged them.
            var session = gap.SessionId.ToString();
            var known = accepted.Values.LongCount(e => e.Session == session && e.Sequence >= gap.FirstSequence && e.Sequence <= gap.LastSequence);
            return Keep(idempotencyKey, canonical, CanonicalJson.Encode(JsonSerializer.Serialize(
                new GapReceipt(gap.GapId, Guid.NewGuid(), true, gap.Count() - known, known), PolicyVerifier.JsonOptions)));
        }
    }

    private static byte[] Heartbeat(byte[] body, string _)
    {
        var report = JsonSerializer.Deserialize<CollectorHeartbeat>(body, PolicyVerifier.JsonOptions) ?? throw new ContractException("heartbeat_invalid");
        report.Validate(DateTimeOffset.UtcNow);
        return CanonicalJson.Encode(JsonSerializer.Serialize(new HeartbeatReceipt(report.ReportId, DateTimeOffset.UtcNow), PolicyVerifier.JsonOptions));
    }

    /// <summary>A resend under a used idempotency key gets the kept receipt; another body under it is a conflict.</summary>
    private byte[]? Repeat(string key, byte[] body) => !receipts.TryGetValue(key, out var kept) ? null
        : kept.Body.AsSpan().SequenceEqual(body) ? kept.Receipt : throw new ContractException("idempotency_conflict");

    private byte[] Keep(string key, byte[] body, byte[] receipt)
    {
        receipts[key] = (body, receipt);
        return receipt;
    }
}
