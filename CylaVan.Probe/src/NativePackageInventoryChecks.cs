/*
 * Runs a self-check suite over uninstall package planning, directory ACL plans and ZIP inventory
 * inspection, and returns the labels of every check that passed together with a fixed status
 * object. It first builds synthetic profile, configuration and installed-member records under a
 * temp root that is never created, checks that UninstallPackageInventory.Plan accepts the matching
 * set, and checks that it refuses each single-field mismatch. It then exercises DirectoryAcl
 * against rules from UserPrivateDirectory. Finally it writes a real ZIP to a scratch directory and
 * drives PackageStager.InspectInventory through an exclusively held file stream, checking cursor
 * and ownership after each outcome. The first failed check throws and ends the run, and the
 * scratch directory is removed in a finally block.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class NativePackageInventoryChecks
{
    /// <summary>
    /// Checks run in order and share the checks list, so a thrown failure leaves only the labels
    /// recorded before it.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // Records the label only on success; a false condition throws a plain Exception carrying
        // the label, which aborts the whole run.
        void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only when the action throws InvalidDataException or ContractException. If the
        // action returns normally, that counts as a failure and throws with the label. Any other
        // exception type is not caught and escapes the run unchanged.
        void Require(Action action, string label)
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is InvalidDataException or ContractException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }
        // This root is only used to build path strings and is never created, which lets the later
        // check prove that planning touched no directories.
        var root = Path.Combine(Path.GetTempPath(),
            "ralbevia-package-plan-" + Guid.NewGuid().ToString("N"));
        var versions = Path.Combine(root, "versions");
        // One SID string serves as owner for both the draft and its member, so ownership checks
        // see a consistent principal.
        var owner = "S-1-5-21-101-102-103-1001";
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(),
            Guid.NewGuid(), Guid.NewGuid());
        // Each 64-character pin in this setup repeats a different hex character, so a value taken
        // from the wrong record cannot pass an equality check by accident.
        var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope,
            Path.Combine(root, "p1/policy.json"),
            Path.Combine(root, "p1/issuer.pem"), new string('d', 64),
            "device.test", "https://ralbevia.example/v1/ingest/batches");
        // The package pin and the publisher pin are kept distinct, so the plan check can tell
        // which one was copied where.
        var packagePin = new string('a', 64);
        var publisherPin = new string('b', 64);
        var member = new InstalledCollectorContext(
            Path.Combine(root, "p1/profile.json"),
            Path.Combine(root, "p1/version.sqlite"), versions,
            Path.Combine(root, "archives/package.zip"), owner, publisherPin,
            Path.Combine(root, "p1/config.sqlite"));
        // The current directory is exactly the versions root joined with the package pin, which is
        // the shape the foreign-directory case below breaks.
        var state = new ProfileVersion("cylavan.profile-version.v1", scope,
            profile.PolicyPath, packagePin, "1.1.0", 11,
            Path.Combine(versions, packagePin));
        // The context carries its own policy pin of 'c' characters and repeats the package pin.
        // The plan's profile PolicySha256 is compared against this value, not against the
        // profile's 'd' string.
        var context = new UpdateContext(scope.TenantId, scope.ProjectId,
            scope.CampaignId, scope.SourceId, new string('c', 64), packagePin,
            new Version(1, 1, 0), 11, "lab", "memory-only-release-key", null);
        var config = new ProfileUpdateConfiguration(
            "cylavan.update-configuration.v1", state,
            Path.Combine(root, "p1/acceptance.sqlite"), new string('e', 64),
            context, "CONFIGURED_CAPTURE_PAUSED");
        var draft = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1",
            Guid.NewGuid(), Guid.NewGuid(), versions, owner, new string('f', 64),
            new[] { member });
        // This baseline is one profile, one config and one member, and every refusal case below
        // changes exactly one part of it.
        var plan = UninstallPackageInventory.Plan(draft,
            new[] { profile }, new[] { config });
        Check(plan.Length == 1 && plan[0].PackageSha256 == packagePin &&
            plan[0].Directory == state.Directory &&
            plan[0].PublisherSha256 == publisherPin,
            "pure current config plan preserves exact package path and independent publisher pin");
        Check(plan[0].Profiles.Single().Scope == scope &&
            plan[0].Profiles.Single().PolicySha256 == context.PolicySha256,
            "pure package association retains full source scope and P1 pin");
        // Passes only if Plan had no side effect on disk under root.
        Check(!Directory.Exists(root),
            "pure package association creates no directories or gates");
        Require(() => UninstallPackageInventory.Plan(draft,
            Array.Empty<CollectorProfile>(),
            Array.Empty<ProfileUpdateConfiguration>()),
            "missing profile/config members denied");
        // Moves only the current directory while the package hash stays the same, so the
        // versions-root-plus-hash rule alone must cause the refusal.
        Require(() => UninstallPackageInventory.Plan(draft, new[] { profile },
            new[] { config with { Current = state with {
                    Directory = Path.Combine(root, "foreign") } } }),
            "current directory must be exactly versions root plus package hash");
        Require(() => UninstallPackageInventory.Plan(draft, new[] { profile },
            new[] { config with { Context = context with {
                    CurrentPackageSha256 = new string('9', 64) } } }),
            "current context package pin mismatch denied");
        Require(() => UninstallPackageInventory.Plan(draft, new[] { profile },
            new[] { config with { Context = context with { TenantId = Guid.NewGuid() } } }),
            "foreign tenant current context denied");
        Require(() => UninstallPackageInventory.Plan(draft,
            new[] { profile with { Scope = scope with { SourceId = Guid.NewGuid() } } },
            new[] { config }),
            "foreign source profile association denied");
        // Each candidate archive path points at something the package must not overlap: the
        // policy, the issuer key, the journal and its WAL, a lock file, the config database, the
        // versions root itself, a file inside the installed tree, or a file under the source data
        // directory. The label ends with the file name, so a failure names the alias.
        foreach (var alias in new[] { profile.PolicyPath,
            profile.IssuerPublicKeyPath, config.JournalPath,
            config.JournalPath + "-wal", profile.PolicyPath + ".use.lock",
            member.ConfigurationPath, versions, Path.Combine(state.Directory,
                "archive.zip"), Path.Combine(
                UserStorage.SourceDirectoryFor(scope), "source-data.zip") })
            Require(() => UninstallPackageInventory.Plan(draft with { Members = new[] {
                member with { PackagePath = alias } } }, new[] { profile }, new[] { config }),
                "archive cannot alias control or installed tree: " + Path.GetFileName(alias));
        // The versions root is redirected onto the source data directory in the draft, the member
        // and the current state together, so overlap is the only inconsistency left.
        var sourceRoot = UserStorage.SourceDirectoryFor(scope);
        Require(() => UninstallPackageInventory.Plan(
            draft with { VersionsRoot = sourceRoot, Members = new[] {
                member with { VersionsRoot = sourceRoot } } },
            new[] { profile }, new[] { config with { Current = state with {
                Directory = Path.Combine(sourceRoot, packagePin) } } }),
            "versions root cannot overlap actual source data root");
        // A second source scope shares the same package pin and archive path but has its own
        // profile, state and config paths, giving two profiles on one installed package.
        var otherScope = scope with { SourceId = Guid.NewGuid() };
        var secondProfile = profile with { Scope = otherScope,
            PolicyPath = Path.Combine(root, "p2/policy.json") };
        var secondMember = member with {
            ProfilePath = Path.Combine(root, "p2/profile.json"),
            StatePath = Path.Combine(root, "p2/version.sqlite"),
            ConfigurationPath = Path.Combine(root, "p2/config.sqlite") };
        var secondState = state with { Scope = otherScope,
            PolicyPath = secondProfile.PolicyPath };
        var secondConfig = config with { Current = secondState,
            Context = context with { SourceId = otherScope.SourceId },
            JournalPath = Path.Combine(root, "p2/acceptance.sqlite") };
        // Both members keep the original PackagePath, so a single plan entry with one archive path
        // and two profiles is expected.
        var multi = draft with { Members = new[] { member, secondMember } };
        var sharedPlan = UninstallPackageInventory.Plan(multi,
            new[] { profile, secondProfile }, new[] { config, secondConfig });
        Check(sharedPlan.Length == 1 &&
            sharedPlan[0].Profiles.Length == 2 &&
            sharedPlan[0].ArchivePaths.Length == 1,
            "shared current package and archive retain both profiles without duplicate file inventory");
        Check(sharedPlan[0].Profiles.Select(p => p.Scope).ToHashSet()
            .SetEquals(new[] { scope, otherScope }),
            "shared package does not collapse different source scopes");
        // Only the archive path differs from the shared case, so the single entry must list two
        // archive paths.
        var copy = secondMember with { PackagePath = Path.Combine(root, "archives/copy.zip") };
        Check(UninstallPackageInventory.Plan(draft with { Members = new[] {
            member, copy } }, new[] { profile, secondProfile },
            new[] { config, secondConfig })[0].ArchivePaths.Length == 2,
            "separate current ZIP copies remain distinct native input locations");
        // Both members still resolve to the same current directory, but one declares a '6'
        // publisher pin, which must be refused.
        Require(() => UninstallPackageInventory.Plan(draft with { Members = new[] {
                member, secondMember with { PublisherSha256 = new string('6', 64) } } },
            new[] { profile, secondProfile }, new[] { config, secondConfig }),
            "shared current directory cannot have inconsistent publisher pins");
        // The second profile moves to another package hash, and its directory and context pin are
        // updated to match. Only the shared archive path connects it to the first.
        var otherPin = new string('7', 64);
        var otherState = secondState with { PackageSha256 = otherPin,
            Directory = Path.Combine(versions, otherPin) };
        var otherConfig = secondConfig with { Current = otherState,
            Context = secondConfig.Context with { CurrentPackageSha256 = otherPin } };
        Require(() => UninstallPackageInventory.Plan(multi, new[] { profile, secondProfile },
            new[] { config, otherConfig }),
            "one archive location cannot represent different current package hashes");
        // With separate archive paths, the two hashes must produce two plan entries.
        Check(UninstallPackageInventory.Plan(draft with { Members = new[] {
            member, copy } }, new[] { profile, secondProfile },
            new[] { config, otherConfig }).Length == 2,
            "distinct current versions retain separate archive and tree associations");
        // Profiles keep their order while configs are swapped; the plan must refuse this rather
        // than attach each config to the other scope.
        Require(() => UninstallPackageInventory.Plan(multi, new[] { profile, secondProfile },
            new[] { secondConfig, config }),
            "reordered configs cannot bind foreign profile scopes");
        // DirectoryAcl returns nothing that is used here, so reaching the following Check(true)
        // means no exception was thrown.
        var rules = UserPrivateDirectory.RulesFor(owner);
        UninstallPackageInventory.DirectoryAcl(owner, owner, true, rules);
        Check(true,
            "closed explicit directory ACL plan accepted without native ownership claim");
        // The same rules, each marked as inherited, must still be accepted.
        var inherited = rules.Select(r => r with { Inherited = true }).ToArray();
        UninstallPackageInventory.DirectoryAcl(owner, owner, true, inherited);
        Check(true,
            "published descendant inherited private ACL plan accepted without weakening protected root consumer");
        // The second argument is the actual owner; a different SID there must be refused.
        Require(() => UninstallPackageInventory.DirectoryAcl(owner,
            "S-1-5-18", true, rules), "foreign directory owner denied");
        Require(() => UninstallPackageInventory.DirectoryAcl(owner, owner, false, rules),
            "noncanonical directory ACL denied");
        Require(() => UninstallPackageInventory.DirectoryAcl(owner, owner, true,
            Array.Empty<CollectorDirectoryAclRule>()), "empty directory ACL denied");
        // These refusal cases treat rules[0] as the owner's entry, so dropping it leaves a plan
        // without the owner.
        Require(() => UninstallPackageInventory.DirectoryAcl(owner, owner, true,
            rules.Skip(1).ToArray()), "directory ACL missing actual owner denied");
        Require(() => UninstallPackageInventory.DirectoryAcl(owner, owner, true,
            new[] { rules[0], rules[0] }), "duplicate directory principals denied");
        // Each variant changes one field of the owner entry: principal, rights, allow/deny,
        // inheritance or propagation. The serialized rule goes into the label, so a failure shows
        // which variant passed.
        foreach (var changed in new[] { rules[0] with { Sid = "S-1-1-0" },
            rules[0] with { Rights = (int)FileSystemRights.ReadData },
            rules[0] with { Allow = false },
            rules[0] with { Inheritance = (int)InheritanceFlags.ContainerInherit },
            rules[0] with { Propagation = (int)PropagationFlags.NoPropagateInherit } })
            Require(() => UninstallPackageInventory.DirectoryAcl(owner, owner, true,
                new[] { changed }),
                "changed owner ACE shape denied: " + JsonSerializer.Serialize(changed));
        // Reflection over public and non-public instance constructors checks that every one is
        // private.
        Check(typeof(NativeUninstallPackageInventory).GetConstructors(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(c => c.IsPrivate),
            "native package holder cannot be constructed from caller DTOs or verified flags");
        // Unlike root, this directory is really created and is deleted recursively in the finally
        // block.
        var scratch = Path.Combine(Path.GetTempPath(),
            "ralbevia-package-stream-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            // Every entry gets the same bytes, so every entry shares one length and one hash in
            // the manifest.
            var bytes = "SYNTHETIC EXE NEVER EXECUTED"u8.ToArray();
            // The five-file count checked later equals the Executables names plus this one config
            // entry.
            var names = UninstallPackageInventory.Executables.Append("UI/settings.json").ToArray();
            byte[] archive;
            using (var zipStream = new MemoryStream())
            {
                // leaveOpen keeps zipStream usable after the archive is disposed. Disposing the
                // ZipArchive writes the central directory, so ToArray must run after this block
                // ends.
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (var name in names)
                        using (var stream = zip.CreateEntry(name).Open()) stream.Write(bytes);
                    // The manifest lists path, byte length and lowercase SHA-256 for each file but
                    // does not list itself.
                    using var inventory = zip.CreateEntry("inventory.json").Open();
                    inventory.Write(JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        protocol = "cylavan.package.v1",
                        files = names.Select(path => new { path, bytes = bytes.Length,
                            sha256 = Hash(bytes) })
                    }));
                }
                archive = zipStream.ToArray();
            }
            var current = Path.Combine(scratch, "current.zip");
            File.WriteAllBytes(current, archive);
            // FileShare.None holds the file exclusively. The nonzero starting position lets the
            // checks detect whether inspection restores the caller's cursor.
            using var file = new FileStream(current, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            file.Position = 5;
            // The pin is the SHA-256 of the whole archive byte array, the same bytes just written
            // to disk.
            var actual = PackageStager.InspectInventory(file, Hash(archive),
                CancellationToken.None);
            // The stream overload and the byte-array overload must yield identical file lists.
            Check(actual.SequenceEqual(
                PackageStager.InspectInventory(archive, Hash(archive))),
                "actual exclusive held ZIP stream derives same exact inventory as byte parser");
            Check(file.Position == 5 && file.CanRead && file.CanWrite,
                "successful stream inspection preserves caller cursor and ownership");
            // Passing means no exception; the result value is not otherwise used.
            UninstallPackageInventory.RequireExecutables(actual);
            Check(actual.Count == 5,
                "four required executable names and config derived from actual ZIP without native trust assertion");
            // Dropping Executables[0] removes one required name, which must be refused.
            Require(() => UninstallPackageInventory.RequireExecutables(
                actual.Where(f => f.Path != UninstallPackageInventory.Executables[0])
                    .ToArray()), "missing required executable cannot become native package inventory");
            Require(() => PackageStager.InspectInventory(file, new string('8', 64),
                CancellationToken.None), "wrong independent archive pin denied by actual held ZIP parser");
            Check(file.Position == 5 && file.CanRead,
                "archive pin refusal restores caller cursor without disposing stream");
            // A token that is already cancelled must raise OperationCanceledException; any other
            // exception escapes and fails the run.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var cancellationRaised = false;
            try
            {
                PackageStager.InspectInventory(file, Hash(archive), cancelled.Token);
            }
            catch (OperationCanceledException)
            {
                cancellationRaised = true;
            }
            Check(cancellationRaised && file.Position == 5 && file.CanRead,
                "actual cancellation restores caller cursor and retains stream ownership");
            // Writing zero over the first byte alters the ZIP's leading signature, so the file
            // bytes no longer match the archive. The cursor is then set to 7 so restoration to
            // this new value can be seen.
            file.Position = 0; file.WriteByte(0); file.Position = 7;
            Require(() => PackageStager.InspectInventory(file, Hash(archive),
                CancellationToken.None), "actual changed ZIP header refused");
            Check(file.Position == 7 && file.CanWrite,
                "malformed ZIP refusal restores caller cursor and leaves file open");
            // Expects the version root plus one directory per distinct module folder, five in all,
            // each inside the root.
            var directories = UninstallPackageInventory.Directories(
                Path.Combine(scratch, "version"), actual);
            Check(directories.Length == 5 &&
                directories.Contains(Path.Combine(scratch, "version")) &&
                directories.All(p => UninstallPackageInventory.Inside(p, Path.Combine(scratch, "version"))),
                "bounded directory plan includes all four modules and root without external ancestors");
            // A relative path climbing out through ".." must be refused before any directory is
            // planned.
            Require(() => UninstallPackageInventory.Directories(
                Path.Combine(scratch, "version"), new[] {
                    actual[0] with { Path = "../outside/file" } }),
                "directory planning cannot escape installed root");
            Require(() => UninstallPackageInventory.Directories(
                Path.Combine(scratch, "version"), Array.Empty<PackageInventoryFile>()),
                "empty package directory plan denied");
            // Opened write-only, so InspectInventory must refuse it, and the CanWrite check shows
            // the stream was not disposed.
            using (var writeOnly = new FileStream(Path.Combine(scratch, "write-only"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                Require(() => PackageStager.InspectInventory(writeOnly, Hash(archive),
                    CancellationToken.None), "unreadable stream denied before reading metadata");
                Check(writeOnly.CanWrite, "unreadable stream refusal does not dispose caller file");
            }
            // DeflateStream cannot seek. An underlying position of 0 afterwards shows that no
            // bytes were pulled from the source.
            using (var source = new MemoryStream(archive))
            using (var unseekable = new DeflateStream(source, CompressionMode.Decompress,
                leaveOpen: true))
            {
                Require(() => PackageStager.InspectInventory(unseekable, Hash(archive),
                    CancellationToken.None), "nonseekable stream denied before metadata reads");
                Check(source.Position == 0 && source.CanRead,
                    "nonseekable refusal leaves underlying source untouched");
            }
            // Runs only off Windows. 1073741825 is 1073741824 (one GiB) plus one byte, and
            // SetLength grows the file without writing content, so the size limit must trip before
            // any read.
            if (!OperatingSystem.IsWindows())
            {
                using var sparse = new FileStream(Path.Combine(scratch, "sparse.zip"),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                sparse.SetLength(1073741825L);
                sparse.Position = 11;
                Require(() => PackageStager.InspectInventory(sparse, Hash(archive),
                    CancellationToken.None), "actual sparse ZIP exceeding one GiB denied before content read");
                Check(sparse.Position == 11 &&
                    sparse.Length == 1073741825L &&
                    sparse.CanWrite,
                    "oversize refusal restores cursor and preserves caller sparse file");
                var unsupported = false;
                try
                {
                    // Passing null shows the platform refusal comes before the argument is used.
                    NativeUninstallPackageInventory.OpenWindows(null!);
                }
                catch (PlatformNotSupportedException)
                {
                    unsupported = true;
                }
                Check(unsupported,
                    "native package factory rejects Linux before draft or path inspection");
            }
            // Apart from checks, every field is a constant string recording what this suite
            // covered or did not run; none is computed.
            return new
            {
                checks,
                metadataOnly = "METADATA_ONLY_NO_NATIVE_PROOF",
                actualStreamIo = "ACTUAL_EXCLUSIVE_FILE_IO",
                pureRules = "PURE_RULES_ONLY",
                quotaRestriction = "NOT_RUN",
                installerSemanticParity = "NOT_RUN",
                hostileRaceParity = "NOT_RUN",
                publisherProof = "NOT_RUN",
                updateQualification = "NOT_RUN",
                collectionSchedule = "NOT_GRANTED",
                releaseProof = "NOT_GRANTED",
                exactDataScientificProfile = "NOT_RUN"
            };
        }
        finally { Directory.Delete(scratch, true); }
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same shape as the synthetic pin strings used
    /// above.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
