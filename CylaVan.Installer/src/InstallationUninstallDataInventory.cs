/*
 * Builds an uninstall data-inventory snapshot of each collector profile's source storage on
 * Windows: it locates the storage directory, leases it and every session directory and file,
 * checks owners and ACLs, limits names, counts and sizes, then decrypts each session key and
 * inspects the queue files. The public and internal entry points all run ScanWindows and differ
 * only in how currency is rechecked and which callback receives the observation. Every lease stays
 * open until callbacks return, and requireNamespaces re-verifies the whole scanned namespace after
 * the scan and again after each callback.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation; using Ralbevia.Updates;

namespace CylaVan.Installer;

public static class InstallationUninstallDataInventory
{
    /// <summary>
    /// Every validation failure surfaces as InvalidDataException whose message is the short code
    /// passed in.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    internal static int SessionNumber(string name) {
        // NumberStyles.None rejects signs, spaces and separators, and the round-trip comparison
        // rejects leading zeros: "7" yields 7, while "007" parses to 7, formats back as "7" and
        // throws.
        Require(int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v >= 0 && v.ToString(CultureInfo.InvariantCulture) == name, "data_inventory_session");
        return v;
    }
    internal static bool KnownFile(string name) {
        if (new[] { "queue.db","queue-key.dpapi","capture.lock","uploader.lock","queue.db-wal","queue.db-shm","queue.db-journal","queue.db.ralbevia-quota-init","queue.db.ralbevia-quota-budget","queue.db.ralbevia-quota-lock" }.Contains(name, InstallationProfileCatalogStore.Paths)) return true;
        // A bare temp name is 40 characters: a 36-character "D"-format GUID plus ".tmp". The round
        // trip demands the lowercase canonical form, so an uppercase GUID parses but fails the
        // comparison, and the all-zero GUID is refused.
        if (name.Length == 40 && name.EndsWith(".tmp", StringComparison.Ordinal) && Guid.TryParseExact(name[..36], "D", out var tx) && tx != Guid.Empty && tx.ToString("D") == name[..36]) return true;
        // An ".owner" suffix is allowed only on the ralbevia-tmp prefix; after the six characters
        // are stripped, the rest must pass the same GUID check as the bare temp file.
        var p = name; if (p.EndsWith(".owner", StringComparison.Ordinal)) { if (!p.StartsWith("queue.db.ralbevia-tmp-", OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return false; p = p[..^6]; }
        // Both prefixes must be followed by exactly a 32-hex-digit "N" GUID in canonical
        // lowercase. The prefix itself matches case-insensitively on Windows, but the GUID part is
        // compared exactly.
        foreach (var prefix in new[] { "queue.db.ralbevia-tmp-", "queue.db.ralbevia-quota-budget." }) if (p.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) && Guid.TryParseExact(p[prefix.Length..], "N", out var g) && g != Guid.Empty && g.ToString("N") == p[prefix.Length..]) return true;
        return false;
    }
    /// <summary>
    /// Takes at most maximum+1 entries, so an oversized directory is detected without a full
    /// listing: with maximum 256, a 257th entry throws. Sorting with the catalog path comparer
    /// keeps later SequenceEqual comparisons independent of enumeration order.
    /// </summary>
    private static string[] Entries(string directory, int maximum) { var e = Directory.EnumerateFileSystemEntries(directory).Take(maximum + 1).Order(InstallationProfileCatalogStore.Paths).ToArray(); Require(e.Length <= maximum, "data_inventory_entries"); return e; }
    /// <summary>
    /// Accepts a file only if its owner is the expected SID and its rules are canonical. There must
    /// be one to three rules with distinct SIDs, the owner among them, and the rest drawn from
    /// LocalSystem and Administrators. Every rule must be an Allow of full control with no
    /// inheritance or propagation flags.
    /// </summary>
    internal static void RequireFileAcl(string owner, string actualOwner, bool canonical, IReadOnlyList<StorageAclRule> rules) {
        UserPrivateDirectory.RulesFor(owner);
        var allowed = new HashSet<string>(StringComparer.Ordinal) { owner, "S-1-5-18", "S-1-5-32-544" };
        Require(actualOwner == owner && canonical && rules.Count is >= 1 and <= 3 && rules.Any(r => r.Sid == owner) && rules.Select(r => r.Sid).Distinct(StringComparer.Ordinal).Count() == rules.Count &&
            rules.All(r => allowed.Contains(r.Sid) && r.Allow && r.Rights == WindowsPrivateDirectory.FullControlMask && r.Inheritance == 0 && r.Propagation == 0), "data_inventory_private_file");
    }
    /// <summary>
    /// Directories are checked by WindowsPrivateDirectory.Validate. For files, explicit and
    /// inherited rules are read as SIDs and passed to RequireFileAcl. A missing owner becomes an
    /// empty string, which cannot equal the expected owner.
    /// </summary>
    private static void OwnerWindows(string path, string sid, bool file = false) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("data_inventory_requires_native_windows");
        if (!file) { WindowsPrivateDirectory.Validate(path, sid); return; }
        var access = new FileInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner);
        var rules = access.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<System.Security.AccessControl.FileSystemAccessRule>().Select(r => new StorageAclRule(((System.Security.Principal.SecurityIdentifier)r.IdentityReference).Value, (int)r.FileSystemRights, r.AccessControlType == System.Security.AccessControl.AccessControlType.Allow, r.IsInherited, (int)r.InheritanceFlags, (int)r.PropagationFlags)).ToArray();
        RequireFileAcl(sid, (access.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier)?.Value ?? "", access.AreAccessRulesCanonical, rules);
    }
    public static UninstallDataInventoryObservation InspectWindows(string documentPath, string documentSha256) => InspectCoreWindows(documentPath, documentSha256, false);
    /// <summary>
    /// Same scan as InspectWindows, but it also hands the observation to the evidence lease's
    /// cleanup-data match and relabels the returned status.
    /// </summary>
    public static UninstallDataInventoryObservation InspectAndMatchCleanupWindows(string documentPath, string documentSha256) => InspectCoreWindows(documentPath, documentSha256, true);
    private static UninstallDataInventoryObservation InspectCoreWindows(string documentPath, string documentSha256, bool matchCleanup) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("data_inventory_requires_native_windows");
        // Existing profile fences are held before scanning, and the evidence lease is disposed
        // only after the scan and any cleanup match finish.
        using var evidence = UninstallEvidenceLease.OpenFenceRecoveryWindows(documentPath, documentSha256);
        evidence.HoldExistingProfileFencesWindows();
        // The currency check is evaluated with the current UTC time each time the scan calls it.
        return ScanWindows(evidence.ProfilesForInventory(), evidence.Request.OwnerSid, evidence.Request.InstallationId, evidence.Request.UninstallId, () => evidence.RequireCurrent(DateTimeOffset.UtcNow), matchCleanup ? new Action<UninstallDataInventoryObservation>(evidence.RequireCleanupDataMatchesWindows) : null, matchCleanup);
    }
    /// <summary>
    /// The draft is created inside the scan callback, so it is built while all leases are held and
    /// is rechecked by requireNamespaces. A final draft currency check follows, and a null result
    /// throws.
    /// </summary>
    public static UninstallDraftObservation PrepareDraftWindows(string documentPath, string documentSha256) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("uninstall_draft_requires_native_windows");
        using var draft = UninstallDraftLease.OpenWindows(documentPath, documentSha256);
        UninstallDraftObservation? result = null;
        ScanWindows(draft.Profiles, draft.Request.OwnerSid, draft.Request.InstallationId, draft.Request.UninstallId, draft.RequireCurrent, data => result = draft.Create(data), false);
        draft.RequireCurrent();
        return result ?? throw new InvalidDataException("uninstall_draft_observation");
    }
    /// <summary>
    /// Checks the draft before scanning, and at every scan checkpoint requires both the draft and
    /// the caller's graph to be current.
    /// </summary>
    internal static void ScanDraftWindows(UninstallDraftLease draft, Action<UninstallDataInventoryObservation> consume, Action requireGraphCurrent) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("data_inventory_requires_native_windows");
        draft.RequireCurrent();
        ScanWindows(draft.Profiles, draft.Request.OwnerSid, draft.Request.InstallationId, draft.Request.UninstallId, () => { draft.RequireCurrent(); requireGraphCurrent(); }, consume, false);
    }
    /// <summary>
    /// Like ScanDraftWindows, but draws profiles and request from an inventory context.
    /// </summary>
    internal static void ScanContextWindows(NativeUninstallInventoryContext context, Action<UninstallDataInventoryObservation> consume, Action requireGraphCurrent) {
        context.RequireCurrent();
        var request = context.Request;
        ScanWindows(context.Profiles, request.OwnerSid, request.InstallationId, request.UninstallId, () => { context.RequireCurrent(); requireGraphCurrent(); }, consume, false);
    }
    /// <summary>
    /// The consumer receives requireNamespaces, so it can re-verify the held namespace at points of
    /// its choosing during its own work.
    /// </summary>
    internal static void ScanContextHeldWindows(NativeUninstallInventoryContext context, Action<UninstallDataInventoryObservation, Action> consume, Action requireGraphCurrent) {
        context.RequireCurrent();
        var request = context.Request;
        ScanWindows(context.Profiles, request.OwnerSid, request.InstallationId, request.UninstallId, () => { context.RequireCurrent(); requireGraphCurrent(); }, null, false, consume);
    }
    /// <summary>
    /// Refuses unfenced contexts. In this mode files are opened through NativeRemovalInventoryFile,
    /// and the consumer gets those wrappers together with the recheck action.
    /// </summary>
    internal static void ScanContextRemovalHeldWindows(NativeUninstallInventoryContext context, Action<UninstallDataInventoryObservation, Action, IReadOnlyList<NativeRemovalInventoryFile>> consume, Action requireGraphCurrent) {
        context.RequireCurrent();
        if (!context.IsFenced) throw new InvalidDataException("removal_inventory_fences_required");
        var request = context.Request;
        ScanWindows(context.Profiles, request.OwnerSid, request.InstallationId, request.UninstallId, () => { context.RequireCurrent(); requireGraphCurrent(); }, null, false, null, consume);
    }
    private static UninstallDataInventoryObservation ScanWindows(IReadOnlyList<CollectorProfile> profiles, string ownerSid, Guid installationId, Guid uninstallId, Action requireCurrent, Action<UninstallDataInventoryObservation>? consume, bool matchedCleanup, Action<UninstallDataInventoryObservation, Action>? consumeHeld = null, Action<UninstallDataInventoryObservation, Action, IReadOnlyList<NativeRemovalInventoryFile>>? consumeRemoval = null) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("data_inventory_requires_native_windows");
        // held collects every disposable in acquisition order. The other lists record what
        // requireNamespaces must re-verify: file leases, directory leases, sorted directory
        // listings, absent source directories, owner/ACL checks and removal wrappers.
        var held = new List<IDisposable>(); var files = new List<NativeInventoryFile>(); var directories = new List<NativeDirectoryLease>(); var namespaces = new List<(string Path, string[] Entries)>(); var missing = new List<string>(); var aclChecks = new List<(string Path, bool File)>(); var removalFiles = new List<NativeRemovalInventoryFile>();
        void requireNamespaces() {
            // Paths whose removal a consumer confirmed are excluded from file and file-ACL
            // rechecks and from expected listings, and must now be absent.
            var removed = removalFiles.Where(f => f.RemovalConfirmed).Select(f => f.Inventory.Observation.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
            requireCurrent();
            foreach (var file in files) if (!removed.Contains(file.Observation.Path)) file.RequireCurrentWindows();
            foreach (var directory in directories) directory.RequireCurrentWindows();
            foreach (var check in aclChecks) if (!check.File || !removed.Contains(check.Path)) OwnerWindows(check.Path, ownerSid, check.File);
            // Passing the recorded count as the maximum makes any growth throw inside Entries.
            // Otherwise the current listing must equal the recorded one minus removed paths.
            foreach (var (p, e) in namespaces) Require(Entries(p, e.Length).SequenceEqual(e.Where(x => !removed.Contains(x)), InstallationProfileCatalogStore.Paths), "data_inventory_namespace_changed");
            // A removed path that still resolves means something new occupies it. Only
            // FileNotFoundException counts as absent here.
            foreach (var p in removed) {
                try { _ = File.GetAttributes(p); } catch (FileNotFoundException) { continue; }
                throw new InvalidDataException("data_inventory_removed_path_replaced");
            }
            // Source directories that were absent at scan time must still be absent, otherwise the
            // recorded "not provisioned" result is stale.
            foreach (var p in missing) {
                try { _ = File.GetAttributes(p); } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { continue; }
                throw new InvalidDataException("data_inventory_namespace_changed");
            }
        }
        // total and count accumulate across all profiles and sessions, not per session.
        long total = 0; int count = 0; var scopes = new List<InventoryProfileData>();
        // Every directory lease is both disposed at the end and rechecked by requireNamespaces.
        void add(string directory) { var d = NativeDirectoryLease.AcquireWindows(new[] { directory }); held.Add(d); directories.Add(d); }
        // The finally block disposes leases in reverse acquisition order, after every callback has
        // run, so consumers act while the namespace is still pinned.
        try {
            foreach (var profile in profiles) {
                requireCurrent(); var directory = UserStorage.SourceDirectoryFor(profile.Scope);
                // For an absent storage directory, walk up to the nearest existing ancestor and
                // lease it. The profile is recorded with no sessions. Running out of parents
                // throws.
                try { _ = File.GetAttributes(directory); } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
                    var ancestor = Path.GetDirectoryName(directory);
                    while (true) {
                        try { _ = File.GetAttributes(ancestor!); break; }
                        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { ancestor = Path.GetDirectoryName(ancestor) ?? throw new InvalidDataException("data_inventory_ancestor"); }
                    }
                    add(ancestor!); missing.Add(directory); scopes.Add(new InventoryProfileData(profile.Scope, directory, "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION", Array.Empty<InventoryDataSession>())); continue;
                }
                add(directory);
                // The storage root may hold at most 256 entries, and each one is treated as a
                // session directory.
                OwnerWindows(directory, ownerSid); aclChecks.Add((directory, false)); var roots = Entries(directory, 256); namespaces.Add((directory, roots)); var sessions = new List<InventoryDataSession>();
                foreach (var sessionDirectory in roots) {
                    // Each session directory needs a canonical decimal name and at most 128
                    // entries, all with known file names.
                    var number = SessionNumber(Path.GetFileName(sessionDirectory)); add(sessionDirectory); OwnerWindows(sessionDirectory, ownerSid); aclChecks.Add((sessionDirectory, false)); var entries = Entries(sessionDirectory, 128); namespaces.Add((sessionDirectory, entries));
                    Require(entries.All(p => KnownFile(Path.GetFileName(p))), "data_inventory_unknown_file");
                    // A session missing either the queue database or its key file is rejected
                    // instead of being reported partially.
                    Require(entries.Any(p => InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(p), "queue.db")) && entries.Any(p => InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(p), "queue-key.dpapi")), "data_inventory_incomplete_session");
                    var inventory = new List<NativeInventoryFile>();
                    foreach (var path in entries) {
                        OwnerWindows(path, ownerSid, true); aclChecks.Add((path, true));
                        // Key files and names ending in ".tmp" (case-sensitive) are capped at 16
                        // KiB; every other file is capped at 2 GiB.
                        var limit = InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(path), "queue-key.dpapi") || path.EndsWith(".tmp", StringComparison.Ordinal) ? 16L * 1024 : 2L * 1024 * 1024 * 1024;
                        bool lockFile = new[] { "capture.lock", "uploader.lock" }.Contains(Path.GetFileName(path), InstallationProfileCatalogStore.Paths);
                        NativeInventoryFile inv;
                        // In removal mode the removal wrapper is held and its inner inventory file
                        // is used, so later steps are the same in both modes.
                        if (consumeRemoval is null) { inv = NativeInventoryFile.OpenWindows(path, limit, lockFile); held.Add(inv); }
                        else { var removal = NativeRemovalInventoryFile.OpenWindows(path, limit, ownerSid, lockFile); held.Add(removal); removalFiles.Add(removal); inv = removal.Inventory; }
                        // Checked addition throws on overflow. Overall caps are 16 GiB
                        // (17179869184 = 16 × 1024³) and 8192 files.
                        files.Add(inv); inventory.Add(inv); total = checked(total + inv.Observation.Bytes); Require(total <= 17179869184 && ++count <= 8192, "data_inventory_total_bound");
                    }
                    // Single cannot find zero key files because of the presence check above. The
                    // key is read through the held lease, not by reopening the path.
                    using var key = new MemoryStream(); inventory.Single(f => InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(f.Observation.Path), "queue-key.dpapi")).CopyToMemoryWindows(key); var keyBytes = UserStorage.LoadExistingKey(key, profile.Scope);
                    try {
                        // Only the database, WAL and journal files are passed, keyed by lowercase
                        // name and read lazily through their leases. The decrypted key is zeroed
                        // in the finally block even if inspection throws.
                        var snapshot = QueueMemorySnapshot.Inspect(inventory.Where(f => new[] { "queue.db", "queue.db-wal", "queue.db-journal" }.Contains(Path.GetFileName(f.Observation.Path), InstallationProfileCatalogStore.Paths)).ToDictionary(f => Path.GetFileName(f.Observation.Path).ToLowerInvariant(), f => (Action<Stream>)f.CopyToMemoryWindows, StringComparer.Ordinal), keyBytes, profile.Scope);
                        sessions.Add(new InventoryDataSession(number, sessionDirectory, snapshot, inventory.Select(f => f.Observation).ToArray()));
                    } finally { CryptographicOperations.ZeroMemory(keyBytes); }
                }
                scopes.Add(new InventoryProfileData(profile.Scope, directory, "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE", sessions.ToArray()));
            }
            // The namespace is re-verified after all profiles are scanned and before the
            // observation is built.
            requireNamespaces();
            var observation = new UninstallDataInventoryObservation("cylavan.uninstall-data-inventory-observation.v1", installationId, uninstallId, scopes.ToArray(), "DATA_SNAPSHOT_OBSERVED_CLEANUP_MANIFEST_AND_IDENTITY_NOT_AUTHORIZED", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
            // The serialized observation may not exceed 1 MiB.
            Require(JsonSerializer.SerializeToUtf8Bytes(observation).Length <= 1024 * 1024, "data_inventory_output_bound");
            // Each callback is followed by another full recheck, so any change made during the
            // consumer's work fails the call.
            if (consume is not null) { consume(observation); requireNamespaces(); }
            if (consumeHeld is not null) { consumeHeld(observation, requireNamespaces); requireNamespaces(); }
            if (consumeRemoval is not null) { consumeRemoval(observation, requireNamespaces, removalFiles.AsReadOnly()); requireNamespaces(); }
            return matchedCleanup ? observation with { Status = "SIGNED_CLEANUP_MANIFEST_DATA_MATCHED_IDENTITY_AND_PACKAGE_NOT_AUTHORIZED" } : observation;
        } finally { for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose(); }
    }
}
