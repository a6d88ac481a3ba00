/*
 * Exercises the unsigned uninstall draft path from a two-member uninstall request. The request is
 * rebuilt as a draft request, round-tripped through its SHA-256 pin and checked against the
 * catalog. It is then combined with a data inventory observation that grants nothing, and each
 * emitted manifest is checked against the per-member data match. Later steps show that repeated
 * creation yields identical bytes. They also pass noncanonical encodings, altered identities,
 * foreign or grant-bearing observations and reordered profiles to `deny`. Index i of members,
 * `profiles`, `configs` and `data` must describe the same member, and at least two entries are
 * assumed.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using CylaVan.Installer;

internal static class UninstallDraftChecks
{
    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters; this is the pin form that `Decode` expects
    /// alongside the bytes.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    internal static void Run(
        InstallationUninstallRequest original,
        IReadOnlyList<CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs,
        InstallationProfileCatalog catalog,
        InventoryProfileData[] data,
        Action<bool, string> check,
        Action<Action, string> deny)
    {
        // The draft request carries only each member's `Runtime`, so approval and manifest pins on
        // the original members do not enter it.
        var request = new UninstallDraftRequest(
            "cylavan.uninstall-draft-request.v1",
            original.UninstallId,
            original.InstallationId,
            original.VersionsRoot,
            original.OwnerSid,
            original.CatalogSha256,
            original.Members.Select(m => m.Runtime).ToArray());
        byte[] raw = InstallationUninstallDraft.Encode(request);
        // Decoding against the hash of the same bytes isolates the catalog registration check from
        // the pin check.
        InstallationUninstallDraft.RequireRegistered(InstallationUninstallDraft.Decode(raw, Hash(raw)), catalog);
        check(true, "canonical pre-approval request binds exact actual fixture catalog and profile roster");
        var observed = new UninstallDataInventoryObservation(
            "cylavan.uninstall-data-inventory-observation.v1",
            request.InstallationId,
            request.UninstallId,
            data,
            "DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED",
            "NOT_GRANTED",
            "NOT_GRANTED",
            "NOT_GRANTED");
        UninstallDraftObservation draft = InstallationUninstallDraft.Create(request, catalog, profiles, configs, observed);
        check(draft.Manifests.Length == 2, "draft builder covers both registered source fixture inventories");
        check(draft.DataDeletionAuthorization == "NOT_GRANTED" &&
              draft.IdentityRemovalAuthorization == "NOT_GRANTED" &&
              draft.CaptureAuthorization == "NOT_GRANTED",
            "unsigned draft cannot authorize capture/deletion/identity removal");
        for (int index = 0; index < 2; index++)
        {
            UninstallDraftManifest emitted = draft.Manifests[index];
            UninstallCleanupManifest decoded = UninstallCleanupManifest.Decode(emitted.CanonicalBytes, emitted.Sha256);
            var manifestInputs = original.Members.ToArray();
            // `ToArray` copies the members, so `original` is left alone. Only the member under
            // test gets the emitted manifest hash, which lets `RequireDataMatch` compare the
            // decoded manifest against a matching pin.
            manifestInputs[index] = manifestInputs[index] with { CleanupManifestSha256 = emitted.Sha256 };
            decoded.RequireDataMatch(original with { Members = manifestInputs }, manifestInputs[index], profiles[index], configs[index], data[index]);
            check(emitted.Scope == profiles[index].Scope, "canonical emitted draft satisfies current manifest data match for scope " + index);
        }
        // A second `Create` on identical inputs must reproduce every manifest hash and byte
        // sequence.
        UninstallDraftObservation again = InstallationUninstallDraft.Create(request, catalog, profiles, configs, observed);
        check(draft.Manifests.Zip(again.Manifests).All(x => x.First.Sha256 == x.Second.Sha256 && x.First.CanonicalBytes.AsSpan().SequenceEqual(x.Second.CanonicalBytes)),
            "same idle inventory emits deterministic pre-approval manifest bytes");
        // Sixty-four `'e'` characters have the right length for a pin but are not the hash of
        // `raw`.
        deny(() => InstallationUninstallDraft.Decode(raw, new string('e', 64)), "wrong draft request pin denied");
        string text = System.Text.Encoding.UTF8.GetString(raw);
        // Both mutants are rehashed before decoding, so the pin matches and only the
        // canonical-form and duplicate-key rules can reject them: a trailing newline, and a
        // repeated `"Protocol"` key.
        foreach (string mutant in new[] { text + "\n", text.Replace("\"Protocol\":", "\"Protocol\":\"duplicate\",\"Protocol\":") })
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(mutant);
            deny(() => InstallationUninstallDraft.Decode(bytes, Hash(bytes)), "noncanonical or duplicate draft request key denied");
        }
        // The extra property is added through a JSON node and reserialized, then rehashed, so only
        // the unknown-field rule is exercised.
        var value = System.Text.Json.Nodes.JsonNode.Parse(raw)!.AsObject();
        value["extra"] = true;
        byte[] extra = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);
        deny(() => InstallationUninstallDraft.Decode(extra, Hash(extra)), "unknown draft request field denied");
        // Each variant changes one aspect: installation, operation id (set to empty), catalog pin,
        // roster size, a duplicated member, member owner SID, or a member profile path pointing at
        // the catalog store path.
        UninstallDraftRequest[] identity = [
            request with { InstallationId = Guid.NewGuid() },
            request with { UninstallId = Guid.Empty },
            request with { CatalogSha256 = new string('e', 64) },
            request with { Members = [ request.Members[0] ] },
            request with { Members = [ request.Members[0], request.Members[0] ] },
            request with { Members = [ request.Members[0] with { OwnerSid = "S-1-5-21-1-2-3-1002" }, request.Members[1] ] },
            request with { Members = [ request.Members[0] with { ProfilePath = InstallationProfileCatalogStore.PathFor(request.VersionsRoot) }, request.Members[1] ] }];
        for (int index = 0; index < identity.Length; index++)
        {
            UninstallDraftRequest candidate = identity[index];
            deny(() => InstallationUninstallDraft.RequireRegistered(candidate, catalog), "wrong installation/op/catalog/roster/owner or reserved draft alias denied");
        }
        // Variants cover a foreign installation or operation, reordered or missing inventories,
        // any granted authorization, and a status string from a later stage.
        UninstallDataInventoryObservation[] observations = [
            observed with { InstallationId = Guid.NewGuid() },
            observed with { UninstallId = Guid.NewGuid() },
            observed with { Profiles = [ data[1], data[0] ] },
            observed with { Profiles = [ data[0] ] },
            observed with { DataDeletionAuthorization = "GRANTED" },
            observed with { IdentityRemovalAuthorization = "GRANTED" },
            observed with { CaptureAuthorization = "GRANTED" },
            observed with { Status = "SIGNED_CLEANUP_MANIFEST_DATA_MATCHED_IDENTITY_AND_PACKAGE_NOT_AUTHORIZED" }];
        for (int index = 0; index < observations.Length; index++)
        {
            UninstallDataInventoryObservation candidate = observations[index];
            deny(() => InstallationUninstallDraft.Create(request, catalog, profiles, configs, candidate), "foreign/partial/grant-bearing or later-stage observation cannot become unsigned pre-approval draft");
        }
        deny(() => InstallationUninstallDraft.Create(request, catalog, profiles.Reverse().ToArray(), configs, observed), "reordered supplied profiles do not satisfy registered member scope");
        // Each native entry point must throw `PlatformNotSupportedException`; any other outcome
        // reaches the explicit `throw`, which the catch does not handle.
        if (!OperatingSystem.IsWindows())
        {
            try { InstallationUninstallDataInventory.PrepareDraftWindows("missing", "invalid"); throw new Exception("native draft bypass"); }
            catch (PlatformNotSupportedException) { check(true, "public native preflight refuses Linux before any I/O"); }
            try { UninstallDraftLease.OpenWindows("missing", "invalid"); throw new Exception("native holder bypass"); }
            catch (PlatformNotSupportedException) { check(true, "private-constructor actual native draft factory refuses Linux before any I/O"); }
        }
    }
}
