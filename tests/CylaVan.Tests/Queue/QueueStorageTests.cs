/*
 * Tests how an encrypted queue limits its storage and maintains its SQLite file: a byte quota and
 * a storage budget that stop capture, compaction after a purge, and migration of queues in an
 * older layout. Each block opens a queue from QueueFixture with its own settings and disposes it
 * before the next, so state such as the quota stop is read back from the file on reopening.
 * Refusals are ContractExceptions compared by Code.
 */
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Queue;

public sealed class QueueStorageTests
{
    private static readonly DateTimeOffset Now = QueueFixture.Now;

    private static void Refused(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<ContractException>(action).Code);

    [Fact]
    public void QuotaStopsCaptureAndCountsEachStop()
    {
        using var f = new QueueFixture();
        var session = Guid.NewGuid();
        long used;
        using (var q = f.Open())
        {
            q.Capture(session, "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
            // The test's own size estimate for what is stored: each event's canonical JSON length
            // plus 28 bytes.
            used = q.Peek(Now).Sum(e => CanonicalJson.Encode(e).Length + 28L);
            Assert.False(q.QuotaStopped);
        }
        // Reopened with a quota only 100 bytes above that estimate, the queue is expected to have
        // no room for a second event.
        using (var q = f.Open(quota: used + 100))
        {
            Refused("quota_blocked", () => q.Capture(session, "ui.focus_observed", 2, f.Policy, f.Issuer, Now));
            // A second refused capture does not start a new stop, so the stop count remains 1.
            Refused("quota_blocked", () => q.Capture(session, "ui.focus_observed", 2, f.Policy, f.Issuer, Now));
            Assert.True(q.QuotaStopped);
            Assert.Equal(1, q.QuotaStopCount);
            // A quota stop refuses new events but keeps the one already stored.
            Assert.Single(q.Peek(Now));
        }
        // Reopened with the default quota of 2 GiB, the same queue accepts the next event.
        using (var q = f.Open())
        {
            // The next stored event ends the stop; the count of stops stays.
            q.Capture(session, "ui.focus_observed", 2, f.Policy, f.Issuer, Now);
            Assert.False(q.QuotaStopped);
            Assert.Equal(1, q.QuotaStopCount);
        }
        // A small storage budget stops capture before the files reach it.
        using (var q = f.Open("small/queue.db", budget: new QueueStorageBudget(1_048_576, 65_536)))
        {
            var stopped = 0;
            // Captures continue until the first quota refusal or 1999 attempts, whichever comes
            // first.
            for (var i = 1; stopped == 0 && i < 2000; i++)
                try { q.Capture(session, "ui.focus_observed", i, f.Policy, f.Issuer, Now); }
                catch (ContractException e) when (e.Code == "quota_blocked") { stopped = i; }
            // Stopping at attempt 2 or later proves at least one event fit before the budget
            // stopped capture.
            Assert.InRange(stopped, 2, 1999);
            Assert.True(q.QuotaStopped);
            Assert.True(q.StorageUsage.BudgetedBytes <= 1_048_576);
        }
        // The file remembers its budget, so reopening it without one is refused.
        Refused("queue_storage_configuration", () => f.Open("small/queue.db"));
        // A first budget value one byte under 1 MiB is refused, and so is a second value of
        // 600,000 while 65,536 was accepted above.
        Refused("queue_storage_configuration", () => f.Open("other.db", budget: new QueueStorageBudget(1_048_575)));
        Refused("queue_storage_configuration", () => f.Open("other.db", budget: new QueueStorageBudget(1_048_576, 600_000)));
    }

    [Fact]
    public void CompactionReleasesFreedPages()
    {
        using var f = new QueueFixture();
        using var q = f.Open();
        var session = Guid.NewGuid();
        // Forty events are captured and all purged at Now+73h, leaving their pages free in the
        // file.
        for (var i = 1; i <= 40; i++) q.Capture(session, "ui.focus_observed", i, f.Policy, f.Issuer, Now);
        q.PurgeExpired(Now.AddHours(73));

        // Compaction is expected to complete with no free pages left and a smaller file than
        // before.
        var result = q.Compact();
        Assert.Equal(("complete", 0L), (result.Status, result.FreePages));
        Assert.True(result.AfterBytes < result.BeforeBytes);
    }

    [Fact]
    public void LegacyQueuesMigrateOnlyWhenEmpty()
    {
        using var f = new QueueFixture();
        // Both files get only a bare meta table, the shape the queue treats as its older storage
        // format.
        foreach (var name in new[] { "empty.db", "busy.db" })
        {
            using var legacy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = f.PathOf(name), Pooling = false }.ToString());
            legacy.Open();
            using var create = legacy.CreateCommand();
            create.CommandText = "CREATE TABLE meta (name TEXT PRIMARY KEY, value TEXT NOT NULL);";
            create.ExecuteNonQuery();
        }
        using (var q = f.Open("empty.db"))
        {
            // Compaction is refused as legacy_format until the migration has run.
            Assert.Equal("legacy_format", q.Compact().Status);
            // An empty legacy queue migrates, after which compaction completes and capture works
            // as usual.
            Assert.True(q.MigrateStorageFormat().Complete);
            Assert.True(q.Compact().Complete);
            q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
            Assert.Single(q.Peek(Now));
        }
        using (var q = f.Open("busy.db"))
        {
            // A legacy queue still accepts captures, but once it holds data the migration refuses
            // and compaction stays blocked.
            q.Capture(Guid.NewGuid(), "ui.focus_observed", 1, f.Policy, f.Issuer, Now);
            Refused("queue_migration_pending", () => q.MigrateStorageFormat());
            Assert.Equal("legacy_format", q.Compact().Status);
            Assert.Single(q.Peek(Now));
        }
    }
}
