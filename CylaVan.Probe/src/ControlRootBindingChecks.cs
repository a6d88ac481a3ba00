/*
 * Checks the root binding record that ties a control journal directory to a request, a manifest,
 * the intents, the directory's identity tuple, an owner and a security descriptor. Run encodes one
 * binding, pins it by its hash and decodes it. It then changes one input at a time (the pin, the
 * identity tuple, each JSON field, an added property, trailing whitespace, the owner, the
 * descriptor) and expects InvalidDataException for each. Next it prepares a real journal with
 * those bytes and confirms that inspection rejects missing, altered or extra root entries.
 * AssertPreparedWindows runs similar denial tests on an already prepared directory and restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Installer;

internal static class ControlRootBindingChecks {
    /// <summary>
    /// Expects a directory that has already been prepared. It ends with an unguarded inspection
    /// using the true pin, so the method returns only if that inspection succeeds after the clone
    /// test.
    /// </summary>
    internal static void AssertPreparedWindows(
        string recovery, string publisher, string request, string manifest,
        string directory, string trustedPin) {
        // Passes only on InvalidDataException; any other exception propagates. If nothing is
        // thrown, it raises InvalidDataException carrying the label, so the caller sees which
        // denial failed.
        void Deny(Action action, string label) {
            try { action(); } catch (InvalidDataException) { return; }
            throw new InvalidDataException(label);
        }
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("root_binding_fixture_requires_windows");
        // Changes only the first character, so the result always differs from the pin: "a…"
        // becomes "b…" and anything else becomes "a…". An empty pin would fail on the index.
        var wrong = (trustedPin[0] == 'a' ? "b" : "a") + trustedPin[1..];
        Deny(() => UninstallControlOperation.InspectPreparedWindows(
            recovery, publisher, request, manifest, directory, wrong),
            "fixture_wrong_trusted_journal_pin_not_denied");
        // The original directory is moved aside instead of copied, so a new directory can take its
        // exact path.
        var aside = directory + ".saved-original";
        Directory.Move(directory, aside);
        try {
            // The two journal files are copied into a newly created directory. Path and file
            // contents then match the original, so a denial cannot rest on either of them.
            CylaVan.Windows.UserPrivateDirectory.CreateWindows(directory, true);
            foreach (var name in new[] { "control-plan.json", "control-root.json" })
                File.Copy(Path.Combine(aside, name), Path.Combine(directory, name));
            Deny(() => UninstallControlOperation.InspectPreparedWindows(
                recovery, publisher, request, manifest, directory, trustedPin),
                "fixture_cloned_journal_root_native_identity_not_denied");
        } finally {
            // Removes the clone if it exists and moves the original back before the final
            // inspection, even when the clone check failed.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            Directory.Move(aside, directory);
        }
        UninstallControlOperation.InspectPreparedWindows(
            recovery, publisher, request, manifest, directory, trustedPin);
    }
    internal static object Run() {
        var checks = new List<string>();
        void Check(bool ok, string proposition) {
            if (!ok) throw new Exception(proposition);
            checks.Add(proposition);
        }
        void Throws(Action action, string proposition) {
            try { action(); } catch (InvalidDataException) { checks.Add(proposition); return; }
            throw new Exception(proposition);
        }
        PackagePhaseControlChecks.Run((intents, _) => {
            // Request, manifest and descriptor are 64-character values, the same length as the
            // pins checked below.
            var request = new string('a', 64);
            var manifest = new string('b', 64);
            var descriptor = new string('c', 64);
            var owner = "S-1-5-21-123";
            // The identity combines a unique temp path, a 16-character volume and a 32-character
            // file id; the loop at 214 changes each part separately.
            var id = new InventoryControlDirectoryIdentity(
                Path.Combine(Path.GetTempPath(), "ralbevia-root-binding-" + Guid.NewGuid().ToString("N")),
                new string('1', 16), new string('2', 32));
            var bytes = ControlOperationRootBindings.EncodeCore(
                request, manifest, intents, id, owner, descriptor);
            // The pin is the hash of the exact encoded bytes. Every decode compares against it and
            // against the expected context passed alongside.
            var trusted = UninstallPackagePhase.Hash(bytes);
            var decoded = ControlOperationRootBindings.DecodeCore(
                bytes, trusted, request, manifest, intents, id, owner, descriptor);
            Check(decoded.Directory == id
                      && decoded.RemovalAuthorization == "NOT_GRANTED"
                      && decoded.UninstallCompletion == "NOT_CONFIRMED",
                "synthetic native-format root binding grants no mutation or completion");
            // Rejected by shape: null, empty, 63 characters, and 64 uppercase characters.
            foreach (string? bad in new string?[] { null, "", new string('a', 63),
                                                   new string('A', 64) })
                Throws(() => ControlOperationRootBindings.DecodeCore(
                           bytes, bad, request, manifest, intents, id, owner, descriptor),
                       "missing or invalid separately trusted pin denied " + checks.Count);
            // A pin with valid shape that is not the hash of these bytes.
            Throws(() => ControlOperationRootBindings.DecodeCore(
                       bytes, new string('d', 64), request, manifest, intents, id,
                       owner, descriptor),
                   "wrong separately trusted pin denied");
            foreach (var actual in new[] { id with { Path = id.Path + "-replaced" },
                                           id with { Volume = new string('3', 16) },
                                           id with { FileId = new string('4', 32) } })
                Throws(() => ControlOperationRootBindings.DecodeCore(
                           bytes, trusted, request, manifest, intents, actual,
                           owner, descriptor),
                       "different actual root native tuple denied " + checks.Count);
            // For each named field, the value is replaced and the pin is recomputed from the
            // changed bytes. The pin then matches, so the denial must come from comparing the
            // decoded fields with the expected inputs or fixed values.
            foreach (var field in new[] { "Protocol", "RequestSha256", "TrustManifestSha256",
                                          "IntentsSha256", "PlanSha256", "OwnerSid",
                                          "SecurityDescriptorSha256", "Status",
                                          "RemovalAuthorization", "UninstallCompletion",
                                          "CaptureAuthorization" }) {
                // Parsed again on every pass, so each forgery changes exactly one field of the
                // original.
                var node = JsonNode.Parse(bytes)!.AsObject();
                node[field] = "forged";
                var changed = JsonSerializer.SerializeToUtf8Bytes(node);
                Throws(() => ControlOperationRootBindings.DecodeCore(
                           changed, UninstallPackagePhase.Hash(changed), request,
                           manifest, intents, id, owner, descriptor),
                    "changed binding with self computed pin still fails independent expected context: " + field);
            }
            // Keeps every known field unchanged but adds a boolean property; the decoder must
            // reject the unknown property. These bytes are reused at 268.
            var unknownFlag = JsonNode.Parse(bytes)!.AsObject();
            unknownFlag["NativeVerified"] = true;
            var unknown = JsonSerializer.SerializeToUtf8Bytes(unknownFlag);
            Throws(() => ControlOperationRootBindings.DecodeCore(
                       unknown, UninstallPackagePhase.Hash(unknown), request,
                       manifest, intents, id, owner, descriptor),
                "unknown root verification flag denied");
            // One trailing space changes the bytes but not the JSON meaning. Because the hash is
            // recomputed, only a canonical-encoding check can reject it.
            var noncanonical = bytes.Concat(new byte[] { (byte)' ' }).ToArray();
            Throws(() => ControlOperationRootBindings.DecodeCore(
                       noncanonical, UninstallPackagePhase.Hash(noncanonical), request,
                       manifest, intents, id, owner, descriptor),
                "noncanonical binding denied even with matching local hash");
            Throws(() => ControlOperationRootBindings.DecodeCore(
                       bytes, trusted, request, manifest, intents, id,
                       owner + "-foreign", descriptor),
                "different actual owner denied");
            Throws(() => ControlOperationRootBindings.DecodeCore(
                       bytes, trusted, request, manifest, intents, id, owner,
                       new string('d', 64)),
                "different actual descriptor denied");

            // The binding bytes from above serve as the journal's binding, and the directory is
            // created at the identity's path.
            Directory.CreateDirectory(id.Path);
            try {
                UninstallControlOperation.PrepareCore(id.Path, intents, bytes);
                // A freshly prepared journal reports no outcomes and no interrupted step.
                var observed = UninstallControlOperation.InspectCore(id.Path, intents, bytes);
                Check(observed.RecordedOutcomes == 0 && observed.InterruptedStep == null,
                    "bound root and plan journal is prepared without removal");
                // The null binding is cast to byte[]? so the call matches that parameter type; a
                // bound journal must not be readable as unbound.
                Throws(() => UninstallControlOperation.InspectCore(
                           id.Path, intents, (byte[]?)null),
                    "bound root cannot masquerade as legacy unbound journal");
                var rootPath = Path.Combine(id.Path, "control-root.json");
                File.Delete(rootPath);
                Throws(() => UninstallControlOperation.InspectCore(id.Path, intents, bytes),
                    "missing root binding denied");
                // A valid JSON binding with an extra flag, placed where the real binding belongs.
                File.WriteAllBytes(rootPath, unknown);
                Throws(() => UninstallControlOperation.InspectCore(id.Path, intents, bytes),
                    "changed bound root journal file denied");
                // The correct binding is restored, so the only fault left is the unexpected extra
                // file.
                File.WriteAllBytes(rootPath, bytes);
                File.WriteAllText(Path.Combine(id.Path, "foreign"), "x");
                Throws(() => UninstallControlOperation.InspectCore(id.Path, intents, bytes),
                    "foreign prepared root entry denied");
                File.Delete(Path.Combine(id.Path, "foreign"));
            } finally { Directory.Delete(id.Path, true); }
        });
        if (!OperatingSystem.IsWindows()) {
            // All arguments are null, so each call must refuse the platform before it reads paths
            // or pins. Exceptions other than PlatformNotSupportedException are not caught and stop
            // the run.
            foreach (Action action in (Action[])[
                         () => NativeControlOperationIO.OpenPreparedWindows(null!, null!, null!, null!, null!, null!),
                         () => UninstallControlOperation.PrepareWindows(null!, null!, null!, null!, null!),
                         () => UninstallControlOperation.InspectPreparedWindows(null!, null!, null!, null!, null!, null!),
                         () => UninstallControlOperation.ApplyPreparedWindows(null!, null!, null!, null!, null!, null!)
                     ]) {
                var refused = false;
                try { action(); } catch (PlatformNotSupportedException) { refused = true; }
                Check(refused,
                    "native root-bound entry rejects Linux before paths/pins " + checks.Count);
            }
        }
        // The status labels are fixed strings; only the observations list reflects what actually
        // ran.
        return new {
            distribution = "CONTROL_ROOT_BINDING_COMPONENT_PASS",
            observations = checks,
            runtimeMatrix = "IMPLEMENTED_WINDOWS_NOT_RUN",
            nativeRootCrash = "NOT_IMPLEMENTED",
            independentServerDecision = "NOT_IMPLEMENTED",
            installedDishonestCase = "NOT_RUN"
        };
    }
}
