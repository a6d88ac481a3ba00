/*
 * Holds native Windows handles on the user-data directories and files recorded by an earlier
 * uninstall inventory, proves nothing changed since, and lends those handles to a caller for the
 * length of a callback. WithWindows and WithRemovalWindows both delegate to WithCoreWindows, which
 * checks the inventory against the context and the removal plan, then leases each source and
 * session directory, opens each file still present and compares directory listings with the
 * recorded ones. The callback receives a summary observation and the Current delegate, which
 * repeats every check over the shared lists of leases, handles, listings and missing paths.
 * Handles are disposed in reverse acquisition order whether the callback returns or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Ralbevia.Updates;
using CylaVan.Windows;
using Ralbevia.Foundation;
namespace CylaVan.Installer;
/// <summary>
/// Summary passed to the callback; WithCoreWindows fills the counts from its held and absent lists
/// and sets the authorization and completion fields to negative values.
/// </summary>
public sealed record ResidualDataRecoveryObservation(
string Protocol,
int PresentOriginalFiles,
int AbsentOriginalFiles,
string Status,
string RemovalAuthorization,
string UninstallCompletion,
string CaptureAuthorization);
/// <summary>
/// Result of ReconcileCore: the inventory split into files still on disk and files gone;
/// WithCoreWindows requires Absent to match the files it found missing itself.
/// </summary>
internal sealed record ResidualDataPartition(
InventoryDataFile[] Present,
InventoryDataFile[] Absent);
internal static partial class NativeResidualDataInventory
{
    /// <summary>
    /// Discards the held file list and narrowed inventory, for callers that only need the
    /// observation and the re-check delegate.
    /// </summary>
    internal static void WithWindows(
        NativeUninstallInventoryContext context,
        UninstallDataInventoryObservation original,
        BatchDataRemovalPlan plan,
        BatchRemovalRecoveryObservation progress,
        Action graphCurrent,
        Action<ResidualDataRecoveryObservation, Action> consume) => WithCoreWindows(
            context,
            original,
            plan,
            progress,
            graphCurrent,
            (observation, current, _, _) => consume(observation, current));
    /// <summary>
    /// Passes the held file handles and the inventory narrowed to present files through to the
    /// callback unchanged.
    /// </summary>
    internal static void WithRemovalWindows(
        NativeUninstallInventoryContext context,
        UninstallDataInventoryObservation original,
        BatchDataRemovalPlan plan,
        BatchRemovalRecoveryObservation progress,
        Action graphCurrent,
        Action<ResidualDataRecoveryObservation, Action, IReadOnlyList<NativeRemovalInventoryFile>, UninstallDataInventoryObservation> consume) => WithCoreWindows(context, original, plan, progress, graphCurrent, consume);
    private static void WithCoreWindows(
        NativeUninstallInventoryContext context,
        UninstallDataInventoryObservation original,
        BatchDataRemovalPlan plan,
        BatchRemovalRecoveryObservation progress,
        Action graphCurrent,
        Action<ResidualDataRecoveryObservation, Action, IReadOnlyList<NativeRemovalInventoryFile>, UninstallDataInventoryObservation> consume)
    {
        if(!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("residual_inventory_requires_native_windows");
        }
        context.RequireCurrent();
        if(!context.IsFenced)
        {
            throw new InvalidDataException("residual_inventory_fences_required");
        }
        // Every recorded file must appear exactly once across plan.Selected and plan.Preserved,
        // compared element by element after an ordinal path sort; inventory {a,b,c} with Selected
        // {a} and Preserved {b,c} passes, Preserved {b} alone fails.
        if(!original.Profiles.SelectMany(p => p.Sessions).SelectMany(s => s.Files).ToArray().OrderBy(f => f.Path, StringComparer.Ordinal).SequenceEqual(
               plan.Selected.Concat(plan.Preserved).OrderBy(f => f.Path, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("residual_inventory_plan_partition");
        }
        // Both identifiers and the ordered sequence of profile scopes must match the request, so
        // an inventory from another installation or uninstall is rejected.
        if(original.InstallationId != context.Request.InstallationId
           || original.UninstallId != context.Request.UninstallId
           || !original.Profiles.Select(p => p.Scope).SequenceEqual(context.Profiles.Select(p => p.Scope)))
        {
            throw new InvalidDataException("residual_inventory_scope");
        }
        // Declared outside the try so the finally block and the local functions Current and
        // LeaseDirectory share them.
        var directories = new List<(string Path, NativeDirectoryLease Lease, bool PrivateAcl)>();
        var files = new List<NativeRemovalInventoryFile>();
        var namespaces = new List<(string Path, string[] Children)>();
        var missingSources = new List<string>();
        var absent = new List<InventoryDataFile>();
        try
        {
            foreach(var profile in original.Profiles)
            {
                graphCurrent();
                string source = UserStorage.SourceDirectoryFor(profile.Scope);
                // The recorded source path must equal the one computed now for the same scope.
                if(source != profile.SourcePath)
                {
                    throw new InvalidDataException("residual_inventory_source_path");
                }
                if(profile.Status == "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION")
                {
                    if(profile.Sessions.Length != 0)
                    {
                        throw new InvalidDataException("residual_inventory_missing_source_sessions");
                    }
                    // Walks upward until some ancestor exists and leases it without an ACL check;
                    // Current later requires the source path itself to stay missing.
                    string ancestor = Path.GetDirectoryName(source)!;
                    while (true)
                    {
                        try
                        {
                            File.GetAttributes(ancestor);
                            break;
                        }
                        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
                        {
                            // Reaching a root, where GetDirectoryName returns null, without
                            // finding an existing ancestor aborts the inventory.
                            ancestor = Path.GetDirectoryName(ancestor) ?? throw new InvalidDataException("residual_inventory_ancestor");
                        }
                    }
                    LeaseDirectory(ancestor, privateAcl: false);
                    missingSources.Add(source);
                    continue;
                }
                if(profile.Status != "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE")
                {
                    throw new InvalidDataException("residual_inventory_original_status");
                }
                LeaseDirectory(source);
                // Sorted with the same comparer BoundedDirectory uses, so the SequenceEqual below
                // compares listings in the same order.
                string[] sessionPaths = profile.Sessions.Select(s => s.Path).Order(InstallationProfileCatalogStore.Paths).ToArray();
                // The source directory may hold at most 256 entries and must contain exactly the
                // recorded session directories, no more and no fewer.
                if(!BoundedDirectory(source, 256)
                    .SequenceEqual(sessionPaths, InstallationProfileCatalogStore.Paths))
                {
                    throw new InvalidDataException("residual_inventory_sessions_changed");
                }
                namespaces.Add((source, sessionPaths));
                foreach(var session in profile.Sessions)
                {
                    // Each session directory is named by its SessionId in invariant culture
                    // directly under the source.
                    if(session.Path != Path.Combine(source, session.SessionId.ToString(CultureInfo.InvariantCulture)))
                    {
                        throw new InvalidDataException("residual_inventory_session_path");
                    }
                    LeaseDirectory(session.Path);
                    var allowed = new List<string>();
                    foreach(var file in session.Files)
                    {
                        // A file must sit directly in its session directory and carry a name
                        // KnownFile accepts.
                        if(Path.GetDirectoryName(file.Path) != session.Path || !InstallationUninstallDataInventory.KnownFile(Path.GetFileName(file.Path)))
                        {
                            throw new InvalidDataException("residual_inventory_file_path");
                        }
                        try
                        {
                            // Only FileNotFoundException marks a file absent; any other error
                            // propagates and aborts the whole inventory.
                            File.GetAttributes(file.Path);
                        }
                        catch(FileNotFoundException)
                        {
                            absent.Add(file);
                            continue;
                        }
                        string name = Path.GetFileName(file.Path);
                        // The size argument below is 16 KiB (16384) for queue-key.dpapi and .tmp
                        // names and 2 GiB (2147483648) otherwise; the last argument is true only
                        // for the two lock files.
                        bool diagnostic = InstallationProfileCatalogStore.Paths.Equals(name, "queue-key.dpapi") || name.EndsWith(".tmp", StringComparison.Ordinal);
                        var held = NativeRemovalInventoryFile.OpenWindows(
                            file.Path,
                            diagnostic ? 16L * 1024L : 1024L * 1024L * 1024L * 2L,
                            context.Request.OwnerSid,
                            new[] { "capture.lock", "uploader.lock" }.Contains(name, InstallationProfileCatalogStore.Paths));
                        // Added before the comparison so the finally block disposes the handle
                        // even when the check throws.
                        files.Add(held);
                        if(held.Inventory.Observation != file)
                        {
                            throw new InvalidDataException("residual_inventory_original_changed");
                        }
                        context.RequireApprovedDataFileWindows(file);
                        allowed.Add(file.Path);
                    }
                    // Absent files are not in this list, so the session listing must lack them
                    // too; recorded [a,b] with b missing requires the listing to be exactly [a].
                    var fileChildren = allowed.Order(InstallationProfileCatalogStore.Paths).ToArray();
                    if (!BoundedDirectory(session.Path, 128)
                        .SequenceEqual(fileChildren, InstallationProfileCatalogStore.Paths))
                    {
                        throw new InvalidDataException("residual_inventory_files_changed");
                    }
                    namespaces.Add((session.Path, fileChildren));
                }
            }
            // ReconcileCore sees only the observations of files actually opened, sorted by ordinal
            // path.
            var partition = ReconcileCore(plan, progress, files.Select(f => f.Inventory.Observation).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray());
            if(!partition.Absent.SequenceEqual(absent.OrderBy(f => f.Path, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("residual_inventory_absence_changed");
            }
            var presentPaths = partition.Present.Select(f => f.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
            // Keeps every profile and session, even ones left empty, but narrows each session's
            // Files to the paths found present.
            var confirmed = original with
            {
                Profiles = original.Profiles.Select(p => p with
                {
                    Sessions = p.Sessions.Select(s => s with
                    {
                        Files = s.Files.Where(f => presentPaths.Contains(f.Path)).ToArray(),
                    }).ToArray(),
                }).ToArray(),
            };
            // Verifies everything once before the callback is allowed to run.
            Current();
            var observation = new ResidualDataRecoveryObservation(
                "cylavan.residual-data-observation.v1",
                files.Count,
                absent.Count,
                "ORIGINAL_RESIDUAL_TUPLES_HELD_ABSENCE_NOT_REMOVAL_PROOF",
                "NOT_GRANTED",
                "NOT_CONFIRMED",
                "NOT_GRANTED");
            // The callback may call Current between its own steps to re-verify the held state.
            consume(observation, Current, files.AsReadOnly(), confirmed);
            // Re-verifies after the callback returns, so changes made during it are still
            // detected.
            Current();
        }
        finally
        {
            // Files are released before directories, each list from last acquired to first.
            for(int index = files.Count - 1;index >= 0;index--)
            {
                files[index].Dispose();
            }
            for(int index = directories.Count - 1;index >= 0;index--)
            {
                directories[index].Lease.Dispose();
            }
        }

        // Each directory is leased before its ACL is validated; both checks repeat in Current.
        void LeaseDirectory(string path, bool privateAcl = true)
        {
            // Added to the list before validation so the finally block releases the lease even if
            // Validate throws.
            directories.Add((path, NativeDirectoryLease.AcquireWindows(new[] { path }), privateAcl));
            if(privateAcl)
            {
                WindowsPrivateDirectory.Validate(path, context.Request.OwnerSid);
            }
        }
        void Current()
        {
            // Files whose removal was confirmed are skipped in handle checks and must be gone from
            // their directory listings.
            var removed = files.Where(f => f.RemovalConfirmed)
                .Select(f => f.Inventory.Observation.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
            graphCurrent();
            context.RequireCurrent();
            foreach(var directory in directories)
            {
                directory.Lease.RequireCurrentWindows();
                if(directory.PrivateAcl)
                {
                    WindowsPrivateDirectory.Validate(directory.Path, context.Request.OwnerSid);
                }
            }
            foreach(var file in files)
            {
                if(!file.RemovalConfirmed)
                {
                    file.RequireCurrentWindows(context.Request.OwnerSid);
                }
            }
            foreach(var ns in namespaces)
            {
                // The listing is bounded by the recorded child count and must equal the recorded
                // children minus removed ones; recorded [a,b] with a removed requires exactly [b].
                if(!BoundedDirectory(ns.Path, ns.Children.Length)
                    .SequenceEqual(ns.Children.Where(p => !removed.Contains(p)), InstallationProfileCatalogStore.Paths))
                {
                    throw new InvalidDataException("residual_inventory_namespace_changed");
                }
            }
            // Absent and removed files must stay absent; the throw is not a FileNotFoundException,
            // so a reappeared file escapes the catch.
            foreach(string missing in absent.Select(f => f.Path).Concat(removed))
            {
                try
                {
                    File.GetAttributes(missing);
                    throw new InvalidDataException("residual_inventory_absent_path_replaced");
                }
                catch (FileNotFoundException)
                {
                }
            }
            // DirectoryNotFoundException is also accepted because the source's parent may itself
            // still be missing.
            foreach(string missing in missingSources)
            {
                try
                {
                    File.GetAttributes(missing);
                    throw new InvalidDataException("residual_inventory_missing_source_replaced");
                }
                catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
                {
                }
            }
        }
    }
    /// <summary>
    /// Returns the full child paths sorted with the Paths comparer; taking one entry beyond the
    /// maximum detects overflow, so with a maximum of 128 a directory of 129 entries throws.
    /// </summary>
    internal static string[] BoundedDirectory(string path, int maximumChildren)
    {
        // Never materializes an unbounded namespace.
        var children = Directory.EnumerateFileSystemEntries(path).Take(maximumChildren + 1).Order(InstallationProfileCatalogStore.Paths).ToArray();
        if(children.Length > maximumChildren)
        {
            throw new InvalidDataException("residual_inventory_namespace_bound");
        }
        return children;
    }
}
