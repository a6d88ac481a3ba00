/*
 * Re-checks a pinned uninstall recovery's data inventory on Windows and reports a fixed-status
 * observation of it. OpenCoreWindows opens the control frame and takes the request, original
 * inventory, batch plan and renewal flag from it. It checks their shape with ShapeCore, then
 * leases each source and session directory, or the nearest existing ancestor of an unprovisioned
 * source, and opens a handle on each preserved file. Every handle goes into one owned list that
 * Dispose releases in reverse order. Each later read is bracketed by RequireCurrentWindows, so
 * namespaces, file tuples, owners and absences are rechecked while the handles stay held.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ralbevia.Updates;
using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>
/// Result of ObserveWindows, which fills the four admission, authorization and completion fields
/// with NOT_ denial values and fills the counts from the frame's lists.
/// </summary>
public sealed record CurrentRecoveredDataObservation(
    string Protocol, string RequestSha256, int PreservedOriginalFiles,
    int SelectedOriginalsAbsent, int SourceDirectoriesNotProvisioned,
    int HeldDirectories, bool Renewed, string Status, string NativeGraphAdmission,
    string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);

// Windows frame: the pinned recovered control frame plus a handle on every
// source directory, session directory and preserved original file. Source
// storage that was not provisioned is held through its nearest existing
// ancestor and must stay absent.
internal sealed class NativeRecoveredDataFrame : IDisposable
{
    private readonly NativeRecoveredControlFrame controls;
    /// <summary>
    /// Each disposable the frame acquires, in acquisition order, starting with controls from the
    /// constructor, so controls is released last.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    /// <summary>
    /// Private is false only for an ancestor held in place of an unprovisioned source; such a
    /// directory skips the owner ACL check.
    /// </summary>
    private readonly List<(string Path, NativeDirectoryLease Lease, bool Private)> directories = [];
    private readonly List<(InventoryDataFile File, NativeInventoryFile Native)> files = [];
    /// <summary>
    /// Source paths that were unprovisioned at observation; they get no namespace check and must
    /// stay absent on every recheck.
    /// </summary>
    private readonly List<string> missing = [];
    private readonly InstallationUninstallRequest request;
    private readonly UninstallDataInventoryObservation original;
    private readonly BatchDataRemovalPlan batch;
    private readonly bool renewed;
    private bool disposed;

    private NativeRecoveredDataFrame(
        NativeRecoveredControlFrame controls, InstallationUninstallRequest request,
        UninstallDataInventoryObservation original, BatchDataRemovalPlan batch, bool renewed)
    {
        this.controls = controls; this.request = request; this.original = original;
        // Adding controls here makes the frame its owner from construction onward, so the frame's
        // Dispose releases it.
        this.batch = batch; this.renewed = renewed; owned.Add(controls);
    }

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    internal static void ShapeCore(
        UninstallDataInventoryObservation original, BatchDataRemovalPlan batch)
    {
        // The encoded result is discarded; the call is made only for the checks it performs on the
        // plan.
        UninstallSingleDataRemoval.EncodeBatchPlan(batch);
        // Requires between 1 and 64 profiles whose source paths are distinct under the catalog
        // path comparer.
        Require(original.Profiles.Length is > 0 and <= 64 && original.Profiles.Select(
            static p => p.SourcePath).Distinct(InstallationProfileCatalogStore.Paths).Count() ==
            original.Profiles.Length, "current_data_sources_unique");
        // Sorting both sides by ordinal path and comparing makes the inventoried session files
        // match Selected plus Preserved exactly; a file listed in both, in neither, or only in the
        // plan breaks equality.
        Require(original.Profiles.SelectMany(static p => p.Sessions).SelectMany(
            static s => s.Files).OrderBy(static f => f.Path, StringComparer.Ordinal).SequenceEqual(
            batch.Selected.Concat(batch.Preserved).OrderBy(
            static f => f.Path, StringComparer.Ordinal)), "current_data_exact_partition");
        foreach (var profile in original.Profiles)
        {
            profile.Scope.Validate();
            InstallationProfileCatalogStore.PathValue(profile.SourcePath);
            Require(profile.Sessions.Length <= 256 && profile.Sessions.Select(
                static s => s.SessionId).Distinct().Count() == profile.Sessions.Length,
                "current_data_sessions_bound_unique");
            // An unprovisioned source may list no sessions; any other profile must carry the
            // single accepted scan status.
            if (profile.Status == "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION")
                Require(profile.Sessions.Length == 0, "current_data_missing_source_sessions");
            else
            {
                Require(profile.Status == "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE",
                    "current_data_original_status");
                foreach (var session in profile.Sessions)
                {
                    // Example: source path S with session id 7 must have session path equal to
                    // Path.Combine(S, "7"); negative ids are rejected.
                    Require(session.SessionId >= 0 && InstallationProfileCatalogStore.Paths.Equals(
                        session.Path, Path.Combine(profile.SourcePath, session.SessionId.ToString(CultureInfo.InvariantCulture))) &&
                        session.Files.Length <= 128, "current_data_session_path");
                    // Each file must sit directly in its session directory and carry a name
                    // accepted by KnownFile.
                    foreach (var file in session.Files)
                        Require(InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(file.Path),
                            session.Path) && InstallationUninstallDataInventory.KnownFile(
                            Path.GetFileName(file.Path)), "current_data_file_membership");
                }
            }
        }
    }

    /// <summary>
    /// Requires the directory to contain exactly the expected full paths, none of them a reparse
    /// point, and all of them directories or all files as the flag says.
    /// </summary>
    internal static void NamespaceCore(string path, string[] expected, bool directories)
    {
        Require(expected.Length <= 256 && expected.Distinct(
            InstallationProfileCatalogStore.Paths).Count() == expected.Length,
            "current_data_namespace_bound");
        var sorted = expected.Order(InstallationProfileCatalogStore.Paths).ToArray();
        // Taking one entry beyond the expected count keeps enumeration short yet still detects an
        // extra entry. Example: expected a and b, directory holds a, b, c; three entries come back
        // and the sequences differ.
        Require(Directory.EnumerateFileSystemEntries(path).Take(sorted.Length + 1).Order(
            InstallationProfileCatalogStore.Paths).SequenceEqual(sorted,
            InstallationProfileCatalogStore.Paths), "current_data_exact_namespace");
        foreach (var entry in sorted)
        {
            var attributes = File.GetAttributes(entry);
            Require((attributes & FileAttributes.ReparsePoint) == 0 &&
                ((attributes & FileAttributes.Directory) != 0) == directories,
                "current_data_namespace_type");
        }
    }

    /// <summary>
    /// Only file-not-found and directory-not-found count as absent; any other exception from
    /// GetAttributes propagates instead of passing.
    /// </summary>
    internal static void AbsentCore(string path)
    {
        try { File.GetAttributes(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { return; }
        throw new InvalidDataException("current_data_absent_original_reappeared");
    }

    private void HoldDirectoryWindows(string path, bool privateAcl = true)
    {
        var lease = NativeDirectoryLease.AcquireWindows([path]);
        // The lease is registered as owned before the ACL check, so a failed check still leaves it
        // to be released by Dispose.
        owned.Add(lease); directories.Add((path, lease, privateAcl));
        if (privateAcl) WindowsPrivateDirectory.Validate(path, request.OwnerSid);
    }

    internal static NativeRecoveredDataFrame OpenWindows(
        string recoveryDirectory, string requestPin, string trustedManifestPin) =>
        OpenCoreWindows(recoveryDirectory, requestPin, trustedManifestPin, null);

    internal static NativeRecoveredDataFrame OpenResidualWindows(
        string recoveryDirectory, string requestPin, string trustedManifestPin,
        NativeRecoveredControlJournal journal) =>
        OpenCoreWindows(recoveryDirectory, requestPin, trustedManifestPin, journal);

    private static NativeRecoveredDataFrame OpenCoreWindows(
        string recoveryDirectory, string requestPin, string trustedManifestPin,
        NativeRecoveredControlJournal? journal)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "current_recovered_data_requires_native_windows");
        NativeRecoveredControlFrame? controls = null;
        NativeRecoveredDataFrame? value = null;
        try
        {
            // A journal selects the residual open path; otherwise the control frame opens
            // normally. The same data checks follow either way.
            controls = journal is null
                ? NativeRecoveredControlFrame.OpenWindows(recoveryDirectory, requestPin, trustedManifestPin)
                : NativeRecoveredControlFrame.OpenResidualWindows(
                    recoveryDirectory, requestPin, trustedManifestPin, journal);
            // Item1 is the request, Item2 the original inventory, Item3 the batch plan and Item4
            // the renewed flag.
            var material = controls.DataMaterialWindows();
            ShapeCore(material.Item2, material.Item3);
            value = new(controls, material.Item1, material.Item2, material.Item3, material.Item4);
            // Ownership of controls has passed to value, so clearing the local keeps the catch
            // block from disposing it twice.
            controls = null;
            foreach (var profile in value.original.Profiles)
            {
                Require(InstallationProfileCatalogStore.Paths.Equals(profile.SourcePath,
                    CylaVan.Windows.UserStorage.SourceDirectoryFor(profile.Scope)),
                    "current_data_actual_user_storage_path");
                if (profile.Status == "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION")
                {
                    AbsentCore(profile.SourcePath);
                    // Walks upward until GetAttributes succeeds; reaching a root with no existing
                    // ancestor throws instead of looping.
                    var existing = Path.GetDirectoryName(profile.SourcePath)!;
                    while (true)
                    {
                        try { File.GetAttributes(existing); break; }
                        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                        {
                            existing = Path.GetDirectoryName(existing) ??
                                throw new InvalidDataException("current_data_existing_ancestor_required");
                        }
                    }
                    // The ancestor is held without the private ACL check because it is not storage
                    // this install owns.
                    value.HoldDirectoryWindows(existing, false);
                    value.missing.Add(profile.SourcePath);
                    continue;
                }
                value.HoldDirectoryWindows(profile.SourcePath);
                foreach (var session in profile.Sessions)
                    value.HoldDirectoryWindows(session.Path);
            }
            foreach (var file in value.batch.Preserved)
            {
                // Lock files are opened with the active flag; names are matched with the catalog
                // path comparer.
                var active = new[] { "capture.lock", "uploader.lock" }.Contains(
                    Path.GetFileName(file.Path), InstallationProfileCatalogStore.Paths);
                // The size argument is never below 1; a zero-byte file passes 1.
                var native = NativeInventoryFile.OpenWindows(file.Path, Math.Max(1L, file.Bytes), active);
                value.owned.Add(native); value.files.Add((file, native));
                NativeRotationOriginInventory.CheckOwnerWindows(native, value.request.OwnerSid);
                Require(native.Observation == file, "current_data_actual_preserved_original_tuple");
            }
            value.RequireCurrentWindows();
            return value;
        }
        catch
        {
            // Disposing value releases controls and every lease and handle added so far; controls
            // is still set only if the failure came before value took ownership.
            value?.Dispose(); controls?.Dispose(); throw;
        }
    }

    private void RequireDataWindows()
    {
        foreach (var (path, lease, privateAcl) in directories)
        {
            lease.RequireCurrentWindows();
            if (privateAcl) WindowsPrivateDirectory.Validate(
                path, request.OwnerSid);
        }
        foreach (var (File, Native) in files)
        {
            Native.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(Native, request.OwnerSid);
            Require(Native.Observation == File, "current_data_preserved_original_changed");
        }
        // Only preserved files are expected to remain in each session directory, since selected
        // ones must already be gone.
        var preserved = batch.Preserved.Select(static f => f.Path).ToHashSet(
            InstallationProfileCatalogStore.Paths);
        foreach (var profile in original.Profiles.Where(p => !missing.Contains(
            p.SourcePath, InstallationProfileCatalogStore.Paths)))
        {
            // A provisioned source must contain exactly its session directories, and each session
            // directory exactly its preserved files.
            NamespaceCore(profile.SourcePath, profile.Sessions.Select(static s => s.Path).ToArray(), true);
            foreach (var session in profile.Sessions)
                NamespaceCore(session.Path, session.Files.Where(
                    f => preserved.Contains(f.Path)).Select(static f => f.Path).ToArray(), false);
        }
        foreach (var selected in batch.Selected)
            AbsentCore(selected.Path);
        foreach (var path in missing) AbsentCore(path);
    }

    internal NativeRecoveredControlFrame ControlFrame => controls;

    internal void RequireCurrentWindows()
    {
        Require(!disposed, "current_data_frame_released");
        // Data checks run both before and after the control frame check, so the data state is
        // confirmed on each side of it.
        RequireDataWindows(); controls.RequireCurrentWindows(); RequireDataWindows();
    }

    internal (IdentityInventoryMetadata, IdentityRemovalIntents, bool)
        IdentityMaterialWindows()
    {
        // Reads control material only between two full checks, so the returned tuple was read
        // while the held state was verified both before and after.
        RequireCurrentWindows();
        var material = controls.IdentityMaterialWindows();
        RequireCurrentWindows();
        return material;
    }

    internal (InstallationUninstallRequest, UninstallCombinedInventory, byte[], bool)
        PackageMaterialWindows()
    {
        RequireCurrentWindows();
        var material = controls.PackageMaterialWindows();
        RequireCurrentWindows();
        return material;
    }

    internal CurrentRecoveredDataObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // Counts are taken from the held lists: preserved files, selected originals that must be
        // absent, unprovisioned sources and held directories.
        return new(
            "cylavan.current-recovered-data-observation.v1", batch.Binding.RequestSha256,
            files.Count, batch.Selected.Length, missing.Count, directories.Count, renewed,
            "ACTUAL_PRESERVED_DATA_TUPLES_AND_SELECTED_ABSENCE_HELD_WHOLE_GRAPH_NOT_ADMITTED",
            "NOT_ADMITTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    public void Dispose()
    {
        // Repeat calls return early, and later RequireCurrentWindows calls throw
        // current_data_frame_released.
        if (disposed) return;
        disposed = true;
        for (var index = owned.Count - 1; index >= 0; index--) owned[index].Dispose();
    }
}

public static class InstallationUninstallCurrentRecoveredData
{
    // Re-observes the pinned current recovery and its actual preserved-original
    // inventory while handles are held on every source directory and file.
    // The observation grants no removal and confirms no completion.
    public static CurrentRecoveredDataObservation InspectWindows(
        string recoveryDirectory, string requestPin, string trustedManifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "current_recovered_data_requires_native_windows");
        // The frame and all its handles are released when this method returns, so the observation
        // reflects the state only while it was held.
        using var frame = NativeRecoveredDataFrame.OpenWindows(
            recoveryDirectory, requestPin, trustedManifestPin);
        return frame.ObserveWindows();
    }
}
