/*
 * Reports, on Windows only, how much of an original installed package still remains after
 * uninstall, without removing anything. Both public entry points take different inputs and pass
 * them into WithHeld. WithHeld resumes the held identity state, opens a residual journal through
 * one callback and runs a consumer through another. ObserveHeld is the consumer for the public
 * inspections. It reads the graph's residual counts between freshness checks, and its result
 * always reports removal and capture as not granted and completion as not confirmed.
 */
using System.Security.Cryptography;

namespace CylaVan.Installer;

/// <summary>
/// Count fields come straight from the graph's residual counts; PendingStep and
/// PendingOriginalPresent stay null when the graph supplies no value.
/// </summary>
public sealed record PackageResidualObservation(string Protocol, string PlanSha256,
    int PresentOriginalFiles, int TerminalOriginalAbsences, int? PendingStep,
    bool? PendingOriginalPresent, int PublisherCopies, string Status,
    string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);

public static class UninstallPackageResidual
{
    public static PackageResidualObservation InspectWindows(string request, string pin, string attempt,
        string dataIntents, string dataDirectory, string identityIntents, string identityDirectory,
        string phase, string packageIntents, string directory) =>
        WithWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, identityDirectory,
            phase, packageIntents, directory, ObserveHeld);

    public static PackageResidualObservation InspectRenewedWindows(string request, string pin, string manifest,
        string manifestPin, string identityDirectory, string phase, string packageIntents, string directory) =>
        WithRenewedWindows(request, pin, manifest, manifestPin, identityDirectory, phase,
            packageIntents, directory, ObserveHeld);

    /// <summary>
    /// The counts are read between two rounds of `current` plus journal checks, so a change to the
    /// state between the two rounds throws instead of returning the stale result.
    /// </summary>
    private static PackageResidualObservation ObserveHeld(NativeUninstallCurrentInventory graph,
        NativePackageResidualJournal journal, Action current)
    {
        current();
        journal.RequireCurrentWindows();
        var counts = graph.PackageResidualCountsWindows();
        // Only an explicit false for PendingOriginalPresent selects the last-arm reconciliation
        // status; for example, null (no pending step) or true both give the residual-admitted
        // status.
        var result = new PackageResidualObservation("cylavan.package-residual-observation.v1",
            journal.Progress.PlanSha256, counts.Item1, counts.Item2,
            counts.Item3, counts.Item4, counts.Item5,
            counts.Item4 == false
                ? "LAST_ARM_ABSENT_RECONCILIATION_REQUIRED_NO_NATIVE_REMOVAL_PROOF"
                : "RESIDUAL_ORIGINAL_PACKAGE_ADMITTED_NO_NATIVE_REMOVAL_PROOF",
            "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
        current();
        journal.RequireCurrentWindows();
        return result;
    }

    internal static T WithWindows<T>(string request, string pin, string attempt, string dataIntents,
        string dataDirectory, string identityIntents, string identityDirectory, string phase,
        string packageIntents, string directory, Func<NativeUninstallCurrentInventory,
        NativePackageResidualJournal, Action, T> consume)
    {
        // The check runs before any evidence is loaded, so non-Windows callers fail without
        // touching inputs.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_residual_requires_native_windows");
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents,
            dataDirectory, identityIntents, (context, approved, raw, batch, dataProgress, intents, current) =>
                WithHeld(context, approved, raw, batch, dataProgress, intents, current,
                    dataDirectory, identityIntents, identityDirectory, phase, packageIntents,
                    directory, consume));
    }

    internal static T WithRenewedWindows<T>(string request, string pin, string manifest, string manifestPin,
        string identityDirectory, string phase, string packageIntents, string directory,
        Func<NativeUninstallCurrentInventory, NativePackageResidualJournal, Action, T> consume)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_residual_requires_native_windows");
        // On this path the data directory and identity intents path come from the renewed
        // manifest's resolved paths, not from caller arguments.
        return UninstallIdentityIntents.WithRenewedOriginalEvidenceWindows(request, pin, manifest,
            manifestPin, (context, approved, raw, batch, dataProgress, intents, current, paths) =>
                WithHeld(context, approved, raw, batch, dataProgress, intents, current,
                    paths.DataDirectory, paths.IdentityIntents, identityDirectory, phase,
                    packageIntents, directory, consume));
    }

    private static T WithHeld<T>(NativeUninstallInventoryContext context, UninstallCombinedInventory approved,
        byte[] raw, BatchDataRemovalPlan batch, BatchRemovalRecoveryObservation dataProgress,
        IdentityRemovalIntents intents, Action current, string dataDirectory, string identityIntents,
        string identityDirectory, string phase, string packageIntents, string directory,
        Func<NativeUninstallCurrentInventory, NativePackageResidualJournal, Action, T> consume)
    {
        // The journal stays null until ResumeHeldWindows invokes the journal-opening callback.
        NativePackageResidualJournal? journal = null;
        var result = default(T);
        // Records whether the consumer ran, since a default T cannot be told apart from a real
        // result.
        var produced = false;
        UninstallIdentityResume.ResumeHeldWindows(context, approved, raw, batch, dataProgress,
            intents, current, dataDirectory, identityIntents, identityDirectory, null,
            (graph, identities, progress, graphCurrent) =>
            {
                // `journal!` depends on the opening callback having run before this one; otherwise
                // this throws. The consumer receives graphCurrent, so its own checks use the same
                // freshness action.
                graphCurrent(); journal!.RequireCurrentWindows(); result = consume(graph, journal, graphCurrent);
                // produced is set only after consume returns, so a throwing consumer never leaves
                // a partial result.
                produced = true; graphCurrent(); journal.RequireCurrentWindows();
            },
            (identities, progress, operationCurrent) =>
                journal = NativePackageResidualJournal.OpenWindows(context, approved, identities,
                    progress, dataDirectory, identityDirectory, phase,
                    packageIntents, directory, operationCurrent));
        // If ResumeHeldWindows returns without invoking the consumer, this throws instead of
        // returning default(T).
        if (!produced) throw new InvalidDataException("package_residual_observation_required");
        return result!;
    }
}

/// <summary>
/// Holds reconciled absences and local outcomes from earlier sessions, plus files, archives and
/// preserved other-version trees counted in the current session, alongside the same status and
/// authorization fields as the observation.
/// </summary>
public sealed record PackageResumeReceipt(string Protocol, string PlanSha256,
    int PreviousLocalOutcomes, int PreviousReconciledAbsences, int NewReconciledAbsences,
    int RemovedFilesInSession, int RemovedArchivesInSession, int PreservedOtherVersionTrees,
    string Status, string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);
