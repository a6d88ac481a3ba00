using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Queue;

/// <summary>
/// One scope, a policy issuer and a source key, a signed P1 policy and a private folder for queue
/// files. Everything is made here, per test, and the folder is removed on dispose.
/// </summary>
internal sealed class QueueFixture : IDisposable
{
    /// <summary>A Wednesday, 10:00 UTC (11:00 in Zagreb): inside every schedule the tests sign.</summary>
    public static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);
    public const string KeyId = "source.key";

    public string Root { get; } = Directory.CreateTempSubdirectory("ralbevia-queue-").FullName;
    public SourceScope Scope { get; } = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
    public ECDsa Issuer { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public ECDsa SourceKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public byte[] Key { get; } = RandomNumberGenerator.GetBytes(32);
    public SignedPolicy Policy { get; }

    public QueueFixture() => Policy = Sign(P1());

    /// <summary>A P1 policy for the lab's save button, valid from an hour before Now with a 24-hour lease.</summary>
    public P1Policy P1(string version = "1.0.0", string zone = "UTC", int start = 0, int end = 24, DayOfWeek[]? days = null) =>
        new(Scope, version, Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(30), Now.AddHours(23), zone, start, end,
            [.. days ?? Enum.GetValues<DayOfWeek>()], "ralbevia.lab", ["order.save"], Guid.NewGuid(), new string('a', 64));

    public SignedPolicy Sign(P1Policy policy) => PolicyVerifier.Sign(policy, Issuer);

    public (P1Policy Policy, string Hash) Verified(SignedPolicy? policy = null) =>
        PolicyVerifier.VerifyDocument(policy ?? Policy, Issuer, Scope);

    public string PathOf(string name) => Path.Combine(Root, name);

    public EncryptedQueue Open(string name = "queue.db", long quota = 2147483648L, QueueStorageBudget? budget = null, bool existing = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
        return new(PathOf(name), Key, Scope, quota, budget, existing);
    }

    /// <summary>A batch receipt as the ingest server writes it.</summary>
    public static JsonObject Receipt(IEnumerable<string> accepted, IEnumerable<string>? duplicates = null,
        params (string EventId, string Code, bool Permanent)[] rejected) => new()
    {
        ["receipt_id"] = Guid.NewGuid().ToString(), ["durable"] = true,
        ["accepted_ids"] = new JsonArray([.. accepted.Select(id => (JsonNode?)id)]),
        ["duplicate_ids"] = new JsonArray([.. (duplicates ?? []).Select(id => (JsonNode?)id)]),
        ["rejected"] = new JsonArray([.. rejected.Select(r => (JsonNode?)new JsonObject
            { ["event_id"] = r.EventId, ["code"] = r.Code, ["permanent"] = r.Permanent })]),
    };

    public static string Id(JsonNode value) => value["event_id"]!.GetValue<string>();

    public void Dispose()
    {
        Issuer.Dispose();
        SourceKey.Dispose();
        Directory.Delete(Root, true);
    }
}
