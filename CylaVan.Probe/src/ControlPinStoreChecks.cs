/*
 * Builds a real P-256 signed control-pin checkpoint and checks that it decodes back to the exact
 * root binding it wraps, then asserts that each deviation (pin, key, payload, signature, store
 * identity, owner, descriptor, expected context, extra or forged fields, trailing bytes) fails
 * with InvalidDataException. Run records one label per passed check; a failure throws a plain
 * Exception, so a regression stops the run. CheckCheckpoints is passed as a callback to
 * PackagePhaseControlChecks.Run, and off Windows Run also requires the Windows-only entry points
 * to throw PlatformNotSupportedException. AssertPreparedWindows runs a similar denial sweep
 * against a prepared store on disk and restores it afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Installer;
using CylaVan.Windows;

internal static class ControlPinStoreChecks
{
    /// <summary>
    /// Each tampering step is undone before the next, so the final Inspect call proves the
    /// untouched store still verifies once every altered variant has been rejected.
    /// </summary>
    internal static void AssertPreparedWindows(string recovery, string publisher, string request, string manifest, string journal, string store, byte[] publicKey, string signerPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("signed_pin_fixture_requires_windows");
        // A fresh P-256 key whose public key is passed in place of the real one while signerPin is
        // kept, so the key no longer matches the pin.
        using var wrong = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        void Inspect() => UninstallControlOperation.InspectSignedPreparedWindows(recovery, publisher, request, manifest, journal, store, publicKey, signerPin);
        Deny(() => UninstallControlOperation.InspectSignedPreparedWindows(recovery, publisher, request, manifest, journal, store, wrong.ExportSubjectPublicKeyInfo(), signerPin), "fixture_pin_store_wrong_signer_not_denied");
        // For each file, flipping the first byte must be denied and so must its absence; the
        // finally block rewrites the original bytes even after the delete, so the next file and
        // the final Inspect see the real store.
        foreach (var name in new[] { "checkpoint.json", "signature.bin" })
        {
            var path = Path.Combine(store, name);
            var original = File.ReadAllBytes(path);
            try
            {
                // ToArray copies the buffer, keeping original intact for the restore.
                var tampered = original.ToArray();
                tampered[0] ^= 1;
                File.WriteAllBytes(path, tampered);
                Deny(Inspect, "fixture_signed_pin_store_tamper_not_denied");
                File.Delete(path);
                Deny(Inspect, "fixture_signed_pin_store_partial_publication_not_denied");
            }
            finally
            {
                File.WriteAllBytes(path, original);
            }
        }
        // Moves the real store aside and rebuilds a new private directory at the same path holding
        // byte-identical files; inspection must still fail, so matching file contents alone is not
        // enough to pass.
        var saved = store + ".saved-original";
        Directory.Move(store, saved);
        try
        {
            UserPrivateDirectory.CreateWindows(store, true);
            foreach (var name in new[] { "checkpoint.json", "signature.bin" })
                File.Copy(Path.Combine(saved, name), Path.Combine(store, name));
            Deny(Inspect, "fixture_cloned_signed_pin_store_native_root_not_denied");
        }
        finally
        {
            // CreateWindows or the copy may have failed before the directory existed, hence the
            // check before deleting the clone and moving the original back.
            if (Directory.Exists(store))
                Directory.Delete(store, true);
            Directory.Move(saved, store);
        }
        Inspect();

        // Only InvalidDataException counts as a denial; any other exception type propagates, and a
        // call that returns normally is reported with the given label.
        static void Deny(Action action, string label)
        {
            try
            {
                action();
            }
            catch (InvalidDataException)
            {
                return;
            }
            throw new InvalidDataException(label);
        }
    }

    internal static object Run()
    {
        var checks = new List<string>();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = signer.ExportSubjectPublicKeyInfo();
        // The signer pin is the hash of the signer's SubjectPublicKeyInfo bytes, and it is reused
        // as the approved pin throughout.
        var keyPin = UninstallPackagePhase.Hash(publicKey);

        // A failed check throws before its label is added, so checks holds only passed labels, in
        // order.
        void Check(bool ok, string label)
        {
            if (!ok)
                throw new Exception(label);
            checks.Add(label);
        }

        // Records the label only when InvalidDataException is thrown; any other exception escapes,
        // and success throws.
        void Denied(Action action, string label)
        {
            try
            {
                action();
            }
            catch (InvalidDataException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }

        void CheckCheckpoints(byte[] intents, UninstallControlInventoryObservation observation)
        {
            // Distinct filler characters make each context value different, so swapping one for
            // another, or for the 'd' variants below, is detectable.
            var request = new string('a', 64);
            var manifest = new string('b', 64);
            var descriptor = new string('c', 64);
            var owner = "S-1-5-21-123";
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-signed-pin-" + Guid.NewGuid().ToString("N"));
            var journal = root + ".journal";
            // Synthetic identities of path, a 16-character volume and a 32-character file id stand
            // in for directory identities in these portable checks.
            var storeId = new InventoryControlDirectoryIdentity(root, new string('1', 16), new string('2', 32));
            var journalId = new InventoryControlDirectoryIdentity(journal, new string('3', 16), new string('4', 32));
            // The root binding is wrapped in a checkpoint that adds the pin, store identity, owner
            // and descriptor, and that checkpoint is what gets signed.
            var binding = ControlOperationRootBindings.EncodeCore(request, manifest, intents, journalId, owner, descriptor);
            var bytes = SignedControlPinCheckpoints.EncodeCore(binding, keyPin, storeId, owner, descriptor);
            var signature = SignedControlPinCheckpoints.SignCore(bytes, signer, keyPin);

            // Fixes every context argument to the values used when signing, so each test below
            // changes only the payload or signature.
            byte[] Decode(byte[] payload, byte[] sig) => DecodeSigned(payload, sig, publicKey, keyPin, storeId, owner, descriptor, request, manifest, journal);

            Check(Decode(bytes, signature).AsSpan().SequenceEqual(binding), "real P256 checkpoint verified with public key only and synthetic directory identities");
            var checkpoint = JsonSerializer.Deserialize<SignedControlPinCheckpoint>(bytes)!;
            Check(checkpoint.RemovalAuthorization == "NOT_GRANTED" && checkpoint.UninstallCompletion == "NOT_CONFIRMED" && checkpoint.CaptureAuthorization == "NOT_GRANTED", "signed pin is an input without native removal completion or capture grants");
            // Null, empty, 63-character and uppercase pins must each be denied; checks.Count is
            // appended so each label is unique.
            foreach (var bad in new[] { null, "", new string('a', 63), new string('A', 64) })
                Denied(() => DecodeSigned(bytes, signature, publicKey, bad!, storeId, owner, descriptor, request, manifest, journal), "missing malformed trusted signer pin denied " + checks.Count);
            Denied(() => DecodeSigned(bytes, signature, other.ExportSubjectPublicKeyInfo(), keyPin, storeId, owner, descriptor, request, manifest, journal), "foreign public key with approved signer pin denied");
            // P1363 fixed-field format yields a 64-byte signature for P-256, the same shape as a
            // genuine one, so only the key differs.
            Denied(() => Decode(bytes, other.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)), "foreign signature over correct checkpoint denied");
            var changed = bytes.ToArray();
            changed[0] ^= 1;
            Denied(() => Decode(changed, signature), "changed payload with original signature denied");
            var badSignature = signature.ToArray();
            badSignature[0] ^= 1;
            Denied(() => Decode(bytes, badSignature), "changed signature denied");
            // Keeps 63 of the 64 bytes.
            Denied(() => Decode(bytes, signature[..63]), "truncated signature denied");
            Denied(() => DecodeSigned(bytes, signature, publicKey.Concat(new byte[1]).ToArray(), keyPin, storeId, owner, descriptor, request, manifest, journal), "public key trailing bytes denied");
            Denied(() => DecodeSigned(bytes, signature, new byte[1], keyPin, storeId, owner, descriptor, request, manifest, journal), "malformed SPKI denied");
            using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
            // A P-384 key paired with its own correct pin is still rejected, so the curve itself
            // is enforced and not only the pin match.
            Denied(() => SignedControlPinCheckpoints.KeyCore(p384, UninstallPackagePhase.Hash(p384.ExportSubjectPublicKeyInfo())), "non P256 checkpoint signer denied");
            Denied(() => SignedControlPinCheckpoints.SignCore(bytes, other, keyPin), "creation with unapproved private signer denied");
            // Each with-expression changes exactly one of path, volume or file id.
            foreach (var actual in new[] { storeId with { Path = root + "-clone" }, storeId with { Volume = new string('5', 16) }, storeId with { FileId = new string('6', 32) } })
                Denied(() => DecodeSigned(bytes, signature, publicKey, keyPin, actual, owner, descriptor, request, manifest, journal), "signed checkpoint rejects different actual store tuple " + checks.Count);
            Denied(() => DecodeSigned(bytes, signature, publicKey, keyPin, storeId, owner + "x", descriptor, request, manifest, journal), "different actual store owner denied");
            Denied(() => DecodeSigned(bytes, signature, publicKey, keyPin, storeId, owner, new string('d', 64), request, manifest, journal), "different actual descriptor denied");
            // Each tuple replaces one of request, manifest or journal while the other two stay
            // correct.
            foreach (var expected in new (string Request, string Manifest, string Journal)[] { (new string('d', 64), manifest, journal), (request, new string('d', 64), journal), (request, manifest, journal + "-clone") })
                Denied(() => DecodeSigned(bytes, signature, publicKey, keyPin, storeId, owner, descriptor, expected.Request, expected.Manifest, expected.Journal), "different independent request manifest or journal context denied " + checks.Count);
            // Every mandatory field is set to "forged" and the payload re-signed by the real
            // signer, so the denial comes from content checks and not from the signature.
            foreach (var field in new[] { "Protocol", "SignerSha256", "OwnerSid", "SecurityDescriptorSha256", "JournalBindingSha256", "Status", "RemovalAuthorization", "UninstallCompletion", "CaptureAuthorization" })
            {
                var forged = JsonNode.Parse(bytes)!.AsObject();
                forged[field] = "forged";
                var payload = JsonSerializer.SerializeToUtf8Bytes(forged);
                Denied(() => Decode(payload, SignedControlPinCheckpoints.SignCore(payload, signer, keyPin)), "even valid signature cannot change mandatory checkpoint context: " + field);
            }
            var extended = JsonNode.Parse(bytes)!.AsObject();
            extended["NativeVerified"] = true;
            var unknown = JsonSerializer.SerializeToUtf8Bytes(extended);
            Denied(() => Decode(unknown, SignedControlPinCheckpoints.SignCore(unknown, signer, keyPin)), "signed unknown verification flag denied");
            // Appends a single space byte, which changes the bytes without changing the JSON
            // meaning.
            var whitespace = bytes.Concat(new byte[] { 32 }).ToArray();
            Denied(() => Decode(whitespace, SignedControlPinCheckpoints.SignCore(whitespace, signer, keyPin)), "signed noncanonical checkpoint denied");
            // A checkpoint whose inner binding carries a different plan hash still decodes because
            // it is properly signed; rejection must come from the separate root-binding decode
            // against the actual intents.
            var plan = SignedControlPinCheckpoints.EncodeCore(JsonSerializer.SerializeToUtf8Bytes(JsonSerializer.Deserialize<ControlOperationRootBinding>(binding)! with { PlanSha256 = new string('d', 64) }), keyPin, storeId, owner, descriptor);
            var approvedInput = Decode(plan, SignedControlPinCheckpoints.SignCore(plan, signer, keyPin));
            Denied(() => ControlOperationRootBindings.DecodeCore(approvedInput, UninstallPackagePhase.Hash(approvedInput), request, manifest, intents, journalId, owner, descriptor), "signature does not replace independent actual operation plan admission");
            // The remaining checks touch the real file system under a unique temporary path,
            // removed in the finally block.
            Directory.CreateDirectory(root);
            try
            {
                UninstallSingleDataRemoval.Save(Path.Combine(root, "checkpoint.json"), bytes);
                UninstallSingleDataRemoval.Save(Path.Combine(root, "signature.bin"), signature);
                NativeControlPinStore.NamespaceCore(root);
                Check(File.ReadAllBytes(Path.Combine(root, "checkpoint.json")).AsSpan().SequenceEqual(bytes), "actual temporary create-new flushed checkpoint preserves signed bytes");
                // The create-new save is expected to fail with IOException on an existing file;
                // wrapping it lets Denied count that refusal.
                Denied(() =>
                {
                    try
                    {
                        UninstallSingleDataRemoval.Save(Path.Combine(root, "checkpoint.json"), bytes);
                    }
                    catch (IOException e)
                    {
                        throw new InvalidDataException("no overwrite", e);
                    }
                }, "published checkpoint cannot be overwritten by create-new save");
                // A stray entry, a missing signature and a directory in the signature's place must
                // each make the namespace check fail.
                File.WriteAllText(Path.Combine(root, "foreign"), "x");
                Denied(() => NativeControlPinStore.NamespaceCore(root), "foreign pin store entry denied");
                File.Delete(Path.Combine(root, "foreign"));
                File.Delete(Path.Combine(root, "signature.bin"));
                Denied(() => NativeControlPinStore.NamespaceCore(root), "partial publication without signature denied");
                Directory.CreateDirectory(Path.Combine(root, "signature.bin"));
                Denied(() => NativeControlPinStore.NamespaceCore(root), "directory replacing signature denied");
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        PackagePhaseControlChecks.Run(CheckCheckpoints);
        // Null arguments show the platform check happens before any input is used; a different
        // exception type would escape instead of failing the check.
        if (!OperatingSystem.IsWindows())
        {
            foreach (var entry in new Action[]
            {
                () => NativeControlPinStore.OpenWindows(null!, null!, null!, null!, null!, null!),
                () => NativeControlPinStore.CreateWindows(null!, null!, null!, null!),
                () => UninstallControlOperation.PrepareSignedWindows(null!, null!, null!, null!, null!, null!, null!, null!),
                () => UninstallControlOperation.InspectSignedPreparedWindows(null!, null!, null!, null!, null!, null!, null!, null!),
                () => UninstallControlOperation.ApplySignedPreparedWindows(null!, null!, null!, null!, null!, null!, null!, null!)
            })
            {
                var denied = false;
                try
                {
                    entry();
                }
                catch (PlatformNotSupportedException)
                {
                    denied = true;
                }
                Check(denied, "signed native pin entry denies Linux before inputs " + checks.Count);
            }
        }
        // Summary object returned to the caller, carrying the accumulated check labels.
        return new
        {
            Status = "SIGNED_CONTROL_PIN_COMPONENT_PASS",
            Checks = checks,
            Signature = "REAL_P256",
            DirectoryIdentities = "SYNTHETIC_IN_PORTABLE_TESTS",
            NativeStore = "IMPLEMENTED_WINDOWS_NOT_RUN",
            NativeRemoval = "NOT_IMPLEMENTED",
            WindowsRun = "NOT_RUN"
        };
    }

    /// <summary>
    /// Reorders arguments to the DecodeCore order, putting the expected request, manifest and
    /// journal before the actual store identity, owner and descriptor.
    /// </summary>
    internal static byte[] DecodeSigned(byte[] payload, byte[] sig, byte[] pub, string pin, InventoryControlDirectoryIdentity actual, string actualOwner, string actualDescriptor, string requestExpected, string manifestExpected, string journalExpected)
    {
        return SignedControlPinCheckpoints.DecodeCore(payload, sig, pub, pin, requestExpected, manifestExpected, journalExpected, actual, actualOwner, actualDescriptor);
    }
}
