/*
 * Refuses to run anywhere but Windows, then opens a native recovered-control frame from the
 * recovery directory and both pins and returns what that frame observes.
 */
using System;

namespace CylaVan.Installer;

public static class InstallationUninstallCurrentRecoveredControls
{
    public static CurrentRecoveredControlsObservation InspectWindows(string recoveryDirectory, string requestPin, string trustedManifestPin)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("current_recovered_controls_requires_native_windows");
        }
        // The using declaration disposes the frame only after ObserveWindows has returned its
        // observation.
        using var frame = NativeRecoveredControlFrame.OpenWindows(recoveryDirectory,
            requestPin, trustedManifestPin);
        return frame.ObserveWindows();
    }
}
