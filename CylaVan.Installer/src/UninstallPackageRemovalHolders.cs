/*
 * Checks, on native Windows, that an uninstall's package-removal holders still match the original
 * identity phase file and package intents file, and can hand the matched holders to an internal
 * callback. The Inspect and With entry points differ only in whether original or renewed evidence
 * is loaded and whether a consumer runs. Each routes into HeldWindows through an
 * UninstallIdentityIntents evidence callback. HeldWindows leases the parent directories, opens and
 * owner-checks both files and reads their bytes, then resumes the held identity removal with a
 * Terminal callback that performs the comparisons. The receipt is built only inside Terminal, and
 * its authorization and completion fields are always not granted or not confirmed.
 */
using System;
using System.IO;
using System.Linq;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Result of one inspection: protocol tag, the two file hashes, the number of matched holders and
/// fixed status strings; Files counts holders, not the two input files.
/// </summary>
public sealed record PackageRemovalHolderReceipt(
    string Protocol,
    string IntentsSha256,
    string IdentityPhaseSha256,
    int Files,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

public static class UninstallPackageRemovalHolders
{
    /// <summary>
    /// Runs the check with no consumer, so the receipt status reports a match with no operation;
    /// dataDirectory and identityIntents go both to the evidence loader and to HeldWindows.
    /// </summary>
    public static PackageRemovalHolderReceipt InspectWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string directory, string phase, string packageIntents)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_holders_requires_native_windows");
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, (context, approved, raw, batch, progress, intents, current) =>
            HeldWindows(context, approved, raw, batch, progress, intents, current, dataDirectory, identityIntents, directory, phase, packageIntents));
    }

    /// <summary>
    /// Same check driven by the renewed evidence manifest; the data directory and identity intents
    /// paths come from the paths the loader resolves, not from arguments.
    /// </summary>
    public static PackageRemovalHolderReceipt InspectRenewedWindows(string request, string pin, string manifest, string manifestPin, string directory, string phase, string packageIntents)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_holders_requires_native_windows");
        return UninstallIdentityIntents.WithRenewedOriginalEvidenceWindows(request, pin, manifest, manifestPin, (context, approved, raw, batch, progress, intents, current, paths) =>
            HeldWindows(context, approved, raw, batch, progress, intents, current, paths.DataDirectory, paths.IdentityIntents, directory, phase, packageIntents));
    }

    /// <summary>
    /// Runs the check and then hands the matched holders to consume; consume's value is captured by
    /// the closure, because the evidence loader's return value, the receipt, is discarded here.
    /// </summary>
    internal static T WithWindows<T>(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string directory, string phase, string packageIntents,
        Func<NativeUninstallInventoryContext, UninstallCombinedInventory, byte[], System.Collections.Generic.IReadOnlyList<NativeRemovalInventoryFile>, Action, NativeUninstallCurrentInventory, T> consume)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_holders_requires_native_windows");
        // Stays default unless consume is invoked.
        T result = default!;
        UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, (context, approved, raw, batch, progress, intents, current) =>
            HeldWindows(context, approved, raw, batch, progress, intents, current, dataDirectory, identityIntents, directory, phase, packageIntents,
                (c, a, b, h, live, g) => result = consume(c, a, b, h, live, g)));
        return result;
    }

    /// <summary>
    /// Renewed-manifest counterpart of WithWindows with the same result capture.
    /// </summary>
    internal static T WithRenewedWindows<T>(string request, string pin, string manifest, string manifestPin, string directory, string phase, string packageIntents,
        Func<NativeUninstallInventoryContext, UninstallCombinedInventory, byte[], System.Collections.Generic.IReadOnlyList<NativeRemovalInventoryFile>, Action, NativeUninstallCurrentInventory, T> consume)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("package_removal_holders_requires_native_windows");
        T result = default!;
        UninstallIdentityIntents.WithRenewedOriginalEvidenceWindows(request, pin, manifest, manifestPin, (context, approved, raw, batch, progress, intents, current, paths) =>
            HeldWindows(context, approved, raw, batch, progress, intents, current, paths.DataDirectory, paths.IdentityIntents, directory, phase, packageIntents,
                (c, a, b, h, live, g) => result = consume(c, a, b, h, live, g)));
        return result;
    }

    private static PackageRemovalHolderReceipt HeldWindows(NativeUninstallInventoryContext context, UninstallCombinedInventory approved, byte[] raw,
        BatchDataRemovalPlan batch, BatchRemovalRecoveryObservation dataProgress, IdentityRemovalIntents intents, Action current,
        string dataDirectory, string identityIntents, string directory, string phase, string packageIntents,
        Action<NativeUninstallInventoryContext, UninstallCombinedInventory, byte[], System.Collections.Generic.IReadOnlyList<NativeRemovalInventoryFile>, Action, NativeUninstallCurrentInventory>? consume = null)
    {
        // Buffers the whole held file in memory so later comparisons work on one snapshot.
        static byte[] Read(NativeInventoryFile file) { using var s = new MemoryStream(); file.CopyToMemoryWindows(s); return s.ToArray(); }
        context.RequireIdentityInputPaths(new[] { phase, packageIntents });
        // Both input paths must lie outside every namespace directory of the approved identity,
        // the data directory and the target directory.
        foreach (var path in new[] { phase, packageIntents })
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(path, approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory).Append(directory));
        // Parents are leased before the files are opened; Distinct with the catalog path comparer
        // leases a shared parent only once.
        using var parents = NativeDirectoryLease.AcquireWindows(new[] { Path.GetDirectoryName(phase)!, Path.GetDirectoryName(packageIntents)! }.Distinct(InstallationProfileCatalogStore.Paths).ToArray());
        using var phaseFile = NativeInventoryFile.OpenWindows(phase, 1_048_576L, false);
        using var intentsFile = NativeInventoryFile.OpenWindows(packageIntents, 1_048_576L, false);
        // Both files must be owned by the owner SID bound in the identity intents.
        NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, intents.Binding.OwnerSid);
        NativeRotationOriginInventory.CheckOwnerWindows(intentsFile, intents.Binding.OwnerSid);
        var phaseBytes = Read(phaseFile);
        var intentBytes = Read(intentsFile);
        PackageRemovalHolderReceipt? receipt = null;
        // Called by ResumeHeldWindows with the terminal graph, intents and progress; it is the
        // only place receipt is assigned.
        void Terminal(NativeUninstallCurrentInventory graph, IdentityRemovalIntents terminal, IdentityOperationObservation progress, Action heldCurrent)
        {
            // Re-checks every held resource: the resume's own state, the directory lease, both
            // open files, and that each parent is still a private directory of the terminal owner
            // SID. It runs before the checks, after them and after consume, and is passed on as
            // the liveness check.
            void CurrentAll()
            {
                heldCurrent();
                parents.RequireCurrentWindows();
                phaseFile.RequireCurrentWindows();
                intentsFile.RequireCurrentWindows();
                foreach (var path in new[] { phase, packageIntents })
                    WindowsPrivateDirectory.Validate(Path.GetDirectoryName(path), terminal.Binding.OwnerSid);
            }
            CurrentAll();
            // The phase file must equal, byte for byte, the identity phase rebuilt from the
            // terminal intents and progress.
            if (!phaseBytes.AsSpan().SequenceEqual(UninstallIdentityPhase.ExpectedCore(directory, terminal, progress, CurrentAll)))
                throw new InvalidDataException("package_holders_identity_phase_changed");
            var expectedScopes = approved.IdentityPlan.Inputs.Rosters.Select(r => r.Scope).ToArray();
            // The expected intents encode the phase file's SHA-256, so the intents are accepted
            // only alongside this exact phase file; scopes follow the roster order of the approved
            // identity plan.
            if (!intentBytes.AsSpan().SequenceEqual(UninstallPackageIntents.EncodeCore(terminal.Binding, phaseFile.Sha256, approved.Identity.Packages, expectedScopes)))
                throw new InvalidDataException("package_holders_original_intents_changed");
            var holders = graph.PackageRemovalHoldersWindows();
            var expected = UninstallPackageIntents.SelectCore(approved.Identity.Packages, expectedScopes);
            // Live holders must match the packages selected for those scopes in the same order; an
            // extra, missing or reordered holder fails.
            if (!holders.Select(h => h.Inventory.Observation).SequenceEqual(expected))
                throw new InvalidDataException("package_holders_original_tuple_changed");
            foreach (var holder in holders)
            {
                holder.RequireCurrentWindows(terminal.Binding.OwnerSid);
                // A holder already confirmed as removed rejects the whole run.
                if (holder.RemovalConfirmed) throw new InvalidDataException("package_holders_already_removed");
            }
            CurrentAll();
            if (consume is not null)
            {
                // consume receives the intents bytes as its byte array and CurrentAll as its
                // action, so it can re-check liveness itself.
                consume(context, approved, intentBytes, holders, CurrentAll, graph);
                CurrentAll();
            }
            receipt = new PackageRemovalHolderReceipt(
                "cylavan.package-removal-holder-receipt.v1",
                intentsFile.Sha256,
                phaseFile.Sha256,
                holders.Count,
                consume is null ? "ORIGINAL_PACKAGE_READ_DELETE_HOLDERS_MATCHED_NO_OPERATION_OR_REMOVAL" : "INTERNAL_NATIVE_PACKAGE_CALLBACK_COMPLETE_NO_PERSISTED_CAPABILITY",
                "NOT_GRANTED",
                "NOT_CONFIRMED",
                "NOT_GRANTED");
        }
        // If this returns without invoking Terminal, receipt is still null and the next line
        // throws.
        UninstallIdentityResume.ResumeHeldWindows(context, approved, raw, batch, dataProgress, intents, current, dataDirectory, identityIntents, directory, null, Terminal, null);
        return receipt ?? throw new InvalidDataException("package_holders_receipt_required");
    }
}
