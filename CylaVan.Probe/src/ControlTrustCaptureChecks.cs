/*
 * Self-tests control trust capture end to end and returns a summary object. Inside the uninstall
 * approval harness it builds a roster of trust dependency copies from an uninstall request and
 * each member's signed files, then plans a capture from them. It checks that the plan is
 * deterministic and rejects altered inputs, and validates a flat witness directory that it writes
 * and then mutates. It also verifies copied approvals while the original files are deleted. A
 * second harness checks renewal with a copied issuer key and policy, and every passed check
 * appends its label to a shared list that the result returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class ControlTrustCaptureChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // Records the label only when the condition holds; otherwise it throws an Exception
        // carrying the label, which aborts the whole run.
        void Ok(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only when the action throws one of the four listed exception types; a normal
        // return or any other exception type fails the run with the label.
        void Invalid(Action action, string label)
        {
            try { action(); } catch (Exception exception) when (exception is InvalidDataException or ContractException or System.Text.Json.JsonException or CryptographicException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        UninstallApprovalChecks.Run(false, false, false, true, false, false, false, false, false, false, (request, catalog, profiles, configs, now) =>
        {
            // Both maps use the catalog store's path comparer, so paths that compare equal share
            // one entry; bytes holds file contents and sources holds each file's kind and the
            // scopes that reference it.
            var bytes = new Dictionary<string, byte[]>(InstallationProfileCatalogStore.Paths);
            var sources = new Dictionary<string, (string Kind, SourceScope[] Scopes)>(InstallationProfileCatalogStore.Paths);
            // The request is encoded in memory under a path beside the versions root and is never
            // written to disk; it belongs to no profile scope.
            string requestPath = Path.Combine(Path.GetDirectoryName(request.VersionsRoot)!, "copy-test-request.json");
            bytes.Add(requestPath, InstallationUninstall.Encode(request));
            sources.Add(requestPath, ("UNINSTALL_REQUEST", []));
            // Members and profiles are read by the same index, so profiles[i] must describe
            // request.Members[i].
            for (int i = 0; i < request.Members.Length; i++)
            {
                var member = request.Members[i];
                var scope = profiles[i].Scope;
                var paths = new (string Path, string Kind)[]
                {
                    (member.ReleasePublicKeyPath, "RELEASE_PUBLIC_KEY"), (member.ApprovalPath, "UNINSTALL_APPROVAL"),
                    (member.SignaturePath, "APPROVAL_SIGNATURE"), (member.CleanupManifestPath, "CLEANUP_MANIFEST"),
                    (member.RevocationReceiptPath, "REVOCATION_RECEIPT")
                };
                foreach (var (path, kind) in paths)
                {
                    // The first sighting reads the file and records its kind. A later sighting of
                    // the same path keeps the first kind and appends the scope, so a key shared by
                    // two members becomes one entry with two scopes.
                    if (!bytes.ContainsKey(path))
                    {
                        bytes.Add(path, File.ReadAllBytes(path));
                        sources.Add(path, (kind, [scope]));
                    }
                    else
                    {
                        var existing = sources[path];
                        sources[path] = (existing.Kind, [.. existing.Scopes, scope]);
                    }
                }
            }
            // Each copy's file name is the SHA-256 of kind, newline and path plus ".bin", giving
            // every source a stable flat name; the original records path, length and content hash.
            var copies = sources.Select(pair => new ControlTrustCopy(
                Sha256(System.Text.Encoding.UTF8.GetBytes(pair.Value.Kind + "\n" + pair.Key)) + ".bin",
                new InventoryDataFile(pair.Key, bytes[pair.Key].Length, Sha256(bytes[pair.Key]), "SYNTHETIC_VOLUME_NOT_NATIVE_PROOF", "SYNTHETIC_FILE_ID"),
                pair.Value.Kind, pair.Value.Scopes, "NOT_GRANTED")).ToArray();
            // The pin is the hash of the encoded request bytes, so the plan is bound to this exact
            // request.
            var pin = Sha256(bytes[requestPath]);
            var plan = NativeControlTrustCapture.PlanCore(pin, new('a', 64), copies);
            // Ten entries are expected in total, with the release public key entry carrying two
            // scopes, which shows that the shared key was merged rather than copied twice.
            Ok(plan.Copies.Length is 2 + 6 + 2 && plan.Copies.Single(static c => c.Kind is "RELEASE_PUBLIC_KEY").Scopes.Length is 2, "two-profile trust dependencies merge actual shared public release key without duplication");
            Ok(plan.RemovalAuthorization is "NOT_GRANTED" && plan.UninstallCompletion is "NOT_CONFIRMED" && plan.CaptureAuthorization is "NOT_GRANTED", "captured trust metadata grants no removal completion or capture");
            // PlanCore is given the same copies in reverse order, and both plans must serialize
            // identically.
            Ok(System.Text.Json.JsonSerializer.Serialize(plan) == System.Text.Json.JsonSerializer.Serialize(NativeControlTrustCapture.PlanCore(pin, new('a', 64), copies.Reverse().ToArray())), "trust capture mapping and canonical manifest deterministic");
            // Each variant replaces only the first copy, changing its kind, authorization, name,
            // zero length, a length one byte over 1024 * 1024, or hash; checks.Count makes each
            // label distinct.
            foreach (var bad in new[] { copies[0] with { Kind = "PRIVATE_KEY" }, copies[0] with { RemovalAuthorization = "GRANTED" }, copies[0] with { RelativePath = "foreign" }, copies[0] with { Original = copies[0].Original with { Bytes = 0 } }, copies[0] with { Original = copies[0].Original with { Bytes = checked((long)(1024 * 1024) + 1) } }, copies[0] with { Original = copies[0].Original with { Sha256 = "foreign" } } })
                Invalid(() => NativeControlTrustCapture.PlanCore(pin, new('a', 64), [.. copies.Select((c, i) => i == 0 ? bad : c)]), "invalid trust dependency denied " + checks.Count);
            Invalid(() => NativeControlTrustCapture.PlanCore(new('f', 64), new('a', 64), copies), "foreign original request pin denied");
            Invalid(() => NativeControlTrustCapture.PlanCore(pin, "fake", copies), "invalid control recovery binding denied");
            // Appending the first copy again gives two entries for one source.
            Invalid(() => NativeControlTrustCapture.PlanCore(pin, new('a', 64), [.. copies, copies[0]]), "duplicate source trust input denied");
            string directory = Path.Combine(Path.GetDirectoryName(request.VersionsRoot)!, "trust-witness-test");
            // Resolves an original path to the bytes of its copy in the witness directory; Single
            // throws unless exactly one copy names that original.
            byte[] Copied(string source) => File.ReadAllBytes(Path.Combine(directory, copies.Single(c => c.Original.Path == source).RelativePath));
            Directory.CreateDirectory(directory);
            try
            {
                // Writes each copy under its hashed name plus trust-plan.json, the exact set that
                // NamespaceCore is expected to accept.
                foreach (var copy in copies) File.WriteAllBytes(Path.Combine(directory, copy.RelativePath), bytes[copy.Original.Path]);
                File.WriteAllBytes(Path.Combine(directory, "trust-plan.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(plan));
                NativeControlTrustCapture.NamespaceCore(directory, plan);
                Ok(true, "bounded exact flat namespace accepted as metadata only");
                // Each mutation below is undone before the next check, so every rejection tests
                // one defect against an otherwise valid directory.
                string extra = Path.Combine(directory, "foreign");
                File.WriteAllBytes(extra, []);
                Invalid(() => NativeControlTrustCapture.NamespaceCore(directory, plan), "foreign trust witness file denied");
                File.Delete(extra);
                Directory.CreateDirectory(extra);
                Invalid(() => NativeControlTrustCapture.NamespaceCore(directory, plan), "foreign nested trust directory denied");
                Directory.Delete(extra);
                string missing = Path.Combine(directory, copies[0].RelativePath);
                byte[] witness = File.ReadAllBytes(missing);
                File.Delete(missing);
                Invalid(() => NativeControlTrustCapture.NamespaceCore(directory, plan), "missing trust witness denied");
                File.WriteAllBytes(missing, witness);
                // The symbolic link check runs only off Windows and replaces a witness with a link
                // to trust-plan.json.
                if (!OperatingSystem.IsWindows())
                {
                    File.Delete(missing);
                    File.CreateSymbolicLink(missing, Path.Combine(directory, "trust-plan.json"));
                    Invalid(() => NativeControlTrustCapture.NamespaceCore(directory, plan), "reparse trust witness denied");
                    File.Delete(missing);
                    File.WriteAllBytes(missing, witness);
                }
                for (int i = 0; i < request.Members.Length; i++)
                {
                    var member = request.Members[i];
                    var profile = profiles[i];
                    // A clean valid copy roster must verify signed proofs whose
                    // original paths are actually absent.
                    byte[] copiedReleaseKey = File.ReadAllBytes(profile.IssuerPublicKeyPath);
                    // The issuer key is read from the profile's PEM file and is left in place.
                    using var issuer = ECDsa.Create(); issuer.ImportFromPem(System.Text.Encoding.UTF8.GetString(copiedReleaseKey));
                    string[] member_paths = [member.ReleasePublicKeyPath, member.ApprovalPath, member.SignaturePath,
                        member.CleanupManifestPath, member.RevocationReceiptPath];
                    // Keeps the original bytes so the finally block restores the signed files even
                    // when a check throws.
                    var originals = member_paths.ToDictionary(static p => p, File.ReadAllBytes, InstallationProfileCatalogStore.Paths);
                    try
                    {
                        // With the originals deleted, verification can succeed only by reading
                        // through Copied; the assertion also confirms that none of them
                        // reappeared.
                        foreach (string p in member_paths) File.Delete(p);
                        var verified = CopiedUninstallTrust.VerifyOriginalCore(request, member, profile, configs[i], catalog, issuer, Copied, now);
                        Ok(verified.Sha256 == member.CleanupManifestSha256 && verified.DataDeletionAuthorization == "NOT_GRANTED" && member_paths.All(p => !File.Exists(p)), "actual copied P256 approval release key and revocation verify while original signed files absent " + i);
                        // A changed copied signature cannot authorise the otherwise fresh decision.
                        byte[] sig = Copied(member.SignaturePath);
                        string copiedSig = Path.Combine(directory, copies.Single(c => c.Original.Path == member.SignaturePath).RelativePath);
                        // Sixty-four zero bytes replace the copied signature, and the real
                        // signature is written back after the rejection.
                        File.WriteAllBytes(copiedSig, new byte[64]);
                        Invalid(() => CopiedUninstallTrust.VerifyOriginalCore(request, member, profile, configs[i], catalog, issuer, Copied, now), "changed copied approval signature denied " + i);
                        File.WriteAllBytes(copiedSig, sig);
                        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                        // A freshly generated P-256 key must be refused by ReleaseCore as the
                        // copied release key for this config.
                        Invalid(() => CopiedUninstallTrust.ReleaseCore(other.ExportSubjectPublicKeyInfo(), configs[i]), "foreign copied release key denied " + i);
                        // Moving the clock two hours ahead is expected to make the copied approval
                        // fail as no longer fresh.
                        Invalid(() => CopiedUninstallTrust.VerifyOriginalCore(request, member, profile, configs[i], catalog, issuer, Copied, now.AddHours(2)), "expired copied original approval cannot become fresh authorization " + i);
                    }
                    finally { foreach (var pair in originals) File.WriteAllBytes(pair.Key, pair.Value); }
                }
            }
            finally { Directory.Delete(directory, recursive: true); }
        });
        // The harness passes a verify function that takes a factory returning an issuer key and
        // policy.
        RecoveryRenewalChecks.Run((verify, profile, issuer, policy) =>
        {
            var key = issuer.ExportSubjectPublicKeyInfo();
            var originalIssuer = File.ReadAllBytes(profile.IssuerPublicKeyPath); var originalPolicy = File.ReadAllBytes(profile.PolicyPath);
            try
            {
                // Deleting the original issuer key and policy forces verify to rely on the key and
                // policy returned by the factory.
                File.Delete(profile.IssuerPublicKeyPath); File.Delete(profile.PolicyPath);
                // The key is copied by exporting and re-importing SubjectPublicKeyInfo into a new
                // ECDsa instance.
                var observation = verify(() => { var copied = ECDsa.Create(); copied.ImportSubjectPublicKeyInfo(key, out _); return (copied, policy); });
                Ok(observation.RemovalAuthorization is "NOT_GRANTED" && observation.UninstallCompletion is "NOT_CONFIRMED" && !File.Exists(profile.PolicyPath) && !File.Exists(profile.IssuerPublicKeyPath), "actual fresh renewal verifies historical original proofs using copied issuer policy without original files");
                // A same-length foreign issuer key remains unable to preserve removal proof.
                Invalid(() => verify(() => (ECDsa.Create(ECCurve.NamedCurves.nistP256), policy)), "foreign copied renewal issuer cannot verify policy or roster");
            }
            finally { File.WriteAllBytes(profile.IssuerPublicKeyPath, originalIssuer); File.WriteAllBytes(profile.PolicyPath, originalPolicy); }
        }, null);
        // Off Windows, OpenWindows must throw PlatformNotSupportedException even with null
        // arguments, before it can touch any path.
        if (!OperatingSystem.IsWindows())
        {
            bool unsupported = false;
            try { NativeControlTrustCapture.OpenWindows(null!, null!, null, null!, null, false); }
            catch (PlatformNotSupportedException) { unsupported = true; }
            Ok(unsupported, "private native trust capture rejects Linux before any path or source access");
        }
        // Apart from checks, every field is a fixed string.
        return new { conclusion = "CONTROL_TRUST_CAPTURE_COMPONENT_PASS", checks, actualP256Approval = "ACTUAL_P256_APPROVAL_REVOCATION_AND_FRESH_RENEWAL", originalApprovalRemoved = "ACTUALLY_ABSENT_DURING_PURE_REPLAY", privateNativeCapture = "NOT_RUN", windowsKernelResolutionOrHandleRawModel = "NOT_IMPLEMENTED", boundedVerifiedSinglePassCopy = "NOT_IMPLEMENTED", physicalMachineReset = "NOT_RUN" };
    }
    /// <summary>
    /// Lowercase hex SHA-256 digest, used for copy names, content hashes and the request pin.
    /// </summary>
    internal static string Sha256(byte[] raw) => Convert.ToHexStringLower(SHA256.HashData(raw));
}
