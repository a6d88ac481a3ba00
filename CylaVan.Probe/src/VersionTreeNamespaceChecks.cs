/// <summary>
/// Self-test that builds a throwaway directory tree under the system temp folder and exercises
/// VersionTreeNamespace.Capture and RequireSame against it. It captures a small known tree, then
/// mutates it step by step, expecting each change of names, sizes or entry types to be rejected,
/// and restores the tree before the next step. It then probes the entry, byte and depth budgets
/// and, off Windows, symbolic links and an oversized sparse file. Check and CheckThrows add each
/// passed label to one list, and any failure throws with the label and ends the run. The whole temp
/// root is deleted on exit.
/// </summary>
internal static class VersionTreeNamespaceChecks
{
    internal static object Run()
    {
        var checks = new System.Collections.Generic.List<string>();
        // A fresh GUID suffix keeps separate runs from sharing a root.
        string actualRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralbevia-other-tree-" + System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(actualRoot);
        try
        {
            string targetRoot = System.IO.Path.Combine(actualRoot, "opaque-version");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetRoot, "empty/nested"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetRoot, "bin"));
            string file = System.IO.Path.Combine(targetRoot, "bin/payload");
            System.IO.File.WriteAllText(file, "SYNTHETIC");
            // The tree holds root, empty, empty/nested, bin and bin/payload, where payload holds 9
            // ASCII bytes.
            var capturedTree = CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes);
            // 5 entries are 4 directories plus one file; FileBytes 9 is the length of the text
            // written above.
            Check(capturedTree.Entries == 5 && capturedTree.Directories.Length == 4 && capturedTree.FileBytes == 9, "actual nested unknown tree includes root, empty directories and file sizes", checks);
            Check(System.Linq.Enumerable.Any(capturedTree.Directories, d => d.Path == System.IO.Path.Combine(targetRoot, "empty/nested") && d.Entries.Length == 0), "actual empty leaf directory is explicitly represented", checks);
            CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree);
            Check(true, "unchanged actual tree passes exact namespace readback", checks);
            // Passes only if the captured directory paths already appear in the order produced by
            // the InstallationProfileCatalogStore.Paths comparer.
            Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(capturedTree.Directories, d => d.Path), System.Linq.Enumerable.Order(System.Linq.Enumerable.Select(capturedTree.Directories, d => d.Path), CylaVan.Installer.InstallationProfileCatalogStore.Paths)), "namespace directory order deterministic", checks);
            // Serializing before and after a second RequireSame and getting equal strings shows
            // that readback leaves the captured object unchanged.
            string evidenceBefore = System.Text.Json.JsonSerializer.Serialize(capturedTree);
            CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree);
            Check(evidenceBefore == System.Text.Json.JsonSerializer.Serialize(capturedTree), "readback does not mutate captured evidence", checks);

            // Each mutation below is undone before the next one, so every expected throw comes
            // from a single difference.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetRoot, "new-empty"));
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree), "version_tree_namespace_changed", "new empty directory invalidates namespace even with identical files", checks);
            System.IO.Directory.Delete(System.IO.Path.Combine(targetRoot, "new-empty"));
            System.IO.Directory.Delete(System.IO.Path.Combine(targetRoot, "empty/nested"));
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree), "version_tree_namespace_changed", "removed empty directory invalidates namespace", checks);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetRoot, "empty/nested"));
            // The new text is 14 bytes against the captured 9.
            System.IO.File.WriteAllText(file, "DIFFERENT SIZE");
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree), "version_tree_namespace_changed", "changed file size invalidates namespace", checks);
            System.IO.File.WriteAllText(file, "SYNTHETIC");
            // After restoring, 9 different bytes are written, so the name and size match the
            // capture.
            System.IO.File.WriteAllText(file, "OTHERDATA");
            CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree);
            // Acceptance shows that content is not part of this comparison, only names, types and
            // sizes.
            Check(true, "same-length replacement passes shape only; native held hash verification remains required", checks);
            System.IO.File.WriteAllText(file, "SYNTHETIC");
            // The size is unchanged but the name differs.
            System.IO.File.Move(file, file + "-renamed");
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree), "version_tree_namespace_changed", "same-size renamed file invalidates namespace", checks);
            System.IO.File.Move(file + "-renamed", file);
            System.IO.File.Delete(file);
            // The same path now holds a directory instead of a file.
            System.IO.Directory.CreateDirectory(file);
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.RequireSame(capturedTree), "version_tree_namespace_changed", "file replaced with directory invalidates type and namespace", checks);
            System.IO.Directory.Delete(file);
            System.IO.File.WriteAllText(file, "SYNTHETIC");

            // A budget of 4 is one below the 5 entries counted above, so it trips only if the root
            // and empty directories are counted.
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, 4, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_entries", "entry budget counts empty directories and root", checks);
            // 8 bytes is one below the 9-byte payload.
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, 8L), "version_tree_bytes", "total byte budget enforced before native file reads", checks);
            // Out-of-range budgets, whether zero, negative or above the maxima, must raise
            // version_tree_budget rather than yield a trimmed tree.
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, 0, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_budget", "zero entry budget cannot silently return partial tree", checks);
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries + 1, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_budget", "caller cannot widen maximum entry budget", checks);
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, -1L), "version_tree_budget", "negative byte budget refused", checks);
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes + 1), "version_tree_budget", "caller cannot widen total byte budget", checks);
            string rootOnly = System.IO.Path.Combine(actualRoot, "empty");
            System.IO.Directory.CreateDirectory(rootOnly);
            // A root with no children is one entry and zero bytes, so budgets of exactly 1 and 0
            // must succeed.
            var emptyTree = CylaVan.Installer.VersionTreeNamespace.Capture(rootOnly, 1, 0L);
            Check(emptyTree.Entries == 1 && System.Linq.Enumerable.Single(emptyTree.Directories).Entries.Length == 0 && emptyTree.FileBytes == 0, "root-only empty tree fits exact one-entry zero-byte budget", checks);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(rootOnly, "empty-file"), System.ReadOnlySpan<byte>.Empty);
            // An empty file adds an entry but no bytes: 2 entries, still 0 bytes.
            Check(CylaVan.Installer.VersionTreeNamespace.Capture(rootOnly, 2, 0L).Entries == 2, "empty regular file is included with zero bytes", checks);

            string wide = System.IO.Path.Combine(actualRoot, "many");
            System.IO.Directory.CreateDirectory(wide);
            // 4095 empty files plus the root make 4096 entries in one flat directory.
            for (int i = 0; i < 4095; i++)
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(wide, "f" + i.ToString()), System.ReadOnlySpan<byte>.Empty);
            Check(CylaVan.Installer.VersionTreeNamespace.Capture(wide, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes).Entries == 4096, "exact global 4096-entry boundary accepted without recursion", checks);
            // One more file makes 4097; both checks pass only if 4096 is accepted and 4097 refused
            // under MaximumEntries.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(wide, "overflow"), System.ReadOnlySpan<byte>.Empty);
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(wide, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_entries", "4097th actual entry refused without partial evidence", checks);

            string deep = System.IO.Path.Combine(actualRoot, "deep");
            System.IO.Directory.CreateDirectory(deep);
            string deepAtBoundary = deep;
            // Builds MaximumDepth nested d directories under deep, with deepAtBoundary ending at
            // the innermost one.
            for (int i = 0; i < CylaVan.Installer.VersionTreeNamespace.MaximumDepth; i++)
                deepAtBoundary = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(deepAtBoundary, "d")).FullName;
            // 100 directories means deep itself plus the nested levels, which holds when
            // MaximumDepth is 99.
            Check(CylaVan.Installer.VersionTreeNamespace.Capture(deep, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes).Directories.Length == 100, "99 nested directory levels captured iteratively including empty leaf", checks);
            // One level deeper must raise version_tree_depth; it is removed afterwards so deep
            // returns to the boundary.
            string depthProbe = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(deepAtBoundary, "d")).FullName;
            CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(deep, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_depth", "100th nested level refused including empty directories", checks);
            System.IO.Directory.Delete(depthProbe);
            // The link, sparse-file and platform checks run only off Windows.
            if (!System.OperatingSystem.IsWindows())
            {
                string symlink = System.IO.Path.Combine(targetRoot, "link");
                // The child link points at actualRoot, an ancestor of targetRoot, so it forms a
                // cycle inside the captured tree.
                System.IO.Directory.CreateSymbolicLink(symlink, actualRoot);
                // Each link is deleted in finally so that later captures see the plain tree again.
                try { CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(targetRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_reparse", "actual child directory symlink refused before traversal", checks); }
                finally { System.IO.Directory.Delete(symlink); }
                string linkedRoot = System.IO.Path.Combine(actualRoot, "linked-root");
                System.IO.Directory.CreateSymbolicLink(linkedRoot, targetRoot);
                try { CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(linkedRoot, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_reparse", "actual reparse root refused before traversal", checks); }
                finally { System.IO.Directory.Delete(linkedRoot); }
                string linkedParent = System.IO.Path.Combine(actualRoot, "linked-parent");
                System.IO.Directory.CreateSymbolicLink(linkedParent, actualRoot);
                // Here only the ancestor linked-parent is a link; opaque-version reached through
                // it is an ordinary directory.
                try { CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(System.IO.Path.Combine(linkedParent, "opaque-version"), CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_reparse", "actual reparse ancestor refused before traversal", checks); }
                finally { System.IO.Directory.Delete(linkedParent); }
                string sparse = System.IO.Path.Combine(rootOnly, "sparse");
                using (var fs = new System.IO.FileStream(sparse, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    // The length is one byte past MaximumFileBytes; the label expects the size
                    // alone to trigger version_tree_bytes.
                    fs.SetLength(CylaVan.Installer.VersionTreeNamespace.MaximumFileBytes + 1);
                    CheckThrows(() => CylaVan.Installer.VersionTreeNamespace.Capture(rootOnly, CylaVan.Installer.VersionTreeNamespace.MaximumEntries, CylaVan.Installer.VersionTreeNamespace.MaximumTreeBytes), "version_tree_bytes", "actual sparse file above one GiB refused without hashing content", checks);
                    bool linuxRootUnsupported = false;
                    // Off Windows, OpenWindows must throw PlatformNotSupportedException; a normal
                    // return leaves the flag false and fails the check, and any other exception
                    // ends the run.
                    try { CylaVan.Installer.NativeUninstallPackageInventory.OpenWindows(null); }
                    catch (System.PlatformNotSupportedException) { linuxRootUnsupported = true; }
                    Check(linuxRootUnsupported, "native other-tree factory has no Linux success fallback", checks);
                }
            }
            // Confirms that captures and refusals left the payload text and the nested directory
            // as they were restored.
            Check(System.IO.File.ReadAllText(file) == "SYNTHETIC" && System.IO.Directory.Exists(System.IO.Path.Combine(targetRoot, "empty/nested")), "capture and refusal preserve actual files and directories", checks);
            // The status strings are returned as written; only checks reflects work done in this
            // run.
            return new
            {
                checks,
                tree = "ACTUAL_SYNTHETIC_TREE",
                probe = "SHAPE_ONLY_NOT_NATIVE_ID_OR_HASH",
                retryDelay = "NOT_RUN",
                identity = "NOT_RUN",
                outcome = "NOT_RUN",
                evidence = "NOT_PROVEN",
                uninstall = "NOT_GRANTED",
                destructiveCleanup = "NOT_RUN"
            };
        }
        finally
        {
            // The recursive delete removes everything created under the temp root, including after
            // a failed check.
            System.IO.Directory.Delete(actualRoot, true);
        }
    }
    /// <summary>
    /// Records the label on success and otherwise throws an Exception carrying the label.
    /// </summary>
    private static void Check(bool ok, string label, System.Collections.Generic.List<string> checks)
    {
        if (!ok) throw new System.Exception(label);
        checks.Add(label);
    }
    /// <summary>
    /// Passes only for an InvalidDataException whose message equals code exactly; other exceptions
    /// propagate, and a normal return fails with the label.
    /// </summary>
    private static void CheckThrows(System.Action action, string code, string label, System.Collections.Generic.List<string> checks)
    {
        try { action(); }
        catch (System.IO.InvalidDataException ex) when (ex.Message == code) { checks.Add(label); return; }
        throw new System.Exception(label);
    }
}
