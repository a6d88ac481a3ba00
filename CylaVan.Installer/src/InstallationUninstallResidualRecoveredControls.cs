/*
 * Rejects non-Windows platforms, opens a native control journal from the recovery, publisher,
 * pins, directories, public key and signer pin, then opens a residual package frame over that
 * journal and has the package's control frame observe the package.
 */
using System;

namespace CylaVan.Installer;

public static class InstallationUninstallResidualRecoveredControls
{
    public static ResidualRecoveredControlsObservation InspectWindows(string recovery, string publisher,
        string requestPin, string manifestPin, string directory, string storeDirectory, byte[] publicKey, string signerPin)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("residual_controls_requires_native_windows");
        }
        using var journal = NativeRecoveredControlJournal.OpenWindows(
            recovery, publisher, requestPin, manifestPin, directory,
            storeDirectory, publicKey, signerPin);
        // The journal is passed in, so it must be opened first; using declarations dispose in
        // reverse order, so the package is released before the journal.
        using var package = NativeRecoveredPackageFrame.OpenResidualWindows(
            recovery, publisher, requestPin, manifestPin, journal);
        return package.ControlFrame.ObserveResidualWindows(package);
    }
}

public sealed record RecoveredControlHandoffObservation(string Protocol, string RequestSha256,
    int ActualDeleteHolders, int ExclusiveDeleteHolders, int PreservedDeferredControls, bool Renewed,
    string Status, string NativeGraphAdmission, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

/// <summary>
/// Nests a handoff observation with the residual observation and adds its own status, confirmation
/// and authorization fields.
/// </summary>
public sealed record ResidualControlHandoffObservation(RecoveredControlHandoffObservation Handoff,
    ResidualRecoveredControlsObservation Residual, string Status, string OriginalKernelConfirmation,
    string UninstallCompletion, string CaptureAuthorization);
