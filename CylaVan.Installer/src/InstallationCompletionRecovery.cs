/*
 * Pins, encodes and decodes a completion recovery request, and on Windows drives completion
 * through two receipt files: a prepared receipt at outputs[0], then a final receipt at outputs[1].
 * RecoverCoreWindows passes InstallationResolutionRecovery.WithInputsWindows a decode callback,
 * which captures the request, and a body that runs afterwards. The body rejects output paths that
 * alias the document, member journal or policy files, or issuer keys, and holds the marker
 * resolution file open. If the prepared receipt is missing, it completes under an active lease and
 * writes that receipt. It then clears global state under evidence and a completion lease, and
 * writes the final receipt. Check callbacks re-verify held files and leases between steps.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>Durable pre-mutation command for the fixed marker->pre->post completion pair.</summary>
public sealed record InstallationCompletionRecoveryRequest(
    string Protocol,
    InstallationResolutionRecoveryRequest Resolution,
    string ResolutionSha256,
    string PreparedSha256);

public static class InstallationCompletionRecovery
{
    /// <summary>
    /// Requests must supply every required constructor parameter and respect nullability, and
    /// unknown JSON properties are rejected.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler that ok is true after the call returns, which
    /// keeps the null-checks in Encode meaningful to flow analysis.
    /// </summary>
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
    internal static string Pin(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    internal static byte[] Encode(InstallationCompletionRecoveryRequest request)
    {
        Require(request != null && request.Protocol == "cylavan.completion-recovery.v1", "completion_recovery_protocol");
        // The nested resolution's encoding and the output paths are computed here but not used.
        InstallationResolutionRecovery.Encode(request.Resolution);
        // Both pins must be 64 lowercase ASCII hex characters, the form produced by Pin.
        foreach (string pin in new[] { request.ResolutionSha256, request.PreparedSha256 })
            Require(pin != null && pin.Length == 64 && pin.All(c => char.IsAsciiHexDigitLower(c)), "completion_recovery_pin");
        InstallationSetCompletion.OutputPaths(request.Resolution.Handoff);
        byte[] value = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // The encoded request is capped at 1 MiB, the same bound Decode applies.
        Require(value.Length <= 1024 * 1024, "completion_recovery_bound");
        return value;
    }
    internal static InstallationCompletionRecoveryRequest Decode(byte[] bytes, string pin)
    {
        int length = bytes.Length;
        // The byte array must be non-empty, at most 1 MiB, and its SHA-256 must equal the given
        // pin before any parsing.
        Require(length > 0 && length <= 1024 * 1024 && Pin(bytes) == pin, "completion_recovery_document");
        InstallationCompletionRecoveryRequest request = JsonSerializer.Deserialize<InstallationCompletionRecoveryRequest>(bytes.AsSpan(), Json) ?? throw new InvalidDataException("completion_recovery_protocol");
        // Re-encoding must reproduce the input byte for byte, so only the canonical serialization
        // is accepted. Reordered properties or extra whitespace are rejected even when the pin
        // matched.
        Require(bytes.AsSpan().SequenceEqual(Encode(request)), "completion_recovery_encoding");
        return request;
    }
    internal static void RequireResolution(InstallationCompletionRecoveryRequest request, InstallationSetResolutionReceipt resolution, RollbackRecoveryMode? mode = null)
    {
        // Encode runs again so a request reaching here meets the same protocol and pin rules as a
        // decoded one.
        Encode(request);
        Require(Pin(InstallationSetMarkerResolution.Encode(resolution)) == request.ResolutionSha256, "completion_recovery_resolution");
        InstallationResolutionRecovery.RequireHandoff(request.Resolution, resolution.Handoff, mode);
        // The prepared pin must equal the pin of the prepared receipt built from this resolution,
        // so that receipt's content is fixed before it is ever written.
        Require(Pin(InstallationSetCompletion.Encode(InstallationSetCompletion.Create(resolution, "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED"))) == request.PreparedSha256, "completion_recovery_prepared");
    }
    internal static void WriteOrRecover(string path, InstallationSetCompletionReceipt value, Action fresh)
    {
        // The expected bytes are computed before anything is written and are used to compare both
        // a new file and an existing one.
        byte[] bytes = InstallationSetCompletion.Encode(value);
        InstallationProfileCatalogStore.PathValue(path);
        fresh();
        // An existing file is not rewritten, and it is then inspected against the same pin as a
        // fresh one.
        if (!NativeCaptureResume.Present(path)) InstallationSetCompletion.WriteNew(path, value, fresh);
        InstallationSetCompletion.Inspect(path, Pin(bytes));
        using var file = NativeCaptureResume.HoldRegular(path, InstallationSetCompletion.MaximumReceipt);
        // The held file is read back, the freshness check runs, and the file is read back again.
        // This shows its content did not change while the check ran.
        BoundedFileReadback.RequireHeld(file, bytes, InstallationSetCompletion.MaximumReceipt); fresh();
        BoundedFileReadback.RequireHeld(file, bytes, InstallationSetCompletion.MaximumReceipt); InstallationSetCompletion.Inspect(path, Pin(bytes));
    }
    internal static void RequireOutputAliases(InstallationCompletionRecoveryRequest request, InstallationSetHandoffReceipt handoff, string documentPath)
    {
        foreach (string output in InstallationSetCompletion.OutputPaths(request.Resolution.Handoff))
        {
            // Any output equal to the recovery document, a member's journal, its policy file, or
            // the policy's lock, pending, paused or resume companions is rejected, using the
            // catalog store's path comparer.
            Require(!InstallationProfileCatalogStore.Paths.Equals(output, documentPath), "completion_recovery_alias");
            foreach (InstallationSetHandoffMember previous in handoff.Members)
                Require(!new[] { previous.Receipt.Previous.JournalPath, previous.Receipt.Current.Current.PolicyPath, previous.Receipt.Current.Current.PolicyPath + ".use.lock", previous.Receipt.Current.Current.PolicyPath + ".update-pending", previous.Receipt.Current.Current.PolicyPath + ".update-paused", previous.Receipt.Current.Current.PolicyPath + ".update-resume-pending", previous.Receipt.Current.Current.PolicyPath + ".resume.sqlite" }.Contains(output, InstallationProfileCatalogStore.Paths), "completion_recovery_alias");
        }
    }
    /// <summary>
    /// With a null mode the request is decoded from the document; the rollback variant takes it
    /// from mode.Completion() instead.
    /// </summary>
    public static InstallationSetCompletionReceipt RecoverWindows(string documentPath, string documentSha256) => RecoverCoreWindows(documentPath, documentSha256, null);
    internal static InstallationSetCompletionReceipt RecoverRollbackWindows(string documentPath, string documentSha256, RollbackRecoveryMode mode) => RecoverCoreWindows(documentPath, documentSha256, mode);
    static InstallationSetCompletionReceipt RecoverCoreWindows(string documentPath, string documentSha256, RollbackRecoveryMode? mode)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("completion_recovery_requires_native_windows");
        InstallationCompletionRecoveryRequest? completeRequest = null;
        // The decode callback stores the request in completeRequest for the body, which runs after
        // decoding, and hands back only its Resolution.
        return InstallationResolutionRecovery.WithInputsWindows(documentPath, documentSha256, (bytes, pin) => (completeRequest = mode is null ? Decode(bytes, pin) : mode.Completion()).Resolution, (request, handoff, inputs, checkInputs) =>
        {
            // If the body runs without a captured request, recovery stops with
            // completion_recovery_protocol.
            InstallationCompletionRecoveryRequest completion = completeRequest ?? throw new InvalidDataException("completion_recovery_protocol");
            RequireOutputAliases(completion, handoff, documentPath);
            string[] outputs = InstallationSetCompletion.OutputPaths(request.Handoff);
            foreach (PendingProfileInstallation input in inputs)
            {
                CollectorProfile profile = CollectorProfile.Load(input.ProfilePath);
                foreach (string output in outputs)
                    Require(!InstallationProfileCatalogStore.Paths.Equals(output, profile.IssuerPublicKeyPath), "completion_recovery_alias");
            }
            string resolutionPath = InstallationSetMarkerResolution.OutputPath(request.Handoff);
            // The resolution file stays open for the whole body, and CheckResolution re-reads it
            // alongside the input checks.
            using var resolutionFile = NativeCaptureResume.HoldRegular(resolutionPath, InstallationSetMarkerResolution.MaximumReceipt);
            InstallationSetResolutionReceipt resolution = InstallationSetMarkerResolution.Inspect(resolutionPath, completion.ResolutionSha256);
            RequireResolution(completion, resolution, mode);
            byte[] resolutionBytes = InstallationSetMarkerResolution.Encode(resolution);
            void CheckResolution() { checkInputs(); BoundedFileReadback.RequireHeld(resolutionFile, resolutionBytes, InstallationSetMarkerResolution.MaximumReceipt); }
            CheckResolution();
            if (!NativeCaptureResume.Present(outputs[0]))
            {
                // A final receipt without a prepared one is an impossible ordering and stops
                // recovery.
                Require(!NativeCaptureResume.Present(outputs[1]), "completion_recovery_final_without_prepared");
                using MixedInstallationRecoveryLease active = MixedInstallationRecoveryLease.AcquireWindows(request, handoff, inputs, mode);
                void CheckActivePrepared() { CheckResolution(); active.RequireCurrent(); }
                InstallationSetResolutionReceipt actual = active.Complete();
                // The lease's completed resolution must match the held resolution bytes exactly
                // before the prepared receipt is written from it.
                Require(InstallationSetMarkerResolution.Encode(actual).AsSpan().SequenceEqual(resolutionBytes), "completion_recovery_actual_resolution");
                WriteOrRecover(outputs[0], InstallationSetCompletion.Create(actual, "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED"), CheckActivePrepared);
                CheckActivePrepared();
            }
            using CompletionRecoveryEvidence evidence = CompletionRecoveryEvidence.Hold(completion, resolution, mode);
            using MixedInstallationRecoveryLease group = MixedInstallationRecoveryLease.AcquireCompletionWindows(request, handoff, inputs, evidence, mode);
            void CheckFinalLocked() { CheckResolution(); evidence.RequireCurrent(); group.RequireCurrent(); }
            CheckFinalLocked();
            InstallationSetResolutionReceipt submitted = group.Complete(); Require(InstallationSetMarkerResolution.Encode(submitted).AsSpan().SequenceEqual(resolutionBytes), "completion_recovery_actual_resolution");
            InstallationSetCompletionReceipt final = InstallationSetCompletion.Create(submitted, "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED");
            using FileStream? existing = NativeCaptureResume.Present(outputs[1]) ? NativeCaptureResume.HoldRegular(outputs[1], InstallationSetCompletion.MaximumReceipt) : null;
            // An existing final receipt is accepted only if global state is already cleared and
            // its bytes equal the expected final encoding.
            if (existing != null) { Require(group.GlobalCleared, "completion_recovery_premature_final"); BoundedFileReadback.RequireHeld(existing, InstallationSetCompletion.Encode(final), InstallationSetCompletion.MaximumReceipt); CheckFinalLocked(); }
            // Clearing runs with the locked check as its callback. GlobalCleared must then be true
            // before the final receipt is written or verified.
            group.ClearForCompletionWindows(CheckFinalLocked);
            Require(group.GlobalCleared, "completion_recovery_clear_required");
            WriteOrRecover(outputs[1], final, CheckFinalLocked); CheckFinalLocked();
            // The returned receipt is the one re-inspected from disk against the pin of the
            // expected final encoding.
            return InstallationSetCompletion.Inspect(outputs[1], Pin(InstallationSetCompletion.Encode(final)));
        }, mode);
    }
}
