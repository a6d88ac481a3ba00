/*
 * Builds, checks and re-reads the combined uninstall inventory: an identity observation, a data
 * observation, an owner SID and an optional identity cleanup plan. Encode cross-checks the three
 * input observations, binds each cleanup manifest to its package entry, and serializes the
 * inventory. It then hashes that inventory into a pin, rebinds every manifest to the pin and wraps
 * everything in an outer draft observation. DecodeInventory runs the same checks in reverse: it
 * rebuilds a draft from the manifests, passes it back through Encode and requires the result to
 * reproduce the given bytes exactly. Any failed check throws InvalidDataException carrying a short
 * code string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

/// <summary>
/// The identity plan is left out of the JSON when null, so v1 inventories carry no plan property at
/// all and v2 inventories always carry one.
/// </summary>
internal sealed record UninstallCombinedInventory(string Protocol, string OwnerSid, UninstallIdentityInventoryObservation Identity, UninstallDataInventoryObservation Data, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IdentityCleanupPlan? IdentityPlan = null);

internal static class UninstallFullCleanupDraft
{
    /// <summary>
    /// Strict options shared by every serialize and deserialize call here: unknown properties,
    /// missing required constructor arguments and nulls in non-nullable members all fail, and
    /// nesting deeper than 32 levels is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 32 };
    /// <summary>
    /// Every validation goes through this helper, so callers only ever see InvalidDataException
    /// with one of the fixed code strings.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }

    internal static byte[] InventoryBytes(UninstallCombinedInventory inventory) => JsonSerializer.SerializeToUtf8Bytes(inventory, Json);
    /// <summary>
    /// Accepts the bytes only if they are the exact output Encode would produce from the same
    /// parts, then returns the parsed inventory.
    /// </summary>
    internal static UninstallCombinedInventory DecodeInventory(byte[] bytes, IReadOnlyList<UninstallCleanupManifest> manifests)
    {
        // Allowed sizes are 1 byte to 1 MiB, the same bound Encode places on inventory bytes.
        Require(bytes is { Length: > 0 and <= 1_048_576 }, "full_cleanup_inventory_bound");
        // Works on a private copy from here on, so the manifest checks, the parse and the final
        // comparisons all see the same content.
        bytes = bytes.ToArray();
        // Manifest-level checks run on the raw bytes before any JSON parsing takes place.
        UninstallCleanupManifest.RequireCommonInventory(manifests);
        foreach (var m in manifests) m.RequireInventoryMatch(bytes);
        var inventory = JsonSerializer.Deserialize<UninstallCombinedInventory>(bytes, Json) ?? throw new InvalidDataException("full_cleanup_inventory_protocol");
        // The protocol must agree with whether a plan is present: no plan requires v1, and a plan
        // requires v2.
        Require(inventory.Protocol == (inventory.IdentityPlan is null ? "cylavan.uninstall-combined-inventory.v1" : "cylavan.uninstall-combined-inventory.v2"), "full_cleanup_inventory_protocol");
        // Re-serializing must give back the identical bytes, which rules out reordered properties,
        // extra whitespace or other encodings of the same values.
        Require(bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(inventory, Json)), "full_cleanup_inventory_encoding");
        // The draft manifests are rebuilt from each manifest's data draft bytes so they can be fed
        // back through Encode.
        var drafts = manifests.Select(m => m.DataDraftBytes()).ToArray();
        var decoded = drafts.Select(b => JsonSerializer.Deserialize<UninstallCleanupManifestDocument>(b, Json)).ToArray();
        Require(decoded.All(d => d!.OwnerSid == inventory.OwnerSid), "full_cleanup_inventory_owner");
        var first = decoded[0]!;
        // Installation, uninstall and catalog identifiers are taken from the first manifest only;
        // Encode later requires every manifest to match them.
        var draft = new UninstallDraftObservation("cylavan.uninstall-draft-observation.v1", first.InstallationId, first.UninstallId, first.CatalogSha256,
            decoded.Select((d, i) => new UninstallDraftManifest(d!.Scope, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(drafts[i])), drafts[i])).ToArray(), "UNSIGNED_DATA_DRAFT_RELEASE_APPROVAL_REMOTE_RECEIPT_CONTROL_IDENTITY_PACKAGE_PROOFS_REQUIRED", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
        // Encode repeats every binding check, and its outer document carries the canonical
        // inventory bytes it derived.
        var pinned = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(Encode(inventory.Identity, inventory.Data, draft, inventory.IdentityPlan), Json)!;
        // That derived inventory must equal the input byte for byte, so any stored inventory that
        // Encode would not reproduce from these parts is rejected.
        Require(bytes.AsSpan().SequenceEqual(pinned.InventoryCanonicalBytes), "full_cleanup_inventory_mismatch");
        return inventory;
    }

    /// <summary>
    /// Fails unless all three observations agree on identifiers and protocols and every
    /// authorization field is NOT_GRANTED; otherwise returns the serialized outer full-cleanup
    /// draft.
    /// </summary>
    internal static byte[] Encode(UninstallIdentityInventoryObservation identity, UninstallDataInventoryObservation data, UninstallDraftObservation draft, IdentityCleanupPlan? identityPlan = null)
    {
        Require(identity.Protocol == "cylavan.uninstall-identity-inventory-observation.v8" && data.Protocol == "cylavan.uninstall-data-inventory-observation.v1" &&
            draft.Protocol == "cylavan.uninstall-draft-observation.v1", "full_cleanup_protocol");
        Require(identity.InstallationId == data.InstallationId && identity.InstallationId == draft.InstallationId &&
            identity.UninstallId == data.UninstallId && identity.UninstallId == draft.UninstallId && identity.CatalogSha256 == draft.CatalogSha256 &&
            identity.Controls.InstallationId == identity.InstallationId && identity.Controls.UninstallId == identity.UninstallId && identity.Controls.CatalogSha256 == identity.CatalogSha256, "full_cleanup_binding");
        Require(identity.DataDeletionAuthorization == "NOT_GRANTED" && identity.CaptureAuthorization == "NOT_GRANTED" && identity.Inventory.IdentityRemovalAuthorization == "NOT_GRANTED" &&
            identity.Controls.RemovalAuthorization == "NOT_GRANTED" && identity.Controls.Files.All(f => f.RemovalAuthorization == "NOT_GRANTED") &&
            identity.Packages.RemovalAuthorization == "NOT_GRANTED" && identity.Packages.CurrentPackages.All(p => p.RemovalAuthorization == "NOT_GRANTED") &&
            identity.Packages.OtherVersionTrees.All(p => p.RemovalAuthorization == "NOT_GRANTED") && data.DataDeletionAuthorization == "NOT_GRANTED" &&
            data.IdentityRemovalAuthorization == "NOT_GRANTED" && data.CaptureAuthorization == "NOT_GRANTED" && draft.DataDeletionAuthorization == "NOT_GRANTED" &&
            draft.IdentityRemovalAuthorization == "NOT_GRANTED" && draft.CaptureAuthorization == "NOT_GRANTED" &&
            data.Status == "DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED" &&
            draft.Status == "UNSIGNED_DATA_DRAFT_RELEASE_APPROVAL_REMOTE_RECEIPT_CONTROL_IDENTITY_PACKAGE_PROOFS_REQUIRED", "full_cleanup_authorization");
        // There must be 1 to 64 manifests with distinct scopes, and data profiles must list the
        // same scopes in the same order. For example, manifests [a, b] require profiles [a, b];
        // profiles [b, a] fail.
        Require(draft.Manifests is { Length: > 0 and <= 64 } && data.Profiles.Length == draft.Manifests.Length &&
            draft.Manifests.Select(m => m.Scope).Distinct().Count() == draft.Manifests.Length &&
            data.Profiles.Select(p => p.Scope).SequenceEqual(draft.Manifests.Select(m => m.Scope)), "full_cleanup_members");
        var decoded = draft.Manifests.Select(m =>
        {
            // Checks each manifest's canonical bytes against its stated hash; the result is
            // discarded, and the same bytes are then parsed as a document.
            UninstallCleanupManifest.Decode(m.CanonicalBytes, m.Sha256);
            return JsonSerializer.Deserialize<UninstallCleanupManifestDocument>(m.CanonicalBytes, Json)!;
        }).ToArray();
        Require(decoded.All(d => d.Protocol == "cylavan.uninstall-cleanup-manifest.v1" &&
            d.InstallationId == draft.InstallationId && d.UninstallId == draft.UninstallId && d.CatalogSha256 == draft.CatalogSha256) &&
            decoded.Select(d => d.OwnerSid).Distinct().Count() == 1, "full_cleanup_manifest_binding");
        // Matching is by position: manifest i must embed data that serializes to exactly the same
        // bytes as profile i.
        for (var i = 0; i < decoded.Length; i++)
            Require(decoded[i].Scope == draft.Manifests[i].Scope &&
                JsonSerializer.SerializeToUtf8Bytes(decoded[i].Data, Json).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(data.Profiles[i], Json)), "full_cleanup_manifest_data");
        Require(identity.Controls.Protocol == "cylavan.uninstall-control-inventory-observation.v1" &&
            identity.Packages.Protocol == "cylavan.uninstall-package-inventory-observation.v2", "full_cleanup_subprotocol");
        // Paths are compared with the catalog store's path comparer and package hashes ordinally.
        // Other-version tree roots must follow the directory list in order, and no directory may
        // be both current and other-version.
        Require(identity.Packages.CurrentPackages.Select(p => p.Directory).Distinct(InstallationProfileCatalogStore.Paths).Count() == identity.Packages.CurrentPackages.Length &&
            identity.Packages.CurrentPackages.Select(p => p.PackageSha256).Distinct(StringComparer.Ordinal).Count() == identity.Packages.CurrentPackages.Length &&
            identity.Packages.OtherVersionDirectories.Distinct(InstallationProfileCatalogStore.Paths).Count() == identity.Packages.OtherVersionDirectories.Length &&
            identity.Packages.OtherVersionTrees.Select(t => t.Root).SequenceEqual(identity.Packages.OtherVersionDirectories, InstallationProfileCatalogStore.Paths) &&
            !identity.Packages.OtherVersionDirectories.Intersect(identity.Packages.CurrentPackages.Select(p => p.Directory), InstallationProfileCatalogStore.Paths).Any(), "full_cleanup_package_namespace");
        // Flattens every current package into its profiles. There must be one profile per
        // manifest, and no scope may appear twice across packages.
        var pairs = identity.Packages.CurrentPackages.SelectMany(p => p.Profiles.Select(m => (Package: p, Profile: m))).ToArray();
        Require(pairs.Length == decoded.Length && pairs.Select(p => p.Profile.Scope).Distinct().Count() == pairs.Length, "full_cleanup_package_members");
        foreach (var doc in decoded)
        {
            // Scopes were just proven unique, so this finds at most one pair. A miss returns the
            // default tuple, whose null Profile fails the check below.
            var package = pairs.SingleOrDefault(p => p.Profile.Scope == doc.Scope);
            Require(package.Profile is not null && package.Package.PackageSha256 == doc.PackageSha256 &&
                package.Profile.Version == doc.Version && package.Profile.Sequence == doc.LastSequence && package.Profile.PolicySha256 == doc.PolicySha256, "full_cleanup_package_binding");
        }
        // A plan must be bound to this identity and owner, and must list one statement per
        // manifest in manifest order, matching policy hash, source key id and client certificate
        // hash.
        if (identityPlan is not null)
        {
            UninstallIdentityCleanupPlan.RequireBinding(identityPlan, identity, decoded[0].OwnerSid);
            Require(identityPlan.Statements.Select(r => r.Request.Scope).SequenceEqual(decoded.Select(d => d.Scope)), "full_cleanup_identity_plan_members");
            for (var i = 0; i < decoded.Length; i++)
            {
                var request = identityPlan.Statements[i].Request;
                var doc = decoded[i];
                Require(request.PolicySha256 == doc.PolicySha256 &&
                    request.SourceKeyId == doc.SourceKeyId && request.ClientCertificateSha256 == doc.ClientCertificateSha256, "full_cleanup_identity_plan_current");
            }
        }
        // The owner SID can come from the first manifest because all manifests were required to
        // share a single owner.
        var inventory = new UninstallCombinedInventory(identityPlan is null ? "cylavan.uninstall-combined-inventory.v1" : "cylavan.uninstall-combined-inventory.v2", decoded[0].OwnerSid, identity, data, identityPlan);
        var inventoryBytes = JsonSerializer.SerializeToUtf8Bytes(inventory, Json);
        Require(inventoryBytes is { Length: > 0 and <= 1_048_576 }, "full_cleanup_inventory_bound");
        // The lowercase hex SHA-256 of the inventory bytes becomes the pin that every manifest is
        // rebound to.
        var inventoryPin = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(inventoryBytes));
        // Rebinding changes the manifest bytes, so each hash is recomputed from the new bytes
        // rather than reused from the draft.
        var pinnedDrafts = draft.Manifests.Select(m => { var b = UninstallCleanupManifest.BindInventory(m.CanonicalBytes, inventoryPin); return new UninstallDraftManifest(m.Scope, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(b)), b); }).ToArray();
        var outer = new UninstallFullCleanupDraftObservation("cylavan.uninstall-full-cleanup-draft.v1", draft.InstallationId, draft.UninstallId, draft.CatalogSha256,
            inventoryPin, inventoryBytes, pinnedDrafts, "UNSIGNED_COMBINED_INVENTORY_PINNED_SEMANTIC_MEMBERSHIP_RELEASE_APPROVAL_REMOTE_RECEIPTS_AND_NATIVE_REMOVAL_REQUIRED", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
        // The outer document embeds the inventory and all manifests, so its size is checked again
        // against the same 1 MiB bound.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(outer, Json);
        Require(bytes.Length <= 1_048_576, "full_cleanup_output_bound");
        return bytes;
    }
}
