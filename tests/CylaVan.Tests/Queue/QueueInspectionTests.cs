/*
 * Tests the two read-side views of encrypted queues: the retention sweep over every session folder
 * of a source, and snapshot inspection of a queue file through a read-only SQLite connection or
 * from bytes held in memory. Queues are first written through QueueFixture.Open and closed again,
 * so the inspections only see what reached the file. Refusals are ContractExceptions compared by
 * Code; a wrong key of the right length instead ends in a CryptographicException.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Queue;

public sealed class QueueInspectionTests
{
    private static readonly DateTimeOffset Now = QueueFixture.Now;

    /// <summary>
    /// Asserts that the action throws a ContractException with exactly this code.
    /// </summary>
    private static void Refused(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<ContractException>(action).Code);

    [Fact]
    public void RetentionSweepPurgesEverySessionQueueOfASource()
    {
        using var f = new QueueFixture();
        // Session folder "0" holds two captured events and "1" holds one, three events in all.
        foreach (var (session, events) in new[] { ("0", 2), ("1", 1) })
        {
            using (var q = f.Open(Path.Combine("source", session, "queue.db")))
                for (var i = 1; i <= events; i++) q.Capture(Guid.NewGuid(), "ui.focus_observed", i, f.Policy, f.Issuer, Now);
            // A one-byte key file sits next to each queue; the sweep gets its key from the Load
            // delegate, not from this file.
            File.WriteAllBytes(f.PathOf(Path.Combine("source", session, "queue-key.dpapi")), [1]);
        }
        // Folder "01" has no queue at all, so it is counted as failed without its key ever being
        // loaded.
        Directory.CreateDirectory(f.PathOf(Path.Combine("source", "01")));
        var loaded = new List<string>();
        // The loader records which session folders asked for a key and returns a copy of the
        // fixture key.
        byte[] Load(string session, SourceScope scope) { loaded.Add(Path.GetFileName(session)); return f.Key.ToArray(); }

        // At Now+73h both session queues complete and "01" fails; the last field, 3, matches the
        // two plus one captured events and drops to 0 on the next sweep once they are gone.
        Assert.Equal(new QueueRetentionSweepResult(2, 1, 3), QueueRetentionSweep.Run(f.PathOf("source"), f.Scope, Load, Now.AddHours(73)));
        Assert.Equal(["0", "1"], loaded);
        Assert.Equal(new QueueRetentionSweepResult(2, 1, 0), QueueRetentionSweep.Run(f.PathOf("source"), f.Scope, Load, Now.AddHours(74)));
        // The two events purged from session "0" stay counted as expired and not yet reported
        // after the queue is reopened.
        using (var q = f.Open(Path.Combine("source", "0", "queue.db"), existing: true))
            Assert.Equal(2, q.UnreportedExpiredCount);
        // A source folder that does not exist yields an empty result rather than an error.
        Assert.Equal(new QueueRetentionSweepResult(0, 0, 0), QueueRetentionSweep.Run(f.PathOf("absent"), f.Scope, Load, Now));
        // A session whose key cannot be loaded fails alone.
        var failing = QueueRetentionSweep.Run(f.PathOf("source"), f.Scope, (_, _) => throw new CryptographicException(), Now);
        // With a loader that always throws, none of the three session folders completes.
        Assert.Equal((0, 3), (failing.Completed, failing.Failed));
        Refused("retention_path", () => QueueRetentionSweep.RequirePlainPath(f.PathOf("source"), false));
    }

    [Fact]
    public void SnapshotsInspectEveryCiphertextWithoutWriting()
    {
        using var f = new QueueFixture();
        var path = f.PathOf("queue.db");
        using (var q = f.Open())
        {
            // Both events are captured into one session queue two hours apart, so only the first
            // is old enough to expire at Now+73h.
            q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
            q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Policy, f.Issuer, Now.AddHours(2));
            // The first event expires into a gap; the second goes into the pending batch.
            q.PrepareBatch(QueueFixture.KeyId, f.SourceKey, Now.AddHours(73));
        }
        // The file bytes before inspection are kept to prove later that neither inspection wrote
        // to the file.
        var before = File.ReadAllBytes(path);
        // Both connections open the file read-only without pooling; they differ only in whether
        // query_only is switched on, and the other runs a plain SELECT instead.
        SqliteConnection ReadOnly(bool queryOnly)
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            db.Open();
            using var pragma = db.CreateCommand();
            pragma.CommandText = queryOnly ? "PRAGMA query_only=ON;" : "SELECT 1;";
            pragma.ExecuteNonQuery();
            return db;
        }
        QueueSnapshotScopeObservation observed;
        using (var db = ReadOnly(true))
        {
            observed = QueueSnapshotScope.Inspect(db, f.Key, f.Scope);
            // The snapshot sees the one remaining event, its pending batch and the single gap left
            // by the expired event, and reports data deletion as not granted.
            Assert.Equal((1L, 1L, 1L, "NOT_GRANTED"), (observed.Events, observed.Pending, observed.Gaps, observed.DataDeletionAuthorization));
            Refused("queue_snapshot_scope", () => QueueSnapshotScope.Inspect(db, f.Key, f.Scope with { ProjectId = Guid.NewGuid() }));
            // A random 32-byte key has a valid length but decrypts nothing, so the failure comes
            // from cryptography; a 16-byte key is refused by its length first.
            Assert.ThrowsAny<CryptographicException>(() => QueueSnapshotScope.Inspect(db, RandomNumberGenerator.GetBytes(32), f.Scope));
            Refused("queue_snapshot_key", () => QueueSnapshotScope.Inspect(db, new byte[16], f.Scope));
        }
        // A read-only connection alone is not enough; without query_only the inspection refuses.
        using (var db = ReadOnly(false))
            Refused("queue_snapshot_query_only", () => QueueSnapshotScope.Inspect(db, f.Key, f.Scope));

        // The memory snapshot receives each file as a named writer into a stream, here replaying
        // the bytes read from disk.
        var inputs = new Dictionary<string, Action<Stream>> { ["queue.db"] = s => s.Write(before) };
        // Inspecting the same bytes in memory must give an observation equal to the one from the
        // file.
        Assert.Equal(observed, QueueMemorySnapshot.Inspect(inputs, f.Key, f.Scope));
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.ThrowsAny<CryptographicException>(() => QueueMemorySnapshot.Inspect(inputs, RandomNumberGenerator.GetBytes(32), f.Scope));
        Refused("queue_memory_key", () => QueueMemorySnapshot.Inspect(inputs, new byte[31], f.Scope));
        // Any input besides queue.db is refused, even an empty one.
        Refused("queue_memory_inputs", () => QueueMemorySnapshot.Inspect(new Dictionary<string, Action<Stream>>
            { ["queue.db"] = s => s.Write(before), ["other.db"] = _ => { } }, f.Key, f.Scope));
    }
}
