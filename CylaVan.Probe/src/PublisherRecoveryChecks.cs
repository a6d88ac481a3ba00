/*
 * Checks NativePackagePublisherRecovery from inside the callback of PackageIntentChecks.Run. The
 * callback swaps the first current package for a synthetic one whose files are the standard
 * executables, each with a publisher signature. It encodes fresh intentions from it, builds a
 * recovery plan and its canonical bytes, and hands both to an optional consumer. It then checks
 * the plan's shape, hashes, witnesses, withheld grants and byte stability. Corrupted signatures
 * and a package missing a file must be refused, and a planned namespace on disk is tested against
 * foreign, missing and linked entries. Off Windows the native factories must throw
 * PlatformNotSupportedException, and no public constructor may exist.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;

internal static class PublisherRecoveryChecks
{
    internal static object Run(
        Action<byte[], UninstallPackageInventoryObservation>? consume =
            null)
    {
        var checks = new List<string>();
        // The local Require and RequireRefused capture checks, so labels added inside this
        // callback land in the same list returned at the end.
        PackageIntentChecks.Run((raw, uninstallPackages) =>
        {
            InventoryPackageObservation package =
                uninstallPackages.CurrentPackages[0];
            // Sixty-four lowercase hex digits; one invalid case below uses uppercase 'C' so the
            // values differ only by letter case.
            string publisher = new('c', 64);
            // Each executable takes the first file's other fields, a path under the package
            // directory with '/' turned into the platform separator, and an indexed FileId, so the
            // ids differ: "…_0", "…_1" and so on.
            InventoryDataFile[] files =
                UninstallPackageInventory.Executables.Select(
                    (relative, index) => package.Files[0] with
                    {
                        Path = Path.Combine(
                            package.Directory,
                            relative.Replace('/',
                                Path.DirectorySeparatorChar)),
                        FileId = "SYNTHETIC_NO_NATIVE_PROOF_" + index
                    }).ToArray();
            // One signature per synthetic file, each pairing the file's path and hash with the
            // same publisher value and the verified status string.
            InventoryPackageObservation publisherPackage =
                package with
            {
                Files = files,
                Signatures = files.Select(file =>
                    new InventoryPackageSignature(
                        file.Path, file.Sha256, publisher,
                        "NATIVE_WINVERIFYTRUST_PUBLISHER_PIN_VERIFIED"))
                    .ToArray()
            };
            // Only CurrentPackages is replaced; every other field of the observation is kept.
            UninstallPackageInventoryObservation packages =
                uninstallPackages with
            {
                CurrentPackages =
                    new[] { publisherPackage }
            };
            // The binding is reused from the original intentions, so the new encoding differs only
            // in the inputs passed below.
            UninstallCleanupAttemptBinding binding =
                JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(
                    raw)!.Binding;
            byte[] raw2 = UninstallPackageIntents.EncodeCore(
                binding, new string('b', 64), packages,
                publisherPackage.Profiles.Select(profile =>
                    profile.Scope).ToArray());
            PackagePublisherRecoveryPlan plan =
                NativePackagePublisherRecovery.PlanCore(
                    raw2, packages);
            byte[] bytes =
                NativePackagePublisherRecovery.PlanBytes(
                    raw2, packages);
            // The consumer sees the synthetic intentions and observation before any check, so it
            // receives them even if a later check throws.
            consume?.Invoke(raw2, packages);
            // The witnesses' CopyRelativePath values must already be in ordinal order. Ordinal
            // comparison keeps that order the same under every culture.
            Require(plan.Witnesses.Length == 4 &&
                plan.Witnesses.Select(witness =>
                    witness.CopyRelativePath).SequenceEqual(
                    plan.Witnesses.Select(witness =>
                        witness.CopyRelativePath).Order(
                        StringComparer.Ordinal)),
                "all four standard publisher copies " +
                    "deterministically planned");
            // The plan must carry lowercase hex SHA-256 digests of the exact raw2 bytes and of the
            // operation plan built from the same inputs, so any one-byte change in either breaks
            // the match.
            Require(plan.IntentsSha256 ==
                    Convert.ToHexStringLower(
                        SHA256.HashData(raw2)) &&
                plan.OperationPlanSha256 ==
                    Convert.ToHexStringLower(
                        SHA256.HashData(
                            UninstallPackageOperation.PlanBytes(
                                raw2, packages))),
                "recovery plan commits exact intentions and ordered " +
                    "operation");
            // Each witness's Original must be one of the synthetic files built above, with the
            // pinned publisher and the copy-only status string.
            Require(plan.Witnesses.All(witness =>
                files.Contains(witness.Original) &&
                witness.PublisherSha256 == publisher &&
                witness.Status == "PUBLISHER_BYTES_COPY_NOT_ORIGINAL_FILE_ID_OR_REMOVAL_AUTHORIZATION"),
                "original tuples are historical descriptions never " +
                    "copied native identities");
            Require(plan.RemovalAuthorization == "NOT_GRANTED" &&
                plan.UninstallCompletion == "NOT_CONFIRMED" &&
                plan.CaptureAuthorization == "NOT_GRANTED",
                "publisher plan grants no removal completion or capture");
            // A second call over the same inputs must produce exactly the bytes captured earlier.
            Require(bytes.AsSpan().SequenceEqual(
                NativePackagePublisherRecovery.PlanBytes(
                    raw2, packages)),
                "canonical recovery plan has stable exact bytes");

            // Five variants, each corrupting one thing: no signatures, the first signature
            // duplicated, the first file hash changed, the publisher differing only by letter
            // case, and a non-verified status.
            InventoryPackageObservation[] invalid =
            [
                publisherPackage with { Signatures = [] },
                publisherPackage with
                {
                    Signatures = publisherPackage.Signatures
                        .Append(publisherPackage.Signatures[0])
                        .ToArray()
                },
                publisherPackage with
                {
                    Signatures = publisherPackage.Signatures.Select(
                        (signature, index) => index == 0
                            ? signature with
                            { FileSha256 = new string('d', 64) }
                            : signature).ToArray()
                },
                publisherPackage with
                {
                    Signatures = publisherPackage.Signatures.Select(
                        (signature, index) => index == 0
                            ? signature with
                            { PublisherSha256 =
                                new string('C', 64) }
                            : signature).ToArray()
                },
                publisherPackage with
                {
                    Signatures = publisherPackage.Signatures.Select(
                        (signature, index) => index == 0
                            ? signature with
                            { Status = "USER_ASSERTED_VERIFIED" }
                            : signature).ToArray()
                },
            ];
            foreach (InventoryPackageObservation bad in invalid)
            {
                // This overwrites packages, so the check after the loop rebuilds CurrentPackages
                // from publisherPackage instead of relying on this variable.
                packages = uninstallPackages with
                {
                    CurrentPackages =
                        new[] { bad }
                };
                // Intentions are encoded from the bad package itself, so a refusal must come from
                // its signature metadata, not from a mismatch between intentions and observation.
                byte[] badRaw =
                    UninstallPackageIntents.EncodeCore(
                        binding, new string('b', 64), packages,
                        bad.Profiles.Select(profile => profile.Scope)
                            .ToArray());
                // Appending checks.Count makes each of the five labels distinct: with N labels
                // already passed, they end in N through N+4.
                RequireRefused(() =>
                    NativePackagePublisherRecovery.PlanCore(
                        badRaw, packages), "invalid original publisher " +
                            "metadata refused " + checks.Count);
            }
            // raw2 committed the full file set, but this observation drops the first file, so
            // intentions and observation disagree.
            RequireRefused(() =>
                NativePackagePublisherRecovery.PlanCore(raw2,
                    packages with
                    {
                        CurrentPackages =
                            new[] { publisherPackage with
                            {
                                Files = publisherPackage.Files.Skip(1)
                                    .ToArray()
                            } }
                    }),
                "changed original intentions cannot supply recovery " +
                    "copies");

            string root = Path.Combine(
                Path.GetTempPath(),
                "ralbevia-publisher-namespace-" +
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // Directories come first so that the copy files written next have existing
                // parents.
                foreach (string relative in NativePackagePublisherRecovery
                    .DirectoryNamesCore(plan))
                    Directory.CreateDirectory(Path.Combine(root,
                        relative.Replace('/',
                            Path.DirectorySeparatorChar)));
                // The files hold placeholder text, so a pass here shows that the namespace check
                // accepts names and layout without proof of signatures.
                foreach (PackagePublisherWitness witness in
                    plan.Witnesses)
                    File.WriteAllText(Path.Combine(root,
                        witness.CopyRelativePath.Replace('/',
                            Path.DirectorySeparatorChar)),
                        "synthetic namespace only, not a signed " +
                            "executable");
                File.WriteAllBytes(Path.Combine(
                    root, "publisher-plan.json"), bytes);
                // This throws on refusal, so reaching the next line is the pass.
                NativePackagePublisherRecovery.RequireNamespaceCore(
                    root, plan);
                checks.Add(
                    "exact recovery namespace accepts names only " +
                        "without signature proof");
                // Each negative case adds one deviation and then undoes it, so the next case
                // starts from the accepted layout.
                File.WriteAllText(Path.Combine(root,
                    "foreign"), "x");
                RequireRefused(() =>
                    NativePackagePublisherRecovery.RequireNamespaceCore(
                        root, plan), "foreign recovery file refused");
                File.Delete(Path.Combine(root, "foreign"));
                Directory.CreateDirectory(Path.Combine(root,
                    "foreign"));
                RequireRefused(() =>
                    NativePackagePublisherRecovery.RequireNamespaceCore(
                        root, plan),
                    "foreign recovery directory refused");
                Directory.Delete(Path.Combine(root, "foreign"));
                string path = Path.Combine(root,
                    plan.Witnesses[0].CopyRelativePath.Replace('/',
                        Path.DirectorySeparatorChar));
                File.Delete(path);
                RequireRefused(() =>
                    NativePackagePublisherRecovery.RequireNamespaceCore(
                        root, plan),
                    "missing publisher copy refused");
                File.WriteAllText(path,
                    "synthetic namespace only");
                // The first copy is moved outside the root and replaced by a symbolic link to it.
                // It is then moved back, so the recursive delete in finally removes a regular file
                // and nothing is left outside the root.
                if (!OperatingSystem.IsWindows())
                {
                    string outside = Path.Combine(Path.GetTempPath(),
                        "ralbevia-publisher-link-target-" +
                        Guid.NewGuid().ToString("N"));
                    File.Move(path, outside);
                    File.CreateSymbolicLink(path, outside);
                    RequireRefused(() =>
                        NativePackagePublisherRecovery.RequireNamespaceCore(
                            root, plan),
                        "reparse recovery copy refused");
                    File.Delete(path);
                    File.Move(outside, path);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        });
        if (!OperatingSystem.IsWindows())
        {
            // Both factories are called with null arguments. Only PlatformNotSupportedException
            // counts, so any other exception, such as one about a null argument, escapes and fails
            // the run.
            foreach (bool ensure in new[] { false, true })
            {
                bool refused = false;
                try
                {
                    using var _ = ensure
                        ? NativePackagePublisherRecovery.EnsureWindows(
                            null!, null!, null!, null!, null!, null!)
                        : NativePackagePublisherRecovery.OpenWindows(
                            null!, null!, null!, null!, null!);
                }
                catch (PlatformNotSupportedException)
                {
                    refused = true;
                }
                Require(refused, "actual recovery factory rejects Linux " +
                    "before context and paths " + ensure);
            }
        }
        // GetConstructors with no binding flags returns only public instance constructors; zero of
        // them passes.
        Require(typeof(NativePackagePublisherRecovery)
            .GetConstructors().Length == 0,
            "native publisher recovery exposes no public DTO constructor");
        return new
        {
            Result = "PUBLISHER_RECOVERY_COMPONENT_PASS",
            Checks = checks,
            NativePublisherProofRun = "NOT_RUN",
            AtomicWritesRun = "NOT_RUN",
            DirectoryFenceRun = "NOT_RUN",
            RemovalStillBlockedRun = "NOT_RUN"
        };

        void Require(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        // Only InvalidDataException counts as a refusal. Other exceptions propagate, and a call
        // that returns normally throws with the label.
        void RequireRefused(Action action, string label)
        {
            bool refused = false;
            try { action(); }
            catch (InvalidDataException) { refused = true; }
            if (!refused) throw new Exception(label);
            checks.Add(label);
        }
    }
}
