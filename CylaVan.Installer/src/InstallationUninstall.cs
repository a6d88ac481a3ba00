using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

/// <summary>
/// Closed transport of a whole-installation uninstall request. Encoding is the only accepted form,
/// so the request pin covers exactly one meaning.
/// </summary>
public static class InstallationUninstall
{
    static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
    static bool Pin(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The runtime members go through the draft request's own checks (shape, owner, root and the
    /// reserved and mutable path aliases). Every evidence path must then be new: not a reserved,
    /// runtime, package or release key path and not another member's evidence. Release keys may be
    /// shared between members but may not alias any other file.
    /// </summary>
    public static byte[] Encode(InstallationUninstallRequest request)
    {
        Require(request is { Members: not null } && request.Protocol == (request.Inventory is null ? "cylavan.uninstall-request.v1" : "cylavan.uninstall-request.v2") && request.UninstallId != Guid.Empty &&
            request.InstallationId != Guid.Empty && Pin(request.CatalogSha256) && request.Members.All(m => m is { Runtime: not null }), "uninstall_request");
        InstallationUninstallDraft.Encode(Draft(request));
        var taken = new HashSet<string>(InstallationProfileCatalogStore.Paths) {
            request.VersionsRoot, InstallationProfileCatalogStore.PathFor(request.VersionsRoot), InstallationProfileCatalogStore.LockPath(request.VersionsRoot),
            InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot), InstallationActiveAttemptStore.ActivePath(request.VersionsRoot),
            InstallationUninstallFenceStore.PathFor(request.VersionsRoot) };
        taken.UnionWith(request.Members.SelectMany(m => new[] { m.Runtime.ProfilePath, m.Runtime.StatePath, m.Runtime.ConfigurationPath, m.Runtime.PackagePath }));
        foreach (var key in request.Members.Select(m => m.ReleasePublicKeyPath).Distinct(InstallationProfileCatalogStore.Paths))
        {
            InstallationProfileCatalogStore.PathValue(key);
            Require(!taken.Contains(key), "uninstall_request_alias");
        }
        taken.UnionWith(request.Members.Select(m => m.ReleasePublicKeyPath));
        foreach (var member in request.Members)
        {
            Require(new[] { member.ApprovalSha256, member.CleanupManifestSha256, member.RevocationReceiptSha256 }.All(Pin), "uninstall_request_pin");
            foreach (var path in new[] { member.ApprovalPath, member.SignaturePath, member.CleanupManifestPath, member.RevocationReceiptPath })
            {
                InstallationProfileCatalogStore.PathValue(path);
                Require(taken.Add(path), "uninstall_request_alias");
            }
        }
        if (request.Inventory is { } inventory)
        {
            InstallationProfileCatalogStore.PathValue(inventory.Path);
            Require(Pin(inventory.Sha256) && taken.Add(inventory.Path), "uninstall_request_inventory");
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        Require(bytes.Length <= 1024 * 1024, "uninstall_request_bound");
        return bytes;
    }

    /// <summary>
    /// Size and pin are checked before parsing; only bytes that re-encode identically pass.
    /// </summary>
    internal static InstallationUninstallRequest Decode(byte[] bytes, string pin)
    {
        Require(bytes is { Length: > 0 and <= 1024 * 1024 } && Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin, "uninstall_request_pin");
        var request = JsonSerializer.Deserialize<InstallationUninstallRequest>(bytes, Json) ?? throw new InvalidDataException("uninstall_request");
        Require(bytes.AsSpan().SequenceEqual(Encode(request)), "uninstall_request_encoding");
        return request;
    }

    /// <summary>
    /// The request must cover the registered catalog exactly, and no member path may alias a
    /// registered profile's policy or any of its policy-side lock, marker or resume files.
    /// </summary>
    internal static void RequireRegistered(InstallationUninstallRequest request, InstallationProfileCatalog catalog)
    {
        Encode(request);
        InstallationUninstallDraft.RequireRegistered(Draft(request), catalog);
        var policies = new HashSet<string>(InstallationProfileCatalogStore.Paths);
        foreach (var profile in catalog.Profiles)
            policies.UnionWith(new[] { "", ".use.lock", ".uninstall-pending", ".update-pending", ".update-paused", ".update-resume-pending", ".rotation-pending", ".resume.sqlite" }
                .Select(suffix => profile.PolicyPath + suffix));
        Require(!request.Members.SelectMany(m => new[] { m.Runtime.ProfilePath, m.Runtime.StatePath, m.Runtime.ConfigurationPath, m.Runtime.PackagePath,
            m.ReleasePublicKeyPath, m.ApprovalPath, m.SignaturePath, m.CleanupManifestPath, m.RevocationReceiptPath })
            .Concat(request.Inventory is null ? [] : [request.Inventory.Path]).Any(policies.Contains), "uninstall_request_policy_alias");
    }

    static UninstallDraftRequest Draft(InstallationUninstallRequest request) => new("cylavan.uninstall-draft-request.v1", request.UninstallId,
        request.InstallationId, request.VersionsRoot, request.OwnerSid, request.CatalogSha256, request.Members.Select(m => m.Runtime).ToArray());
}
