namespace CylaVan.Installer;

/// <summary>
/// Inspects a trust capture directory from the external request and manifest pins alone. It
/// reports the pinned inputs and verifies no signature, admits no native graph and grants nothing.
/// </summary>
public static class InstallationUninstallRecoveredTrust
{
    public static RecoveredTrustInputsObservation InspectWindows(string trustDirectory, string requestPin, string manifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_trust_inputs_requires_native_windows");
        using var trust = NativeRecoveredTrustInputs.OpenWindows(trustDirectory, requestPin, manifestPin);
        return trust.ObserveWindows();
    }
}
