/*
 * Checks recorded capture-resume audits and the current pause marker against the profile's update
 * promotions, and returns a status constant. Require first runs the full profile-history check. It
 * then matches each audit to its promotion by update id and rebuilds the expected pause through
 * Pause. RequirePause rebuilds the pause for the current configuration and compares it with the
 * observed marker file.
 */
using System.Security.Cryptography;

namespace CylaVan.Installer;

internal static class UninstallResumeHistory
{
    internal const string Verified =
        "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT";
    internal const string Incomplete = "INCOMPLETE_RESUME_RECOVERY_NO_CLEANUP_MEMBERSHIP";
    internal const string PauseVerified =
        "CURRENT_UPDATE_PAUSE_BOUND_TO_PROMOTION_NO_REMOVAL_GRANT";

    /// <summary>
    /// Builds the pause deterministically from a promotion, so stored audits and marker files can
    /// be compared with a fresh rebuild.
    /// </summary>
    internal static CompletedUpdatePause Pause(ConfigurationHandoffReceipt promotion)
        => new("cylavan.completed-update-pause.v1", promotion.UpdateId,
            promotion.Current.Current.Scope, promotion.Current.Context.PolicySha256,
            promotion.Current.Current.PackageSha256, promotion.BindingSha256,
            PauseMarkerStore.ReceiptPin(promotion), "CAPTURE_PAUSED_AFTER_UPDATE");

    internal static string Require(ProfileUpdateConfiguration current,
        ProfileActivationReceipt[] activations, ConfigurationHandoffReceipt[] promotions,
        CaptureResumeAudit[] audits)
    {
        UninstallProfileHistory.RequireComplete(current, activations, promotions);
        // Allows at most 256 audits and rejects repeated update ids or action ids, so each
        // promotion is matched by at most one audit.
        if (audits.Length > 256 || audits.Select(a => a.Pause.UpdateId).Distinct().Count()
            != audits.Length || audits.Select(a => a.ActionId).Distinct().Count() !=
            audits.Length)
            throw new InvalidDataException("uninstall_resume_history");
        foreach (var audit in audits)
        {
            // The audit's pause hash is recomputed from its encoded pause. Only the two listed
            // statuses pass, and only when CaptureStart is "NONE".
            var promotion = promotions.SingleOrDefault(p => p.UpdateId == audit.Pause.UpdateId);
            if (promotion is null || audit.Protocol !=
                "cylavan.capture-resume-audit.v1" || audit.ActionId == Guid.Empty ||
                audit.Current != promotion.Current.Current || audit.Pause != Pause(promotion) ||
                audit.PauseSha256 != Convert.ToHexStringLower(
                    SHA256.HashData(PauseMarkerStore.Encode(audit.Pause))) || (audit.Status !=
                    "RESUME_PREPARED_CAPTURE_BLOCKED" && audit.Status !=
                    "RESUME_VERIFIED_CAPTURE_NOT_STARTED") || audit.CaptureStart != "NONE")
                throw new InvalidDataException("uninstall_resume_history");
        }
        // A single prepared-but-blocked audit makes the result Incomplete, while an empty audit
        // array yields Verified.
        return audits.Any(a => a.Status == "RESUME_PREPARED_CAPTURE_BLOCKED")
            ? Incomplete : Verified;
    }

    internal static string RequirePause(ProfileUpdateConfiguration current,
        ConfigurationHandoffReceipt[] promotions, InventoryControlFile observation)
    {
        var expected = PauseMarkerStore.Encode(Pause(promotions.SingleOrDefault(
            p => p.Current == current) ?? throw new InvalidDataException("uninstall_resume_pause"))
            );
        // The marker must hold exactly the encoded expected pause. It must sit at the policy path
        // plus ".update-paused", and its scopes must be just the current one.
        if (observation.Role != "PROFILE_LIFECYCLE_MARKER" || observation.RemovalAuthorization
            != "NOT_GRANTED" || !observation.Scopes.SequenceEqual(new[]
            { current.Current.Scope }) || !InstallationProfileCatalogStore.Paths.Equals(
            observation.File.Path, current.Current.PolicyPath + ".update-paused") ||
            observation.File.Bytes != expected.Length || observation.File.Sha256
            != Convert.ToHexStringLower(SHA256.HashData(expected)))
            throw new InvalidDataException("uninstall_resume_pause");
        return PauseVerified;
    }
}
