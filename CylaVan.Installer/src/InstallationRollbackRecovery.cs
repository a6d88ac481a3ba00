/*
 * Validates, serializes and replays a rollback recovery document on Windows. Encode checks the
 * protocol tag, the nested rollback request, the phase and which SHA-256 pins that phase must
 * carry, then serializes under a one-megabyte cap. Decode checks size and pin, deserializes, and
 * demands that re-encoding reproduce the exact bytes. RequirePlan ties a recovery to a setup
 * request, and RequireDocumentAliases keeps the document path apart from the paths the rollback
 * uses. RecoverWindows opens the document, dispatches on phase to a recovery routine, then reports
 * a pinned observation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

public sealed record InstallationRollbackRecoveryRequest(
    string Protocol,
    InstallationRollbackRequest Rollback,
    string Phase,
    string SetBindingSha256,
    string? HandoffSha256,
    string? ResolutionSha256,
    string? PreparedSha256);

public static class InstallationRollbackRecovery
{
    /// <summary>
    /// Required constructor parameters and nullable annotations are enforced and unknown JSON
    /// members are rejected, so Decode fails on missing, null or extra fields instead of defaulting
    /// or ignoring them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private static void Require([DoesNotReturnIf(false)] bool ok, string code)
        => InstallationProfileCatalogStore.Require(ok, code);

    /// <summary>
    /// Only exactly 64 lowercase hexadecimal characters pass, so null, a 63-character value or an
    /// uppercase digest all fail.
    /// </summary>
    private static bool Pin(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a'
                                                    and <= 'f');

    internal static byte[] Encode(InstallationRollbackRecoveryRequest request)
    {
        Require(request?.Protocol == "cylavan.rollback-recovery.v1",
            "rollback_recovery_protocol");
        // The nested rollback is encoded only for its checks; the bytes are discarded.
        _ = InstallationRollback.Encode(request!.Rollback);
        Require(request.Phase is "activation" or "handoff" or "pause" or "completion"
                  && Pin(request.SetBindingSha256),
            "rollback_recovery_phase");
        // Each phase carries more pins: activation and handoff carry none, pause only the handoff
        // pin, and completion all three, so a pause request with a resolution pin is rejected.
        if (request.Phase is "activation" or "handoff")
            Require(request.HandoffSha256 is null
                      && request.ResolutionSha256 is null
                      && request.PreparedSha256 is null,
                "rollback_recovery_phase_pins");
        else if (request.Phase == "pause")
            Require(Pin(request.HandoffSha256)
                      && request.ResolutionSha256 is null
                      && request.PreparedSha256 is null,
                "rollback_recovery_phase_pins");
        else
            Require(Pin(request.HandoffSha256)
                      && Pin(request.ResolutionSha256)
                      && Pin(request.PreparedSha256),
                "rollback_recovery_phase_pins");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // This is the same 1048576-byte ceiling that Decode enforces on input.
        Require(bytes.Length <= 1048576,
            "rollback_recovery_bound");
        return bytes;
    }

    internal static InstallationRollbackRecoveryRequest Decode(byte[] bytes, string? pin)
    {
        // The length must be between 1 and 1048576 bytes and the pin computed over the raw bytes
        // must equal the caller's pin.
        Require(bytes.Length is > 0 and
                  <= 1048576
                && InstallationCompletionRecovery.Pin(bytes) == pin,
            "rollback_recovery_document");
        var request = JsonSerializer
            .Deserialize<InstallationRollbackRecoveryRequest>(bytes, Json)
            ?? throw new InvalidDataException("rollback_recovery_protocol");
        // Re-encoding must reproduce the input byte for byte, so formatting or ordering variants
        // of otherwise valid JSON are rejected, and Encode's phase rules apply to every decoded
        // document.
        Require(bytes.AsSpan().SequenceEqual(Encode(request)), "rollback_recovery_encoding");
        return request;
    }

    internal static void RequirePlan(InstallationRollbackRecoveryRequest recovery,
        InstallationSetupRequest request, string? bindingPin)
    {
        _ = Encode(recovery);
        InstallationSetupCoordinator.Validate(request);
        // The set binding pin must match bindingPin and the setup request must serialize, with
        // default options, to the same JSON as the update held in the rollback handoff.
        Require(recovery.SetBindingSha256 == bindingPin
                  && JsonSerializer.Serialize(request)
                     == JsonSerializer.Serialize(recovery.Rollback.Handoff.Update),
            "rollback_recovery_plan");
    }

    internal static void RequireDocumentAliases(InstallationRollbackRecoveryRequest recovery,
        string path)
    {
        _ = Encode(recovery);
        _ = InstallationProfileCatalogStore.PathValue(path);
        var handoff = recovery.Rollback.Handoff;
        // Gathers every member, journal, approval, root, receipt, catalog, lock, registry and
        // output path the rollback names, and fails if the document path matches any of them under
        // the Paths comparer.
        Require(!handoff.Update.Members.SelectMany(m => new[]
                { m.ProfilePath, m.StatePath, m.ConfigurationPath, m.ReleasePublicKeyPath,
                  m.ManifestPath, m.SignaturePath, m.AttemptJournal, m.StagePath })
                .Concat(handoff.Handoffs.Select(h => h.NextJournalPath))
                .Concat(recovery.Rollback.Approvals.SelectMany(a => new[] { a.ApprovalPath, a.SignaturePath }))
                .Concat(new[] { handoff.Update.VersionsRoot, handoff.Update.TargetPackagePath,
                    handoff.Update.SetAttemptJournal, handoff.ReceiptPath,
                    InstallationProfileCatalogStore.PathFor(handoff.Update.VersionsRoot),
                    InstallationProfileCatalogStore.LockPath(handoff.Update.VersionsRoot),
                    InstallationActiveAttemptStore.RegistryPath(handoff.Update.VersionsRoot),
                    InstallationActiveAttemptStore.ActivePath(handoff.Update.VersionsRoot),
                    InstallationSetMarkerResolution.OutputPath(handoff) })
                .Concat(InstallationSetCompletion.OutputPaths(handoff))
                .Contains(path, InstallationProfileCatalogStore.Paths),
            "rollback_recovery_alias");
    }

    public static InstallationRollbackRecoveryObservation RecoverWindows(
        string documentPath, string documentSha256)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "rollback_recovery_requires_native_windows");
        // The opened rollback is disposed when the method returns, after the phase recovery and
        // the final check.
        using var rollback = RollbackRecoveryMode.OpenWindows(documentPath, documentSha256);
        string status;
        byte[] outcome;
        int fleetMembers;
        // Each branch records a status, an encoded outcome and a member count; any phase other
        // than the first three falls to completion.
        switch (rollback.Request.Phase)
        {
            case "activation":
                var activation = InstallationActivationRecovery
                    .RecoverRollbackWindows(documentPath, documentSha256, rollback);
                status = activation.Status;
                // The activation outcome is serialized with default options, unlike the other
                // phases, which use dedicated encoders.
                outcome = JsonSerializer.SerializeToUtf8Bytes(activation);
                fleetMembers = activation.Members.Length;
                break;
            case "handoff":
                var handoff = InstallationHandoffRecovery
                    .RecoverRollbackWindows(documentPath, documentSha256, rollback);
                status = handoff.Status;
                outcome = InstallationSetupHandoff.EncodeReceipt(handoff);
                fleetMembers = handoff.Members.Length;
                break;
            case "pause":
                var pause = InstallationResolutionRecovery
                    .RecoverRollbackWindows(documentPath, documentSha256, rollback);
                status = pause.Status;
                outcome = InstallationSetMarkerResolution.Encode(pause);
                fleetMembers = pause.Members.Length;
                break;
            default:
                var completion = InstallationCompletionRecovery
                    .RecoverRollbackWindows(documentPath, documentSha256, rollback);
                status = completion.Status;
                outcome = InstallationSetCompletion.Encode(completion);
                fleetMembers = completion.Resolution.Members.Length;
                break;
        }
        // This runs after the phase recovery, so its check applies to the state that recovery
        // left.
        rollback.RequireCurrent();
        // The receipt pin is taken over the outcome bytes, and both authorization fields are fixed
        // to "NOT_GRANTED".
        return new("cylavan.rollback-recovery-observation.v1",
            rollback.Request.Phase, status, rollback.Request.Rollback.Handoff.Update.AttemptId,
            fleetMembers, InstallationCompletionRecovery.Pin(outcome), "NOT_GRANTED", "NOT_GRANTED");
    }
}
