/*
 * Builds an uninstall-time proposal for which persisted signing keys and certificates may be
 * removed, and re-verifies a stored proposal. Create checks that the inventory observation, the
 * request and the signed rosters agree on protocol, scope order and installation, uninstall and
 * catalog identifiers. It recomputes the inventory and requires it to serialize to the same bytes,
 * then validates rotation and enrollment origin records against the rosters. Those origins drive
 * the per-key decisions, the certificate decisions reuse the key decisions, and coverage and
 * issues are collected last. RequireBinding rebuilds the plan and demands byte-identical JSON, so
 * Create must give the same output for the same inputs.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Ralbevia.Foundation;
namespace CylaVan.Installer;

/// <summary>
/// Every failed check throws InvalidDataException carrying a short code, so a plan is only returned
/// when all checks pass; the plan itself always records removal authorization as NOT_GRANTED.
/// </summary>
internal static class UninstallIdentityCleanupPlan
{
    /// <summary>
    /// Disposition given to keys and certificates that met every condition; it is still only a
    /// proposal.
    /// </summary>
    internal const string Candidate = "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS";
    /// <summary>
    /// Disposition for everything else, including items with no roster association.
    /// </summary>
    internal const string Preserve = "PRESERVE_NOT_APPROVED_FOR_REMOVAL";
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; a null value, an uppercase "A" or a
    /// 63-character string returns false.
    /// </summary>
    private static bool Pin(string value) =>
        value is { Length: 64 } &&
        value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Returns a plan with one decision per observed key and certificate, plus coverage rows and
    /// issues, or throws on the first violated rule.
    /// </summary>
    internal static IdentityCleanupPlan Create(
        UninstallIdentityInventoryObservation identity,
        UninstallIdentityInventoryRequest inputs,
        SourceIdentityRoster[] rosters,
        string owner)
    {
        // The return value is discarded.
        InstallationUninstallIdentityInventory.EncodeRequest(inputs);
        Require(CngKeyOwnerAclModel.Sid(owner) &&
            identity.Protocol == "cylavan.uninstall-identity-inventory-observation.v8" &&
            identity.DataDeletionAuthorization == "NOT_GRANTED" &&
            identity.CaptureAuthorization == "NOT_GRANTED", "identity_cleanup_protocol");
        // Requires 1 to 64 rosters whose scopes appear in the same order as the request's rosters;
        // the null test runs first because && short-circuits.
        Require(rosters is not null && rosters.Length is > 0 and <= 64 &&
            inputs.Rosters.Select(r => r.Scope).SequenceEqual(rosters.Select(r => r.Request.Scope)),
            "identity_cleanup_roster_order");
        Require(rosters.All(r =>
            r.Request.InstallationId == identity.InstallationId &&
            r.Request.UninstallId == identity.UninstallId &&
            r.Request.CatalogSha256 == identity.CatalogSha256), "identity_cleanup_binding");
        // Recomputes the inventory from the raw observed keys and certificates, so every later
        // decision uses recomputed data rather than the observation's own metadata.
        IdentityInventoryMetadata recomputed = IdentityInventoryReconciliation.Observe(
            identity.Inventory.Keys.Select(k => k.Key).ToArray(),
            identity.Inventory.Certificates.Select(c => c.Certificate).ToArray(),
            rosters);
        Require(JsonSerializer.SerializeToUtf8Bytes(recomputed).AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(identity.Inventory)),
            "identity_cleanup_metadata_mismatch");
        HashSet<SourceScope> scopes = rosters.Select(r => r.Request.Scope).ToHashSet();
        List<IdentityCleanupIssue> issues = [];
        List<IdentityCleanupCoverage> coverage = [];

        // Collects every validated origin; Match marks origins whose signed roster entry was
        // confirmed, and only those can make a key a candidate.
        List<(SourceScope Scope, Guid Op, string Key, string? Spki, bool Match)> knownOrigins = [];
        Require(identity.RotationOrigins.Length <= 4096 &&
            identity.EnrollmentOrigins.Length <= 64,
            "identity_cleanup_origin_bound");
        foreach (var observed in identity.RotationOrigins)
        {
            var origin = observed.Origin;
            // The key name must embed the operation id in "N" format, i.e. 32 hex digits without
            // hyphens after the prefix.
            Require(origin.OperationId != Guid.Empty &&
                origin.KeyName == $"RALBEVIA-rotation-{origin.OperationId:N}" &&
                scopes.Contains(origin.Scope), "identity_cleanup_origin_scope");
            Require(observed.KeyObservation == RotationOriginInventory.MatchKey(origin,
                recomputed.Keys.Select(k => k.Key).ToArray()), "identity_cleanup_origin_key");
            bool match = origin.Status == "LOCAL_ROTATION_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT" &&
                origin.SpkiSha256 is not null;
            if (match)
                Require(rosters.Single(r => r.Request.Scope == origin.Scope).Rotations.Any(r =>
                    r.OperationId == origin.OperationId && r.SpkiSha256 == origin.SpkiSha256 &&
                    r.SourceKeyId == origin.SourceKeyId && r.CertificateSha256 == origin.CertificateSha256 &&
                    (origin.Outcome == "completed" ? r.State == "activated" :
                    origin.Outcome == "cancelled" && r.State is "cancelled_without_certificate" or "cancelled_with_certificate")),
                    "identity_cleanup_rotation_roster");
            knownOrigins.Add((origin.Scope, origin.OperationId, origin.KeyName, origin.SpkiSha256, match));
        }

        foreach (var bundle in identity.EnrollmentOrigins)
        {
            // An enrollment bundle holds at most four records, all in the bundle's scope.
            Require(scopes.Contains(bundle.Scope) && bundle.Records.Length <= 4 &&
                bundle.Records.All(r => r.Origin.Scope == bundle.Scope), "identity_cleanup_origin_scope");
            foreach (var observed in bundle.Records)
            {
                var origin = observed.Origin;
                Require(origin.OperationId != Guid.Empty && origin.KeyName == $"RALBEVIA-{origin.OperationId:N}",
                    "identity_cleanup_origin_name");
                Require(observed.KeyObservation == EnrollmentOriginInventory.MatchKey(origin,
                    recomputed.Keys.Select(k => k.Key).ToArray()), "identity_cleanup_origin_key");
                // An origin counts only when it is the "completed" record of a four-record bundle
                // whose phases are exactly intent, csr, issued and completed. All four must share
                // its operation id and key name, so the other three records are added unmatched.
                bool completed = bundle.Status == "COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT" &&
                    origin.Phase == "completed" && bundle.Records.Length == 4 &&
                    bundle.Records.Select(r => r.Origin.Phase).ToHashSet(StringComparer.Ordinal).SetEquals(new[] { "intent", "csr", "issued", "completed" }) &&
                    bundle.Records.All(r => r.Origin.OperationId == origin.OperationId && r.Origin.KeyName == origin.KeyName) &&
                    origin.Status == "LOCAL_ENROLLMENT_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT" &&
                    origin.SpkiSha256 is not null;
                bool match = completed;
                if (match)
                    Require(rosters.Single(r => r.Request.Scope == origin.Scope).Certificates.Any(c =>
                        c.SourceKeyId == origin.SourceKeyId && c.CertificateSha256 == origin.CertificateSha256 &&
                        c.SpkiSha256 == origin.SpkiSha256), "identity_cleanup_enrollment_roster");
                knownOrigins.Add((origin.Scope, origin.OperationId, origin.KeyName, origin.SpkiSha256, match));
            }
        }

        // For the same scope and key name, origins may disagree on null SPKIs but must not name
        // two different non-null SPKI hashes.
        Require(knownOrigins.GroupBy(o => (o.Scope, o.Key)).All(g =>
            g.Where(o => o.Spki is not null).Select(o => o.Spki).Distinct().Count() <= 1), "identity_cleanup_origin_conflict");
        // Hashes of every certificate listed by any roster; certificates outside this set count as
        // foreign when they reference a key.
        HashSet<string> knownCerts = rosters.SelectMany(r => r.Certificates)
            .Select(c => c.CertificateSha256).ToHashSet(StringComparer.Ordinal);

        List<IdentityCleanupKey> keyDecisions = [];
        foreach (KeyInventoryMetadata meta in recomputed.Keys)
        {
            var k = meta.Key;
            // Member scopes are de-duplicated and sorted by their string form, keeping the
            // serialized plan reproducible.
            SourceScope[] members = [.. meta.Associations.Select(a => a.Scope).Distinct().OrderBy(s => s.ToString(), StringComparer.Ordinal)];
            string reason = "UNKNOWN_IDENTITY_PRESERVED";
            bool candidate = false;
            // Keys without any roster association keep UNKNOWN_IDENTITY_PRESERVED and add no
            // issue.
            if (members.Length > 0)
            {
                // A key is referenced when a certificate missing from the rosters shares its SPKI
                // hash, or names a container with the key's name in the software key storage
                // provider, compared case-insensitively.
                bool referenced = recomputed.Certificates.Any(c => !knownCerts.Contains(c.Certificate.Sha256) &&
                    (k.SpkiSha256 is not null && c.Certificate.SpkiSha256 == k.SpkiSha256 ||
                    StringComparer.OrdinalIgnoreCase.Equals(c.Certificate.Provider, CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider) &&
                    StringComparer.OrdinalIgnoreCase.Equals(c.Certificate.Container, k.Descriptor.Name)));
                var acl = k.OwnerAcl;
                bool ownerProven = acl is not null && acl.OwnerSid == owner &&
                    acl.Status == "OWNER_AND_CLOSED_PRINCIPALS_OBSERVED_NO_ORIGIN_OR_REMOVAL_GRANT" &&
                    Pin(acl.DescriptorSha256) && acl.OwnerAccessMask != 0;
                // All of these exact values are required; any other algorithm, flag, usage or
                // export policy leaves the key preserved.
                bool nonExportable = k.Descriptor.Algorithm == CngAlgorithm.ECDsaP256.Algorithm &&
                    k.Descriptor.Flags == 0 && k.UniqueName is { Length: > 0 and <= 1024 } &&
                    k.State == "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT" &&
                    k.Usage == 2 && k.ExportPolicy == 0;
                // The count includes the key itself, so ambiguity means at least one other key
                // shares its unique name.
                bool ambiguous = k.UniqueName is not null &&
                    recomputed.Keys.Count(x => x.Key.UniqueName == k.UniqueName) > 1;
                // The first failing condition in this order sets the reason. A key that is both
                // referenced and missing owner proof reports only the foreign reference.
                reason = referenced ? "FOREIGN_OR_AMBIGUOUS_CERTIFICATE_REFERENCE" :
                    !ownerProven ? "OWNER_ACL_UNPROVEN" :
                    !nonExportable ? "PERSISTED_NONEXPORTABLE_SIGNING_KEY_UNPROVEN" :
                    ambiguous ? "PERSISTED_KEY_ALIAS_UNRESOLVED" :
                    !knownOrigins.Any(o => o.Match && o.Key == k.Descriptor.Name &&
                        o.Spki == k.SpkiSha256 && members.Contains(o.Scope)) ?
                        "LOCAL_CREATION_ORIGIN_UNPROVEN" :
                        "LOCAL_ORIGIN_OWNER_AND_ALL_ROSTER_MEMBERS_MATCHED_APPROVAL_REQUIRED";
                // Repeats the reason chain's conditions as a flag; both must stay in step so a
                // candidate always carries the approval-required reason.
                candidate = !referenced && ownerProven && nonExportable && !ambiguous &&
                    knownOrigins.Any(o => o.Match && o.Key == k.Descriptor.Name &&
                        o.Spki == k.SpkiSha256 && members.Contains(o.Scope));
                if (!candidate) issues.Add(new("KEY", k.Descriptor.Name, members, reason));
            }
            keyDecisions.Add(new(k.Descriptor.Name, k.SpkiSha256, members,
                candidate ? Candidate : Preserve, reason));
        }

        List<IdentityCleanupCertificate> certDecisions = [];
        foreach (CertificateInventoryMetadata meta in recomputed.Certificates)
        {
            var c = meta.Certificate;
            SourceScope[] members = [.. meta.Associations.Select(a => a.Scope).Distinct()];
            bool aliasOnly = c.Provider is null && c.Container is null && c.ProviderType == 0 &&
                c.Flags == 0 && c.LegacySpec == 0;
            // SingleOrDefault throws if more than one key has the certificate's container name.
            var key = recomputed.Keys.SingleOrDefault(k => k.Key.Descriptor.Name == c.Container);
            // This relies on keyDecisions already holding every key, so the key loop must run
            // before this loop.
            bool derivedOnly = c.Provider == CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider &&
                c.ProviderType == 0 && c.Flags == 0 && key is not null &&
                c.LegacySpec == key.Key.Descriptor.LegacySpec && c.SpkiSha256 == key.Key.SpkiSha256 &&
                keyDecisions.Single(k => k.Name == key.Key.Descriptor.Name).Disposition == Candidate;
            // Only a certificate tied to exactly one roster scope can be a candidate; two scopes
            // give KNOWN_CERTIFICATE_REFERENCE_UNPROVEN.
            bool candidate = members.Length == 1 && (aliasOnly || derivedOnly);
            string reason = members.Length == 0 ? "UNKNOWN_CERTIFICATE_PRESERVED" :
                candidate ? "EXACT_ROSTER_CERTIFICATE_AND_LOCAL_REFERENCE_MATCHED_APPROVAL_REQUIRED" :
                "KNOWN_CERTIFICATE_REFERENCE_UNPROVEN";
            if (members.Length > 0 && !candidate) issues.Add(new("CERTIFICATE", c.Sha256, members, reason));
            certDecisions.Add(new(c.Sha256, members, candidate ? Candidate : Preserve, reason));
        }

        // Coverage reports, per roster, whether each listed certificate and rotation key was seen
        // in this snapshot, without asserting anything about removal.
        foreach (var roster in rosters)
        {
            foreach (var cert in roster.Certificates)
                coverage.Add(new(roster.Request.Scope, "ROSTER_CERTIFICATE", cert.CertificateSha256,
                    recomputed.Certificates.Any(c => c.Certificate.Sha256 == cert.CertificateSha256) ? "OBSERVED" : "NOT_OBSERVED_AT_SNAPSHOT_NO_REMOVAL_ASSERTION"));
            foreach (var rotation in roster.Rotations)
                coverage.Add(new(roster.Request.Scope, "ROSTER_ROTATION", rotation.OperationId.ToString("N"),
                    recomputed.Keys.Any(k => k.Key.SpkiSha256 == rotation.SpkiSha256) ? "PUBLIC_KEY_OBSERVED" : "NOT_OBSERVED_AT_SNAPSHOT_NO_REMOVAL_ASSERTION"));
        }
        // Origins are grouped by scope, operation and key name, so a rotation and an enrollment
        // record for the same operation and name share one coverage row.
        foreach (var group in knownOrigins.GroupBy(o => (o.Scope, o.Op, o.Key)))
        {
            bool observed = recomputed.Keys.Any(k => k.Key.Descriptor.Name == group.Key.Key);
            coverage.Add(new(group.Key.Scope, "LOCAL_ORIGIN", group.Key.Op.ToString("N"),
                observed ? "NAMED_KEY_OBSERVED" : "NOT_OBSERVED_AT_SNAPSHOT_NO_REMOVAL_ASSERTION"));
            if (observed && !group.Any(o => o.Match))
                issues.Add(new("LOCAL_ORIGIN", group.Key.Key, [group.Key.Scope],
                    "INCOMPLETE_LOCAL_ORIGIN_NO_REMOVAL_MEMBERSHIP"));
            // Looks up the decision by key name; a named key with no roster members is reported
            // even when its origin matched.
            if (observed && keyDecisions.Single(k => k.Name == group.Key.Key).Members.Length == 0)
                issues.Add(new("LOCAL_ORIGIN", group.Key.Key, [group.Key.Scope],
                    "LOCAL_KEY_WITHOUT_SIGNED_ROSTER_ASSOCIATION"));
        }

        var plan = new IdentityCleanupPlan(
            "cylavan.identity-cleanup-plan.v1", identity.InstallationId, identity.UninstallId,
            identity.CatalogSha256, owner, inputs, rosters, [.. keyDecisions], [.. certDecisions],
            [.. coverage.OrderBy(c => c.Scope.ToString(), StringComparer.Ordinal)
                .ThenBy(c => c.Kind, StringComparer.Ordinal).ThenBy(c => c.Identity, StringComparer.Ordinal)],
            [.. issues.OrderBy(i => i.Kind, StringComparer.Ordinal).ThenBy(i => i.Identity, StringComparer.Ordinal)],
            "MEMBERSHIP_PROPOSAL_REQUIRES_REVIEW_ALL_MEMBER_APPROVALS_REVOCATION_AND_NATIVE_REMOVAL_PROOFS",
            "NOT_GRANTED");
        // The serialized plan must not exceed 1 MiB (1024 × 1024 bytes).
        Require(JsonSerializer.SerializeToUtf8Bytes(plan).Length <= 1048576,
            "identity_cleanup_output_bound");
        return plan;
    }

    /// <summary>
    /// Throws unless the plan belongs to this observation and owner and Create, given the plan's
    /// own inputs and rosters, reproduces it byte for byte.
    /// </summary>
    internal static void RequireBinding(
        IdentityCleanupPlan plan,
        UninstallIdentityInventoryObservation identity,
        string owner)
    {
        Require(plan.Protocol == "cylavan.identity-cleanup-plan.v1" && plan.InstallationId == identity.InstallationId &&
            plan.UninstallId == identity.UninstallId && plan.CatalogSha256 == identity.CatalogSha256 &&
            plan.OwnerSid == owner && plan.RemovalAuthorization == "NOT_GRANTED",
            "identity_cleanup_plan_binding");
        // The plan's stored rosters are passed back in as the rosters argument, so any edit to its
        // decisions, coverage or issues changes the JSON.
        var recomputed = Create(identity, plan.Inputs, plan.Statements, owner);
        Require(JsonSerializer.SerializeToUtf8Bytes(plan).AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(recomputed)), "identity_cleanup_plan_changed");
    }
}
