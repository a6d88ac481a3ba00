/*
 * Builds a pre-fence uninstall inventory from a full cleanup draft observation, with every fence
 * binding listed as missing optional. It then builds the fenced inventory a transition should
 * produce, where each binding appears as a control file and as a namespace entry. It requires that
 * normalizing the fenced observation against the approved pre-fence bytes matches that snapshot.
 * It then hands tampered JSON, altered transition sets and wrong approval bytes to the caller's
 * deny callback, each with a label. On hosts other than Windows it also checks that the
 * Windows-only entry points throw PlatformNotSupportedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Installer;

internal static class FenceTransitionChecks
{
    internal static void Run(UninstallFullCleanupDraftObservation full, Action<bool, string> check, Action<Action, string> deny)
    {
        UninstallCombinedInventory observed = JsonSerializer.Deserialize<UninstallCombinedInventory>(
            full.InventoryCanonicalBytes)!;
        // All fences and the retained file sit under the directory of the first profile's source
        // path, so the observation must hold at least one profile or indexing Profiles[0] throws.
        string root = Path.GetDirectoryName(observed.Data.Profiles[0].SourcePath)!;
        // Builds one global fence with no scopes, plus one fence per profile at
        // root/profile-i/uninstall carrying that profile's scope. Each is optional and capped at
        // 1048576 bytes. Sorting with the catalog store's path comparer keeps this order the same
        // as the sorted order used everywhere else below.
        InventoryControlBinding[] bindings = new[] {
                new InventoryControlBinding(Path.Combine(root,"installation.uninstall"),
                    "INSTALLATION_UNINSTALL_FENCE", [], false, 1048576L)
            }.Concat(observed.Data.Profiles.Select((p,i) => new InventoryControlBinding(
                Path.Combine(root,"profile-" + i,"uninstall"), "PROFILE_LIFECYCLE_MARKER",
                [p.Scope], false, 1048576L))).OrderBy(b => b.Path,
                InstallationProfileCatalogStore.Paths).ToArray();
        // This control file exists both before and after fencing. It is 4 bytes, scoped to the
        // first profile, and carries fixed hash and identity values, so any change to it after
        // fencing is drift.
        InventoryControlFile retained = new(new InventoryDataFile(
            Path.Combine(root,"retained.json"), 4L, new string('a',64), "00000001",
            new string('4',32)),
            "PROFILE_CONFIGURATION", [observed.Data.Profiles[0].Scope],
            "RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED", "NOT_GRANTED");
        // Before fencing, each distinct fence directory is a namespace, and only the root
        // namespace lists the retained file. No fence exists yet, so every binding is listed under
        // MissingOptional.
        UninstallControlInventoryObservation original =
            observed.Identity.Controls with {
                Namespaces = bindings
                    .Select(b => Path.GetDirectoryName(b.Path)!)
                    .Distinct()
                    .Select(p => new InventoryControlNamespace(
                        new InventoryControlDirectoryIdentity(p, "00000001",
                            new string('1',32)),
                        p == root ? [ retained.File.Path ] : [])).OrderBy(
                        n => n.Directory.Path,
                        InstallationProfileCatalogStore.Paths).ToArray(),
                Files = [ retained ],
                MissingOptional = bindings
            };
        UninstallCombinedInventory pre = observed with { Identity = observed.Identity with {
            Controls = original } };
        // These serialized bytes are the approved pre-fence snapshot, which RequireNormalizedMatch
        // uses when no other bytes are given.
        byte[] raw = UninstallFullCleanupDraft.InventoryBytes(pre);
        // The global fence, which has no scopes, is expected to hold "{}", giving Bytes = 2 and
        // the hash of those two bytes. Per-profile fences are expected empty, giving Bytes = 0 and
        // the hash of zero bytes.
        InventoryFenceTransition[] transitions = bindings.Select(b =>
            new InventoryFenceTransition(b, b.Scopes.Length == 0 ? 2 : 0,
                Sha256Hex(b.Scopes.Length == 0 ? "{}"u8.ToArray() : []))).ToArray();
        // After fencing, each transition becomes a control file and the retained file is appended
        // last. Each namespace gains the fence paths in its directory, re-sorted, and
        // MissingOptional is emptied.
        UninstallControlInventoryObservation fenced = original with {
            Files = transitions.Select(t => new InventoryControlFile(
                new InventoryDataFile(t.Binding.Path, t.Bytes, t.Sha256,
                    "00000001", new string('2',32)), t.Binding.Role, t.Binding.Scopes,
                "RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED",
                "NOT_GRANTED")).Append(retained)
                .ToArray(),
            Namespaces = original.Namespaces.Select(n => n with {
                    Entries = n.Entries.Concat(bindings
                        .Where(b => Path.GetDirectoryName(b.Path) ==
                            n.Directory.Path).Select(b => b.Path))
                        .Order(InstallationProfileCatalogStore.Paths).ToArray() }).ToArray(),
            MissingOptional = []
        };
        UninstallCombinedInventory fencedInventory = pre with { Identity = pre.Identity with { Controls = fenced } };
        // Normalizes an observation against the approved bytes (default raw) and a transition set
        // (default all transitions), then requires the result to match those same bytes. Every
        // deny case below goes through this helper.
        void RequireNormalizedMatch(UninstallCombinedInventory value,
            InventoryFenceTransition[]? selected = null, byte[]? before = null)
        {
            byte[] approvedBytes = before ?? raw;
            UninstallCombinedInventory normalized = UninstallFenceTransition.NormalizeWindowsObservation(
                approvedBytes, value, selected ?? transitions);
            InstallationUninstallCurrentInventory.RequireSnapshotMatch(
                approvedBytes, normalized);
        }

        RequireNormalizedMatch(fencedInventory);
        // A second identical call shows the first left nothing behind that changes the outcome.
        RequireNormalizedMatch(fencedInventory);
        check(true, "bound global and empty per-profile fence additions normalize deterministically without grants");

        // Re-serializes the fenced inventory into a fresh JSON tree on each call, so edits never
        // pile up. It applies one edit, deserializes the result and passes the match to deny.
        void corrupt(Action<JsonObject> mutate, string label)
        {
            JsonObject n = JsonNode.Parse(
                UninstallFullCleanupDraft.InventoryBytes(fencedInventory))!.AsObject();
            mutate(n);
            UninstallCombinedInventory changed =
                JsonSerializer.Deserialize<UninstallCombinedInventory>(
                    n.ToJsonString())!;
            deny(() => RequireNormalizedMatch(changed), label);
        }
        // These first edits touch fields outside Controls: owner, profile data, catalog, packages
        // and identity plan.
        corrupt(n => n["OwnerSid"] = "other", "post-fence owner drift denied");
        corrupt(n => n["Data"]!["Profiles"]![0]!["Status"] = "changed",
            "post-fence data drift denied");
        corrupt(n => n["Identity"]!["CatalogSha256"] = new string('e',64),
            "post-fence catalog drift denied");
        corrupt(n => n["Identity"]!["Packages"]!["CurrentPackages"]![0]!
            ["PackageSha256"] = new string('e',64), "post-fence package drift denied");
        corrupt(n => n["IdentityPlan"]!["Inputs"]!["Rosters"]![0]!
            ["Sha256"] = new string('e',64), "post-fence issuer pin drift denied");
        corrupt(n => n["IdentityPlan"]!["Keys"]![0]!["Disposition"] =
            "REMOVE_NOW", "post-fence identity proposal drift denied");
        corrupt(n => n["Identity"]!["Controls"]!["Namespaces"]![0]!
            ["Directory"]!["FileId"] = new string('3',32),
            "post-fence directory replacement denied");
        corrupt(n => n["Identity"]!["Controls"]!["Namespaces"]![0]!["Entries"] = new JsonArray(),
            "missing actual fence namespace entry denied");
        corrupt(n => n["Identity"]!["Controls"]!["Namespaces"]![0]!
            ["Entries"]!.AsArray().Add("extra"), "unreviewed extra namespace entry denied");
        // Files[0] is the first fence in sorted binding order.
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![0]!
            ["File"]!["Sha256"] = new string('e',64), "changed bound fence content denied");
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![0]!
            ["File"]!["Bytes"] = 7, "changed fence length denied");
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![0]!
            ["RemovalAuthorization"] = "GRANTED", "fence file cannot confer removal authority");
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![0]!
            ["SemanticVerification"] = "VERIFIED", "invented semantic closure denied");
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![0]!
            ["Role"] = "other", "foreign fence role denied");
        // The node is deep-cloned because a System.Text.Json node can belong to only one parent
        // array.
        corrupt(n => n["Identity"]!["Controls"]!["Files"]!.AsArray().Add(
            n["Identity"]!["Controls"]!["Files"]![0]!.DeepClone()),
            "duplicate fence observation denied");
        // Files lists the fences before the retained file, so index 2 reaches the retained file
        // when the observation has one profile and therefore two fences.
        corrupt(n => n["Identity"]!["Controls"]!["Files"]![2]!["File"]!["Sha256"] = new string('e',64), "retained control content change denied");
        // Adds a copy of the retained file at a new path under root that no binding or namespace
        // lists.
        corrupt(n => n["Identity"]!["Controls"]!["Files"]!.AsArray().Add(JsonSerializer.SerializeToNode(
            retained with { File = retained.File with { Path = Path.Combine(
                root,"unknown") } })), "unreviewed added control file denied");
        // Puts the first binding back under MissingOptional even though its file is now present.
        corrupt(n => n["Identity"]!["Controls"]!["MissingOptional"]!.AsArray().Add(
            JsonSerializer.SerializeToNode(bindings[0])),
            "fence cannot remain missing optional after addition");
        // These cases vary the transition set instead of the observation: empty, missing the first
        // entry, and with the first entry repeated.
        deny(() => RequireNormalizedMatch(fencedInventory, []), "empty transition set denied");
        deny(() => RequireNormalizedMatch(fencedInventory, transitions.Skip(1).ToArray()), "omitted fence binding denied");
        deny(() => RequireNormalizedMatch(fencedInventory, transitions.Concat([transitions[0]]).ToArray()), "duplicate fence binding denied");
        // Three altered copies of the first transition (Required set, Maximum lowered to 4096, and
        // a wrong hash) each replace the original while the rest stay unchanged.
        foreach (InventoryFenceTransition bad in new[] { transitions[0] with {
            Binding = bindings[0] with { Required = true } }, transitions[0] with {
            Binding = bindings[0] with { Maximum = 4_096 } },
            transitions[0] with { Sha256 = new string('e',64) } })
            deny(() => RequireNormalizedMatch(fencedInventory,
                new[] { bad }.Concat(transitions.Skip(1)).ToArray()),
                "altered expected binding or hash denied");
        // Finds the first per-profile transition and claims it holds 1 byte, while the fenced file
        // it describes still records 0.
        int idx = Array.FindIndex(transitions, t => t.Binding.Scopes.Length == 1);
        InventoryFenceTransition[] nonempty = transitions.ToArray();
        nonempty[idx] = nonempty[idx] with { Bytes = 1 };
        deny(() => RequireNormalizedMatch(fencedInventory, nonempty), "nonempty profile stop token denied");
        // Approves with the fenced bytes themselves in place of the pre-fence snapshot.
        deny(() => RequireNormalizedMatch(fencedInventory, null, UninstallFullCleanupDraft.InventoryBytes(fencedInventory)),
            "already fenced approval cannot be treated as pre-fence approval");
        // 1,048,577 bytes is one more than the 1,048,576 cap used for each binding.
        deny(() => RequireNormalizedMatch(fencedInventory, null, new byte[1_048_577]),
            "approved snapshot bound enforced");
        // Null arguments show the platform guard fires before any input is read. If a call
        // returns, the "guard missing" exception escapes, because only
        // PlatformNotSupportedException is caught.
        if (!OperatingSystem.IsWindows())
        {
            try {
                InstallationUninstallCurrentInventory.InspectFencedWindows(null!, null);
                throw new Exception("guard missing");
            } catch (PlatformNotSupportedException) {
                check(true, "public fenced inspection refuses Linux before input access");
            }
            try {
                NativeUninstallInventoryContext.FromFencedEvidenceWindows(null!);
                throw new Exception("guard missing");
            } catch (PlatformNotSupportedException) {
                check(true, "fenced native context refuses Linux before holder access");
            }
        }
    }
    /// <summary>
    /// Returns lowercase hex. An empty array yields the hash of zero-length input.
    /// </summary>
    internal static string Sha256Hex(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
}
