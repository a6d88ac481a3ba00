/*
 * Holds Windows handles and leases over an installer versions root, so that its registered
 * packages and any other version trees can be checked and removed against a fixed snapshot. A
 * factory builds one of two ways. OpenContextWindows reads the current disk from the uninstall
 * plans. OpenResidualContextWindows rebuilds the same view from a residual journal, allowing files
 * that the recorded removal progress says are gone. Every held file, signature and directory lease
 * goes into one owned list, which Dispose releases in reverse. RequireCurrentWindows re-checks the
 * whole snapshot, and each public accessor calls it before returning, and often after as well.
 */
using System.Collections;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Updates;
namespace CylaVan.Installer;

internal sealed class NativeUninstallPackageInventory : IDisposable
{
    /// <summary>
    /// Set only by OpenResidualContextWindows. When it is non-null, RequireCurrentWindows also
    /// re-checks the journal, and the residual accessors compare callers against it by reference.
    /// </summary>
    NativePackageResidualJournal? residualJournal;
    /// <summary>
    /// Opened only on the residual path. ResidualCountsWindows reads its publisher copy count, and
    /// RequireCurrentWindows re-checks it when present.
    /// </summary>
    NativePackagePublisherRecovery? recoveryPublishers;
    /// <summary>
    /// The context this inventory was built from. Accessors that take a context accept only this
    /// exact instance (reference equality), not an equal one.
    /// </summary>
    readonly NativeUninstallInventoryContext draft;
    /// <summary>
    /// Null until a factory acquires the versions-root lease; RequireCurrentWindows treats null as
    /// a released inventory and throws.
    /// </summary>
    NativeDirectoryLease? rootLease;
    bool disposed;
    /// <summary>
    /// Recorded package files or archives that were missing when the residual inventory was opened.
    /// They have no holder, and RequireCurrentWindows fails if any of them reappears.
    /// </summary>
    readonly List<InventoryDataFile> observedAbsent = [];
    /// <summary>
    /// Approved control entries for registered archives that were found absent on the residual
    /// path, exposed by AbsentArchiveControlsWindows.
    /// </summary>
    readonly List<InventoryControlFile> absentArchiveControls = [];
    /// <summary>
    /// Decides what one recorded file's presence means, given how far the journal's removal steps
    /// have advanced. Recorded outcomes plus reconciled absences form a completed prefix of the
    /// plan, and an interrupted step, if any, must be the next one. Example: 5 steps with 2
    /// recorded and 1 reconciled gives a prefix of 3 and a cursor of 4. Step 2 must then be absent,
    /// step 4 may be absent only while armed, and step 5 must be present. Any other combination
    /// throws.
    /// </summary>
    internal static string PresenceCore(
        PackageOperationPlan plan,
        PackageOperationObservation progress,
        InventoryDataFile original,
        bool present)
    {
        // The progress must still be in its pre-authorization state, and its counts must fit
        // inside the plan. Otherwise the prefix arithmetic below would be meaningless.
        Require(progress.PlannedFiles == plan.Steps.Length
            && progress.RecordedOutcomes >= 0
            && progress.ReconciledAbsences >= 0
            && progress.RecordedOutcomes + progress.ReconciledAbsences
                <= plan.Steps.Length
            && progress.RemovalAuthorization == "NOT_GRANTED"
            && progress.UninstallCompletion == "NOT_CONFIRMED"
            && progress.CaptureAuthorization == "NOT_GRANTED",
            "package_residual_prefix_shape");
        // The file must be named by a plan step. If no step matches, the call throws the
        // membership code; if more than one matches, SingleOrDefault throws.
        var step = plan.Steps.SingleOrDefault(
            s => s.File == original)
            ?? throw new InvalidDataException(
                "package_residual_original_membership");
        // The interrupted step is 1-based and sits right after the completed prefix. For example,
        // with 3 finished steps it can only be 4.
        if (progress.InterruptedStep is { } interrupted)
            Require(interrupted == progress.RecordedOutcomes
                + progress.ReconciledAbsences + 1
                && interrupted <= plan.Steps.Length,
                "package_residual_prefix_cursor");
        // A step inside the completed prefix has already been dealt with, so its file must be
        // gone. The result says absence is terminal but carries no new removal proof.
        if (step.Sequence <= progress.RecordedOutcomes
            + progress.ReconciledAbsences)
        {
            Require(!present, "package_residual_terminal_original_present");
            return "TERMINAL_ORIGINAL_ABSENT_NO_FRESH_NATIVE_REMOVAL_PROOF";
        }
        // This is the only case where a missing file outside the prefix is accepted: it is the
        // armed step whose removal was interrupted. It is returned so the caller reconciles it
        // rather than treating it as removed.
        if (progress.InterruptedStep == step.Sequence
            && progress.Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED"
            && !present)
            return "LAST_ARMED_ORIGINAL_ABSENT_RECONCILIATION_REQUIRED_NO_REMOVAL_PROOF";
        // Every later step must still have its original on disk; a missing one here means an
        // unrecorded removal.
        Require(present, "package_residual_unconfirmed_original_missing");
        return "ORIGINAL_PRESENT_NATIVE_TUPLE_REQUIRED";
    }
    /// <summary>
    /// Presence probe used for residual files. Only FileNotFoundException counts as absence; any
    /// other exception propagates to the caller.
    /// </summary>
    static bool PresentWindows(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }
    /// <summary>
    /// Rebuilds an inventory from the journal's approved identity rather than from fresh package
    /// inspection. Files are accepted as present or absent according to PresenceCore. The final
    /// step checks that the rebuilt observation serializes to exactly the recorded one, so any
    /// drift anywhere fails the open.
    /// </summary>
    internal static NativeUninstallPackageInventory
        OpenResidualContextWindows(NativeUninstallInventoryContext context,
        NativePackageResidualJournal journal)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "package_residual_requires_native_windows");
        context.RequireCurrent();
        // Residual recovery works only inside the fenced state, so nothing else can change the
        // tree while handles are taken.
        Require(context.IsFenced, "package_residual_fences_required");
        journal.RequireCurrentWindows();
        var original = journal.Approved.Identity.Packages;
        var plans = UninstallPackageInventory.Plan(context.Request, context.Profiles,
            context.ControlConfigurations());
        // Every freshly computed plan must pair with one registered package. A different count
        // means the package set changed since approval.
        Require(plans.Length == original.CurrentPackages.Length,
            "package_residual_registered_package_set");
        // The journal is attached at construction so that RequireCurrentWindows re-checks it
        // during the open as well.
        var result = new NativeUninstallPackageInventory(context)
        { residualJournal = journal };
        try
        {
            // The root lease is taken first and added to owned before anything else. A failure
            // later in the open then disposes it through the catch block.
            result.rootLease = NativeDirectoryLease.AcquireWindows(
                [context.Request.VersionsRoot]);
            result.owned.Add(result.rootLease);
            WindowsPrivateDirectory.Validate(context.Request.VersionsRoot,
                context.Request.OwnerSid);
            // Snapshot of the root's entries, sorted and bounded. RequireCurrentWindows later
            // compares the live listing against it.
            result.rootNames = Names(context.Request.VersionsRoot);
            // The journal's own currency check is passed in as a callback, so publisher recovery
            // can re-check the journal without owning it.
            result.recoveryPublishers = NativePackagePublisherRecovery
                .OpenWindows(context, journal.Approved, journal.Intents,
                NativePackagePublisherRecovery.DirectoryFor(journal.Directory),
                journal.RequireCurrentWindows);
            result.owned.Add(result.recoveryPublishers);
            foreach (var plan in plans)
            {
                // Pairs the plan with its registered package by directory using the catalog path
                // comparer. Single throws if none or several match.
                var observedPackage = original.CurrentPackages.Single(p =>
                    InstallationProfileCatalogStore.Paths.Equals(
                        p.Directory, plan.Directory));
                // Hash, profiles (compared as serialized JSON bytes) and archive paths in order
                // must all match the approved record. Otherwise the journal describes a different
                // package than the plan now does.
                Require(plan.PackageSha256 == observedPackage.PackageSha256
                    && JsonSerializer.SerializeToUtf8Bytes(plan.Profiles).AsSpan()
                        .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(
                            observedPackage.Profiles))
                    && plan.ArchivePaths.SequenceEqual(observedPackage.Archives
                        .Select(f => f.Path),
                        InstallationProfileCatalogStore.Paths),
                    "package_residual_original_registered_plan");
                // Converts the recorded absolute file paths into the forward-slash relative form
                // used by zip inventory entries. This lets the archive listings below be compared
                // directly.
                var inventory = observedPackage.Files
                    .Select(f => new Ralbevia.Updates.PackageInventoryFile(
                        Path.GetRelativePath(plan.Directory, f.Path)
                        .Replace('\\', '/'), f.Bytes, f.Sha256))
                    .ToArray();
                UninstallPackageInventory.RequireExecutables(inventory);
                Require(observedPackage.Files.All(f => UninstallPackageInventory.Inside(f.Path, plan.Directory)),
                    "package_residual_original_file_path");
                // Directory leases are taken over the recorded parent paths. The identities
                // observed through them, with owner and ACL hash, must equal the recorded
                // directory entries in the same order.
                var packageParents = observedPackage.Directories.Select(d => d.Directory.Path).ToArray();
                var leasedPackageParents = NativeDirectoryLease.AcquireWindows(packageParents);
                result.owned.Add(leasedPackageParents);
                result.directoryLeases.Add(leasedPackageParents);
                Require(leasedPackageParents.ObserveControlsWindows(packageParents).Select(id =>
                    new InventoryPackageDirectory(id, context.Request.OwnerSid,
                        DirectoryOwnerWindows(id.Path, context.Request.OwnerSid)))
                    .SequenceEqual(observedPackage.Directories),
                    "package_residual_original_directory_changed");
                // Archive parent directories get their own lease and the same identity-and-ACL
                // comparison.
                var archiveParents = observedPackage.ArchiveDirectories.Select(d => d.Directory.Path).ToArray();
                var leasedArchiveParents = NativeDirectoryLease.AcquireWindows(archiveParents);
                result.owned.Add(leasedArchiveParents);
                result.directoryLeases.Add(leasedArchiveParents);
                Require(leasedArchiveParents.ObserveControlsWindows(archiveParents).Select(id =>
                    new InventoryPackageDirectory(id, context.Request.OwnerSid,
                        DirectoryOwnerWindows(id.Path, context.Request.OwnerSid)))
                    .SequenceEqual(observedPackage.ArchiveDirectories),
                    "package_residual_original_archive_parent_changed");
                // Package files come first, then archives. The journal and both leases are checked
                // before and after each probe, so a presence decision is bounded by two consistent
                // states.
                foreach (var file in observedPackage.Files.Concat(observedPackage.Archives))
                {
                    journal.RequireCurrentWindows();
                    leasedPackageParents.RequireCurrentWindows();
                    leasedArchiveParents.RequireCurrentWindows();
                    var present = PresentWindows(file.Path);
                    // The return value is ignored; the call is made for its throws, which reject a
                    // presence that contradicts the journal's progress.
                    PresenceCore(journal.Plan, journal.Progress, file, present);
                    // A present file is held for removal with its recorded size as the read bound.
                    // Its fresh observation (path, size, hash) must equal the recorded tuple.
                    if (present)
                        Require(result.Hold(file.Path, file.Bytes, true)
                            .Observation == file,
                        "package_residual_original_native_tuple_changed");
                    else
                    {
                        result.observedAbsent.Add(file);
                        // A missing archive needs its approved control entry with the
                        // registered-but-not-verified role. Single throws unless exactly one such
                        // entry exists.
                        if (observedPackage.Archives.Contains(file))
                        {
                            var control = journal.Approved.Identity.Controls.Files.Single(
                                c => c.File == file
                                && c.Role == "REGISTERED_PACKAGE_NOT_VERIFIED");
                            result.absentArchiveControls.Add(control);
                        }
                    }
                    leasedPackageParents.RequireCurrentWindows();
                    leasedArchiveParents.RequireCurrentWindows();
                    journal.RequireCurrentWindows();
                }
                // Only archives that are still present can be opened. Each one's zip listing,
                // sorted ordinally, must match the registered file inventory exactly.
                foreach (var archive in observedPackage.Archives
                    .Where(a => !result.observedAbsent.Contains(a)))
                    Require(result.files.Single(f => f.Observation == archive)
                        .InspectPackageWindows(plan.PackageSha256)
                        .OrderBy(f => f.Path, StringComparer.Ordinal)
                        .SequenceEqual(inventory.OrderBy(
                            f => f.Path, StringComparer.Ordinal)),
                        "package_residual_original_zip_inventory_changed");
                // The package-parent lease is stored as the package's lease; RequireCurrentWindows
                // re-checks it per package.
                result.packages.Add(new Package(plan, inventory,
                    leasedPackageParents, observedPackage.Archives,
                    observedPackage.ArchiveDirectories,
                    observedPackage.Directories, observedPackage.Files,
                    observedPackage.Signatures));
            }
            // Entry and byte quotas are shared across all other trees. Each capture is bounded by
            // whatever the earlier trees left. For example, if the first tree used 100 entries,
            // the next one may use at most the maximum minus 100.
            var directoryQuota = VersionTreeNamespace.MaximumEntries;
            long byteQuota = VersionTreeNamespace.MaximumTreeBytes;
            foreach (var treeRoot in original.OtherVersionTrees)
            {
                var tree = VersionTreeNamespace.Capture(treeRoot.Root,
                    directoryQuota, byteQuota);
                directoryQuota -= tree.Entries;
                byteQuota -= tree.FileBytes;
                var leasedDirectories = new List<InventoryPackageDirectory>();
                // Directory leases are taken in chunks of at most 512 paths, one lease per chunk.
                // All the chunks are tracked so each can be re-checked.
                foreach (var chunk in tree.Directories.Select(d => d.Path).Chunk(512))
                {
                    var lease = NativeDirectoryLease.AcquireWindows(chunk);
                    result.owned.Add(lease);
                    result.directoryLeases.Add(lease);
                    leasedDirectories.AddRange(lease.ObserveControlsWindows(chunk).Select(id =>
                        new InventoryPackageDirectory(id, context.Request.OwnerSid,
                            DirectoryOwnerWindows(id.Path, context.Request.OwnerSid))));
                }
                // Files in other trees are held read-only, not for removal, bounded by the
                // per-file maximum.
                var files = tree.Directories.SelectMany(d => d.Entries)
                    .Where(e => !e.Directory).Select(e =>
                        result.Hold(e.Path, VersionTreeNamespace.MaximumFileBytes).Observation)
                    .ToArray();
                // The status and removal authorization are copied from the recorded tree, so the
                // JSON comparison below tests only what was actually observed.
                var observedTree = new InventoryOtherVersionTree(treeRoot.Root,
                    [.. leasedDirectories], files, tree.Directories,
                    treeRoot.Status, treeRoot.RemovalAuthorization);
                Require(JsonSerializer.SerializeToUtf8Bytes(observedTree).AsSpan()
                    .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(treeRoot)),
                    "package_residual_other_tree_changed");
                result.otherTrees.Add((tree, observedTree));
            }
            // The full check runs before projecting, because ObserveWindows requires a current
            // inventory.
            result.RequireCurrentWindows();
            Require(JsonSerializer.SerializeToUtf8Bytes(result.ObserveWindows()).AsSpan()
                .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(original)),
                "package_residual_original_projection_changed");
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Returns the removal holders not yet confirmed removed. They must correspond to the plan
    /// steps from start onward, as checked by RequireRemainingCore. Each holder is then verified
    /// against the owner SID, and the whole inventory is re-checked.
    /// </summary>
    internal NativeRemovalInventoryFile[] RemainingRemovalHoldersWindows(
        NativePackageResidualJournal journal, int start)
    {
        RequireResidualJournalWindows(journal);
        var expected = journal.Plan.Steps.Skip(start)
            .Select(step => step.File).ToArray();
        var holders = removalFiles.Where(h => !h.RemovalConfirmed).ToArray();
        UninstallPackageResume.RequireRemainingCore(expected,
            holders.Select(h => h.Inventory.Observation).ToArray());
        foreach (var holder in holders)
            holder.RequireCurrentWindows(draft.Request.OwnerSid);
        RequireCurrentWindows();
        return holders;
    }
    /// <summary>
    /// Accepts only the exact journal instance this inventory was opened with, then re-checks
    /// everything.
    /// </summary>
    internal void RequireResidualJournalWindows(NativePackageResidualJournal journal)
    {
        Require(ReferenceEquals(residualJournal, journal),
            "package_absence_original_native_factory_required");
        RequireCurrentWindows();
    }
    /// <summary>
    /// Confirms that the armed, interrupted step's original was absent when this inventory was
    /// opened and is still absent now. This lets a caller reconcile it without new removal proof.
    /// </summary>
    internal void RequirePendingAbsentWindows(NativePackageResidualJournal journal)
    {
        RequireResidualJournalWindows(journal);
        var progress = journal.Progress;
        Require(progress.InterruptedStep.HasValue
            && progress.Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED",
            "package_absence_last_arm_required");
        // The interrupted step is 1-based, so step 4 is at index 3.
        var original = journal.Plan.Steps[progress.InterruptedStep!.Value - 1].File;
        Require(observedAbsent.Contains(original) && !PresentWindows(original.Path),
            "package_absence_actual_original_absence_required");
        RequireCurrentWindows();
    }
    /// <summary>
    /// Returns a copy, so callers cannot change the stored list.
    /// </summary>
    internal InventoryControlFile[] AbsentArchiveControlsWindows(
        NativeUninstallInventoryContext context)
    {
        if (!ReferenceEquals(draft, context))
            throw new InvalidDataException(
                "package_residual_original_context_required");
        RequireCurrentWindows();
        return [.. absentArchiveControls];
    }
    /// <summary>
    /// Reports residual progress: unconfirmed holders, the completed prefix length, the interrupted
    /// step, and whether that step's original was present at open. The last is null when nothing
    /// was interrupted. It also reports the current publisher copy count. It is valid only on an
    /// inventory opened from a residual journal.
    /// </summary>
    internal (int Remaining, int Completed, int? Interrupted, bool? OriginalPresent,
        int PublisherCopies) ResidualCountsWindows()
    {
        RequireCurrentWindows();
        Require(residualJournal is not null && recoveryPublishers is not null,
            "package_residual_actual_factory_required");
        var progress = residualJournal!.Progress;
        bool? present = progress.InterruptedStep is { } interrupted
            ? !observedAbsent.Contains(
                residualJournal.Plan.Steps[interrupted - 1].File)
            : null;
        return (removalFiles.Count(h => !h.RemovalConfirmed),
            progress.RecordedOutcomes + progress.ReconciledAbsences,
            progress.InterruptedStep, present,
            recoveryPublishers!.ObserveWindows().PublisherCopies);
    }
    /// <summary>
    /// Every disposable acquired, in acquisition order. Dispose walks it backwards, so file and
    /// signature holders are released before the directory leases taken earlier.
    /// </summary>
    readonly List<IDisposable> owned = [];
    /// <summary>
    /// Every held file, whether or not it is held for removal; RequireCurrentWindows re-checks each
    /// one.
    /// </summary>
    readonly List<NativeInventoryFile> files = [];
    /// <summary>
    /// Subset of held files opened for removal. A holder whose RemovalConfirmed is set must be
    /// absent on disk.
    /// </summary>
    readonly List<NativeRemovalInventoryFile> removalFiles = [];
    /// <summary>
    /// Signature leases by executable path. A lease must be disposed exactly when its path counts
    /// as removed.
    /// </summary>
    readonly List<(string Path, AuthenticodeFileLease Lease)> signatures = [];
    readonly List<Package> packages = [];
    readonly List<NativeDirectoryLease> directoryLeases = [];
    readonly List<(VersionTreeSnapshot Snapshot,
        InventoryOtherVersionTree Observation)> otherTrees = [];
    /// <summary>
    /// Sorted listing of the versions root, at most 4096 entries, taken at open.
    /// </summary>
    string[] rootNames = [];
    NativeUninstallPackageInventory(
        NativeUninstallInventoryContext draft)
    { this.draft = draft; }

    static void Require(bool ok, string code)
    {
        if (!ok)
            throw new InvalidDataException(code);
    }

    /// <summary>
    /// Reads at most 4097 entries, so an oversized root is detected without enumerating all of it.
    /// The result is sorted with the catalog path comparer, which makes listings comparable element
    /// by element.
    /// </summary>
    static string[] Names(string root)
    {
        var names = Directory.EnumerateFileSystemEntries(root).Take(4097)
            .Order(InstallationProfileCatalogStore.Paths).ToArray();
        Require(names.Length <= 4096, "package_inventory_root_bound");
        return names;
    }
    /// <summary>
    /// Checks the directory's owner and explicit and inherited access rules through
    /// UninstallPackageInventory.DirectoryAcl. A missing owner is passed as an empty SID. It
    /// returns the lowercase hex SHA-256 of the binary security descriptor, which callers store and
    /// compare to detect any ACL change.
    /// </summary>
    internal static string DirectoryOwnerWindows(string path, string owner)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "package_inventory_requires_native_windows");
        var acl = new DirectoryInfo(path).GetAccessControl(
            AccessControlSections.Owner | AccessControlSections.Access);
        // Rules are read in SID form, so each identity can be cast to SecurityIdentifier and
        // reduced to its string value.
        var rules = acl!.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>().Select(r => new CollectorDirectoryAclRule(
                ((SecurityIdentifier)r.IdentityReference).Value,
                (int)r.FileSystemRights,
                r.AccessControlType is AccessControlType.Allow,
                r.IsInherited, (int)r.InheritanceFlags,
                (int)r.PropagationFlags)).ToArray();
        UninstallPackageInventory.DirectoryAcl(owner,
            acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier is { } value
                ? value.Value : "",
            acl.AreAccessRulesCanonical, rules);
        return Convert.ToHexStringLower(SHA256.HashData(
            acl.GetSecurityDescriptorBinaryForm()));
    }
    /// <summary>
    /// Opens one file for observation and registers it in owned before the owner check. If the
    /// check throws, the factory's catch still disposes it. With forRemoval the file is opened
    /// through a removal holder, and the holder's inventory view is what gets tracked.
    /// </summary>
    NativeInventoryFile Hold(string path, long maximum, bool forRemoval = false)
    {
        NativeInventoryFile file;
        if (forRemoval)
        {
            var removal = NativeRemovalInventoryFile.OpenWindows(path, maximum,
                draft.Request.OwnerSid);
            owned.Add(removal);
            removalFiles.Add(removal);
            file = removal.Inventory;
        }
        else
        {
            file = NativeInventoryFile.OpenWindows(path, maximum);
            owned.Add(file);
        }
        files.Add(file);
        NativeRotationOriginInventory.CheckOwnerWindows(file,
            draft.Request.OwnerSid);
        return file;
    }

    /// <summary>
    /// Builds a read-only inventory from an uninstall draft lease, without removal holders.
    /// </summary>
    internal static NativeUninstallPackageInventory OpenWindows(
        UninstallDraftLease draft)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "package_inventory_requires_native_windows");
        return OpenContextWindows(
            NativeUninstallInventoryContext.FromDraftWindows(draft));
    }

    /// <summary>
    /// Builds the inventory from current disk state. For each plan it leases directories, holds and
    /// pins the archives, inspects the zip listing, and holds each listed file against its size and
    /// hash. It then verifies publisher signatures on the known executables and captures any other
    /// version trees under the root. With forRemoval, files are opened through removal holders,
    /// which requires a fenced context.
    /// </summary>
    internal static NativeUninstallPackageInventory OpenContextWindows(
        NativeUninstallInventoryContext draft, bool forRemoval = false)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "package_inventory_requires_native_windows");
        draft.RequireCurrent();
        if (forRemoval && !draft.IsFenced)
            throw new InvalidDataException(
                "package_removal_holders_fences_required");
        var plans = UninstallPackageInventory.Plan(draft.Request, draft.Profiles,
            draft.ControlConfigurations());
        var result = new NativeUninstallPackageInventory(draft);
        try
        {
            result.rootLease = NativeDirectoryLease.AcquireWindows(
                [draft.Request.VersionsRoot]);
            result.owned.Add(result.rootLease);
            WindowsPrivateDirectory.Validate(draft.Request.VersionsRoot,
                draft.Request.OwnerSid);
            result.rootNames = Names(draft.Request.VersionsRoot);
            foreach (var plan in plans)
            {
                // Several archives can share a parent directory, so parents are de-duplicated
                // before leasing.
                var archiveParents = plan.ArchivePaths
                    .Select(p => Path.GetDirectoryName(p)!)
                    .Distinct(InstallationProfileCatalogStore.Paths).ToArray();
                var archiveLease = NativeDirectoryLease.AcquireWindows(
                    archiveParents);
                result.owned.Add(archiveLease);
                result.directoryLeases.Add(archiveLease);
                var archiveIdentities = archiveLease.ObserveControlsWindows(
                    archiveParents).ToArray();
                var archiveDirectories = archiveIdentities.Select(id =>
                    new InventoryPackageDirectory(id,
                        draft.Request.OwnerSid,
                        DirectoryOwnerWindows(id.Path, draft.Request.OwnerSid)))
                    .ToArray();
                // Archives are read with a bound of 1,073,741,824 bytes, which is 1 GiB.
                var archives = plan.ArchivePaths
                    .Select(path => result.Hold(path, 1_073_741_824L, forRemoval))
                    .ToArray();
                // Every archive must hash to the plan's pinned package hash. Because of that,
                // inspecting the first one below stands for all of them.
                Require(archives.All(file => file.Sha256 == plan.PackageSha256),
                    "package_inventory_archive_pin");
                var inventory = archives[0].InspectPackageWindows(plan.PackageSha256);
                UninstallPackageInventory.RequireExecutables(inventory);
                var packageParents = UninstallPackageInventory.Directories(
                    plan.Directory, inventory);
                // The lease covers the parent of every listed file plus the package directory
                // itself. Only the computed package parents are then observed for identity.
                var lease = NativeDirectoryLease.AcquireWindows(
                    [.. inventory.Select(file => Path.GetDirectoryName(Path.Combine(
                        plan.Directory, file.Path.Replace('/',
                        Path.DirectorySeparatorChar)))!),
                     plan.Directory]);
                result.owned.Add(lease);
                result.directoryLeases.Add(lease);
                var directoryIdentities = lease.ObserveControlsWindows(
                    packageParents).ToArray();
                var directories = directoryIdentities.Select(id =>
                    new InventoryPackageDirectory(id,
                        draft.Request.OwnerSid,
                        DirectoryOwnerWindows(id.Path, draft.Request.OwnerSid)))
                    .ToArray();
                // Checks the package directory's namespace and reparse points against the listed
                // paths before any file is opened.
                PackageDirectoryNamespace.Verify(plan.Directory,
                    inventory.Select(f => f.Path), "package_inventory_namespace",
                    "package_inventory_file_path",
                    "package_inventory_reparse");
                var physical = new List<InventoryDataFile>();
                foreach (var expected in inventory)
                {
                    var path = Path.GetFullPath(Path.Combine(plan.Directory,
                        expected.Path.Replace('/', Path.DirectorySeparatorChar)));
                    // The expected size is used as the read bound, and the actual size and hash
                    // must match the listing.
                    var file = result.Hold(path, expected.Bytes, forRemoval);
                    Require(file.Observation.Bytes == expected.Bytes
                        && file.Sha256 == expected.Sha256,
                        "package_inventory_file_bytes");
                    physical.Add(file.Observation);
                }
                var authenticode = new List<InventoryPackageSignature>();
                foreach (var executable in UninstallPackageInventory.Executables)
                {
                    var expected = inventory.Single(
                        file => file.Path == executable);
                    var path = Path.Combine(plan.Directory,
                        executable.Replace('/', Path.DirectorySeparatorChar));
                    // For removal, the signature is verified through the already-open removal
                    // holder for that path. Otherwise it is verified by path against the listed
                    // hash and the publisher pin.
                    var signature = forRemoval
                        ? result.removalFiles.Single(f =>
                            InstallationProfileCatalogStore.Paths.Equals(
                                f.Inventory.Observation.Path, path))
                            .VerifyPublisherWindows(plan.PublisherSha256,
                                draft.Request.OwnerSid)
                        : AuthenticodeFileLease.Verify(path,
                            expected.Sha256, plan.PublisherSha256);
                    result.owned.Add(signature);
                    result.signatures.Add((path, signature));
                    authenticode.Add(new InventoryPackageSignature(path,
                        expected.Sha256, plan.PublisherSha256,
                        "NATIVE_WINVERIFYTRUST_PUBLISHER_PIN_VERIFIED"));
                }
                result.packages.Add(new Package(plan, inventory, lease,
                    [.. archives.Select(a => a.Observation)],
                    archiveDirectories, directories, [.. physical],
                    [.. authenticode]));
            }
            var directoryQuota = VersionTreeNamespace.MaximumEntries;
            long byteQuota = VersionTreeNamespace.MaximumTreeBytes;
            // Other trees are root entries that are directories and are not a plan's package
            // directory. Plain files at the root are not captured.
            foreach (var treeRoot in result.rootNames.Where(path =>
                (File.GetAttributes(path) & FileAttributes.Directory) != 0
                && !plans.Any(p => InstallationProfileCatalogStore.Paths.Equals(
                    p.Directory, path))))
            {
                var tree = VersionTreeNamespace.Capture(treeRoot,
                    directoryQuota, byteQuota);
                directoryQuota -= tree.Entries;
                byteQuota -= tree.FileBytes;
                var leasedDirectories = new List<InventoryPackageDirectory>();
                foreach (var chunk in tree.Directories.Select(d => d.Path).Chunk(512))
                {
                    var lease = NativeDirectoryLease.AcquireWindows(chunk);
                    result.owned.Add(lease);
                    result.directoryLeases.Add(lease);
                    leasedDirectories.AddRange(lease.ObserveControlsWindows(chunk).Select(id =>
                        new InventoryPackageDirectory(id,
                            draft.Request.OwnerSid,
                            DirectoryOwnerWindows(id.Path, draft.Request.OwnerSid))));
                }
                var files = tree.Directories.SelectMany(d => d.Entries)
                    .Where(e => !e.Directory).Select(e =>
                    {
                        var file = result.Hold(e.Path, VersionTreeNamespace.MaximumFileBytes);
                        // The held file's size must match the size captured a moment earlier, so a
                        // change between capture and open is caught.
                        Require(file.Observation.Bytes == e.Bytes,
                            "version_tree_file_changed");
                        return file.Observation;
                    }).ToArray();
                // Fresh trees get a fixed unreviewed status and no removal authorization. The
                // residual path copies these values from the record instead.
                result.otherTrees.Add((tree, new InventoryOtherVersionTree(treeRoot,
                    [.. leasedDirectories], files, tree.Directories,
                    "UNREVIEWED_VERSION_TREE_NATIVE_BYTES_OBSERVED_NO_PACKAGE_PROVENANCE_OR_CLEANUP_MEMBERSHIP",
                    "NOT_GRANTED")));
            }
            result.RequireCurrentWindows();
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Checks the package directory after some files were removed. The remaining namespace must
    /// equal the original names minus the confirmed ones.
    /// </summary>
    internal static void RequireRemainingNamespaceCore(string directory,
        IEnumerable<string> original, IEnumerable<string> confirmedNames)
        => Ralbevia.Updates.PackageDirectoryNamespace.VerifyResidual(directory, original,
            confirmedNames, "package_inventory_namespace",
            "package_inventory_file_path", "package_inventory_reparse");
    /// <summary>
    /// Finds the removal holder for this exact file object, but only once its removal has been
    /// confirmed.
    /// </summary>
    NativeRemovalInventoryFile? RemovedOwner(NativeInventoryFile file)
        => removalFiles.SingleOrDefault(h => ReferenceEquals(h.Inventory, file)
            && h.RemovalConfirmed);
    /// <summary>
    /// Before an original file is removed, its parent must be a recorded package or archive
    /// directory. Its current ACL hash and owner must match every record of that directory. Leases
    /// are checked on both sides of the ACL read, so the read falls between two consistent states.
    /// </summary>
    internal void RequireOriginalRemovalParentWindows(
        NativeRemovalInventoryFile original)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "package_removal_requires_native_windows");
        Require(!disposed && removalFiles.Any(h => ReferenceEquals(h, original)),
            "package_removal_original_parent_owner");
        draft.RequireCurrent();
        var parent = Path.GetDirectoryName(
            original.Inventory.Observation.Path)!;
        var owners = packages.SelectMany(p => p.Directories.Concat(
            p.ArchiveDirectories)).Where(d => InstallationProfileCatalogStore.Paths
            .Equals(d.Directory.Path, parent)).ToArray();
        Require(owners.Length > 0,
            "package_removal_original_parent_required");
        foreach (var lease in directoryLeases) lease.RequireCurrentWindows();
        var acl = DirectoryOwnerWindows(parent, draft.Request.OwnerSid);
        Require(owners.All(p => p.SecurityDescriptorSha256 == acl
            && p.OwnerSid == draft.Request.OwnerSid),
            "package_removal_original_parent_acl_changed");
        foreach (var lease in directoryLeases) lease.RequireCurrentWindows();
        draft.RequireCurrent();
    }
    /// <summary>
    /// Archive paths that are gone, either confirmed by a holder or already absent when the
    /// residual inventory was opened. A path found both ways is listed once.
    /// </summary>
    internal string[] ConfirmedArchivePathsWindows()
    {
        RequireCurrentWindows();
        var archives = packages.SelectMany(p => p.Archives)
            .Select(f => f.Path).ToHashSet(
                InstallationProfileCatalogStore.Paths);
        return [.. removalFiles.Where(h => h.RemovalConfirmed
                && archives.Contains(h.Inventory.Observation.Path))
            .Select(h => h.Inventory.Observation.Path)
            .Concat(observedAbsent.Where(f => archives.Contains(f.Path))
                .Select(f => f.Path)).Distinct(
                InstallationProfileCatalogStore.Paths)];
    }
    /// <summary>
    /// False when the file has no confirmed-removed holder or is not a registered archive. When
    /// true, the file has also just been checked as absent on disk.
    /// </summary>
    internal bool IsConfirmedRemovedArchiveWindows(NativeInventoryFile original)
    {
        RequireCurrentWindows();
        var archive = RemovedOwner(original);
        if (archive is null || !packages.SelectMany(p => p.Archives)
            .Any(f => f == original.Observation))
            return false;
        archive.RequireConfirmedAbsentWindows();
        RequireCurrentWindows();
        return true;
    }

    /// <summary>
    /// Re-checks the entire snapshot, and throws with a specific code on the first difference. It
    /// covers the leases, the root's private ACL, confirmed and observed absences, the root
    /// listing, package directory ACLs and namespaces, other trees, the owners of held files, and
    /// the state of signature leases. The context and the leases are checked again at the end, so
    /// all the checks fall between two consistent states.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "package_inventory_requires_native_windows");
        Require(!disposed && rootLease is not null,
            "package_inventory_released");
        draft.RequireCurrent();
        rootLease!.RequireCurrentWindows();
        foreach (var lease in directoryLeases)
            lease.RequireCurrentWindows();
        WindowsPrivateDirectory.Validate(draft.Request.VersionsRoot,
            draft.Request.OwnerSid);
        var removed = removalFiles.Where(h => h.RemovalConfirmed).ToArray();
        foreach (var holder in removed)
            holder.RequireConfirmedAbsentWindows();
        residualJournal?.RequireCurrentWindows();
        recoveryPublishers?.RequireCurrentWindows();
        foreach (var original in observedAbsent)
            Require(!PresentWindows(original.Path),
                "package_residual_original_reappeared");
        // Paths counted as removed: those confirmed by a holder plus those absent at residual
        // open.
        var removedPaths = removed.Select(h => h.Inventory.Observation.Path)
            .Concat(observedAbsent.Select(f => f.Path)).ToHashSet(
                InstallationProfileCatalogStore.Paths);
        // Both listings are sorted, so filtering the snapshot keeps its order. A root entry may be
        // missing only if its exact path is among the removed paths.
        Require(Names(draft.Request.VersionsRoot).SequenceEqual(
            rootNames.Where(p => !removedPaths.Contains(p)),
            InstallationProfileCatalogStore.Paths),
            "package_inventory_root_changed");
        foreach (var package in packages)
        {
            package.Lease.RequireCurrentWindows();
            foreach (var directory in package.Directories)
                Require(DirectoryOwnerWindows(directory.Directory.Path,
                    draft.Request.OwnerSid)
                    == directory.SecurityDescriptorSha256,
                    "package_inventory_directory_acl_changed");
            foreach (var directory in package.ArchiveDirectories)
                Require(DirectoryOwnerWindows(directory.Directory.Path,
                    draft.Request.OwnerSid)
                    == directory.SecurityDescriptorSha256,
                    "package_inventory_archive_directory_acl_changed");
            // Residual namespace check. Removed package files are passed as relative forward-slash
            // names, so they may be missing without failing.
            RequireRemainingNamespaceCore(package.Plan.Directory,
                package.Inventory.Select(f => f.Path),
                package.Files.Where(f => removedPaths.Contains(f.Path))
                    .Select(f => Path.GetRelativePath(package.Plan.Directory,
                        f.Path).Replace('\\', '/')));
            package.Lease.RequireCurrentWindows();
        }
        foreach (var tree in otherTrees)
        {
            VersionTreeNamespace.RequireSame(tree.Snapshot);
            foreach (var directory in tree.Observation.Directories)
                Require(DirectoryOwnerWindows(directory.Directory.Path,
                    draft.Request.OwnerSid)
                    == directory.SecurityDescriptorSha256,
                    "version_tree_directory_acl_changed");
        }
        // Removed files must stay absent; every other held file must keep the expected owner.
        foreach (var file in files)
        {
            var owner = RemovedOwner(file);
            if (owner is not null)
                owner.RequireConfirmedAbsentWindows();
            else
                NativeRotationOriginInventory.CheckOwnerWindows(file,
                    draft.Request.OwnerSid);
        }
        // A removed executable's signature lease must be disposed, and a present one's must still
        // be open. A mismatch in either direction fails.
        Require(signatures.All(s => removedPaths.Contains(s.Path)
            ? s.Lease.IsDisposed : !s.Lease.IsDisposed),
            "package_inventory_signature_released");
        foreach (var lease in directoryLeases)
            lease.RequireCurrentWindows();
        rootLease.RequireCurrentWindows();
        draft.RequireCurrent();
    }

    /// <summary>
    /// Lends the open removal holder for a registered archive. It returns null when the path is not
    /// an archive, and throws when the archive has no removal holder. Requires the same fenced
    /// context instance.
    /// </summary>
    internal NativeInventoryFile? BorrowRegisteredArchiveWindows(
        NativeUninstallInventoryContext context, string path)
    {
        if (!ReferenceEquals(draft, context) || !draft.IsFenced)
            throw new InvalidDataException(
                "package_control_original_context_required");
        RequireCurrentWindows();
        if (!packages.SelectMany(p => p.Archives).Any(a =>
            InstallationProfileCatalogStore.Paths.Equals(a.Path, path)))
            return null;
        var holder = removalFiles.SingleOrDefault(h =>
            InstallationProfileCatalogStore.Paths.Equals(
            h.Inventory.Observation.Path, path));
        if (holder is null)
            throw new InvalidDataException(
                "package_control_original_archive_holder_required");
        holder.RequireCurrentWindows(draft.Request.OwnerSid);
        RequireCurrentWindows();
        return holder.Inventory;
    }

    /// <summary>
    /// Returns all removal holders sorted by path. This succeeds only when they correspond one to
    /// one with every recorded package file and archive, and there is at least one.
    /// </summary>
    internal IReadOnlyList<NativeRemovalInventoryFile>
        RemovalHoldersWindows()
    {
        RequireCurrentWindows();
        var files = packages.SelectMany(p => p.Files.Concat(p.Archives))
            .OrderBy(f => f.Path,
                InstallationProfileCatalogStore.Paths).ToArray();
        var holders = removalFiles.OrderBy(f => f.Inventory.Observation.Path,
            InstallationProfileCatalogStore.Paths).ToArray();
        Require(holders.Length > 0 && holders.Select(
            f => f.Inventory.Observation).SequenceEqual(files),
            "package_removal_original_holders_required");
        foreach (var holder in holders)
            holder.RequireCurrentWindows(draft.Request.OwnerSid);
        RequireCurrentWindows();
        return holders;
    }

    /// <summary>
    /// Projects the current state into the versioned observation record. Remaining root directories
    /// exclude removed paths and package directories. The residual factory compares this projection
    /// byte for byte with the approved record.
    /// </summary>
    internal UninstallPackageInventoryObservation ObserveWindows()
    {
        RequireCurrentWindows();
        var current = packages.Select(p => new InventoryPackageObservation(
            p.Plan.PackageSha256, p.Plan.Directory, p.Plan.Profiles,
            p.Archives, p.ArchiveDirectories, p.Directories, p.Files,
            p.Signatures,
            "CURRENT_ZIP_NAMESPACE_BYTES_AND_PUBLISHER_OBSERVED_RELEASE_AND_CLEANUP_APPROVAL_REQUIRED",
            "NOT_GRANTED")).ToArray();
        var removed = removalFiles.Where(h => h.RemovalConfirmed)
            .Select(h => h.Inventory.Observation.Path)
            .Concat(observedAbsent.Select(f => f.Path)).ToHashSet(
                InstallationProfileCatalogStore.Paths);
        var roots = rootNames.Where(path => !removed.Contains(path)
            && File.GetAttributes(path).HasFlag(FileAttributes.Directory)
            && !packages.Any(p => InstallationProfileCatalogStore.Paths.Equals(
                p.Plan.Directory, path))).ToArray();
        var observation = new UninstallPackageInventoryObservation(
            "cylavan.uninstall-package-inventory-observation.v2",
            current, roots, [.. otherTrees.Select(t => t.Observation)],
            "CURRENT_PACKAGES_AND_OTHER_TREE_NATIVE_BYTES_OBSERVED_COMPLETE_SEMANTIC_MANIFEST_REQUIRED",
            "NOT_GRANTED");
        RequireCurrentWindows();
        return observation;
    }

    /// <summary>
    /// Idempotent. The flag is set before releasing, so RequireCurrentWindows reports the inventory
    /// as released from then on.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (var i = owned.Count; --i >= 0;)
            owned[i].Dispose();
    }

    /// <summary>
    /// One opened package. Lease is the lease over its file parent directories; the archive parent
    /// lease is tracked only in directoryLeases.
    /// </summary>
    private sealed record Package(InventoryPackagePlan Plan,
        IReadOnlyList<Ralbevia.Updates.PackageInventoryFile> Inventory,
        NativeDirectoryLease Lease,
        InventoryDataFile[] Archives,
        InventoryPackageDirectory[] ArchiveDirectories,
        InventoryPackageDirectory[] Directories,
        InventoryDataFile[] Files, InventoryPackageSignature[] Signatures);
}
