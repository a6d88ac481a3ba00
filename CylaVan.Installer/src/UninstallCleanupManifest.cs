/*
 * Validates, canonically encodes and hash-pins an uninstall cleanup manifest that records one
 * profile's local data inventory and the installation state it was taken against. Encode checks
 * every field and the nested session and file data before serializing, and Decode accepts bytes
 * only if their SHA-256 matches the expected pin and they re-encode byte-for-byte, so only
 * canonical JSON is accepted. A v1 manifest carries no inventory hash; BindInventory turns it into
 * v2 with one, and DataDraftBytes turns v2 back into v1. The instance checks compare the decoded
 * value with the live request, profile, configuration and inventory, then confirm the value still
 * encodes to the stored bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CylaVan.Windows;
using Ralbevia.Updates;
namespace CylaVan.Installer;
public sealed class UninstallCleanupManifest
{
    /// <summary>
    /// The v1 protocol requires InstallationInventorySha256 to be null.
    /// </summary>
    public const string Protocol = "cylavan.uninstall-cleanup-manifest.v1";
    /// <summary>
    /// The v2 protocol requires InstallationInventorySha256 to be 64 lowercase hex characters.
    /// </summary>
    public const string FullInventoryProtocol = "cylavan.uninstall-cleanup-manifest.v2";
    public const string RemovePackages =
        "REMOVE_MANAGED_INSTALLATION_AFTER_ALL_PROFILE_DATA_IDENTITIES_VERIFIED";
    /// <summary>
    /// A private copy of the exact accepted bytes; Sha256 is computed over this copy.
    /// </summary>
    private readonly byte[] raw;
    private readonly UninstallCleanupManifestDocument value;
    public string Sha256 { get; }
    public string DataDeletionAuthorization => "NOT_GRANTED";
    public string IdentityRemovalAuthorization => "NOT_GRANTED";
    public string CaptureAuthorization => "NOT_GRANTED";
    private UninstallCleanupManifest(byte[] bytes, UninstallCleanupManifestDocument value)
    {
        // The collection expression makes a new array, so later changes to the caller's array
        // cannot alter raw or its hash.
        raw = [.. bytes]; this.value = value;
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(raw));
    }
    private static void Require([DoesNotReturnIf(false)] bool ok, string code) =>
        InstallationProfileCatalogStore.Require(ok, code);
    /// <summary>
    /// Accepts only lowercase hex of exactly the given length, so "AB" or a 63-character string
    /// fails.
    /// </summary>
    private static bool Hex(string? text, int size) =>
        text is not null && text.Length == size && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Validates one profile's inventory against the manifest scope. It checks the status, the
    /// session and file ordering, path layout, file identities and size bounds, and throws through
    /// Require on the first failure.
    /// </summary>
    private static void Data(InventoryProfileData? data, Ralbevia.Foundation.SourceScope scope)
    {
        Require(data is not null && data.Scope == scope && data.Sessions is not null &&
            data.Sessions.Length <= 256, "cleanup_manifest_data");
        InstallationProfileCatalogStore.PathValue(data.SourcePath);
        Require(data.Sessions.All(s => s is not null && s.Queue is not null &&
            s.Files is not null && s.Files.All(f => f is not null)), "cleanup_manifest_null_entry");
        Require(data.Status is "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION" or
            "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE",
            "cleanup_manifest_data_status");
        // The not-provisioned status is valid only with zero sessions.
        Require(data.Status is not "SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION" ||
            data.Sessions.Length == 0, "cleanup_manifest_absence");
        // The set is seeded with the source path and uses the catalog's path comparer. Every
        // session and file path must be newly added, so a path repeated anywhere in the data is
        // rejected.
        var paths = new HashSet<string>(InstallationProfileCatalogStore.Paths) { data.SourcePath };
        var sessions = new HashSet<int>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        long bytes = 0; int files = 0;
        // The session paths must already be in the order the path comparer sorts them, compared
        // ordinally. Unsorted input fails even when its contents are otherwise valid.
        var sorted = data.Sessions.Select(s => s.Path).ToArray();
        Require(sorted.SequenceEqual(sorted.Order(InstallationProfileCatalogStore.Paths),
            StringComparer.Ordinal), "cleanup_manifest_session_order");
        foreach (var session in data.Sessions)
        {
            Require(session is not null && session.Queue is not null && session.Files is not null &&
                session.Files.Length is > 0 and <= 128, "cleanup_manifest_session");
            InstallationProfileCatalogStore.PathValue(session.Path);
            // The directory name must parse back to SessionId and the path must equal SourcePath
            // joined with the invariant decimal id. For example, SessionId 7 must sit at
            // SourcePath\7, and ids must be unique.
            Require(session.SessionId >= 0 &&
                InstallationUninstallDataInventory.SessionNumber(Path.GetFileName(session.Path)) ==
                session.SessionId && session.Path == Path.Combine(data.SourcePath, session.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture)) &&
                sessions.Add(session.SessionId) && paths.Add(session.Path), "cleanup_manifest_session_path");
            var queue = session.Queue;
            // Each queue must match the scope, have a non-empty id, and keep its event, pending
            // and gap counts between 0 and 32,000,000.
            Require(queue.Scope == scope && queue.QueueId != Guid.Empty &&
                queue.Events is >= 0 and <= 32000000 && queue.Pending is >= 0 and <= 32000000 &&
                queue.Gaps is >= 0 and <= 32000000 && queue.Status ==
                "FULL_SCOPE_METADATA_AND_ALL_PRESENT_CIPHERTEXT_AUTHENTICATED_NO_REMOVAL_GRANT" &&
                queue.DataDeletionAuthorization == "NOT_GRANTED", "cleanup_manifest_queue");
            var filenames = session.Files.Select(f => f.Path).ToArray();
            Require(filenames.SequenceEqual(filenames.Order(InstallationProfileCatalogStore.Paths),
                StringComparer.Ordinal), "cleanup_manifest_file_order");
            foreach (var file in session.Files)
            {
                Require(file is not null, "cleanup_manifest_file");
                InstallationProfileCatalogStore.PathValue(file.Path);
                // A file must sit directly in its session directory, carry a known file name, and
                // not repeat a path seen earlier.
                Require(Path.GetDirectoryName(file.Path) == session.Path &&
                    InstallationUninstallDataInventory.KnownFile(Path.GetFileName(file.Path)) &&
                    paths.Add(file.Path), "cleanup_manifest_file_path");
                // Files are limited to 2 GiB each. The volume and file id together form an
                // identity that must be unique across the whole data set, and an all-zero file id
                // is refused.
                Require(file.Bytes is >= 0 and <= 2147483648 && Hex(file.Sha256, 64) &&
                    Hex(file.Volume, 16) && Hex(file.FileId, 32) &&
                    file.FileId.Any(c => c != '0') && identities.Add(file.Volume + ":" + file.FileId),
                    "cleanup_manifest_file_identity");
                // The checked addition throws OverflowException rather than wrapping. The running
                // totals cap the data set at 16 GiB and 8192 files.
                bytes = checked(bytes + file.Bytes);
                Require(bytes <= 17179869184 && ++files <= 8192, "cleanup_manifest_data_bound");
            }
            // Every session must include both queue.db and queue-key.dpapi, matched by the path
            // comparer.
            Require(session.Files.Any(f => InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(f.Path), "queue.db")) &&
                session.Files.Any(f => InstallationProfileCatalogStore.Paths.Equals(Path.GetFileName(f.Path), "queue-key.dpapi")),
                "cleanup_manifest_session_files");
        }
    }
    /// <summary>
    /// Validates the whole document and returns its UTF-8 JSON, limited to 1 MiB; Decode and the
    /// instance checks call it to compare byte-for-byte.
    /// </summary>
    public static byte[] Encode(UninstallCleanupManifestDocument? manifest)
    {
        Require(manifest is not null && manifest.Protocol is Protocol or FullInventoryProtocol &&
            manifest.InstallationId != Guid.Empty && manifest.UninstallId != Guid.Empty,
            "cleanup_manifest_protocol");
        Require(manifest!.Protocol == Protocol
            ? manifest.InstallationInventorySha256 is null
            : Hex(manifest.InstallationInventorySha256, 64),
            "cleanup_manifest_inventory_pin");
        Require(manifest.Scope is not null, "cleanup_manifest_scope"); manifest.Scope!.Validate();
        Require(new[] { manifest.CatalogSha256, manifest.PolicySha256, manifest.PackageSha256,
            manifest.ClientCertificateSha256 }.All(p => Hex(p, 64)), "cleanup_manifest_pin");
        // A SID such as S-1-5-18 passes: after "S-1" come 2 to 16 numeric groups.
        Require(manifest.OwnerSid is not null and { Length: > 0 and <= 184 } &&
            Regex.IsMatch(manifest.OwnerSid, @"\AS-1-[0-9]+(?:-[0-9]+){1,15}\z"), "cleanup_manifest_owner");
        Require(manifest.Version is not null and { Length: > 0 and <= 64 } &&
            System.Version.TryParse(manifest.Version, out var version) && version.Build >= 0 &&
            version.Revision < 0 && version.ToString(3) == manifest.Version && manifest.LastSequence >= 0,
            "cleanup_manifest_version");
        Require(manifest.Ring is "lab" or "pilot" or "approved" && manifest.TrustedKeyId is not null and
            { Length: > 0 and <= 128 } && !string.IsNullOrWhiteSpace(manifest.TrustedKeyId) &&
            manifest.SourceKeyId is not null and { Length: > 0 and <= 96 } &&
            Regex.IsMatch(manifest.SourceKeyId, @"\A[A-Za-z][A-Za-z0-9_.:-]{0,95}\z"),
            "cleanup_manifest_identity");
        Require(manifest.DataDisposition == "REMOVE_ALL_LOCAL_PROFILE_DATA" &&
            manifest.IdentityDisposition == "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY" &&
            manifest.PackageDisposition == RemovePackages, "cleanup_manifest_disposition");
        Data(manifest.Data, manifest.Scope);
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        Require(json.Length is > 0 and <= 1048576, "cleanup_manifest_bound"); return json;
    }
    public static UninstallCleanupManifest Decode(byte[] bytes, string expectedSha256)
    {
        Require(bytes is { Length: > 0 and <= 1048576 } && Hex(expectedSha256, 64),
            "cleanup_manifest_bound");
        // The input is copied before hashing so the bytes that are hashed, parsed and stored are
        // the same bytes.
        bytes = [.. bytes];
        Require(Convert.ToHexStringLower(SHA256.HashData(bytes)) == expectedSha256,
            "cleanup_manifest_pin");
        var value = JsonSerializer.Deserialize<UninstallCleanupManifestDocument>(bytes, Json) ??
            throw new InvalidDataException("cleanup_manifest_protocol");
        // Re-encoding runs every Encode check and rejects any non-canonical form of the same
        // value, such as different whitespace or property order.
        Require(bytes.AsSpan().SequenceEqual(Encode(value)), "cleanup_manifest_encoding");
        return new(bytes, value);
    }
    /// <summary>
    /// Decodes against the input's own hash, so the pin is self-derived. Only v1 input is accepted,
    /// and it is re-encoded as v2 carrying the given inventory hash, which Encode requires to be 64
    /// lowercase hex characters.
    /// </summary>
    internal static byte[] BindInventory(byte[] canonicalDataManifest, string inventorySha256)
    {
        var manifest = Decode(canonicalDataManifest, Convert.ToHexStringLower(SHA256.HashData(canonicalDataManifest)));
        Require(manifest.value.Protocol == Protocol, "cleanup_manifest_already_bound");
        return Encode(manifest.value with
        {
            Protocol = FullInventoryProtocol,
            InstallationInventorySha256 = inventorySha256
        });
    }
    /// <summary>
    /// Strips a v2 manifest back to its v1 data form by clearing the inventory hash; calling this
    /// on v1 fails.
    /// </summary>
    internal byte[] DataDraftBytes()
    {
        Require(value.Protocol == FullInventoryProtocol, "cleanup_manifest_inventory_mismatch");
        return Encode(value with { Protocol = Protocol, InstallationInventorySha256 = null });
    }
    internal void RequireInventoryMatch(byte[]? canonicalInventory)
    {
        // Requires v2 and an inventory of 1 byte to 1 MiB whose SHA-256 equals the pinned
        // inventory hash.
        Require(value.Protocol == FullInventoryProtocol && canonicalInventory is { Length: > 0 and <= 1048576 } &&
            Convert.ToHexStringLower(SHA256.HashData(canonicalInventory)) == value.InstallationInventorySha256,
            "cleanup_manifest_inventory_mismatch");
        // Confirms the held value still encodes to the exact pinned bytes.
        Require(raw.AsSpan().SequenceEqual(Encode(value)), "cleanup_manifest_changed");
    }
    internal void RequireCurrentBinding(InstallationUninstallRequest request,
        UninstallProfileInput member, CollectorProfile profile,
        ProfileUpdateConfiguration current)
    {
        // Validation of the request runs through its encoder, and validation of the configuration
        // runs through the configuration store.
        InstallationUninstall.Encode(request);
        ProfileConfigurationStore.RequireValue(current);
        // The member must appear exactly once in the request, and its pinned manifest hash must
        // equal this manifest's hash.
        Require(request.Members.Count(m => m == member) == 1 && Sha256 == member.CleanupManifestSha256,
            "cleanup_manifest_member");
        var context = current.Context;
        Require(profile.Scope == new Ralbevia.Foundation.SourceScope(context.TenantId, context.ProjectId,
            context.CampaignId, context.SourceId) && current.Current.Scope == profile.Scope &&
            current.Current.PolicyPath == profile.PolicyPath, "cleanup_manifest_profile_current");
        // The certificate hash is lowercased before comparison because the manifest stores it as
        // lowercase hex.
        Require(value.InstallationId == request.InstallationId && value.UninstallId == request.UninstallId &&
            value.CatalogSha256 == request.CatalogSha256 && value.OwnerSid == request.OwnerSid &&
            value.Scope == profile.Scope && value.PolicySha256 == context.PolicySha256 &&
            value.PackageSha256 == current.Current.PackageSha256 &&
            value.Version == current.Current.Version && value.LastSequence == context.LastSequence &&
            value.Ring == context.Ring && value.TrustedKeyId == context.TrustedKeyId &&
            value.SourceKeyId == profile.SourceKeyId &&
            value.ClientCertificateSha256 == profile.ClientCertificateSha256.ToLowerInvariant(),
            "cleanup_manifest_current");
        Require(raw.AsSpan().SequenceEqual(Encode(value)), "cleanup_manifest_changed");
    }
    /// <summary>
    /// Accepts 1 to 64 manifests for one uninstall. They must agree on installation, uninstall,
    /// catalog and owner, each must cover a different scope, and all must share one protocol and
    /// inventory hash, so either all are unbound v1 or all are bound to the same inventory.
    /// </summary>
    internal static void RequireCommonInventory(IReadOnlyList<UninstallCleanupManifest> manifests)
    {
        Require(manifests is { Count: > 0 and <= 64 } &&
            manifests.All(m => m is not null), "cleanup_manifest_installation_members");
        var first = manifests[0].value;
        Require(manifests.All(m => m.value.InstallationId == first.InstallationId &&
            m.value.UninstallId == first.UninstallId && m.value.CatalogSha256 == first.CatalogSha256 &&
            m.value.OwnerSid == first.OwnerSid) &&
            manifests.Select(m => m.value.Scope).Distinct().Count() == manifests.Count,
            "cleanup_manifest_installation_binding");
        Require(manifests.All(m => m.value.Protocol == first.Protocol &&
            m.value.InstallationInventorySha256 == first.InstallationInventorySha256),
            "cleanup_manifest_common_inventory");
    }
    internal void RequireDataMatch(InstallationUninstallRequest request,
        UninstallProfileInput member, CollectorProfile profile,
        ProfileUpdateConfiguration current, InventoryProfileData actual)
    {
        // Binding to the current state is checked first, then the freshly observed data is
        // validated under the same rules.
        RequireCurrentBinding(request, member, profile, current);
        Data(actual, profile.Scope);
        // The recorded and observed data are compared through their serialized JSON with the same
        // options, so any difference in fields or order counts as a mismatch.
        Require(JsonSerializer.SerializeToUtf8Bytes(value.Data, Json)
            .AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(actual, Json)),
            "cleanup_manifest_data_mismatch");
        Require(raw.AsSpan().SequenceEqual(Encode(value)), "cleanup_manifest_changed");
    }
    /// <summary>
    /// Missing required constructor values, nulls in non-nullable members and unknown JSON
    /// properties are all rejected, and nesting is limited to 16 levels.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
}
