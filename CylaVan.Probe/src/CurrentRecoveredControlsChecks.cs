/*
 * Runs component-level checks of NativeRecoveredControlFrame against a control-removal fixture,
 * with no broker and no cleanup. It first feeds tampered copies of the deserialized document to
 * ShapeCore and expects rejections. It then moves every path under a fresh temp directory, creates
 * empty holder files for the rows ShapeCore returns, and has NamespaceCore compare real directory
 * listings with the document while files are added, removed, retyped or linked. Every passing
 * check appends its label to one shared list, which is returned in the final status object; the
 * first failure throws with that label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Installer;

/// <summary>Component-level residue-partition holder checks; no broker and no cleanup mutation.</summary>
internal static class CurrentRecoveredControlsChecks
{
    /// <summary>
    /// Returns an anonymous status object whose Checks list holds, in run order, the label of every
    /// check that passed.
    /// </summary>
    internal static object Run()
    {
        // Shared by the local functions True and Throws, so label order records the order in which
        // the checks ran.
        var checks = new List<string>();
        // The callback receives the fixture as raw JSON; every case below derives from that one
        // deserialized document.
        PackagePhaseControlChecks.Run((raw, observed) =>
        {
            var original = JsonSerializer.Deserialize<ControlRemovalIntents>(raw)!;
            // For this fixture ShapeCore yields 12 holder rows, so none is produced for the
            // completed archive.
            True(NativeRecoveredControlFrame.ShapeCore(original).Length == 12,
                "eight candidates and four deferred originals require real holders; completed archive gets no invented holder");
            True(original.Deferred.Any(r => r.Role == "UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP") &&
                 original.Deferred.Any(r => r.Role == "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED"),
                "unknown opaque and sidecar entries remain preserved metadata");
            // ExpectedEntriesCore summed over all namespaces must also give 12, matching the
            // holder count from ShapeCore.
            True(original.Namespaces.Sum(n => NativeRecoveredControlFrame.ExpectedEntriesCore(original, n).Length) == 12,
                "only completed archive is subtracted from expected current namespaces");
            // Appending the first candidate again makes a second row with the same control path.
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Candidates = original.Candidates.Append(original.Candidates[0]).ToArray()
            }), "duplicate original control path denied");
            // Each variant changes one authorization or completion field and must be rejected by
            // itself. The label embeds checks.Count, read when the call is made, so the three
            // labels differ.
            foreach (var bad in new[]
            {
                original with { RemovalAuthorization = "GRANTED" },
                original with { UninstallCompletion = "CONFIRMED" },
                original with { CaptureAuthorization = "GRANTED" }
            })
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(bad),
                    "metadata cannot grant control mutation " + checks.Count);
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                CompletedArchives = original.CompletedArchives.Select(r => r with { Role = "REGISTERED_PROFILE" }).ToArray()
            }), "a critical profile cannot be classified as an absent archive");
            // Copies onto every completed archive the scopes of the first candidate that has any;
            // First throws if no candidate has scopes.
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                CompletedArchives = original.CompletedArchives
                    .Select(r => r with { Scopes = original.Candidates.First(a => a.Scopes.Length != 0).Scopes }).ToArray()
            }), "completed archive cannot claim a profile scope");
            var first = original.Namespaces[0];
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Namespaces = original.Namespaces.Append(first).ToArray()
            }), "duplicate original namespace denied");
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Namespaces = original.Namespaces.Select(n => n == first
                    ? n with { Entries = n.Entries.Append(n.Entries[0]).ToArray() } : n).ToArray()
            }), "duplicate namespace member denied");
            // A file name inside the first namespace that no row of the document classifies.
            var unknown = Path.Combine(first.Directory.Path, "not-in-the-observation");
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Namespaces = original.Namespaces.Select(n => n == first
                    ? n with { Entries = n.Entries.Append(unknown).ToArray() } : n).ToArray()
            }), "unclassified namespace entry cannot disappear from the preserved partition");
            // Removes the first candidate's path from every namespace, leaving the candidate
            // without a listed parent entry.
            var missing = original.Candidates[0];
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Namespaces = original.Namespaces.Select(n => n with
                {
                    Entries = n.Entries.Where(p => p != missing.File.Path).ToArray()
                }).ToArray()
            }), "candidate with missing declared parent denied");
            // The cast makes the sum a long, 2,147,483,647 + 2 = 2,147,483,649, just past int
            // range; in int arithmetic this constant expression would not compile.
            Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(original with
            {
                Candidates = original.Candidates.Select((r, i) => i == 0
                    ? r with { File = r.File with { Bytes = (long)int.MaxValue + 2 } }
                    : r).ToArray()
            }), "unbounded original file denied");

            // A GUID in "N" format (32 hex digits) gives each run its own root, so repeated runs
            // do not collide.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-current-control-names-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // Maps each original namespace directory to root/namespace-i by index, using
                // InstallationProfileCatalogStore.Paths as the key comparer.
                var roots = original.Namespaces.Select((n, i) =>
                    (n.Directory.Path, Path.Combine(root, "namespace-" + i)))
                    .ToDictionary(p => p.Path, p => p.Item2, InstallationProfileCatalogStore.Paths);
                // Keeps the file name and swaps the parent for its mapped directory, so an entry
                // in namespace 1 becomes root/namespace-1/name. The lookup throws if the parent is
                // not an original namespace directory.
                string Exact(string source) => Path.Combine(roots[Path.GetDirectoryName(source)!], Path.GetFileName(source));
                InventoryControlFile Move(InventoryControlFile row) => row with { File = row.File with { Path = Exact(row.File.Path) } };
                InventoryControlNamespace Space(InventoryControlNamespace n) => new(
                    n.Directory with { Path = roots[n.Directory.Path] }, n.Entries.Select(Exact).ToArray());
                // Rebuilds the document so that every row and namespace entry points into the temp
                // tree; the original's paths are never touched on disk.
                var document = original with
                {
                    Candidates = original.Candidates.Select(Move).ToArray(),
                    Deferred = original.Deferred.Select(Move).ToArray(),
                    CompletedArchives = original.CompletedArchives.Select(Move).ToArray(),
                    Namespaces = original.Namespaces.Select(Space).ToArray()
                };
                // Directories must exist before the holders can be written into them.
                foreach (var directory in document.Namespaces) Directory.CreateDirectory(directory.Directory.Path);
                // Preallocated exact holders represent the recovered current partition.
                foreach (var row in NativeRecoveredControlFrame.ShapeCore(document)) File.WriteAllBytes(row.File.Path, Array.Empty<byte>());
                // Each namespace must pass against the fresh holders; any throw here ends the run.
                foreach (var directory in document.Namespaces) NativeRecoveredControlFrame.NamespaceCore(document, directory);
                // Archives were never written because they are missing from ShapeCore's rows, so
                // each must still be absent.
                True(document.CompletedArchives.All(r => !File.Exists(r.File.Path)),
                    "actual directory enumeration accepts exactly current names while archive absent; metadata only, no NTFS identity proof");

                var ns0 = document.Namespaces[0];
                // An extra file in the first namespace must make NamespaceCore throw; it is
                // deleted afterwards so later cases start from a matching directory.
                var unexpected = Path.Combine(ns0.Directory.Path, "foreign");
                File.WriteAllBytes(unexpected, Array.Empty<byte>());
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.NamespaceCore(document, ns0),
                    "extra actual control file denied before mutation");
                File.Delete(unexpected);
                // Takes the first expected entry of that namespace; deleting it must also be
                // rejected.
                var retained = NativeRecoveredControlFrame.ExpectedEntriesCore(document, ns0)[0];
                File.Delete(retained);
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.NamespaceCore(document, ns0),
                    "missing original control cannot acquire an invented holder");
                File.WriteAllBytes(retained, Array.Empty<byte>());
                File.Delete(retained);
                // The same name now exists as a directory instead of a file.
                Directory.CreateDirectory(retained);
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.NamespaceCore(document, ns0),
                    "file replaced by directory denied");
                // Non-recursive delete, then the empty file is restored, returning the namespace
                // to its matching state.
                Directory.Delete(retained, recursive: false);
                File.WriteAllBytes(retained, Array.Empty<byte>());
                // The symlink case runs only off Windows.
                if (!OperatingSystem.IsWindows())
                {
                    File.Delete(retained);
                    // The link points at namespace 1's directory; File.Delete afterwards removes
                    // the link, not the target.
                    File.CreateSymbolicLink(retained, document.Namespaces[1].Directory.Path);
                    Throws<InvalidDataException>(() => NativeRecoveredControlFrame.NamespaceCore(document, ns0),
                        "reparse entry denied");
                    File.Delete(retained);
                    File.WriteAllBytes(retained, Array.Empty<byte>());
                }
                // Writing a completed archive's path back into its parent namespace must be
                // rejected for that namespace.
                var archive = document.CompletedArchives[0];
                File.WriteAllBytes(archive.File.Path, Array.Empty<byte>());
                var archiveNs = document.Namespaces.Single(n => n.Directory.Path == Path.GetDirectoryName(archive.File.Path)!);
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.NamespaceCore(document, archiveNs),
                    "completed archive reappearance denied");
                File.Delete(archive.File.Path);

                var child = Path.Combine(ns0.Directory.Path, "preserved-child");
                Directory.CreateDirectory(child);
                var unknownFile = Path.Combine(child, "unknown-file");
                File.WriteAllText(unknownFile, "preserve");
                // The child directory is declared as preserved and added to the first namespace's
                // entries; the identity strings are placeholder labels for this fixture.
                var childDocument = document with
                {
                    PreservedChildren = new[] { new InventoryControlChildDirectory(
                        new InventoryControlDirectoryIdentity(child, "SYNTHETIC_VOLUME", "SYNTHETIC_CHILD_ID"),
                        "CHILD_DIRECTORY_NOT_RECURSED_NO_CLEANUP_MEMBERSHIP") },
                    Namespaces = document.Namespaces.Select(n => n == ns0
                        ? n with { Entries = n.Entries.Append(child).ToArray() } : n).ToArray()
                };
                // Neither call may throw, and the file inside the child must keep its exact
                // content.
                NativeRecoveredControlFrame.ShapeCore(childDocument);
                NativeRecoveredControlFrame.NamespaceCore(childDocument, childDocument.Namespaces[0]);
                True(File.ReadAllText(unknownFile) == "preserve", "known child directory remains nonrecursive and its unknown contents preserved");
                // Changing only the preserved child's status must be rejected.
                Throws<InvalidDataException>(() => NativeRecoveredControlFrame.ShapeCore(childDocument with
                {
                    PreservedChildren = new[] { childDocument.PreservedChildren[0] with { Status = "DELETE_RECURSIVELY" } }
                }), "child directory cannot become recursive cleanup permission");
            }
            finally { Directory.Delete(root, recursive: true); }
        });

        // Off Windows, each Windows entry point is called with null arguments and must throw
        // PlatformNotSupportedException. An exception of any other type propagates out of Run, and
        // a call that returns leaves denied false, so True throws.
        if (!OperatingSystem.IsWindows())
            foreach (Action call in new Action[]
            {
                () => NativeRecoveredControlFrame.OpenWindows(null!, null!, null!),
                () => InstallationUninstallCurrentRecoveredControls.InspectWindows(null!, null!, null!),
                () => InstallationUninstallRecoveredVerification.VerifyHeldWindows(null!, null!, null!)
            })
            {
                bool denied = false;
                try { call(); } catch (PlatformNotSupportedException) { denied = true; }
                True(denied, "actual native control frame denies Linux before source or path access " + checks.Count);
            }
        // Returned only after every check passed; the text fields are fixed and do not depend on
        // the results.
        return new
        {
            Status = "CURRENT_RECOVERED_CONTROL_PARTITION_COMPONENT_PASS",
            Checks = checks,
            Source = "ACTUAL_TEMPORARY_FILES_NAMES_AND_TYPES_ONLY",
            WindowsNative = "IMPLEMENTED_WINDOWS_NOT_RUN", Product = "NOT_ADMITTED", Removal = "NOT_IMPLEMENTED", Admission = "NOT_RUN"
        };

        // Throws with the label when the condition fails; otherwise records the label as passed.
        void True(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only if the action throws T or a subclass. A normal return throws with the label,
        // and any other exception type propagates unchanged.
        void Throws<T>(Action action, string label) where T : Exception
        {
            try { action(); }
            catch (T) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
}
