/*
 * Pairs a recovered uninstall data frame with a live Windows identity snapshot, and keeps checking
 * that the recorded identity metadata and removal intents still agree with the current keys and
 * certificates. Opening builds the data frame, takes its identity material, captures the snapshot
 * and checks everything once before returning the frame. Every read goes through
 * RequireCurrentWindows, which runs an identity check on both sides of the data check, so material
 * and observations are returned only after the state passed checks around the read. The public
 * entry point opens a frame, produces a single observation and disposes the frame.
 */
using System;
using System.IO;
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

public sealed record CurrentRecoveredIdentityObservation(string Protocol, string RequestSha256,
    int PreservedKeys, int PreservedCertificates, int SelectedKeysAbsent,
    int SelectedCertificatesAbsent, bool Renewed, string Status, string NativeGraphAdmission,
    string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);

internal sealed class NativeRecoveredIdentityFrame : IDisposable
{
    private readonly NativeRecoveredDataFrame data;
    private readonly NativeIdentitySnapshot snapshot;
    private readonly IdentityInventoryMetadata original;
    private readonly IdentityRemovalIntents intents;
    private readonly bool renewed;
    private bool disposed;

    private NativeRecoveredIdentityFrame(NativeRecoveredDataFrame data,
        NativeIdentitySnapshot snapshot, IdentityInventoryMetadata original,
        IdentityRemovalIntents intents, bool renewed)
    {
        this.data = data; this.snapshot = snapshot; this.original = original;
        this.intents = intents; this.renewed = renewed;
    }

    /// <summary>
    /// Uses the non-residual data frame, because the shared path receives a null journal.
    /// </summary>
    internal static NativeRecoveredIdentityFrame OpenWindows(string directory, string requestPin,
        string manifestPin) => OpenCoreWindows(directory, requestPin, manifestPin, null);

    /// <summary>
    /// Passing a journal makes the shared path open the data frame through
    /// NativeRecoveredDataFrame.OpenResidualWindows instead.
    /// </summary>
    internal static NativeRecoveredIdentityFrame OpenResidualWindows(string directory,
        string requestPin, string manifestPin, NativeRecoveredControlJournal journal) =>
        OpenCoreWindows(directory, requestPin, manifestPin, journal);

    private static NativeRecoveredIdentityFrame OpenCoreWindows(string directory,
        string requestPin, string manifestPin, NativeRecoveredControlJournal journal)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("current_recovered_identities_requires_native_windows");
        // Each local is cleared once ownership moves on, so the catch disposes only what nothing
        // else owns yet.
        NativeRecoveredDataFrame retained = null; NativeIdentitySnapshot current = null; NativeRecoveredIdentityFrame frame = null;
        try
        {
            retained = journal == null
                ? NativeRecoveredDataFrame.OpenWindows(directory, requestPin, manifestPin)
                : NativeRecoveredDataFrame.OpenResidualWindows(directory, requestPin, manifestPin, journal);
            // Item1, Item2 and Item3 become the original metadata, the removal intents and the
            // renewed flag.
            var material = retained.IdentityMaterialWindows();
            current = NativeIdentitySnapshot.OpenWindows(includeExternalEvents: false);
            frame = new NativeRecoveredIdentityFrame(retained, current, material.Item1,
                material.Item2, material.Item3);
            // From here the frame owns both resources; clearing the locals stops the catch from
            // disposing them twice, and if the first check throws, frame.Dispose releases them.
            retained = null; current = null; frame.RequireCurrentWindows();
            return frame;
        }
        catch { frame?.Dispose(); current?.Dispose(); retained?.Dispose(); throw; }
    }

    private void RequireIdentitiesWindows()
    {
        snapshot.RequireCurrentWindows();
        // Its return value is discarded, so it matters here only through its side effects or by
        // throwing.
        RecoveredTerminalIdentities.CurrentCore(original, intents, snapshot.Keys, snapshot.Certificates);
    }

    internal NativeRecoveredControlFrame ControlFrame => data.ControlFrame;

    internal void RequireCurrentWindows()
    {
        // The disposed flag set by Dispose makes every later check, read or observation fail.
        if (disposed) throw new InvalidDataException("current_identity_frame_released");
        // Identity state is checked both before and after the data frame's check, not just once.
        RequireIdentitiesWindows(); data.RequireCurrentWindows(); RequireIdentitiesWindows();
    }

    internal (InstallationUninstallRequest Request, UninstallCombinedInventory Inventory, byte[] Intent, bool Renewed)
        PackageMaterialWindows()
    {
        RequireCurrentWindows();
        var material = data.PackageMaterialWindows();
        // Checking again after the read means the returned material was obtained between two
        // successful checks.
        RequireCurrentWindows(); return material;
    }

    internal CurrentRecoveredIdentityObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // Preserved counts come from the live snapshot and absent counts from the removal intents;
        // the remaining strings always report nothing as admitted, granted or confirmed.
        return new CurrentRecoveredIdentityObservation(
            "cylavan.current-recovered-identity-observation.v1", intents.Binding.RequestSha256,
            snapshot.Keys.Length, snapshot.Certificates.Length, intents.Keys.Length,
            intents.Certificates.Length, renewed,
            "ACTUAL_PRESERVED_IDENTITIES_AND_SELECTED_ABSENCE_HELD_WHOLE_GRAPH_NOT_ADMITTED",
            "NOT_ADMITTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    public void Dispose()
    {
        // A second call returns at once, so the owned resources are released only once.
        if (disposed) return; disposed = true;
        // The finally releases the data frame even if disposing the snapshot throws.
        try { snapshot.Dispose(); } finally { data.Dispose(); }
    }
}

public static class InstallationUninstallCurrentRecoveredIdentities
{
    public static CurrentRecoveredIdentityObservation InspectWindows(string directory,
        string requestPin, string manifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("current_recovered_identities_requires_native_windows");
        // The using disposes the frame once the observation has been built, and also when building
        // it throws.
        using var frame = NativeRecoveredIdentityFrame.OpenWindows(directory, requestPin, manifestPin);
        return frame.ObserveWindows();
    }
}
