/*
 * Exercises the identity-recovery decoder and the current-partition check against a checkpoint
 * built by the real uninstall identity operation. Inside the fixture callback it builds an
 * operation directory step by step and inspects it to get the identity phase bytes. It pairs those
 * bytes with a package record whose identity-phase hash is computed from them. It then confirms
 * that decoding reproduces the approved intents, still works after the directory is gone, and
 * rejects each altered input, and a second block runs the current partition check over the
 * inventory. On non-Windows hosts the two native entry points must refuse with
 * PlatformNotSupportedException, and the method returns a status object carrying every passed
 * label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Installer;

internal static class CurrentRecoveredIdentityChecks
{
    /// <summary>
    /// Each passing case appends its label to checks and any failure throws, so a returned object
    /// means every case ran and passed.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // The fixture supplies the approved record, the intents and the data phase bytes, and all
        // identity cases run inside this callback so they share one fixture.
        IdentityIntentChecks.Run(null, (approved, intents, dataPhase) =>
        {
            // A fresh GUID-named directory keeps runs from colliding with each other or with
            // leftovers, and the finally block removes it whatever happens.
            var operationRoot = Path.Combine(Path.GetTempPath(),
                "ralbevia-recovered-identities-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(operationRoot);
            try
            {
                // Follows the producer order: prepare once, then for each planned step create its
                // directory, arm it and write its evidence file.
                UninstallIdentityOperation.PrepareCore(operationRoot, intents, () => { });
                foreach (var step in UninstallIdentityOperation.PlanCore(intents).Steps)
                {
                    var directory = UninstallIdentityOperation.StepDirectory(
                        operationRoot, step.Sequence);
                    Directory.CreateDirectory(directory);
                    UninstallIdentityOperation.ArmExistingCore(
                        operationRoot, intents, step.Sequence, () => { });
                    // Step 1 gets absence evidence and every later step gets outcome evidence, so
                    // the checkpoint mixes both kinds, as the first label says.
                    File.WriteAllBytes(Path.Combine(directory, step.Sequence == 1
                            ? "absence.json"
                            : "outcome.json"),
                        step.Sequence == 1
                            ? UninstallIdentityOperation.AbsenceBytes(intents, step.Sequence)
                            : UninstallIdentityOperation.OutcomeBytes(intents, step.Sequence));
                }
                // InspectCore reads the armed directory, and ExpectedCore turns that inspection
                // into the serialized identity phase bytes that every later case starts from.
                byte[] raw = UninstallIdentityPhase.ExpectedCore(operationRoot, intents,
                    UninstallIdentityOperation.InspectCore(operationRoot, intents, () => { }),
                    () => { });
                var validRecord = JsonSerializer.Deserialize<IdentityPhaseRecord>(raw)!;
                string digest = new('a', 64);
                // Only the binding and the identity-phase hash are tied to the real phase. The
                // other digests reuse one fixed 64-character string and the counts are zero, so
                // the record only links the package phase to raw.
                var packageRecord = new PackagePhaseRecord(
                    "cylavan.uninstall-package-phase.v1", validRecord.BindingSha256,
                    digest, UninstallPackagePhase.Hash(raw), digest, digest, digest, 0, 0,
                    0, 0, 0, "SYNTHETIC_PACKAGE_LINKAGE_ONLY", "NOT_GRANTED",
                    "NOT_CONFIRMED", "NOT_GRANTED");
                var decoded = RecoveredTerminalIdentities.DecodeCore(
                    approved, intents.Binding, dataPhase, raw, packageRecord);
                // Comparing the encodings byte for byte checks that the decoded intents match the
                // approved ones exactly, not just in shape.
                checks.Add(UninstallIdentityIntents.EncodeCore(decoded).AsSpan().SequenceEqual(
                    UninstallIdentityIntents.EncodeCore(intents))
                    ? "actual producer mixed identity checkpoint reconstructs exact approved deterministic intentions; package linkage synthetic"
                    : throw new Exception("actual producer mixed identity checkpoint reconstructs exact approved deterministic intentions; package linkage synthetic"));
                // Deleting the directory before the second decode, and passing a copy of raw,
                // shows that decoding depends only on the bytes and records it is given.
                Directory.Delete(operationRoot, true);
                checks.Add(UninstallIdentityIntents.EncodeCore(RecoveredTerminalIdentities.DecodeCore(
                    approved, intents.Binding, dataPhase, raw.ToArray(), packageRecord)).AsSpan()
                    .SequenceEqual(UninstallIdentityIntents.EncodeCore(intents))
                    ? "copied phase replay needs no original identity operation directory"
                    : throw new Exception("copied phase replay needs no original identity operation directory"));
                // Passes only when the action throws InvalidDataException. A normal return fails
                // the check, and any other exception type escapes uncaught and fails the run.
                void Deny(Action action, string label)
                {
                    try { action(); }
                    catch (InvalidDataException) { checks.Add(label); return; }
                    throw new Exception(label);
                }
                // Each listed field is set to the string forged in a freshly parsed copy, so every
                // case changes exactly one field of otherwise valid JSON.
                foreach (var property in new[] {
                    "Protocol", "BindingSha256", "IntentsSha256", "DataPhaseSha256",
                    "PlanSha256", "StepEvidenceSha256", "Status", "RemovalAuthorization",
                    "UninstallCompletion", "CaptureAuthorization" })
                {
                    var node = JsonNode.Parse(raw)!.AsObject();
                    node[property] = "forged";
                    Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                        dataPhase, JsonSerializer.SerializeToUtf8Bytes(node), packageRecord),
                        "changed identity phase " + property + " denied");
                }
                // Count fields set to int.MaxValue must be rejected rather than accepted as
                // counts.
                foreach (var property in new[] {
                    "SelectedKeys", "SelectedCertificates", "PreservedKeys",
                    "PreservedCertificates", "RecordedOutcomes", "ReconciledAbsences" })
                {
                    var node = JsonNode.Parse(raw)!.AsObject();
                    node[property] = int.MaxValue;
                    Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                        dataPhase, JsonSerializer.SerializeToUtf8Bytes(node), packageRecord),
                        "changed identity phase count " + property + " denied");
                }
                // Swapping the data phase for empty bytes must break the binding between the
                // identity phase and the data phase it was produced with.
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    Array.Empty<byte>(), raw, packageRecord),
                    "different data phase cannot bind original identity phase");
                // Both package-record cases use with to change a single field, so the rejection
                // comes from that field alone.
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    dataPhase, raw, packageRecord with { IdentityPhaseSha256 = digest }),
                    "changed package identity phase link denied");
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    dataPhase, raw, packageRecord with { BindingSha256 = digest }),
                    "foreign package cleanup binding denied");
                // Appending one space byte (32) keeps the JSON parseable but changes its bytes,
                // and this non-canonical copy must be refused.
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    dataPhase, raw.Concat(new byte[] { 32 }).ToArray(), packageRecord),
                    "noncanonical copied phase denied");
                var unknown = JsonNode.Parse(raw)!.AsObject();
                unknown["HiddenAuthority"] = true;
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    dataPhase, JsonSerializer.SerializeToUtf8Bytes(unknown), packageRecord),
                    "unknown copied phase property denied");
                // A zeroed buffer one byte over 1 MiB (1048577 bytes) must be refused, and the
                // label expects the size limit to apply before parsing.
                Deny(() => RecoveredTerminalIdentities.DecodeCore(approved, intents.Binding,
                    dataPhase, new byte[1024 * 1024 + 1], packageRecord),
                    "oversized phase denied before parse");

                // The partition cases take the inventory from the approved record and split it by
                // the intents: keys by descriptor name, certificates by SHA-256 pin.
                var metadata = approved.Identity.Inventory;
                var keys = metadata.Keys.Select(k => k.Key).ToArray();
                var certs = metadata.Certificates.Select(c => c.Certificate).ToArray();
                var preservedKeys = keys.Where(k => intents.PreservedKeys.Contains(k.Descriptor.Name)).ToArray();
                var preservedCerts = certs.Where(c => intents.PreservedCertificates.Contains(c.Sha256)).ToArray();
                // Passing only the preserved items means the selected originals are absent, and
                // the fixture must yield exactly one preserved key and one preserved certificate.
                RecoveredTerminalIdentities.CurrentCore(metadata, intents, preservedKeys, preservedCerts);
                checks.Add(preservedKeys.Length == 1 && preservedCerts.Length == 1
                    ? "complete preserved symbolic tuples accepted with selected keys and certificates absent; no native store proof"
                    : throw new Exception("complete preserved symbolic tuples accepted with selected keys and certificates absent; no native store proof"));
                // Each rejected case changes one argument: selected items present again, preserved
                // items missing, a preserved tuple with one altered field, a duplicate, an intent
                // key with an invented unique name, or an empty preserved key list.
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents, keys, preservedCerts),
                    "selected original key reappearance denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents, preservedKeys, certs),
                    "selected original certificate reappearance denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents,
                    Array.Empty<NativeKeyIdentity>(), preservedCerts), "missing preserved unrelated key denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents, preservedKeys,
                    Array.Empty<NativeCertificateIdentity>()), "missing preserved unrelated certificate denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents,
                    new[] { preservedKeys[0] with { Descriptor = preservedKeys[0].Descriptor with {
                        Algorithm = "ECDSA_P256" } } }, preservedCerts),
                    "same preserved key name with changed tuple denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents, preservedKeys,
                    new[] { preservedCerts[0] with { SimpleName = "replaced" } }),
                    "same preserved certificate pin with changed tuple denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents,
                    new[] { preservedKeys[0], preservedKeys[0] }, preservedCerts),
                    "duplicate current key denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata, intents, preservedKeys,
                    new[] { preservedCerts[0], preservedCerts[0] }), "duplicate current certificate denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata,
                    intents with { Keys = new[] { intents.Keys[0] with { Key = intents.Keys[0].Key with {
                        UniqueName = "invented" } } } }, preservedKeys, preservedCerts),
                    "invented selected original identity tuple denied");
                Deny(() => RecoveredTerminalIdentities.CurrentCore(metadata,
                    intents with { PreservedKeys = Array.Empty<string>() }, preservedKeys,
                    preservedCerts), "incomplete preserved partition denied");
                // With no selected keys or certificates, every inventory item is listed as
                // preserved, with names and pins sorted by ordinal comparison, and the full
                // current sets must pass.
                var zero = intents with {
                    Keys = Array.Empty<IdentityKeyIntent>(),
                    Certificates = Array.Empty<IdentityCertificateIntent>(),
                    PreservedKeys = keys.Select(k => k.Descriptor.Name).Order(StringComparer.Ordinal).ToArray(),
                    PreservedCertificates = certs.Select(c => c.Sha256).Order(StringComparer.Ordinal).ToArray()
                };
                CylaVan.Installer.RecoveredTerminalIdentities.CurrentCore(metadata, zero, keys, certs);
                checks.Add("zero-selection current partition preserves all symbolic identities without mutation");
            }
            finally
            {
                // The directory may already be gone after the copy-replay case, hence the
                // existence check.
                if (Directory.Exists(operationRoot))
                    Directory.Delete(operationRoot, true);
            }
        });
        // These cases run only off Windows, where both entry points must throw
        // PlatformNotSupportedException even with null arguments. On Windows they are skipped.
        if (!OperatingSystem.IsWindows())
        {
            foreach (Action nativeCall in new Action[]
            {
                () => NativeRecoveredIdentityFrame.OpenWindows(null!, null!, null!),
                () => InstallationUninstallCurrentRecoveredIdentities.InspectWindows(null!, null!, null!)
            })
            {
                bool denied = false;
                try { nativeCall(); }
                catch (PlatformNotSupportedException) { denied = true; }
                // Appending checks.Count gives the two labels different text.
                string label = "native identity frame denies Linux before any path or store access " + checks.Count;
                checks.Add(denied ? label : throw new Exception(label));
            }
        }
        // Alongside the status and the passed labels, the evidence fields state what this run did
        // and did not prove.
        return new
        {
            Status = "CURRENT_RECOVERED_IDENTITY_PHASE_AND_PARTITION_COMPONENT_PASS",
            Checks = checks,
            ProducerEvidence = "ACTUAL_P256_PRODUCER_FIXTURE",
            IdentityPartitionEvidence = "ACTUAL_PRODUCER_SYNTHETIC_LOCAL_MARKERS",
            StoreEvidence = "SYMBOLIC_NO_CNG_STORE_PROOF",
            NativeEvidence = "IMPLEMENTED_WINDOWS_NOT_RUN",
            AuthoritativeCleanupAdmission = "NOT_ADMITTED",
            CurrentEnvironmentMutation = "NOT_RUN"
        };
    }
}
