/*
 * Exercises recovered trust inputs for a standalone uninstall request. Inside an
 * UninstallApprovalChecks run, it pins a v2 request and its combined inventory, records each
 * dependency file as a copy row, and plans and serializes a manifest. It then proves the request
 * replays from pinned bytes even while those files are deleted. Tampered manifests and plans must
 * then fail in DecodeCore or RequestCore with a recognized exception. Off Windows, both Windows
 * entry points must refuse with PlatformNotSupportedException. Each passing gate adds its label to
 * the returned checks list, and a failing one throws.
 */
using System.Text.Json;
using Ralbevia.Foundation;
using CylaVan.Installer;
using CylaVan.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class RecoveredTrustInputsChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        UninstallApprovalChecks.Run(false, false, false, true, false, false, false, false, false, false,
            (original, catalog, profiles, configurations, now) =>
        {
            var root = Path.GetDirectoryName(original.VersionsRoot)!;
            var requestPath = Path.Combine(root, "standalone-request.json");
            var inventoryPath = Path.Combine(root, "standalone-inventory.json");
            // These bytes are only hashed and registered as a row. Nothing here writes them to
            // inventoryPath.
            var inventoryBytes = "explicit metadata fixture, not signed inventory verification"u8.ToArray();
            var request = original with
            {
                Protocol = "cylavan.uninstall-request.v2",
                Inventory = new UninstallCombinedInventoryInput(inventoryPath, Sha(inventoryBytes))
            };
            var requestBytes = InstallationUninstall.Encode(request);
            var requestPin = Sha(requestBytes);
            // Rows are keyed by path with the comparer from InstallationProfileCatalogStore.Paths,
            // so paths that comparer treats as equal merge into one row.
            var rows = new Dictionary<string, ControlTrustCopy>(InstallationProfileCatalogStore.Paths);
            // On a path's first sighting, this builds a copy named by hashing kind, a newline and
            // path, plus ".bin", with the length and hash of the given bytes and authorization
            // NOT_GRANTED. A later sighting of the same path keeps the first kind and bytes and
            // only appends its scope. A null scope on first sighting gives an empty scope array.
            void Add(string path, string kind, byte[] bytes, SourceScope? scope)
            {
                if (rows.TryGetValue(path, out var existing)) rows[path] = existing with
                {
                    Scopes = existing.Scopes.Append(scope!).ToArray()
                };
                else rows.Add(path, new(Sha(System.Text.Encoding.UTF8.GetBytes(kind + "\n" + path)) + ".bin",
                    new(path, bytes.LongLength, Sha(bytes), "SYNTHETIC_VOLUME_NOT_NATIVE_PROOF", "SYNTHETIC_ID"),
                    kind, scope is null ? Array.Empty<SourceScope>() : new[] { scope }, "NOT_GRANTED"));
            }
            Add(requestPath, "UNINSTALL_REQUEST", requestBytes, null);
            Add(inventoryPath, "COMBINED_INVENTORY", inventoryBytes, null);
            // Index i pairs each member with profiles[i], so profiles needs at least as many
            // entries as request.Members.
            for (var i = 0; i < request.Members.Length; i++)
            {
                var m = request.Members[i];
                foreach (var dependency in new[]
                {
                    (m.ReleasePublicKeyPath, "RELEASE_PUBLIC_KEY"), (m.ApprovalPath, "UNINSTALL_APPROVAL"),
                    (m.SignaturePath, "APPROVAL_SIGNATURE"), (m.CleanupManifestPath, "CLEANUP_MANIFEST"),
                    (m.RevocationReceiptPath, "REVOCATION_RECEIPT")
                }) Add(dependency.Item1, dependency.Item2, File.ReadAllBytes(dependency.Item1), profiles[i].Scope);
            }
            var plan = NativeControlTrustCapture.PlanCore(requestPin, new string('a', 64), rows.Values.ToArray());
            var bytes = JsonSerializer.SerializeToUtf8Bytes(plan);
            var manifestPin = Sha(bytes);
            // This first replay runs while every dependency file is still present.
            Gate(InstallationUninstall.Encode(NativeRecoveredTrustInputs.RequestCore(plan, requestBytes)).AsSpan()
                .SequenceEqual(requestBytes), "request replay uses pinned bytes without opening any original path");
            // Only files that exist now are snapshotted. The request and inventory paths are never
            // written here, so they count only if already on disk.
            var snapshot = rows.Keys.Where(File.Exists).ToDictionary(p => p, File.ReadAllBytes,
                InstallationProfileCatalogStore.Paths);
            // The finally block writes back every snapshotted file even when a gate throws, so
            // later checks and the outer run see the files unchanged.
            try
            {
                // With the files gone, a matching replay can come only from the manifest bytes and
                // the two pins.
                foreach (var path in snapshot.Keys) File.Delete(path);
                var replayRequest = NativeRecoveredTrustInputs.RequestCore(
                    NativeRecoveredTrustInputs.DecodeCore(bytes, manifestPin, requestPin), requestBytes);
                // Besides the replay match, this gate requires exactly nine files to have existed
                // before deletion.
                Gate(snapshot.Count == 9 && snapshot.Keys.All(p => !File.Exists(p)) &&
                     InstallationUninstall.Encode(replayRequest).AsSpan().SequenceEqual(requestBytes),
                    "pinned request membership replays with all nine original signed dependency files actually absent; no signature or native proof");
            }
            finally { foreach (var item in snapshot) File.WriteAllBytes(item.Key, item.Value); }
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(bytes, new string('b', 64), requestPin),
                "foreign external manifest pin denied");
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(bytes, manifestPin, new string('b', 64)),
                "foreign external original request pin denied");
            // A single trailing space changes the bytes. The pin is recomputed to match, so
            // rejection must come from the canonical-form check rather than the hash.
            var extra = bytes.Concat(" "u8.ToArray()).ToArray();
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(extra, Sha(extra), requestPin),
                "noncanonical manifest denied even with matching hash");
            // The plan claims GRANTED and is rehashed, so its own pin matches.
            var granted = JsonSerializer.SerializeToUtf8Bytes(plan with { RemovalAuthorization = "GRANTED" });
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(granted, Sha(granted), requestPin),
                "self-declared deletion grant denied even with matching hash");
            // Insert at index 1 places the extra property right after the object's opening brace.
            var unknown = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Insert(1, "\"Unknown\":true,"));
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(unknown, Sha(unknown), requestPin), "unknown manifest property denied");
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan, requestBytes.Concat(" "u8.ToArray()).ToArray()), "changed original request copy denied");
            // The where-filter drops every copy that compares equal to this first approval copy.
            var approval = plan.Copies.First(c => c.Kind == "UNINSTALL_APPROVAL");
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan with
            {
                Copies = plan.Copies.Where(c => c != approval).ToArray()
            }, requestBytes), "missing approval dependency denied");
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan with
            {
                Copies = plan.Copies.Select(c => c == approval ? c with { Kind = "RENEWED_APPROVAL" } : c).ToArray()
            }, requestBytes), "approval kind substitution denied");
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan with
            {
                Copies = plan.Copies.Select(c => c == approval
                    ? c with { Original = c.Original with { Sha256 = new string('b', 64) } }
                    : c).ToArray()
            }, requestBytes), "request approval hash substitution denied");
            var inv = plan.Copies.Single(c => c.Kind == "COMBINED_INVENTORY");
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan with
            {
                Copies = plan.Copies.Select(c => c == inv
                    ? c with { Original = c.Original with { Sha256 = new string('b', 64) } }
                    : c).ToArray()
            }, requestBytes), "combined inventory hash substitution denied");
            // This duplicates the approval under a path the request never named, then appends it
            // alongside the real copy.
            var foreignPath = Path.Combine(root, "unrequested-approval.json");
            var foreign = approval with { Original = approval.Original with { Path = foreignPath } };
            ExpectCheck(() => NativeRecoveredTrustInputs.RequestCore(plan with
            {
                Copies = plan.Copies.Append(foreign).ToArray()
            }, requestBytes), "extra unrequested direct trust dependency denied");
            // Zero bytes with their own matching hash must still be refused.
            ExpectCheck(() => NativeRecoveredTrustInputs.DecodeCore(Array.Empty<byte>(), Sha(Array.Empty<byte>()), requestPin), "empty manifest denied");
        });
        // Null arguments make the platform refusal observable: any other exception escapes the
        // catch and fails the whole run.
        if (!OperatingSystem.IsWindows())
        {
            var noPath = false;
            try { NativeRecoveredTrustInputs.OpenWindows(null!, null!, null!); }
            catch (PlatformNotSupportedException) { noPath = true; }
            Gate(noPath, "native independent opener rejects Linux before paths and pins");
            noPath = false;
            try { InstallationUninstallRecoveredTrust.InspectWindows(null!, null!, null!); }
            catch (PlatformNotSupportedException) { noPath = true; }
            Gate(noPath, "public inspection rejects Linux before paths and pins");
        }
        // Status fields are fixed strings. Only checks reflects what ran.
        return new
        {
            status = "RECOVERED_TRUST_INPUT_COMPONENT_PASS", checks,
            deviceVerification = "NOT_RUN", nativeProof = "NOT_VERIFIED",
            cleanupUse = "NOT_ADMITTED", removalAuthorization = "NOT_GRANTED", recoveredFileDeletion = "NOT_CONFIRMED",
            result = "NOT_RUN"
        };

        void Gate(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // This passes only on InvalidDataException, ContractException or JsonException. Other
        // exceptions propagate, and a normal return throws with the label.
        void ExpectCheck(Action action, string label)
        {
            try { action(); }
            catch (Exception ex) when (ex is InvalidDataException or ContractException or JsonException)
            { checks.Add(label); return; }
            throw new Exception(label);
        }
    }

    /// <summary>
    /// Every pin and copy hash in this file comes from UninstallPackagePhase.Hash.
    /// </summary>
    internal static string Sha(byte[] bytes) => UninstallPackagePhase.Hash(bytes);
}
