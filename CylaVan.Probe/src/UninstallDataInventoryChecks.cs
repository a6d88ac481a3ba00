/*
 * Creates a real encrypted SQLite queue in a temporary directory, holding one captured event and
 * one prepared pending batch. It then inspects the queue through QueueSnapshotScope.Inspect over a
 * read-only, query-only connection. The checks require inspection to authenticate counts and scope
 * without changing the file, and to refuse foreign scope members, wrong or short keys, writable
 * connections, extra tables, shortened ciphertext and tampered retention gaps. Edit mutates the
 * database between inspections, and each tampering is reverted or cleared before the next step.
 * The run also probes the session-number and filename classifiers of
 * InstallationUninstallDataInventory and, off Windows, the native platform guards, zeroing the key
 * and deleting the directory in finally.
 */
#pragma warning disable CA1416
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;
internal static class UninstallDataInventoryChecks
{
    public static object Run()
    {
        // A 32-byte random key; the short-key check below uses 31 bytes.
        var checks=new List<string>();byte[] key=RandomNumberGenerator.GetBytes(32);
        string root=Path.Combine(Path.GetTempPath(),"ralbevia-data-inventory-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
        // Two independent P-256 keys: signer signs the policy and the captured event, while other
        // is handed to PrepareBatch.
        using var signer=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
            var now=DateTimeOffset.UtcNow;
            // The policy window opens a minute in the past and closes an hour ahead, with all
            // seven weekdays, so a capture at now falls inside it.
            var policy=PolicyVerifier.Sign(new(scope,"1.0.0",now.AddMinutes(-1),now.AddMinutes(-1),
                now.AddHours(1),now.AddHours(1),"UTC",0,24,[.. Enum.GetValues<DayOfWeek>()],"ralbevia.lab",["order.save"],
                Guid.NewGuid(),new('a',64),"P1"),signer);
            string file=Path.Combine(root,"queue.db");
            // Local helper that defaults to the test key and scope, so each rejection below varies
            // only the argument it passes.
            Ralbevia.Foundation.QueueSnapshotScopeObservation Inspect(string file,SourceScope? expected=null,
                byte[]? selected=null)
            {
                // With pooling disabled, disposing the connection releases the file, which later
                // Edit calls and the final directory deletion rely on.
                var builder=new SqliteConnectionStringBuilder{DataSource=file,Mode=SqliteOpenMode.ReadOnly,Pooling=false};
                using var db=new SqliteConnection(builder.ToString());db.Open();
                // query_only makes any write through this handle fail, so inspection cannot alter
                // the queue.
                using(var pragma=db.CreateCommand()){pragma.CommandText="PRAGMA query_only=ON;";pragma.ExecuteNonQuery();}
                return QueueSnapshotScope.Inspect(db,selected??key,expected??scope);
            }
            // EncryptedQueue exposes the production schema/ciphertexts to this handle-free read-only oracle
            // after disposal; it is neither durable upload nor cleanup proof.
            using(var queue=new EncryptedQueue(file,key,scope))
            {
                queue.Capture(Guid.NewGuid(),"ui.focus_observed",1,policy,signer,now);
                queue.PrepareBatch("source.key",other,now);
            }
            // A byte snapshot taken before any inspection, compared after two inspections to show
            // the file is unchanged.
            byte[] beforeBytes=File.ReadAllBytes(file);
            var first=Inspect(file);
            Assert(first.Events==1&&first.Pending==1&&first.Gaps==0&&first.Scope==scope,
                "actual SQLite snapshot authenticates event and exact-scope pending ciphertext",checks);
            Assert(Inspect(file).Events==1,"scope inspection never purges retained events implicitly",checks);
            Assert(first.DataDeletionAuthorization=="NOT_GRANTED",
                "scope inspection cannot authorize deletion",checks);
            Assert(File.ReadAllBytes(file).AsSpan().SequenceEqual(beforeBytes),
                "SELECT-only inspection leaves actual queue bytes unchanged",checks);
            // Four scopes, each differing from the real one in exactly one member.
            SourceScope[] foreign=[scope with{TenantId=Guid.NewGuid()},scope with{ProjectId=Guid.NewGuid()},
                scope with{CampaignId=Guid.NewGuid()},scope with{SourceId=Guid.NewGuid()}];
            foreach(var member in foreign)
            {
                // The foreign scope is first refused against the untouched metadata; then the
                // metadata is rewritten to that scope, which still must fail, and is restored
                // before the next member.
                Reject(()=>Inspect(file,member),"different full-scope member is refused before ciphertext ownership claim",checks);
                Edit(file,"UPDATE meta SET value=$scope WHERE name='scope'",
                    ("$scope",JsonSerializer.Serialize(member)));
                Reject(()=>Inspect(file,member),"rewritten full-scope metadata cannot authenticate original AES-GCM ciphertext",checks);
                Edit(file,"UPDATE meta SET value=$scope WHERE name='scope'",
                    ("$scope",JsonSerializer.Serialize(scope)));
            }
            Reject(()=>Inspect(file,selected:RandomNumberGenerator.GetBytes(32)),
                "wrong actual key cannot authenticate queue payloads",checks);
            Reject(()=>Inspect(file,selected:new byte[31]),"short key cannot inspect snapshot",checks);
            using(var db=new SqliteConnection(new SqliteConnectionStringBuilder
            {DataSource=file,Pooling=false}.ToString()))
            {
                db.Open();
                Reject(()=>QueueSnapshotScope.Inspect(db,key,scope),
                    "caller connection without query-only mode cannot inspect snapshot",checks);
            }
            // The extra table is dropped right after its check, so the following checks see only
            // the original schema.
            Edit(file,"CREATE TABLE foreign_data(value TEXT)");
            Reject(()=>Inspect(file),"extra schema object cannot hide unclassified source data",checks);
            Edit(file,"DROP TABLE foreign_data");
            // Every pending payload becomes a zero-filled 27-byte blob; the pending rows are then
            // deleted so the following purge starts from events only.
            Edit(file,"UPDATE pending SET payload=zeroblob(27)");
            Reject(()=>Inspect(file),"short pending ciphertext denied",checks);
            Edit(file,"DELETE FROM pending");
            // Purging as of four days later converts the retained event into a retention gap,
            // giving counts of 0 events, 0 pending and 1 gap.
            using(var queue=new EncryptedQueue(file,key,scope,requireExisting:true))
                queue.PurgeExpired(now.AddDays(4));
            var gapped=Inspect(file);Assert(gapped.Events==0&&gapped.Pending==0&&gapped.Gaps==1,
                "scope inspection authenticates expired-data retention gap without applying retention itself",checks);
            Edit(file,"UPDATE retention_gaps SET receipt='{}',payload=zeroblob(28)");
            Reject(()=>Inspect(file),"acknowledged retention gap cannot escape scope authentication",checks);
            foreach(string session in new[]{"0","17",int.MaxValue.ToString()})
                Assert(InstallationUninstallDataInventory.SessionNumber(session)>=0,
                    "canonical session namespace accepts "+session,checks);
            // int.MaxValue+1L is computed as a long, giving 2147483648, which no int can hold.
            foreach(string session in new[]{"-1","01","+1"," 1","1/child",(int.MaxValue+1L).ToString(),"other"})
                Reject(()=>InstallationUninstallDataInventory.SessionNumber(session),
                    "noncanonical/unknown session namespace denied",checks);
            // The label keeps only the text before the first hyphen, so
            // "queue.db.ralbevia-tmp-<guid>.owner" is reported as "queue.db.ralbevia" and
            // "queue.db-wal" as "queue.db".
            foreach(string name in new[]{"queue.db","queue.db-wal","queue-key.dpapi",
                "capture.lock","queue.db.ralbevia-quota-budget",
                "queue.db.ralbevia-tmp-"+Guid.NewGuid().ToString("N")+".owner"})
                Assert(InstallationUninstallDataInventory.KnownFile(name),
                    "actual known runtime filename classified "+name.Split('-')[0],checks);
            foreach(string name in new[]{"foreign.txt","queue.db-backup","queue.db.ralbevia-tmp-invalid",
                "../queue.db","queue.db.ralbevia-quota-budget.invalid"})
                Assert(!InstallationUninstallDataInventory.KnownFile(name),
                    "unknown/aliased runtime filename is not silently inventoried as owned data",checks);
            // Upper-case "QUEUE.DB" must be known on Windows and unknown elsewhere.
            Assert(InstallationUninstallDataInventory.KnownFile("QUEUE.DB")==OperatingSystem.IsWindows(),
                "filename classification follows actual Windows filesystem case semantics",checks);
            if(!OperatingSystem.IsWindows())
            {
                // A normal return throws a bypass error; any exception other than
                // PlatformNotSupportedException escapes and fails the run.
                try{InstallationUninstallDataInventory.InspectWindows("missing","invalid");throw new Exception("native data bypass");}
                catch(PlatformNotSupportedException)
                {checks.Add("native data inventory refuses Linux before I/O");}
                try{NativeInventoryFile.OpenWindows("missing",1L,false);throw new Exception("native file bypass");}
                catch(PlatformNotSupportedException)
                {checks.Add("native file identity holder refuses Linux before I/O");}
            }
            return new
            {
                Status="UNINSTALL_DATA_INVENTORY_COMPONENT_PASS",
                Checks=checks,
                SqliteEvidence="ACTUAL_SELECT_ONLY_SNAPSHOT",
                CryptographicAuthentication="ACTUAL_AES_GCM_AND_PAYLOAD_FULL_SCOPE",
                ActualFilesystemIdentity="NOT_RUN",
                NativeHandleVerification="NOT_RUN",
                RuntimeExtractAuthorization="NOT_IMPLEMENTED",
                CoreProductInventory="NOT_IMPLEMENTED",
                DataDeletionAuthorization="NOT_GRANTED",
                Publication="NOT_RUN"
            };
        }
        finally
        {
            // The key is zeroed before the directory is deleted, so it is cleared even when a
            // check throws.
            CryptographicOperations.ZeroMemory(key);
            Directory.Delete(root,true);
        }
    }
    /// <summary>
    /// Each call opens its own writable, non-pooled connection, so the change is committed and the
    /// file released before the next inspection.
    /// </summary>
    static void Edit(string file,string sql,params (string,object?)[] args)
    {
        var builder=new SqliteConnectionStringBuilder{DataSource=file,Pooling=false};
        using var db=new SqliteConnection(builder.ToString());db.Open();
        using var command=db.CreateCommand();command.CommandText=sql;
        foreach(var (name,value) in args)command.Parameters.AddWithValue(name,value);
        command.ExecuteNonQuery();
    }
    static void Assert(bool ok,string label,List<string> checks)
    {if(!ok)throw new Exception(label);checks.Add(label);}
    /// <summary>
    /// Accepts a wider set of refusals than the core checks, including cryptographic, SQLite and
    /// JSON failures; any other exception propagates.
    /// </summary>
    static void Reject(Action action,string label,List<string> checks)
    {
        try{action();}
        catch(Exception ex) when(ex is ContractException or InvalidDataException or CryptographicException
            or SqliteException or JsonException){checks.Add(label);return;}
        throw new Exception(label);
    }
}
#pragma warning restore CA1416
