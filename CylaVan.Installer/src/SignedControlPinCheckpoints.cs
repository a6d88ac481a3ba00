/*
 * Builds, signs and checks a JSON checkpoint that ties a native journal root binding to an
 * inventory store directory, an owner SID and a descriptor hash. The signing key is ECDSA P-256,
 * and the SHA-256 of its SubjectPublicKeyInfo must equal a separately supplied signer pin.
 * EncodeCore produces the bytes and SignCore signs them after KeyCore accepts the key. DecodeCore
 * reverses this: it verifies the signature first, then requires the checkpoint and the embedded
 * binding to re-serialize to identical bytes, then rebuilds the checkpoint from the caller's
 * actual store and compares. Checks here fail with InvalidDataException carrying a short code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

/// <summary>Canonical complete checkpoint signed by an external trusted operator key.</summary>
internal sealed record SignedControlPinCheckpoint(
    string Protocol, string SignerSha256,
    InventoryControlDirectoryIdentity StoreDirectory,
    string OwnerSid, string SecurityDescriptorSha256,
    string JournalBindingSha256, string JournalBindingBase64, string Status,
    string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);

/// <summary>Closed ECDSA P-256/SHA-256 operator-pin checkpoint codec.</summary>
internal static class SignedControlPinCheckpoints
{
    /// <summary>
    /// 2 MiB (2,097,152 bytes) caps both encoded checkpoints and any bytes signed or verified.
    /// </summary>
    internal const int MaximumBytes = 2 * 1024 * 1024;

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// <summary>
    /// Returns the exported SubjectPublicKeyInfo only when the key is 256-bit on the named curve
    /// and its hash equals the pin; callers use it as the trust gate.
    /// </summary>
    internal static byte[] KeyCore(ECDsa key, string trustedSignerPin)
    {
        ControlOperationRootBindings.PinCore(trustedSignerPin);
        Require(key.KeySize == 256 && key.ExportParameters(false).Curve.Oid.Value ==
            "1.2.840.10045.3.1.7", "control_pin_signer_p256_required");
        var publicKey = key.ExportSubjectPublicKeyInfo();
        // Ordinal string comparison, so the pin must match Hash's exact output format, including
        // letter case.
        Require(UninstallPackagePhase.Hash(publicKey) == trustedSignerPin,
            "control_pin_separately_trusted_signer_required");
        return publicKey;
    }

    internal static byte[] EncodeCore(
        byte[] binding, string trustedSignerPin, InventoryControlDirectoryIdentity store,
        string owner, string descriptor)
    {
        ControlOperationRootBindings.PinCore(trustedSignerPin);
        ControlOperationRootBindings.PinCore(descriptor);
        _ = InstallationProfileCatalogStore.PathValue(store.Path);
        // Volume needs exactly 16 and FileId exactly 32 lowercase hex characters, so
        // "0123456789abcdef" passes but "0123456789ABCDEF" fails. Owner is 1 to 256 non-blank
        // characters, and binding is 1 byte to 1 MiB.
        Require(store.Volume.Length == 16 && store.FileId.Length == 32 &&
            store.Volume.Concat(store.FileId).All(c =>
                (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')) &&
            !string.IsNullOrWhiteSpace(owner) && owner.Length <= 256 && binding.Length is > 0 and
            <= 1024 * 1024, "control_pin_store_binding_bound");
        // Status and authorization fields are fixed literals, so an encoded checkpoint never
        // carries a grant or confirmation.
        var checkpoint = new SignedControlPinCheckpoint(
            "cylavan.signed-control-pin-checkpoint.v1",
            trustedSignerPin,
            store,
            owner, descriptor,
            UninstallPackagePhase.Hash(binding), Convert.ToBase64String(binding),
            "SIGNED_PIN_INPUT_REQUIRES_CURRENT_NATIVE_JOURNAL_ADMISSION",
            "NOT_GRANTED",
            "NOT_CONFIRMED", "NOT_GRANTED");
        // Uses default serializer options; DecodeCore's byte comparisons depend on this exact
        // default output.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(checkpoint);
        Require(bytes.Length <= MaximumBytes, "control_pin_checkpoint_bound");
        return bytes;
    }

    /// <summary>Signs exported bytes only after the key's visible
    /// SubjectPublicKeyInfo SHA-256 matches the separately held operator
    /// pin: this prevents the checkpoint's embedded signer claim from
    /// choosing the trust root.</summary>
    internal static byte[] SignCore(
        byte[] bytes, ECDsa key, string trustedSignerPin)
    {
        // Running KeyCore first means a key whose public key hash differs from the pin cannot
        // produce a signature.
        _ = KeyCore(key, trustedSignerPin);
        Require(bytes.Length is > 0 and <= MaximumBytes,
            "control_pin_checkpoint_bound");
        // P1363 format gives r followed by s, 64 bytes for P-256, the only signature length
        // DecodeCore accepts.
        return key.SignData(bytes, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Verifies exact closed signed bytes, its SubjectPublicKeyInfo
    /// and root binding, and returns the original native binding bytes.</summary>
    internal static byte[] DecodeCore(
        byte[] bytes, byte[] signature, byte[] publicKey,
        string trustedSignerPin, string requestPin,
        string manifestPin, string journalDirectory,
        InventoryControlDirectoryIdentity actualStore, string owner,
        string descriptor)
    {
        ControlOperationRootBindings.PinCore(trustedSignerPin);
        ControlOperationRootBindings.PinCore(requestPin);
        ControlOperationRootBindings.PinCore(manifestPin);
        Require(bytes.Length is > 0 and <= MaximumBytes && signature.Length == 64 &&
            publicKey.Length is > 0 and <= 1024, "control_pin_signed_input_bound");
        using var key = ECDsa.Create();
        try
        {
            // Comparing the bytes read with the input length rejects anything appended after the
            // encoded key.
            key.ImportSubjectPublicKeyInfo(publicKey, out var read);
            Require(read == publicKey.Length, "control_pin_public_key_trailing_bytes");
            // Trust comes from the pin argument; the SignerSha256 field inside the payload is
            // never used to pick the key.
            _ = KeyCore(key, trustedSignerPin);
            // The signature is checked before any JSON is parsed.
            Require(key.VerifyData(bytes, signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                "control_pin_checkpoint_signature");
        }
        catch (CryptographicException exception)
        {
            // Only cryptographic failures are wrapped here; Require failures inside the try
            // already are InvalidDataException.
            throw new InvalidDataException("control_pin_checkpoint_crypto", exception);
        }
        try
        {
            var checkpoint = JsonSerializer.Deserialize<SignedControlPinCheckpoint>(
                bytes, Json) ?? throw new InvalidDataException("control_pin_checkpoint");
            // Round-tripping rejects any spacing, property order or escaping that differs from the
            // default serializer's output.
            Require(bytes.AsSpan().SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(checkpoint)),
                "control_pin_closed_canonical_checkpoint");
            // A malformed Base64 value raises FormatException, which is wrapped below.
            var binding = Convert.FromBase64String(checkpoint.JournalBindingBase64);
            var root = JsonSerializer.Deserialize<ControlOperationRootBinding>(binding,
                Json) ?? throw new InvalidDataException("control_pin_root_binding");
            // The binding must also be canonical and match the request and manifest pins, journal
            // directory, owner and the fixed protocol and status literals.
            Require(binding.AsSpan().SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(root)) &&
                root.RequestSha256 == requestPin &&
                root.TrustManifestSha256 == manifestPin &&
                InstallationProfileCatalogStore.Paths.Equals(
                    root.Directory.Path, journalDirectory) &&
                root.OwnerSid == owner &&
                root.Protocol == "cylavan.control-operation-root-binding.v1" &&
                root.Status ==
                    "ROOT_IDENTITY_BINDING_REQUIRES_SEPARATELY_TRUSTED_PIN" &&
                root.RemovalAuthorization == "NOT_GRANTED" &&
                root.UninstallCompletion == "NOT_CONFIRMED" &&
                root.CaptureAuthorization == "NOT_GRANTED",
                "control_pin_signed_root_context");
            // Re-encoding with the caller's store, owner and descriptor recomputes the binding
            // hash and Base64 value for comparison.
            var reencoded = JsonSerializer.Deserialize<SignedControlPinCheckpoint>(
                EncodeCore(binding, trustedSignerPin, actualStore, owner, descriptor));
            // The path is compared with Paths.Equals and then overwritten with the actual path.
            // The byte comparison can then require an exact match on everything else: volume, file
            // id, owner, descriptor, signer pin and binding.
            Require(InstallationProfileCatalogStore.Paths.Equals(
                checkpoint.StoreDirectory.Path, actualStore.Path) &&
                JsonSerializer.SerializeToUtf8Bytes(
                checkpoint with {
                    StoreDirectory = checkpoint.StoreDirectory with {
                        Path = actualStore.Path
                    }
                }).AsSpan().SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(reencoded)),
                "control_pin_actual_store_binding");
            // Returns the verified binding bytes rather than the checkpoint.
            return binding;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("control_pin_checkpoint_json", exception);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("control_pin_checkpoint_base64", exception);
        }
    }

    /// <summary>
    /// These strict options apply only when decoding: unknown properties, missing constructor
    /// arguments and nulls in non-nullable members all fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
}
