/*
 * Reads the installer's pending-rotation journal files and checks each one against its collector
 * profile and a signed remote roster. OpenWindows lists the files beside each profile's policy,
 * locks the directories, checks each file's owner and ACL, and decrypts it with DPAPI. It then
 * passes the plaintext to Inspect, which yields one RotationOriginValue. The files and leases stay
 * held until Dispose. RequireCurrentWindows re-checks that the directories, the file listing and
 * the ACLs are unchanged, and ObserveWindows compares each record with the native keys without
 * granting any removal.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal static class RotationOriginInventory
{
    /// <summary>
    /// Size limit of 256 KiB (262144 bytes). It bounds both the native read of each file and the
    /// decrypted plaintext in Inspect.
    /// </summary>
    internal const int Maximum = 256 * 1024;
    /// <summary>
    /// Built on PolicyVerifier.JsonOptions, so the byte comparison in Inspect can use the same base
    /// settings. It also rejects unknown members, missing required constructor values and nulls in
    /// non-nullable members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(PolicyVerifier.JsonOptions)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };
    /// <summary>
    /// Throws with the given code when the value is false. The attribute lets the compiler treat
    /// the value as true after the call.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string code)
        => InstallationProfileCatalogStore.Require(value, code);

    /// <summary>
    /// Parses the file name after "&lt;policyPath&gt;.rotation-pending.". A name of "completed"
    /// gives (null, "completed"). A name of "&lt;32 hex&gt;.cancelled" gives (that Guid,
    /// "cancelled"). Comparing the text with operation.ToString("N") rejects uppercase hex, and an
    /// empty Guid is rejected too.
    /// </summary>
    internal static (Guid? Operation, string Outcome) Name(string policyPath, string path)
    {
        var prefix = policyPath + ".rotation-pending.";
        Require(path.StartsWith(prefix, StringComparison.Ordinal), "rotation_origin_name");
        var name = path[prefix.Length..];
        if (name is "completed" or "cancelled") return (null, name);
        var parts = name.Split('.');
        Require(parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out var operation) && operation != Guid.Empty
                && parts[0] == operation.ToString("N") && parts[1] is "completed" or "cancelled", "rotation_origin_name");
        return (Guid.ParseExact(parts[0], "N"), parts[1]);
    }

    /// <summary>
    /// Decodes the plaintext as UTF-8, hashes its canonical JSON form and returns lowercase hex.
    /// The canonical buffer is zeroed even if hashing throws.
    /// </summary>
    private static string CanonicalHash(byte[] plain)
    {
        var canonical = CanonicalJson.Encode(System.Text.Encoding.UTF8.GetString(plain));
        try { return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(canonical)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// Two files that share a (scope, operation, outcome) key must agree on every field, including
    /// the canonical plaintext hash, or the whole inventory fails.
    /// </summary>
    internal static void RequireReplay(RotationOriginValue previous, RotationOriginValue current)
    {
        Require(previous.Scope == current.Scope && previous.OperationId == current.OperationId && previous.Outcome == current.Outcome
                && previous.CanonicalPlaintextSha256 == current.CanonicalPlaintextSha256, "rotation_origin_history_conflict");
    }

    /// <summary>
    /// Distinguish a TPM identity that was never enumerated in this snapshot from one that was enumerated
    /// with no corresponding public SPKI evidence. Neither case can be converted into removable evidence.
    /// </summary>
    internal static string MatchKey(RotationOriginValue origin, NativeKeyIdentity[] keys)
    {
        // Without a CSR-derived SPKI, nothing can be compared. If the key name is seen, its SPKI
        // must equal the recorded one, or the call throws. If it is absent, that is reported as
        // not observed rather than as removed. SingleOrDefault throws when two keys share a name.
        if (origin.SpkiSha256 is null) return "NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN";
        var match = keys.SingleOrDefault(k => k.Descriptor.Name == origin.KeyName);
        Require(match is null || match.SpkiSha256 == origin.SpkiSha256, "rotation_origin_native_key_mismatch");
        return match is null ? "KEY_NOT_OBSERVED_NO_REMOVAL_ASSERTION" : "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT";
    }

    /// <summary>
    /// Returns a record only after every binding below holds. Any mismatch throws, so callers never
    /// see a partly checked value.
    /// </summary>
    internal static RotationOriginValue Inspect(byte[] plain, string archivePath, string profilePath, CollectorProfile current, SourceIdentityRoster roster)
    {
        Require(plain is { Length: > 0 and <= Maximum }, "rotation_origin_bound");
        var (operation, pathOutcome) = Name(current.PolicyPath, archivePath);
        var journal = JsonSerializer.Deserialize<RotationOriginJournal>(plain, Json) ?? throw new InvalidDataException("rotation_origin_journal");
        // The plaintext must equal the journal serialized again, byte for byte. Whitespace, key
        // order or escaping that differs from the serializer's output is rejected.
        Require(plain.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(journal, PolicyVerifier.JsonOptions)), "rotation_origin_encoding");
        // Ties the journal to this profile path and collector profile. A Guid taken from the file
        // name must match the journal's operation, and the deadline must be stated in UTC.
        Require(journal.ProfilePath == profilePath && journal.OperationId != Guid.Empty && (operation is null || operation == journal.OperationId)
                && journal.Original.Scope == current.Scope && journal.Original.PolicyPath == current.PolicyPath
                && journal.Original.IssuerPublicKeyPath == current.IssuerPublicKeyPath && journal.Original.IngestUrl == current.IngestUrl
                && journal.Original.ProfileType == current.ProfileType && journal.ExecuteBefore.Offset == TimeSpan.Zero, "rotation_origin_binding");
        SourceIdentityRosterProof.Encode(roster);
        // The roster must hold the parent certificate named in the journal. The journal's hash is
        // lowercased before the comparison.
        Require(roster.Request.Scope == current.Scope && roster.Certificates.Any(c => c.SourceKeyId == journal.Original.SourceKeyId
                                                                                      && c.CertificateSha256 == journal.Original.ClientCertificateSha256.ToLowerInvariant()), "rotation_origin_parent");
        var externalID = "RALBEVIA-rotation-" + journal.OperationId.ToString("N");
        var canonicalHash = CanonicalHash(plain);

        // A journal without a CSR can only describe a cancellation made before preparation, so it
        // yields a record with no key or certificate identity.
        if (journal.CsrPem is null)
        {
            Require(pathOutcome == "cancelled" && journal.CancellationRequested && journal.Prepared is null && journal.Receipt is null, "rotation_origin_outcome");
            return new(current.Scope, journal.OperationId, pathOutcome, externalID, null, null, null, canonicalHash, "NO_CSR_BINDING_KEY_PRESENCE_OR_REMOTE_RECORD_UNPROVEN");
        }

        Require(journal.CsrPem.Length <= 16 * 1024, "rotation_origin_csr_bound");
        // With default options, loading does not skip checking the CSR's signature.
        var request = System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequestPem(
            journal.CsrPem, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.X509Certificates.CertificateRequestLoadOptions.Default);
        using var key = System.Security.Cryptography.ECDsa.Create();
        var publicKey = request.PublicKey.ExportSubjectPublicKeyInfo();
        key.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
        // Rejects trailing bytes after the SPKI. The key must be 256-bit ECDSA on the one named
        // curve checked here.
        Require(consumed == publicKey.Length && key.KeySize == 256 && key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7", "rotation_origin_csr_key");
        var spki = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(publicKey));
        // Exactly one remote rotation may carry this operation id. A duplicate makes
        // SingleOrDefault throw.
        var remote = roster.Rotations.SingleOrDefault(r => r.OperationId == journal.OperationId);
        Require(remote is not null && remote.ParentSourceKeyId == journal.Original.SourceKeyId && remote.SpkiSha256 == spki, "rotation_origin_remote");
        if (journal.Prepared is not null)
        {
            var prepared = journal.Prepared;
            // With OperationId 0f…ab and SourceId 12…34, the prepared key id must be
            // "device.12…34.r.0f…ab". Both certificates are bounded to 16 KiB.
            Require(prepared.Scope == current.Scope && prepared.OperationId == journal.OperationId
                    && prepared.ParentKeyId == journal.Original.SourceKeyId && prepared.ExecuteBefore == journal.ExecuteBefore
                    && prepared.ClientQueueDrained && prepared.KeyId == $"device.{current.Scope.SourceId:N}.r.{journal.OperationId:N}"
                    && prepared.CertificatePem.Length <= 16 * 1024 && prepared.AuthorityPem.Length <= 16 * 1024, "rotation_origin_prepared");
            using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(prepared.CertificatePem);
            using var pending = certificate.GetECDsaPublicKey();
            var subject = $"ralbevia.{current.Scope.TenantId:N}.{current.Scope.ProjectId:N}.{current.Scope.CampaignId:N}.{current.Scope.SourceId:N}";
            // The issued certificate must carry the CSR's public key and the scope-derived subject
            // name. Its SHA-256 hash and key id must equal what the roster records.
            Require(pending is not null && pending.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(publicKey)
                    && certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) == subject
                    && remote.SourceKeyId == prepared.KeyId && remote.CertificateSha256 == certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant(), "rotation_origin_certificate");
        }
        if (pathOutcome == "completed")
        {
            // Completion needs a prepared certificate, a receipt and a remote state of
            // "activated".
            Require(!journal.CancellationRequested && journal.Prepared is not null && journal.Receipt is not null && remote.State == "activated", "rotation_origin_outcome");
            DeviceRotationProof.ValidateReceipt(journal.Receipt, journal.Prepared);
        }
        else
        {
            // A cancellation may or may not have a prepared certificate. It needs a receipt and a
            // remote cancelled state of either kind.
            Require(journal.CancellationRequested && journal.Receipt is not null && remote.State is "cancelled_without_certificate" or "cancelled_with_certificate", "rotation_origin_outcome");
            DeviceRotationProof.ValidateCancellation(journal.Receipt, current.Scope, journal.OperationId, journal.Original.SourceKeyId, journal.CsrPem, journal.ExecuteBefore);
        }
        return new(current.Scope, journal.OperationId, pathOutcome, externalID, spki, remote.SourceKeyId, remote.CertificateSha256, canonicalHash, "LOCAL_ROTATION_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT");
    }
}

/// <summary>
/// Holds Windows handles that keep the checked inventory stable. Every public call first re-checks
/// that the state is still current.
/// </summary>
internal sealed class NativeRotationOriginInventory : IDisposable
{
    private readonly string owner;
    private bool disposed;
    /// <summary>
    /// Everything to release, in the order acquired. Dispose walks it backwards, so the files are
    /// closed before their directory lease.
    /// </summary>
    private readonly List<IDisposable> held = [];
    /// <summary>
    /// The sorted listing taken for each policy. Re-listing must reproduce it exactly.
    /// </summary>
    private readonly List<(string Policy, string[] Names)> namespaces = [];
    private readonly List<(NativeInventoryFile File, string Identity)> files = [];
    private readonly List<NativeDirectoryLease> directories = [];
    private readonly List<RotationOriginObservation> observations = [];
    private NativeRotationOriginInventory(string owner) => this.owner = owner;
    /// <summary>
    /// Takes at most 257 entries, so a directory with more than 256 is still detected as over the
    /// limit instead of being cut short.
    /// </summary>
    private static string[] Names(string policyPath)
        => [.. Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(policyPath)!,
                  Path.GetFileName(policyPath) + ".rotation-pending*").Take(257).Order(StringComparer.Ordinal)];

    internal static NativeRotationOriginInventory OpenWindows(UninstallDraftRequest draft, IReadOnlyList<CollectorProfile> profiles, SourceIdentityRoster[] rosters)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rotation_origin_requires_native_windows");
        var result = new NativeRotationOriginInventory(draft.OwnerSid);
        try
        {
            // Profiles, draft members and rosters are matched by index, so all three counts must
            // agree.
            if (profiles.Count != draft.Members.Length || rosters.Length != profiles.Count) throw new InvalidDataException("rotation_origin_members");
            var distinct = new Dictionary<(SourceScope Scope, Guid Operation, string Outcome), RotationOriginValue>();
            var entries = 0;
            for (var i = 0; i < profiles.Count; i++)
            {
                var current = profiles[i];
                var containingDirectory = Path.GetDirectoryName(current.PolicyPath)!;
                // The directory is leased before its ACL is checked and its contents listed, so
                // the listing is taken under the lease.
                var lease = NativeDirectoryLease.AcquireWindows([containingDirectory]);
                result.held.Add(lease);
                result.directories.Add(lease);
                WindowsPrivateDirectory.Validate(containingDirectory, draft.OwnerSid);
                var names = Names(current.PolicyPath);
                // Limits each policy to 256 files and the whole inventory to 4096. The running
                // total is counted before the check.
                if (names.Length > 256 || (entries += names.Length) > 4096) throw new InvalidDataException("rotation_origin_namespace_bound");
                result.namespaces.Add((current.PolicyPath, names));
                foreach (var path in names)
                {
                    // The name is checked before anything is opened, so names that do not match
                    // are never read.
                    RotationOriginInventory.Name(current.PolicyPath, path);
                    var file = NativeInventoryFile.OpenWindows(path, RotationOriginInventory.Maximum, false);
                    result.held.Add(file);
                    result.files.Add((file, draft.OwnerSid));
                    // Owner and ACL are checked before the contents are read and decrypted.
                    CheckOwnerWindows(file, draft.OwnerSid);
                    using var ciphertext = new MemoryStream();
                    file.CopyToMemoryWindows(ciphertext);
                    // DPAPI entropy is the SHA-256 of the member's profile path, so a file
                    // decrypts only for that profile and the current user.
                    var entropy = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(draft.Members[i].ProfilePath));
                    var plain = System.Security.Cryptography.ProtectedData.Unprotect(ciphertext.ToArray(), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    try
                    {
                        var origin = RotationOriginInventory.Inspect(plain, path, draft.Members[i].ProfilePath, current, rosters[i]);
                        var key = (origin.Scope, origin.OperationId, origin.Outcome);
                        // The same record reached through another profile must match the earlier
                        // one exactly. The last one is kept.
                        if (distinct.TryGetValue(key, out var previous)) RotationOriginInventory.RequireReplay(previous, origin);
                        distinct[key] = origin;
                        // The key comparison is deferred to ObserveWindows.
                        result.observations.Add(new(origin, file.Observation, "NOT_YET_RECONCILED_WITH_NATIVE_KEY"));
                    }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
                }
            }
            // A final check that nothing changed while the files were being read.
            result.RequireCurrentWindows();
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    internal NativeInventoryFile[] ControlFiles() { RequireCurrentWindows(); return [.. files.Select(f => f.File)]; }

    /// <summary>
    /// Key presence remains a private enumeration; only the non-secret statement about whether its public
    /// SPKI matched this proposal escapes. The match grants no deletion, certificate removal, or scope erase.
    /// </summary>
    internal RotationOriginObservation[] ObserveWindows(NativeKeyIdentity[] keys)
    {
        RequireCurrentWindows();
        // Records copied with the key result. The internal list is not changed, so ObserveWindows
        // can be called again with another key set.
        var observed = observations.Select(o => o with { KeyObservation = RotationOriginInventory.MatchKey(o.Origin, keys) }).ToArray();
        RequireCurrentWindows();
        return observed;
    }

    /// <summary>
    /// Throws once disposed, or when any lease, directory ACL, listing or file ACL differs from
    /// what was captured.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rotation_origin_requires_native_windows");
        if (disposed) throw new InvalidDataException("rotation_origin_released");
        foreach (var lease in directories) lease.RequireCurrentWindows();
        foreach (var namespace_ in namespaces)
        {
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(namespace_.Policy)!, owner);
            if (!Names(namespace_.Policy).AsSpan().SequenceEqual(namespace_.Names)) throw new InvalidDataException("rotation_origin_namespace_changed");
        }
        foreach (var f in files) CheckOwnerWindows(f.File, f.Identity);
    }
    internal static void CheckOwnerWindows(NativeInventoryFile file, string owner)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rotation_origin_requires_native_windows");
        file.RequireCurrentWindows();
        var acl = new FileInfo(file.Observation.Path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        var rules = acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
        var allowed = new HashSet<string>(StringComparer.Ordinal) { owner, "S-1-5-18", "S-1-5-32-544" };
        // Requires the file owner to be the given SID and a canonical ACL. It must have one to
        // three rules, including inherited ones, for distinct SIDs, with one for the owner. Each
        // rule must grant full control, without inheritance, only to the owner or one of the two
        // fixed SIDs.
        if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier item || item.Value != owner || !acl.AreAccessRulesCanonical || rules.Length is < 1 or > 3
            || !rules.Any(r => ((SecurityIdentifier)r.IdentityReference).Value == owner) || rules.Select(r => r.IdentityReference.Value).Distinct().Count() != rules.Length
            || rules.Any(r => r.AccessControlType != AccessControlType.Allow || r.FileSystemRights != FileSystemRights.FullControl || !allowed.Contains(((SecurityIdentifier)r.IdentityReference).Value)
                              || r.InheritanceFlags != InheritanceFlags.None || r.PropagationFlags != PropagationFlags.None))
            throw new InvalidDataException("rotation_origin_file_owner_acl");
        // Checked again after reading the ACL, so a file replaced during the read is still caught.
        file.RequireCurrentWindows();
    }
    /// <summary>
    /// Safe to call twice. Later calls to RequireCurrentWindows throw.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; for (var i = held.Count - 1; i >= 0; i--) held[i].Dispose(); }
}
