/*
 * Builds and checks a JSON record tying a control operation's request and manifest pins, its
 * intents and plan hashes, one directory identity, an owner and a descriptor pin together.
 * EncodeCore validates every input and serializes them with fixed status strings marking removal
 * and capture as not granted and uninstall as not confirmed. DecodeCore trusts stored bytes only
 * when their hash equals a separately supplied pin. It then re-encodes from the current inputs and
 * requires every field to match.
 */
using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>Decodes root identity against hashes supplied by separately trusted anchors.</summary>
internal static class ControlOperationRootBindings
{
    private static void Require(bool ok, string code)
    {
        if (!ok)
        {
            throw new InvalidDataException(code);
        }
    }

    /// <summary>
    /// Only lowercase hex of the exact length passes, so uppercase digits, null or a wrong length
    /// fail.
    /// </summary>
    private static bool Hex(string? value, int length) =>
        value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Validates a separately trusted package or grant digest pin.</summary>
    internal static string PinCore(string pin) { Require(Hex(pin, 64), "control_root_separately_trusted_pin_required"); return pin; }

    /// <summary>Encodes verified hashes, current volume/file identities, owner, descriptor, and unavailable authority witnesses.</summary>
    internal static byte[] EncodeCore(string requestPin, string manifestPin, byte[] intents, InventoryControlDirectoryIdentity directory, string owner, string descriptor)
    {
        PinCore(requestPin);
        PinCore(manifestPin);
        PinCore(descriptor);
        InstallationProfileCatalogStore.PathValue(directory.Path);
        // Volume must be 16 hex characters, file id 32, and owner non-blank with at most 256
        // characters.
        Require(Hex(directory.Volume, 16) && Hex(directory.FileId, 32) && !string.IsNullOrWhiteSpace(owner) && owner.Length <= 256, "control_root_identity_owner_format");
        return JsonSerializer.SerializeToUtf8Bytes(new ControlOperationRootBinding(
            /* Protocol */ "cylavan.control-operation-root-binding.v1",
            /* RequestSha256 */ requestPin,
            /* TrustManifestSha256 */ manifestPin,
            /* IntentsSha256 */ UninstallPackagePhase.Hash(intents),
            /* PlanSha256 */ UninstallPackagePhase.Hash(UninstallControlOperation.PlanBytes(intents)),
            /* Directory */ directory,
            /* OwnerSid */ owner,
            /* SecurityDescriptorSha256 */ descriptor,
            /* Status */ "ROOT_IDENTITY_BINDING_REQUIRES_SEPARATELY_TRUSTED_PIN",
            /* RemovalAuthorization */ "NOT_GRANTED",
            /* UninstallCompletion */ "NOT_CONFIRMED",
            /* CaptureAuthorization */ "NOT_GRANTED"));
    }

    /// <summary>Decodes only an original UTF-8 binding against its separately trusted anchor and exact current root.</summary>
    internal static ControlOperationRootBinding DecodeCore(byte[] bytes, string trustedPin, string requestPin, string manifestPin, byte[] intents, InventoryControlDirectoryIdentity actual, string owner, string descriptor)
    {
        PinCore(trustedPin);
        // The hash is checked before any JSON parsing, and input is capped at 1048576 bytes.
        Require(bytes.Length is > 0 and <= 1048576 && UninstallPackagePhase.Hash(bytes) == trustedPin, "control_root_trusted_binding_hash");
        var original = JsonSerializer.Deserialize<ControlOperationRootBinding>(bytes) ?? throw new InvalidDataException("control_root_binding");
        // Re-serializing must reproduce the exact bytes, so extra whitespace, reordered properties
        // or properties dropped on deserialize are rejected.
        Require(bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(original)), "control_root_closed_canonical_binding");
        // EncodeCore also revalidates the current values and throws if any is malformed.
        var expected = JsonSerializer.Deserialize<ControlOperationRootBinding>(EncodeCore(requestPin, manifestPin, intents, actual, owner, descriptor))!;
        Require(InstallationProfileCatalogStore.Paths.Equals(original.Directory.Path, actual.Path), "control_root_original_path");
        // Substituting the actual path means a path spelling accepted by the comparer above does
        // not fail the byte comparison, while every other field must match exactly.
        Require(JsonSerializer.SerializeToUtf8Bytes(original with { Directory = original.Directory with { Path = actual.Path } }).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected)), "control_root_complete_original_binding");
        return original;
    }
}
