/*
 * Builds a receipt stating that the residual package's absence was reconciled on native Windows.
 * It withholds removal, uninstall completion and capture. Both entry points reject non-Windows
 * hosts and pass ReconcileHeld as a callback to UninstallPackageResidual, which supplies the held
 * uninstall graph, the residual journal and a `current` action. One entry point starts from
 * attempt, data and identity intents; the other starts from a renewed manifest and its pin.
 * ReconcileHeld calls `current` before the frame check, after the absence is recorded and after
 * residuals are counted, so a throw at any of those points stops the receipt from being built.
 */
using System.Text.Json;
using System.Text.Unicode;

namespace CylaVan.Installer;

public sealed record PackageAbsenceReceipt(string Protocol, string PlanSha256, int ReconciledStep, int LocalOutcomes,
    int ReconciledAbsences, int PresentOriginalFiles, int PublisherCopies, string Status, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

/// <summary>Reconciles the residual package absence while the uninstall graph remains held.</summary>
public static class UninstallPackageAbsence
{
    public static PackageAbsenceReceipt ReconcileWindows(string request, string pin, string attempt, string dataIntents,
        string dataDirectory, string identityIntents, string identityDirectory, string phase, string packageIntents, string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_absence_requires_native_windows");
        return UninstallPackageResidual.WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents,
            identityDirectory, phase, packageIntents, directory, ReconcileHeld);
    }
    public static PackageAbsenceReceipt ReconcileRenewedWindows(string request, string pin, string manifest, string manifestPin,
        string identityDirectory, string phase, string packageIntents, string directory) =>
        OperatingSystem.IsWindows()
            ? UninstallPackageResidual.WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase,
                packageIntents, directory, ReconcileHeld)
            : throw new PlatformNotSupportedException("package_absence_requires_native_windows");

    /// <summary>
    /// Runs inside the residual holder's scope, so the graph and journal stay held for the whole
    /// reconciliation.
    /// </summary>
    static PackageAbsenceReceipt ReconcileHeld(NativeUninstallCurrentInventory graph, NativePackageResidualJournal journal, Action current)
    {
        current();
        graph.RequirePackageAbsenceFrameWindows(journal, true);
        // This is read only after the frame requirement has passed; `.Value` throws
        // InvalidOperationException if the journal holds no interrupted step.
        var step = journal.Progress.InterruptedStep!.Value;
        var observation = journal.RecordAbsenceWindows(graph);
        current();
        var counts = graph.PackageResidualCountsWindows();
        current();
        // The status is fixed, and all three authorization fields are fixed at NOT_GRANTED or
        // NOT_CONFIRMED, so the receipt never grants removal, completion or capture, whatever the
        // counts.
        return new("cylavan.package-absence-receipt.v1", observation.PlanSha256, step,
            observation.RecordedOutcomes, observation.ReconciledAbsences, counts.OriginalFiles, counts.PublisherCopies,
            "LAST_ARM_ORIGINAL_ABSENCE_RECONCILED_NOT_NATIVE_REMOVAL_PROOF", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
}
