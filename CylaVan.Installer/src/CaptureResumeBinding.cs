/*
 * Checks that a capture resume refers to one consistent update: the promoted configuration handoff
 * receipt, its configuration and profile version, the pause marker and a freshly computed policy
 * hash must all agree. Any null input or mismatch throws InvalidDataException with the same code,
 * so callers cannot tell which field differed.
 */
using System.Diagnostics.CodeAnalysis;
using CylaVan.Windows;

namespace CylaVan.Installer;

internal static class CaptureResumeBinding
{
    internal static void Require(ProfileVersion current, ProfileUpdateConfiguration configuration, ConfigurationHandoffReceipt expected, CompletedUpdatePause pause, string freshPolicyHash)
    {
        if (current is null || configuration?.Context is null || expected is null || pause?.Scope is null) { throw new InvalidDataException("capture_resume_binding"); }
        PauseMarkerStore.Encode(pause);
        if (expected.Protocol != "cylavan.configuration-handoff.v1" || expected.Status != "CONFIGURATION_PROMOTED_CAPTURE_PAUSED" || expected.Current != configuration || configuration.Current != current || pause.Scope != current.Scope || pause.UpdateId != expected.UpdateId || pause.BindingSha256 != expected.BindingSha256 || pause.PackageSha256 != current.PackageSha256 || pause.PolicySha256 != configuration.Context.PolicySha256 || pause.PolicySha256 != freshPolicyHash || pause.ConfigurationReceiptSha256 != PauseMarkerStore.ReceiptPin(expected))
        {
            throw new InvalidDataException("capture_resume_binding");
        }
    }
}
