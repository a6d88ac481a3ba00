/*
 * Builds and checks the list of control files that an uninstall draft covers, and sorts the files
 * found on disk against it. Plan collects global catalog and attempt files plus per-profile files
 * into bindings that hold a role, scopes, a required flag and a byte limit. Roots derives the
 * directories to scan from those bindings. Classify maps each found path to a binding.
 * RequirePresent and HashBorrowed then check that required files exist and hash them within their
 * limits.
 */
using CylaVan.Windows;
namespace CylaVan.Installer;

internal static class UninstallControlInventory
{
    internal static InventoryControlBinding[] Plan(UninstallDraftRequest draft, IReadOnlyList<CollectorProfile> profiles, string[] journals)
    {
        InstallationUninstallDraft.Encode(draft);
        // Members, profiles and journals are matched by index, so all three must have the same
        // length.
        if (profiles.Count != draft.Members.Length || journals.Length != profiles.Count) throw new InvalidDataException("control_inventory_members");
        // Keys use the catalog's path comparer, so two spellings it treats as equal become one
        // entry and go through the alias check in Add.
        Dictionary<string, InventoryControlBinding> paths = new(InstallationProfileCatalogStore.Paths);
        Add(InstallationProfileCatalogStore.PathFor(draft.VersionsRoot), "INSTALLATION_CATALOG", null, true, InstallationProfileCatalogStore.MaximumBytes);
        Add(InstallationProfileCatalogStore.LockPath(draft.VersionsRoot), "INSTALLATION_CATALOG_LOCK", null, true, 4096);
        Add(InstallationActiveAttemptStore.RegistryPath(draft.VersionsRoot), "INSTALLATION_REGISTRY", null, true, InstallationActiveAttemptStore.RegistryMaximum);
        Add(InstallationActiveAttemptStore.ActivePath(draft.VersionsRoot), "INSTALLATION_ACTIVE_MARKER", null, false, InstallationActiveAttemptStore.ActiveMaximum);
        Add(InstallationUninstallFenceStore.PathFor(draft.VersionsRoot), "INSTALLATION_UNINSTALL_FENCE", null, false, 1048576);
        // Each profile adds its fixed set of files, with paths built from the member's profile
        // path and the profile's policy path.
        for (int i = 0; i < profiles.Count; i++)
        {
            CollectorProfile p = profiles[i]; p.Scope.Validate(); InstalledCollectorContext m = draft.Members[i];
            Add(m.ProfilePath, "REGISTERED_PROFILE", p.Scope, true, 32768);
            Add(m.StatePath, "PROFILE_VERSION_STATE", p.Scope, true, 1048576);
            Add(m.ConfigurationPath, "PROFILE_CONFIGURATION", p.Scope, true, 1048576);
            Add(p.PolicyPath, "P1_POLICY", p.Scope, true, 65536);
            Add(p.IssuerPublicKeyPath, "P1_ISSUER", p.Scope, true, 16384);
            Add(p.PolicyPath + ".use.lock", "P1_USE_LOCK", p.Scope, true, 4096);
            Add(m.ProfilePath + ".renew.lock", "PROFILE_MAINTENANCE_LOCK", p.Scope, false, 4096);
            Add(p.PolicyPath + ".active-key", "ACTIVE_KEY_EPOCH", p.Scope, false, 128);
            foreach (string suffix in new[] { ".update-pending", ".update-paused", ".update-resume-pending", ".rotation-pending", ".uninstall-pending" })
                Add(p.PolicyPath + suffix, "PROFILE_LIFECYCLE_MARKER", p.Scope, false, 1048576);
            Add(p.PolicyPath + ".resume.sqlite", "PROFILE_RESUME_SQLITE", p.Scope, false, 2147483648L);
            Add(journals[i], "UPDATE_ACCEPTANCE_SQLITE", p.Scope, false, 2147483648L);
        }
        // Sorting by the same comparer keeps the result order fixed for the same input.
        return paths.Values.OrderBy(b => b.Path, InstallationProfileCatalogStore.Paths).ToArray();
        void Add(string path, string role, Ralbevia.Foundation.SourceScope? scope, bool required, long maximum)
        {
            InstallationProfileCatalogStore.PathValue(path);
            // Global files pass a null scope and get an empty scope list.
            Ralbevia.Foundation.SourceScope[] scopes = scope is null ? [] : [scope];
            if (paths.TryGetValue(path, out InventoryControlBinding? existing))
            {
                // A repeated path is allowed only when both entries are P1_ISSUER entries with the
                // same required flag and limit and both carry a scope, so profiles may share an
                // issuer key file but no other file.
                if (existing.Role != role || existing.Required != required || existing.Maximum != maximum || existing.Scopes.Length == 0 || scopes.Length == 0 || role != "P1_ISSUER")
                    throw new InvalidDataException("control_inventory_alias");
                // Merged scopes are deduplicated and sorted by tenant, project, campaign and
                // source, so the stored order does not depend on profile order.
                paths[path] = existing with { Scopes = existing.Scopes.Concat(scopes).Distinct().OrderBy(s => s.TenantId).ThenBy(s => s.ProjectId).ThenBy(s => s.CampaignId).ThenBy(s => s.SourceId).ToArray() };
                return;
            }
            paths.Add(path, new InventoryControlBinding(path, role, scopes, required, maximum));
        }
    }
    internal static string[] Roots(UninstallDraftRequest draft, InventoryControlBinding[] bindings)
    {
        // The scan roots are the parent directory of every binding plus the versions root,
        // deduplicated and sorted, with at most 512 allowed.
        string[] roots = bindings.Select(b => Path.GetDirectoryName(b.Path)).Append(draft.VersionsRoot).Distinct(InstallationProfileCatalogStore.Paths).Order(InstallationProfileCatalogStore.Paths).ToArray();
        return roots.Length > 512 ? throw new InvalidDataException("control_inventory_root_bound") : roots;
    }
    internal static InventoryControlBinding Classify(string path, InventoryControlBinding[] bindings, UninstallDraftRequest draft, IReadOnlyList<CollectorProfile> profiles)
    {
        InstallationProfileCatalogStore.PathValue(path);
        // Checks run from most to least specific: an exact binding, a package path, held origin
        // files, sidecars, and finally unclassified.
        InventoryControlBinding? direct = bindings.SingleOrDefault(b => InstallationProfileCatalogStore.Paths.Equals(b.Path, path));
        if (direct is not null) return direct;
        if (draft.Members.Any(m => InstallationProfileCatalogStore.Paths.Equals(m.PackagePath, path)))
            return new InventoryControlBinding(path, "REGISTERED_PACKAGE_NOT_VERIFIED", [], false, 2147483648L);
        foreach (CollectorProfile p in profiles)
        {
            if (path.StartsWith(p.PolicyPath + ".rotation-pending.", StringComparison.Ordinal))
            { _ = RotationOriginInventory.Name(p.PolicyPath, path); return new InventoryControlBinding(path, "HELD_ROTATION_ORIGIN", [p.Scope], false, RotationOriginInventory.Maximum); }
            // The profile's REGISTERED_PROFILE binding is found with Single, which throws unless
            // exactly one binding has that role and this scope. Enrollment origins must sit in
            // that file's directory.
            if (InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(path), Path.GetDirectoryName(bindings.Single(b => b.Role == "REGISTERED_PROFILE" && b.Scopes.Contains(p.Scope)).Path)) && Path.GetFileName(path).StartsWith("enrollment-origin", StringComparison.Ordinal))
            { _ = EnrollmentOriginInventory.Name(Path.GetDirectoryName(path)!, path); return new InventoryControlBinding(path, "HELD_ENROLLMENT_ORIGIN", [p.Scope], false, EnrollmentOriginInventory.Maximum); }
        }
        // A sidecar is a path that extends a binding path after a dot, such as "a.json" to
        // "a.json.tmp", or a SQLite binding path plus -wal, -shm or -journal.
        InventoryControlBinding[] sidecar = bindings.Where(b => path.StartsWith(b.Path + ".", OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || (b.Role.EndsWith("SQLITE", StringComparison.Ordinal) && new[] { "-wal", "-shm", "-journal" }.Any(s => InstallationProfileCatalogStore.Paths.Equals(path, b.Path + s)))).ToArray();
        if (sidecar.Length > 0)
        {
            Ralbevia.Foundation.SourceScope[] scopes = sidecar.SelectMany(b => b.Scopes).Distinct().ToArray();
            // The limit is 2 GiB if any matched binding is SQLite and 1 MiB otherwise.
            long maximum = sidecar.Any(b => b.Role.EndsWith("SQLITE", StringComparison.Ordinal)) ? 2147483648L : 1048576L;
            return new InventoryControlBinding(path, "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED", scopes, false, maximum);
        }
        return new InventoryControlBinding(path, "UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP", [], false, 1048576);
    }
    internal static void RequirePresent(InventoryControlBinding[] bindings, IEnumerable<string> regularPaths)
    {
        // Lookup uses the catalog comparer, so a required path counts as present under any
        // spelling it treats as equal.
        HashSet<string> seen = new(regularPaths, InstallationProfileCatalogStore.Paths);
        if (bindings.Any(b => b.Required && !seen.Contains(b.Path))) throw new InvalidDataException("control_inventory_required_missing");
    }
    internal static string HashBorrowed(FileStream file, long maximum)
    {
        // The stream belongs to the caller, so its position is saved here and restored in finally.
        if (file is null || !file.CanRead || !file.CanSeek) throw new InvalidDataException("control_inventory_stream"); long start = file.Position;
        // Hashing starts from offset zero. The length is read again afterwards, so a file that
        // grew or shrank during the read throws instead of returning a hash. The result is
        // lowercase hex SHA-256.
        try { if (maximum is < 1 or > 2147483648L || file.Length > maximum) throw new InvalidDataException("control_inventory_stream_bound"); long length = file.Length; file.Position = 0; string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file)); return file.Length == length ? hash : throw new InvalidDataException("control_inventory_stream_changed"); }
        finally { file.Position = start; }
    }
}
