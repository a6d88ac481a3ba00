/*
 * Tests the shape and namespace checks for a current package and a preserved version tree after
 * recovery, using a temporary directory tree on disk. Inside the package fixture callback it
 * builds a current package with a UI subdirectory, an old version tree holding one 3-byte file,
 * and symbolic records for each, then confirms that both the symbolic graph and the live namespace
 * are accepted. Each rejected case changes one field or one thing on disk and restores it
 * afterward, because the final case reruns the accepted checks on the restored tree. Off Windows
 * the native entry points must refuse, and reflection confirms the frame type has no public
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CylaVan.Installer;

internal static class CurrentRecoveredPackageChecks
{
    /// <summary>
    /// Passes only on InvalidDataException. A normal return throws, and other exception types
    /// escape uncaught.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        void Deny(Action action, string label)
        {
            try { action(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // The whole tree lives under one GUID-named temp root, which the finally block deletes
        // recursively.
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-current-package-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            PackageIntentChecks.Run((_, seed) =>
            {
                string current = Path.Combine(root, "current");
                string ui = Path.Combine(current, "UI");
                string other = Path.Combine(root, "old");
                string preserved = Path.Combine(other, "opaque");
                Directory.CreateDirectory(ui);
                Directory.CreateDirectory(other);
                // The preserved file really is written with 3 bytes, so the recorded length of 3
                // matches the disk.
                File.WriteAllBytes(preserved, new byte[] { 1, 2, 3 });
                // UI.exe and current.zip exist only in these records and never on disk, which is
                // what leaves the selected namespace empty for the first NamespaceCore call.
                InventoryPackageObservation package = seed.CurrentPackages[0] with {
                    Directory = current, Directories = new[] {
                        SymbolicDirectory(current), SymbolicDirectory(ui) },
                    Files = new[] { SymbolicFile(Path.Combine(ui, "UI.exe"), 3) },
                    Archives = new[] { SymbolicFile(Path.Combine(root, "current.zip"), 3) },
                    ArchiveDirectories = new[] { SymbolicDirectory(root) } };
                // The snapshot of the preserved tree is taken at the namespace maximums (4096
                // entries, 2 GiB). Later checks compare the tree against this snapshot.
                VersionTreeSnapshot namespaceSnapshot = VersionTreeNamespace.Capture(other,
                    VersionTreeNamespace.MaximumEntries, VersionTreeNamespace.MaximumTreeBytes);
                // The tree's Namespaces come from the real snapshot, so the symbolic record and
                // the disk describe the same tree.
                InventoryOtherVersionTree tree = seed.OtherVersionTrees[0] with {
                    Root = other, Directories = new[] { SymbolicDirectory(other) },
                    Files = new[] { SymbolicFile(preserved, 3) },
                    Namespaces = namespaceSnapshot.Directories };
                UninstallPackageInventoryObservation graph = seed with {
                    CurrentPackages = new[] { package },
                    OtherVersionDirectories = new[] { other },
                    OtherVersionTrees = new[] { tree } };
                // ShapeCore checks only the records, while NamespaceCore checks the disk under the
                // current package.
                CylaVan.Installer.NativeRecoveredPackageFrame.ShapeCore(graph);
                CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package);
                checks.Add("complete symbolic graph and actual empty selected namespace accepted without native proof");
                // Each variant breaks one membership rule: no directories, the current root
                // missing, a duplicate directory, a directory or file outside the package, the
                // archive moved inside the package, no archive directory, or a duplicated file.
                InventoryPackageObservation[] incomplete = {
                    package with { Directories = Array.Empty<InventoryPackageDirectory>() },
                    package with { Directories = new[] { SymbolicDirectory(ui) } },
                    package with { Directories = new[] { SymbolicDirectory(current), SymbolicDirectory(ui), SymbolicDirectory(ui) } },
                    package with { Directories = new[] { SymbolicDirectory(current),
                        SymbolicDirectory(Path.Combine(root, "foreign")) } },
                    package with { Files = new[] { SymbolicFile(Path.Combine(root, "foreign.exe"), 1) } },
                    package with { Archives = new[] { SymbolicFile(Path.Combine(current, "current.zip"), 1) } },
                    package with { ArchiveDirectories = Array.Empty<InventoryPackageDirectory>() },
                    package with { Files = new[] { package.Files[0], package.Files[0] } } };
                foreach (InventoryPackageObservation bad in incomplete)
                {
                    // checks.Count grows with each passing case, so every label is distinct.
                    Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.ShapeCore(graph with {
                        CurrentPackages = new[] { bad } }),
                        "incomplete foreign or duplicate package membership denied " + checks.Count);
                }
                // The tree variants drop directories, namespaces or files, change the recorded
                // length from 3 to 4, duplicate the root directory, or swap in a file outside the
                // tree.
                InventoryOtherVersionTree[] incompleteTrees = {
                    tree with { Directories = Array.Empty<InventoryPackageDirectory>() },
                    tree with { Namespaces = Array.Empty<VersionTreeDirectory>() },
                    tree with { Files = Array.Empty<InventoryDataFile>() },
                    tree with { Files = new[] { tree.Files[0] with { Bytes = 4 } } },
                    tree with { Directories = new[] { SymbolicDirectory(other), SymbolicDirectory(other) } },
                    tree with { Files = new[] { SymbolicFile(Path.Combine(root, "foreign"), 3) } }};
                foreach (InventoryOtherVersionTree bad in incompleteTrees)
                {
                    Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.ShapeCore(graph with {
                        OtherVersionTrees = new[] { bad } }),
                        "incomplete foreign or changed preserved membership denied " + checks.Count);
                }
                Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.ShapeCore(graph with {
                    OtherVersionDirectories = Array.Empty<string>() }), "missing preserved root denied");
                // Each selected original is created for one check and deleted before the next, so
                // only one reappears at a time.
                string[] selected = { package.Files[0].Path, package.Archives[0].Path };
                foreach (string path in selected)
                {
                    File.WriteAllBytes(path, new byte[] { 1 });
                    Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package),
                        "selected original reappeared denied " + checks.Count);
                    File.Delete(path);
                }
                // An extra child directory under UI, and then UI replaced by a plain file, must
                // each fail, and each change is undone before moving on.
                string unknown = Path.Combine(ui, "unknown");
                Directory.CreateDirectory(unknown);
                Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package),
                    "foreign current child directory denied");
                Directory.Delete(unknown);
                Directory.Delete(ui);
                File.WriteAllText(ui, "wrong type");
                Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package),
                    "current child directory replaced by file denied");
                File.Delete(ui);
                Directory.CreateDirectory(ui);
                // RequireSame compares the live preserved tree with the snapshot. A 4-byte rewrite
                // and an added file must both fail, and the original 3 bytes are written back in
                // between.
                File.WriteAllBytes(preserved, new byte[] { 1, 2, 3, 4 });
                Deny(() => VersionTreeNamespace.RequireSame(namespaceSnapshot),
                    "changed actual preserved file length denied");
                File.WriteAllBytes(preserved, new byte[] { 1, 2, 3 });
                File.WriteAllText(Path.Combine(other, "foreign"), "x");
                Deny(() => VersionTreeNamespace.RequireSame(namespaceSnapshot),
                    "foreign actual preserved tree file denied");
                File.Delete(Path.Combine(other, "foreign"));
                // On non-Windows hosts only, UI becomes a symbolic link to the preserved tree and
                // must be rejected, then it is recreated as a plain directory.
                if (!OperatingSystem.IsWindows())
                {
                    Directory.Delete(ui);
                    Directory.CreateSymbolicLink(ui, other);
                    Deny(() => CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package),
                        "reparse current directory denied");
                    Directory.Delete(ui);
                    Directory.CreateDirectory(ui);
                }
                // Rerunning both checks on the restored tree confirms that every earlier change
                // was undone and that the rejections came from those changes.
                CylaVan.Installer.NativeRecoveredPackageFrame.NamespaceCore(package);
                VersionTreeNamespace.RequireSame(namespaceSnapshot);
                checks.Add("restored namespace passes shape checks without inventing native identities");
            });
        }
        finally { Directory.Delete(root, true); }
        // Off Windows, each native entry point must throw PlatformNotSupportedException even when
        // given null arguments.
        if (!OperatingSystem.IsWindows())
        {
            foreach (Action nativeCall in new Action[]
            {
                () => CylaVan.Installer.NativeRecoveredPackageFrame.OpenWindows(null!, null!, null!, null!),
                () => CylaVan.Installer.InstallationUninstallCurrentRecoveredPackages.InspectWindows(null!, null!, null!, null!)
            })
            {
                bool denied = false;
                try { nativeCall(); }
                catch (PlatformNotSupportedException) { denied = true; }
                string label = "actual native package resource rejects Linux before inputs " + checks.Count;
                checks.Add(denied
                    ? label
                    : throw new Exception(label));
            }
        }
        // GetConstructors without binding flags lists only public instance constructors, so a
        // count of zero means there is no public way to build a frame directly.
        checks.Add(typeof(CylaVan.Installer.NativeRecoveredPackageFrame).GetConstructors().Length == 0
            ? "native package frame has no public metadata constructor"
            : throw new Exception("native package frame has no public metadata constructor"));
        return new { Status = "CURRENT_RECOVERED_PACKAGE_SHAPE_COMPONENT_PASS", Checks = checks,
            NativeEvidence = "IMPLEMENTED_WINDOWS_NOT_RUN", AuthoritativeCleanupAdmission = "NOT_ADMITTED",
            CurrentEnvironmentMutation = "NOT_GRANTED", WindowsProof = "NOT_RUN" };
    }
    /// <summary>
    /// Builds a directory record for a path with fixed symbolic volume, ID and owner strings and a
    /// fixed 64-character digest, so only the path distinguishes one record from another.
    /// </summary>
    internal static InventoryPackageDirectory SymbolicDirectory(string path) => new(
        new InventoryControlDirectoryIdentity(path, "SYMBOLIC_VOLUME_NO_NATIVE_PROOF",
            "SYMBOLIC_ID_NO_NATIVE_PROOF"), "SYMBOLIC_OWNER_NO_ACL_PROOF", new string('a', 64));
    /// <summary>
    /// Builds a file record with the given path and length, passing the path again as the last
    /// argument and using the same fixed digest and volume strings.
    /// </summary>
    internal static InventoryDataFile SymbolicFile(string path, long bytes) => new(path, bytes,
        new string('a', 64), "SYMBOLIC_VOLUME_NO_NATIVE_PROOF", path);
}
