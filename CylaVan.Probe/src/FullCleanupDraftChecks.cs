/*
 * Builds one baseline full cleanup draft from synthetic observations derived from the caller's
 * request, profiles, configs, catalog and data, then checks its inventory hash, its manifest
 * count, byte-for-byte determinism and the absence of any grant. Each manifest is decoded, matched
 * against the combined inventory and the caller's data, and handed to verifySignedApproval.
 * Mutated identity, data, package and legacy-manifest inputs go to deny. Three accepted
 * observation changes must repin the inventory and every manifest. Optional flags run the
 * current-inventory and admission suites on the same draft, and off Windows the native preparation
 * entry must throw PlatformNotSupportedException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;

internal static class FullCleanupDraftChecks
{
    /// <summary>
    /// Produces lowercase hex so the result can be compared as a string against the SHA-256 value
    /// the draft reports.
    /// </summary>
    private static string Hash(byte[] b)
    {
        return Convert.ToHexStringLower(SHA256.HashData(b));
    }

    internal static void Run(
        InstallationUninstallRequest original,
        IReadOnlyList<CollectorProfile> profiles,
        IReadOnlyList<ProfileUpdateConfiguration> configs,
        InstallationProfileCatalog catalog,
        InventoryProfileData[] data,
        Action<bool, string> check,
        Action<Action, string> deny,
        Action<int, byte[]> verifySignedApproval,
        bool inventoryAdmission = false,
        bool currentInventory = false)
    {
        // Copies the caller's ids, root, owner and catalog hash, and keeps only each member's
        // Runtime. The member order here fixes the profile index used by every later loop.
        var request = new UninstallDraftRequest(
            "cylavan.uninstall-draft-request.v1", original.UninstallId,
            original.InstallationId, original.VersionsRoot, original.OwnerSid,
            original.CatalogSha256, original.Members.Select(m => m.Runtime).ToArray());
        // All three authorization fields start as NOT_GRANTED, and the mutation lists below each
        // flip one field to test the encoder.
        var observed = new UninstallDataInventoryObservation(
            "cylavan.uninstall-data-inventory-observation.v1",
            request.InstallationId, request.UninstallId, data,
            "DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED",
            "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
        // This draft's first manifest later serves as the v1, data-only manifest that must not
        // satisfy or carry a combined inventory pin.
        var draft = InstallationUninstallDraft.Create(request, catalog, profiles, configs, observed);
        var controls = new UninstallControlInventoryObservation(
            "cylavan.uninstall-control-inventory-observation.v1",
            request.InstallationId, request.UninstallId, request.CatalogSha256,
            [], [], [], [], [], [],
            "SYNTHETIC_UNRESOLVED_CONTROL_SEMANTICS", "NOT_GRANTED");
        // Builds one package observation per config and indexes request.Members and profiles by
        // the same i. The three lists must therefore align by position, and configs cannot be
        // longer than either of the others.
        var packages = configs.Select((c, i) => new InventoryPackageObservation(
            c.Current.PackageSha256, c.Current.Directory,
            [new InventoryPackageProfile(
                request.Members[i].ProfilePath, profiles[i].Scope,
                c.Current.Version, c.Context.LastSequence, c.Context.PolicySha256)],
            [], [], [], [], [],
            "SYNTHETIC_PACKAGE_METADATA_NO_NATIVE_PROOF", "NOT_GRANTED")).ToArray();
        // Collapses every package into packages[0], keeping its hash and directory and appending
        // each observation's profile row. With two configs, one package carries two rows, which
        // the duplicate-package and single-row mutations later rely on.
        packages = [packages[0] with {
            Profiles = packages.SelectMany(p => p.Profiles).ToArray()
        }];
        var packageInventory = new UninstallPackageInventoryObservation(
            "cylavan.uninstall-package-inventory-observation.v2", packages, [],
            [], "SYNTHETIC", "NOT_GRANTED");
        var identity = new UninstallIdentityInventoryObservation(
            "cylavan.uninstall-identity-inventory-observation.v8",
            request.InstallationId, request.UninstallId, request.CatalogSha256,
            new IdentityInventoryMetadata(
                [], [], "SYNTHETIC_UNKNOWN_IDENTITY_MEMBERSHIP", "NOT_GRANTED"),
            [], [], controls, packageInventory,
            "NOT_GRANTED", "NOT_GRANTED");
        // Any null argument falls back to the baseline identity, data or draft, so each denial
        // below varies exactly one input.
        Func<UninstallIdentityInventoryObservation?, UninstallDataInventoryObservation?,
            UninstallDraftObservation?, byte[]> encode = (id, d, dr) =>
            UninstallFullCleanupDraft.Encode(
                id ?? identity, d ?? observed, dr ?? draft, null);
        byte[] first = encode(null, null, null);
        var full = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(first)!;
        // Recomputes the hash over the returned canonical bytes, and expects one manifest per
        // profile. The fixture uses two profiles.
        check(full.InventorySha256 == Hash(full.InventoryCanonicalBytes) &&
            full.Manifests.Length == 2,
            "combined canonical inventory and all profiles share exact SHA256");
        // A second encode of identical inputs must equal the first byte-for-byte.
        check(
            first.AsSpan().SequenceEqual(encode(null, null, null)),
            "same complete observation emits deterministic bytes");
        check(
            full.DataDeletionAuthorization == "NOT_GRANTED" &&
            full.IdentityRemovalAuthorization == "NOT_GRANTED" &&
            full.CaptureAuthorization == "NOT_GRANTED",
            "unknown semantics retained without cleanup authority");
        // Manifest i is paired with member i, profile i, config i and data i, so the draft's
        // manifest order must follow the request's member order.
        for (int i = 0; i < full.Manifests.Length; i++) {
            UninstallDraftManifest item = full.Manifests[i];
            var manifest = UninstallCleanupManifest.Decode(item.CanonicalBytes, item.Sha256);
            manifest.RequireInventoryMatch(full.InventoryCanonicalBytes);
            var members = original.Members.ToArray();
            // Copies the member array on each pass so that only member i carries this manifest's
            // hash, and the caller's original request stays unchanged.
            members[i] = members[i] with { CleanupManifestSha256 = item.Sha256 };
            manifest.RequireDataMatch(
                original with { Members = members }, members[i], profiles[i], configs[i], data[i]);
            verifySignedApproval(i, item.CanonicalBytes);
            check(true, "v2 combined inventory and actual data match for profile " + i);
            // Flips the low bit of the last byte in a copy, so the full draft's bytes remain
            // intact for later iterations and for the optional suites.
            byte[] changed = full.InventoryCanonicalBytes.ToArray();
            changed[^1] ^= 1;
            deny(() => manifest.RequireInventoryMatch(changed),
                "any complete inventory byte mutation invalidates profile pin");
            deny(() => manifest.RequireInventoryMatch([]),
                "empty combined inventory cannot satisfy profile pin");
            // The manifest bytes here already carry an inventory pin, so binding them a second
            // time is expected to be refused.
            deny(() => UninstallCleanupManifest.BindInventory(
                item.CanonicalBytes, full.InventorySha256),
                "already bound manifest cannot silently rebind inventory");
        }
        UninstallCleanupManifest old = UninstallCleanupManifest.Decode(
            draft.Manifests[0].CanonicalBytes, draft.Manifests[0].Sha256);
        deny(
            () => old.RequireInventoryMatch(full.InventoryCanonicalBytes),
            "v1 data-only manifest cannot claim combined inventory match");
        // 'G' is not a hexadecimal digit, so this 64-character pin has the right length but an
        // invalid format.
        deny(
            () => UninstallCleanupManifest.BindInventory(
                draft.Manifests[0].CanonicalBytes, new string('G', 64)),
            "invalid combined inventory pin denied");
        // Decodes the v1 manifest into its document record, so that a pin can be added or the
        // protocol raised without the matching other change.
        UninstallCleanupManifestDocument legacy = JsonSerializer.Deserialize<
            UninstallCleanupManifestDocument>(draft.Manifests[0].CanonicalBytes)!;
        deny(
            () => UninstallCleanupManifest.Encode(
                legacy with { InstallationInventorySha256 = full.InventorySha256 }),
            "v1 cannot carry an unacknowledged full inventory pin");
        deny(
            () => UninstallCleanupManifest.Encode(
                legacy with { Protocol = "cylavan.uninstall-cleanup-manifest.v2" }),
            "v2 requires combined inventory pin");
        // Each entry changes one field of the baseline identity. The changes cover ids, catalog
        // hash, protocol, grants in nested records, an empty package list, and a package holding
        // only the first profile row.
        UninstallIdentityInventoryObservation[] foreign = [
            identity with { InstallationId = Guid.NewGuid() },
            identity with { UninstallId = Guid.NewGuid() },
            identity with { CatalogSha256 = new string('e', 64) },
            identity with { Protocol = "v7" },
            identity with { DataDeletionAuthorization = "GRANTED" },
            identity with { CaptureAuthorization = "GRANTED" },
            identity with { Inventory = identity.Inventory with { IdentityRemovalAuthorization = "GRANTED" } },
            identity with { Controls = controls with { CatalogSha256 = new string('e', 64) } },
            identity with { Controls = controls with { RemovalAuthorization = "GRANTED" } },
            identity with { Packages = packageInventory with { RemovalAuthorization = "GRANTED" } },
            identity with { Packages = packageInventory with { CurrentPackages = [] } },
            identity with { Packages = packageInventory with {
                CurrentPackages = [packages[0] with {
                    Profiles = [packages[0].Profiles[0]]
                }]
            } }
        ];
        for (int i = 0; i < foreign.Length; i++) {
            UninstallIdentityInventoryObservation bad = foreign[i];
            deny(
                () => encode(bad, null, null),
                "foreign partial protocol or grant-bearing inventory cannot become combined draft");
        }
        // The variants are swapped profile order, a foreign uninstall id, a granted deletion, and
        // a later-stage status.
        UninstallDataInventoryObservation[] unordered = [
            observed with {
                Profiles = [data[1], data[0]]
            },
            observed with { UninstallId = Guid.NewGuid() },
            observed with { DataDeletionAuthorization = "GRANTED" },
            observed with { Status = "MATCHED" }
        ];
        deny(() => encode(null, unordered[0], null),
            "foreign reordered grant-bearing or later-stage data denied");
        deny(() => encode(null, unordered[1], null),
            "foreign reordered grant-bearing or later-stage data denied");
        deny(() => encode(null, unordered[2], null),
            "foreign reordered grant-bearing or later-stage data denied");
        deny(() => encode(null, unordered[3], null),
            "foreign reordered grant-bearing or later-stage data denied");
        // Each mutation changes one pin of the first profile row or of the package, and keeps the
        // second row as it is.
        InventoryPackageObservation package = packages[0];
        InventoryPackageProfile row = package.Profiles[0];
        InventoryPackageObservation[] packageMutations = [
            package with { PackageSha256 = new string('e', 64) },
            package with { Profiles = [row with { Sequence = row.Sequence + 1 }, package.Profiles[1]] },
            package with { Profiles = [row with { PolicySha256 = new string('e', 64) }, package.Profiles[1]] },
            package with { Profiles = [row with { Version = "99.0.0" }, package.Profiles[1]] },
            package with { RemovalAuthorization = "GRANTED" }
        ];
        for (int i = 0; i < packageMutations.Length; i++) {
            InventoryPackageObservation bad = packageMutations[i];
            deny(() => encode(identity with { Packages = packageInventory with {
                CurrentPackages = [bad]
            } }, null, null), "package pin version sequence policy and authority mismatch denied");
        }
        // This is a version directory name under the root that has no matching observed tree.
        string unknown = Path.Combine(request.VersionsRoot, "unreviewed");
        /* Repeating one exact current package would look like profile membership
           without proving a distinct reviewed version owner. Exact metadata is
           not observed-tree coverage either. */
        deny(() => encode(identity with { Packages = packageInventory with {
            CurrentPackages = [package, package]
        } }, null, null), "duplicate current package cannot claim separate membership");
        deny(() => encode(identity with { Packages = packageInventory with {
            OtherVersionDirectories = [unknown]
        } }, null, null),
            "unknown version names without observed trees cannot become combined draft");
        // These changes are accepted, but each must change the inventory hash and every manifest
        // hash. Zip pairs the manifests by position against the baseline.
        foreach (var changedIdentity in new[] {
            identity with { Controls = controls with { Status = "DIFFERENT_UNKNOWN_CONTROL" } },
            identity with { Inventory = identity.Inventory with {
                Status = "DIFFERENT_UNKNOWN_IDENTITY"
            } },
            identity with { Packages = packageInventory with {
                OtherVersionDirectories = [unknown],
                OtherVersionTrees = [
                    new InventoryOtherVersionTree(unknown, [], [], [],
                        "SYNTHETIC_UNREVIEWED_NO_PROVENANCE", "NOT_GRANTED")
                ]
            } }}) {
            var result = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(
                encode(changedIdentity, null, null))!;
            check(
                result.InventorySha256 != full.InventorySha256 &&
                result.Manifests.Zip(full.Manifests).All(p => p.First.Sha256 != p.Second.Sha256),
                "control identity or unknown-package observation change repins every profile");
        }
        // A status of 1,048,576 characters checks that size is enforced before any output is
        // produced.
        deny(() => encode(identity with { Controls = controls with {
            Status = new string('x', 1048576)
        } }, null, null), "oversized combined inventory denied before partial output");
        // Both optional suites reuse the baseline draft instead of encoding a new one.
        if (currentInventory)
            CurrentInventoryMatchChecks.Run(full, check, deny);
        if (inventoryAdmission) {
            CombinedInventoryAdmissionChecks.RunInventory(full, check, deny, verifySignedApproval);
            CombinedInventoryAdmissionChecks.RunTransport(
                original, profiles, configs, full, check, deny);
        }
        /* Linux cannot observe the Task or held-key DACL on native services.
           The typed edge must refuse before treating caller roots as proof.
           Inventory, canonical-pair decode and final assembler checks above stay
           executable cross-platform against synthetic observations. */
        if (!OperatingSystem.IsWindows()) {
            try {
                // Only PlatformNotSupportedException is caught. Any other exception propagates,
                // and a normal return reaches the "native bypass" throw, which also propagates.
                InstallationUninstallIdentityInventory.PrepareCleanupDraftWindows(null, null);
                throw new Exception("native bypass");
            } catch (PlatformNotSupportedException) {
                check(true, "combined native draft platform guard precedes all input I/O");
            }
        }
    }
}
