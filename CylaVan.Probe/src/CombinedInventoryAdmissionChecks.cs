/*
 * Exercises admission of the combined cleanup inventory and of the v2 uninstall request that
 * carries it. RunInventory decodes every profile manifest from its canonical bytes and recorded
 * pin, decodes the inventory against that manifest set, and requires re-encoding to give back the
 * same bytes. It then hands altered bytes and altered manifest sets to deny. RunTransport builds a
 * v2 request from the original, pointing at combined-inventory.json. It checks that the inventory
 * pin round trips and that it is covered by the request's own hash, then denies requests with a
 * missing, malformed or aliased pin. All results go through the caller's check and deny callbacks.
 */
using System.Security.Cryptography;
using CylaVan.Installer;
using CylaVan.Windows;

/// <summary>
/// Admission of the combined cleanup inventory: only the exact canonical bytes that every profile
/// manifest pins are admitted, and the v2 uninstall request carries them under its own pin.
/// </summary>
internal static class CombinedInventoryAdmissionChecks
{
    /// <summary>
    /// Lowercase hex SHA-256 of the given bytes. RunTransport uses it both as the expected pin for
    /// Decode and to compare two request encodings.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    internal static void RunInventory(UninstallFullCleanupDraftObservation full, Action<bool, string> check,
        Action<Action, string> deny, Action<int, byte[]>? verifySignedApproval = null)
    {
        var manifests = full.Manifests.Select(m => UninstallCleanupManifest.Decode(m.CanonicalBytes, m.Sha256)).ToArray();
        var inventory = UninstallFullCleanupDraft.DecodeInventory(full.InventoryCanonicalBytes, manifests);
        // Re-encoding the decoded inventory must reproduce the input byte for byte, so only its
        // canonical form is accepted.
        check(UninstallFullCleanupDraft.InventoryBytes(inventory).AsSpan().SequenceEqual(full.InventoryCanonicalBytes),
            "every profile manifest admits the exact combined inventory bytes");
        // With signing material at hand, each admitted manifest must also carry a valid approval.
        for (var i = 0; verifySignedApproval is not null && i < full.Manifests.Length; i++)
            verifySignedApproval(i, full.Manifests[i].CanonicalBytes);
        // ToArray copies, so the observation's own bytes stay intact while the copy is altered.
        var changed = full.InventoryCanonicalBytes.ToArray();
        // Flipping the lowest bit changes one byte but keeps the length, for example 0x31 becomes
        // 0x30, so only the manifest pins can catch it.
        changed[^2] ^= 1;
        deny(() => UninstallFullCleanupDraft.DecodeInventory(changed, manifests), "changed combined inventory byte denied by manifest pins");
        // A trailing space adds no content but breaks canonical form.
        deny(() => UninstallFullCleanupDraft.DecodeInventory([.. full.InventoryCanonicalBytes, (byte)' '], manifests),
            "noncanonical combined inventory denied");
        deny(() => UninstallFullCleanupDraft.DecodeInventory([], manifests), "empty combined inventory denied");
        deny(() => UninstallFullCleanupDraft.DecodeInventory(full.InventoryCanonicalBytes, []), "combined inventory without profile manifests denied");
        // Appending manifests[0] again gives a set in which one profile appears twice.
        deny(() => UninstallFullCleanupDraft.DecodeInventory(full.InventoryCanonicalBytes, [.. manifests, manifests[0]]),
            "repeated profile manifest denied");
        // Needs at least two manifests, because manifests[..1] of a one-element array is the whole
        // set.
        if (manifests.Length > 1)
            deny(() => UninstallFullCleanupDraft.DecodeInventory(full.InventoryCanonicalBytes, manifests[..1]),
                "subset of profile manifests cannot admit combined inventory");
        // Canonically re-encoded with a different owner, so the bytes are well formed but are not
        // the pinned ones.
        deny(() => UninstallFullCleanupDraft.DecodeInventory(UninstallFullCleanupDraft.InventoryBytes(inventory with { OwnerSid = "S-1-5-21-9" }), manifests),
            "re-encoded foreign owner inventory denied");
    }

    internal static void RunTransport(InstallationUninstallRequest original, IReadOnlyList<CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs, UninstallFullCleanupDraftObservation full,
        Action<bool, string> check, Action<Action, string> deny)
    {
        // The inventory and request document paths are placed beside the first member's approval
        // file.
        var directory = Path.GetDirectoryName(original.Members[0].ApprovalPath)!;
        var path = Path.Combine(directory, "combined-inventory.json");
        var document = Path.Combine(directory, "uninstall-request.json");
        // The with expression keeps every other field of the original, so only the protocol and
        // the inventory pin differ.
        var request = original with { Protocol = "cylavan.uninstall-request.v2", Inventory = new(path, full.InventorySha256) };
        var raw = InstallationUninstall.Encode(request);
        // The second condition shows the inventory pin changes the request bytes, so the request
        // hash commits to it.
        check(InstallationUninstall.Decode(raw, Hash(raw)).Inventory == request.Inventory && Hash(raw) != Hash(InstallationUninstall.Encode(original)),
            "v2 request transports the exact combined inventory pin under its own request pin");
        InstallationUninstallEvidence.RequireAliases(request, document, profiles, configs);
        // RequireAliases throws on failure, so reaching this line records that it passed.
        check(true, "combined inventory input stays apart from profile evidence and control files");
        deny(() => InstallationUninstall.Encode(request with { Inventory = null }), "v2 request without combined inventory denied");
        deny(() => InstallationUninstall.Encode(original with { Inventory = request.Inventory }), "v1 request cannot carry combined inventory");
        // Same digest written in uppercase hex, so only the pin's form is wrong.
        deny(() => InstallationUninstall.Encode(request with { Inventory = new(path, full.InventorySha256.ToUpperInvariant()) }),
            "noncanonical combined inventory pin denied");
        deny(() => InstallationUninstall.Encode(request with { Inventory = new(original.Members[1].CleanupManifestPath, full.InventorySha256) }),
            "combined inventory cannot alias a profile cleanup manifest");
        deny(() => InstallationUninstallEvidence.RequireAliases(request with { Inventory = new(configs[0].JournalPath, full.InventorySha256) },
            document, profiles, configs), "combined inventory cannot alias an acceptance journal");
        // The inventory path is passed as the request document path.
        deny(() => InstallationUninstallEvidence.RequireAliases(request, path, profiles, configs), "request document cannot alias combined inventory");
    }
}
