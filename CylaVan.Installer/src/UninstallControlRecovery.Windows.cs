/*
 * Builds a copy plan from canonical removal-intent JSON and observed inventory rows. It then
 * copies each candidate control file, plus each SQLite store it relies on and that store's -wal,
 * -shm or -journal sidecars, into a private directory. Each source gets its own hashed folder, and
 * an exact control-plan.json sits beside them. OpenWindows computes the plan, optionally performs
 * the copies, then reopens every folder and file as held leases and handles and checks them
 * against the plan. Copied histories are verified by staging database copies in a throwaway
 * sibling directory and passing the context a path mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>Copies required other-profile control bytes and exactly the manifest's SQLite dependencies, without granting copied-object or physical authority.</summary>
internal sealed class NativeControlRecovery : IDisposable
{
    private readonly NativeUninstallInventoryContext context;
    /// <summary>
    /// Invoked as an extra currency check before and after guarded steps; anything it throws aborts
    /// the operation.
    /// </summary>
    private readonly Action current;
    private readonly string directory;
    /// <summary>
    /// Serialized plan bytes; RequireCurrentWindows compares the held manifest's hash against the
    /// hash of these bytes.
    /// </summary>
    private readonly byte[] expected;
    private readonly ControlRecoveryPlan plan;
    private readonly SourceIdentityRoster[] rosters;
    /// <summary>
    /// Profile count returned by the copied-history verification and reported by ObserveWindows.
    /// </summary>
    private int verifiedProfiles;
    private bool disposed;
    /// <summary>
    /// Every handle and lease this instance holds, in acquisition order, so Dispose can release
    /// them newest first.
    /// </summary>
    private readonly List<IDisposable> owned = new();
    /// <summary>
    /// Folder leases paired with their paths; each is revalidated as current and privately owned on
    /// every RequireCurrentWindows.
    /// </summary>
    private readonly List<(string Path, NativeDirectoryLease Lease)> leases = new();
    /// <summary>
    /// Copy handles in plan order with the manifest handle appended last; RequireCurrentWindows
    /// relies on files[^1] being the manifest.
    /// </summary>
    private readonly List<NativeInventoryFile> files = new();

    private NativeControlRecovery(NativeUninstallInventoryContext context, Action current, string directory, byte[] expected, ControlRecoveryPlan plan, SourceIdentityRoster[] rosters)
    { this.context = context; this.current = current; this.directory = directory; this.expected = expected; this.plan = plan; this.rosters = rosters; }

    /// <summary>
    /// Turns each failed check into an InvalidDataException carrying a short code string.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }

    /// <summary>
    /// Five inventory roles count as SQLite stores; only these pull sidecars in and get the shared
    /// store.sqlite folder layout.
    /// </summary>
    internal static bool Sqlite(InventoryControlFile row) => row.Role is "PROFILE_VERSION_STATE" or "PROFILE_CONFIGURATION" or "UPDATE_ACCEPTANCE_SQLITE" or "HISTORICAL_UPDATE_ACCEPTANCE_SQLITE" or "PROFILE_RESUME_SQLITE";

    /// <summary>
    /// Returns the sidecar suffix when path is exactly database plus that suffix under the catalog
    /// path comparer, e.g. "a.db-wal" against "a.db" gives "-wal". The database path itself, or any
    /// other path, gives null.
    /// </summary>
    private static string? Suffix(string path, string database) => new[] { "-wal", "-shm", "-journal" }.FirstOrDefault(s => InstallationProfileCatalogStore.Paths.Equals(path, database + s));

    /// <summary>
    /// Starts from the intent candidates and adds every observed SQLite row not already present,
    /// plus its unverified sidecars. The result is 1 to 4096 rows with unique paths, sorted by
    /// path.
    /// </summary>
    internal static InventoryControlFile[] InputRowsCore(ControlRemovalIntents document, InventoryControlFile[] observed)
    {
        // The intents must carry this protocol and must withhold removal, completion and capture
        // authority.
        Require(document.Protocol == "cylavan.control-removal-intents.v1" && document.RemovalAuthorization == "NOT_GRANTED" && document.UninstallCompletion == "NOT_CONFIRMED" && document.CaptureAuthorization == "NOT_GRANTED", "control_recovery_intents");
        Require(observed.Length <= 4096 && observed.Select(r => r.File.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() == observed.Length, "control_recovery_observation_set");
        var rows = new List<InventoryControlFile>(document.Candidates);
        // Each candidate must match an observed row whose JSON serialization is byte-identical, so
        // no field may differ.
        foreach (var candidate in document.Candidates) Require(observed.Any(row => JsonSerializer.SerializeToUtf8Bytes(row).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(candidate))), "control_recovery_original_candidate_required");
        foreach (var database in observed.Where(Sqlite).ToArray())
        {
            // A database is accepted only if it has at least one scope and every scope belongs to
            // a REGISTERED_PROFILE candidate.
            Require(database.Scopes.Length != 0 && database.Scopes.All(scope => document.Candidates.Any(c => c.Role == "REGISTERED_PROFILE" && c.Scopes.Contains(scope))), "control_recovery_database_scope");
            if (!rows.Any(r => InstallationProfileCatalogStore.Paths.Equals(r.File.Path, database.File.Path))) rows.Add(database);
            foreach (var sidecar in observed.Where(r => r.Role == "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED" && Suffix(r.File.Path, database.File.Path) is not null))
            {
                // A sidecar must carry exactly the same scope set as its database.
                Require(sidecar.Scopes.ToHashSet().SetEquals(database.Scopes), "control_recovery_sidecar_scope");
                if (!rows.Any(r => r.File.Path == sidecar.File.Path)) rows.Add(sidecar);
            }
        }
        int total = rows.Count;
        Require(total > 0 && total <= 4096 && rows.Select(r => r.File.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() == rows.Count, "control_recovery_unique_sources");
        return rows.OrderBy(r => r.File.Path, InstallationProfileCatalogStore.Paths).ToArray();
    }

    /// <summary>
    /// Turns the intent bytes into a plan that maps each input row to a relative copy path and a
    /// purpose. It enforces a 2 GiB per-file limit and a 16 GiB total, and rejects two rows that
    /// land on the same copy path.
    /// </summary>
    internal static ControlRecoveryPlan PlanCore(byte[] intents, InventoryControlFile[] observed)
    {
        int n = intents.Length; Require(n is > 0 and <= 1048576, "control_recovery_intents_bound");
        var document = JsonSerializer.Deserialize<ControlRemovalIntents>(intents) ?? throw new InvalidDataException("control_recovery_intents");
        // The input must equal its own reserialization, so the plan's intents hash matches exactly
        // one document form.
        Require(intents.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(document)), "control_recovery_canonical_intents");
        var rows = InputRowsCore(document, observed);
        var databases = rows.Where(Sqlite).ToArray(); long total = 0;
        var copies = rows.Select(row =>
        {
            long size = row.File.Bytes;
            Require(size >= 0 && size <= 2147483648, "control_recovery_file_bound");
            // checked makes an overflowing sum throw rather than wrap before the total bound is
            // tested.
            total = checked(total + row.File.Bytes); Require(total <= 17179869184, "control_recovery_total_bound");
            // SingleOrDefault throws if a row matches more than one database, so a row maps to no
            // database or to exactly one.
            var database = databases.SingleOrDefault(db => InstallationProfileCatalogStore.Paths.Equals(db.File.Path, row.File.Path) || Suffix(row.File.Path, db.File.Path) is not null);
            // A database and its sidecars share one folder named by the hash of the database path,
            // e.g. H/store.sqlite and H/store.sqlite-wal; the null suffix for the database itself
            // adds nothing. Any other row gets H/document.bin from its own path hash.
            var relative = database is null ? UninstallPackagePhase.Hash(System.Text.Encoding.UTF8.GetBytes(row.File.Path)) + "/document.bin" : UninstallPackagePhase.Hash(System.Text.Encoding.UTF8.GetBytes(database.File.Path)) + "/store.sqlite" + Suffix(row.File.Path, database.File.Path);
            // Rows named by a candidate are candidate copies; rows added only as SQLite stores or
            // sidecars are dependency copies.
            var purpose = document.Candidates.Any(c => InstallationProfileCatalogStore.Paths.Equals(c.File.Path, row.File.Path)) ? "CANDIDATE_COPY_NOT_NATIVE_REMOVAL_AUTHORITY" : "SQLITE_DEPENDENCY_COPY_NO_CLEANUP_MEMBERSHIP";
            return new ControlRecoveryCopy(relative, row, purpose);
        }).OrderBy(c => c.RelativePath, StringComparer.Ordinal).ToArray();
        Require(copies.Select(c => c.RelativePath).Distinct(StringComparer.Ordinal).Count() == copies.Length, "control_recovery_copy_alias");
        return new ControlRecoveryPlan("cylavan.control-recovery-plan.v1", UninstallPackagePhase.Hash(intents), document.PackagePhaseSha256, copies, "ACTUAL_COPY_IDS_NEVER_ORIGINAL_NATIVE_IDS_OR_RETIREMENT_AUTHORITY", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    /// <summary>
    /// Requires the directory to hold exactly the plan's folders and files plus control-plan.json,
    /// with no reparse point in it or anywhere up its parent chain.
    /// </summary>
    internal static void RequireNamespaceCore(string directory, ControlRecoveryPlan plan)
    {
        var expected = plan.Copies.Select(c=>c.RelativePath).Append("control-plan.json").ToHashSet(StringComparer.Ordinal);
        var prefixes = plan.Copies.Select(c => c.RelativePath.Split('/')[0]).ToHashSet(StringComparer.Ordinal);
        var files = new HashSet<string>(StringComparer.Ordinal); var groups = new HashSet<string>(StringComparer.Ordinal);
        for (var d = new DirectoryInfo(directory); d != null; d = d.Parent) Require((d.Attributes & FileAttributes.ReparsePoint) == 0, "control_recovery_reparse");
        // Top-level reads stop at one more entry than expected, so a single surplus entry is still
        // read and rejected. Each subfolder must be a planned prefix seen once, holding only
        // planned plain files, and the only plain file allowed at the top is control-plan.json.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Take(prefixes.Count + 2)) { var attr = File.GetAttributes(entry); Require((attr & FileAttributes.ReparsePoint) == 0, "control_recovery_reparse"); var rel = Path.GetRelativePath(directory, entry).Replace('\\','/'); if ((attr & FileAttributes.Directory) != 0) { Require(prefixes.Contains(rel) && groups.Add(rel), "control_recovery_namespace"); foreach (var child in Directory.EnumerateFileSystemEntries(entry).Take(6)) { Require((File.GetAttributes(child) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "control_recovery_reparse"); Require(expected.Contains(Path.GetRelativePath(directory,child).Replace('\\','/')) && files.Add(Path.GetRelativePath(directory,child).Replace('\\','/')), "control_recovery_namespace"); } } else Require(rel == "control-plan.json" && files.Add(rel), "control_recovery_namespace"); }
        // Presence check: every expected file and folder must have been found, not just no
        // unexpected ones.
        Require(files.SetEquals(expected) && groups.SetEquals(prefixes), "control_recovery_namespace");
    }

    /// <summary>
    /// Needs a fenced, current context and a roster array. The parent directory stays leased
    /// throughout; if the instance cannot be fully verified, it is disposed before the exception
    /// propagates.
    /// </summary>
    internal static NativeControlRecovery OpenWindows(NativeUninstallInventoryContext context, byte[] intents, (InventoryControlFile Original, NativeInventoryFile File)[] originals, string directory, Action current, bool create, SourceIdentityRoster[]? rosters = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("control_recovery_requires_native_windows");
        Require(rosters is not null, "control_recovery_actual_rosters_required");
        context.RequireCurrent(); Require(context.IsFenced, "control_recovery_fenced_context_required"); current();
        var plan = PlanCore(intents, originals.Select(p => p.Original).ToArray());
        var planBytes = JsonSerializer.SerializeToUtf8Bytes(plan); Require(planBytes.Length <= 1048576, "control_recovery_plan_bound");
        context.RequireIdentityInputPaths(plan.Copies.Select(c => Path.Combine(directory, c.RelativePath.Replace('/', Path.DirectorySeparatorChar))).Append(Path.Combine(directory, "control-plan.json")).ToArray());
        var owner = context.Request.OwnerSid; NativeDirectoryLease? parent = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(directory)!);
        try
        {
        parent.RequireCurrentWindows(); NativeDirectoryLease? root = null;
        // Rechecks the context, the callback, both directory leases, the private directory's
        // ownership, and every original's currency and owner between steps.
        void StillCurrent() { current(); context.RequireCurrent(); parent.RequireCurrentWindows(); root!.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(directory, owner); foreach(var o in originals){o.File.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(o.File,owner);} }
        // Copying runs only when create is set and the directory is absent; otherwise an existing
        // directory must already match the plan exactly. Each copy uses CreateNew and a disk
        // flush, then is reopened. It must have the original's size and SHA-256 but a different
        // volume or file id, so it is a distinct object rather than the original.
        if (create && !Directory.Exists(directory)) { UserPrivateDirectory.CreateWindows(directory, true); root = NativeDirectoryLease.AcquireWindows(directory); try { WindowsPrivateDirectory.Validate(directory, owner); foreach (var p in plan.Copies.Select(c => c.RelativePath.Split('/')[0]).Distinct(StringComparer.Ordinal)) { StillCurrent(); UserPrivateDirectory.CreateWindows(Path.Combine(directory, p), true); StillCurrent(); } foreach (var copy in plan.Copies) { StillCurrent(); var o = originals.Single(o => o.Original.File == copy.Original.File); string destination = Path.Combine(directory, copy.RelativePath.Replace('/', Path.DirectorySeparatorChar)); context.RequireIdentityInputPaths(destination); using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { o.File.CopyToMemoryWindows(target); target.Flush(true); } StillCurrent(); using var actual=NativeInventoryFile.OpenWindows(destination,Math.Max(1,copy.Original.File.Bytes),false);NativeRotationOriginInventory.CheckOwnerWindows(actual,owner);Require(actual.Observation.Bytes==copy.Original.File.Bytes && actual.Sha256==copy.Original.File.Sha256 && (actual.Observation.Volume!=copy.Original.File.Volume || actual.Observation.FileId!=copy.Original.File.FileId),"control_recovery_actual_copy_bytes_and_distinct_id"); StillCurrent(); }
            // The manifest is written only after every copy has been verified.
            StillCurrent(); UninstallSingleDataRemoval.Save(Path.Combine(directory,"control-plan.json"),planBytes); StillCurrent(); }
            finally { root?.Dispose(); }
        }
        var result = new NativeControlRecovery(context, current, directory, planBytes, plan, rosters ?? throw new InvalidDataException("control_recovery_actual_rosters_required"));
        // Whether just created or preexisting, the namespace is validated, then every copy folder
        // and the root are leased and checked for private ownership.
        try { RequireNamespaceCore(directory, plan); foreach (var path in plan.Copies.Select(c=>Path.GetDirectoryName(Path.Combine(directory,c.RelativePath.Replace('/',Path.DirectorySeparatorChar)))!).Append(directory).Distinct(InstallationProfileCatalogStore.Paths)) { var lease=NativeDirectoryLease.AcquireWindows(path); result.owned.Add(lease); result.leases.Add((path,lease)); WindowsPrivateDirectory.Validate(path,owner); }
          // Held copy handles must still match the planned size and hash and differ from the
          // original's identity.
          foreach(var copy in plan.Copies){var file=NativeInventoryFile.OpenWindows(Path.Combine(directory,copy.RelativePath.Replace('/',Path.DirectorySeparatorChar)),Math.Max(1,copy.Original.File.Bytes),false);result.owned.Add(file);result.files.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,owner);Require(file.Observation.Bytes==copy.Original.File.Bytes && file.Sha256==copy.Original.File.Sha256 && (file.Observation.Volume!=copy.Original.File.Volume || file.Observation.FileId!=copy.Original.File.FileId),"control_recovery_actual_copy_changed");}
          // The manifest must be byte-for-byte the serialized plan; it is added to files last.
          var manifest=NativeInventoryFile.OpenWindows(Path.Combine(directory,"control-plan.json"),1048576,false);result.owned.Add(manifest);result.files.Add(manifest);NativeRotationOriginInventory.CheckOwnerWindows(manifest,owner);using(var m=new MemoryStream()){manifest.CopyToMemoryWindows(m);Require(m.ToArray().AsSpan().SequenceEqual(planBytes),"control_recovery_exact_manifest_required");}
          result.RequireCurrentWindows(); result.VerifyCopiedHistoryWindows(); result.RequireCurrentWindows(); return result; }
        catch { result.Dispose(); throw; }
        }
        finally { parent?.Dispose(); }
    }

    /// <summary>
    /// Runs the same copied-history check and additionally verifies the captured trust against the
    /// copies.
    /// </summary>
    internal void VerifyCopiedTrustWindows(NativeControlTrustCapture trust) => VerifyCopiedHistoryWindows(trust);

    /// <summary>
    /// Database copies are staged in a sibling scratch directory that is deleted afterwards, and
    /// the context resolves database paths to those scratch copies. Other originals resolve to the
    /// held copies.
    /// </summary>
    private void VerifyCopiedHistoryWindows(NativeControlTrustCapture? trust = null)
    {
        string validation = directory + ".validation-" + Guid.NewGuid().ToString("N");
        UserPrivateDirectory.CreateWindows(validation,true); var leases=new List<IDisposable>();
        try
        {
            var root=NativeDirectoryLease.AcquireWindows(validation);leases.Add(root);WindowsPrivateDirectory.Validate(validation,context.Request.OwnerSid);
            var mapping=new Dictionary<string,string>(InstallationProfileCatalogStore.Paths);
            foreach(var database in plan.Copies.Where(c=>Sqlite(c.Original))){string directoryCopy=Path.Combine(validation,Path.GetDirectoryName(database.RelativePath)!);UserPrivateDirectory.CreateWindows(directoryCopy,true);var lease=NativeDirectoryLease.AcquireWindows(directoryCopy);leases.Add(lease);
              // Staging takes the store and every sidecar sharing its relative-path prefix except
              // -shm. Each staged file must hash to the original's recorded SHA-256.
              foreach(var input in plan.Copies.Where(c=>c.RelativePath.StartsWith(database.RelativePath,StringComparison.Ordinal)&&!c.RelativePath.EndsWith("-shm",StringComparison.Ordinal))){string destination=Path.Combine(validation,input.RelativePath.Replace('/',Path.DirectorySeparatorChar));var sourceFile=files.Single(f=>InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path,Path.Combine(directory,input.RelativePath.Replace('/',Path.DirectorySeparatorChar))));using(var target=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)){sourceFile.CopyToMemoryWindows(target);target.Flush(true);}var actual=NativeInventoryFile.OpenWindows(destination,Math.Max(1,input.Original.File.Bytes),false);leases.Add(actual);NativeRotationOriginInventory.CheckOwnerWindows(actual,context.Request.OwnerSid);Require(actual.Sha256==input.Original.File.Sha256,"control_recovery_derived_database_changed");}
              mapping.Add(database.Original.File.Path,Path.Combine(validation,database.RelativePath.Replace('/',Path.DirectorySeparatorChar)));
            }
            // Plan.Copies.Single throws for any original path the context asks about that the plan
            // does not contain.
            RequireCurrentWindows();verifiedProfiles=context.VerifyCopiedControlHistoryWindows(original=>mapping.TryGetValue(original,out string? p)?p:Path.Combine(directory,plan.Copies.Single(c=>InstallationProfileCatalogStore.Paths.Equals(c.Original.File.Path,original)).RelativePath.Replace('/',Path.DirectorySeparatorChar)),plan.Copies.Select(c=>c.Original).ToArray(),rosters);
            if(trust is not null)context.VerifyCopiedCapturedTrustWindows(original=>mapping.TryGetValue(original,out string? p)?p:Path.Combine(directory,plan.Copies.Single(c=>InstallationProfileCatalogStore.Paths.Equals(c.Original.File.Path,original)).RelativePath.Replace('/',Path.DirectorySeparatorChar)),plan.Copies.Select(c=>c.Original).ToArray(),rosters!,trust);
            foreach(var file in leases.OfType<NativeInventoryFile>())file.RequireCurrentWindows();root.RequireCurrentWindows();RequireCurrentWindows();
        }
        finally{for(int i=leases.Count-1;i>=0;i--)leases[i].Dispose();Directory.Delete(validation,true);}
    }

    /// <summary>
    /// Throws once disposed; otherwise repeats the namespace, lease, ownership and manifest-hash
    /// checks, with context and callback checks at both ends.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        if (disposed) throw new InvalidDataException("control_recovery_released"); context.RequireCurrent(); current();
        RequireNamespaceCore(directory, plan);
        foreach (var path in leases){path.Lease.RequireCurrentWindows();WindowsPrivateDirectory.Validate(path.Path,context.Request.OwnerSid);}
        foreach (var file in files){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,context.Request.OwnerSid);}
        Require(files[^1].Sha256 == UninstallPackagePhase.Hash(expected), "control_recovery_manifest_changed"); context.RequireCurrent(); current();
    }

    internal ControlRecoveryObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // Copy counts come from the purpose prefixes set in PlanCore.
        return new ControlRecoveryObservation("cylavan.control-recovery-observation.v1", UninstallPackagePhase.Hash(expected), plan.Copies.Length, plan.Copies.Count(c => c.Purpose.StartsWith("CANDIDATE", StringComparison.Ordinal)), plan.Copies.Count(c => c.Purpose.StartsWith("SQLITE_DEPENDENCY", StringComparison.Ordinal)), verifiedProfiles, "COPIED_TYPED_HISTORY_VERIFIED_ORIGINAL_NATIVE_ID_AND_RETIREMENT_AUTHORITY_NOT_GRANTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED", null);
    }

    /// <summary>
    /// Idempotent; reverse order closes file handles before the folder leases acquired ahead of
    /// them.
    /// </summary>
    public void Dispose()
    { if (disposed) return; disposed=true; for(int i=owned.Count-1;i>=0;i--)owned[i].Dispose(); }
}
