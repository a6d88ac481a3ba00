using Microsoft.Win32.SafeHandles;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// An original file held by a READ|DELETE handle under an owner check. It is removed only through
/// that same handle, after the caller's step checks pass, so the file inventoried is the file
/// removed. Only OpenWindows builds one.
/// </summary>
internal sealed class NativeRemovalInventoryFile : IDisposable
{
    private readonly string owner;

    private NativeRemovalInventoryFile(NativeInventoryFile inventory, string owner)
    {
        Inventory = inventory; this.owner = owner;
    }

    internal NativeInventoryFile Inventory { get; }
    internal bool RemovalConfirmed { get; private set; }
    internal SafeFileHandle HandleWindows => Inventory.HeldStream.SafeFileHandle;

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    internal static NativeRemovalInventoryFile OpenWindows(string path, long maximum, string ownerSid, bool exclusive = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        var result = new NativeRemovalInventoryFile(NativeInventoryFile.OpenRemovalWindows(path, maximum, exclusive), ownerSid);
        try { result.RequireCurrentWindows(ownerSid); return result; }
        catch { result.Dispose(); throw; }
    }

    internal void RequireCurrentWindows(string ownerSid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Require(ownerSid == owner && !RemovalConfirmed, "removal_inventory_changed");
        NativeRotationOriginInventory.CheckOwnerWindows(Inventory, owner);
    }

    /// <summary>Removed through this holder, and nothing has appeared at the path since.</summary>
    internal void RequireConfirmedAbsentWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Require(RemovalConfirmed && !NativeCaptureResume.Present(Inventory.Observation.Path), "removal_inventory_not_absent");
    }

    /// <summary>Checks the publisher through the held handle; opening the file again would be denied.</summary>
    internal AuthenticodeFileLease VerifyPublisherWindows(string publisherSha256, string ownerSid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        RequireCurrentWindows(ownerSid);
        var lease = AuthenticodeFileLease.VerifyBorrowedWindows(Inventory.HeldStream, Inventory.Observation.Path,
            Inventory.Observation.Sha256, publisherSha256);
        try { RequireCurrentWindows(ownerSid); return lease; }
        catch { lease.Dispose(); throw; }
    }

    internal void RemoveMatchedPackageWindows(NativeUninstallCurrentInventory current, PackageOperationStep step, NativeInventoryFile armed)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Remove(() => { current.RequireMatchedPackageRemovalWindows(this, step, armed); current.RequirePackageRemovalParentWindows(this); });
    }

    internal NativeDataRemovalConfirmation RemoveMatchedDataWindows(NativeUninstallCurrentInventory current)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Remove(() => current.RequireMatchedDataRemovalWindows(this));
        return NativeDataRemovalConfirmation.FromConfirmedWindows(this);
    }

    internal void RemoveMatchedControlWindows(NativeRecoveredControlHandoff handoff, NativeControlOperationIO operation,
        ControlOperationStep step, NativeInventoryFile armed)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Remove(() => handoff.RequireStepWindows(operation, step, this, armed));
    }

    internal void RemoveMatchedControlRecoveryWindows(NativeRecoveredControlHandoff handoff, NativeControlResumeIO io,
        ControlOperationStep step, NativeInventoryFile arm)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("removal_inventory_requires_native_windows");
        Remove(() => handoff.RequireRecoveryStepWindows(io, step, this, arm));
    }

    /// <summary>
    /// The caller's checks run between two checks of this holder, right before the delete is set on
    /// the handle; closing the handle then removes the name.
    /// </summary>
    private void Remove(Action revalidate)
    {
        RequireCurrentWindows(owner);
        revalidate();
        RequireCurrentWindows(owner);
        NativeBoundMarkerDelete.DispositionWindows(HandleWindows);
        Inventory.Dispose();
        RemovalConfirmed = !NativeCaptureResume.Present(Inventory.Observation.Path);
        RequireConfirmedAbsentWindows();
    }

    public void Dispose() => Inventory.Dispose();
}
