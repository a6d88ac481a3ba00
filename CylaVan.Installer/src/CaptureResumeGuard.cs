/*
 * Serializes a capture-resume guard that pairs a pause marker with the profile version it must
 * match, and parses it back. Encode checks the protocol, the pause and the profile, requires them
 * to share scope and package, and limits the JSON to 1 to 4096 bytes. Decode parses with strict
 * options, then re-encodes and demands byte-for-byte equality with the input, so only the exact
 * canonical encoding is accepted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

internal sealed record CaptureResumeGuard(string Protocol, CompletedUpdatePause Pause, ProfileVersion Current)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal byte[] Encode()
    {
        if (Protocol != "cylavan.capture-resume-guard.v1" || Pause is null || Pause.Scope is null || Current is null) { throw new InvalidDataException("resume_guard_binding"); }
        PauseMarkerStore.Encode(Pause);
        ProfileVersionStore.Validate(Current);
        if (Pause.Scope != Current.Scope || Pause.PackageSha256 != Current.PackageSha256) { throw new InvalidDataException("resume_guard_binding"); }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        return bytes.Length is > 0 and <= 4096 ? bytes : throw new InvalidDataException("resume_guard_bound");
    }

    internal static CaptureResumeGuard Decode(byte[] bytes)
    {
        if (bytes.Length is <= 0 or > 4096) { throw new InvalidDataException("resume_guard_bound"); }
        var value = JsonSerializer.Deserialize<CaptureResumeGuard>(bytes, Json) ?? throw new InvalidDataException("resume_guard_binding");
        return value.Encode().AsSpan().SequenceEqual(bytes) ? value : throw new InvalidDataException("resume_guard_binding");
    }
}
