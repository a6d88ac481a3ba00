using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Updates;

/// <summary>
/// Holds an initialized journal open: the read-only file handle and the read snapshot's
/// transaction keep writers out until Dispose, and RequireCurrent proves the bytes are still the
/// ones that were read back.
/// </summary>
public sealed class InitializedUpdateJournalLease(FileStream file, SqliteConnection connection,
    SqliteTransaction transaction, byte[] fileSha256, InitializedUpdateJournal readback) : IDisposable
{
    bool disposed;

    public InitializedUpdateJournal Readback { get; } = readback;

    public void RequireCurrent()
    {
        if (disposed) throw new InvalidDataException("update_bootstrap_released");
        // The held handle is hashed rather than the path: opening and closing a second descriptor
        // would drop the SQLite locks this process holds on POSIX.
        file.Position = 0;
        var current = SHA256.HashData(file);
        file.Position = 0;
        if (!CryptographicOperations.FixedTimeEquals(current, fileSha256))
            throw new InvalidDataException("update_bootstrap_changed");
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { transaction.Dispose(); }
        finally { try { connection.Dispose(); } finally { file.Dispose(); } }
    }
}
