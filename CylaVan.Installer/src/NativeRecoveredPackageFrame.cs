/*
 * Checks a recovered uninstall package inventory against the live Windows file system and reports
 * the result. InspectWindows opens a frame, which opens the publisher inputs and validates the
 * inventory's shape with ShapeCore. It then leases every current package directory, archive
 * directory and preserved tree directory, and opens every preserved file. RequireCurrentWindows
 * then re-checks all of these against the inventory. Every handle goes into one owned list, and
 * Dispose releases that list in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Windows;
namespace CylaVan.Installer;
/// <summary>Holds the current package directories and preserved version trees open while they are checked against the recovered inventory.</summary>
internal sealed class NativeRecoveredPackageFrame:IDisposable
{
    private readonly NativeRecoveredPublisherInputs publishers;
    private readonly InstallationUninstallRequest request;
    private readonly UninstallPackageInventoryObservation original;
    /// <summary>
    /// The request pin passed in when the frame was opened; ObserveWindows echoes it in the
    /// observation.
    /// </summary>
    private readonly string pin;
    /// <summary>
    /// Taken from the fourth item of the publishers' package material and reported as-is by
    /// ObserveWindows.
    /// </summary>
    private readonly bool renewed;
    private bool disposed;
    /// <summary>
    /// Publishers are added first, then leases and files in acquisition order, so the reverse walk
    /// in Dispose releases publishers last.
    /// </summary>
    private readonly List<IDisposable> owned=[];
    private readonly List<(InventoryPackageDirectory Expected,NativeDirectoryLease Lease)> directories=[];
    private readonly List<(InventoryDataFile Expected,NativeInventoryFile File)> files=[];
    private NativeRecoveredPackageFrame(NativeRecoveredPublisherInputs publishers,
        InstallationUninstallRequest request,UninstallPackageInventoryObservation original,string pin,bool renewed)
    {
        this.publishers=publishers;this.request=request;this.original=original;this.pin=pin;this.renewed=renewed;
        owned.Add(publishers);
    }
    private static void Require(bool ok,string code) {if(!ok) throw new InvalidDataException(code);}
    /// <summary>
    /// Compares values through their JSON bytes, so sequences must match in element order and in
    /// every serialized field, not just as sets.
    /// </summary>
    private static void Same<T>(T actual,T expected,string code)
        =>Require(JsonSerializer.SerializeToUtf8Bytes(actual).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected)),code);
    /// <summary>Current package graph, preserved roots, and namespaces are exact and bounded.</summary>
    internal static void ShapeCore(UninstallPackageInventoryObservation original)
    {
        // Allows between 1 and 64 current packages and at most 4096 preserved trees; an empty
        // current set is rejected.
        Require(original.CurrentPackages.Length is>0 and<=64&&original.OtherVersionTrees.Length<=4096,
            "current_package_graph_bound");
        // One path set shared by all packages and trees, so a path may appear only once across
        // selected files, archives, preserved directories and preserved files.
        var paths=new HashSet<string>(InstallationProfileCatalogStore.Paths);
        foreach(var package in original.CurrentPackages)
        {
            InstallationProfileCatalogStore.PathValue(package.Directory);
            var dirs=package.Directories.Select(d=>d.Directory.Path).ToArray();
            // The directories must form a closed forest under the package root. The list includes
            // the root, has no duplicates, stays inside the root, and gives each non-root entry a
            // listed parent. For example, with root C:\p, listing C:\p\a\b requires C:\p\a to be
            // listed too.
            Require(dirs is{Length:>0 and<=4096}&&dirs.Contains(package.Directory,InstallationProfileCatalogStore.Paths)&&
                 dirs.Distinct(InstallationProfileCatalogStore.Paths).Count()==dirs.Length&&dirs.All(d=>UninstallPackageInventory.Inside(d,package.Directory)&&
                 (InstallationProfileCatalogStore.Paths.Equals(d,package.Directory)||dirs.Contains(Path.GetDirectoryName(d),InstallationProfileCatalogStore.Paths))),
                "current_package_directory_forest");
            Require(package.Files.Length is>0 and<=256&&package.Archives.Length is>0 and<=64&&
                package.ArchiveDirectories.Length is>0 and<=64,"current_package_file_archive_bound");
            // Each selected file must sit directly in a listed package directory. Each archive
            // must lie outside the package directory and sit directly in one of the package's
            // archive directories.
            Require(package.Files.All(f=>dirs.Contains(Path.GetDirectoryName(f.Path),InstallationProfileCatalogStore.Paths))&&
                package.Archives.All(f=>!UninstallPackageInventory.Inside(f.Path,package.Directory)&&package.ArchiveDirectories.Any(d=>
                    InstallationProfileCatalogStore.Paths.Equals(d.Directory.Path,Path.GetDirectoryName(f.Path)))),
                "current_package_selected_parents");
            foreach(var file in package.Files.Concat(package.Archives))
            {
                InstallationProfileCatalogStore.PathValue(file.Path);
                Require(paths.Add(file.Path),"current_package_selected_unique");
            }
        }
        // Both sides are sorted before comparing, so the preserved root list must equal the tree
        // roots exactly, including any repeats.
        Require(original.OtherVersionDirectories.Order(InstallationProfileCatalogStore.Paths).SequenceEqual(
            original.OtherVersionTrees.Select(t=>t.Root).Order(InstallationProfileCatalogStore.Paths),InstallationProfileCatalogStore.Paths),
            "current_package_exact_preserved_roots");
        int count=0;long bytes=0;
        foreach(var tree in original.OtherVersionTrees)
        {
            // Sorted so the comparison with the namespace paths below does not depend on the order
            // the inventory listed them in.
            var dirs=tree.Directories.Select(d=>d.Directory.Path).Order(InstallationProfileCatalogStore.Paths).ToArray();
            // Each tree is a duplicate-free set under its root that includes the root and has one
            // namespace per directory. The tree must neither contain nor lie inside any current
            // package directory.
            Require(dirs.Length>0&&dirs.Contains(tree.Root,InstallationProfileCatalogStore.Paths)&&
                dirs.Distinct(InstallationProfileCatalogStore.Paths).Count()==dirs.Length&&
                dirs.SequenceEqual(tree.Namespaces.Select(d=>d.Path).Order(InstallationProfileCatalogStore.Paths),InstallationProfileCatalogStore.Paths)&&
                dirs.All(d=>UninstallPackageInventory.Inside(d,tree.Root))&&
                original.CurrentPackages.All(p=>!UninstallPackageInventory.Inside(tree.Root,p.Directory)&&
                    !UninstallPackageInventory.Inside(p.Directory,tree.Root)),"current_package_preserved_directory_forest");
            foreach(var r in dirs) {InstallationProfileCatalogStore.PathValue(r);Require(paths.Add(r),"current_package_preserved_unique");}
            foreach(var f in tree.Files)
            {
                // Each preserved file may be 0 up to MaximumFileBytes bytes; the checked sum
                // throws OverflowException instead of wrapping.
                InstallationProfileCatalogStore.PathValue(f.Path);Require(paths.Add(f.Path)&&f.Bytes>=0&&f.Bytes<=VersionTreeNamespace.MaximumFileBytes,
                    "current_package_preserved_file_bound_unique");checked{bytes+=f.Bytes;}
            }
            foreach(var ns in tree.Namespaces)
            {
                // Rebuilds a namespace's expected listing from its direct child directories,
                // excluding the root, recorded as true with size 0. Its direct child files are
                // added with their byte counts, and everything is sorted by path to match the
                // recorded entries.
                var entries=dirs.Where(d=>!InstallationProfileCatalogStore.Paths.Equals(d,tree.Root)&&
                    InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(d),ns.Path)).Select(d=>new VersionTreeEntry(d,true,0)).Concat(
                    tree.Files.Where(f=>InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(f.Path),ns.Path)).Select(f=>
                    new VersionTreeEntry(f.Path,false,f.Bytes))).OrderBy(e=>e.Path,InstallationProfileCatalogStore.Paths).ToArray();
                Same(ns.Entries,entries,"current_package_preserved_exact_namespace_mapping");
            }
            Require(tree.Files.All(f=>dirs.Contains(Path.GetDirectoryName(f.Path),InstallationProfileCatalogStore.Paths))&&
                dirs.Where(d=>!InstallationProfileCatalogStore.Paths.Equals(d,tree.Root)).All(d=>
                    dirs.Contains(Path.GetDirectoryName(d),InstallationProfileCatalogStore.Paths)),"current_package_preserved_parents");
            // Counts directories plus files per tree, checked against overflow, toward the shared
            // entry budget.
            count=checked(count+dirs.Length+tree.Files.Length);
        }
        // Budgets apply to all preserved trees together, not to each tree on its own.
        Require(count<=VersionTreeNamespace.MaximumEntries&&bytes<=VersionTreeNamespace.MaximumTreeBytes,"current_package_preserved_graph_budget");
    }
    /// <summary>Each current package directory holds only its expected child directories and every selected file is absent.</summary>
    internal static void NamespaceCore(InventoryPackageObservation package)
    {
        var dirs=package.Directories.Select(d=>d.Directory.Path).ToArray();
        // Each package directory may hold only its listed direct children; the root is excluded
        // because it is never a child of another listed directory.
        foreach(var path in dirs) NativeRecoveredDataFrame.NamespaceCore(path,
            [..dirs.Where(d=>!InstallationProfileCatalogStore.Paths.Equals(d,package.Directory)&&
                InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(d),path))],true);
        // Every selected file and archive must be gone from disk.
        foreach(var file in package.Files.Concat(package.Archives)) NativeRecoveredDataFrame.AbsentCore(file.Path);
    }
    internal static NativeRecoveredPackageFrame OpenWindows(string recoveryDirectory,string publisherDirectory,
        string requestPin,string manifestPin)=>OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,null);
    internal static NativeRecoveredPackageFrame OpenResidualWindows(string recoveryDirectory,string publisherDirectory,
        string requestPin,string manifestPin,NativeRecoveredControlJournal journal)
        =>OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,journal);
    private static NativeRecoveredPackageFrame OpenCoreWindows(string recoveryDirectory,string publisherDirectory,
        string requestPin,string manifestPin,NativeRecoveredControlJournal journal)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "current_recovered_packages_requires_native_windows");
        NativeRecoveredPublisherInputs? publishers=null;NativeRecoveredPackageFrame? frame=null;
        try
        {
            // A null journal selects the ordinary publisher open; a journal selects the residual
            // variant.
            publishers=journal==null
                ?NativeRecoveredPublisherInputs.OpenWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin)
                :NativeRecoveredPublisherInputs.OpenResidualWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,journal);
            // The shape is validated before any directory lease or file handle is taken.
            var tuple=publishers.PackageMaterialWindows();var inventory=tuple.Item2.Identity.Packages;ShapeCore(inventory);
            // Clearing publishers hands ownership to the frame, so the catch disposes it once,
            // through frame.Dispose.
            frame=new(publishers,tuple.Item1,inventory,requestPin,tuple.Item4);publishers=null;
            foreach(var directory in inventory.CurrentPackages.SelectMany(p=>p.Directories.Concat(p.ArchiveDirectories))
                .Concat(inventory.OtherVersionTrees.SelectMany(t=>t.Directories)))
            {
                // The lease is added to owned before the pair is recorded, so a later failure
                // still releases it.
                var lease=NativeDirectoryLease.AcquireWindows([directory.Directory.Path]);frame.owned.Add(lease);
                frame.directories.Add((directory,lease));
            }
            foreach(var expected in inventory.OtherVersionTrees.SelectMany(t=>t.Files))
            {
                // A zero-byte expected file is opened with 1 as the size argument, because
                // Math.Max never passes zero.
                var file=NativeInventoryFile.OpenWindows(expected.Path,Math.Max(1,expected.Bytes),false);
                frame.owned.Add(file);frame.files.Add((expected,file));
            }
            // The full check runs once before the frame is returned; if it throws, the catch
            // releases everything opened so far.
            frame.RequireCurrentWindows();return frame;
        }
        catch {frame?.Dispose();publishers?.Dispose();throw;}
    }
    private void RequirePackagesWindows()
    {
        foreach(var owned in directories)
        {
            // For each lease, the lease must still be current and the expected owner must be the
            // request's owner. The lease's observed directory and the owner descriptor hash must
            // also match the recorded values.
            owned.Lease.RequireCurrentWindows();
            Require(owned.Expected.OwnerSid==request.OwnerSid&&owned.Lease.ObserveControlWindows(owned.Expected.Directory.Path)
                ==owned.Expected.Directory&&NativeUninstallPackageInventory.DirectoryOwnerWindows(owned.Expected.Directory.Path,
                request.OwnerSid)==owned.Expected.SecurityDescriptorSha256,"current_package_actual_original_directory_tuple_acl");
        }
        foreach(var owned in files)
        {
            // Each preserved file handle must be current, owned by the request's owner, and
            // observed exactly as recorded.
            owned.File.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(owned.File,request.OwnerSid);
            Require(owned.File.Observation==owned.Expected,"current_package_actual_preserved_file_tuple");
        }
        foreach(var package in original.CurrentPackages) NamespaceCore(package);
        // Each preserved tree is captured fresh within the same budgets and must serialize
        // identically to its recorded namespaces.
        foreach(var tree in original.OtherVersionTrees)Same(VersionTreeNamespace.Capture(tree.Root,VersionTreeNamespace.MaximumEntries,VersionTreeNamespace.MaximumTreeBytes).Directories,
            tree.Namespaces,"current_package_actual_preserved_namespaces");
    }
    internal NativeRecoveredControlFrame ControlFrame=>publishers.ControlFrame;
    internal void RequireCurrentWindows()
    {
        // Packages are checked before and after the publisher inputs, so a change while publishers
        // are verified is caught by the second pass.
        Require(!disposed,"current_package_frame_released");RequirePackagesWindows();publishers.RequireCurrentWindows();RequirePackagesWindows();
    }
    internal CurrentRecoveredPackagesObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // Reports the selected file and archive count, the preserved file count and the directory
        // lease count, with fixed status strings.
        return new("cylavan.current-recovered-packages-observation.v1",pin,
            original.CurrentPackages.Sum(p=>p.Files.Length+p.Archives.Length),files.Count,directories.Count,renewed,
            "ACTUAL_CURRENT_PACKAGE_DIRECTORIES_ABSENCE_AND_PRESERVED_TREES_WITH_INDEPENDENT_PUBLISHERS_IDENTITIES_DATA_CONTROLS",
            "NOT_ADMITTED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
    }
    /// <summary>
    /// Repeat calls do nothing; handles are released newest first.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;for(var i=owned.Count-1;i>=0;i--)owned[i].Dispose();}
}
public static class InstallationUninstallCurrentRecoveredPackages
{
    /// <summary>
    /// Public entry point. The frame is disposed by the using declaration after the observation is
    /// built, and the observation holds no handles.
    /// </summary>
    public static CurrentRecoveredPackagesObservation InspectWindows(string recoveryDirectory,string publisherDirectory,
        string requestPin,string manifestPin)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "current_recovered_packages_requires_native_windows");
        using var frame=NativeRecoveredPackageFrame.OpenWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin);
        return frame.ObserveWindows();
    }
}
/// <summary>
/// Immutable positional record with a protocol tag, request hash, publisher copy count, renewal
/// flag and four status strings.
/// </summary>
public sealed record RecoveredPublisherInputsObservation(string Protocol,string RequestSha256,int PublisherCopies,bool Renewed,
    string Status,string NativeGraphAdmission,string RemovalAuthorization,string UninstallCompletion,
    string CaptureAuthorization);
