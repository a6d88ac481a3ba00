/*
 * Turns native key and certificate observations plus per-scope roster records into sorted
 * inventory metadata, rejecting the whole input with an InvalidDataException on the first failed
 * check. Observe first checks sizes, formats and uniqueness, then checks that the rosters agree
 * with each other and with the native objects. Only then does it classify each key and
 * certificate. Both local helpers read the same rosters and recorded pairs, so every check runs
 * before any classification. The result grants nothing; every state string says no ownership or
 * removal grant exists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

// Reconciles native key/certificate observations into metadata-only inventory evidence.  It never exports key material, never widens
// ownership, and never grants destructive authority.  Native key usage/export flags and current/foreign proof remain unknown unless a
// platform observation supplies them.
internal static class IdentityInventoryReconciliation
{
    /// <summary>
    /// The code string becomes the exception message; DoesNotReturnIf lets the compiler treat the
    /// condition as true afterwards.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool value, string code) { if (!value) throw new InvalidDataException(code); }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null, uppercase or other lengths return false.
    /// </summary>
    private static bool Pin(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static IdentityInventoryMetadata Observe(NativeKeyIdentity[] keys, NativeCertificateIdentity[] certificates, SourceIdentityRoster[] rosters)
    {
        // Null arrays fail these patterns, and at least one roster is required because the
        // installation anchor is read from rosters[0].
        Require(keys is { Length: <= 4_096 } && certificates is { Length: <= 8_192 } && rosters is { Length: > 0 and <= 64 }, "identity_metadata_bound");
        Require(keys.All(static k => k is not null && k.Descriptor is not null && k.Descriptor.Name is { Length: > 0 and <= 1_024 } && k.Descriptor.Algorithm is { Length: > 0 and <= 1_024 } && k.Descriptor.Flags == 0 && (k.SpkiSha256 is null || Pin(k.SpkiSha256))), "identity_metadata_key");
        Require(certificates.All(static c => c is not null && Pin(c.Sha256) && (c.SpkiSha256 is null || Pin(c.SpkiSha256)) && c.SimpleName is { Length: <= 1_024 }), "identity_metadata_certificate");
        Require(keys.Select(static k => k.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() == keys.Length &&
            certificates.Select(static c => c.Sha256).Distinct(StringComparer.Ordinal).Count() == certificates.Length, "identity_metadata_duplicate");
        // The encoded result is discarded; the call runs only so that anything Encode rejects
        // stops the observation here.
        foreach (SourceIdentityRoster roster in rosters) _ = SourceIdentityRosterProof.Encode(roster);
        Require(rosters.Select(static r => r.Request.Scope).Distinct().Count() == rosters.Length, "identity_metadata_scope_duplicate");
        // Summing as long keeps a large total from overflowing int before the bound is compared.
        Require(rosters.Sum(static r => (long)r.Certificates.Length + r.Rotations.Length) <= 4_096, "identity_metadata_combined_bound");
        // Maps each SPKI pin to how many certificate and rotation entries across all rosters carry
        // it.
        Dictionary<string, long> counts = rosters.SelectMany(static r => r.Certificates.Select(static c => c.SpkiSha256).Concat(r.Rotations.Select(static o => o.SpkiSha256))).GroupBy(static x => x, StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.LongCount(), StringComparer.Ordinal);
        // Adds up each key's match count, for example two keys each matched by three entries count
        // 6; keys without a pin add 0.
        Require(keys.Sum(k => k.SpkiSha256 is not null && counts.TryGetValue(k.SpkiSha256, out long count) ? count : 0) <= 16_384, "identity_metadata_association_bound");
        // All installation roster requests must agree on the installation-wide anchor.
        SourceIdentityRosterRequest anchor = rosters[0].Request;
        Require(rosters.All(r => r.Request.InstallationId == anchor.InstallationId && r.Request.UninstallId == anchor.UninstallId &&
            r.Request.CatalogSha256 == anchor.CatalogSha256), "identity_metadata_installation");
        // Every recorded certificate may appear in at most one scope set -- otherwise ownership is ambiguous.
        var recorded = rosters.SelectMany(static r => r.Certificates.Select(c => (r.Request.Scope, source: c))).ToArray();
        // Certificate hashes must be unique across all scopes, so each lookup below finds at most
        // one recorded pair.
        Require(recorded.Select(static r => r.source.CertificateSha256).Distinct(StringComparer.Ordinal).Count() == recorded.Length, "identity_metadata_certificate_collision");
        // Certificate matches carry a null OperationId and rotation matches carry theirs; Distinct
        // and the ordinal ordering make the result stable for equal inputs.
        IdentityAssociation[] Associations(string? spki)
        {
            if (spki is null) return [];
            return rosters.SelectMany(r => r.Certificates.Where(c => c.SpkiSha256 == spki).Select(c => new IdentityAssociation(r.Request.Scope, c.SourceKeyId, null))
                .Concat(r.Rotations.Where(o => o.SpkiSha256 == spki).Select(o => new IdentityAssociation(r.Request.Scope, o.SourceKeyId, o.OperationId))))
                .Distinct().OrderBy(static a => a.Scope.ToString(), StringComparer.Ordinal).ThenBy(static a => a.SourceKeyId, StringComparer.Ordinal).ThenBy(static a => a.OperationId).ToArray();
        }
        foreach (NativeCertificateIdentity cert in certificates)
        {
            // The default tuple has a null source, which marks a certificate that no roster
            // recorded.
            var recordedRoster = recorded.SingleOrDefault(r => r.source.CertificateSha256 == cert.Sha256);
            if (recordedRoster.source is not null) Require(cert.SpkiSha256 == recordedRoster.source.SpkiSha256 && cert.SimpleName == CommonName(recordedRoster.Scope), "identity_metadata_certificate_binding");
        }
        foreach (SourceIdentityRoster roster in rosters)
        {
            // Duplicate hashes were already rejected, so this finds the current certificate once
            // or throws.
            NativeCertificateIdentity certificate = certificates.SingleOrDefault(c => c.Sha256 == roster.Request.ClientCertificateSha256) ?? throw new InvalidDataException("identity_metadata_current_certificate_missing");
            NativeKeyIdentity? currentKey = keys.SingleOrDefault(k => k.Descriptor.Name == certificate.Container);
            // The current key must be the software-provider container the certificate names, with
            // matching legacy spec and pin and exactly these usage and export values.
            Require(currentKey is not null && certificate.Provider == CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider && certificate.ProviderType == 0 && certificate.Flags == 0 && certificate.LegacySpec == currentKey.Descriptor.LegacySpec && currentKey.SpkiSha256 == certificate.SpkiSha256 && currentKey.Usage == 2 && currentKey.ExportPolicy == 0, "identity_metadata_current_key_binding");
        }
        KeyInventoryMetadata K(NativeKeyIdentity k)
        {
            IdentityAssociation[] associations = Associations(k.SpkiSha256);
            // Foreign means an unrecorded certificate either shares this key's pin or names this
            // key's container in the software provider with zero type and flags.
            bool foreign = certificates.Any(c => !recorded.Any(r => r.source.CertificateSha256 == c.Sha256) && (k.SpkiSha256 is not null && c.SpkiSha256 == k.SpkiSha256 || (c.Provider == CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider && c.ProviderType == 0 && c.Flags == 0 && c.Container == k.Descriptor.Name)));
            // Checked in order: no associations wins, then more than one scope, then foreign; a
            // key in one scope that an unrecorded certificate references becomes
            // FOREIGN_CERTIFICATE_REFERENCE_NO_REMOVAL_GRANT.
            string state = associations.Length == 0 ? "UNASSIGNED_NO_OWNERSHIP_PROOF" : associations.Select(static a => a.Scope).Distinct().Count() > 1 ? "MULTIPLE_SCOPES_NO_REMOVAL_GRANT" : foreign ? "FOREIGN_CERTIFICATE_REFERENCE_NO_REMOVAL_GRANT" : "PUBLIC_IDENTITY_MATCH_NO_OWNERSHIP_PROOF";
            return new KeyInventoryMetadata(k, associations, foreign, state);
        }
        CertificateInventoryMetadata C(NativeCertificateIdentity c)
        {
            var r = recorded.SingleOrDefault(x => x.source.CertificateSha256 == c.Sha256);
            // At most one association is possible because recorded hashes are unique.
            IdentityAssociation[] associations = r.source is null ? [] : [new IdentityAssociation(r.Scope, r.source.SourceKeyId, null)];
            return new CertificateInventoryMetadata(c, associations, r.source is null ? "UNASSIGNED_NO_OWNERSHIP_PROOF" : "RECORDED_CERTIFICATE_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT");
        }
        // Ordinal sorting keeps the output order independent of the order of the input arrays.
        KeyInventoryMetadata[] ks = keys.OrderBy(static k => k.Descriptor.Name, StringComparer.Ordinal).Select(K).ToArray();
        CertificateInventoryMetadata[] cs = certificates.OrderBy(static c => c.Sha256, StringComparer.Ordinal).Select(C).ToArray();
        // Fixed strings keep authority at NOT_GRANTED whatever the inventory contains.
        return new(ks, cs, "METADATA_ONLY_NATIVE_LEASE_AND_OWNERSHIP_PROOFS_REQUIRED", "NOT_GRANTED");
    }

    /// <summary>
    /// Each identifier is formatted as 32 hex digits without hyphens, for example
    /// "ralbevia.&lt;tenant&gt;.&lt;project&gt;.&lt;campaign&gt;.&lt;source&gt;".
    /// </summary>
    private static string CommonName(SourceScope s) => $"ralbevia.{s.TenantId:N}.{s.ProjectId:N}.{s.CampaignId:N}.{s.SourceId:N}";
}
