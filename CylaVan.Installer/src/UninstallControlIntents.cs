/*
 * Builds the canonical JSON record of which uninstall control files are removal candidates once
 * the package phase has finished, and checks every input before writing it.
 * RequirePackagePhaseCore recomputes the package intents, plan and hashes from the binding,
 * package inventory and scopes, and compares them with the recorded phase. EncodeCore then splits
 * the control inventory into candidates, completed archives and deferred rows, using Eligible to
 * pick the candidates. Every status field stays NOT_GRANTED or NOT_CONFIRMED, so the document
 * lists candidates but grants no removal. The two Windows entry points hand the work to a journal
 * callback inside UninstallPackageResidual.
 */
using System.Text.Json;
using Ralbevia.Foundation;
namespace CylaVan.Installer;

/// <summary>
/// EncodeCore serializes this record, and its hash is what later readers pin. Renaming or
/// reordering properties changes the bytes and so changes that hash.
/// </summary>
internal sealed record ControlRemovalIntents(
    string Protocol, UninstallCleanupAttemptBinding Binding,
    string PackagePhaseSha256, string ControlInventorySha256,
    InventoryControlFile[] Candidates, InventoryControlFile[] Deferred,
    InventoryControlFile[] CompletedArchives,
    InventoryControlNamespace[] Namespaces,
    InventoryControlChildDirectory[] PreservedChildren,
    string Status, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

/// <summary>
/// Both Prepare methods return this receipt. It carries the document hash and the list sizes, not
/// the rows themselves.
/// </summary>
public sealed record ControlIntentReceipt(
    string Protocol, string DocumentSha256,
    int Candidates, int Deferred, int CompletedArchives,
    string Status, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

public static class UninstallControlIntents
{
    /// <summary>
    /// Callers join many checks into one conjunction, so any failing clause raises a single
    /// InvalidDataException whose message is the code.
    /// </summary>
    static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// <summary>
    /// A row is eligible only if its role is listed here and its verification string is the exact
    /// one paired with that role. For example, a PROFILE_RESUME_SQLITE row marked
    /// VERIFIED_BY_SIBLING_ORIGIN_HOLDER is not eligible. Any unlisted role, including
    /// REGISTERED_PACKAGE_NOT_VERIFIED, returns false.
    /// </summary>
    internal static bool Eligible(InventoryControlFile row) => row.Role switch
    {
        "INSTALLATION_CATALOG" or "INSTALLATION_CATALOG_LOCK" or
        "INSTALLATION_REGISTRY" or "REGISTERED_PROFILE" or
        "P1_USE_LOCK" or "PROFILE_MAINTENANCE_LOCK" or
        "ACTIVE_KEY_EPOCH" or "P1_POLICY" or "P1_ISSUER" =>
            row.SemanticVerification ==
            "CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT",
        "PROFILE_VERSION_STATE" or "PROFILE_CONFIGURATION" =>
            row.SemanticVerification ==
            "CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT",
        "PROFILE_RESUME_SQLITE" =>
            row.SemanticVerification ==
            "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT",
        "PROFILE_LIFECYCLE_MARKER" =>
            row.SemanticVerification ==
            "CURRENT_UPDATE_PAUSE_BOUND_TO_PROMOTION_NO_REMOVAL_GRANT",
        "HELD_ROTATION_ORIGIN" or "HELD_ENROLLMENT_ORIGIN" =>
            row.SemanticVerification ==
            "VERIFIED_BY_SIBLING_ORIGIN_HOLDER",
        _ => false
    };

    /// <summary>
    /// Confirms that the pinned package-phase record matches values recomputed from the current
    /// binding, package inventory and scopes. It throws on any mismatch and returns nothing.
    /// </summary>
    internal static void RequirePackagePhaseCore(
        UninstallCleanupAttemptBinding binding,
        string phasePin, PackagePhaseRecord phase,
        UninstallPackageInventoryObservation packages,
        SourceScope[] scopes)
    {
        UninstallCleanupAttemptJournal.Encode(binding);
        // These are the package items selected for the scopes. Their count must equal the recorded
        // outcomes plus the reconciled absences.
        var found = UninstallPackageIntents.SelectCore(packages, scopes);
        var intents = UninstallPackageIntents.EncodeCore(binding,
            phase.IdentityPhaseSha256, packages, scopes);
        // The sum is done in long so that two large counts cannot wrap around to a negative int. A
        // null StepEvidenceSha256 makes the length test compare null with 64, which fails.
        // Uppercase hex also fails the check.
        Require(binding.Profiles == scopes.Length &&
            phase.Protocol == "cylavan.uninstall-package-phase.v1" &&
            phasePin == UninstallPackagePhase.Hash(JsonSerializer
                .SerializeToUtf8Bytes(phase)) &&
            phase.BindingSha256 == UninstallPackagePhase.Hash(
                UninstallCleanupAttemptJournal.Encode(binding)) &&
            phase.IntentsSha256 ==
                UninstallPackagePhase.Hash(intents) &&
            phase.PlanSha256 == UninstallPackagePhase.Hash(
                UninstallPackageOperation.PlanBytes(intents, packages)) &&
            phase.PackageInventorySha256 == UninstallPackagePhase.Hash(
                JsonSerializer.SerializeToUtf8Bytes(packages)) &&
            phase.StepEvidenceSha256?.Length == 64 &&
            phase.StepEvidenceSha256.All(c =>
                (c is >= '0' and <= '9') ||
                (c is >= 'a' and <= 'f')) &&
            phase.RecordedOutcomes >= 0 && phase.ReconciledAbsences >= 0 &&
            (long)phase.RecordedOutcomes + phase.ReconciledAbsences ==
                found.Length &&
            phase.SelectedFiles == packages.CurrentPackages
                .Sum(p => p.Files.Length) &&
            phase.SelectedArchives == packages.CurrentPackages
                .Sum(p => p.Archives.Length) &&
            phase.PreservedOtherVersionTrees ==
                packages.OtherVersionTrees.Length &&
            phase.Status ==
                "PACKAGE_TERMINAL_CHECKPOINT_REQUIRES_FRESH_NATIVE_REVALIDATION" &&
            phase.RemovalAuthorization == "NOT_GRANTED" &&
            phase.UninstallCompletion == "NOT_CONFIRMED" &&
            phase.CaptureAuthorization == "NOT_GRANTED",
            "control_intents_package_phase_binding");
    }

    /// <summary>
    /// Builds the canonical control intents after the package phase: eligible rows become
    /// candidates, the package archives already handled by the phase become completed archives,
    /// and every other row is deferred. The observed inventory must belong to this attempt, list
    /// exactly the current package archives as deferred packages, and hold the full core set (the
    /// catalog rows once, and each source's profile, policy, issuer, state and configuration) as
    /// candidates.
    /// </summary>
    internal static byte[] EncodeCore(
        UninstallCleanupAttemptBinding binding, string phasePin, PackagePhaseRecord phase,
        UninstallControlInventoryObservation controls,
        UninstallPackageInventoryObservation packages, SourceScope[] scopes)
    {
        // Running this first means the control inventory is never split against a package phase
        // that fails to match.
        RequirePackagePhaseCore(binding, phasePin, phase, packages, scopes);
        // The observation must belong to the same installation, uninstall and catalog as the
        // binding. Every file row in it must still say NOT_GRANTED.
        Require(controls is { Protocol: "cylavan.uninstall-control-inventory-observation.v1", RemovalAuthorization: "NOT_GRANTED" } &&
            controls.InstallationId == binding.InstallationId && controls.UninstallId == binding.UninstallId &&
            controls.CatalogSha256 == binding.CatalogSha256 && controls.Files.All(r => r.RemovalAuthorization == "NOT_GRANTED"),
            "control_intents_inventory_binding");
        // These are the package archives the phase has already handled. They are sorted with the
        // catalog path comparer so the output order is fixed.
        var completed = controls.Files.Where(r => r.Role == "REGISTERED_PACKAGE_NOT_VERIFIED")
            .OrderBy(r => r.File.Path, InstallationProfileCatalogStore.Paths).ToArray();
        var archives = packages.CurrentPackages.SelectMany(p => p.Archives).ToArray();
        // The archive rows must be exactly the current packages' archives, with no extra rows and
        // none missing. Their paths, as a set, must also equal the inventory's
        // DeferredPackagePaths.
        Require(completed.Length == archives.Length && completed.All(r => archives.Contains(r.File)) &&
            completed.Select(r => r.File.Path).ToHashSet(InstallationProfileCatalogStore.Paths).SetEquals(controls.DeferredPackagePaths),
            "control_intents_package_archives");
        var candidates = controls.Files.Where(Eligible).OrderBy(r => r.File.Path, InstallationProfileCatalogStore.Paths).ToArray();
        // REGISTERED_PACKAGE_NOT_VERIFIED is never eligible, so completed and candidates cannot
        // overlap. Each row therefore lands in exactly one of the three lists.
        var deferred = controls.Files.Where(r => !Eligible(r) && !completed.Contains(r))
            .OrderBy(r => r.File.Path, InstallationProfileCatalogStore.Paths).ToArray();
        // The catalog, its lock and the registry must each appear exactly once. Each scope needs
        // exactly one of each of the five per-profile roles. With two scopes, that means at least
        // 13 candidates, and a duplicate fails the check just as a gap does. Other eligible roles
        // are optional.
        Require(new[] { "INSTALLATION_CATALOG", "INSTALLATION_CATALOG_LOCK", "INSTALLATION_REGISTRY" }
                .All(role => candidates.Count(c => c.Role == role) == 1) &&
            scopes.All(s => new[] { "REGISTERED_PROFILE", "P1_POLICY", "P1_ISSUER", "PROFILE_VERSION_STATE", "PROFILE_CONFIGURATION" }
                .All(role => candidates.Count(c => c.Role == role && c.Scopes.Contains(s)) == 1)),
            "control_intents_core_membership");
        // The inventory hash covers the whole serialized observation, not only the chosen rows.
        // Namespaces and child directories are copied through unchanged.
        var document = new ControlRemovalIntents("cylavan.control-removal-intents.v1", binding, phasePin,
            UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(controls)),
            candidates, deferred, completed, controls.Namespaces, controls.ChildDirectories,
            "CONTROL_CANDIDATES_RECORDED_NATIVE_REMOVAL_NOT_GRANTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
        // The readers' own partition check runs on the result, so nothing is written that a later
        // recovery would refuse.
        NativeRecoveredControlHandoff.SelectedCore(document);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        // The 1 MiB limit is checked on the final bytes, so an oversized document throws instead
        // of being returned.
        Require(bytes.Length <= 1048576, "control_intents_bound");
        return bytes;
    }

    /// <summary>
    /// The platform check runs before any argument is used. packagePhase and output are passed only
    /// to the journal callback, which does the saving and produces the receipt.
    /// </summary>
    public static ControlIntentReceipt PrepareWindows(
        string request, string pin, string attempt,
        string dataIntents, string dataDirectory,
        string identityIntents, string identityDirectory,
        string identityPhase, string packageIntents,
        string directory, string packagePhase, string output)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "control_intents_requires_native_windows");
        return UninstallPackageResidual.WithWindows(request, pin, attempt,
            dataIntents, dataDirectory, identityIntents, identityDirectory,
            identityPhase, packageIntents, directory, (graph, journal, current) =>
                journal.SaveControlIntentsWindows(graph, packagePhase,
                    output, current));
    }

    /// <summary>
    /// Follows the same flow as PrepareWindows, but starts from a renewed manifest and its pin
    /// rather than the data and identity intents.
    /// </summary>
    public static ControlIntentReceipt PrepareRenewedWindows(
        string request, string pin, string manifest,
        string manifestPin, string identityDirectory,
        string identityPhase, string packageIntents,
        string directory, string packagePhase, string output)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "control_intents_requires_native_windows");
        return UninstallPackageResidual.WithRenewedWindows(request, pin,
            manifest, manifestPin, identityDirectory, identityPhase,
            packageIntents, directory, (graph, journal, current) =>
                journal.SaveControlIntentsWindows(graph, packagePhase,
                    output, current));
    }
}
