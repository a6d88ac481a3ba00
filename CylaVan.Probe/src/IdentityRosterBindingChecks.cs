/*
 * Checks that each registered profile yields exactly one identity roster request and that a signed
 * roster is accepted only for its own operation, source and issuer. The uninstall request is
 * rebuilt as a draft, and the inventory derives the expected roster requests from it, the profiles
 * and their configurations, all aligned by index. Each expected request is then signed, verified,
 * written beside the versions root and collected into an inventory request. That inventory is
 * checked for roster order and for inputs that do not touch profile files. Results go through the
 * caller's check and deny callbacks, and every deny case passes an action that is meant to be
 * rejected.
 */
using System.Security.Cryptography;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>
/// Binds the issuer-signed source identity rosters to the uninstall request: one roster request per
/// registered profile from its durable configuration, verified under the profile's own issuer, and
/// named in a pinned inventory request whose inputs cannot alias uninstall-owned files.
/// </summary>
internal static class IdentityRosterBindingChecks
{
    /// <summary>
    /// Needs at least two profiles with configurations in the same order, because the deny cases
    /// index profiles[0], configs[1] and rosters[1]; roster files are written into the parent of
    /// request.VersionsRoot.
    /// </summary>
    internal static void Run(InstallationUninstallRequest request, IReadOnlyList<CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs, ECDsa issuer, DateTimeOffset now,
        Action<bool, string> check, Action<Action, string> deny)
    {
        // Lowercase hex SHA-256, passed next to each byte buffer as the pin it must match.
        static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The draft copies the uninstall request field by field and keeps only each member's
        // Runtime, so the expected rosters are derived from the same operation, catalog and owner.
        var draft = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1", request.UninstallId, request.InstallationId,
            request.VersionsRoot, request.OwnerSid, request.CatalogSha256, request.Members.Select(m => m.Runtime).ToArray());
        var expected = InstallationUninstallIdentityInventory.Expected(draft, profiles, configs);
        // Position i of the result must match profile i and configuration i, so a count mismatch
        // or a reordered result fails the check.
        check(expected.Length == profiles.Count && expected.Select((e, i) => e.UninstallId == request.UninstallId && e.CatalogSha256 == request.CatalogSha256
            && e.Scope == profiles[i].Scope && e.PolicySha256 == configs[i].Context.PolicySha256 && e.SourceKeyId == profiles[i].SourceKeyId).All(ok => ok),
            "one roster request per registered profile binds operation, catalog, policy and source key");
        // Swapping the two configurations gives each profile the other's policy context.
        deny(() => InstallationUninstallIdentityInventory.Expected(draft, profiles, [configs[1], configs[0]]),
            "configuration of another profile cannot derive a roster request");
        // Passes one profile while the registered set holds more, so the derivation must refuse to
        // produce a partial set.
        deny(() => InstallationUninstallIdentityInventory.Expected(draft, [profiles[0]], [configs[0]]),
            "omitted registered profile cannot derive a partial roster set");
        // A separate P-256 key that never signs a roster, used only as the wrong verifier below.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The null-forgiving operator assumes VersionsRoot has a parent directory.
        var root = Path.GetDirectoryName(request.VersionsRoot)!;
        var rosters = new List<UninstallIdentityRosterInput>();
        for (var i = 0; i < expected.Length; i++)
        {
            // The certificate and SPKI digests are synthetic fingerprints; only their binding is checked.
            var roster = new SourceIdentityRoster(SourceIdentityRosterProof.RosterProtocol, expected[i], true, expected[i].SourceKeyId,
                [new SourceCertificateIdentity(expected[i].SourceKeyId, expected[i].ClientCertificateSha256, new string('5', 64))], [],
                now.AddMinutes(-1), now.AddMinutes(20), SourceIdentityRosterProof.Status);
            // Signed with the issuer argument, but the positive check verifies with the key the
            // profile itself opens, so it passes only when that held key accepts this signature.
            var bytes = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster, issuer));
            using (var held = profiles[i].OpenIssuer())
                check(SourceIdentityRosterProof.Verify(bytes, Hash(bytes), held, expected[i], now).Request == expected[i],
                    "roster verifies under the profile's own P1 issuer " + i);
            // (i + 1) % Length picks the neighbouring request and wraps from the last index back
            // to 0, so with two profiles 0 and 1 swap.
            deny(() => SourceIdentityRosterProof.Verify(bytes, Hash(bytes), issuer, expected[(i + 1) % expected.Length], now),
                "roster of another registered source denied " + i);
            deny(() => SourceIdentityRosterProof.Verify(bytes, Hash(bytes), other, expected[i], now), "roster signed by another issuer denied " + i);
            // The with expression keeps every field of the expected request and replaces only
            // UninstallId.
            deny(() => SourceIdentityRosterProof.Verify(bytes, Hash(bytes), issuer, expected[i] with { UninstallId = Guid.NewGuid() }, now),
                "roster for another uninstall operation denied " + i);
            var path = Path.Combine(root, $"identity-roster-{i}.json");
            File.WriteAllBytes(path, bytes);
            // Each inventory entry records the roster's scope, its file path and the hash of the
            // exact bytes written.
            rosters.Add(new(expected[i].Scope, path, Hash(bytes)));
        }
        var draftPath = Path.Combine(root, "identity-draft.json");
        // draftPath is only named here and no file is written there; the draft pin is a fixed
        // filler value.
        var inventory = new UninstallIdentityInventoryRequest(InstallationUninstallIdentityInventory.Protocol, draftPath, new string('d', 64), [.. rosters]);
        var raw = InstallationUninstallIdentityInventory.EncodeRequest(inventory);
        // The encoded request is decoded under its own hash before the roster order is compared
        // with expected.
        InstallationUninstallIdentityInventory.RequireRosterOrder(InstallationUninstallIdentityInventory.Decode(raw, Hash(raw)), expected);
        // All roster paths plus the draft path must stay clear of the files owned by the draft,
        // profiles and configurations; a throw here ends the run before the next check.
        InstallationUninstallIdentityInventory.RequireInputSeparation(rosters.Select(r => r.Path).Append(draftPath), draft, profiles, configs);
        // Reached only if the three calls above returned without throwing.
        check(true, "pinned inventory request names every roster in registered order on separate inputs");
        deny(() => InstallationUninstallIdentityInventory.Decode(raw, new string('0', 64)), "wrong inventory request pin denied");
        deny(() => InstallationUninstallIdentityInventory.RequireRosterOrder(inventory with { Rosters = [.. rosters.AsEnumerable().Reverse()] }, expected),
            "reordered rosters denied");
        deny(() => InstallationUninstallIdentityInventory.RequireRosterOrder(inventory with { Rosters = [rosters[0]] }, expected), "omitted roster denied");
        // The duplicate path is caught when the request is encoded, before any order or separation
        // check.
        deny(() => InstallationUninstallIdentityInventory.EncodeRequest(inventory with { Rosters = [rosters[0], rosters[1] with { Path = rosters[0].Path }] }),
            "two rosters cannot share one input");
        // A path built by appending ".update-pending" to a profile's policy path counts as a
        // profile control file.
        deny(() => InstallationUninstallIdentityInventory.RequireInputSeparation([profiles[0].PolicyPath + ".update-pending"], draft, profiles, configs),
            "roster input cannot alias a profile control file");
        deny(() => InstallationUninstallIdentityInventory.RequireInputSeparation([configs[1].JournalPath], draft, profiles, configs),
            "roster input cannot alias an acceptance journal");
        if (!OperatingSystem.IsWindows())
        {
            // Null arguments prove the platform check comes before any use of input; if the call
            // returns, the generic exception fails the run, and only PlatformNotSupportedException
            // is caught.
            try { InstallationUninstallIdentityInventory.InspectWindows(null!, null!); throw new Exception("native roster inventory bypass"); }
            catch (PlatformNotSupportedException) { check(true, "held native roster inventory refuses Linux before input IO"); }
        }
    }
}
