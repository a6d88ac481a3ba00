/*
 * Builds and writes a managed-package removal intents document during Windows uninstall cleanup.
 * SelectCore checks an uninstall package inventory against the expected install scopes and returns
 * the current packages' files and archives in path order. EncodeCore wraps that selection, the
 * cleanup binding, a phase pin and an inventory digest into bounded JSON. The public entry points
 * reach PrepareHeldWindows through identity-intent evidence helpers. It reads the phase file, then
 * inside a held resume re-checks state, writes the output, rereads it and returns a receipt. Any
 * failed check throws InvalidDataException carrying a short code.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Ralbevia.Updates;
using Ralbevia.Foundation;
using InstallScope = Ralbevia.Foundation.SourceScope;
namespace CylaVan.Installer;
public static class UninstallPackageIntents
{
    /// <summary>
    /// Lowercase hex SHA-256, so results compare by plain string equality with stored digests such
    /// as the output file's Sha256.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    internal static InventoryDataFile[] SelectCore(UninstallPackageInventoryObservation packages, InstallScope[] scopes)
    {
        // Rejects another protocol tag, an authorization other than exactly NOT_GRANTED, and zero
        // or more than 64 packages.
        Require(packages.Protocol == "cylavan.uninstall-package-inventory-observation.v2" && packages.RemovalAuthorization == "NOT_GRANTED" && packages.CurrentPackages.Length is > 0 and <= 64, "package_intents_inventory");
        var plannedScopes = packages.CurrentPackages.SelectMany(p => p.Profiles).Select(p => p.Scope).ToArray();
        // Profile scopes across all packages must equal the supplied scopes as sets, with equal
        // counts and no duplicate on either side; two packages with one profile each need exactly
        // two distinct scopes.
        Require(plannedScopes.Length == scopes.Length && plannedScopes.Distinct().Count() == plannedScopes.Length && scopes.Distinct().Count() == scopes.Length && plannedScopes.ToHashSet().SetEquals(scopes), "package_intents_complete_members");
        Require(packages.CurrentPackages.Select(p => p.Directory).Distinct(InstallationProfileCatalogStore.Paths).Count() == packages.CurrentPackages.Length, "package_intents_duplicate_package");
        foreach (var package in packages.CurrentPackages)
        {
            Require(package.RemovalAuthorization == "NOT_GRANTED" && package.Archives.Length is > 0 and <= 64 && package.Files.Length is > 0 and <= 256, "package_intents_package");
            InstallationProfileCatalogStore.PathValue(package.Directory);
            // Files must lie strictly below their package directory and never be the directory
            // itself. Archives must lie outside it and carry the package's own digest.
            Require(package.Files.All(f => UninstallPackageInventory.Inside(f.Path, package.Directory) && !InstallationProfileCatalogStore.Paths.Equals(f.Path, package.Directory))
                && package.Archives.All(f => f.Sha256 == package.PackageSha256 && !UninstallPackageInventory.Inside(f.Path, package.Directory)), "package_intents_paths");
        }
        foreach (var scope in scopes) scope.Validate();
        // Files and archives of every package are merged and sorted with the path comparer, giving
        // a stable order in the encoded intents.
        var selected = packages.CurrentPackages.SelectMany(p => p.Files.Concat(p.Archives)).OrderBy(f => f.Path, InstallationProfileCatalogStore.Paths).ToArray();
        // 64 packages of 256 files and 64 archives could reach 20480 entries, so the 16384 cap is
        // a real limit; equal paths across packages fail.
        Require(selected.Length <= 16 * 1024 && selected.Select(f => f.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() == selected.Length, "package_intents_duplicate_file");
        foreach (var file in selected)
        {
            InstallationProfileCatalogStore.PathValue(file.Path);
            // 512L << 22 is 2,147,483,648 bytes; zero-length files pass. The digest must be 64
            // lowercase hex digits, and volume and file id non-blank.
            Require(file.Bytes is >= 0 and <= 512L << 22 && file.Sha256?.Length == 64 && file.Sha256.All(char.IsAsciiHexDigitLower) && !string.IsNullOrWhiteSpace(file.Volume) && !string.IsNullOrWhiteSpace(file.FileId), "package_intents_file");
        }
        // Preserved roots must match the tree roots in order and be distinct. No selected path may
        // lie under a root, and no preserved file may share a selected path.
        Require(packages.OtherVersionDirectories.SequenceEqual(packages.OtherVersionTrees.Select(t => t.Root), InstallationProfileCatalogStore.Paths) && packages.OtherVersionDirectories.Distinct(InstallationProfileCatalogStore.Paths).Count() == packages.OtherVersionDirectories.Length
            && packages.OtherVersionDirectories.All(root => !selected.Any(f => UninstallPackageInventory.Inside(f.Path, root)))
            && !packages.OtherVersionTrees.SelectMany(t => t.Files).Any(f => selected.Any(s => InstallationProfileCatalogStore.Paths.Equals(s.Path, f.Path))), "package_intents_preserved_overlap");
        return selected;
    }
    internal static byte[] EncodeCore(UninstallCleanupAttemptBinding binding, string identityPhasePin, UninstallPackageInventoryObservation packages, InstallScope[] scopes)
    {
        // Encode runs only for its effect on the binding; its bytes are dropped. The binding's
        // profile count must match the scope count.
        UninstallCleanupAttemptJournal.Encode(binding); Require(binding.Profiles == scopes.Length, "package_intents_binding_members");
        Require(identityPhasePin is not null && identityPhasePin.Length == 64 && identityPhasePin.All(char.IsAsciiHexDigitLower), "package_intents_phase_pin");
        var selected = SelectCore(packages, scopes);
        // The inventory is digested as its own JSON serialization, pinning the exact observation
        // SelectCore validated.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new ManagedPackageRemovalIntents("cylavan.managed-package-removal-intents.v1", binding, identityPhasePin, Hash(JsonSerializer.SerializeToUtf8Bytes(packages)), selected,
            packages.OtherVersionTrees, "CURRENT_MANAGED_PACKAGE_FILES_PENDING_OTHER_VERSIONS_PRESERVED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED"));
        // The 1 MiB cap matches the 1 << 20 limit used when the output is reopened and reread.
        Require(bytes.Length <= 1048576, "package_intents_bound");
        return bytes;
    }
    public static PackageRemovalIntentReceipt PrepareWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string directory, string phase, string output)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_intents_requires_native_windows");
        // The callback receives context and plans from the evidence helper; the caller's data
        // directory and identity intents paths pass through unchanged.
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, (context, approved, raw, batch, progress, intents, current) =>
            PrepareHeldWindows(context, approved, raw, batch, progress, intents, current, dataDirectory, identityIntents, directory, phase, output));
    }
    public static PackageRemovalIntentReceipt PrepareRenewedWindows(string request, string pin, string manifest, string manifestPin,
        string directory, string phase, string output)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_intents_requires_native_windows");
        // The renewed helper supplies the data directory and identity intents paths itself, in
        // place of caller arguments.
        return UninstallIdentityIntents.WithRenewedOriginalEvidenceWindows(request, pin, manifest, manifestPin,
            (context, approved, raw, batch, progress, intents, current, paths) => PrepareHeldWindows(context, approved, raw,
                batch, progress, intents, current, paths.DataDirectory, paths.IdentityIntents, directory, phase, output));
    }
    static PackageRemovalIntentReceipt PrepareHeldWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved, byte[] raw,
        BatchDataRemovalPlan batch, BatchRemovalRecoveryObservation dataProgress, IdentityRemovalIntents intents, Action current,
        string dataDirectory, string identityIntents, string directory, string phase, string output)
    {
        context.RequireIdentityInputPaths([phase, output]);
        // Phase and output must sit outside every observed namespace directory, the data directory
        // and the directory argument, so writing them cannot touch inventoried trees.
        foreach (var side in new[] { phase, output }) UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(side,
            [.. approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path), dataDirectory, directory]);
        // Each distinct parent directory is leased once, keeping both files' parents pinned while
        // the callback runs.
        using var parents = NativeDirectoryLease.AcquireWindows([.. new[] { Path.GetDirectoryName(phase), Path.GetDirectoryName(output) }.Distinct(InstallationProfileCatalogStore.Paths)!]);
        // The phase file is read once, capped at 1 MiB and owner-checked. Its SHA-256 later
        // becomes the phase pin.
        using var phaseFile = NativeInventoryFile.OpenWindows(phase, 1 << 20, false);
        NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, intents.Binding.OwnerSid);
        using var stream = new MemoryStream(); phaseFile.CopyToMemoryWindows(stream);
        var phaseBytes = stream.ToArray();
        PackageRemovalIntentReceipt? receipt = null;
        UninstallIdentityResume.ResumeHeldWindows(context, approved, raw, batch, dataProgress, intents, current, dataDirectory, identityIntents, directory, (terminal, progress, heldCurrent) =>
        {
            // Held runs before each sensitive step. It confirms the resume state, confirms the
            // leased parents and phase file are unchanged, and validates both parent directories
            // as private to the terminal owner.
            void Held()
            {
                heldCurrent();
                parents.RequireCurrentWindows(); phaseFile.RequireCurrentWindows();
                foreach (var path in new[] { phase, output }) WindowsPrivateDirectory.Validate(Path.GetDirectoryName(path)!, terminal.Binding.OwnerSid);
            }
            // The earlier phase bytes must equal the phase expected from terminal state and
            // progress, or the phase changed after it was read.
            Held(); Require(phaseBytes.AsSpan().SequenceEqual(UninstallIdentityPhase.ExpectedCore(directory, terminal, progress, Held)), "package_intents_terminal_phase_changed");
            var inventory = approved.Identity.Packages;
            var bytes = EncodeCore(terminal.Binding, phaseFile.Sha256, inventory,
                approved.IdentityPlan.Inputs.Rosters.Select(r => r.Scope).ToArray());
            // After saving, the output is reopened, owner-checked and reread, and its bytes and
            // digest must match what was encoded.
            Held(); UninstallSingleDataRemoval.Save(output, bytes);
            using var outputFile = NativeInventoryFile.OpenWindows(output, 1 << 20, false);
            NativeRotationOriginInventory.CheckOwnerWindows(outputFile, terminal.Binding.OwnerSid);
            using var reread = new MemoryStream(); outputFile.CopyToMemoryWindows(reread);
            Held(); outputFile.RequireCurrentWindows();
            Require(reread.ToArray().AsSpan().SequenceEqual(bytes) && outputFile.Sha256 == Hash(bytes), "package_intents_written_bytes_changed");
            // The count comes from rerunning SelectCore on the same inventory and scopes, so it
            // equals the number of encoded entries.
            receipt = new PackageRemovalIntentReceipt("cylavan.package-removal-intent-receipt.v1", Hash(bytes),
                SelectCore(inventory, approved.IdentityPlan.Inputs.Rosters.Select(r => r.Scope).ToArray()).Length,
                inventory.OtherVersionTrees.Length, "CURRENT_MANAGED_PACKAGE_FILES_PENDING_OTHER_VERSIONS_PRESERVED",
                "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
        }, null, null);
        // receipt stays null if the resume never invokes the callback, and that is treated as
        // failure.
        return receipt ?? throw new InvalidDataException("package_intents_receipt_required");
    }
}
/// <summary>
/// InstallScope is the alias for Ralbevia.Foundation.SourceScope, the type the scope checks above
/// compare.
/// </summary>
internal sealed record InventoryPackageProfile(
    string ProfilePath,
    InstallScope Scope,
    string Version,
    long Sequence,
    string PolicySha256);

internal sealed record InventoryPackagePlan(
    string PackageSha256,
    string Directory,
    string PublisherSha256,
    string[] ArchivePaths,
    InventoryPackageProfile[] Profiles);
