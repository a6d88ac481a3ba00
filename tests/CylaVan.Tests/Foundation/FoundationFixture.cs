/*
 * Builds the shared inputs for the foundation tests. It holds a random source scope, a P-256
 * issuer key and a browser profile key, and factories for P1, browser, document and CSV policies
 * that are all current around the fixed Now. The factories read this instance's scope, decision
 * id, collector and profile key, so objects made from one fixture agree with each other. Static
 * helpers build 64-character hash-shaped strings, turn values into JSON nodes with the policy
 * serializer options, and assert ContractException codes. Dispose releases both keys.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;
using Ralbevia.Documents;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Foundation;

/// <summary>A scope, an issuer, a browser profile key and the P1, browser, document and CSV policies, made per test.</summary>
internal sealed class FoundationFixture : IDisposable
{
    /// <summary>A Wednesday, 10:00 UTC; every policy here is current from an hour before it.</summary>
    public static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);
    public const string Extension = "abcdefghijklmnopabcdefghijklmnop";
    public const string Origin = "https://lab.example";

    /// <summary>
    /// Four fresh Guids per fixture, so scope ids never collide between tests.
    /// </summary>
    public SourceScope Scope { get; } = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
    public ECDsa Issuer { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public ECDsa ProfileKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The browser policy stores the lower-case hex SHA-256 of these same SPKI bytes, while Binding
    /// and History pass the base64 form, so the pair always matches.
    /// </summary>
    public string Spki => Convert.ToBase64String(ProfileKey.ExportSubjectPublicKeyInfo());
    public string Collector { get; } = H('c');
    public Guid ProfileId { get; } = Guid.NewGuid();
    public Guid Decision { get; } = Guid.NewGuid();
    public static readonly DocumentProcessingProfile Processing = new("sha256:" + H('1'), "sha256:" + H('2'), 3);

    /// <summary>
    /// 64 copies of one character, the length of a hex SHA-256. H('1'), H('2') and so on give
    /// distinct well-formed values, and H('A') is upper case.
    /// </summary>
    public static string H(char c) => new(c, 64);

    public static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, PolicyVerifier.JsonOptions);

    /// <summary>
    /// Assert.Throws requires the exact exception type, so a subclass of ContractException would
    /// fail the check before its code is compared.
    /// </summary>
    public static void Refused(string code, Action action) => Assert.Equal(code, Assert.Throws<ContractException>(action).Code);

    public static async Task RefusedAsync(string code, Func<Task> action) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<ContractException>(action)).Code);

    /// <summary>
    /// Every date is relative to the static Now, so the policy is current at Now whatever the real
    /// clock says.
    /// </summary>
    public P1Policy P1(string version = "1.0.0") =>
        new(Scope, version, Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(30), Now.AddHours(23), "UTC", 0, 24,
            [.. Enum.GetValues<DayOfWeek>()], "ralbevia.lab", ["order.save"], Decision, H('a'));

    /// <summary>
    /// The retention is passed by name and may be null, so tests can build a policy without it.
    /// </summary>
    public BrowserPolicy Browser(string version = "1.1.0", int? retention = 30) =>
        new(Scope, version, Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(30), Now.AddHours(23), ProfileId,
            Convert.ToHexStringLower(SHA256.HashData(ProfileKey.ExportSubjectPublicKeyInfo())), Collector, Extension, Origin,
            ["/orders/{order_id}"], [new BrowserField("total", "#total", 16)], Decision, H('a'), PersistedEvidenceRetentionDays: retention);

    public BrowserProfileBinding Binding(BrowserPolicy? policy = null) => BrowserProfileBinding.Bind(policy ?? Browser(), Spki, Collector);

    /// <summary>
    /// Each policy is signed with Issuer and paired with this fixture's Spki and Collector before
    /// the whole history is verified.
    /// </summary>
    public BrowserPolicyHistory History(params BrowserPolicy[] policies) =>
        BrowserPolicyHistory.Verify(Issuer, Scope, policies.Select(p => (BrowserPolicyVerifier.Sign(p, Issuer), Spki, Collector)));

    /// <summary>A stored row: the scope ids it carries, then <paramref name="members"/>.</summary>
    public JsonObject Row(bool source, bool campaign, params (string Key, JsonNode? Value)[] members)
    {
        // Tenant and project ids are always present. Members are written last through the indexer,
        // so a member with the same name replaces a scope id.
        var row = new JsonObject { ["tenant_id"] = Scope.TenantId.ToString(), ["project_id"] = Scope.ProjectId.ToString() };
        if (source) row["source_id"] = Scope.SourceId.ToString();
        if (campaign) row["campaign_id"] = Scope.CampaignId.ToString();
        foreach (var (key, value) in members) row[key] = value;
        return row;
    }

    public DocumentSourcePolicy Document(params string[] formats) =>
        new(Scope, "1.0.0", Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(30), Now.AddHours(23), Decision, H('a'),
            Processing.Hash(), formats.Length == 0 ? ["pdf", "xlsx"] : [.. formats], 1_000_000, 10, 64, 24, 30);

    /// <summary>
    /// Only the source step Created is mapped, to order.created, which is the step in the
    /// governance test's CSV.
    /// </summary>
    public static CsvMapping Mapping() => new("1.0.0", "utf-8", "explicit-offset", "id", "order", "step", "at", "order",
        ImmutableDictionary<string, string>.Empty.Add("Created", "order.created"));

    public CsvSourcePolicy Csv() => new(Scope, "1.0.0", Decision, H('a'), Now.AddHours(-1), Now.AddDays(30),
        Now.AddDays(-10), Now, Mapping(), NormalizedRetentionDays: 30);

    /// <summary>A UTC clock the test moves by hand.</summary>
    public sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Only GetUtcNow is overridden, and it returns whatever Now was last set to.
        /// </summary>
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    public void Dispose()
    {
        Issuer.Dispose();
        ProfileKey.Dispose();
    }
}
