/*
 * Keeps a durable SQLite journal of source upgrades. Prepare checks that the live source still
 * yields the caller's plan, takes an online backup, checks that the backup yields the same plan,
 * and stores a canonical prepared document together with the backup bytes. Complete later attaches
 * a validated completion record to that same row. Every read goes through Load, which re-verifies
 * the stored hashes, key sets, protocol strings and binding hashes before returning anything. One
 * connection is shared, and each public method that queries it locks gate.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

public sealed class LabSourceUpgradeJournal : ILabSourceUpgradeJournal,IDisposable
{
 /// <summary>
 /// Upper bound on backup size, 128 MiB (2^27 bytes), checked both when taking a backup and when
 /// loading a row.
 /// </summary>
 const int BackupLimit=134217728;
 /// <summary>
 /// The constructor compares this exact text with sqlite_master, so editing it makes every existing
 /// journal fail to open. UNIQUE blocks a second operation for the same source binding and plan.
 /// CHECK keeps completed and completed_hash both null or both set.
 /// </summary>
 const string Schema="CREATE TABLE upgrades(operation_id TEXT PRIMARY KEY NOT NULL,source_binding TEXT NOT NULL,plan_hash TEXT NOT NULL,prepared TEXT NOT NULL,prepared_hash TEXT NOT NULL,backup BLOB NOT NULL,backup_hash TEXT NOT NULL,completed TEXT,completed_hash TEXT,UNIQUE(source_binding,plan_hash),CHECK((completed IS NULL)=(completed_hash IS NULL)))";
 readonly SqliteConnection connection;
 readonly string directory;
 /// <summary>
 /// Serializes use of the single connection and its transactions across threads.
 /// </summary>
 readonly object gate=new();
 /// <summary>
 /// The directory must already exist. With create=true a fresh journal file is made and the schema
 /// is installed. Otherwise the file must already exist, because ReadWrite mode does not create it.
 /// </summary>
 public LabSourceUpgradeJournal(string directory,bool create=false)
 { this.directory=Path.GetFullPath(directory);Need(Directory.Exists(this.directory),"source_upgrade_journal_directory");
   // On Unix the directory must grant no group or other permission bits.
   if(!OperatingSystem.IsWindows())Need((File.GetUnixFileMode(this.directory)&(UnixFileMode.GroupRead|UnixFileMode.GroupWrite|UnixFileMode.GroupExecute|UnixFileMode.OtherRead|UnixFileMode.OtherWrite|UnixFileMode.OtherExecute))==0,"source_upgrade_journal_directory");
   string path=Path.Combine(this.directory,"journal.sqlite");
   // CreateNew throws if journal.sqlite already exists, so create never overwrites an existing
   // journal.
   if(create)using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))file.Flush(true);
   // Pooling is off so that Dispose really releases the file.
   connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());
   try
   {connection.Open();if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);
    // WAL with synchronous FULL makes each commit durable before it returns.
    using(var q=Cmd(null,"PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;"))q.ExecuteNonQuery();
    if(create)using(var s=Cmd(null,Schema))s.ExecuteNonQuery();
    // Names starting with sqlite_ are skipped, which excludes the automatic indexes made for the
    // primary key and the UNIQUE constraint. Any other table, index or trigger fails the check.
    using var check=Cmd(null,"SELECT type,name,sql FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'");using var r=check.ExecuteReader();
    Need(r.Read()&&r.GetString(0)=="table"&&r.GetString(1)=="upgrades"&&r.GetString(2)==Schema&&!r.Read(),"source_upgrade_journal_integrity");
   }catch{connection.Dispose();throw;}
 }
 /// <summary>
 /// Throws ContractException carrying the code. The default code is the integrity failure.
 /// </summary>
 static void Need(bool value,string code="source_upgrade_journal_integrity"){if(!value)throw new ContractException(code);}
 /// <summary>
 /// A missing or null property becomes "", so a comparison fails instead of throwing.
 /// </summary>
 static string S(JsonNode node,string name)=>node[name]?.ToString()??"";
 static string Canonical(JsonNode node)=>UTF8Encoding.UTF8.GetString(CanonicalJson.Encode(node));
 /// <summary>
 /// Lowercase hex SHA-256, 64 characters, the format Hash accepts.
 /// </summary>
 static string Digest(byte[] data)=>Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
 /// <summary>
 /// Accepts only 64 lowercase hex digits; uppercase hex is rejected.
 /// </summary>
 static bool Hash(string value)=>value.Length==64&&value.All(c=>c is >= '0' and <= '9' or >= 'a' and <= 'f');
 /// <summary>
 /// The object's key set must equal the given keys exactly, so an extra or missing key fails.
 /// </summary>
 static void Shape(JsonObject node,params string[] keys)=>Need(node.Select(p=>p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(keys),"source_upgrade_journal_integrity");
 /// <summary>
 /// Audit must hold exactly four keys, a non-blank actor of at most 512 characters, and three
 /// well-formed hashes.
 /// </summary>
 static void Audit(JsonObject audit)
 {Shape(audit,"actor","authorization_hash","grant_hash","gateway_drain_hash");Need(!string.IsNullOrWhiteSpace(S(audit,"actor"))&&S(audit,"actor").Length<=512&&new[]{"authorization_hash","grant_hash","gateway_drain_hash"}.All(k=>Hash(S(audit,k))),"source_upgrade_journal_integrity");}
 /// <summary>
 /// Binds values positionally: values[0] goes to $1, values[1] to $2, and so on.
 /// </summary>
 SqliteCommand Cmd(SqliteTransaction tx,string sql,params object?[] values)
 {var c=connection.CreateCommand();c.Transaction=tx;c.CommandText=sql;for(int i=0;i<values.Length;i++)c.Parameters.AddWithValue("$"+(i+1),values[i]);return c;}
 (JsonObject Prepared,byte[] Backup)?Load(SqliteTransaction tx,Guid operation)
 {using var c=Cmd(tx,"SELECT source_binding,plan_hash,prepared,prepared_hash,backup,backup_hash,completed,completed_hash,length(backup) FROM upgrades WHERE operation_id=$1",operation.ToString());using var r=c.ExecuteReader();if(!r.Read())return null;
  // The blob length is taken with SQL length() and must be greater than zero and within
  // BackupLimit.
  var length=r.GetInt64(8);Need(length>0&&length<=BackupLimit,"source_upgrade_journal_integrity");var backup=(byte[])r.GetValue(4);var node=ModelPackage.Parse(r.GetString(2));
  // The stored text must equal its own canonical re-encoding, so a row rewritten with other
  // formatting or key order fails even if it holds the same data.
  Need(Canonical(node)==r.GetString(2)&&CanonicalJson.Hash(node)==r.GetString(3)&&Digest(backup)==r.GetString(5),"source_upgrade_journal_integrity");
  // The prepared document's backup digest and length must agree with the backup column itself.
  Shape(node,"protocol","operation_id","route","plan","audit","backup_sha256","backup_length","recorded_at");Audit(node["audit"]!.AsObject());Need(S(node,"protocol")=="ralbevia.lab.source-upgrade-prepared.v1"&&S(node,"operation_id")==operation.ToString()&&S(node,"backup_sha256")==r.GetString(5)&&node["backup_length"]!.GetValue<long>()==backup.Length&&DateTimeOffset.TryParse(S(node,"recorded_at"),out _),"source_upgrade_journal_integrity");
  var plan=node["plan"]!.AsObject();Shape(plan,"protocol","legacy_binding_hash","target_binding_hash","model_hash","rows_hash","preserved_counts","source_protocol","target_protocol","version_policy","gateway_drain","plan_hash");
  Need(S(plan,"protocol")=="ralbevia.lab.source-upgrade-plan.v1"&&S(plan,"source_protocol")=="ralbevia.lab.order-workflow.v1"&&S(plan,"target_protocol")=="ralbevia.lab.versioned-order-workflow.v3"&&S(plan,"version_policy")=="PRESERVE_ALL_VERSIONS"&&S(plan,"gateway_drain")=="CALLER_RESPONSIBILITY"&&new[]{"legacy_binding_hash","target_binding_hash","model_hash","rows_hash","plan_hash"}.All(k=>Hash(S(plan,k))),"source_upgrade_journal_integrity");
  Shape(plan["preserved_counts"]!.AsObject(),"objects","attempts","approval_requests");Need(plan["preserved_counts"]!.AsObject().All(p=>p.Value!.GetValue<long>() is >=0 and <=10000),"source_upgrade_journal_integrity");
  Need(S(plan,"legacy_binding_hash")==r.GetString(0)&&S(plan,"plan_hash")==r.GetString(1),"source_upgrade_journal_integrity");
  // plan_hash is the canonical hash of the plan with the plan_hash key removed; the clone keeps
  // the returned plan unchanged.
  var hashObject=plan.DeepClone().AsObject();hashObject.Remove("plan_hash");Need(CanonicalJson.Hash(hashObject)==S(plan,"plan_hash"),"source_upgrade_journal_integrity");
  var route=JsonSerializer.Deserialize<ActionAdapterRoute>(node["route"]!,PolicyVerifier.JsonOptions)!;Need(route.TenantId!=Guid.Empty&&route.ProjectId!=Guid.Empty&&route.SourceId!=Guid.Empty&&!string.IsNullOrWhiteSpace(route.ModelId),"source_upgrade_journal_integrity");
  // Rebuilds the target binding from the stored route and checks it against the plan.
  var target=new JsonObject{["tenant"]=route.TenantId.ToString(),["project"]=route.ProjectId.ToString(),["source"]=route.SourceId.ToString(),["model"]=route.ModelId,["protocol"]="ralbevia.lab.versioned-order-workflow.v3"};Need(CanonicalJson.Hash(target)==S(plan,"target_binding_hash"),"source_upgrade_journal_integrity");
  // Reuses target after it was hashed. Swapping the protocol and adding model_hash must reproduce
  // the legacy binding hash, which is also the source_binding column.
  target["protocol"]="ralbevia.lab.order-workflow.v1";target["model_hash"]=S(plan,"model_hash");Need(CanonicalJson.Hash(target)==S(plan,"legacy_binding_hash"),"source_upgrade_journal_integrity");
  JsonObject? completed=null;
  // When a completion is present, completed_hash must also be present, it must reference this
  // row's prepared_hash, and its upgrade result must match the plan.
  if(!r.IsDBNull(6))
  {completed=ModelPackage.Parse(r.GetString(6));Need(!r.IsDBNull(7)&&Canonical(completed)==r.GetString(6)&&CanonicalJson.Hash(completed)==r.GetString(7),"source_upgrade_journal_integrity");Shape(completed,"protocol","operation_id","prepared_hash","source_upgrade","audit","recorded_at");Audit(completed["audit"]!.AsObject());Need(S(completed,"protocol")=="ralbevia.lab.source-upgrade-completed.v1"&&S(completed,"operation_id")==operation.ToString()&&S(completed,"prepared_hash")==r.GetString(3)&&DateTimeOffset.TryParse(S(completed,"recorded_at"),out _),"source_upgrade_journal_integrity");ValidateResult(plan,completed["source_upgrade"]!.AsObject());}
  else Need(r.IsDBNull(7),"source_upgrade_journal_integrity");
  // Callers get this wrapper, not the raw prepared document. Status is PREPARED until a completion
  // exists and COMPLETED after that.
  return (new JsonObject{["prepared"]=node,["prepared_hash"]=r.GetString(3),["completed"]=completed,["completed_hash"]=completed==null?null:r.GetString(7),["status"]=completed==null?"PREPARED":"COMPLETED"},backup);
 }
 /// <summary>
 /// The result must carry exactly the stored plan, claim a historical snapshot, and deny execution
 /// authorization.
 /// </summary>
 static void ValidateResult(JsonObject plan,JsonObject result)
 {Shape(result,"protocol","plan","status","historical_snapshot","execution_authorized");Need(S(result,"protocol")=="ralbevia.lab.source-upgrade-result.v1"&&S(result,"status")=="UPGRADED_SOURCE_V3"&&JsonNode.DeepEquals(plan,result["plan"])&&result["historical_snapshot"]?.GetValue<bool>()==true&&result["execution_authorized"]?.GetValue<bool>()==false,"source_upgrade_journal_integrity");}
 /// <summary>
 /// Returns null when no row exists for the operation.
 /// </summary>
 public JsonObject? Read(Guid operation){Need(operation!=Guid.Empty,"source_upgrade_journal_request");lock(gate)return Load(null,operation)?.Prepared;}
 public JsonObject Prepare(Guid operation,string sourcePath,ActionAdapterRoute route,JsonObject model,string planHash,JsonObject audit,JsonObject? parent=null)
 {Need(operation!=Guid.Empty&&Hash(planHash),"source_upgrade_journal_request");Audit(audit);
  // Recomputes the plan from the live source; a different plan hash means the source changed since
  // the caller planned.
  var preview=LabVersionedOrderWorkflowAdapter.PreviewLegacyUpgrade(sourcePath,route,model,parent);Need(S(preview,"plan_hash")==planHash,"source_upgrade_journal_changed");
  string backupPath=Path.Combine(directory,"backup-"+Guid.NewGuid().ToString("N")+".sqlite");byte[] backup;
  // The finally block deletes the temporary backup and its -wal and -shm side files whether or not
  // the checks pass; only the bytes read into memory survive.
  try
  {
   // Creates the file empty and restricts it to the owner before SQLite writes any data into it.
   using(var file=new FileStream(backupPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))file.Flush(true);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(backupPath,UnixFileMode.UserRead|UnixFileMode.UserWrite);
   // The online backup copies a consistent snapshot. The TRUNCATE checkpoint must report not busy,
   // or the backup is rejected.
   using(var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=sourcePath,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString()))
   using(var destination=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=backupPath,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString()))
   {source.Open();destination.Open();source.BackupDatabase(destination);using var checkpoint=destination.CreateCommand();checkpoint.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";using var result=checkpoint.ExecuteReader();Need(result.Read()&&result.GetInt64(0)==0,"source_upgrade_backup_busy");}
   // Re-running the preview on the backup must give the same canonical hash, proving the backup
   // holds the state the plan describes.
   Need(CanonicalJson.Hash(preview)==CanonicalJson.Hash(LabVersionedOrderWorkflowAdapter.PreviewLegacyUpgrade(backupPath,route,model,parent)),"source_upgrade_backup_changed");
   long length=new FileInfo(backupPath).Length;Need(length>0&&length<=BackupLimit,"source_upgrade_backup_limit");backup=File.ReadAllBytes(backupPath);
  }finally{foreach(var suffix in new[]{"","-wal","-shm"})File.Delete(backupPath+suffix);}
  // Everything hashed later is built here; recorded_at is a round-trip UTC timestamp.
  var prepared=new JsonObject{["protocol"]="ralbevia.lab.source-upgrade-prepared.v1",["operation_id"]=operation.ToString(),["route"]=JsonSerializer.SerializeToNode(route,PolicyVerifier.JsonOptions),["plan"]=preview,["audit"]=audit.DeepClone(),["backup_sha256"]=Digest(backup),["backup_length"]=(long)backup.Length,["recorded_at"]=DateTimeOffset.UtcNow.ToString("O")};
  // A row already present for this id fails, even for an identical retry. The same binding and
  // plan under another id is a conflict. The inserted row is reloaded through Load before commit,
  // so a row that fails validation is rolled back when the transaction is disposed.
  lock(gate){using var tx=connection.BeginTransaction(false);Need(Load(tx,operation)==null,"source_upgrade_recovery_required");using(var conflict=Cmd(tx,"SELECT count(*) FROM upgrades WHERE source_binding=$1 AND plan_hash=$2",S(preview,"legacy_binding_hash"),planHash))Need(Convert.ToInt64(conflict.ExecuteScalar())==0,"source_upgrade_operation_conflict");using(var insert=Cmd(tx,"INSERT INTO upgrades(operation_id,source_binding,plan_hash,prepared,prepared_hash,backup,backup_hash) VALUES($1,$2,$3,$4,$5,$6,$7)",operation.ToString(),S(preview,"legacy_binding_hash"),planHash,Canonical(prepared),CanonicalJson.Hash(prepared),backup,Digest(backup)))insert.ExecuteNonQuery();var loaded=Load(tx,operation)!.Value.Prepared;tx.Commit();return loaded;}
 }
 /// <summary>
 /// Completing an already completed row returns it unchanged if the upgrade result is identical,
 /// and the new audit is then ignored; a different result fails. The UPDATE requires completed IS
 /// NULL and exactly one affected row.
 /// </summary>
 public JsonObject Complete(Guid operation,string preparedHash,JsonObject upgrade,JsonObject audit)
 {Audit(audit);lock(gate){using var tx=connection.BeginTransaction(false);var row=Load(tx,operation)?.Prepared??throw new ContractException("source_upgrade_prepared_missing");Need(S(row,"prepared_hash")==preparedHash,"source_upgrade_journal_changed");ValidateResult(row["prepared"]!["plan"]!.AsObject(),upgrade);if(row["completed"]!=null){Need(JsonNode.DeepEquals(row["completed"]!["source_upgrade"],upgrade),"source_upgrade_journal_integrity");return row;}var completed=new JsonObject{["protocol"]="ralbevia.lab.source-upgrade-completed.v1",["operation_id"]=operation.ToString(),["prepared_hash"]=preparedHash,["source_upgrade"]=upgrade.DeepClone(),["audit"]=audit.DeepClone(),["recorded_at"]=DateTimeOffset.UtcNow.ToString("O")};using(var update=Cmd(tx,"UPDATE upgrades SET completed=$1,completed_hash=$2 WHERE operation_id=$3 AND completed IS NULL",Canonical(completed),CanonicalJson.Hash(completed),operation.ToString()))Need(update.ExecuteNonQuery()==1,"source_upgrade_journal_integrity");var loaded=Load(tx,operation)!.Value.Prepared;tx.Commit();return loaded;}}
 /// <summary>
 /// The destination must not exist. The backup bytes are written through to disk and flushed before
 /// returning.
 /// </summary>
 public void ExportBackup(Guid operation,string destination)
 {byte[] backup;lock(gate)backup=Load(null,operation)?.Backup??throw new ContractException("source_upgrade_prepared_missing");using var file=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(destination,UnixFileMode.UserRead|UnixFileMode.UserWrite);file.Write(backup);file.Flush(true);}
 /// <summary>
 /// Closes the shared connection; with pooling off this releases the journal file.
 /// </summary>
 public void Dispose()=>connection.Dispose();
}
