using System.Security.Cryptography;
using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>One UI recording session: the profile's encrypted queue under held use and capture locks.</summary>
public sealed class RecordingSession : IDisposable
{
    readonly CollectorProfile profile;
    readonly FileStream use;
    readonly FileStream capture;
    readonly EncryptedQueue queue;
    readonly ECDsa issuer;
    readonly Guid sessionId = Guid.NewGuid();

    public RecordingSession(CollectorProfile profile)
    {
        // Both update barriers come before the Windows identity, DPAPI, storage or queue is touched,
        // so a refused session leaves nothing behind.
        UpdateBarrier.RequireClear(profile);
        UpdateCapturePause.RequireClear(profile);
        this.profile = profile;
        FileStream? useLock = null, captureLock = null;
        ECDsa? issuerKey = null;
        try
        {
            // Shared, like the uploader's hold: capture and upload run side by side, while an
            // update's quiescence lease or an Enroll maintenance command cannot take it exclusively.
            useLock = new FileStream(profile.PolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            var directory = UserStorage.DirectoryFor(profile.Scope);
            captureLock = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            issuerKey = profile.OpenIssuer();
            var queueKey = UserStorage.LoadOrCreateKey(directory, profile.Scope);
            try { queue = new EncryptedQueue(Path.Combine(directory, "queue.db"), queueKey, profile.Scope); }
            finally { CryptographicOperations.ZeroMemory(queueKey); }
        }
        catch { issuerKey?.Dispose(); captureLock?.Dispose(); useLock?.Dispose(); throw; }
        use = useLock; capture = captureLock; issuer = issuerKey;
    }

    /// <summary>Both barriers, then the policy read afresh must still be valid now.</summary>
    public void CheckPolicy()
    {
        UpdateBarrier.RequireClear(profile);
        UpdateCapturePause.RequireClear(profile);
        queue.CheckPolicy(profile.ReadPolicy(), issuer, DateTimeOffset.UtcNow);
    }

    /// <summary>Records one captured observation ("ui.focus_observed" or "ui.invoke_observed").</summary>
    public void Record(string eventType, DateTimeOffset occurredAt, long monotonicMs) =>
        queue.Capture(sessionId, eventType, monotonicMs, profile.ReadPolicy(), issuer, DateTimeOffset.UtcNow, occurredAt);

    public void Dispose()
    {
        queue.Dispose();
        capture.Dispose();
        use.Dispose();
        issuer.Dispose();
    }
}
