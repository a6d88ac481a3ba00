/*
 * Checks, serializes and reads back the inputs for an uninstall recovery renewal, then inspects a
 * renewed fence on Windows. EncodeCore is the single gate: it validates the record and returns its
 * JSON bytes. DecodeCore accepts bytes only when they hash to the given pin and re-encode to the
 * same bytes. Member-scope and path-separation checks then run against the original request before
 * InspectWindows reports a fixed observation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;
internal sealed record RecoveryRenewalMemberInput(SourceScope Scope, string DocumentPath, string DocumentSha256, string SignaturePath, string ApprovalPath, string ApprovalSignaturePath, string RevocationPath, string RosterPath);
internal sealed record RecoveryRenewalInputs(string Protocol, string RequestSha256, string AttemptPath, string DataIntentsPath, string DataOperationDirectory, string IdentityIntentsPath, RecoveryRenewalMemberInput[] Members);
public sealed record NativeRecoveryRenewalObservation(string Protocol, string RequestSha256, string ManifestSha256, int Profiles, string Status, string NativeGraphAdmission, string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);
public static class InstallationUninstallRenewal {
    /// <summary>
    /// Upper bound on encoded input size: 1 &lt;&lt; 20 = 1,048,576 bytes.
    /// </summary>
    internal const int Maximum = 1 << 20;
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so an uppercase SHA-256 digest fails.
    /// </summary>
    static bool Pin(string value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    static void Require(bool ok) { if (!ok) throw new InvalidDataException("recovery_renewal_inputs"); }
    /// <summary>
    /// Four top-level paths come first, then six per member in a fixed order; with 64 members that
    /// is 4 + 384 = 388 paths.
    /// </summary>
    internal static string[] Paths(RecoveryRenewalInputs value) => new[] { value.AttemptPath, value.DataIntentsPath, value.DataOperationDirectory, value.IdentityIntentsPath }
        .Concat(value.Members.SelectMany(m => new[] { m.DocumentPath, m.SignaturePath, m.ApprovalPath, m.ApprovalSignaturePath, m.RevocationPath, m.RosterPath })).ToArray();
    internal static byte[] EncodeCore(RecoveryRenewalInputs value) {
        // Members must number 1 to 64, and each must carry a scope and a pinned document hash
        // before any scope is dereferenced below.
        Require(value is not null && value.Protocol == "cylavan.uninstall-recovery-renewal-inputs.v1" && Pin(value.RequestSha256) &&
            value.Members is { Length: > 0 and <= 64 } && value.Members.All(m => m is not null && m.Scope is not null && Pin(m.DocumentSha256)));
        foreach (var m in value.Members) m.Scope.Validate();
        // Scopes must be pairwise distinct, so a repeated scope rejects the whole input.
        Require(value.Members.Select(m => m.Scope).Distinct().Count() == value.Members.Length);
        var paths = Paths(value);
        foreach (var p in paths) InstallationProfileCatalogStore.PathValue(p);
        // Path distinctness uses the catalog store's path comparer, not ordinal string equality.
        Require(paths.Distinct(InstallationProfileCatalogStore.Paths).Count() == paths.Length);
        var raw = JsonSerializer.SerializeToUtf8Bytes(value, SourceRevocationProof.Json); Require(raw.Length <= Maximum); return raw;
    }
    internal static RecoveryRenewalInputs DecodeCore(byte[] raw, string pin, string requestPin) {
        // The pin is the lowercase hex SHA-256 of the exact raw bytes, checked before any parsing.
        Require(raw is { Length: > 0 and <= Maximum } && Pin(pin) && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(raw)) == pin);
        var value = JsonSerializer.Deserialize<RecoveryRenewalInputs>(raw, SourceRevocationProof.Json) ?? throw new InvalidDataException("recovery_renewal_inputs");
        // Re-encoding must reproduce the input byte for byte, so a reordered or reformatted JSON
        // with the same content is rejected.
        Require(raw.AsSpan().SequenceEqual(EncodeCore(value)) && value.RequestSha256 == requestPin);
        return value;
    }
    /// <summary>
    /// Scopes must match the original scopes in the same order, not just as a set.
    /// </summary>
    internal static void RequireMembersCore(RecoveryRenewalInputs inputs, SourceScope[] originalScopes) { EncodeCore(inputs); Require(inputs.Members.Select(m => m.Scope).SequenceEqual(originalScopes)); }
    internal static void RequireSeparatedCore(IEnumerable<string> values, UninstallDraftRequest draft, IReadOnlyList<CollectorProfile> profiles, IReadOnlyList<ProfileUpdateConfiguration> configurations, IEnumerable<string> roots, IEnumerable<string> originalPaths) {
        var paths = values.ToArray(); var rootPaths = roots.ToArray(); var original = originalPaths.ToHashSet(InstallationProfileCatalogStore.Paths);
        // The paths must be non-empty, unique under the catalog comparer and absent from the
        // original request's paths.
        Require(paths is { Length: > 0 and <= 389 } && paths.Distinct(InstallationProfileCatalogStore.Paths).Count() == paths.Length && !paths.Any(original.Contains));
        // Batches of 65 mean the 389-path maximum is checked as five batches of 65 and one of 64.
        foreach (var batch in paths.Chunk(65)) InstallationUninstallIdentityInventory.RequireInputSeparation(batch, draft, profiles, configurations);
        foreach (var p in paths) UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(p, rootPaths);
    }
    public static NativeRecoveryRenewalObservation InspectWindows(string requestPath, string requestPin, string manifestPath, string manifestPin) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovery_renewal_requires_native_windows");
        using var authority = UninstallEvidenceLease.OpenRenewedFenceRecoveryWindows(requestPath, requestPin, manifestPath, manifestPin);
        // The fenced inventory is acquired, its bindings inventoried, and then the authority is
        // checked against the current UTC time.
        authority.AcquireFencedInventoryUseWindows(); authority.InventoryFenceBindingsWindows(); authority.RequireCurrent(DateTimeOffset.UtcNow);
        // Only the pins and the member count vary; every status string is a constant.
        return new("cylavan.native-recovery-renewal-observation.v1", requestPin, manifestPin, authority.Request.Members.Length,
            "COMPLETE_ORIGINAL_MEMBER_REAPPROVAL_EVIDENCE_NATIVE_HELD", "NOT_ADMITTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
}
