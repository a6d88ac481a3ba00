/*
 * Runs the Windows-only steps that move an installation profile onto a published version: seeding
 * the profile state from a previously installed package, committing the profile to the published
 * target, verifying that commit, and preparing the successor update journal. Most entry points
 * take native directory leases and check the private directories against the owner SID. They then
 * read the published version as a PublishedVersionLease and build a target record from the
 * session's expected current version. Each write into the profile store or a journal gets a
 * callback that rechecks the leases, the held files and the attempt journal binding, so that
 * changed state throws instead of being written over.
 */
using System.Security.Cryptography;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Live Windows version activation. The pending installation lease and the native
/// directory leases are held and rechecked from reading the published version
/// through the profile commit and the successor journal preparation.
/// </summary>
public static class NativeVersionActivation
{
    /// <summary>
    /// This overload takes no installation-set arguments. On Windows it always throws
    /// installation_set_attempt_required, so callers must use the overload that takes an
    /// InstallationSetLease and a set attempt journal.
    /// </summary>
    public static UpdateContext PrepareSuccessorJournalWindows(
        string nextJournal, string statePath, PendingInstallationLease session,
        string attemptJournal, string attemptPin, string versionsRoot,
        string ownerSid, string publisherPin)
    {
        // The platform check runs before the rejection, so a caller that is not on Windows gets
        // PlatformNotSupportedException and not InvalidDataException.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_completion_requires_native_windows");
        throw new InvalidDataException("installation_set_attempt_required");
    }
    /// <summary>
    /// Checks the installation set once before any lease is taken. It then hands requireSet to the
    /// core, so the same set checks run again inside every freshness check. recoverExisting stays
    /// false, so the successor journal always goes through UpdateAcceptanceJournal.Initialize.
    /// </summary>
    public static UpdateContext PrepareSuccessorJournalWindows(
        InstallationSetLease installation, string setAttemptJournal, string setAttemptPin,
        string nextJournal, string statePath, PendingInstallationLease session,
        string attemptJournal, string attemptPin, string versionsRoot,
        string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_completion_requires_native_windows");
        // The order matters: the receipt read from the set attempt journal, required to be active,
        // is the input to both the handoff activation check and the pointer check. The pointer
        // check ties the receipt to this session's scope and to this attempt journal and pin.
        void requireSet()
        {
            installation.RequireMember(session, versionsRoot, ownerSid);
            var receipt = InstallationSetAttemptJournal.RequireWindows(
                setAttemptJournal, setAttemptPin, installation, requireActive: true);
            InstallationSetupHandoff.RequireActivated(receipt);
            InstallationSetAttemptJournal.RequirePointer(
                receipt, session.DescribeAttempt().Scope, attemptJournal, attemptPin);
        }
        requireSet();
        return PrepareSuccessorCoreWindows(
            nextJournal, statePath, session, attemptJournal, attemptPin, versionsRoot,
            ownerSid, publisherPin, requireSet);
    }

    /// <summary>
    /// Same as the prepare overload except recoverExisting is true. If an entry already exists at
    /// nextJournal, it is held and checked with UpdateAcceptanceReadback rather than initialized
    /// again.
    /// </summary>
    public static UpdateContext RecoverSuccessorJournalWindows(
        InstallationSetLease installation, string setAttemptJournal, string setAttemptPin,
        string nextJournal, string statePath, PendingInstallationLease session,
        string attemptJournal, string attemptPin, string versionsRoot,
        string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_completion_requires_native_windows");
        void requireSet()
        {
            installation.RequireMember(session, versionsRoot, ownerSid);
            var receipt = InstallationSetAttemptJournal.RequireWindows(
                setAttemptJournal, setAttemptPin, installation, requireActive: true);
            InstallationSetupHandoff.RequireActivated(receipt);
            InstallationSetAttemptJournal.RequirePointer(
                receipt, session.DescribeAttempt().Scope, attemptJournal, attemptPin);
        }
        requireSet();
        return PrepareSuccessorCoreWindows(
            nextJournal, statePath, session, attemptJournal, attemptPin, versionsRoot,
            ownerSid, publisherPin, requireSet, recoverExisting: true);
    }

    /// <summary>
    /// Shared body of prepare and recover. The leases, the published version and the release key
    /// are all held by using declarations until the method returns or throws. The successor journal
    /// is only prepared after the profile is confirmed committed and launchable at the target.
    /// </summary>
    private static UpdateContext PrepareSuccessorCoreWindows(
        string nextJournal, string statePath, PendingInstallationLease session,
        string attemptJournal, string attemptPin, string versionsRoot,
        string ownerSid, string publisherPin, Action requireSet, bool recoverExisting = false)
    {
        // Leases the parent directories of the next journal, the state file and the attempt
        // journal, plus the versions root, for the whole operation. checkFresh rechecks them
        // through RequireCurrentWindows.
        using var directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(nextJournal)!, Path.GetDirectoryName(statePath)!,
            Path.GetDirectoryName(attemptJournal)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        using var published = NativeVersionPublisher.ReadPublishedWindows(
            session, attemptJournal, attemptPin, versionsRoot, ownerSid, publisherPin);
        var expected = session.ExpectedCurrentVersion(versionsRoot);
        var binding = session.DescribeAttempt();
        // The target copies every field of expected except four. For example, if expected
        // describes the current version in directory A and the binding targets a newer version,
        // the target keeps expected's PolicyPath and other fields. It takes the binding's package
        // hash, version and sequence, and the published lease's directory.
        var target = expected with {
            PackageSha256 = binding.TargetPackageSha256,
            Version = binding.TargetVersion,
            Sequence = binding.Sequence,
            Directory = published.Directory,
        };
        // Freshness guard used before and inside each later step. It throws
        // profile_completion_current if the stored profile record no longer equals target, or if
        // the attempt journal's recovered binding differs from this session's binding.
        void checkFresh()
        {
            requireSet();
            directories.RequireCurrentWindows();
            published.RequireCurrent();
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
            if (ProfileVersionStore.Read(statePath, binding.Scope, expected.PolicyPath) != target ||
                InstallationAttemptJournal.InspectRecovery(attemptJournal, attemptPin, binding.Scope)
                    .Binding != binding) {
                throw new InvalidDataException("profile_completion_current");
            }
        }
        // Run up front so the profile must already read as target before VerifyCompletion is asked
        // to confirm it.
        checkFresh();
        // The receipt returned here is discarded. Only the checks matter, with checkFresh passed
        // as the callback that VerifyCompletion may invoke.
        ProfileVersionStore.VerifyCompletion(
            statePath, expected, target, binding.UpdateId, attemptPin, checkFresh);
        // Also requires the launchable view of the profile to equal target, not just the stored
        // record read in checkFresh.
        if (ProfileVersionStore.ReadLaunchable(statePath, binding.Scope, expected.PolicyPath) != target)
            throw new InvalidDataException("profile_completion_current");
        var next = session.SuccessorContext();
        // The release public key is disposed when the core returns, after the successor journal
        // has been written and read back.
        using var key = session.OpenReleasePublicKey();
        PrepareSuccessorMetadata(nextJournal, next, key, recoverExisting, checkFresh);
        return next;
    }

    /// <summary>
    /// Writes or recovers the successor journal at path. The optional checkpoint hook is called
    /// with the labels before_commit and after_commit around the journal commit.
    /// </summary>
    internal static void PrepareSuccessorMetadata(
        string path, UpdateContext next, ECDsa key, bool recoverExisting, Action checkFresh,
        Action<string>? checkpoint = null)
    {
        // The return value is unused. If this call throws, the method stops before any freshness
        // check or file access.
        InstallationProfileCatalogStore.PathValue(path);
        checkFresh();
        // Counts any file-system entry in the parent directory that matches the file name, whether
        // a file or a directory, as existing.
        bool exists = Directory.EnumerateFileSystemEntries(
            Path.GetDirectoryName(path)!, Path.GetFileName(path)).Any();
        // Recovery only reuses an existing journal when recoverExisting is set. Freshness is
        // checked both before and after RequireCurrent on the held readback, and the method then
        // returns without writing.
        if (recoverExisting && exists) {
            using var existing = UpdateAcceptanceReadback.HoldInitialized(path, key, next);
            checkFresh();
            existing.RequireCurrent();
            checkFresh();
            return;
        }
        // The callback passed to Initialize invokes the before_commit checkpoint and then
        // checkFresh. Any change in leases or profile state therefore aborts before the journal
        // commit.
        UpdateAcceptanceJournal.Initialize(path, next, key, () => {
            checkpoint?.Invoke("before_commit");
            checkFresh();
        });
        checkpoint?.Invoke("after_commit");
        // After the commit, the journal is reopened through UpdateAcceptanceReadback, and both
        // freshness and the readback are required to be current.
        using var journal = UpdateAcceptanceReadback.HoldInitialized(path, key, next);
        checkFresh();
        journal.RequireCurrent();
    }

    /// <summary>
    /// Verifies a completed profile commit without any installation-set checks and without
    /// preparing a successor journal. Its callback rechecks the directory leases, the state
    /// directory, the published files and the attempt binding, throwing version_attempt_binding on
    /// a binding mismatch.
    /// </summary>
    public static ProfileActivationReceipt VerifyCompletionWindows(
        string statePath, PendingInstallationLease session, string attemptJournal,
        string attemptPin, string versionsRoot, string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_completion_requires_native_windows");
        using var directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(statePath)!, Path.GetDirectoryName(attemptJournal)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        using var published = NativeVersionPublisher.ReadPublishedWindows(
            session, attemptJournal, attemptPin, versionsRoot, ownerSid, publisherPin);
        var expected = session.ExpectedCurrentVersion(versionsRoot);
        var binding = session.DescribeAttempt();
        var target = expected with {
            PackageSha256 = binding.TargetPackageSha256, Version = binding.TargetVersion,
            Sequence = binding.Sequence, Directory = published.Directory,
        };
        return ProfileVersionStore.VerifyCompletion(
            statePath, expected, target, binding.UpdateId, attemptPin,
            () => {
                directories.RequireCurrentWindows();
                WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
                published.RequireCurrent();
                if (InstallationAttemptJournal.InspectRecovery(attemptJournal, attemptPin, binding.Scope)
                    .Binding != binding) throw new InvalidDataException("version_attempt_binding");
            });
    }

    /// <summary>
    /// Records the session's expected current version as the initial profile state. It does this
    /// only after the previous package's inventory has been checked against its hash and the
    /// required executables have been signature-checked against previousPublisherPin.
    /// </summary>
    public static void InitializeCurrentWindows(
        string statePath, PendingInstallationLease session, string versionsRoot,
        byte[] previousPackage, string ownerSid, string previousPublisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_activation_requires_native_windows");
        // Leases and validates both the state directory and the versions root, because
        // InitializeNew's callback rechecks these roots.
        using var roots = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(statePath)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        WindowsPrivateDirectory.Validate(versionsRoot, ownerSid);
        var expected = session.ExpectedCurrentVersion(versionsRoot);
        var inventory = PackageStager.InspectInventory(previousPackage, expected.PackageSha256);
        // Leases every parent directory of the inventory files plus the version directory itself.
        // Inventory paths use '/', so an entry such as "UI/CylaVan.UI.exe" leases
        // expected.Directory joined with "UI".
        using var directories = NativeDirectoryLease.AcquireWindows(inventory
            .Select(f => Path.GetDirectoryName(Path.Combine(expected.Directory, f.Path.Replace('/', Path.DirectorySeparatorChar)))!)
            .Append(expected.Directory).ToArray());
        var files = VersionFiles.HoldVerified(expected.Directory, inventory);
        var signatures = new List<AuthenticodeFileLease>();
        try {
            // All four runtime executables must appear in the inventory by exact path, or the
            // method throws version_runtime_inventory. Only these files get an
            // AuthenticodeFileLease.
            string[] required = ["UI/CylaVan.UI.exe", "CaptureHost/CylaVan.CaptureHost.exe",
                "Uploader/CylaVan.Uploader.exe", "Enroll/CylaVan.Enroll.exe"];
            if (required.Any(name => !inventory.Any(f => f.Path == name)))
                throw new InvalidDataException("version_runtime_inventory");
            foreach (var f in inventory.Where(f => required.Contains(f.Path)))
                signatures.Add(AuthenticodeFileLease.Verify(Path.Combine(expected.Directory,
                    f.Path.Replace('/', Path.DirectorySeparatorChar)), f.Sha256, previousPublisherPin));
            // The session is checked once before the write and again in the InitializeNew
            // callback, along with both directory lease sets.
            session.RequireCurrent();
            ProfileVersionStore.InitializeNew(statePath, expected, () => {
                roots.RequireCurrentWindows();
                directories.RequireCurrentWindows();
                session.RequireCurrent();
            });
        } finally {
            // Signature leases are released before the file holds. This runs on success and on
            // failure, but only once HoldVerified has returned.
            foreach (var s in signatures) s.Dispose();
            foreach (var f in files) f.Dispose();
        }
    }

    /// <summary>
    /// Rejects activation without an installation set: on Windows this always throws
    /// installation_set_required.
    /// </summary>
    public static ProfileActivationReceipt ActivateWindows(
        string statePath, PendingInstallationLease session, string attemptJournal,
        string attemptPin, string versionsRoot, string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_activation_requires_native_windows");
        throw new InvalidDataException("installation_set_required");
    }

    /// <summary>
    /// Rejects activation without a set attempt journal: on Windows this always throws
    /// installation_set_attempt_required.
    /// </summary>
    public static ProfileActivationReceipt ActivateWindows(
        InstallationSetLease installation, string statePath,
        PendingInstallationLease session, string attemptJournal, string attemptPin,
        string versionsRoot, string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_activation_requires_native_windows");
        throw new InvalidDataException("installation_set_attempt_required");
    }

    /// <summary>
    /// Unlike the prepare overloads, this requireSet does not call
    /// InstallationSetupHandoff.RequireActivated. The recordActivation delegate writes the commit
    /// receipt into the set attempt journal under the receipt's scope, passing on the native check
    /// callback.
    /// </summary>
    public static ProfileActivationReceipt ActivateWindows(
        InstallationSetLease installation, string setAttemptJournal, string setAttemptPin,
        string statePath, PendingInstallationLease session, string attemptJournal,
        string attemptPin, string versionsRoot, string ownerSid, string publisherPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_activation_requires_native_windows");
        void requireSet()
        {
            installation.RequireMember(session, versionsRoot, ownerSid);
            var receipt = InstallationSetAttemptJournal.RequireWindows(
                setAttemptJournal, setAttemptPin, installation, requireActive: true);
            InstallationSetAttemptJournal.RequirePointer(
                receipt, session.DescribeAttempt().Scope, attemptJournal, attemptPin);
        }
        requireSet();
        return ActivateCoreWindows(
            statePath, session, attemptJournal, attemptPin, versionsRoot, ownerSid,
            publisherPin, requireSet,
            (receipt, checkNative) => InstallationSetAttemptJournal.RecordWindows(
                setAttemptJournal, setAttemptPin, installation, receipt.Current.Scope,
                receipt, checkNative));
    }

    /// <summary>
    /// Commits the profile from expected to target and then has the caller record the receipt.
    /// requireSet runs here, before the leases are taken, and again inside the commit callback.
    /// </summary>
    private static ProfileActivationReceipt ActivateCoreWindows(
        string statePath, PendingInstallationLease session, string attemptJournal,
        string attemptPin, string versionsRoot, string ownerSid, string publisherPin,
        Action requireSet, Action<ProfileActivationReceipt, Action> recordActivation)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("profile_activation_requires_native_windows");
        requireSet();
        using var directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(statePath)!, Path.GetDirectoryName(attemptJournal)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        using var published = NativeVersionPublisher.ReadPublishedWindows(
            session, attemptJournal, attemptPin, versionsRoot, ownerSid, publisherPin);
        var expected = session.ExpectedCurrentVersion(versionsRoot);
        var binding = session.DescribeAttempt();
        var target = expected with {
            PackageSha256 = binding.TargetPackageSha256,
            Version = binding.TargetVersion,
            Sequence = binding.Sequence,
            Directory = published.Directory,
        };
        // The commit callback rechecks set membership, directory leases, the state directory, the
        // published files and the attempt binding. A mismatch throws version_attempt_binding.
        var receipt = ProfileVersionStore.Commit(
            statePath, expected, target, binding.UpdateId, attemptPin,
            () => {
                requireSet();
                directories.RequireCurrentWindows();
                WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
                published.RequireCurrent();
                if (InstallationAttemptJournal.InspectRecovery(attemptJournal, attemptPin, binding.Scope)
                    .Binding != binding) throw new InvalidDataException("version_attempt_binding");
            });
        // The check handed to the recorder confirms the published files and leases are still
        // current and that the profile now reads as target. Otherwise it throws
        // installation_set_attempt_activation.
        recordActivation(receipt, () => {
            published.RequireCurrent();
                directories.RequireCurrentWindows();
                if (ProfileVersionStore.Read(statePath, binding.Scope, expected.PolicyPath) != target)
                    throw new InvalidDataException("installation_set_attempt_activation");
        });
        return receipt;
    }
}

/// <summary>
/// Holds the published version's directories, the reopened payload file handles
/// and their Authenticode leases, keeping the verified files alive until disposal.
/// </summary>
public sealed class PublishedVersionLease : IDisposable
{
    /// <summary>
    /// Lease owned by the creator. RequireCurrent defers to its RequireCurrent after the held-file
    /// checks.
    /// </summary>
    private readonly PendingInstallationLease session;
    private readonly List<FileStream> held;
    private readonly List<AuthenticodeFileLease> signatures;
    private readonly NativeDirectoryLease directories;
    private bool disposed;
    /// <summary>
    /// Directory of the published version. The activation code copies it into the target record.
    /// </summary>
    public string Directory { get; }
    /// <summary>
    /// Fixed strings. They do not change with disposal or with the lease's checks.
    /// </summary>
    public string Status => "VERSION_PUBLISHED_NOT_ACTIVATED";
    public string InstallAuthorization => "NOT_GRANTED";
    internal PublishedVersionLease(string directory, PendingInstallationLease session,
        List<FileStream> held, List<AuthenticodeFileLease> signatures,
        NativeDirectoryLease directories)
    { Directory = directory; this.session = session; this.held = held; this.signatures = signatures; this.directories = directories; }
    /// <summary>
    /// Checks the held files and directory leases first, then the session.
    /// </summary>
    public void RequireCurrent() { RequireHeldFiles(); session.RequireCurrent(); }
    internal void RequireHeldFiles()
    {
        // Throws version_publication_released once the lease is disposed, if any held handle has
        // been closed, or if any signature lease was disposed. Only after that does it require the
        // directory leases to be current.
        if (disposed || held.Any(f => f.SafeFileHandle.IsClosed) || signatures.Any(s => s.IsDisposed))
            throw new InvalidDataException("version_publication_released");
        directories.RequireCurrentWindows();
    }
    /// <summary>
    /// Disposal happens once; a second call returns. Signature leases are released before file
    /// handles, and the directory lease is disposed in finally even if an earlier dispose throws.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; try { foreach (var s in signatures) s.Dispose(); foreach (var f in held) f.Dispose(); } finally { directories.Dispose(); } }
}
