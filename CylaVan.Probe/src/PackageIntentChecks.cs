/*
 * Builds a package inventory from made-up data inside the callback from IdentityIntentChecks and
 * checks how UninstallPackageIntents selects files and encodes removal intents from it. The
 * encoded bytes and the inventory go to the optional consume callback before the remaining
 * assertions, so a failure inside consume stops those assertions from running. Selection and
 * encoding then receive inputs with one defect each and must throw InvalidDataException.
 * Afterwards, off Windows, both native preparation entry points must throw
 * PlatformNotSupportedException.
 */
using CylaVan.Installer;
using Ralbevia.Foundation;
using System.Text.Json;
internal static class PackageIntentChecks
{
    internal static object Run(Action<byte[], UninstallPackageInventoryObservation>? consume = null)
    {
        var checks = new List<string>();
        IdentityIntentChecks.Run(intents =>
        {
            // The first member of the first key is the single scope used for every selection
            // below.
            var scope = intents.Keys[0].Members[0];
            // Synthetic tags for discovery selection only; no claim survives to native removal.
            var directory = Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "current");
            // The same 64-character lowercase pin fills every hash field of this made-up data;
            // later variants swap in 64 'b' or 64 uppercase 'A' characters.
            var pin = new string('a', 64);
            // This local File shadows System.IO.File inside the lambda; it builds an
            // InventoryDataFile at the given path with the shared pin and the given file id.
            InventoryDataFile File(string path, string id) => new(path, 12, pin, "symbolic-volume", id);
            // The current package has one profile for the scope, one archive (current.zip) and one
            // file (UI.exe) inside directory, with no extra directories or signatures.
            var package = new InventoryPackageObservation(pin, directory, new[] { new InventoryPackageProfile(Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "profile.json"), scope, "1.0.0", 1, pin) }, new[] { File(Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "current.zip"), "archive") }, Array.Empty<InventoryPackageDirectory>(), Array.Empty<InventoryPackageDirectory>(), new[] { File(Path.Combine(directory, "UI.exe"), "exe") }, Array.Empty<InventoryPackageSignature>(), "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
            var other = new InventoryOtherVersionTree(Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "old"), Array.Empty<InventoryPackageDirectory>(), new[] { File(Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "old", "opaque"), "old") }, Array.Empty<VersionTreeDirectory>(), "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
            // The old tree's root appears both in OtherVersionDirectories and as a tree; leaving
            // out the directory entry is refused further down.
            var inventory = new UninstallPackageInventoryObservation("cylavan.uninstall-package-inventory-observation.v2", new[] { package }, new[] { other.Root }, new[] { other }, "SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
            var selected = UninstallPackageIntents.SelectCore(inventory, new[] { scope });
            // The expected count of 2 is the archive plus UI.exe; the file with id old from the
            // other tree must not appear.
            Pass(selected.Length == 2 && selected.All(f => f.FileId != "old"), "current managed files and archives selected; other tree retained");
            var bytes = UninstallPackageIntents.EncodeCore(intents.Binding, new('b', 64), inventory, new[] { scope });
            var parsed = JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(bytes)!;
            // consume runs here, before the parsed-intent assertions below.
            consume?.Invoke(bytes, inventory);
            Pass(parsed.Binding == intents.Binding && parsed.IdentityPhaseSha256 == new string('b', 64) && parsed.PreservedOtherVersionTrees.Length == 1, "original attempt terminal phase and preserved tree bound");
            Pass(parsed.RemovalAuthorization == "NOT_GRANTED" && parsed.UninstallCompletion == "NOT_CONFIRMED" && parsed.CaptureAuthorization == "NOT_GRANTED", "intent encoding grants no native removal or completion");
            // Encoding again with the same inputs must return exactly the same bytes.
            Pass(bytes.AsSpan().SequenceEqual(UninstallPackageIntents.EncodeCore(intents.Binding, new('b', 64), inventory, new[] { scope })), "deterministic exact intent bytes");
            Fail(() => UninstallPackageIntents.SelectCore(inventory, Array.Empty<SourceScope>()), "missing registered source refused");
            Fail(() => UninstallPackageIntents.SelectCore(inventory, new[] { scope, scope }), "duplicate scope refused");
            Fail(() => UninstallPackageIntents.SelectCore(inventory, new[] { scope with { SourceId = Guid.NewGuid() } }), "foreign scope refused");
            // Seven variants, each changing one field: no archives, no files, removal granted,
            // changed archive hash, file moved outside the package directory, empty file id, and
            // an uppercase file hash.
            var invalidPackages = new[] { package with { Archives = Array.Empty<InventoryDataFile>() }, package with { Files = Array.Empty<InventoryDataFile>() }, package with { RemovalAuthorization = "GRANTED" }, package with { Archives = new[] { package.Archives[0] with { Sha256 = new('b', 64) } } }, package with { Files = new[] { package.Files[0] with { Path = Path.Combine(Path.GetTempPath(), "ralbevia-package-intent-symbolic", "foreign.exe") } } }, package with { Files = new[] { package.Files[0] with { FileId = "" } } }, package with { Files = new[] { package.Files[0] with { Sha256 = new('A', 64) } } } };
            // The label suffix is checks.Count at call time, so each variant gets its own label:
            // with N labels recorded so far, the suffixes run N, N+1 and so on.
            foreach (var bad in invalidPackages) Fail(() => UninstallPackageIntents.SelectCore(inventory with { CurrentPackages = new[] { bad } }, new[] { scope }), "invalid package membership or tuple refused " + checks.Count);
            Fail(() => UninstallPackageIntents.SelectCore(inventory with { CurrentPackages = new[] { package with { Files = new[] { package.Files[0], package.Files[0] } } } }, new[] { scope }), "duplicate file path refused");
            Fail(() => UninstallPackageIntents.SelectCore(inventory with { OtherVersionDirectories = Array.Empty<string>() }, new[] { scope }), "preserved root inventory omission refused");
            // The preserved tree's root is set equal to the current package directory.
            Fail(() => UninstallPackageIntents.SelectCore(inventory with { OtherVersionDirectories = new[] { directory }, OtherVersionTrees = new[] { other with { Root = directory } } }, new[] { scope }), "selected and preserved namespace overlap refused");
            // A Binding with Profiles set to 2 does not match the single selected profile.
            Fail(() => UninstallPackageIntents.EncodeCore(intents.Binding with { Profiles = 2 }, new('b', 64), inventory, new[] { scope }), "attempt member count must match all selected profiles");
            // The uppercase 'B' pin differs from the lowercase 'b' form accepted above.
            Fail(() => UninstallPackageIntents.EncodeCore(intents.Binding, new('B', 64), inventory, new[] { scope }), "invalid terminal phase pin refused");
        });
        // Runs only off Windows, once for each entry point; on Windows nothing is recorded.
        if (!OperatingSystem.IsWindows()) foreach (bool renewed in new[] { false, true })
        {
            var rejected = false;
            try
            {
                if (renewed) UninstallPackageIntents.PrepareRenewedWindows(null, null, null, null, null, null, null);
                else UninstallPackageIntents.PrepareWindows(null, null, null, null, null, null, null, null, null);
            }
            catch (PlatformNotSupportedException) { rejected = true; }
            Pass(rejected, "native package intentions reject Linux before paths " + renewed);
        }
        return new { result = "PACKAGE_INTENTS_COMPONENT_PASS", checks, identityResolution = "NOT_RUN", holders = "NOT_RUN", otherVersionsRemain = "NOT_RUN" };
        // Only InvalidDataException counts as a refusal; other exceptions escape, and an action
        // that completes normally throws with the label.
        void Fail(Action run, string label)
        {
            try { run(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        void Pass(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
    }
}
