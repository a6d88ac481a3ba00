/*
 * Wraps an observed data file in a confirmation object that can be built only on Windows, from an
 * inventory holder whose removal was confirmed. It also declares records for single-file and batch
 * data-removal descriptors, markers, receipts and plans.
 */
using Ralbevia.Foundation;
using CylaVan.Windows;

namespace CylaVan.Installer;

internal sealed class NativeDataRemovalConfirmation
{
    internal InventoryDataFile File { get; }
    private NativeDataRemovalConfirmation(InventoryDataFile file) => File = file;

    internal static NativeDataRemovalConfirmation FromConfirmedWindows(
        NativeRemovalInventoryFile holder)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "data_removal_confirmation_requires_windows");
        // A null holder and an unconfirmed holder are rejected the same way, so the private
        // constructor is reached only after confirmation.
        if (holder is null || !holder.RemovalConfirmed)
            throw new InvalidDataException("data_removal_native_confirmation_required");
        return new(holder.Inventory.Observation);
    }
}

public sealed record SingleDataRemovalDescriptor(string Protocol,
    UninstallCleanupAttemptBinding Binding, string PlanSha256, InventoryDataFile File);
public sealed record SingleDataRemovalMarker(string Protocol, string DescriptorSha256,
    string Status);
public sealed record SingleDataRemovalReceipt(string Protocol, string DescriptorSha256,
    InventoryDataFile File, string Status, string UninstallCompletion,
    string CaptureAuthorization);
public sealed record BatchDataRemovalPlan(string Protocol, UninstallCleanupAttemptBinding Binding,
    string PlanSha256, InventoryDataFile[] Selected, InventoryDataFile[] Preserved);
