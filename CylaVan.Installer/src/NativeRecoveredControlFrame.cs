/*
 * Holds the original control files and directories named by a recovered control-removal-intents
 * document open under leases during uninstall recovery, and re-checks them on demand. OpenWindows
 * builds a fresh frame from trust inputs and copies, and OpenResidualWindows resumes from a
 * journal; both lease each namespace and preserved-child directory, open the candidate or
 * remaining files, and run one full RequireCurrentWindows before returning. Later callers use
 * RequireCurrentWindows, which re-validates the journal, copies, trust inputs and every held
 * original on both sides of a trust re-verification. The handoff methods swap selected held files
 * for removal holders exactly once, and the material methods decode related documents between two
 * currency checks. Everything acquired is added to `owned` and released in reverse order by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Data.Sqlite;
using Ralbevia.Updates;
using CylaVan.Windows;

namespace CylaVan.Installer;
internal sealed partial class NativeRecoveredControlFrame : IDisposable
{
    private readonly string recoveryDirectory;
    private readonly NativeRecoveredTrustInputs trust;
    private readonly NativeRecoveredControlInputs copies;
    private readonly ControlRemovalIntents document;
    /// <summary>
    /// Latest trust observation, replaced by every RequireCurrentWindows; its Renewed flag is what
    /// the material and observation methods report.
    /// </summary>
    private RecoveredControlTrustObservation verified;
    /// <summary>
    /// `disposed` makes RequireCurrentWindows and RequireRemovalParentWindows fail;
    /// `handoffAcquired` is set once by AcquireCoreWindows and never cleared.
    /// </summary>
    private bool disposed,handoffAcquired;
    /// <summary>
    /// Non-null only for frames built by OpenResidualWindows; it switches verification, row
    /// selection and which acquire entry point is allowed.
    /// </summary>
    private NativeRecoveredControlJournal recoveredJournal;
    /// <summary>
    /// Count of outcomes already recorded by the journal; an interrupted step must carry sequence
    /// priorLocalOutcomes+1.
    /// </summary>
    private int priorLocalOutcomes;
    /// <summary>
    /// Set only when the file of the journal's interrupted step could not be found at open time.
    /// </summary>
    private bool interruptedAbsent;
    /// <summary>
    /// Every disposable the frame holds, in acquisition order; Dispose walks it backwards.
    /// </summary>
    private readonly List<IDisposable> owned=[];
    /// <summary>
    /// One lease per namespace or preserved-child identity; several entries may share one path, and
    /// the checks visit all of them.
    /// </summary>
    private readonly List<(InventoryControlDirectoryIdentity Identity,NativeDirectoryLease Lease)> directories=[];
    /// <summary>
    /// Held original files; after handoff an entry's file is replaced by the removal holder's
    /// inventory file.
    /// </summary>
    private readonly List<(InventoryControlFile Row,NativeInventoryFile File)> files=[];
    /// <summary>
    /// Filled in the order of the selected rows; RequireRemovalHoldersWindows depends on that order
    /// matching a fresh selection.
    /// </summary>
    private readonly List<(InventoryControlFile Row,NativeRemovalInventoryFile Holder)> removalHolders=[];
    /// <summary>
    /// Rows already removed before a residual open; fence and namespace checks count them in place
    /// of held files.
    /// </summary>
    private readonly List<InventoryControlFile> absentOriginals=[];
    private NativeRecoveredControlFrame(string recoveryDirectory,NativeRecoveredTrustInputs trust,NativeRecoveredControlInputs copies,ControlRemovalIntents document)
        {this.recoveryDirectory=recoveryDirectory;this.trust=trust;this.copies=copies;this.document=document;}
    /// <summary>
    /// Every validation failure throws InvalidDataException with the short code as its message.
    /// </summary>
    private static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
    /// <summary>
    /// Validates the whole intents document without touching disk, then returns the Candidates and
    /// Deferred rows sorted by path; CompletedArchives are checked but never returned.
    /// </summary>
    internal static InventoryControlFile[] ShapeCore(ControlRemovalIntents document)
    {
        // The encoded result is discarded; only whether this call accepts the binding matters
        // here.
        UninstallCleanupAttemptJournal.Encode(document.Binding);
        // All four document-level states must be these exact literals, so a document that grants
        // removal or capture, or confirms completion, is refused.
        Require(document.Protocol=="cylavan.control-removal-intents.v1"&&document.RemovalAuthorization=="NOT_GRANTED"&&
            document.UninstallCompletion=="NOT_CONFIRMED"&&document.CaptureAuthorization=="NOT_GRANTED","current_controls_document");
        // Opened rows are Candidates then Deferred; `files` adds CompletedArchives so they share
        // the uniqueness, tuple and parent checks.
        var candidates=document.Candidates.Concat(document.Deferred).ToArray();
        var files=candidates.Concat(document.CompletedArchives).ToArray();
        int n=candidates.Length;
        // 1 to 4096 opened rows, at most 4096 rows overall, and no two rows with the same path
        // under the Paths comparer.
        Require(n>0&&n<=4096&&files.Length<=4096&&files.Select(r=>r.File.Path).Distinct(InstallationProfileCatalogStore.Paths).Count()==files.Length,"current_controls_unique_files");
        n=document.Namespaces.Length;
        // 1 to 512 namespaces, at most 4096 preserved children, and each list free of duplicate
        // directory paths.
        Require(n>0&&n<=512&&document.PreservedChildren.Length<=4096&&document.Namespaces.Select(n=>n.Directory.Path).Distinct(InstallationProfileCatalogStore.Paths).Count()==document.Namespaces.Length&&document.PreservedChildren.Select(n=>n.Directory.Path).Distinct(InstallationProfileCatalogStore.Paths).Count()==document.PreservedChildren.Length,"current_controls_unique_directories");
        long total=0;
        foreach(var row in files)
        {
            // Return value is discarded; the call only gates the path before the tuple checks.
            InstallationProfileCatalogStore.PathValue(row.File.Path);
            // Size is inclusive 0 to 2147483648 bytes (2 GiB), and the hash must be exactly 64
            // lowercase hex characters, so uppercase digests are rejected.
            Require(row.RemovalAuthorization=="NOT_GRANTED"&&row.File.Bytes is >=0 and <=2147483648&&row.File.Sha256 is {Length:64} h&&h.All(c=>c is >='0' and <='9' or >='a' and <='f')&&!string.IsNullOrWhiteSpace(row.File.Volume)&&!string.IsNullOrWhiteSpace(row.File.FileId),"current_controls_file_tuple");
            // Checked addition throws on overflow instead of wrapping; eight files of 2 GiB reach
            // exactly 16 GiB and pass, and any further byte fails.
            total=checked(total+row.File.Bytes); Require(total<=16L*1024*1024*1024,"current_controls_total_bound");
            // Exactly one namespace must both be the file's parent directory and list the file
            // among its entries.
            Require(document.Namespaces.Count(n=>InstallationProfileCatalogStore.Paths.Equals(n.Directory.Path,Path.GetDirectoryName(row.File.Path))&&n.Entries.Contains(row.File.Path,InstallationProfileCatalogStore.Paths))==1,"current_controls_file_parent");
        }
        Require(document.CompletedArchives.All(r=>r.Role=="REGISTERED_PACKAGE_NOT_VERIFIED"&&r.Scopes.Length==0),"current_controls_archive_partition");
        var childPaths=document.PreservedChildren.Select(c=>c.Directory.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
        // A path may not be claimed both as a file row and as a preserved child directory.
        Require(!files.Any(r=>childPaths.Contains(r.File.Path)),"current_controls_file_directory_alias");
        foreach(var child in document.PreservedChildren)
        {
            InstallationProfileCatalogStore.PathValue(child.Directory.Path);
            Require(!string.IsNullOrWhiteSpace(child.Directory.Volume)&&!string.IsNullOrWhiteSpace(child.Directory.FileId)&&child.Status=="CHILD_DIRECTORY_NOT_RECURSED_NO_CLEANUP_MEMBERSHIP","current_controls_child_tuple");
            // Each preserved child, like each file, needs exactly one listing parent namespace.
            Require(document.Namespaces.Count(n=>InstallationProfileCatalogStore.Paths.Equals(n.Directory.Path,Path.GetDirectoryName(child.Directory.Path))&&n.Entries.Contains(child.Directory.Path,InstallationProfileCatalogStore.Paths))==1,"current_controls_child_parent");
        }
        foreach(var ns in document.Namespaces)
        {
            InstallationProfileCatalogStore.PathValue(ns.Directory.Path);
            // Namespace entries are capped at 4096 and must be distinct.
            Require(!string.IsNullOrWhiteSpace(ns.Directory.Volume)&&!string.IsNullOrWhiteSpace(ns.Directory.FileId)&&ns.Entries.Length<=4096&&ns.Entries.Distinct(InstallationProfileCatalogStore.Paths).Count()==ns.Entries.Length,"current_controls_namespace_shape");
            // Closure check: a namespace's entries must equal exactly the file rows and preserved
            // children whose parent it is; entries {a,b} with only file a under that directory
            // fail.
            Require(files.Where(r=>InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(r.File.Path),ns.Directory.Path)).Select(r=>r.File.Path).Concat(childPaths.Where(p=>InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(p),ns.Directory.Path))).ToHashSet(InstallationProfileCatalogStore.Paths).SetEquals(ns.Entries),"current_controls_closed_namespace_shape");
        }
        // Completed archives are left out here, since no held file is opened for them.
        return candidates.OrderBy(r=>r.File.Path,InstallationProfileCatalogStore.Paths).ToArray();
    }
    /// <summary>
    /// The listing a namespace should show before any removal: its entries minus completed-archive
    /// paths, sorted by the Paths comparer.
    /// </summary>
    internal static string[] ExpectedEntriesCore(ControlRemovalIntents document,InventoryControlNamespace ns)
    {
        var absent=document.CompletedArchives.Select(r=>r.File.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
        return ns.Entries.Where(p=>!absent.Contains(p)).Order(InstallationProfileCatalogStore.Paths).ToArray();
    }
    /// <summary>
    /// Live check of one namespace with nothing yet removed.
    /// </summary>
    internal static void NamespaceCore(ControlRemovalIntents document,InventoryControlNamespace ns)
        {RequireNamespaceCore(document,ns,new HashSet<string>(InstallationProfileCatalogStore.Paths));}
    /// <summary>
    /// Every confirmed file must be distinct and equal to a Candidates row (Deferred rows do not
    /// qualify); the result is the expected listing minus those paths.
    /// </summary>
    internal static string[] ResidualEntriesCore(ControlRemovalIntents document,InventoryControlNamespace ns,InventoryDataFile[] confirmed)
    {
        Require(confirmed.Distinct().Count()==confirmed.Length&&confirmed.All(f=>document.Candidates.Any(c=>c.File==f)),"control_residual_exact_selected_originals");
        return ExpectedEntriesCore(document,ns).Where(p=>!confirmed.Any(f=>InstallationProfileCatalogStore.Paths.Equals(f.Path,p))).ToArray();
    }
    /// <summary>
    /// Compares the live directory listing, minus paths already confirmed removed, against the
    /// expected entries, then checks each entry's type.
    /// </summary>
    private static void RequireNamespaceCore(ControlRemovalIntents document,InventoryControlNamespace ns,HashSet<string> removed)
    {
        var expected=ExpectedEntriesCore(document,ns).Where(p=>!removed.Contains(p)).ToArray();
        // Reading at most one more entry than expected is enough to detect an extra entry without
        // listing a large directory in full.
        var actual=Directory.EnumerateFileSystemEntries(ns.Directory.Path).Take(expected.Length+1).Order(InstallationProfileCatalogStore.Paths).ToArray();
        Require(actual.SequenceEqual(expected,InstallationProfileCatalogStore.Paths),"current_controls_exact_namespace");
        // No entry may be a reparse point, and an entry is a directory exactly when it is a listed
        // preserved child.
        foreach(var path in actual){var attr=File.GetAttributes(path);Require((attr&FileAttributes.ReparsePoint)==0,"current_controls_reparse");Require(((attr&FileAttributes.Directory)!=0)==document.PreservedChildren.Any(c=>InstallationProfileCatalogStore.Paths.Equals(c.Directory.Path,path)),"current_controls_entry_type");}
    }
    /// <summary>
    /// Order matters: trust inputs, copies and trust verification come first, the intents are read
    /// and shaped, then directories are leased before files are opened, and fences are checked only
    /// once all files are held.
    /// </summary>
    internal static NativeRecoveredControlFrame OpenWindows(string recoveryDirectory,string requestPin,string trustedManifestPin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("current_recovered_controls_requires_native_windows");
        NativeRecoveredTrustInputs? trust=null;NativeRecoveredControlInputs? copies=null;NativeRecoveredControlFrame? result=null;
        try
        {
            trust=NativeRecoveredTrustInputs.OpenWindows(NativeControlTrustCapture.DirectoryFor(recoveryDirectory),requestPin,trustedManifestPin);
            copies=NativeRecoveredControlInputs.OpenWindows(trust,recoveryDirectory);
            RecoveredControlTrustObservation observation=InstallationUninstallRecoveredVerification.VerifyHeldWindows(trust,copies,recoveryDirectory);
            // Single throws unless the plan has exactly one CONTROL_INTENTS copy.
            var intent=trust.Plan.Copies.Single(c=>c.Kind=="CONTROL_INTENTS");
            var document=NativeRecoveredControlInputs.IntentsCore(trust.ReadWindows(intent.Original.Path),trust.Request);
            var files=ShapeCore(document);
            result=new NativeRecoveredControlFrame(recoveryDirectory,trust,copies,document){verified=observation};
            // Once trust and copies belong to result.owned the locals are cleared, so the catch
            // block does not dispose them a second time.
            result.owned.Add(trust);result.owned.Add(copies);trust=null;copies=null;
            var identities=document.Namespaces.Select(n=>n.Directory).Concat(document.PreservedChildren.Select(c=>c.Directory));
            foreach(var identity in identities)
            {
                // The lease is taken before validation and identity observation, so the checks
                // describe the directory actually held.
                var lease=NativeDirectoryLease.AcquireWindows([identity.Path]);
                result.owned.Add(lease);result.directories.Add((identity,lease));
                WindowsPrivateDirectory.Validate(identity.Path,result.trust.Request.OwnerSid);
                Require(lease.ObserveControlWindows(identity.Path)==identity,"current_controls_original_directory_identity");
            }
            foreach(var row in files)
            {
                // These three lock roles are opened with the exclusive flag; every other row is
                // opened without it.
                bool exclusive=row.Role is "INSTALLATION_CATALOG_LOCK" or "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK";
                // A zero-length row is passed as 1, so the size argument is never 0; the recorded
                // row keeps its true byte count for the identity check.
                var file=NativeInventoryFile.OpenWindows(row.File.Path,Math.Max(1,row.File.Bytes),exclusive);
                result.owned.Add(file);result.files.Add((row,file));
                NativeRotationOriginInventory.CheckOwnerWindows(file,result.trust.Request.OwnerSid);
                Require(file.Observation==row.File,"current_controls_original_file_identity");
            }
            result.RequireFencesWindows();
            result.RequireCurrentWindows();
            return result;
        }
        catch{result?.Dispose();copies?.Dispose();trust?.Dispose();throw;}
    }
    /// <summary>
    /// Requires the installation uninstall fence, one stop marker and one use lock per member
    /// profile, and one catalog lock, each among held files or, for locks, absent originals.
    /// </summary>
    private void RequireFencesWindows()
    {
        var request=trust.Request;var fencePath=InstallationUninstallFenceStore.PathFor(request.VersionsRoot);
        // If no held file sits at the fence path, SingleOrDefault returns a default tuple whose
        // File is null, and the next check fails.
        var fence=files.SingleOrDefault(f=>InstallationProfileCatalogStore.Paths.Equals(f.Row.File.Path,fencePath));
        Require(fence.File!=null&&fence.Row.Role=="INSTALLATION_UNINSTALL_FENCE"&&fence.File.Sha256==document.Binding.FenceSha256,"current_controls_installation_fence_required");
        // The catalog is decoded from the recovery copy, not from the live original.
        var catalog=InstallationProfileCatalogStore.Decode(copies.ReadWindows(InstallationProfileCatalogStore.PathFor(request.VersionsRoot)),request.VersionsRoot,request.OwnerSid);
        // The held fence's hash must equal the hash of a fence re-encoded from the request and
        // copied catalog, tying the fence bytes to both.
        Require(UninstallPackagePhase.Hash(InstallationUninstallFenceStore.Encode(InstallationUninstallFenceStore.Binding(request,catalog),request,catalog))==fence.File.Sha256,"current_controls_installation_fence_binding");
        foreach(var member in request.Members)
        {
            CollectorProfile profile=CopiedControlReplay.ProfileCore(copies.ReadWindows(member.Runtime.ProfilePath),member.Runtime.ProfilePath);
            // A member's stop marker is expected at its policy path plus ".uninstall-pending".
            var marker=files.SingleOrDefault(f=>InstallationProfileCatalogStore.Paths.Equals(f.Row.File.Path,profile.PolicyPath+".uninstall-pending"));
            // The marker must be scoped to exactly this profile, be zero bytes long and carry the
            // hash of empty input.
            Require(marker.File!=null&&marker.Row.Role=="PROFILE_LIFECYCLE_MARKER"&&marker.Row.Scopes.SequenceEqual([profile.Scope])&&marker.File.Observation.Bytes==0&&marker.File.Sha256==UninstallPackagePhase.Hash([]),"current_controls_profile_stop_fence_required");
            // A use lock already removed in an earlier run still counts through absentOriginals,
            // so exactly one must exist across both lists.
            Require(files.Count(f=>f.Row.Role=="P1_USE_LOCK"&&f.Row.Scopes.SequenceEqual([profile.Scope]))+absentOriginals.Count(f=>f.Role=="P1_USE_LOCK"&&f.Scopes.SequenceEqual([profile.Scope]))==1,"current_controls_profile_use_lease_required");
        }
        Require(files.Count(f=>f.Row.Role=="INSTALLATION_CATALOG_LOCK"&&f.Row.Scopes.Length==0)+absentOriginals.Count(f=>f.Role=="INSTALLATION_CATALOG_LOCK"&&f.Scopes.Length==0)==1,"current_controls_catalog_lease_required");
    }
    /// <summary>
    /// Re-checks, in order, directory leases, recorded absences, each held file or
    /// confirmed-removed holder, live namespace listings, and finally the fences.
    /// </summary>
    private void RequireOriginalsWindows()
    {
        foreach(var directory in directories)
        {
            directory.Lease.RequireCurrentWindows();
            WindowsPrivateDirectory.Validate(directory.Identity.Path,trust.Request.OwnerSid);
            Require(directory.Lease.ObserveControlWindows(directory.Identity.Path)==directory.Identity,"current_controls_original_directory_changed");
        }
        foreach(var row in absentOriginals)RequireAbsentWindows(row);
        foreach(var pair in files)
        {
            // A holder that has confirmed removal is checked for absence under its parent instead
            // of for an unchanged file.
            var holder=removalHolders.SingleOrDefault(h=>h.Row==pair.Row&&h.Holder.RemovalConfirmed);
            if(holder.Holder!=null){RequireRemovalParentWindows(holder.Holder);holder.Holder.RequireConfirmedAbsentWindows();}
            else{pair.File.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(pair.File,trust.Request.OwnerSid);Require(pair.File.Observation==pair.Row.File,"current_controls_original_file_changed");}
        }
        foreach(var ns in document.Namespaces)
        {
            // Removed paths are confirmed holders plus residual absences; ResidualEntriesCore is
            // called only for its checks on that set.
            var confirmed=removalHolders.Where(p=>p.Holder.RemovalConfirmed).Select(p=>p.Row.File).Concat(absentOriginals.Select(r=>r.File)).ToArray();
            ResidualEntriesCore(document,ns,confirmed);
            RequireNamespaceCore(document,ns,confirmed.Select(f=>f.Path).ToHashSet(InstallationProfileCatalogStore.Paths));
        }
        RequireFencesWindows();
    }
    /// <summary>
    /// The full set of original checks runs on both sides of trust re-verification, so the stored
    /// observation is bracketed by two passing checks of the same held state.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        Require(!disposed,"current_controls_released");
        recoveredJournal?.RequireCurrentWindows();
        copies.RequireCurrentWindows();
        trust.RequireCurrentWindows();
        RequireOriginalsWindows();
        // Fresh frames verify through the recovered-verification helper, and residual frames
        // verify through the journal.
        verified=recoveredJournal==null
            ?InstallationUninstallRecoveredVerification.VerifyHeldWindows(trust,copies,recoveryDirectory)
            :recoveredJournal.VerifyHeldTrustWindows(trust,copies);
        copies.RequireCurrentWindows();
        trust.RequireCurrentWindows();
        RequireOriginalsWindows();
        recoveredJournal?.RequireCurrentWindows();
    }
    /// <summary>
    /// Counts holders not yet confirmed removed whose rows ExclusiveCore marks exclusive.
    /// </summary>
    internal int ExclusiveRemovalHolders=>removalHolders.Count(p=>!p.Holder.RemovalConfirmed&&
        NativeRecoveredControlHandoff.ExclusiveCore(p.Row));
    /// <summary>
    /// The package frame must point back at this exact instance, then it must pass its own currency
    /// check.
    /// </summary>
    private void RequireOwnerGraphWindows(NativeRecoveredPackageFrame frame){Require(ReferenceEquals(frame.ControlFrame,this),"control_handoff_actual_owner_graph_required");frame.RequireCurrentWindows();}
    /// <summary>
    /// Fresh-frame handoff only; residual frames must use AcquireResidualRemovalHoldersWindows.
    /// </summary>
    internal (NativeRemovalInventoryFile[],bool Renewed,int Deferred) AcquireRemovalHoldersWindows(NativeRecoveredPackageFrame frame)
        {Require(recoveredJournal==null,"residual_controls_actual_residual_handoff_required");return AcquireCoreWindows(frame);}
    internal (NativeRemovalInventoryFile[],bool Renewed,int Deferred) AcquireResidualRemovalHoldersWindows(NativeRecoveredPackageFrame frame)
        {Require(recoveredJournal!=null,"residual_controls_actual_journal_required");return AcquireCoreWindows(frame);}
    /// <summary>
    /// Every selection starts with a full currency check; residual frames select with the absent
    /// files excluded.
    /// </summary>
    private InventoryControlFile[] SelectedRemovalRowsWindows()
    {
        RequireCurrentWindows();
        return recoveredJournal!=null
            ?NativeRecoveredControlHandoff.ResidualSelectedCore(document,absentOriginals.Select(r=>r.File).ToArray())
            :NativeRecoveredControlHandoff.SelectedCore(document);
    }
    /// <summary>
    /// Swaps each selected held file for a removal holder; `handoffAcquired` is set before the
    /// loop, so a mid-loop failure leaves it set and the catch disposes the whole frame, ruling out
    /// a second attempt.
    /// </summary>
    private (NativeRemovalInventoryFile[],bool Renewed,int Deferred) AcquireCoreWindows(NativeRecoveredPackageFrame frame)
    {
        RequireOwnerGraphWindows(frame);
        Require(!handoffAcquired&&removalHolders.Count==0,"control_handoff_already_acquired");
        var selected=SelectedRemovalRowsWindows();
        handoffAcquired=true;
        try
        {
            foreach(var row in selected)
            {
                RequireOwnerGraphWindows(frame);
                int index=files.FindIndex(p=>p.Row==row);
                Require(index>=0,"control_handoff_owned_original_required");
                // The held handle is released before the holder opens the same path.
                files[index].File.Dispose();
                var holder=NativeRemovalInventoryFile.OpenWindows(row.File.Path,Math.Max(1,row.File.Bytes),trust.Request.OwnerSid,NativeRecoveredControlHandoff.ExclusiveCore(row));
                owned.Add(holder);
                NativeRecoveredControlHandoff.MatchCore(row,holder.Inventory.Observation);
                holder.RequireCurrentWindows(trust.Request.OwnerSid);
                // Storing the holder's inventory file keeps later original checks pointed at the
                // handle actually held.
                files[index]=(row,holder.Inventory);
                removalHolders.Add((row,holder));
                RequireOwnerGraphWindows(frame);
            }
            var holders=removalHolders.Select(p=>p.Holder).ToArray();
            RequireRemovalHoldersWindows(frame,holders);
            // Also reports the trust Renewed flag and the number of deferred rows that were not
            // handed off.
            return (holders,verified.Renewed,document.Deferred.Length);
        }
        catch{Dispose();throw;}
    }
    internal void RequireRemovalHoldersWindows(NativeRecoveredPackageFrame frame,NativeRemovalInventoryFile[] holders)
    {
        RequireOwnerGraphWindows(frame);
        Require(handoffAcquired,"control_handoff_actual_acquisition_required");
        var selected=SelectedRemovalRowsWindows();
        // The supplied holders must be the same instances, in the same order, as removalHolders,
        // and each row must equal the row at that index of a fresh selection.
        Require(holders.Length==selected.Length&&removalHolders.Count==selected.Length&&holders.Select((h,i)=>ReferenceEquals(h,removalHolders[i].Holder)&&removalHolders[i].Row==selected[i]).All(v=>v),"control_handoff_exact_actual_owned_holders");
        foreach(var pair in removalHolders)
        {
            if(pair.Holder.RemovalConfirmed){RequireRemovalParentWindows(pair.Holder);pair.Holder.RequireConfirmedAbsentWindows();}
            else pair.Holder.RequireCurrentWindows(trust.Request.OwnerSid);
            NativeRecoveredControlHandoff.MatchCore(pair.Row,pair.Holder.Inventory.Observation);
        }
        RequireOwnerGraphWindows(frame);
    }
    /// <summary>
    /// Passes the request and intents out only after a full currency check.
    /// </summary>
    internal (InstallationUninstallRequest Request,ControlRemovalIntents Controls) OperationMaterialWindows()
    {RequireCurrentWindows();return(trust.Request,document);}
    /// <summary>
    /// Returns the single namespace identity at the path; a preserved child registered at the same
    /// path must share its volume and file id.
    /// </summary>
    internal static InventoryControlDirectoryIdentity ParentIdentityCore(ControlRemovalIntents document,string path)
    {
        var owners=document.Namespaces.Where(n=>InstallationProfileCatalogStore.Paths.Equals(n.Directory.Path,path)).ToArray();
        Require(owners.Length==1,"control_removal_original_parent_namespace");
        var expected=owners[0].Directory;
        Require(document.PreservedChildren.Where(c=>InstallationProfileCatalogStore.Paths.Equals(c.Directory.Path,path)).All(c=>c.Directory.Volume==expected.Volume&&c.Directory.FileId==expected.FileId),"control_removal_overlapping_parent_identity");
        return expected;
    }
    /// <summary>
    /// Resumes from a journal: the journal supplies trust, copies and controls, directories are
    /// leased and checked, an interrupted step is probed, absent rows are confirmed, and remaining
    /// rows are opened before one full check.
    /// </summary>
    internal static NativeRecoveredControlFrame OpenResidualWindows(string recovery,string requestPin,string manifestPin,NativeRecoveredControlJournal journal)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("residual_controls_requires_native_windows");
        NativeRecoveredControlFrame? result=null;
        try
        {
            var material=journal.ControlMaterialWindows(recovery,requestPin,manifestPin);
            // The first material item is used as the trust inputs.
            result=new NativeRecoveredControlFrame(recovery,material.Item1,material.Copies,material.Controls){recoveredJournal=journal,priorLocalOutcomes=material.CleanupResult.RecordedOutcomes};
            // Once the journal is in result.owned, failures release it through result.Dispose;
            // before that, the catch disposes it directly.
            result.owned.Add(journal);
            var identities=material.Controls.Namespaces.Select(n=>n.Directory).Concat(material.Controls.PreservedChildren.Select(c=>c.Directory));
            foreach(var identity in identities)
            {
                var lease=NativeDirectoryLease.AcquireWindows([identity.Path]);
                result.owned.Add(lease);result.directories.Add((identity,lease));
                result.RequireParentWindows(identity.Path);
            }
            if(material.CleanupResult.InterruptedStep is{} interrupted)
            {
                // InterruptedStep is 1-based: step 3 reads Steps[2].
                string path=material.Plan.Steps[interrupted-1].Control.File.Path;
                result.RequireParentWindows(Path.GetDirectoryName(path)!);
                // Only a missing file or directory marks the step absent; an existing file leaves
                // the flag false and any other error propagates. Parent checks on both sides tie
                // the probe to the held, unchanged parent.
                try{_=File.GetAttributes(path);}catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException){result.interruptedAbsent=true;}
                result.RequireParentWindows(Path.GetDirectoryName(path)!);
                journal.RequireCurrentWindows();
            }
            // Splits the rows into Absent, which are confirmed missing, and Remaining, which are
            // opened and held.
            var read=ResidualReadPlanCore(material.Controls,material.Plan,material.CleanupResult,result.interruptedAbsent);
            result.absentOriginals.AddRange(read.Absent);
            foreach(var row in read.Absent)result.RequireAbsentWindows(row);
            foreach(var row in read.Remaining)
            {
                // Here the exclusive flag comes from ExclusiveCore rather than the fixed role list
                // used by OpenWindows.
                var file=NativeInventoryFile.OpenWindows(row.File.Path,Math.Max(1,row.File.Bytes),NativeRecoveredControlHandoff.ExclusiveCore(row));
                result.owned.Add(file);result.files.Add((row,file));
                NativeRotationOriginInventory.CheckOwnerWindows(file,material.Item1.Request.OwnerSid);
                Require(file.Observation==row.File,"residual_controls_actual_remaining_original_tuple");
            }
            result.RequireCurrentWindows();
            return result;
        }
        catch{if(result!=null)result.Dispose();else journal.Dispose();throw;}
    }
    /// <summary>
    /// At least one lease must exist for the path, each must be current, private to the owner and
    /// unchanged, and a namespace path must also pass ParentIdentityCore.
    /// </summary>
    private void RequireParentWindows(string path)
    {
        var selected=directories.Where(d=>InstallationProfileCatalogStore.Paths.Equals(d.Identity.Path,path)).ToArray();Require(selected.Length!=0,"residual_controls_retained_directory_required");
        foreach(var pair in selected){pair.Lease.RequireCurrentWindows();WindowsPrivateDirectory.Validate(pair.Identity.Path,trust.Request.OwnerSid);Require(pair.Lease.ObserveControlWindows(pair.Identity.Path)==pair.Identity,"residual_controls_actual_original_directory");}
        if(document.Namespaces.Any(n=>InstallationProfileCatalogStore.Paths.Equals(n.Directory.Path,path)))ParentIdentityCore(document,path);
    }
    private void RequireAbsentWindows(InventoryControlFile row)
    {
        // Only Candidates rows recorded as absent qualify; Deferred rows cannot be confirmed
        // absent this way.
        Require(absentOriginals.Contains(row)&&document.Candidates.Contains(row),"residual_controls_owned_selected_absence_required");
        // The parent is checked before and after the absence probe so the result holds for the
        // leased directory.
        string parent=Path.GetDirectoryName(row.File.Path)!;RequireParentWindows(parent);NativeRecoveredDataFrame.AbsentCore(row.File.Path);RequireParentWindows(parent);
    }
    /// <summary>
    /// Residual-only observation, taken after both the package frame and this frame pass their
    /// checks.
    /// </summary>
    internal ResidualRecoveredControlsObservation ObserveResidualWindows(NativeRecoveredPackageFrame actualGraph)
    {
        Require(recoveredJournal!=null&&ReferenceEquals(actualGraph.ControlFrame,this),"residual_controls_actual_full_owner_graph_required");
        actualGraph.RequireCurrentWindows();
        RequireCurrentWindows();
        return new("cylavan.residual-recovered-controls-observation.v1",
            document.Binding.RequestSha256,files.Count,priorLocalOutcomes,interruptedAbsent,document.Deferred.Length,verified.Renewed,
            "ACTUAL_CURRENT_RESIDUAL_FULL_RESOURCE_READ_VALIDATED_NO_DELETE_HANDOFF","NOT_ADMITTED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
    }
    internal NativeRecoveredControlJournal RecoveryJournalWindows(NativeRecoveredPackageFrame frame)
    {
        RequireOwnerGraphWindows(frame);
        Require(recoveredJournal!=null,"control_recovery_actual_residual_journal_required");
        return recoveredJournal;
    }
    /// <summary>
    /// The step must directly follow the recorded outcomes: with priorLocalOutcomes 4 only step 5
    /// is accepted.
    /// </summary>
    internal void RequireInterruptedAbsenceWindows(NativeRecoveredPackageFrame frame,ControlOperationStep step)
    {
        RequireOwnerGraphWindows(frame);
        Require(recoveredJournal!=null&&interruptedAbsent&&step.Sequence==priorLocalOutcomes+1,"control_recovery_original_interrupted_absence_required");
        // Matches the step's file against absent rows; SingleOrDefault also throws if more than
        // one row matches.
        var row=absentOriginals.SingleOrDefault(r=>r.File==step.Control.File);Require(row!=null,"control_recovery_owned_interrupted_original");
        RequireAbsentWindows(row);
        RequireOwnerGraphWindows(frame);
    }
    /// <summary>
    /// Validates the leased parent of an owned holder and returns the owner SID it was checked
    /// against.
    /// </summary>
    internal string RequireRemovalParentWindows(NativeRemovalInventoryFile holder)
    {
        Require(!disposed&&removalHolders.Any(p=>ReferenceEquals(p.Holder,holder)),"control_removal_owned_original_required");
        string path=Path.GetDirectoryName(holder.Inventory.Observation.Path)!;
        var expected=ParentIdentityCore(document,path);
        var selected=directories.Where(p=>InstallationProfileCatalogStore.Paths.Equals(p.Identity.Path,path)).ToArray();
        Require(selected.Length!=0,"control_removal_retained_parent_required");
        foreach(var pair in selected)
        {
            pair.Lease.RequireCurrentWindows();
            // Each lease at the parent path must carry the namespace's volume and file id and
            // still observe that identity.
            Require(pair.Identity.Volume==expected.Volume&&pair.Identity.FileId==expected.FileId&&pair.Lease.ObserveControlWindows(pair.Identity.Path)==pair.Identity,"control_removal_original_parent_identity");
        }
        WindowsPrivateDirectory.Validate(path,trust.Request.OwnerSid);return trust.Request.OwnerSid;
    }
    /// <summary>
    /// Decodes manifests against their recorded hashes, the approved inventory and the terminal
    /// data plan bound to the document, then requires copied profile scopes to match the
    /// inventory's profiles in order.
    /// </summary>
    internal (InstallationUninstallRequest Request,UninstallDataInventoryObservation Data,BatchDataRemovalPlan Batch,bool Renewed) DataMaterialWindows()
    {
        RequireCurrentWindows();
        var request=trust.Request;
        var manifests=request.Members.Select(m=>UninstallCleanupManifest.Decode(trust.ReadWindows(m.CleanupManifestPath),m.CleanupManifestSha256)).ToArray();
        // Single throws unless exactly one plan copy has the requested kind.
        byte[] Global(string kind)=>trust.ReadWindows(trust.Plan.Copies.Single(f=>f.Kind==kind).Original.Path);
        var inventory=UninstallFullCleanupDraft.DecodeInventory(trust.ReadWindows(request.Inventory.Path),manifests);
        var plan=RecoveredTerminalData.DecodeCore(Global("TERMINAL_DATA_BATCH"),Global("TERMINAL_DATA_PHASE"),inventory.Data,document.Binding);
        var scopes=request.Members.Select(m=>CopiedControlReplay.ProfileCore(copies.ReadWindows(m.Runtime.ProfilePath),m.Runtime.ProfilePath).Scope).ToArray();
        Require(inventory.Data.Profiles.Select(p=>p.Scope).SequenceEqual(scopes),"current_data_copied_profile_membership");
        RequireCurrentWindows();
        return (request,inventory.Data,plan,verified.Renewed);
    }
    internal (IdentityInventoryMetadata Metadata,IdentityRemovalIntents Plan,bool Renewed) IdentityMaterialWindows()
    {
        RequireCurrentWindows();
        var request=trust.Request;
        var manifests=request.Members.Select(m=>UninstallCleanupManifest.Decode(trust.ReadWindows(m.CleanupManifestPath),m.CleanupManifestSha256)).ToArray();
        byte[] Global(string kind)=>trust.ReadWindows(trust.Plan.Copies.Single(f=>f.Kind==kind).Original.Path);
        var approved=UninstallFullCleanupDraft.DecodeInventory(trust.ReadWindows(request.Inventory.Path),manifests);
        // A JSON null phase record is rejected with its own code.
        var phase=JsonSerializer.Deserialize<PackagePhaseRecord>(Global("PACKAGE_PHASE"))??throw new InvalidDataException("current_identity_package_phase");
        var decoded=RecoveredTerminalIdentities.DecodeCore(approved,document.Binding,Global("TERMINAL_DATA_PHASE"),Global("TERMINAL_IDENTITY_PHASE"),phase);
        RequireCurrentWindows();
        return(approved.Identity.Inventory,decoded,verified.Renewed);
    }
    /// <summary>
    /// Re-derives package plans from the copied profiles and configurations and requires them to
    /// match the approved current packages before returning the encoded package intents.
    /// </summary>
    internal (InstallationUninstallRequest Request,UninstallCombinedInventory Approved,byte[] Bytes,bool Renewed) PackageMaterialWindows()
    {
        RequireCurrentWindows();
        var request=trust.Request;
        var manifests=request.Members.Select(m=>UninstallCleanupManifest.Decode(trust.ReadWindows(m.CleanupManifestPath),m.CleanupManifestSha256)).ToArray();
        var approved=UninstallFullCleanupDraft.DecodeInventory(trust.ReadWindows(request.Inventory.Path),manifests);
        var phase=JsonSerializer.Deserialize<PackagePhaseRecord>(trust.ReadWindows(trust.Plan.Copies.Single(c=>c.Kind=="PACKAGE_PHASE").Original.Path));
        var scopes=approved.IdentityPlan.Inputs.Rosters.Select(r=>r.Scope).ToArray();
        UninstallControlIntents.RequirePackagePhaseCore(document.Binding,document.PackagePhaseSha256,phase,approved.Identity.Packages,scopes);
        var bytes=UninstallPackageIntents.EncodeCore(document.Binding,phase!.IdentityPhaseSha256,approved.Identity.Packages,scopes);
        copies.WithSqlWindows(copy=>
        {
            var profiles=request.Members.Select(m=>CopiedControlReplay.ProfileCore(copies.ReadWindows(m.Runtime.ProfilePath),m.Runtime.ProfilePath)).ToArray();
            var configurations=request.Members.Select((m,i)=>ProfileConfigurationStore.Read(copy(m.Runtime.ConfigurationPath),profiles[i].Scope,profiles[i].PolicyPath)).ToArray();
            var plans=UninstallPackageInventory.Plan(new("cylavan.uninstall-draft-request.v1",request.UninstallId,request.InstallationId,request.VersionsRoot,request.OwnerSid,request.CatalogSha256,request.Members.Select(m=>m.Runtime).ToArray()),profiles,configurations);
            // Plan and current-package counts must be equal, and each plan matches exactly one
            // current package by directory.
            Require(plans.Length==approved.Identity.Packages.CurrentPackages.Length,"recovered_publisher_registered_packages");
            foreach(var plan in plans)
            {
                var current=approved.Identity.Packages.CurrentPackages.Single(p=>InstallationProfileCatalogStore.Paths.Equals(p.Directory,plan.Directory));
                // Profiles are compared by their serialized JSON text, archive paths in order, and
                // every signature's publisher hash must equal the plan's.
                Require(plan.PackageSha256==current.PackageSha256&&JsonSerializer.Serialize(plan.Profiles)==JsonSerializer.Serialize(current.Profiles)&&plan.ArchivePaths.SequenceEqual(current.Archives.Select(f=>f.Path),InstallationProfileCatalogStore.Paths)&&current.Signatures.All(s=>s.PublisherSha256==plan.PublisherSha256),"recovered_publisher_current_configuration_binding");
            }
            return true;
        });
        RequireCurrentWindows();
        return(request,approved,bytes,verified.Renewed);
    }
    /// <summary>
    /// Reports the row counts of each document partition after a full currency check.
    /// </summary>
    internal CurrentRecoveredControlsObservation ObserveWindows()
    {
        RequireCurrentWindows();
        return new(
            "cylavan.current-recovered-controls-observation.v1",document.Binding.RequestSha256,files.Count,
            document.Candidates.Length,document.Deferred.Length,document.CompletedArchives.Length,document.PreservedChildren.Length,verified.Renewed,
            "ACTUAL_ORIGINAL_CONTROLS_NAMESPACES_AND_STOP_FENCES_HELD_WHOLE_GRAPH_NOT_ADMITTED",
            "NOT_ADMITTED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
    }
    /// <summary>
    /// Idempotent; releasing in reverse acquisition order frees holders and files before leases,
    /// and leases before the copies, trust inputs or journal acquired first.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;for(int i=owned.Count-1;i>=0;--i)owned[i].Dispose();}
}
