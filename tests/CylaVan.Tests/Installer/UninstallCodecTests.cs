/*
 * Exercises the uninstall codecs against a world built by the fixture. Each test encodes a
 * request, a draft or a cleanup manifest, then decodes it under a pin that InstallerFixture.Hash
 * computes from the same bytes, and then checks it against the registered catalog. Success cases
 * assert that encoding, decoding and re-encoding give identical bytes. Refusal cases take a valid
 * record, use a `with` copy to break one rule at a time, and assert the InvalidDataException
 * message code. The ECDsa release key is passed only to fixture.Uninstall and is disposed at the
 * end of each test.
 */
using System.Security.Cryptography;
using System.Text;
using CylaVan.Installer;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class UninstallCodecTests
{
    [Fact]
    public void Uninstall_request_round_trips_under_its_pin_and_covers_the_registered_catalog()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var world = fixture.Uninstall(release);
        // A second request that differs only in the v2 protocol and a combined inventory input, so
        // both request shapes go through the same round trip.
        var combined = world.Request with { Protocol = "cylavan.uninstall-request.v2", Inventory = new UninstallCombinedInventoryInput(fixture.Under("inventory.json"), InstallerFixture.A) };

        foreach (var request in new[] { world.Request, combined })
        {
            var encoded = InstallationUninstall.Encode(request);
            // Decode takes the bytes together with their expected pin, so the pin has to be
            // computed from exactly these bytes or decoding fails, as the refusal test shows.
            var decoded = InstallationUninstall.Decode(encoded, InstallerFixture.Hash(encoded));
            InstallationUninstall.RequireRegistered(decoded, world.Catalog);
            // Re-encoding the decoded record must give byte-identical output, which holds only if
            // encoding is canonical and decoding drops no field.
            Assert.Equal(encoded, InstallationUninstall.Encode(decoded));
            // The inventory is the field that differs between the two requests, so it is compared
            // on its own as well.
            Assert.Equal(request.Inventory, decoded.Inventory);
        }
    }

    [Fact]
    public void Uninstall_request_refuses_other_bytes_an_incomplete_roster_and_aliased_evidence()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var world = fixture.Uninstall(release);
        var request = world.Request;
        var (first, second) = (request.Members[0], request.Members[1]);
        var encoded = InstallationUninstall.Encode(request);
        // Valid bytes plus one trailing space (0x20), decoded under their own matching pin, so the
        // refusal comes from the encoding check and not from the pin.
        byte[] spaced = [.. encoded, 0x20];
        // Removes the final '}' and appends a Force member, giving valid JSON with one property
        // the request doesn't define; this surfaces as a JsonException rather than an
        // InvalidDataException.
        var unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(encoded)[..^1] + ",\"Force\":true}");

        // With InstallerFixture.E given as the pin, decoding fails with uninstall_request_pin.
        Assert.Equal("uninstall_request_pin", Assert.Throws<InvalidDataException>(() => InstallationUninstall.Decode(encoded, InstallerFixture.E)).Message);
        Assert.Equal("uninstall_request_encoding", Assert.Throws<InvalidDataException>(() => InstallationUninstall.Decode(spaced, InstallerFixture.Hash(spaced))).Message);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => InstallationUninstall.Decode(unknown, InstallerFixture.Hash(unknown)));
        // Registration refuses a roster that leaves out a catalog member, and the next line
        // refuses a catalog hash that doesn't match the catalog passed in.
        Assert.Throws<InvalidDataException>(() => InstallationUninstall.RequireRegistered(request with { Members = [first] }, world.Catalog));
        Assert.Throws<InvalidDataException>(() => InstallationUninstall.RequireRegistered(request with { CatalogSha256 = InstallerFixture.E }, world.Catalog));
        // A duplicated member is refused already at Encode, before any catalog check.
        Assert.Throws<InvalidDataException>(() => InstallationUninstall.Encode(request with { Members = [first, first] }));
        // Aliasing is detected across different path fields of different members: an approval path
        // equal to the other member's profile path here, and a signature path equal to a
        // revocation receipt path on the next line.
        Assert.Equal("uninstall_request_alias", Assert.Throws<InvalidDataException>(() => InstallationUninstall.Encode(request with { Members = [first with { ApprovalPath = second.Runtime.ProfilePath }, second] })).Message);
        Assert.Equal("uninstall_request_alias", Assert.Throws<InvalidDataException>(() => InstallationUninstall.Encode(request with { Members = [first with { SignaturePath = second.RevocationReceiptPath }, second] })).Message);
        // A receipt hash that isn't a well-formed digest is reported under the pin code, not the
        // alias code.
        Assert.Equal("uninstall_request_pin", Assert.Throws<InvalidDataException>(() => InstallationUninstall.Encode(request with { Members = [first with { RevocationReceiptSha256 = "bad" }, second] })).Message);
        // A cleanup manifest path built from another profile's policy path plus ".update-paused"
        // counts as a policy alias and is refused by the catalog check.
        Assert.Equal("uninstall_request_policy_alias", Assert.Throws<InvalidDataException>(() => InstallationUninstall.RequireRegistered(
            request with { Members = [first with { CleanupManifestPath = world.Profiles[1].PolicyPath + ".update-paused" }, second] }, world.Catalog)).Message);
    }

    [Fact]
    public void Draft_request_encodes_one_runtime_per_member_and_refuses_shared_or_reserved_paths()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var world = fixture.Uninstall(release);
        var request = world.Request;
        var (first, second) = (request.Members[0].Runtime, request.Members[1].Runtime);
        // The draft reuses the request's identity fields and carries only each member's runtime,
        // so the two records describe the same installation.
        var draft = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1", request.UninstallId, request.InstallationId, request.VersionsRoot, request.OwnerSid, request.CatalogSha256, [first, second]);

        var encoded = InstallationUninstallDraft.Encode(draft);
        var decoded = InstallationUninstallDraft.Decode(encoded, InstallerFixture.Hash(encoded));
        InstallationUninstallDraft.RequireRegistered(decoded, world.Catalog);

        // Decoding keeps the members in their encoded order.
        Assert.Equal(new[] { first, second }, decoded.Members);
        // Four member sets, all refused as uninstall_draft_alias: a state path reused as the other
        // member's profile path, a package path reused as a configuration path, a configuration
        // path equal to the catalog store's own path under the versions root, and the same runtime
        // twice.
        foreach (var members in new[] { [first, second with { StatePath = first.ProfilePath }], [first, second with { PackagePath = first.ConfigurationPath }],
                     [first, second with { ConfigurationPath = InstallationProfileCatalogStore.PathFor(request.VersionsRoot) }], new[] { first, first } })
            Assert.Equal("uninstall_draft_alias", Assert.Throws<InvalidDataException>(() => InstallationUninstallDraft.Encode(draft with { Members = members })).Message);
        // A member under a different versions root is a member error, an empty roster is a request
        // error, and a roster missing a catalog member fails registration.
        Assert.Equal("uninstall_draft_member", Assert.Throws<InvalidDataException>(() => InstallationUninstallDraft.Encode(draft with { Members = [first, second with { VersionsRoot = fixture.Under("other") }] })).Message);
        Assert.Equal("uninstall_draft_request", Assert.Throws<InvalidDataException>(() => InstallationUninstallDraft.Encode(draft with { Members = [] })).Message);
        Assert.Throws<InvalidDataException>(() => InstallationUninstallDraft.RequireRegistered(draft with { Members = [first] }, world.Catalog));
    }

    [Fact]
    public void Cleanup_manifest_binds_its_inventory_once_and_decodes_only_canonical_pinned_bytes()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var world = fixture.Uninstall(release);
        // Encoded cleanup manifests for member indices 0 and 1, before any inventory is bound to
        // them.
        var drafts = new[] { 0, 1 }.Select(i => UninstallCleanupManifest.Encode(fixture.CleanupManifest(world, i))).ToArray();

        // BindInventory is called twice with the same inputs, once for the bytes and once for the
        // pin, so this depends on binding being deterministic.
        var bound = drafts.Select(d => UninstallCleanupManifest.Decode(UninstallCleanupManifest.BindInventory(d, InstallerFixture.E), InstallerFixture.Hash(UninstallCleanupManifest.BindInventory(d, InstallerFixture.E)))).ToArray();
        // The member pins the bound manifest's Sha256, so the request refers to exactly this
        // manifest when RequireCurrentBinding checks it.
        var member = world.Request.Members[0] with { CleanupManifestSha256 = bound[0].Sha256 };
        var request = world.Request with { Members = [member, world.Request.Members[1]] };

        // The bound manifest still yields the exact draft bytes, so binding adds the inventory
        // without changing the draft part.
        Assert.Equal(drafts[0], bound[0].DataDraftBytes());
        // Binding passes for the matching profile and configuration at index 0; the same manifest
        // with index 1's profile and configuration is refused further down.
        bound[0].RequireCurrentBinding(request, member, world.Profiles[0], world.Configs[0]);
        UninstallCleanupManifest.RequireCommonInventory(bound);
        // None of the three authorizations is granted in a manifest built this way.
        Assert.Equal(("NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED"), (bound[0].DataDeletionAuthorization, bound[0].IdentityRemovalAuthorization, bound[0].CaptureAuthorization));

        var draft = UninstallCleanupManifest.Decode(drafts[1], InstallerFixture.Hash(drafts[1]));
        var other = UninstallCleanupManifest.BindInventory(drafts[1], InstallerFixture.D);
        // Common-inventory checking refuses a mix of bound and unbound manifests, and also
        // manifests bound to different inventory values (E against D).
        Assert.Equal("cleanup_manifest_common_inventory", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.RequireCommonInventory([bound[0], draft])).Message);
        Assert.Equal("cleanup_manifest_common_inventory", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.RequireCommonInventory([bound[0], UninstallCleanupManifest.Decode(other, InstallerFixture.Hash(other))])).Message);
        // A manifest can be bound only once; binding already bound bytes again is refused.
        Assert.Equal("cleanup_manifest_already_bound", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.BindInventory(UninstallCleanupManifest.BindInventory(drafts[0], InstallerFixture.E), InstallerFixture.E)).Message);
        Assert.Throws<InvalidDataException>(() => bound[0].RequireCurrentBinding(request, member, world.Profiles[1], world.Configs[1]));
        Assert.Equal("cleanup_manifest_pin", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.Decode(drafts[0], InstallerFixture.E)).Message);
        byte[] spaced = [.. drafts[0], 0x20];
        Assert.Equal("cleanup_manifest_encoding", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.Decode(spaced, InstallerFixture.Hash(spaced))).Message);
        var document = fixture.CleanupManifest(world, 0);
        // Encode refuses a document that already carries an inventory hash or claims the
        // full-inventory protocol, so a manifest can't arrive pre-bound through Encode.
        Assert.Equal("cleanup_manifest_inventory_pin", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.Encode(document with { InstallationInventorySha256 = InstallerFixture.E })).Message);
        Assert.Equal("cleanup_manifest_inventory_pin", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.Encode(document with { Protocol = UninstallCleanupManifest.FullInventoryProtocol })).Message);
        // Any disposition other than the fixture's own, here KEEP_DATA, is refused at Encode.
        Assert.Equal("cleanup_manifest_disposition", Assert.Throws<InvalidDataException>(() => UninstallCleanupManifest.Encode(document with { DataDisposition = "KEEP_DATA" })).Message);
    }
}
