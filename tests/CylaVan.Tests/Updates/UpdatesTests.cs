/*
 * Tests the update path from a signed manifest to a staged package: manifest and package
 * verification, spooling to a private file, the acceptance journal and its readbacks, package
 * inventory decoding, and staging into a directory named by the package hash. Tests that check
 * Unix file modes return early on Windows, and the last test runs only off Windows. Every refusal
 * is an InvalidDataException, or a PlatformNotSupportedException for the Windows-only checks,
 * whose message is the code. Readbacks take the manifest hash and a receipt pin computed here, so
 * a wrong value in either must be refused.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralbevia.Updates;
using static CylaVan.Tests.Updates.UpdatesFixture;

namespace CylaVan.Tests.Updates;

public sealed class UpdatesTests
{
    /// <summary>
    /// Three files in two folders, one of them the two-byte JSON object whose hash is checked
    /// during staging.
    /// </summary>
    private static readonly (string, string)[] Files = [("UI/CylaVan.UI.exe", "synthetic ui"), ("UI/settings.json", "{}"), ("Uploader/up.exe", "synthetic uploader")];

    /// <summary>
    /// The receipt pin is the SHA-256 of the receipt's JSON serialization; readbacks need it to
    /// match the stored receipt.
    /// </summary>
    private static string ReceiptPin(UpdateAcceptance receipt) => Hash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(receipt)));

    [Fact]
    public async Task SignedManifestAndItsPackageVerify()
    {
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        // The verified update repeats the manifest's action, version, sequence and the package's
        // own hash and length.
        var update = CollectorUpdateVerifier.Verify(raw, signature, package, f.Key, f.Context, Now);
        Assert.Equal(("update", new Version(1, 1, 0), 6L, Hash(package), package.LongLength, f.Context.PolicySha256),
            (update.Action, update.TargetVersion, update.Sequence, update.PackageSha256, update.PackageBytes, update.PolicySha256));
        // Verifying from a stream must produce an update equal to the one from the byte array.
        Assert.Equal(update, await CollectorUpdateVerifier.VerifyStreamAsync(raw, signature, new MemoryStream(package), f.Key, f.Context, Now));
    }

    [Fact]
    public async Task ManifestRefusesWrongSignatureScopeRingReplayExpiryAndOtherBytes()
    {
        using var f = new UpdatesFixture();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Package(Files);
        // Every case here verifies against the fixture key, context and time; only the manifest or
        // the package bytes differ.
        void Verify(string code, (byte[] Raw, byte[] Signature) m, byte[]? bytes = null) =>
            Refused(code, () => CollectorUpdateVerifier.Verify(m.Raw, m.Signature, bytes ?? package, f.Key, f.Context, Now));
        // Each manifest differs from a valid one in one way: a foreign signer, another tenant,
        // another ring, a sequence no higher than the last, or an issue time that puts expiry
        // before Now.
        Verify("update_signature", f.Manifest(package, signer: other));
        Verify("update_scope", f.Manifest(package, f.Context with { TenantId = Guid.NewGuid() }));
        Verify("update_rollout", f.Manifest(package, f.Context with { Ring = "lab" }));
        Verify("update_replay", f.Manifest(package, sequence: f.Context.LastSequence));
        Verify("update_expiry", f.Manifest(package, issued: Now.AddHours(-3)));
        var good = f.Manifest(package);
        // Flipping the lowest bit of the last package byte keeps the length and changes only the
        // hash.
        Verify("update_package_hash", good, [.. package[..^1], (byte)(package[^1] ^ 1)]);
        // One extra byte on the stream is refused by size.
        await RefusedAsync("update_package_size", () => CollectorUpdateVerifier.VerifyStreamAsync(good.Raw, good.Signature,
            new MemoryStream([.. package, 0]), f.Key, f.Context, Now));
    }

    [Fact]
    public async Task DownloadSpoolsIntoAnOwnerOnlyFileAndRefusesAnOpenDirectoryAReplacedFileOrChangedBytes()
    {
        // The Unix mode check; on Windows the spool refuses because ACLs are not inspected.
        if (OperatingSystem.IsWindows()) return;
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        // The spool directory must carry the owner-only mode before the package is written into
        // it.
        var storage = f.Under("spool");
        Directory.CreateDirectory(storage, Private);
        Task<VerifiedPackageFile> Spool(string into, byte[] bytes) =>
            CollectorUpdateVerifier.VerifyToPrivateFileAsync(into, raw, signature, new MemoryStream(bytes), f.Key, f.Context, Now);

        var spooled = await Spool(storage, package);
        // The spooled file is named by the package hash and marked as verified bytes only, with
        // install still not granted.
        Assert.Equal((Path.Combine(storage, Hash(package) + ".zip"), "PACKAGE_BYTES_VERIFIED", "NOT_GRANTED"), (spooled.Path, spooled.Status, spooled.InstallAuthorization));
        Assert.Equal(package, File.ReadAllBytes(spooled.Path));
        // The spooled file gets owner read and write only, 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(spooled.Path));

        // A second spool of the same package into the same directory is refused because the target
        // file already exists.
        await RefusedAsync("spool_destination_exists", () => Spool(storage, package));
        var fresh = f.Under("fresh");
        Directory.CreateDirectory(fresh, Private);
        // A package whose hash does not match leaves nothing behind in the spool directory.
        await RefusedAsync("update_package_hash", () => Spool(fresh, [.. package[..^1], (byte)(package[^1] ^ 1)]));
        Assert.Empty(Directory.GetFileSystemEntries(fresh));
        // Adding group read and execute to the directory is enough to refuse the spool.
        File.SetUnixFileMode(fresh, Private | UnixFileMode.GroupRead | UnixFileMode.GroupExecute);
        await RefusedAsync("spool_storage_mode", () => Spool(fresh, package));
    }

    [Fact]
    public void JournalAcceptsOneIntentReturnsItOnAnExactRetryAndRefusesReplaysAndOthers()
    {
        using var f = new UpdatesFixture();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var journal = f.Journal();
        UpdateAcceptance Accept(byte[] manifest, byte[] detached, ECDsa key) =>
            UpdateAcceptanceJournal.Accept(journal, manifest, detached, package, key, f.Context, Now);

        // The first acceptance records the manifest hash and its sequence 6 as an intent pending
        // install, without granting install.
        var receipt = Accept(raw, signature, f.Key);
        Assert.Equal((Hash(raw), "ACCEPTED_PENDING_INSTALL", "NOT_GRANTED", 6L), (receipt.ManifestSha256, receipt.Status, receipt.InstallAuthorization, receipt.Update.Sequence));
        // An exact retry with the same bytes and signature returns the stored receipt instead of
        // failing.
        Assert.Equal(receipt, Accept(raw, signature, f.Key));

        // A new signature over the same manifest bytes, which the test expects to differ from the
        // stored one, is refused as a conflicting retry.
        Refused("update_journal_conflicting_retry", () => Accept(raw, f.Key.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), f.Key));
        var next = f.Manifest(package, sequence: 7);
        // While sequence 6 is the active intent, a manifest with sequence 7 is refused.
        Refused("update_journal_active_intent", () => Accept(next.Raw, next.Signature, f.Key));
        // The journal is initialized under the release key, so accepting under another key is
        // refused.
        Refused("update_journal_anchor", () => Accept(raw, signature, other));
        // Initialize will not overwrite a journal that already exists.
        Assert.Throws<IOException>(() => UpdateAcceptanceJournal.Initialize(journal, f.Context, f.Key));
    }

    [Fact]
    public void JournalReadsBackInitializedHeldAndAcceptedState()
    {
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var journal = f.Journal();

        // A fresh journal reads back at its starting sequence 5 with no active intent and no
        // install grant.
        var initialized = UpdateAcceptanceReadback.ReadInitialized(journal, f.Key, f.Context);
        Assert.Equal((5L, "INITIALIZED_NO_ACTIVE_INTENT", "NOT_GRANTED"), (initialized.Sequence, initialized.Status, initialized.InstallAuthorization));
        // The lease holds the initialized journal and must read back the same state as the plain
        // read.
        using (var lease = UpdateAcceptanceReadback.HoldInitialized(journal, f.Key, f.Context))
        {
            lease.RequireCurrent();
            Assert.Equal(initialized, lease.Readback);
        }
        // Before any acceptance the journal has no intent, and its highest sequence is the
        // starting 5.
        var empty = UpdateAcceptanceReadback.ReadCurrentJournal(journal, f.Key, f.Context);
        Assert.True(empty.Intent is null && empty.HighestSequence == 5 && empty.Status == "INITIALIZED_NO_ACCEPTED_ROWS");

        var receipt = UpdateAcceptanceJournal.Accept(journal, raw, signature, package, f.Key, f.Context, Now);
        // ReadExisting looks up the acceptance by update ID and needs the manifest hash, the
        // receipt pin and the package to match.
        Assert.Equal(receipt, UpdateAcceptanceReadback.ReadExisting(journal, receipt.UpdateId, Hash(raw), ReceiptPin(receipt), package, f.Key, f.Context).Receipt);
        Assert.Equal(receipt, UpdateAcceptanceReadback.ReadSignedOperation(journal, receipt.UpdateId, f.Key, f.Context).Receipt);
        var current = UpdateAcceptanceReadback.ReadCurrentJournal(journal, f.Key, f.Context);
        // After acceptance the highest sequence becomes the manifest's 6 and the intent holds the
        // same receipt.
        Assert.True(current.HighestSequence == 6 && current.Intent!.Receipt == receipt);
    }

    [Fact]
    public void ReadbackRefusesAReleasedOrChangedLeaseAForeignKeyAUsedJournalAndWrongPins()
    {
        using var f = new UpdatesFixture();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var journal = f.Journal();

        // RequireCurrent on a lease that has already been disposed is refused as released.
        var lease = UpdateAcceptanceReadback.HoldInitialized(journal, f.Key, f.Context);
        lease.Dispose();
        Refused("update_bootstrap_released", lease.RequireCurrent);
        var changed = f.Journal();
        using (var held = UpdateAcceptanceReadback.HoldInitialized(changed, f.Key, f.Context))
        {
            // Appending one byte to the held journal changes the file, and the still-held lease
            // then refuses it.
            using (var append = new FileStream(changed, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) append.WriteByte(0);
            Refused("update_bootstrap_changed", held.RequireCurrent);
        }
        Refused("update_bootstrap_anchor", () => UpdateAcceptanceReadback.HoldInitialized(journal, other, f.Context));

        var receipt = UpdateAcceptanceJournal.Accept(journal, raw, signature, package, f.Key, f.Context, Now);
        // Once an acceptance exists the journal is no longer in its initialized state.
        Refused("update_bootstrap_state", () => UpdateAcceptanceReadback.ReadInitialized(journal, f.Key, f.Context));
        // A wrong receipt pin is refused as a hash mismatch, while a wrong manifest hash is
        // refused as a manifest pin.
        Refused("update_readback_hash", () => UpdateAcceptanceReadback.ReadExisting(journal, receipt.UpdateId, Hash(raw), new string('c', 64), package, f.Key, f.Context));
        Refused("update_readback_manifest_pin", () => UpdateAcceptanceReadback.ReadExisting(journal, receipt.UpdateId, new string('c', 64), ReceiptPin(receipt), package, f.Key, f.Context));
    }

    [Fact]
    public void PackageDecodesStagesPublishesAndReadsBack()
    {
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var journal = f.Journal();
        var storage = f.Under("staged");
        Directory.CreateDirectory(storage);

        // The inventory lists the three files in package order, without inventory.json itself.
        var inventory = PackageStager.InspectInventory(package, Hash(package));
        Assert.Equal(["UI/CylaVan.UI.exe", "UI/settings.json", "Uploader/up.exe"], inventory.Select(i => i.Path));
        // Index 1 is UI/settings.json, whose hash is that of its two bytes.
        Assert.Equal(Hash("{}"u8.ToArray()), inventory[1].Sha256);

        // Staging accepts the manifest into the journal and publishes the files into a directory
        // named by the package hash, pending native verification.
        var staged = PackageStager.Stage(storage, journal, raw, signature, package, f.Key, f.Context, Now);
        Assert.Equal((Path.Combine(storage, Hash(package)), "STAGED_PENDING_NATIVE_VERIFICATION", "NOT_GRANTED"), (staged.Directory, staged.Status, staged.InstallAuthorization));
        Assert.All(Files, file => Assert.Equal(file.Item2, File.ReadAllText(Path.Combine(staged.Directory, file.Item1))));
        // Only the published directory remains in storage after staging.
        Assert.Equal([staged.Directory], Directory.GetDirectories(storage));
        // A retry re-checks the published directory instead of rewriting it.
        Assert.Equal(staged, PackageStager.Stage(storage, journal, raw, signature, package, f.Key, f.Context, Now));

        // The receipt and its pin are read back from the journal so the staged package can be
        // found again as historical.
        var receipt = UpdateAcceptanceReadback.ReadSignedOperation(journal, staged.UpdateId, f.Key, f.Context).Receipt;
        var readback = PackageStager.ReadExistingStaged(storage, journal, staged.UpdateId, Hash(raw), ReceiptPin(receipt), package, f.Key, f.Context);
        Assert.Equal((staged.Directory, "HISTORICAL_STAGED_PACKAGE"), (readback.Directory, readback.Status));
    }

    [Fact]
    public async Task PackageFileStagesIntoOwnerOnlyStorage()
    {
        // The Unix mode check; on Windows the stager refuses because ACLs are not inspected.
        if (OperatingSystem.IsWindows()) return;
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var storage = f.Under("staged");
        Directory.CreateDirectory(storage, Private);
        var file = f.Under("package.zip");
        File.WriteAllBytes(file, package);

        // Validating the package file checks the manifest and the inventory of all three files
        // before anything is staged.
        var validated = await PackageStager.ValidateFileAsync(file, raw, signature, f.Key, f.Context, Now);
        Assert.Equal((3, "PACKAGE_INVENTORY_VERIFIED"), (validated.Files.Count, validated.Status));
        var staged = await PackageStager.StageFileAsync(storage, f.Journal(), file, raw, signature, f.Key, f.Context, Now);
        // Staged files get mode 0600 and staged directories 0700.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(staged.Directory, "UI", "settings.json")));
        Assert.Equal(Private, File.GetUnixFileMode(Path.Combine(staged.Directory, "UI")));
        // Adding execute for others to the storage directory is enough to refuse staging.
        File.SetUnixFileMode(storage, Private | UnixFileMode.OtherExecute);
        await RefusedAsync("staging_storage_mode", () => PackageStager.StageFileAsync(storage, f.Journal(), file, raw, signature, f.Key, f.Context, Now));
    }

    [Fact]
    public void DecodeRefusesOverBudgetMetadataBadPathsCaseCollisionsAndAnotherHash()
    {
        // Each package is inspected against its own hash, so only its contents decide the refusal.
        static void Inspect(string code, byte[] package) => Refused(code, () => PackageStager.InspectInventory(package, Hash(package)));
        // Two entries each carrying a comment of 65,535 characters push the central directory past
        // its budget.
        Inspect("staging_zip_central_budget", Package(new string('c', ushort.MaxValue), ("a.txt", "a"), ("b.txt", "b")));
        // A path that climbs out with ".." is refused.
        Inspect("staging_path", Package(("../evil.txt", "x")));
        // Names that differ only in case collide, whether as two files or as two folders.
        Inspect("staging_duplicate_entry", Package(("Readme.txt", "a"), ("README.txt", "b")));
        Inspect("staging_directory_case_alias", Package(("Lib/a.txt", "a"), ("lib/b.txt", "b")));
        // A valid package is refused when the expected hash is not its own.
        Refused("staging_zip_signed_view", () => PackageStager.InspectInventory(Package(Files), new string('a', 64)));
    }

    [Fact]
    public void StagingRefusesAPublishedDirectoryThatNoLongerMatchesItsInventory()
    {
        using var f = new UpdatesFixture();
        var package = Package(Files);
        var (raw, signature) = f.Manifest(package);
        var journal = f.Journal();
        var storage = f.Under("staged");
        Directory.CreateDirectory(storage);
        // Staging once first, so every check below works on an existing published directory.
        var staged = PackageStager.Stage(storage, journal, raw, signature, package, f.Key, f.Context, Now);
        var receipt = UpdateAcceptanceReadback.ReadSignedOperation(journal, staged.UpdateId, f.Key, f.Context).Receipt;
        // Each tampering must be refused both by a staging retry and by the readback, each with
        // its own code.
        void Retry(string stage, string readback)
        {
            Refused(stage, () => PackageStager.Stage(storage, journal, raw, signature, package, f.Key, f.Context, Now));
            Refused(readback, () => PackageStager.ReadExistingStaged(storage, journal, staged.UpdateId, Hash(raw), ReceiptPin(receipt), package, f.Key, f.Context));
        }

        // Each change is undone before the next, so only one difference from the inventory exists
        // at a time.
        var extra = Path.Combine(staged.Directory, "UI", "extra.dll");
        File.WriteAllText(extra, "unlisted");
        Retry("staging_retry_files", "staged_readback_inventory");
        File.Delete(extra);
        // An empty directory that the inventory does not list is refused like an extra file.
        Directory.CreateDirectory(Path.Combine(staged.Directory, "empty"));
        Retry("staging_retry_files", "staged_readback_inventory");
        Directory.Delete(Path.Combine(staged.Directory, "empty"));
        // Same size as "{}" but different bytes, so only the content check can catch it.
        File.WriteAllText(Path.Combine(staged.Directory, "UI", "settings.json"), "[]");
        Retry("staging_retry_tamper", "staged_readback_bytes");
        File.WriteAllText(Path.Combine(staged.Directory, "UI", "settings.json"), "{}");
        if (!OperatingSystem.IsWindows())
        {
            // A symbolic link inside the staged directory is refused; the check is made only off
            // Windows.
            Directory.CreateSymbolicLink(Path.Combine(staged.Directory, "UI", "linked"), f.Root);
            Retry("staging_retry_symlink", "staged_readback_symlink");
        }
    }

    [Fact]
    public void WindowsOnlyDirectoryAndAuthenticodeChecksRefuseOffWindows()
    {
        // These checks exist only on Windows, so elsewhere each must refuse with a platform error
        // named by its message.
        if (OperatingSystem.IsWindows()) return;
        Assert.Equal("storage_acl_windows_only", Assert.Throws<PlatformNotSupportedException>(
            () => WindowsPrivateDirectory.Validate(Path.GetTempPath(), "S-1-5-21-1-2-3-1001")).Message);
        Assert.Equal("authenticode_requires_native_windows", Assert.Throws<PlatformNotSupportedException>(
            () => AuthenticodeFileLease.Verify(Path.GetTempPath(), new string('a', 64), new string('b', 64))).Message);
    }
}
