/*
 * Builds a Windows-only snapshot of the control files and top-level directories tied to an
 * uninstall draft, then rechecks that snapshot whenever it is used. OpenContextWindows takes the
 * planned bindings and adds a required journal binding for each profile's promotion history. It
 * opens or borrows a handle for each file it meets, leases each root directory, records the root's
 * sorted entry names, and classifies each entry into an observation row. The held handles, leases,
 * recorded entries and rows are the shared state. RequireCurrentWindows compares that state
 * against disk and against the draft, rotation and enrollment inventories. ObserveWindows,
 * RecoveryInputsWindows and RequireSignedProfileHistoryWindows run that recheck, and Dispose
 * releases what the instance opened.
 */
namespace CylaVan.Installer;

using Ralbevia.Updates;
using CylaVan.Windows;
using Ralbevia.Foundation;
using System.Text.Json;

internal sealed class NativeUninstallControlInventory : IDisposable {
    /// <summary>
    /// The context the inventory was built from. RecoveryInputsWindows rejects any other instance
    /// by reference.
    /// </summary>
    private readonly NativeUninstallInventoryContext draft;
    private readonly NativeRotationOriginInventory rotation;
    private readonly NativeEnrollmentOriginInventory enrollment;
    /// <summary>
    /// Replaced during opening by the merged set that includes the historical journal bindings,
    /// sorted by path.
    /// </summary>
    private InventoryControlBinding[] bindings;
    /// <summary>
    /// Optional. When it is null, no registered archive is borrowed or added as absent, and no held
    /// file may count as a removed archive.
    /// </summary>
    private NativeUninstallPackageInventory? packageSource;
    private bool disposed;
    /// <summary>
    /// Only handles and leases this instance acquired itself. Files borrowed from the rotation,
    /// enrollment or package inventories are left out, so Dispose does not release them.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    private readonly List<NativeDirectoryLease> directories = [];
    private readonly List<NativeInventoryFile> files = [];
    /// <summary>
    /// Each leased root with the sorted entry names it had at opening. Later listings must match
    /// these names exactly.
    /// </summary>
    private readonly List<InventoryControlNamespace> namespaces = [];
    private readonly List<InventoryControlFile> observations = [];
    private readonly List<InventoryControlChildDirectory> children = [];
    /// <summary>
    /// Roots that were absent at opening and hold no required binding. RequireCurrentWindows throws
    /// if any of them appears later.
    /// </summary>
    private readonly List<string> deferredRoots = [];

    private NativeUninstallControlInventory(NativeUninstallInventoryContext draft,
        NativeRotationOriginInventory rotation, NativeEnrollmentOriginInventory enrollment,
        InventoryControlBinding[] bindings) {
        this.draft = draft;
        this.rotation = rotation;
        this.enrollment = enrollment;
        this.bindings = bindings;
    }
    /// <summary>
    /// Takes at most 4097 entries, so a 4097th entry proves the 4096 bound is exceeded without
    /// listing a huge directory. Sorting with the catalog path comparer lets listings be compared
    /// with SequenceEqual.
    /// </summary>
    private static string[] Names(string root) {
        var names = Directory.EnumerateFileSystemEntries(root).Take(4097)
            .Order(InstallationProfileCatalogStore.Paths).ToArray();
        if (names.Length > 4096)
            throw new InvalidDataException("control_inventory_namespace_bound");
        return names;
    }
    /// <summary>
    /// Builds the inventory context from the draft lease and hands off to OpenContextWindows
    /// without a package source.
    /// </summary>
    internal static NativeUninstallControlInventory OpenWindows(
            UninstallDraftLease draft, NativeRotationOriginInventory rotation,
            NativeEnrollmentOriginInventory enrollment) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "control_inventory_requires_native_windows");
        return OpenContextWindows(NativeUninstallInventoryContext.FromDraftWindows(draft),
            rotation, enrollment);
    }
    internal static NativeUninstallControlInventory OpenContextWindows(
            NativeUninstallInventoryContext draft, NativeRotationOriginInventory rotation,
            NativeEnrollmentOriginInventory enrollment,
            NativeUninstallPackageInventory? packageSource = null) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "control_inventory_requires_native_windows");
        draft.RequireCurrent();
        var profiles = draft.Profiles;
        var bindings = UninstallControlInventory.Plan(draft.Request, profiles,
            draft.ControlConfigurations().Select(c => c.JournalPath).ToArray());
        // Created before the try block so the catch can dispose whatever was acquired before a
        // failure.
        var value = new NativeUninstallControlInventory(draft, rotation, enrollment,
            bindings) { packageSource = packageSource };
        try {
            // Maps each path to its held handle, so a file opened earlier is reused when a
            // directory listing reaches it. Add throws if two sources supply the same path.
            var byPath = new Dictionary<string, NativeInventoryFile>(
                InstallationProfileCatalogStore.Paths);
            var configurations = draft.ControlConfigurations();
            // ToDictionary throws if the plan holds two bindings with the same path. The indexer
            // below throws if a current journal path is missing from the plan.
            var configured = bindings.ToDictionary(b => b.Path,
                InstallationProfileCatalogStore.Paths);
            foreach (var configuration in configurations)
                configured[configuration.JournalPath] = configured[
                    configuration.JournalPath] with { Required = true };
            // Index i pairs profiles[i], Request.Members[i] and configurations[i].
            for (var index = 0; index < profiles.Count; ++index) {
                var member = draft.Request.Members[index];
                foreach (var path in new[] { member.StatePath, member.ConfigurationPath }) {
                    // The state and configuration files are opened with a fixed maximum of
                    // 1048576. They are held before their histories are read, so the checks at the
                    // end of the loop can confirm nothing changed during the reads.
                    var borrowed = NativeInventoryFile.OpenWindows(path, 1048576L);
                    value.owned.Add(borrowed);
                    byPath.Add(path, borrowed);
                }
                var versions = ProfileVersionStore.ReadCleanupHistory(member.StatePath,
                    configurations[index].Current);
                var promotions = ProfileConfigurationStore.ReadCleanupHistory(
                    member.ConfigurationPath, configurations[index]);
                UninstallProfileHistory.RequireComplete(configurations[index], versions,
                    promotions);
                // Each promotion's previous journal must be present, so it becomes a required
                // binding.
                foreach (var promotion in promotions) {
                    var path = promotion.Previous.JournalPath;
                    InstallationProfileCatalogStore.PathValue(path);
                    if (configured.TryGetValue(path, out var historical)) {
                        // Exact known roles only. Any attempt to repurpose an
                        // accounting/state/config/package/origin path as journal
                        // evidence is rejected instead of opened by alias.
                        if (historical.Role is not ("UPDATE_ACCEPTANCE_SQLITE"
                                or "HISTORICAL_UPDATE_ACCEPTANCE_SQLITE")
                            || !historical.Scopes.SequenceEqual(
                                [profiles[index].Scope]))
                            throw new InvalidDataException("control_history_journal_alias");
                        // An existing binding at that path becomes required. A path the plan lacks
                        // is added as a historical journal binding, scoped only to this profile
                        // and marked required, with maximum 2147483648.
                        configured[path] = historical with { Required = true };
                    } else configured.Add(path, new InventoryControlBinding(path,
                        "HISTORICAL_UPDATE_ACCEPTANCE_SQLITE", [profiles[index].Scope],
                        true, 2147483648L));
                }
                byPath[member.StatePath].RequireCurrentWindows();
                byPath[member.ConfigurationPath].RequireCurrentWindows();
            }
            // The 4096 bound is applied after the historical journals are added.
            if (configured.Count > 4096)
                throw new InvalidDataException("control_history_journal_bound");
            bindings = configured.Values.OrderBy(b => b.Path,
                InstallationProfileCatalogStore.Paths).ToArray();
            value.bindings = bindings;
            // Rotation and enrollment files are borrowed, not owned. Add throws if either
            // inventory reports a path that is already held.
            foreach (var borrowed in rotation.ControlFiles().Concat(
                    enrollment.ControlFiles()))
                byPath.Add(borrowed.Observation.Path, borrowed);
            // Each draft stream must match exactly one binding, because Single throws on zero or
            // on several. The stream is wrapped using that binding's maximum.
            foreach (var stream in draft.ControlStreams()) {
                var path = stream.Name;
                var binding = bindings.Single(b => InstallationProfileCatalogStore.Paths
                    .Equals(b.Path, path));
                var borrowed = NativeInventoryFile.BorrowWindows(stream, path, binding.Maximum);
                value.owned.Add(borrowed);
                byPath.Add(path, borrowed);
            }
            // The bound covers all roots together. For example, roots with 3000 and 1200 entries
            // sum to 4200 and throw, even though each one passes Names on its own.
            var totalEntries = 0;
            foreach (var root in UninstallControlInventory.Roots(draft.Request, bindings)) {
                // Only a missing root holding no required binding is deferred. A missing root that
                // holds a required binding still goes on to the lease call below.
                if (!Directory.Exists(root) && !bindings.Any(b => b.Required
                    && InstallationProfileCatalogStore.Paths.Equals(
                        Path.GetDirectoryName(b.Path), root))) {
                    value.deferredRoots.Add(root); continue;
                }
                // The lease is taken before validation and listing, so both see the held
                // directory.
                var directory = NativeDirectoryLease.AcquireWindows([root]);
                value.owned.Add(directory);
                value.directories.Add(directory);
                WindowsPrivateDirectory.Validate(root, draft.Request.OwnerSid);
                var names = Names(root);
                if ((totalEntries += names.Length) > 4096)
                    throw new InvalidDataException("control_inventory_total_bound");
                value.namespaces.Add(new InventoryControlNamespace(
                    directory.ObserveControlWindows(root), names));
                foreach (var path in names) {
                    var binding = UninstallControlInventory.Classify(path, bindings,
                        draft.Request, profiles);
                    // A subdirectory is leased and recorded but not listed. A required binding
                    // that resolves to a directory throws.
                    if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) {
                        if (binding.Required) throw new InvalidDataException(
                            "control_inventory_required_directory");
                        var child = NativeDirectoryLease.AcquireWindows([path]);
                        value.owned.Add(child);
                        value.directories.Add(child);
                        value.children.Add(new InventoryControlChildDirectory(
                            child.ObserveControlWindows(path),
                            "CHILD_DIRECTORY_NOT_RECURSED_NO_CLEANUP_MEMBERSHIP"));
                        continue;
                    }
                    // A path not yet held is tried through the package source first when its role
                    // is a registered package; that borrowed handle is not owned. Any other path
                    // is opened with the binding's maximum and owned.
                    if (!byPath.TryGetValue(path, out var borrowed)) {
                        borrowed = binding.Role == "REGISTERED_PACKAGE_NOT_VERIFIED"
                            ? packageSource?.BorrowRegisteredArchiveWindows(draft, path) : null;
                        if (borrowed == null) {
                            borrowed = NativeInventoryFile.OpenWindows(path, binding.Maximum);
                            value.owned.Add(borrowed);
                        }
                        byPath.Add(path, borrowed);
                    }
                    // The owner check also covers borrowed handles.
                    NativeRotationOriginInventory.CheckOwnerWindows(borrowed,
                        draft.Request.OwnerSid);
                    value.files.Add(borrowed);
                    var originHolder = binding.Role is "HELD_ROTATION_ORIGIN"
                        or "HELD_ENROLLMENT_ORIGIN";
                    // The row is built first because the core verification takes it as input.
                    var row = new InventoryControlFile(borrowed.Observation, binding.Role,
                        binding.Scopes, originHolder ? "VERIFIED_BY_SIBLING_ORIGIN_HOLDER"
                            : "RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED",
                        "NOT_GRANTED");
                    // A non-null result from the draft's core verification replaces the role-based
                    // default. A null result leaves that default unchanged.
                    row = row with { SemanticVerification =
                        draft.VerifyCoreControlWindows(row) ?? (originHolder
                            ? "VERIFIED_BY_SIBLING_ORIGIN_HOLDER"
                            : "RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED") };
                    // Checked again after verification, because verification reads the file.
                    borrowed.RequireCurrentWindows();
                    value.observations.Add(row);
                }
            }
            // An archive reported absent must not also have been observed. Its parent directory
            // must be a recorded namespace, and its path is merged into that namespace's entries
            // in comparer order.
            foreach (var missing in packageSource?.AbsentArchiveControlsWindows(draft)
                    ?? []) {
                if (value.observations.Any(o =>
                        InstallationProfileCatalogStore.Paths.Equals(o.File.Path, missing.File.Path)))
                    throw new InvalidDataException("control_residual_archive_present");
                var index = value.namespaces.FindIndex(n =>
                    InstallationProfileCatalogStore.Paths.Equals(n.Directory.Path,
                        Path.GetDirectoryName(missing.File.Path)));
                if (index < 0)
                    throw new InvalidDataException("control_residual_archive_namespace_required");
                var namespaceRecord = value.namespaces[index];
                value.namespaces[index] = namespaceRecord with {
                    Entries = namespaceRecord.Entries.Append(missing.File.Path)
                        .Order(InstallationProfileCatalogStore.Paths).ToArray() };
                value.observations.Add(missing);
            }
            // Checked after the absent archives are added, so those archives count as present.
            UninstallControlInventory.RequirePresent(bindings,
                value.observations.Select(f => f.File.Path));
            // The first run stores each resume or pause verification. Later runs must reproduce
            // exactly the stored value.
            value.RequireProfileHistoryWindows(initializeResume: true);
            // Profile state and configuration rows are relabeled only after the cross-store
            // history check above has passed.
            for (var index = 0; index < value.observations.Count; ++index)
                if (value.observations[index].Role
                    is "PROFILE_VERSION_STATE" or "PROFILE_CONFIGURATION")
                    value.observations[index] = value.observations[index] with {
                        SemanticVerification =
                            "CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT" };
            value.RequireCurrentWindows();
            return value;
        } catch { value.Dispose(); throw; }
    }
    /// <summary>
    /// Rechecks the snapshot before and after building the record. Absent lists only optional
    /// bindings with no observed row. Rows are sorted by path, and package paths are deduplicated
    /// with the path comparer.
    /// </summary>
    internal UninstallControlInventoryObservation ObserveWindows() {
        RequireCurrentWindows();
        var observed = observations.Select(f => f.File.Path).ToHashSet(
            InstallationProfileCatalogStore.Paths);
        var absent = bindings.Where(b => !b.Required && !observed.Contains(b.Path))
            .ToArray();
        var value = new UninstallControlInventoryObservation(
            "cylavan.uninstall-control-inventory-observation.v1", draft.Request.InstallationId,
            draft.Request.UninstallId, draft.Request.CatalogSha256, [.. namespaces],
            observations.OrderBy(o => o.File.Path, InstallationProfileCatalogStore.Paths)
                .ToArray(), [.. children], absent, deferredRoots.ToArray(),
            draft.Request.Members.Select(m => m.PackagePath).Distinct(
                InstallationProfileCatalogStore.Paths).ToArray(),
            "REGISTERED_TOP_LEVEL_NAMESPACES_OBSERVED_PACKAGE_RECURSION_SEMANTICS_AND_APPROVED_MANIFEST_REQUIRED",
            "NOT_GRANTED");
        RequireCurrentWindows();
        return value;
    }

    /// <summary>
    /// Re-reads each profile's histories between currency checks of the held state and
    /// configuration handles. For example, a policy path P is checked at P.resume.sqlite and
    /// P.update-paused. A path with no observed row is skipped. A PROFILE_RESUME_SQLITE row is
    /// checked against its audit history, and any other role at those paths gets the pause check.
    /// </summary>
    private void RequireProfileHistoryWindows(bool initializeResume = false) {
        draft.RequireCurrent();
        var request = draft.Request;
        var profiles = draft.Profiles;
        var configurations = draft.ControlConfigurations();
        for (var index = 0; index < profiles.Count; ++index) {
            var member = request.Members[index];
            // Single throws unless exactly one held handle matches the path.
            var state = files.Single(f => InstallationProfileCatalogStore.Paths
                .Equals(f.Observation.Path, member.StatePath));
            var configuration = files.Single(f => InstallationProfileCatalogStore.Paths
                .Equals(f.Observation.Path, member.ConfigurationPath));
            state.RequireCurrentWindows(); configuration.RequireCurrentWindows();
            var versions = ProfileVersionStore.ReadCleanupHistory(member.StatePath,
                configurations[index].Current);
            var configurationFacts = ProfileConfigurationStore.ReadCleanupHistory(
                member.ConfigurationPath, configurations[index]);
            UninstallProfileHistory.RequireComplete(configurations[index], versions,
                configurationFacts);
            var resumePaths = new[] { profiles[index].PolicyPath + ".resume.sqlite",
                profiles[index].PolicyPath + ".update-paused" };
            foreach (var path in resumePaths) {
                var position = observations.FindIndex(o =>
                    InstallationProfileCatalogStore.Paths.Equals(o.File.Path, path));
                if (position < 0) continue;
                var observation = observations[position];
                var authenticated = files.Single(f => InstallationProfileCatalogStore.Paths
                    .Equals(f.Observation.Path, path));
                authenticated.RequireCurrentWindows();
                var verification = observation.Role == "PROFILE_RESUME_SQLITE"
                    ? UninstallResumeHistory.Require(configurations[index], versions,
                        configurationFacts, CaptureResumeAuditStore.ReadCleanupHistory(path))
                    : UninstallResumeHistory.RequirePause(configurations[index],
                        configurationFacts, observation);
                authenticated.RequireCurrentWindows();
                if (initializeResume) observations[position] = observation with {
                    SemanticVerification = verification };
                else if (observation.SemanticVerification != verification)
                    throw new InvalidDataException("resume_inventory_semantics_changed");
            }
            state.RequireCurrentWindows(); configuration.RequireCurrentWindows();
        }
        draft.RequireCurrent();
    }
    /// <summary>
    /// Checks that the same context is passed and that signed history is intact before selecting
    /// rows. Each selected row is matched to the held handle whose observation equals it, then that
    /// handle's owner and currency are checked.
    /// </summary>
    internal (InventoryControlFile Control, NativeInventoryFile File)[] RecoveryInputsWindows(
            NativeUninstallInventoryContext context, ControlRemovalIntents document) {
        if (!ReferenceEquals(draft, context)) throw new InvalidDataException(
            "control_recovery_original_context_required");
        RequireCurrentWindows();
        RequireSignedProfileHistoryWindows();
        var inputs = NativeControlRecovery.InputRowsCore(document, ObserveWindows().Files)
            .Select(row => (row, files.Single(file => file.Observation == row.File))).ToArray();
        foreach (var input in inputs) {
            NativeRotationOriginInventory.CheckOwnerWindows(input.Item2,
                draft.Request.OwnerSid);
            input.Item2.RequireCurrentWindows();
        }
        RequireCurrentWindows();
        return inputs;
    }

    /// <summary>
    /// For each configuration, checks the current journal through the draft between two currency
    /// checks of its handle. Each promotion's previous journal is checked the same way, using the
    /// historical verification.
    /// </summary>
    internal void RequireSignedProfileHistoryWindows() {
        RequireCurrentWindows();
        var request = draft.Request; var configurations = draft.ControlConfigurations();
        for (var index = 0; index < configurations.Length; ++index) {
            var journal = files.Single(f => InstallationProfileCatalogStore.Paths
                .Equals(f.Observation.Path, configurations[index].JournalPath));
            journal.RequireCurrentWindows();
            draft.VerifyCurrentJournalWindows(configurations[index].Current.Scope);
            journal.RequireCurrentWindows();
            foreach (var promotion in ProfileConfigurationStore.ReadCleanupHistory(
                    request.Members[index].ConfigurationPath, configurations[index])) {
                var source = files.Single(f => InstallationProfileCatalogStore.Paths
                    .Equals(f.Observation.Path, promotion.Previous.JournalPath));
                source.RequireCurrentWindows();
                draft.VerifyHistoricalOperationWindows(promotion);
                source.RequireCurrentWindows();
            }
        }
        RequireCurrentWindows();
    }

    /// <summary>
    /// Checks run in this order: platform, released flag, draft, rotation, enrollment, directory
    /// leases, namespaces, deferred roots, files, core semantics, then profile history.
    /// </summary>
    internal void RequireCurrentWindows() {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "control_inventory_requires_native_windows");
        if (this.disposed) throw new InvalidDataException("control_inventory_released");
        draft.RequireCurrent();
        rotation.RequireCurrentWindows();
        enrollment.RequireCurrentWindows();
        foreach (var directory in directories) directory.RequireCurrentWindows();
        // Archive paths the package source confirms as removed are excluded from the namespace
        // comparison and the owner check.
        var removed = (packageSource?.ConfirmedArchivePathsWindows() ?? [])
            .ToHashSet(InstallationProfileCatalogStore.Paths);
        foreach (var record in namespaces) {
            WindowsPrivateDirectory.Validate(record.Directory.Path, draft.Request.OwnerSid);
            // Any added, missing or renamed entry, other than a confirmed removed archive, breaks
            // the sequence match and throws.
            if (!Names(record.Directory.Path).SequenceEqual(record.Entries.Where(
                    p => !removed.Contains(p)), InstallationProfileCatalogStore.Paths))
                throw new InvalidDataException("control_inventory_namespace_changed");
        }
        foreach (var path in deferredRoots)
            if (Directory.Exists(path)) throw new InvalidDataException(
                "control_inventory_deferred_root_changed");
        // A held file that is not removed must still pass the owner check. A removed file must be
        // confirmed by the package source and must match a registered-package row.
        foreach (var file in files) {
            if (!removed.Contains(file.Observation.Path)) {
                NativeRotationOriginInventory.CheckOwnerWindows(file, draft.Request.OwnerSid);
                continue;
            }
            if (packageSource == null || !packageSource
                    .IsConfirmedRemovedArchiveWindows(file)
                || !observations.Any(o => o.File == file.Observation
                    && o.Role == "REGISTERED_PACKAGE_NOT_VERIFIED"))
                throw new InvalidDataException("control_inventory_original_removed_archive_required");
        }
        // A null result means the draft does not treat the row as a core control, so the row is
        // skipped. Any other value must equal the stored one.
        foreach (var observation in observations) {
            var semantic = draft.VerifyCoreControlWindows(observation);
            if (semantic != null && semantic != observation.SemanticVerification)
                throw new InvalidDataException("core_control_semantics_changed");
        }
        RequireProfileHistoryWindows(); draft.RequireCurrent();
    }
    /// <summary>
    /// Disposing twice does nothing. Disposal runs in reverse order of acquisition, so later
    /// handles and child leases are released before the earlier ones. After this,
    /// RequireCurrentWindows throws.
    /// </summary>
    public void Dispose() {
        if (this.disposed) return;
        this.disposed = true;
        for (var index = owned.Count - 1; index >= 0; --index) owned[index].Dispose();
    }
}
