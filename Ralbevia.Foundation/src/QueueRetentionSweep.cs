/*
 * Sweeps each numbered session directory under a source directory, opening that session's existing
 * encrypted queue and purging entries expired as of a given time. Every path involved is first
 * checked to be local, not a reparse point and of the expected kind. A key is fetched per session
 * from the caller's delegate and zeroed afterwards. Failures of known kinds are counted per
 * session, so one bad session does not stop the rest.
 */
namespace Ralbevia.Foundation;

using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

public sealed record QueueRetentionSweepResult(
    int Completed,
    int Failed,
    long Expired)
{
    /// <summary>
    /// A run with zero sessions also counts as complete.
    /// </summary>
    public bool Complete => Failed == 0;
}

public static class QueueRetentionSweep
{
    /// <summary>
    /// Throws ContractException unless the full path is off the network, has no reparse point on
    /// itself or any ancestor, and is a directory exactly when the flag says so; a missing path
    /// surfaces as File/DirectoryNotFoundException from File.GetAttributes.
    /// </summary>
    public static void RequirePlainPath(string path, bool directory)
    {
        path = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(path)!;
            if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
                new DriveInfo(root).DriveType == DriveType.Network)
                throw new ContractException("retention_network_path");
        }
        var attributes = File.GetAttributes(path);
        var reparse = (attributes & FileAttributes.ReparsePoint) != 0;
        var actualDirectory = (attributes & FileAttributes.Directory) != 0;
        if (reparse || actualDirectory != directory) throw new ContractException("retention_path");
        DirectoryInfo? parent = Directory.GetParent(path);
        while (parent is not null)
        {
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new ContractException("retention_path");
            parent = parent.Parent;
        }
    }

    public static QueueRetentionSweepResult Run(
        string sourceDirectory,
        SourceScope scope,
        Func<string, SourceScope, byte[]?> loadExistingKey,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        scope.Validate();
        sourceDirectory = Path.GetFullPath(sourceDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        // A missing source directory is treated as nothing to sweep rather than a failure.
        try { RequirePlainPath(sourceDirectory, true); }
        catch (DirectoryNotFoundException) { return new(0, 0, 0); }
        catch (FileNotFoundException) { return new(0, 0, 0); }
        // Taking 257 lets more than 256 sessions be detected without enumerating them all.
        var sessions = Directory.EnumerateDirectories(sourceDirectory).Take(257).ToArray();
        if (sessions.Length > 256) throw new ContractException("retention_sessions");
        var completed = 0;
        var failed = 0;
        long expired = 0;
        // Ordinal string order, so "10" is visited before "2".
        foreach (var session in sessions.Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[]? key = null;
            try
            {
                var ordinal = Path.GetFileName(session);
                // Only canonical decimal names pass: "7" is accepted, "07" fails the round-trip
                // and "+7" fails NumberStyles.None.
                if (!int.TryParse(ordinal, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) ||
                    value < 0 || value.ToString(System.Globalization.CultureInfo.InvariantCulture) != ordinal)
                    throw new ContractException("retention_session");
                RequirePlainPath(session, true);
                var queue = Path.Combine(session, "queue.db");
                RequirePlainPath(queue, false);
                RequirePlainPath(Path.Combine(session, "queue-key.dpapi"), false);
                foreach (var entry in Directory.EnumerateFiles(session, "queue.db*"))
                    RequirePlainPath(entry, false);
                // This method owns the returned key and clears it in finally, even when the
                // session fails.
                key = loadExistingKey(session, scope);
                using var store = new EncryptedQueue(queue, key, scope, requireExisting: true);
                var removedBefore = store.ExpiredCount;
                store.PurgeExpired(now, cancellationToken);
                // The growth in ExpiredCount across the purge is added. Checked arithmetic raises
                // OverflowException, which the filter below does not catch, so an overflow ends
                // the whole run.
                expired = checked(expired + store.ExpiredCount - removedBefore);
                completed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                CryptographicException or ContractException or SqliteException)
            {
                failed++;
            }
            finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
        }
        return new(completed, failed, expired);
    }
}
