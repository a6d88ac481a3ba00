using Microsoft.Win32.SafeHandles;
using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>Unique non-inheritable queue-use lock plus a shared installer-resolution marker.</summary>
public sealed class UpdateQuiescenceLease : IDisposable
{
    /// <summary>
    /// Null after Dispose, so IsDisposed and RequireUseHeld treat a null handle as released.
    /// </summary>
    FileStream? held;
    FileStream? markerHeld;

    UpdateQuiescenceLease(string policy, FileStream stream, FileStream marker) { PolicyPath = policy; held = stream; markerHeld = marker; }

    /// <summary>Policy file authenticated by the queue-use identity.</summary>
    public string PolicyPath { get; }
    /// <summary>A live lease can never grant update authority; UpdateBarrierBoundary owns that decision.</summary>
    public string InstallAuthorization => "NOT_GRANTED";
    /// <summary>True when released.</summary>
    public bool IsDisposed => held is null;

    /// <summary>Holds only an existing barrier file and use lock; never creates either and always retains unique-use ownership.</summary>
    public static UpdateQuiescenceLease AcquireExisting(CollectorProfile profile)
    {
        profile.Scope.Validate();
        var policy = profile.PolicyPath;
        // Only a fully qualified, already normalized policy path is accepted, so the ".use.lock"
        // sibling and the ancestor walk refer to the same location the caller named.
        if (!Path.IsPathFullyQualified(policy) || Path.GetFullPath(policy) != policy) throw new ContractException("update_quiescence_path");
        var barrier = UpdateBarrier.PathFor(profile);
        var useLockPath = policy + ".use.lock";
        FileStream? use = null;
        FileStream? markerHeld = null;
        try
        {
            // Every ancestor of the policy directory up to the root is checked, because one
            // reparse point anywhere in the chain could redirect both lock files elsewhere.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(policy)!);
                 directory is not null; directory = directory.Parent)
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new ContractException("update_quiescence_reparse");
            RequireRegular(barrier);
            RequireRegular(useLockPath);
            // The barrier is opened read-only with FileShare.Read: other readers can still hold
            // it, but no one can write or delete it while this handle lives.
            markerHeld = new FileStream(barrier, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            // FileShare.None makes the use lock exclusive; a second lease, in this process or
            // another, fails here with an IOException.
            use = new FileStream(useLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Checked again after opening so that a swap to a directory or reparse point between
            // the first check and the open is caught.
            RequireRegular(barrier);
            RequireRegular(useLockPath);
            return new UpdateQuiescenceLease(policy, use, markerHeld);
        }
        catch { use?.Dispose(); markerHeld?.Dispose(); throw; }
    }

    static void RequireRegular(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new ContractException("update_quiescence_nonregular");
    }

    /// <summary>Fail closed after release; used by publishers and purge across their entire critical section.</summary>
    public void RequireHeld()
    {
        RequireUseHeld();
        // A handle closed outside this class counts as released even though the field is still
        // set.
        if (markerHeld is null || markerHeld.SafeFileHandle.IsClosed || markerHeld.SafeFileHandle.IsInvalid)
            throw new ContractException("update_quiescence_released");
    }

    /// <summary>Live unique-use proof without requiring an in-runtime marker share handle.</summary>
    internal void RequireUseHeld()
    {
        if (held is null || held.SafeFileHandle.IsClosed || held.SafeFileHandle.IsInvalid)
            throw new ContractException("update_quiescence_released");
    }

    /// <summary>Marker handle, retained only while the queue-use lock remains held.</summary>
    internal SafeFileHandle MarkerHandleWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        RequireHeld(); return markerHeld!.SafeFileHandle;
    }

    /// <summary>After native handle-guarded resolution only; the unique queue lock remains held.</summary>
    internal void ReleaseMarkerKeepUseLockWindows(ReadOnlySpan<byte> expected)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        RequireMarkerBytes(expected);
        // Only the barrier handle is dropped; the exclusive use lock stays open, and
        // RequireUseHeld confirms it afterwards.
        markerHeld!.Dispose(); markerHeld = null; RequireUseHeld();
    }

    /// <summary>The exact marker opened by this process remains held; name equality is never accepted on its own.</summary>
    public void RequireMarkerBytes(ReadOnlySpan<byte> expected)
    {
        RequireHeld();
        // Expected content must be 1 to 4096 bytes and exactly as long as the open barrier file; a
        // length mismatch fails before any read.
        if (expected.Length is <= 0 or > 4096 || markerHeld!.Length != expected.Length)
            throw new ContractException("update_quiescence_marker_binding");
        var observed = new byte[expected.Length];
        // Rewinds first because an earlier check may have left the stream at the end.
        markerHeld.Position = 0;
        markerHeld.ReadExactly(observed);
        if (!observed.AsSpan().SequenceEqual(expected))
            throw new ContractException("update_quiescence_marker_binding");
    }

    /// <summary>Always closes this instance's live-use lease.</summary>
    public void Dispose()
    {
        try { held?.Dispose(); }
        finally { held = null; }
        // Each handle is released in its own try/finally so a failing first Dispose still clears
        // and releases the second.
        try { markerHeld?.Dispose(); }
        finally { markerHeld = null; }
    }
}
