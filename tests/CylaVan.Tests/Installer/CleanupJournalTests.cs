using CylaVan.Installer;
using Microsoft.Data.Sqlite;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class CleanupJournalTests
{
    [Fact]
    public void Cleanup_attempt_is_prepared_once_and_read_back_only_for_its_binding()
    {
        using var fixture = new InstallerFixture();
        var binding = InstallerFixture.CleanupBinding(2);
        var path = fixture.Under("attempt.sqlite");
        var checks = 0;

        // One BeginCore call runs the check four times.
        var prepared = UninstallCleanupAttemptJournal.BeginCore(path, binding, () => checks++);
        var bytes = File.ReadAllBytes(path);

        Assert.Equal(4, checks);
        Assert.Equal(("PREPARED_NOTHING_REMOVED", "NOT_GRANTED", "NOT_GRANTED"), (prepared.Status, prepared.RemovalAuthorization, prepared.CaptureAuthorization));
        // The binding hash is the SHA-256 of the encoded binding.
        Assert.Equal(InstallerFixture.Hash(UninstallCleanupAttemptJournal.Encode(binding)), prepared.BindingSha256);
        Assert.Equal(prepared, UninstallCleanupAttemptJournal.ReadCore(path, binding));
        Assert.Throws<IOException>(() => UninstallCleanupAttemptJournal.BeginCore(path, binding, () => { }));
        foreach (var changed in new[] { binding with { UninstallId = Guid.NewGuid() }, binding with { FenceSha256 = InstallerFixture.E }, binding with { Profiles = 1 } })
            Assert.Equal("cleanup_attempt_state", Assert.Throws<InvalidDataException>(() => UninstallCleanupAttemptJournal.ReadCore(path, changed)).Message);
        // The reads above, including the refused ones, leave the file byte-identical.
        Assert.Equal(bytes, File.ReadAllBytes(path));

        // Three outside edits are made in turn: switching to WAL, forcing a status past the check
        // constraint, and adding a view. Each one must make the read fail.
        foreach (var sql in new[] { "PRAGMA journal_mode=WAL;", "PRAGMA ignore_check_constraints=ON; UPDATE cleanup_attempt SET status='REMOVED';", "CREATE VIEW extra AS SELECT 1;" })
        {
            // Pooling is off so the connection releases the file before it is overwritten with the
            // snapshot.
            using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString())) { db.Open(); using var c = db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
            InstallerFixture.Refused(() => UninstallCleanupAttemptJournal.ReadCore(path, binding));
            File.WriteAllBytes(path, bytes);
        }
    }

    [Fact]
    public void Cleanup_attempt_refuses_malformed_bindings_unfinished_reservations_and_observed_roots()
    {
        using var fixture = new InstallerFixture();
        var binding = InstallerFixture.CleanupBinding();
        var refused = fixture.Under("refused.sqlite");
        var interrupted = fixture.Under("interrupted.sqlite");
        var calls = 0;

        // Encode refuses 0 or 65 profiles, an inventory hash of "bad", and an owner SID of
        // "owner".
        foreach (var invalid in new[] { binding with { Profiles = 0 }, binding with { Profiles = 65 }, binding with { InventorySha256 = "bad" }, binding with { OwnerSid = "owner" } })
            Assert.Equal("cleanup_attempt_binding", Assert.Throws<InvalidDataException>(() => UninstallCleanupAttemptJournal.Encode(invalid)).Message);
        // If the first check throws, no file is created.
        Assert.Throws<OperationCanceledException>(() => UninstallCleanupAttemptJournal.BeginCore(refused, binding, () => throw new OperationCanceledException()));
        Assert.False(File.Exists(refused));
        // A throw on the second check leaves a file that cannot be read. Beginning again is also
        // refused, so an interrupted reservation blocks both reading and restarting.
        Assert.Throws<OperationCanceledException>(() => UninstallCleanupAttemptJournal.BeginCore(interrupted, binding, () => { if (++calls == 2) throw new OperationCanceledException(); }));
        InstallerFixture.Refused(() => UninstallCleanupAttemptJournal.ReadCore(interrupted, binding));
        Assert.Throws<IOException>(() => UninstallCleanupAttemptJournal.BeginCore(interrupted, binding, () => { }));

        var observed = fixture.Under("observed");
        // A sibling whose name merely starts with the observed directory's name counts as outside.
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(fixture.Under("observed-sibling", "attempt.sqlite"), [observed]);
        // The root itself, a file nested below it, and any path under the filesystem root (passed
        // as an observed root) are all refused.
        foreach (var inside in new[] { observed, Path.Combine(observed, "child", "attempt.sqlite"), fixture.Under("attempt.sqlite") })
            Assert.Equal("cleanup_attempt_observed_root", Assert.Throws<InvalidDataException>(() =>
                UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(inside, [observed, Path.GetPathRoot(fixture.Root)!])).Message);
    }

    [Fact]
    public void Removal_intents_record_the_ordered_file_plan_and_recover_only_the_same_files()
    {
        using var fixture = new InstallerFixture();
        var binding = InstallerFixture.CleanupBinding(2);
        var files = fixture.DataFiles(3);
        var path = fixture.Under("intents.sqlite");
        var checks = 0;

        var receipt = UninstallRemovalIntentJournal.BeginCore(path, binding, files, () => checks++);

        Assert.Equal(4, checks);
        Assert.Equal((3, "INTENT_PENDING_NOT_REMOVED", "NOT_GRANTED"), (receipt.Files, receipt.Status, receipt.RemovalAuthorization));
        Assert.Equal(receipt, UninstallRemovalIntentJournal.ReadCore(path, binding, files));
        Assert.Throws<IOException>(() => UninstallRemovalIntentJournal.BeginCore(path, binding, files, () => { }));
        // Changing one file's ID, digest or size makes the stored plan fail to match.
        foreach (var changed in new[] { files[0] with { FileId = new string('9', 32) }, files[0] with { Sha256 = InstallerFixture.E }, files[0] with { Bytes = 11 } })
            InstallerFixture.Refused(() => UninstallRemovalIntentJournal.ReadCore(path, binding, [changed, files[1], files[2]]));
        InstallerFixture.Refused(() => UninstallRemovalIntentJournal.ReadCore(path, binding with { InventorySha256 = InstallerFixture.E }, files));
        // Passing only the first two of the three files also fails.
        InstallerFixture.Refused(() => UninstallRemovalIntentJournal.ReadCore(path, binding, files[..2]));
        // EncodeFiles refuses files out of order, a repeated file, two files sharing an ID, and a
        // lone file with a replaced ID.
        foreach (var invalid in new[] { [files[1], files[0]], [files[0], files[0]], [files[0], files[1] with { FileId = files[0].FileId }], new[] { files[0] with { FileId = new string('0', 32) } } })
            Assert.Throws<InvalidDataException>(() => UninstallRemovalIntentJournal.EncodeFiles(invalid));
        // An empty file list is accepted and records zero files.
        var empty = UninstallRemovalIntentJournal.BeginCore(fixture.Under("empty.sqlite"), binding, [], () => { });
        Assert.Equal((0, "INTENT_PENDING_NOT_REMOVED"), (empty.Files, empty.Status));
    }
}
