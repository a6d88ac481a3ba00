/*
 * Publishes a staged package into a directory under the versions root named by the target package
 * hash, or re-verifies a directory already published there, and returns a lease that keeps the
 * published files held. The path that copies files first checks that the session belongs to the
 * installation set and that the set's attempt journal points at this session's attempt journal. It
 * then copies the staged files, re-reads and verifies the destination, and records the set
 * journal. Directory leases, held streams and Authenticode leases are released on failure and
 * handed to the returned lease on success. Two PublishWindows overloads reject every call after
 * the platform check.
 */
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;
public static class NativeVersionPublisher
{
    /// <summary>
    /// Verifies an existing version without copying anything. The session binding must equal the
    /// binding recovered from the attempt journal for the same scope, and the versions root must
    /// pass the private-directory check for ownerSid.
    /// </summary>
    public static PublishedVersionLease ReadPublishedWindows(PendingInstallationLease session,string attemptJournal,string attemptPin,string versionsRoot,string ownerSid,string publisherCertificateSha256)
    {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        var binding=session.DescribeAttempt();if(InstallationAttemptJournal.InspectRecovery(attemptJournal,attemptPin,binding.Scope).Binding!=binding)throw new InvalidDataException("version_attempt_binding");
        WindowsPrivateDirectory.Validate(versionsRoot,ownerSid);
        return VerifyPublished(session,Path.Combine(versionsRoot,binding.TargetPackageSha256),session.DescribeInventory(),publisherCertificateSha256,Path.GetDirectoryName(attemptJournal)!);
    }
    /// <summary>
    /// Leases every directory that holds an inventory file, plus the destination and the journal's
    /// parent. It then holds the verified files and checks the Authenticode signature of the four
    /// runtime executables against both the publisher certificate hash and each file's inventory
    /// hash.
    /// </summary>
    static PublishedVersionLease VerifyPublished(PendingInstallationLease session,string destination,IReadOnlyList<PackageInventoryFile> inventory,string publisherCertificateSha256,string attemptParent)
    {
        // Inventory paths use '/', so "UI/CylaVan.UI.exe" becomes destination\UI\CylaVan.UI.exe,
        // and its parent destination\UI is leased.
        var directories=NativeDirectoryLease.AcquireWindows(inventory.Select(f=>Path.GetDirectoryName(Path.Combine(destination,f.Path.Replace('/',Path.DirectorySeparatorChar)))!).Append(destination).Append(attemptParent).ToArray());
        // held stays null until HoldVerified returns, so the catch disposes streams only if it
        // succeeded.
        List<FileStream>? held=null;var authenticode=new List<AuthenticodeFileLease>();
        try{
            held=VersionFiles.HoldVerified(destination,inventory);var required=new[]{"UI/CylaVan.UI.exe","CaptureHost/CylaVan.CaptureHost.exe","Uploader/CylaVan.Uploader.exe","Enroll/CylaVan.Enroll.exe"};
            // Each required path must match an inventory entry exactly under string equality, so
            // case or separator differences fail.
            if(required.Any(name=>!inventory.Any(f=>f.Path==name)))throw new InvalidDataException("version_runtime_inventory");
            foreach(var file in inventory.Where(f=>required.Contains(f.Path)))authenticode.Add(AuthenticodeFileLease.Verify(Path.Combine(destination,file.Path.Replace('/',Path.DirectorySeparatorChar)),file.Sha256,publisherCertificateSha256));
            // These checks repeat after verification, so a directory or session that changed in
            // the meantime rejects the result.
            directories.RequireCurrentWindows();session.RequireCurrent();
            // On success, the held streams, signature leases and directory lease become owned by
            // the returned lease. On failure, the catch disposes them, disposes the directories in
            // a finally, and rethrows.
            return new(destination,session,held,authenticode,directories);}
        catch{try{if(held!=null)foreach(var file in held)file.Dispose();foreach(var signature in authenticode)signature.Dispose();}finally{directories.Dispose();}throw;}
    }
    public static PublishedVersionLease PublishWindows(PendingInstallationLease session,string attemptJournal,string attemptPin,
        string stageStorage,string versionsRoot,string ownerSid,string publisherCertificateSha256)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        throw new InvalidDataException("installation_set_required");
    }
    public static PublishedVersionLease PublishWindows(InstallationSetLease installation,PendingInstallationLease session,
        string attemptJournal,string attemptPin,string stageStorage,string versionsRoot,string ownerSid,string publisherCertificateSha256)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        throw new InvalidDataException("installation_set_attempt_required");
    }
    /// <summary>
    /// The only PublishWindows overload that publishes.
    /// </summary>
    public static PublishedVersionLease PublishWindows(InstallationSetLease installation,string setAttemptJournal,string setAttemptPin,
        PendingInstallationLease session,string attemptJournal,string attemptPin,string stageStorage,string versionsRoot,string ownerSid,
        string publisherCertificateSha256)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        // RequireSet checks that the session is a member of the set for versionsRoot and ownerSid,
        // and that the set journal (which need not be active) points at this scope's attempt
        // journal. It runs here and again inside the core publish step.
        void RequireSet(){installation.RequireMember(session,versionsRoot,ownerSid);
            InstallationSetAttemptJournal.RequirePointer(InstallationSetAttemptJournal.RequireWindows(setAttemptJournal,setAttemptPin,
                installation,requireActive:false),session.DescribeAttempt().Scope,attemptJournal,attemptPin);}
        RequireSet();
        var published=PublishCoreWindows(session,attemptJournal,attemptPin,stageStorage,versionsRoot,ownerSid,
            publisherCertificateSha256,RequireSet);
        try {
            // The set journal is written with null scope and activation. The published lease's
            // RequireCurrent runs as beforeWrite, so the record depends on the published files
            // still being current.
            InstallationSetAttemptJournal.RecordWindows(
                setAttemptJournal,setAttemptPin,installation,scope:null,activation:null,
                beforeWrite:published.RequireCurrent);
            return published;
        } catch {
            // Disposing releases every file and directory the lease holds before the failure
            // propagates.
            published.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Reuses a version that was already published instead of copying. It applies only to attempts
    /// whose action is exactly "rollback", and publisherPin serves as the certificate hash.
    /// </summary>
    internal static PublishedVersionLease ReuseRollbackWindows(
        InstallationSetLease installation,string setAttemptJournal,string setAttemptPin,
        PendingInstallationLease session,string attemptJournal,string attemptPin,
        string versionsRoot,string ownerSid,string publisherPin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        installation.RequireMember(session,versionsRoot,ownerSid);
        var binding=session.DescribeAttempt();
        if(binding.Action!="rollback")throw new InvalidDataException("version_rollback_required");
        InstallationSetAttemptJournal.RequirePointer(InstallationSetAttemptJournal.RequireWindows(
            setAttemptJournal,setAttemptPin,installation,requireActive:false),binding.Scope,attemptJournal,attemptPin);
        var published=ReadPublishedWindows(session,attemptJournal,attemptPin,versionsRoot,ownerSid,publisherPin);
        try {
            InstallationSetAttemptJournal.RecordWindows(setAttemptJournal,setAttemptPin,installation,
                scope:null,activation:null,beforeWrite:published.RequireCurrent);
            return published;
        } catch {
            published.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Leases the stage storage, the versions root and the journal's parent for the whole step.
    /// requireSet runs after those roots are leased.
    /// </summary>
    static PublishedVersionLease PublishCoreWindows(PendingInstallationLease session,string attemptJournal,string attemptPin,
        string stageStorage,string versionsRoot,string ownerSid,string publisherCertificateSha256,Action requireSet)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("version_publication_requires_native_windows");
        using var roots=NativeDirectoryLease.AcquireWindows(stageStorage,versionsRoot,Path.GetDirectoryName(attemptJournal)!);
        requireSet();
        var binding=session.DescribeAttempt();
        if(InstallationAttemptJournal.InspectRecovery(attemptJournal,attemptPin,binding.Scope).Binding!=binding)throw new InvalidDataException("version_attempt_binding");
        WindowsPrivateDirectory.Validate(stageStorage,ownerSid);WindowsPrivateDirectory.Validate(versionsRoot,ownerSid);
        var staged=session.ReadStaged(stageStorage);var inventory=session.DescribeInventory();
        // The staged source directories are leased the same way as the destination, so they cannot
        // change unnoticed during the copy.
        using var source=NativeDirectoryLease.AcquireWindows(inventory.Select(f=>Path.GetDirectoryName(Path.Combine(staged.Directory,f.Path.Replace('/',Path.DirectorySeparatorChar)))!).Append(staged.Directory).ToArray());
        var required=new[]{"UI/CylaVan.UI.exe","CaptureHost/CylaVan.CaptureHost.exe","Uploader/CylaVan.Uploader.exe","Enroll/CylaVan.Enroll.exe"};
        if(required.Any(name=>!inventory.Any(f=>f.Path==name)))throw new InvalidDataException("version_runtime_inventory");
        var signatures=new List<AuthenticodeFileLease>();
        try{
            // Signatures are checked on the staged files before copying. These leases last only
            // through the copy, and VerifyPublished takes fresh ones on the destination.
            foreach(var file in inventory.Where(f=>required.Contains(f.Path)))signatures.Add(AuthenticodeFileLease.Verify(Path.Combine(staged.Directory,
                file.Path.Replace('/',Path.DirectorySeparatorChar)),file.Sha256,publisherCertificateSha256));
            var destination=Path.Combine(versionsRoot,binding.TargetPackageSha256);
            // The beforePublish callback repeats every earlier check: set membership, all leases,
            // privacy of versionsRoot, session currency and the journal binding.
            VersionFiles.CopyNew(staged.Directory,destination,inventory,beforePublish:()=>{
                requireSet();roots.RequireCurrentWindows();source.RequireCurrentWindows();WindowsPrivateDirectory.Validate(versionsRoot,ownerSid);
                session.RequireCurrent();
                if(InstallationAttemptJournal.InspectRecovery(attemptJournal,attemptPin,binding.Scope).Binding!=binding)throw new InvalidDataException("version_attempt_binding");
            });
            return VerifyPublished(session,destination,inventory,publisherCertificateSha256,Path.GetDirectoryName(attemptJournal)!);}
        finally{foreach(var signature in signatures)signature.Dispose();}
    }
}
