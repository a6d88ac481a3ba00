/*
 * Validates uninstall package inventory and throws InvalidDataException with a short code on the
 * first broken rule. Plan takes draft members, profiles and configurations that must line up by
 * index. It keeps archive paths clear of protected state, version directories and user source
 * directories. It then groups members into one plan per version directory. Directories,
 * RequireExecutables and DirectoryAcl check a package's file list, required executables and
 * directory ACL shape.
 */
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal static class UninstallPackageInventory
{
    /// <summary>
    /// Matched with plain string equality against inventory paths, so the '/' separators and letter
    /// case must match exactly.
    /// </summary>
    internal static readonly string[] Executables = {
        "UI/CylaVan.UI.exe", "CaptureHost/CylaVan.CaptureHost.exe",
        "Uploader/CylaVan.Uploader.exe", "Enroll/CylaVan.Enroll.exe" };
    private static void Require(bool ok, string code)
    { if (!ok) throw new InvalidDataException(code); }
    /// <summary>
    /// Inside means equal under the catalog path comparer, or below root after a separator. Root
    /// "C:\V" contains "C:\V\a" but not "C:\V2\a".
    /// </summary>
    internal static bool Inside(string path, string root) => InstallationProfileCatalogStore.Paths.Equals(path, root)
        || path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    internal static InventoryPackagePlan[] Plan(UninstallDraftRequest draft, IReadOnlyList<CollectorProfile> profiles,
                                                IReadOnlyList<ProfileUpdateConfiguration> configs)
    {
        // Runs before any path checks below.
        InstallationUninstallIdentityInventory.Expected(draft, profiles, configs);
        var sources = profiles.Select(p => UserStorage.SourceDirectoryFor(p.Scope)).ToArray();
        // The versions root and every profile source directory must not contain one another in
        // either direction.
        Require(!sources.Any(path => Inside(draft.VersionsRoot, path) || Inside(path, draft.VersionsRoot)),
                "package_inventory_source_data_alias");
        // Every path here, and every path added below, is off limits as an archive location; the
        // set uses the catalog path comparer.
        var protected_ = new HashSet<string>(InstallationProfileCatalogStore.Paths)
        { draft.VersionsRoot, InstallationProfileCatalogStore.PathFor(draft.VersionsRoot),
          InstallationProfileCatalogStore.LockPath(draft.VersionsRoot), InstallationActiveAttemptStore.RegistryPath(draft.VersionsRoot),
          InstallationActiveAttemptStore.ActivePath(draft.VersionsRoot), InstallationUninstallFenceStore.PathFor(draft.VersionsRoot) };
        protected_.UnionWith(draft.Members.SelectMany(m => new[] { m.ProfilePath, m.StatePath, m.ConfigurationPath }));
        protected_.UnionWith(profiles.SelectMany(p => new[] { p.PolicyPath, p.IssuerPublicKeyPath }));
        protected_.UnionWith(configs.Select(c => c.JournalPath));
        var expectedDirectories = configs.Select(c => c.Current.Directory).ToArray();
        var archives = new Dictionary<string, string>(InstallationProfileCatalogStore.Paths);
        for (var i = 0; i < draft.Members.Length; i++)
        {
            var member = draft.Members[i]; var config = configs[i];
            // A current version directory must be exactly the versions root joined with its
            // package hash.
            Require(config.Current.Directory == Path.Combine(draft.VersionsRoot, config.Current.PackageSha256),
                    "package_inventory_version_directory");
            // An archive must not be a protected path or lie in a version or source directory. It
            // also must not start with a protected path plus "." or "-", such as a protected file
            // name followed by ".old".
            Require(!protected_.Contains(member.PackagePath) &&
                    !expectedDirectories.Any(d => Inside(member.PackagePath, d)) &&
                    !sources.Any(d => Inside(member.PackagePath, d)) &&
                    !protected_.Any(p => member.PackagePath.StartsWith(p + ".",
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
                        member.PackagePath.StartsWith(p + "-",
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)),
                    "package_inventory_archive_alias");
            // Several members may share one archive path only when they record the same package
            // hash; the first hash seen wins the comparison.
            Require(!archives.TryGetValue(member.PackagePath, out var previous) ||
                    previous == config.Current.PackageSha256, "package_inventory_archive_conflict");
            archives[member.PackagePath] = config.Current.PackageSha256;
        }
        // Since a directory is root plus hash, each group shares one package. Sorting by directory
        // makes the output order stable.
        return Enumerable.Range(0, configs.Count).GroupBy(i => configs[i].Current.Directory,
            InstallationProfileCatalogStore.Paths).OrderBy(g => g.Key,
            InstallationProfileCatalogStore.Paths).Select(group =>
        {
            var first = group.First(); var package = configs[first].Current.PackageSha256;
            var publisher = draft.Members[first].PublisherSha256;
            // Every member of a package group must name the same publisher hash as the first one.
            Require(group.All(i => draft.Members[i].PublisherSha256 == publisher), "package_inventory_publisher_conflict");
            // Archive paths are deduplicated and sorted; profiles are sorted by path.
            return new InventoryPackagePlan(package, group.Key, publisher, [.. group.Select(i => draft.Members[i].PackagePath).Distinct(
                InstallationProfileCatalogStore.Paths).Order(InstallationProfileCatalogStore.Paths)],
                [.. group.Select(i => new InventoryPackageProfile(draft.Members[i].ProfilePath, profiles[i].Scope,
                    configs[i].Current.Version, configs[i].Current.Sequence, configs[i].Context.PolicySha256))
                    .OrderBy(p => p.ProfilePath, InstallationProfileCatalogStore.Paths)]);
        }).ToArray();
    }
    internal static string[] Directories(string directory, IReadOnlyList<PackageInventoryFile> inventory)
    {
        // An inventory must list between 1 and 256 files.
        Require(inventory.Count is > 0 and <= 256,
                "package_inventory_files");
        // GetFullPath resolves "..", so an entry like "../x" gives a parent outside the directory
        // and fails the next check.
        var values = inventory.Select(f => Path.GetDirectoryName(Path.GetFullPath(Path.Combine(directory, f.Path.Replace('/',
                     Path.DirectorySeparatorChar))))).ToArray();
        Require(values.All(d => Inside(d, directory)), "package_inventory_file_path");
        // The package directory itself is added before ancestor planning, and any planned
        // directory outside it is dropped.
        return [.. NativeDirectoryLease.PlanAncestors([.. values.Append(directory).Distinct(InstallationProfileCatalogStore.Paths)])
            .Where(d => Inside(d, directory))];
    }
    internal static void RequireExecutables(IReadOnlyList<PackageInventoryFile> inventory)
    {
        Require(Executables.All(path => inventory.Any(file => file.Path == path)), "package_inventory_executables");
    }
    internal static void DirectoryAcl(string expectedOwner, string actualOwner, bool canonical,
                                     IReadOnlyList<CollectorDirectoryAclRule> rules)
    {
        var allowed = UserPrivateDirectory.RulesFor(expectedOwner).Select(r => r.Sid).ToHashSet(StringComparer.Ordinal);
        // The owner must match, the ACL must be canonical and hold 1 to 3 rules. One rule must be
        // for the owner, SIDs may not repeat, and each SID must come from RulesFor(expectedOwner).
        // Each rule must allow full control with child inheritance and no propagation flags.
        Require(actualOwner == expectedOwner && canonical && rules.Count is > 0 and <= 3 &&
                rules.Any(r => r.Sid == expectedOwner) &&
                rules.Select(r => r.Sid).Distinct(StringComparer.Ordinal).Count() == rules.Count &&
                rules.All(r => allowed.Contains(r.Sid) && r.Allow && r.Rights == WindowsPrivateDirectory.FullControlMask &&
                    r.Inheritance == WindowsPrivateDirectory.ChildInheritanceMask && r.Propagation == 0),
                "package_inventory_directory_owner_acl");
    }
}
