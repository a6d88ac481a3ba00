/*
 * Verifies an installed collector version on Windows and then launches it, runs one of its
 * components in-process, or settles a capture-resume handoff. It also creates, promotes and reads
 * the update configuration that records the active version. Each entry point takes directory
 * leases, checks that directories belong to the owner SID, and reads profile, version state and
 * configuration. It then repeats key checks right before acting: before the UI starts or a
 * component runs, and again inside the callbacks passed to the resume and configuration stores.
 * All leases and file handles are kept until the launched process exits or the store call returns.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;
public static class NativeCollectorLauncher
{
    /// <summary>
    /// Without a configuration path, this passes only while the version state holds no activation.
    /// With one, the configuration's recorded current version must equal current exactly, or it
    /// throws.
    /// </summary>
    internal static void RequireConfiguration(string statePath, ProfileVersion current, string? configurationPath)
    {
        if (configurationPath is null)
        {
            if (ProfileVersionStore.HasActivation(statePath)) throw new InvalidDataException("collector_launch_configuration_required");
            return;
        }
        if (ProfileConfigurationStore.Read(configurationPath, current.Scope, current.PolicyPath).Current != current) throw new InvalidDataException("collector_launch_configuration_mismatch");
    }
    /// <summary>
    /// Both paths must already be absolute and normalized. For example, "C:\v\..\v" is rejected
    /// because GetFullPath rewrites it to "C:\v". The executable and the working directory are both
    /// under the UI subfolder of directory.
    /// </summary>
    internal static ProcessStartInfo BuildProcess(string directory, string profilePath)
    {
        if (!Path.IsPathFullyQualified(directory) || Path.GetFullPath(directory) != directory
            || !Path.IsPathFullyQualified(profilePath) || Path.GetFullPath(profilePath) != profilePath)
            throw new InvalidDataException("collector_launch_path");
        var startInfo = new ProcessStartInfo(Path.Combine(directory, "UI", "CylaVan.UI.exe"))
        { UseShellExecute = false, WorkingDirectory = Path.Combine(directory, "UI") };
        startInfo.ArgumentList.Add("--profile");
        startInfo.ArgumentList.Add(profilePath);
        return startInfo;
    }
    /// <summary>
    /// Passes a null component and execute, so the core run ends either in a resume handoff or in
    /// launching the UI process.
    /// </summary>
    public static int RunWindows(string profilePath, string statePath, string versionsRoot, string packagePath,
        string ownerSid, string publisherCertificateSha256, string? updateConfigurationPath = null,
        string? expectedHandoffPath = null, bool inspectResume = false, bool recoverEmptyAudit = false)
        => RunCoreWindows(profilePath, statePath, versionsRoot, packagePath, ownerSid, publisherCertificateSha256,
            updateConfigurationPath, expectedHandoffPath, inspectResume, recoverEmptyAudit, null, null);
    /// <summary>
    /// Accepts only the UI, CaptureHost and Uploader names. It never supplies a handoff path, so
    /// execute runs only after the full verification in RunCoreWindows passes.
    /// </summary>
    public static int RunComponentWindows(InstalledCollectorContext context, string component, Func<int> execute)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("collector_runtime_requires_native_windows");
        if (context is null || execute is null || component is not ("UI" or "CaptureHost" or "Uploader")) throw new InvalidDataException("collector_runtime_component");
        context.Validate();
        return RunCoreWindows(context.ProfilePath, context.StatePath, context.VersionsRoot, context.PackagePath,
            context.OwnerSid, context.PublisherSha256, context.ConfigurationPath, null, false, false, component, execute);
    }
    /// <summary>
    /// Calls BuildProcess only for its path checks and start settings. It then replaces the
    /// --profile arguments with --installation followed by the context's own arguments.
    /// </summary>
    internal static ProcessStartInfo BuildInstalledProcess(string directory, InstalledCollectorContext context)
    {
        context.Validate();
        var startInfo = BuildProcess(directory, context.ProfilePath);
        startInfo.ArgumentList.Clear();
        startInfo.ArgumentList.Add("--installation");
        foreach (var argument in context.Arguments()) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }
    /// <summary>
    /// The order matters. It leases and validates directories, loads and verifies the profile,
    /// reads state and configuration, and verifies the package and binaries. Then it re-checks
    /// everything that could have changed before it hands off, executes or launches.
    /// </summary>
    static int RunCoreWindows(string profilePath, string statePath, string versionsRoot, string packagePath,
        string ownerSid, string publisherCertificateSha256, string? updateConfigurationPath = null,
        string? expectedHandoffPath = null, bool inspectResume = false, bool recoverEmptyAudit = false,
        string? component = null, Func<int>? execute = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("collector_launcher_requires_native_windows");
        // Both resume modes need a handoff receipt path, and only one mode may be set at a time.
        if ((inspectResume || recoverEmptyAudit) && expectedHandoffPath is null) throw new InvalidDataException("resume_inspect_receipt_required");
        if (inspectResume && recoverEmptyAudit) throw new InvalidDataException("capture_resume_conflicting_modes");
        // Leases the parents of the profile, state and package files, plus the versions root
        // itself. The configuration and handoff parents are added below when those paths are
        // given.
        var roots = new List<string> { Path.GetDirectoryName(Path.GetFullPath(profilePath))!,
            Path.GetDirectoryName(statePath)!, versionsRoot, Path.GetDirectoryName(Path.GetFullPath(packagePath))! };
        if (updateConfigurationPath is not null) roots.Add(Path.GetDirectoryName(updateConfigurationPath)!);
        if (expectedHandoffPath is not null)
        {
            if (updateConfigurationPath is null) throw new InvalidDataException("capture_resume_configuration_required");
            roots.Add(Path.GetDirectoryName(expectedHandoffPath)!);
        }
        using NativeDirectoryLease roots_ = NativeDirectoryLease.AcquireWindows(roots.ToArray());
        // Both the state directory and the versions root must be private to ownerSid before any of
        // their contents are trusted.
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        WindowsPrivateDirectory.Validate(versionsRoot, ownerSid);
        using IDisposable admission = InstallationProfileAdmission.AcquireRuntimeWindows(versionsRoot, ownerSid, Path.GetFullPath(profilePath));
        // Loaded only after the runtime admission is held for this profile path.
        var profile = CollectorProfile.Load(profilePath);
        using NativeDirectoryLease profileDirectories = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(profile.PolicyPath)!, Path.GetDirectoryName(profile.IssuerPublicKeyPath)!);
        // Inspect mode skips the update barrier, here and again after the binaries are verified.
        if (!inspectResume) UpdateBarrier.RequireClear(profile);
        // The verification result is discarded. A policy that fails against the issuer key stops
        // the launch through the exception.
        using (ECDsa issuer = profile.OpenIssuer())
            _ = PolicyVerifier.VerifyDocument(profile.ReadPolicy(), issuer, profile.Scope, "0.0.0");
        var current = ProfileVersionStore.ReadLaunchable(statePath, profile.Scope, profile.PolicyPath);
        if (updateConfigurationPath is not null)
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(updateConfigurationPath)!, ownerSid);
        RequireConfiguration(statePath, current, updateConfigurationPath);
        // The active version must live at versionsRoot\<PackageSha256>. A state entry that points
        // anywhere else is refused.
        if (current.Directory != Path.Combine(versionsRoot, current.PackageSha256)) throw new InvalidDataException("collector_launch_directory");
        byte[] package;
        using (FileStream stream = new(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The package is read whole into memory. Empty files and files larger than 1073741824
            // bytes (1 GiB) are rejected, which also keeps the checked int cast from overflowing.
            if (stream.Length is <= 0 or > 1073741824L) throw new InvalidDataException("collector_launch_package_size");
            package = new byte[checked((int)stream.Length)];
            stream.ReadExactly(package);
            // An extra byte after the expected length means the file grew while it was read, so it
            // is treated as a size error.
            if (stream.ReadByte() != -1) throw new InvalidDataException("collector_launch_package_size");
        }
        // The inventory is taken from the package bytes and checked against the hash that the
        // active state records.
        var inventory = PackageStager.InspectInventory(package, current.PackageSha256);
        using NativeDirectoryLease directories = NativeDirectoryLease.AcquireWindows(inventory
            .Select(file => Path.GetDirectoryName(Path.Combine(current.Directory, file.Path.Replace('/', Path.DirectorySeparatorChar)))!)
            .Append(current.Directory).ToArray());
        // The verified file handles stay open until the finally block, so the files cannot be
        // swapped while they are in use.
        var handles = VersionFiles.HoldVerified(current.Directory, inventory);
        var verified = new List<AuthenticodeFileLease>();
        try
        {
            string[] required =
            [
                "UI/CylaVan.UI.exe",
                "CaptureHost/CylaVan.CaptureHost.exe",
                "Uploader/CylaVan.Uploader.exe",
                "Enroll/CylaVan.Enroll.exe"
            ];
            // All four executables must be listed in the inventory, even though only three of them
            // can run as components.
            if (required.Any(name => !inventory.Any(file => file.Path == name)))
                throw new InvalidDataException("version_runtime_inventory");
            // Each required executable is checked by Authenticode against both its inventory
            // SHA-256 and the publisher certificate pin.
            foreach (var component_ in inventory.Where(file => required.Contains(file.Path)))
                verified.Add(AuthenticodeFileLease.Verify(
                    Path.Combine(current.Directory, component_.Path.Replace('/', Path.DirectorySeparatorChar)),
                    component_.Sha256, publisherCertificateSha256));
            // Verification can take time, so the barrier, the launchable state, the configuration
            // and all three leases are checked again. Any change since the first read aborts the
            // run.
            if (!inspectResume) UpdateBarrier.RequireClear(profile);
            if (ProfileVersionStore.ReadLaunchable(statePath, profile.Scope, profile.PolicyPath) != current)
                throw new InvalidDataException("collector_launch_state_changed");
            RequireConfiguration(statePath, current, updateConfigurationPath);
            roots_.RequireCurrentWindows(); profileDirectories.RequireCurrentWindows(); directories.RequireCurrentWindows();
            // In resume mode, the handoff result is written to stdout as JSON and the run returns
            // 0. Nothing is launched or executed.
            if (expectedHandoffPath is not null)
            {
                Console.WriteLine(JsonSerializer.Serialize(NativeCaptureResume.ClearWindows(profile, current, updateConfigurationPath,
                    expectedHandoffPath, () =>
                {
                    // This callback runs the same freshness checks as above, so the resume store
                    // can confirm them again at its own point of commitment.
                    roots_.RequireCurrentWindows(); profileDirectories.RequireCurrentWindows(); directories.RequireCurrentWindows();
                    if (ProfileVersionStore.ReadLaunchable(statePath, profile.Scope, profile.PolicyPath) != current)
                        throw new InvalidDataException("collector_launch_state_changed");
                    RequireConfiguration(statePath, current, updateConfigurationPath);
                }, ownerSid, inspectResume, recoverEmptyAudit)));
                return 0;
            }
            if (execute is not null)
            {
                // In-process component path: the running executable must be the verified image of
                // this component.
                string? runtimeImage = Environment.ProcessPath;
                if (runtimeImage is null) throw new InvalidDataException("collector_runtime_image");
                // A component may only run from its own image inside the active version directory.
                // For example, CaptureHost must run from
                // <current.Directory>\CaptureHost\CylaVan.CaptureHost.exe. The
                // comparison ignores case.
                string currentImage = Path.Combine(current.Directory, component!, $"CylaVan.{component}.exe");
                if (!string.Equals(Path.GetFullPath(runtimeImage), currentImage, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("collector_runtime_image");
                // The capture pause is checked last, right before the component body runs.
                UpdateCapturePause.RequireClear(profile);
                return execute();
            }
            // Launching the UI requires an update configuration path. Without one, the run throws
            // instead of building the context.
            var context = new InstalledCollectorContext(Path.GetFullPath(profilePath), statePath, versionsRoot,
                packagePath, ownerSid, publisherCertificateSha256, updateConfigurationPath
                    ?? throw new InvalidDataException("collector_runtime_configuration_required"));
            // The child process starts from the verified version directory. The launcher waits for
            // it while still holding all leases and handles, and returns its exit code.
            using var process = Process.Start(BuildInstalledProcess(current.Directory, context))
                ?? throw new InvalidOperationException("collector_launch_failed");
            process.WaitForExit();
            return process.ExitCode;
        }
        finally
        {
            // Authenticode leases are released before the verified file handles.
            foreach (var file in verified) file.Dispose();
            foreach (var handle in handles) handle.Dispose();
        }
    }
}
public static class NativeConfigurationHandoff
{
    /// <summary>
    /// The platform check sits in this helper, so the platform analyzer warning is suppressed
    /// around the Windows-only calls below.
    /// </summary>
    static void WindowsOnly()
    {
#pragma warning disable CA1416
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("configuration_handoff_requires_native_windows");
#pragma warning restore CA1416
    }
#pragma warning disable CA1416
    /// <summary>
    /// Writes a new v1 configuration. It records the expected previous version, the acceptance
    /// journal, the release key pin and the current context with its rollback approval cleared, and
    /// starts in the CONFIGURED_CAPTURE_PAUSED state.
    /// </summary>
    public static void InitializeWindows(string configurationPath, string statePath, PendingInstallationLease session,
        string versionsRoot, string ownerSid)
    {
        WindowsOnly();
        using NativeDirectoryLease directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(configurationPath)!, Path.GetDirectoryName(statePath)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        var previous = session.ExpectedCurrentVersion(versionsRoot);
        using var publicKey = session.OpenReleasePublicKey();
        var configuration = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", previous,
            session.AcceptanceJournalPath, ProfileConfigurationStore.PublicKeyPin(publicKey),
            session.CurrentContext() with { RollbackApprovalSha256 = null }, "CONFIGURED_CAPTURE_PAUSED");
        ProfileConfigurationStore.InitializeNew(configurationPath, configuration, () =>
        {
            // This callback re-checks the leases, the session, directory privacy, and that the
            // stored version still equals previous.
            directories.RequireCurrentWindows(); session.RequireCurrent();
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
            if (ProfileVersionStore.Read(statePath, previous.Scope, previous.PolicyPath) != previous) throw new InvalidDataException("configuration_current_version");
        });
    }
    public static ConfigurationHandoffReceipt PromoteWindows(string configurationPath, string nextJournal,
        string statePath, PendingInstallationLease session, string attemptJournal, string attemptPin,
        string versionsRoot, string ownerSid, string publisherPin)
    {
        WindowsOnly();
        // This overload always throws. Promotion goes through the overload that takes an
        // InstallationSetLease.
        throw new InvalidDataException("installation_set_attempt_required");
    }
    public static ConfigurationHandoffReceipt PromoteWindows(InstallationSetLease installation,
        string setAttemptJournal, string setAttemptPin, string configurationPath, string nextJournal,
        string statePath, PendingInstallationLease session, string attemptJournal, string attemptPin,
        string versionsRoot, string ownerSid, string publisherPin)
    {
        WindowsOnly();
        // The session must belong to the installation set, and the set attempt journal must be
        // active and activated. The set's pointer must name this attempt's scope, journal and pin.
        void RequireSet()
        {
            installation.RequireMember(session, versionsRoot, ownerSid);
            var setReceipt = InstallationSetAttemptJournal.RequireWindows(setAttemptJournal, setAttemptPin, installation, requireActive: true);
            InstallationSetupHandoff.RequireActivated(setReceipt);
            InstallationSetAttemptJournal.RequirePointer(setReceipt, session.DescribeAttempt().Scope, attemptJournal, attemptPin);
        }
        // Checked once up front, then passed on so every handoff check repeats it.
        RequireSet();
        return PromoteCoreWindows(configurationPath, nextJournal, statePath, session, attemptJournal, attemptPin,
            versionsRoot, ownerSid, publisherPin, RequireSet);
    }
    static ConfigurationHandoffReceipt PromoteCoreWindows(string configurationPath, string nextJournal,
        string statePath, PendingInstallationLease session, string attemptJournal, string attemptPin,
        string versionsRoot, string ownerSid, string publisherPin, Action requireSet)
    {
        // Leases the configuration, state and both journal directories, plus the versions root,
        // for the whole promotion.
        using var directories = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(configurationPath)!, Path.GetDirectoryName(statePath)!, Path.GetDirectoryName(nextJournal)!, Path.GetDirectoryName(attemptJournal)!, versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        using var published = NativeVersionPublisher.ReadPublishedWindows(session, attemptJournal, attemptPin,
            versionsRoot, ownerSid, publisherPin);
        var previous = session.ExpectedCurrentVersion(versionsRoot);
        var binding = session.DescribeAttempt();
        using var publicKey = session.OpenReleasePublicKey();
        // The target keeps previous's scope and policy path. It takes the package hash, version
        // and sequence from the attempt binding and the directory from the published version.
        var target = previous with { PackageSha256 = binding.TargetPackageSha256, Version = binding.TargetVersion,
            Sequence = binding.Sequence, Directory = published.Directory };
        // The version state must already show target as launchable before the configuration is
        // moved to it. The attempt journal must still report the same binding.
        void RequireHandoff()
        {
            requireSet();
            directories.RequireCurrentWindows(); published.RequireCurrent();
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
            if (ProfileVersionStore.ReadLaunchable(statePath, binding.Scope, previous.PolicyPath) != target)
                throw new InvalidDataException("configuration_current_version");
            if (InstallationAttemptJournal.InspectRecovery(attemptJournal, attemptPin, binding.Scope).Binding != binding)
                throw new InvalidDataException("configuration_attempt_binding");
        }
        // Expected rebuilds the record that InitializeWindows wrote, so the commit compares
        // against the exact prior configuration. Next swaps in the target version, the next
        // journal and the successor context.
        var expected = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", previous,
            session.AcceptanceJournalPath, ProfileConfigurationStore.PublicKeyPin(publicKey), session.CurrentContext() with { RollbackApprovalSha256 = null },
            "CONFIGURED_CAPTURE_PAUSED");
        var next = expected with { Current = target, JournalPath = nextJournal, Context = session.SuccessorContext() };
        // Run here before committing, and passed to Commit so the store can repeat it.
        RequireHandoff();
        return ProfileConfigurationStore.Commit(configurationPath, expected, next, binding.UpdateId, attemptPin,
            publicKey, RequireHandoff);
    }
    public static ProfileUpdateConfiguration ReadWindows(string configurationPath, SourceScope scope, string policyPath, string ownerSid)
    {
        WindowsOnly();
        using NativeDirectoryLease directories = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(configurationPath)!);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
        var configuration = ProfileConfigurationStore.Read(configurationPath, scope, policyPath);
        // The lease is re-checked after reading, so a configuration directory that changed during
        // the read is rejected and the value is not returned.
        directories.RequireCurrentWindows();
        return configuration;
    }
#pragma warning restore CA1416
}
