/*
 * Gives each test its own temporary root and a random four-part scope, builds collector profiles
 * whose paths point into that root, and can write a signed enrollment of policy, issuer key and
 * profile to disk. Entries lets a test prove a check left the root untouched, and Code unwraps the
 * contract code that a refused check throws. Dispose removes the whole root, so every fixture must
 * be disposed.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Windows;

/// <summary>A fresh temporary folder holding one profile's policy directory.</summary>
public sealed class WindowsFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cylavan-windows-" + Guid.NewGuid().ToString("N"));
    public SourceScope Scope { get; } = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
    public CollectorProfile Profile { get; }

    /// <summary>
    /// Only the root folder is created here; the policy and issuer files that Profile names do not
    /// exist until Enroll writes them.
    /// </summary>
    public WindowsFixture()
    {
        Directory.CreateDirectory(Root);
        Profile = Write("policy.json", "issuer-public.pem");
    }

    /// <summary>A profile with the given policy and issuer paths, as Enroll builds it.</summary>
    public CollectorProfile Write(string policyPath, string issuerPath, SourceScope? scope = null) =>
        new("ralbevia.synthetic-lab.v1", scope ?? Scope, Path.Combine(Root, policyPath), Path.Combine(Root, issuerPath),
            new string('a', 64), "lab.key", "https://localhost/v1/ingest/batches");

    /// <summary>Writes policy.json, issuer-public.pem and profile.json the way Enroll does.</summary>
    public string Enroll(SourceScope? scope = null)
    {
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        // The policy is always signed for the fixture's Scope and is valid from a minute ago to an
        // hour ahead, so a scope argument changes only the profile file.
        var policy = PolicyVerifier.Sign(new P1Policy(Scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1), now.AddHours(1), now.AddHours(1),
            "UTC", 0, 24, Enum.GetValues<DayOfWeek>().ToImmutableArray(), "ralbevia.lab", ["order.save"], Guid.NewGuid(), new string('b', 64)), issuer);
        File.WriteAllText(Path.Combine(Root, "policy.json"), JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions));
        File.WriteAllText(Path.Combine(Root, "issuer-public.pem"), issuer.ExportSubjectPublicKeyInfoPem());
        // Unlike Write's absolute paths, these names are relative, so Load must resolve them
        // beside profile.json.
        var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope ?? Scope, "policy.json", "issuer-public.pem",
            new string('a', 64), "lab.key", "https://localhost/v1/ingest/batches");
        var path = Path.Combine(Root, "profile.json");
        File.WriteAllText(path, JsonSerializer.Serialize(profile, PolicyVerifier.JsonOptions));
        return path;
    }

    /// <summary>Every entry under the root, to show that a check created nothing.</summary>
    public string[] Entries() => Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Fails unless the action throws exactly ContractException rather than a subclass, then
    /// returns that exception's code.
    /// </summary>
    public static string Code(Action action) => Assert.Throws<ContractException>(action).Code;

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
