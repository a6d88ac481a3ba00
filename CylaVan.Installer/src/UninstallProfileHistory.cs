/*
 * Checks that uninstall profile history is consistent. RequireSignedAcceptance ties one
 * configuration promotion to a historical signed update acceptance: the contexts match, the
 * history fields have fixed values, the trusted key's pin matches both sides, the update fields
 * match the new configuration, and a recomputed binding pin equals the promotion's.
 * RequireComplete checks that activation and promotion receipts pair one-to-one by update id and
 * binding. Sorted by sequence, they must also form an unbroken chain that ends at the current
 * configuration.
 */
using System.Security.Cryptography;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal static class UninstallProfileHistory {
    internal const string Verification = "CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT";
    internal static void RequireSignedAcceptance(
        ConfigurationHandoffReceipt promotion, HistoricalSignedUpdateAcceptance history, ECDsa trustedKey) {
        void Require(bool ok) {
            if (!ok) throw new InvalidDataException("uninstall_signed_history_mismatch");
        }
        var before = promotion.Previous;
        var after = promotion.Current;
        var receipt = history.Receipt;
        var update = receipt.Update;
        string pin = ProfileConfigurationStore.PublicKeyPin(trustedKey);
        // The history's RollbackApprovalSha256 is cleared before the comparison, so a difference
        // in that field alone does not fail.
        Require(history.OriginalContext with { RollbackApprovalSha256 = null } == before.Context);
        Require(history.Protocol == "cylavan.signed-update-history.v1" &&
            history.Status == "HISTORICAL_SIGNATURE_ONLY" &&
            history.PackageVerification == "NOT_OBSERVED" &&
            history.RollbackAuthority == "NOT_GRANTED" &&
            history.InstallAuthorization == "NOT_GRANTED" &&
            history.FreshMutation == "NOT_AUTHORIZED");
        Require(pin == before.ReleaseKeySha256 && pin == after.ReleaseKeySha256 &&
            receipt.UpdateId == promotion.UpdateId && update.UpdateId == promotion.UpdateId &&
            update.PackageSha256 == after.Current.PackageSha256 &&
            update.TargetVersion.ToString() == after.Current.Version &&
            update.Sequence == after.Current.Sequence &&
            update.PolicySha256 == before.Context.PolicySha256);
        // The binding is rebuilt from the promotion, receipt and key fields, so a change in any of
        // them yields a different pin.
        Require(InstallationAttemptJournal.BindingPin(new InstallationAttemptBinding(
            "cylavan.installation-attempt-binding.v1", promotion.UpdateId,
            receipt.ManifestSha256, history.ReceiptSha256, before.Current.Scope,
            before.Context.PolicySha256, before.Current.PackageSha256, before.Current.Version,
            after.Current.PackageSha256, after.Current.Version, after.Current.Sequence,
            update.Action, before.Context.Ring,
            before.Context.TrustedKeyId, pin)) == promotion.BindingSha256);
    }
    internal static void RequireComplete(
        ProfileUpdateConfiguration current,
        ProfileActivationReceipt[] activations,
        ConfigurationHandoffReceipt[] promotions) {
        void Require(bool ok) {
            if (!ok) throw new InvalidDataException("uninstall_profile_history_mismatch");
        }
        ProfileConfigurationStore.RequireValue(current);
        // Up to 256 entries each, equal counts, and unique update ids and bindings. Empty arrays
        // pass, and then the final chain check is skipped.
        Require(activations.Length <= 256 && promotions.Length <= 256 &&
            activations.Length == promotions.Length &&
            activations.Select(a => a.UpdateId).Distinct().Count() == activations.Length &&
            promotions.Select(p => p.UpdateId).Distinct().Count() == promotions.Length &&
            activations.Select(a => a.BindingSha256).Distinct().Count() == activations.Length);
        // Ordered by the sequence each promotion produced.
        var ascending = promotions.OrderBy(p => p.Current.Current.Sequence).ToArray();
        for (int i = 0; i < ascending.Length; i++) {
            var p = ascending[i];
            ProfileConfigurationStore.RequireValue(p.Previous);
            ProfileConfigurationStore.RequireValue(p.Current);
            // Update ids are unique, so at most one activation can match.
            var activation = activations.SingleOrDefault(a => a.UpdateId == p.UpdateId);
            Require(activation is not null && activation.BindingSha256 == p.BindingSha256 &&
                activation.Previous == p.Previous.Current && activation.Current == p.Current.Current &&
                activation.Status == "VERSION_VERIFIED_CAPTURE_PAUSED");
            // Each step keeps the current scope and policy path, strictly raises the sequence and
            // changes the package hash.
            Require(p.Previous.Current.Scope == current.Current.Scope &&
                p.Current.Current.Scope == current.Current.Scope &&
                p.Previous.Current.PolicyPath == current.Current.PolicyPath &&
                p.Current.Current.PolicyPath == current.Current.PolicyPath &&
                p.Current.Current.Sequence > p.Previous.Current.Sequence &&
                p.Current.Current.PackageSha256 != p.Previous.Current.PackageSha256);
            // Links each step to the one before: for example, a 3→5 promotion must be followed by
            // one whose whole previous configuration equals the 5 configuration.
            if (i > 0) Require(ascending[i - 1].Current == p.Previous);
        }
        // The latest promotion's result must equal the live configuration.
        if (ascending.Length != 0) Require(ascending[^1].Current == current);
    }
}
