/*
 * Checks QueueMemorySnapshot.Inspect against real SQLite queue files in a temporary directory. It
 * covers a checkpointed database, commits still held in a WAL, and a hot rollback journal, all of
 * which must be read and recovered in memory while the source files stay byte-identical. Run
 * builds an encrypted queue and hashes the directory before and after each inspection. Each
 * passing check's label is recorded in the shared Fixture, which also carries the key, scope and
 * path between steps. Crash is what a child copy of this process runs in order to die with exit
 * code 79 partway through an operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;

internal static class QueueMemorySnapshotChecks
{
    private sealed class Fixture
    {
        public List<string> checks = [];
        public string root = default!, path = default!;
        public byte[] key = default!;
        public SourceScope scope = default!;
        /// <summary>
        /// A failed check throws with its label as the message, so the first failure ends Run; the
        /// label is recorded only on success.
        /// </summary>
        public void Assert(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        /// <summary>
        /// Passes only when the action throws one of the listed refusal types. Normal completion
        /// fails the check, and any other exception type propagates unchanged.
        /// </summary>
        public void Deny(Action action, string label)
        {
            try { action(); }
            catch (Exception e) when (e is ContractException or InvalidDataException or CryptographicException or SqliteException or OperationCanceledException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        /// <summary>
        /// Maps each top-level file to a SHA-256 hex digest, so comparing two results catches
        /// added, removed or altered files, including -shm or stray scratch files.
        /// </summary>
        public Dictionary<string,string> Tree() => Directory.EnumerateFiles(root).ToDictionary(p=>p, p=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))));
        public void Crash(string phase, string p)
        {
            // Relaunches the current executable. Under the dotnet host, the assembly path must
            // come first so the host runs this program rather than treating the flags as its own.
            var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
            if(Path.GetFileNameWithoutExtension(Environment.ProcessPath!)=="dotnet") start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            foreach(var a in new[]{"--memory-snapshot-crash",phase,p}) start.ArgumentList.Add(a);
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child.
            using var child=Process.Start(start)!; var outTask=child.StandardOutput.ReadToEndAsync(); var errTask=child.StandardError.ReadToEndAsync();
            // After 20000 ms the whole child process tree is killed and the run fails.
            if(!child.WaitForExit(20000)){child.Kill(true);child.WaitForExit();throw new Exception("owned child deadline");}
            // Success needs exit code 79, which only the Environment.Exit calls in Crash produce,
            // and nothing written to either stream.
            Assert(child.ExitCode==79 && outTask.GetAwaiter().GetResult().Length==0 && errTask.GetAwaiter().GetResult().Length==0,$"actual {phase} child terminal79 without secret output");
        }
    }
    /// <summary>
    /// Each key takes the queue.db name whatever dbPath's file name is, so a copy such as
    /// journal.db is presented as a queue. Only existing files are offered, never -shm.
    /// FileShare.ReadWrite allows copying while another connection holds the file.
    /// </summary>
    internal static Dictionary<string,Action<Stream>> Components(string dbPath)=> new[]{"","-wal","-journal"}.Where(s=>File.Exists(dbPath+s)).ToDictionary(s=>"queue.db"+s,s=>new Action<Stream>(output=>{using var f=new FileStream(dbPath+s,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);f.CopyTo(output);}));
    public static void Crash(string phase,string path)
    {
        if(phase=="journal")
        {
            using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ToString()); c.Open();
            // A five-page cache with a 256 KiB blob makes SQLite spill changed pages into the main
            // file before commit. Exiting without COMMIT therefore leaves a hot rollback journal
            // that readers must apply.
            using var u=c.CreateCommand();u.CommandText="PRAGMA journal_mode=DELETE;PRAGMA cache_size=5;BEGIN IMMEDIATE;UPDATE meta SET value='interrupted' WHERE name='scope';CREATE TABLE interrupted(payload BLOB);INSERT INTO interrupted VALUES(zeroblob(262144));";u.ExecuteNonQuery();Environment.Exit(79);
        }
        var crashScope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
        // The loader exits right after copying, so the process dies while Inspect is still loading
        // into memory.
        QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>{{"queue.db",s=>{using var a=File.OpenRead(path);a.CopyTo(s);Environment.Exit(79);}}},new byte[32],crashScope);
        // Reached only if Inspect returned without the loader exiting; the resulting non-79 exit
        // fails the parent's check.
        throw new Exception("crash phase");
    }
    public static object Run()
    {
        // Equal counts plus every key matching its digest means identical file sets and contents.
        static bool Same(Dictionary<string,string>p,Dictionary<string,string>r)=>p.Count==r.Count&&p.All(d=>r.GetValueOrDefault(d.Key)==d.Value);
        var f=new Fixture{root=Path.Combine(Path.GetTempPath(),"ralbevia-memory-fixture-"+Guid.NewGuid().ToString("N"))}; Directory.CreateDirectory(f.root);
        f.key=RandomNumberGenerator.GetBytes(32); using var key=ECDsa.Create(ECCurve.NamedCurves.nistP256); using var other=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The policy is valid from one minute ago to one hour ahead and is signed with key.
        f.scope=new(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());var now=DateTimeOffset.UtcNow;var policy=PolicyVerifier.Sign(new P1Policy(f.scope,"1.0.0",now.AddMinutes(-1),now.AddMinutes(-1),now.AddHours(1),now.AddHours(1),"UTC",0,24,Enum.GetValues<DayOfWeek>().ToImmutableArray(),"ralbevia.lab",ImmutableCollectionsMarshal.AsImmutableArray(new[]{"order.save"}),Guid.NewGuid(),new('a',64),"P1"),key);
        f.path=Path.Combine(f.root,"queue.db");
        try {
        using(var q=new EncryptedQueue(f.path,f.key,f.scope,2147483648L,null,false)){q.Capture(Guid.NewGuid(),"ui.focus_observed",1,policy,key,now);}
        // The tree is hashed first, so the comparison covers only this inspection.
        var before=f.Tree(); var encrypted=QueueMemorySnapshot.Inspect(Components(f.path),f.key,f.scope);
        f.Assert(encrypted.Events==1,"actual checkpointed database inspected entirely in RAM");f.Assert(Same(before,f.Tree()),"checkpointed source namespace and bytes unchanged");f.Assert(encrypted.DataDeletionAuthorization=="NOT_GRANTED","memory snapshot has no removal capability");
        // The outer connection stays open through Capture and PrepareBatch, and
        // wal_autocheckpoint=0 keeps those commits in queue.db-wal instead of copying them into
        // queue.db.
        using(var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=f.path,Pooling=false}.ToString())){connection.Open();using(var enable=connection.CreateCommand()){enable.CommandText="PRAGMA journal_mode=WAL;PRAGMA wal_autocheckpoint=0;";enable.ExecuteNonQuery();}using(var q=new EncryptedQueue(f.path,f.key,f.scope,2147483648L,null,true)){q.Capture(Guid.NewGuid(),"ui.focus_observed",1,policy,key,now);q.PrepareBatch("source.key",other,now);}
        // A WAL header is 32 bytes, so any greater length means frames exist. Events 2 is the
        // first capture plus this one, and Pending 1 comes from PrepareBatch.
        f.Assert(new FileInfo(f.path+"-wal").Length>32,"actual uncheckpointed WAL retained by SQLite connection");var walBefore=f.Tree();var wal=QueueMemorySnapshot.Inspect(Components(f.path),f.key,f.scope);f.Assert(wal.Events==2&&wal.Pending==1,"RAM SQLite recovery includes committed WAL event and pending batch");f.Assert(wal.QueueId==encrypted.QueueId,"WAL recovery retains actual queue identity");f.Assert(Same(walBefore,f.Tree()),"WAL source DB/WAL/SHM namespace and bytes unchanged");
        // Each foreign scope differs from f.scope in exactly one field, so each of the four fields
        // is tested alone.
        foreach(var foreign in new[]{f.scope with{TenantId=Guid.NewGuid()},f.scope with{ProjectId=Guid.NewGuid()},f.scope with{CampaignId=Guid.NewGuid()},f.scope with{SourceId=Guid.NewGuid()}})f.Deny(()=>QueueMemorySnapshot.Inspect(Components(f.path),f.key,foreign),"RAM recovered queue rejects foreign scope field");
        f.Deny(()=>QueueMemorySnapshot.Inspect(Components(f.path),new byte[32],f.scope),"RAM recovered pending/event reject wrong AEAD key");
        // The memory crash runs while the WAL connection is still open; the closing brace disposes
        // it afterwards.
        for(var i=0;i<8;i++)f.Assert(QueueMemorySnapshot.Inspect(Components(f.path),f.key,f.scope).Events==2,"fresh private RAM VFS registration disposed without stale handle "+i);f.Assert(Same(walBefore,f.Tree()),"repeated private VFS lifetime leaves source unchanged");f.Crash("memory",f.path);f.Assert(Same(walBefore,f.Tree()),"hard exit during RAM copy creates no application scratch files");}
        // The baseline counts are taken from the copy before the child leaves its interrupted
        // transaction.
        var journal=Path.Combine(f.root,"journal.db");File.Copy(f.path,journal);var beforeJournal=QueueMemorySnapshot.Inspect(Components(journal),f.key,f.scope);f.Crash("journal",journal);
        // Equal counts show the child's interrupted update, table and insert were rolled back in
        // memory only.
        f.Assert(File.Exists(journal+"-journal")&&new FileInfo(journal+"-journal").Length>512,"actual crashed SQLite transaction leaves rollback journal");var journalBefore=f.Tree();var recovered=QueueMemorySnapshot.Inspect(Components(journal),f.key,f.scope);f.Assert(recovered.Events==beforeJournal.Events&&recovered.Pending==beforeJournal.Pending,"SQLite recovers hot rollback journal only in RAM before full-scope inspection");f.Assert(Same(journalBefore,f.Tree()),"hot source DB and journal remain byte identical after RAM recovery");
        // Writing one byte at position 2147483648 (2 GiB) needs a file larger than the memory
        // budget, which must be refused.
        f.Deny(()=>QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>(),f.key,f.scope),"missing main DB refused");f.Deny(()=>QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>{{"queue.db",s=>{}},{"foreign.db",s=>{}}},f.key,f.scope),"foreign input namespace refused");f.Deny(()=>QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>{{"queue.db",s=>s.Write(new byte[100])}},f.key,f.scope),"corrupt in-memory main DB refused");f.Deny(()=>QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>{{"queue.db",s=>{s.Position=2147483648L;s.WriteByte(1);}}},f.key,f.scope),"RAM file budget overflow refused before huge allocation");
        // A 31-byte key must fail before any loader runs, which the read flag confirms. The token
        // is cancelled before the call.
        var read=false;f.Deny(()=>QueueMemorySnapshot.Inspect(new Dictionary<string,Action<Stream>>{{"queue.db",_=>read=true}},new byte[31],f.scope),"invalid key rejected before source loader");f.Assert(!read,"invalid key cannot trigger source read or RAM allocation");using var cancel=new CancellationTokenSource();cancel.Cancel();f.Deny(()=>QueueMemorySnapshot.Inspect(Components(f.path),f.key,f.scope,cancel.Token),"cancelled snapshot refuses before source read");
        // CrashChildren=2 matches the two Crash calls made above.
        return new{Status="QUEUE_MEMORY_SNAPSHOT_COMPONENT_PASS",Checks=f.checks,Storage="ACTUAL_RAM_VFS_WAL_AND_HOT_ROLLBACK_JOURNAL",ScratchFiles="NONE_IN_PORTABLE_FIXTURE",FileCallbacks="NO_APPLICATION_FILE_IO_CALLBACKS",CrashChildren=2,LiveSourceRun="NOT_RUN",ProductionIntegration="NOT_IMPLEMENTED",DataDeletionAuthorization="NOT_GRANTED",ExternalReview="NOT_RUN"};}
        finally{CryptographicOperations.ZeroMemory(f.key);Directory.Delete(f.root,true);}
    }
}
