/*
 * Resolves a pending-update barrier marker on Windows once an update has been published, leaving
 * data capture paused, and can later confirm that outcome. ResolveSetMemberWindows builds the old
 * and successful configurations, a handoff receipt and a completed-update pause from the session's
 * attempt binding. It then writes the pause and deletes the barrier marker, repeating the same
 * consistency checks before and during each step. InspectWindows rechecks a given handoff and
 * pause against the profile and reports whether the barrier is still present.
 */
using Ralbevia.Updates;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

public static class NativeMarkerReconciliation
{
    /// <summary>
    /// Every entry point calls this first, so callers on other platforms fail before any lease or
    /// file is touched.
    /// </summary>
    private static void WindowsOnly()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        }
    }

    public static MarkerResolutionReceipt ResolveAndPauseWindows(
        string configurationPath,
        string nextJournal,
        string statePath,
        PendingInstallationLease session,
        string attemptJournal,
        string attemptPin,
        string versionsRoot,
        string ownerSid,
        string publisherPin)
    {
        WindowsOnly();
        // After the platform check this method always throws, so resolution only proceeds through
        // ResolveSetMemberWindows with an InstallationSetResolutionLease.
        throw new InvalidDataException("installation_set_resolution_required");
    }

    internal static MarkerResolutionReceipt ResolveSetMemberWindows(
        string configurationPath,
        string nextJournal,
        string statePath,
        PendingInstallationLease session,
        string attemptJournal,
        string attemptPin,
        string versionsRoot,
        string ownerSid,
        string publisherPin,
        InstallationSetResolutionLease resolution)
    {
        WindowsOnly();
        // Session, attempt journal and pin must belong to the resolution lease before any path
        // work starts.
        resolution.RequireMember(session, attemptJournal, attemptPin);
        var profile = session.Profile;
        var pausePath = UpdateCapturePause.PathFor(profile);
        var barrierPath = UpdateBarrier.PathFor(profile);
        // The lease covers six directories, but only the first four are validated against ownerSid
        // here and again in RequireCore.
        using var directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(profile.PolicyPath)!,
            Path.GetDirectoryName(configurationPath)!,
            Path.GetDirectoryName(statePath)!,
            Path.GetDirectoryName(nextJournal)!,
            Path.GetDirectoryName(attemptJournal)!,
            versionsRoot);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(profile.PolicyPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
        using var published = NativeVersionPublisher.ReadPublishedWindows(
            session,
            attemptJournal,
            attemptPin,
            versionsRoot,
            ownerSid,
            publisherPin);
        var binding = session.DescribeAttempt();
        var expectedCurrent = session.ExpectedCurrentVersion(versionsRoot);
        using var oldKey = session.OpenReleasePublicKey();
        // The old configuration keeps the expected current version and the current context, with
        // RollbackApprovalSha256 cleared and the key pinned from the release public key.
        var old = new ProfileUpdateConfiguration(
            "cylavan.update-configuration.v1",
            expectedCurrent,
            session.AcceptanceJournalPath,
            ProfileConfigurationStore.PublicKeyPin(oldKey),
            session.CurrentContext() with { RollbackApprovalSha256 = null },
            "CONFIGURED_CAPTURE_PAUSED");
        // Only the package hash, version and sequence from the binding and the published directory
        // are replaced, so fields such as Scope carry over from expectedCurrent.
        var target = expectedCurrent with
        {
            PackageSha256 = binding.TargetPackageSha256,
            Version = binding.TargetVersion,
            Sequence = binding.Sequence,
            Directory = published.Directory
        };
        // Differs from old only in Current, JournalPath and Context; the status string is kept.
        var successful = old with
        {
            Current = target,
            JournalPath = nextJournal,
            Context = session.SuccessorContext()
        };
        var handoff = new ConfigurationHandoffReceipt(
            "cylavan.configuration-handoff.v1",
            binding.UpdateId,
            attemptPin,
            old,
            successful,
            "CONFIGURATION_PROMOTED_CAPTURE_PAUSED");
        // These fields are the ones InspectWindows later compares against a handoff receipt, and
        // the last pin ties the pause to this exact handoff.
        var pause = new CompletedUpdatePause(
            "cylavan.completed-update-pause.v1",
            binding.UpdateId,
            binding.Scope,
            successful.Context.PolicySha256,
            target.PackageSha256,
            attemptPin,
            PauseMarkerStore.ReceiptPin(handoff),
            "CAPTURE_PAUSED_AFTER_UPDATE");
        // Encoded once so the held pause file can be compared against exactly these bytes later.
        var pauseBytes = PauseMarkerStore.Encode(pause);
        // Captured before the session enters marker resolution, and used to open the barrier
        // marker for deletion.
        var originalMarker = session.MarkerBytes;
        using var successor = UpdateAcceptanceReadback.HoldInitialized(nextJournal, oldKey, successful.Context);
        // The state file must already report target as launchable, otherwise this fails with
        // marker_resolution_current. Configuration recovery must match the handoff, and the
        // attempt journal's binding must equal the session's.
        void RequireCore()
        {
            directories.RequireCurrentWindows();
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(profile.PolicyPath)!, ownerSid);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(nextJournal)!, ownerSid);
            if (ProfileVersionStore.ReadLaunchable(statePath, binding.Scope, profile.PolicyPath) != target)
            {
                throw new InvalidDataException("marker_resolution_current");
            }

            ProfileConfigurationStore.InspectRecovery(configurationPath, handoff);
            successor.RequireCurrent();
            var attempt = InstallationAttemptJournal.InspectRecovery(attemptJournal, attemptPin, binding.Scope);
            if (attempt.Binding != binding)
            {
                throw new InvalidDataException("marker_resolution_attempt");
            }
        }
        // Used both as the first check and as the callback PrepareCompletedPauseWindows receives
        // while it writes the pause.
        void RequireResolving()
        {
            resolution.RequireCurrent();
            published.RequireCurrent();
            RequireCore();
            session.RequireCurrent();
        }
        // Run once before anything is written, so a stale session or directory fails with no pause
        // file created.
        RequireResolving();
        session.PrepareCompletedPauseWindows(pausePath, pause, RequireResolving);
        using var heldPause = PauseMarkerStore.HoldExisting(pausePath, pauseBytes);
        // The marker's identity is read from the session's handle before the session switches into
        // resolution.
        var bound = NativeBoundMarkerDelete.IdentityWindows(session.MarkerHandleWindows());
        try
        {
            session.BeginMarkerResolutionWindows();
            using (var marker = NativeBoundMarkerDelete.OpenWindows(barrierPath, originalMarker, bound))
            {
                // During deletion, published.RequireHeldFiles takes the place of
                // published.RequireCurrent, and approval during resolution takes the place of
                // session.RequireCurrent.
                marker.DeleteWindows(() =>
                {
                    resolution.RequireCurrent();
                    published.RequireHeldFiles();
                    RequireCore();
                    PauseMarkerStore.RequireHeld(heldPause, pauseBytes);
                    session.RequireApprovalDuringResolutionWindows();
                });
            }
            // After deletion the barrier must be clear and the pause file must still hold
            // pauseBytes before a receipt is returned.
            UpdateBarrier.RequireClear(profile);
            PauseMarkerStore.RequireHeld(heldPause, pauseBytes);
            // attemptPin fills the slot that InspectWindows fills with pause.BindingSha256, and
            // both hold the same value because the pause was built with attemptPin.
            return new MarkerResolutionReceipt(
                "cylavan.marker-resolution.v1",
                binding.UpdateId,
                attemptPin,
                pause,
                "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED",
                "NOT_GRANTED",
                "NOT_GRANTED");
        }
        finally
        {
            // Runs on success and on failure. If it throws, that exception replaces one already in
            // flight.
            resolution.RequireRetainedMember(session);
        }
    }

    /// <summary>
    /// Only checks state and holds the existing pause file; nothing is written or deleted. Three
    /// directories are leased instead of six.
    /// </summary>
    public static MarkerResolutionReceipt InspectWindows(
        CollectorProfile profile,
        string configurationPath,
        string statePath,
        ConfigurationHandoffReceipt expected,
        CompletedUpdatePause pause,
        string ownerSid)
    {
        WindowsOnly();
        using var directories = NativeDirectoryLease.AcquireWindows(
            Path.GetDirectoryName(profile.PolicyPath)!,
            Path.GetDirectoryName(configurationPath)!,
            Path.GetDirectoryName(statePath)!);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(profile.PolicyPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(configurationPath)!, ownerSid);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(statePath)!, ownerSid);
        // The handoff's current version must belong to this profile, and every field of the pause
        // must match the handoff, including the receipt pin. Any mismatch fails with
        // marker_resolution_binding.
        if (expected.Current.Current.Scope != profile.Scope ||
            expected.Current.Current.PolicyPath != profile.PolicyPath ||
            pause.Scope != profile.Scope ||
            pause.UpdateId != expected.UpdateId ||
            pause.BindingSha256 != expected.BindingSha256 ||
            pause.PackageSha256 != expected.Current.Current.PackageSha256 ||
            pause.PolicySha256 != expected.Current.Context.PolicySha256 ||
            pause.ConfigurationReceiptSha256 != PauseMarkerStore.ReceiptPin(expected))
        {
            throw new InvalidDataException("marker_resolution_binding");
        }
        ProfileConfigurationStore.InspectRecovery(configurationPath, expected);
        if (ProfileVersionStore.ReadLaunchable(statePath, profile.Scope, profile.PolicyPath) != expected.Current.Current)
        {
            throw new InvalidDataException("marker_resolution_current");
        }
        // The pause file must already exist with exactly the bytes of the encoded pause.
        using var held = PauseMarkerStore.HoldExisting(UpdateCapturePause.PathFor(profile), PauseMarkerStore.Encode(pause));
        string result;
        // Only a ContractException with code update_pending is turned into a result. For example,
        // a marker still in place gives UPDATE_PENDING_CAPTURE_PAUSED, and any other exception
        // propagates.
        try
        {
            UpdateBarrier.RequireClear(profile);
            result = "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED";
        }
        catch (ContractException exception) when (exception.Code == "update_pending")
        {
            result = "UPDATE_PENDING_CAPTURE_PAUSED";
        }
        // Rechecked after all reads, so a directory that changed during inspection fails instead
        // of producing a receipt.
        directories.RequireCurrentWindows();
        return new MarkerResolutionReceipt(
            "cylavan.marker-resolution.v1",
            pause.UpdateId,
            pause.BindingSha256,
            pause,
            result,
            "NOT_GRANTED",
            "NOT_GRANTED");
    }
}
