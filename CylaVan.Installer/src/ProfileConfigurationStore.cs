/*
 * Stores a profile's update configuration in a SQLite file that holds one current configuration
 * row and a table of promotion receipts, each keyed by update id and bound to a unique binding
 * hash. Every open first checks the path and its parent directories, then runs inside one
 * transaction that checks the schema exactly and re-validates the stored current row before
 * anything else is read. InitializeNew creates the file and writes the first configuration. Commit
 * replaces the current row and records a receipt atomically while the target journal is held. The
 * read paths check that stored receipts and the current row agree with the values the caller
 * expects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;
internal static partial class ProfileConfigurationStore{const string Ddl=
"CREATE TABLE current_configuration(singleton INTEGER PRIMARY KEY CHECK(singleton=1), value_json TEXT NOT NULL); CREATE TABLE promoted(update_id TEXT PRIMARY KEY,binding_sha256 TEXT NOT NULL UNIQUE,receipt_json TEXT NOT NULL);";
static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
/// <summary>
/// Accepts only 64 lowercase hex characters, the form PublicKeyPin produces, so a 64-character
/// value with an uppercase 'A' is rejected.
/// </summary>
static bool Hash(string? s)=>s is not null&&s.Length==64&&s.All(c=>c is >='0' and<='9' or>='a' and<='f');
/// <summary>
/// Lowercase hex SHA-256 of the key's DER SubjectPublicKeyInfo, the form Commit compares against
/// the target's ReleaseKeySha256.
/// </summary>
internal static string PublicKeyPin(System.Security.Cryptography.ECDsa key)=>Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
/// <summary>
/// The null checks run first so that the later member reads cannot throw NullReferenceException,
/// and all such failures share the code configuration_state. The context must mirror Current
/// exactly: same package hash, version text, sequence and every scope id. The ring must be lab,
/// pilot or approved, rollback approval must be absent, and the serialized size must be at most
/// 32768 bytes, the same bound Current enforces on stored rows.
/// </summary>
static void Validate(ProfileUpdateConfiguration? value){if(value?.Current is null||value.Context is null||value.JournalPath is null||value.ReleaseKeySha256 is null)throw new InvalidDataException("configuration_state");var v=value.Current;var c=value.Context;if(new[]{v.Protocol,v.PolicyPath,v.PackageSha256,v.Version,v.Directory}.Any(s=>s is null)||c.CurrentVersion is null||c.PolicySha256 is null)throw new InvalidDataException("configuration_state");ProfileVersionStore.Validate(value.Current);var sc=value.Current.Scope;var ok=value.Protocol=="cylavan.update-configuration.v1"&&value.Status=="CONFIGURED_CAPTURE_PAUSED"&&Path.IsPathFullyQualified(value.JournalPath)&&Path.GetFullPath(value.JournalPath)==value.JournalPath&&Hash(value.ReleaseKeySha256)&&Hash(c.PolicySha256)&&c.CurrentPackageSha256==value.Current.PackageSha256&&c.CurrentVersion.ToString()==value.Current.Version&&c.LastSequence==value.Current.Sequence&&c.TenantId==sc.TenantId&&c.ProjectId==sc.ProjectId&&c.CampaignId==sc.CampaignId&&c.SourceId==sc.SourceId;if(ok)ok=c.Ring is "lab" or "pilot" or "approved";Require(ok&&!string.IsNullOrWhiteSpace(c.TrustedKeyId)&&c.TrustedKeyId.Length<=128&&c.RollbackApprovalSha256==null&&JsonSerializer.SerializeToUtf8Bytes(value).Length<=32768,"configuration_state");}
/// <summary>
/// Rejects a missing Scope up front with the shared configuration_state code before the full
/// validation runs.
/// </summary>
internal static void RequireValue(ProfileUpdateConfiguration? value){if(value?.Current?.Scope is null)throw new InvalidDataException("configuration_state");Validate(value);}
/// <summary>
/// Comparing against GetFullPath rejects any path that normalization would change, for example
/// "/a/../b/c.db", which normalizes to "/b/c.db".
/// </summary>
static void LocalPath(string path){Require(Path.IsPathFullyQualified(path)&&Path.GetFullPath(path)==path,"configuration_path");
 // Walks every ancestor up to the root, and each one must exist and must not be a reparse point.
 for(DirectoryInfo? d=new(Path.GetDirectoryName(path)!);d is not null;d=d.Parent)Require(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)==0,"configuration_reparse");}
/// <summary>
/// Never creates a database, because the file must already exist.
/// </summary>
static SqliteConnection Open(string path,SqliteOpenMode mode)
{LocalPath(path);Require(File.Exists(path),"configuration_missing");Require((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0,"configuration_reparse");
 // Pooling is off so disposing the connection releases the file handle, and DefaultTimeout is one
 // second.
 var b=new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Pooling=false,DefaultTimeout=1};var db=new SqliteConnection(b.ToString());
 try{db.Open();using(var c=db.CreateCommand()){c.CommandText="PRAGMA synchronous=FULL; PRAGMA trusted_schema=OFF;";c.ExecuteNonQuery();}return db;}catch{db.Dispose();throw;}}
/// <summary>
/// Binds each command to the caller's transaction, so all statements in one method see the same
/// snapshot.
/// </summary>
static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql)
{var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
/// <summary>
/// The stored schema must match Ddl exactly, or configuration_schema is thrown.
/// </summary>
static void Shape(SqliteConnection db,SqliteTransaction tx)=>SqliteSchema.RequireExact(db,tx,Ddl,"configuration_schema");
/// <summary>
/// Checks the storage type and byte length of the single row before loading it, so a non-text
/// value, an empty value or one over 32768 bytes fails early. A second row or a singleton other
/// than 1 also fails.
/// </summary>
static ProfileUpdateConfiguration Current(SqliteConnection db,SqliteTransaction tx)
{using(var b=Command(db,tx,"SELECT singleton,typeof(value_json),length(CAST(value_json AS BLOB)) FROM current_configuration;"))using(var r=b.ExecuteReader())
 Require(r.Read()&&r.GetInt64(0)==1&&r.GetString(1)=="text"&&r.GetInt64(2) is>0 and<=32768&&!r.Read(),"configuration_bound");
 using var c=Command(db,tx,"SELECT value_json FROM current_configuration WHERE singleton=1;");
 var text=(string?)c.ExecuteScalar();
 var v=JsonSerializer.Deserialize<ProfileUpdateConfiguration>(text!)??throw new InvalidDataException("configuration_state");
 // Re-serializing must reproduce the stored text exactly, so text that differs only in whitespace,
 // member order or extra members is refused.
 Require(JsonSerializer.Serialize(v)==text,"configuration_state");
 Validate(v);
 return v;}
/// <summary>
/// beforeCommit runs inside the open transaction. If it throws, nothing is committed and the catch
/// removes the file.
/// </summary>
internal static void InitializeNew(string path,ProfileUpdateConfiguration value,Action beforeCommit)
{Validate(value);LocalPath(path);
 // CreateNew fails if the file already exists, so an existing store is never overwritten. The
 // empty file is flushed to disk before SQLite opens it.
 using(var fs=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))fs.Flush(true);
 try{
 // Restricts the file to owner read and write on non-Windows systems.
 if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);
 using var db=Open(path,SqliteOpenMode.ReadWrite);using var tx=db.BeginTransaction(false);
 using(var c=Command(db,tx,Ddl))c.ExecuteNonQuery();
 using(var c=Command(db,tx,"INSERT INTO current_configuration VALUES(1,$json);")){c.Parameters.AddWithValue("$json",JsonSerializer.Serialize(value));c.ExecuteNonQuery();}
 beforeCommit();tx.Commit();}
 // The connection is disposed when the try block exits, so the created file can be removed.
 catch{File.Delete(path);throw;}}
/// <summary>
/// The stored configuration must belong to the caller's scope and policy path.
/// </summary>
internal static ProfileUpdateConfiguration Read(string path,SourceScope scope,string policyPath)
{using var db=Open(path,SqliteOpenMode.ReadOnly);using var tx=db.BeginTransaction(true);Shape(db,tx);var v=Current(db,tx);Require(v.Current.Scope==scope&&v.Current.PolicyPath==policyPath,"configuration_scope");return v;}
/// <summary>
/// The stored current row must equal expected.Current, and the receipt stored under
/// expected.UpdateId must carry the same binding and serialize identically to expected. The method
/// then returns expected itself.
/// </summary>
internal static ConfigurationHandoffReceipt InspectRecovery(string path,ConfigurationHandoffReceipt expected)
{Validate(expected.Previous);Validate(expected.Current);Require(expected.Protocol=="cylavan.configuration-handoff.v1"&&expected.UpdateId!=Guid.Empty&&Hash(expected.BindingSha256)&&expected.Status=="CONFIGURATION_PROMOTED_CAPTURE_PAUSED","configuration_binding");
 using var db=Open(path,SqliteOpenMode.ReadOnly);using var tx=db.BeginTransaction(true);Shape(db,tx);
 Require(Current(db,tx)==expected.Current,"configuration_recovery_current");
 // Checks the type and size of the receipt row before reading its text. A missing row fails here
 // with configuration_receipt_bound.
 using(var c=Command(db,tx,"SELECT typeof(binding_sha256),length(binding_sha256),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM promoted WHERE update_id=$id;"))
 {c.Parameters.AddWithValue("$id",expected.UpdateId.ToString("D"));using var r=c.ExecuteReader();Require(r.Read()&&r.GetString(0)=="text"&&r.GetInt64(1)==64&&r.GetString(2)=="text"&&r.GetInt64(3) is>0 and<=65536&&!r.Read(),"configuration_receipt_bound");}
 using var q=Command(db,tx,"SELECT binding_sha256,receipt_json FROM promoted WHERE update_id=$id;");q.Parameters.AddWithValue("$id",expected.UpdateId.ToString("D"));
 using var rr=q.ExecuteReader();Require(rr.Read()&&rr.GetString(0)==expected.BindingSha256&&rr.GetString(1)==JsonSerializer.Serialize(expected)&&!rr.Read(),"configuration_recovery_binding");
 return expected;}
internal static ConfigurationHandoffReceipt[] ReadCleanupHistory(string path,ProfileUpdateConfiguration expected)
{Validate(expected);
 using var db=Open(path,SqliteOpenMode.ReadOnly);using var tx=db.BeginTransaction(true);Shape(db,tx);
 Require(Current(db,tx)==expected,"configuration_cleanup_current");
 // coalesce turns an empty table's NULL sum into 0, so an empty history passes and yields an empty
 // array.
 using(var c=Command(db,tx,"SELECT count(*),coalesce(sum(length(CAST(receipt_json AS BLOB))),0) FROM promoted;"))using(var r=c.ExecuteReader())
 Require(r.Read()&&r.GetInt64(0) is<=256&&r.GetInt64(1) is<=1048576,"configuration_cleanup_history_bound");
 using var q=Command(db,tx,
  "SELECT update_id,binding_sha256,receipt_json,typeof(update_id),typeof(binding_sha256),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM promoted ORDER BY update_id;");
 using var rr=q.ExecuteReader();var all=new List<ConfigurationHandoffReceipt>();
 // These options reject missing constructor values, nulls in non-nullable members, unknown members
 // and nesting deeper than 16 levels.
 var options=new JsonSerializerOptions{RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=16};
 while(rr.Read())
 {Require(rr.GetString(3)=="text"&&rr.GetString(4)=="text"&&rr.GetString(5)=="text"&&rr.GetInt64(6) is>0 and<=65536,"configuration_cleanup_history_bound");
  var text=rr.GetString(2);var item=JsonSerializer.Deserialize<ConfigurationHandoffReceipt>(text,options)??throw new InvalidDataException("configuration_cleanup_history");
  Validate(item.Previous);Validate(item.Current);RequireTransition(item.Previous,item.Current);
  // Each receipt must be a valid transition whose stored id and pin columns match its own fields,
  // and it must come from the same scope and policy path as expected.
  Require(JsonSerializer.Serialize(item)==text&&item.Protocol=="cylavan.configuration-handoff.v1"&&item.UpdateId!=Guid.Empty&&item.UpdateId.ToString("D")==rr.GetString(0)&&item.BindingSha256==rr.GetString(1)&&Hash(item.BindingSha256)&&item.Status=="CONFIGURATION_PROMOTED_CAPTURE_PAUSED"&&item.Previous.Current.Scope==expected.Current.Scope&&item.Previous.Current.PolicyPath==expected.Current.PolicyPath,"configuration_cleanup_history");
  all.Add(item);}
 return all.ToArray();}
internal static ConfigurationHandoffReceipt ReadPromotionHistory(string path,Guid updateId,string bindingPin)
{Require(updateId!=Guid.Empty&&Hash(bindingPin),"configuration_history_binding");
 // Current is called only for its checks, so a damaged current row fails the read even though its
 // value is discarded.
 using var db=Open(path,SqliteOpenMode.ReadOnly);using var tx=db.BeginTransaction(true);Shape(db,tx);Current(db,tx);
 using(var c=Command(db,tx,"SELECT typeof(binding_sha256),length(binding_sha256),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM promoted WHERE update_id=$id;"))
 {c.Parameters.AddWithValue("$id",updateId.ToString("D"));using var r=c.ExecuteReader();Require(r.Read()&&r.GetString(0)=="text"&&r.GetInt64(1)==64&&r.GetString(2)=="text"&&r.GetInt64(3) is>0 and<=65536&&!r.Read(),"configuration_history_bound");}
 using var q=Command(db,tx,"SELECT binding_sha256,receipt_json FROM promoted WHERE update_id=$id;");q.Parameters.AddWithValue("$id",updateId.ToString("D"));
 // A receipt stored under this id with a different pin fails here.
 using var rr=q.ExecuteReader();Require(rr.Read()&&rr.GetString(0)==bindingPin,"configuration_history_binding");
 var text=rr.GetString(1);var value=JsonSerializer.Deserialize<ConfigurationHandoffReceipt>(text)??throw new InvalidDataException("configuration_history_binding");
 Require(!rr.Read()&&JsonSerializer.Serialize(value)==text&&value.Protocol=="cylavan.configuration-handoff.v1"&&value.UpdateId==updateId&&value.BindingSha256==bindingPin&&value.Status=="CONFIGURATION_PROMOTED_CAPTURE_PAUSED","configuration_history_binding");
 Validate(value.Previous);Validate(value.Current);RequireTransition(value.Previous,value.Current);return value;}
/// <summary>
/// Promotion is null when no receipt for the update exists yet.
/// </summary>
internal sealed record RecoveryState(ProfileUpdateConfiguration Previous,ProfileUpdateConfiguration Current,ConfigurationHandoffReceipt? Promotion);
internal static RecoveryState ReadRecovery(string path,ProfileVersion previous,ProfileVersion target,Guid updateId,string bindingPin)
{if(previous is null||target is null)throw new InvalidDataException("configuration_target");
 ProfileVersionStore.Validate(previous);ProfileVersionStore.Validate(target);
 Require(updateId!=Guid.Empty&&Hash(bindingPin),"configuration_binding");
 // Sequence must strictly increase, for example from 4 to 5, and the package must change. Equal
 // sequences are rejected.
 Require(target.Scope==previous.Scope&&target.PolicyPath==previous.PolicyPath&&target.Sequence>previous.Sequence&&target.PackageSha256!=previous.PackageSha256,"configuration_target");
 using var db=Open(path,SqliteOpenMode.ReadOnly);using var tx=db.BeginTransaction(true);Shape(db,tx);
 var current=Current(db,tx);Require(current.Current.Scope==previous.Scope&&current.Current.PolicyPath==previous.PolicyPath,"configuration_scope");
 // Matching on id or pin also finds a row that reuses only one of them. Such a row is then
 // rejected at the binding check instead of being treated as absent. A length of 36 is the "D"
 // form of a Guid.
 using(var c=Command(db,tx,"SELECT typeof(update_id),length(update_id),typeof(binding_sha256),length(binding_sha256),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM promoted WHERE update_id=$id OR binding_sha256=$pin;"))
 {c.Parameters.AddWithValue("$id",updateId.ToString("D"));c.Parameters.AddWithValue("$pin",bindingPin);using var r=c.ExecuteReader();
  if(r.Read())Require(r.GetString(0)=="text"&&r.GetInt64(1)==36&&r.GetString(2)=="text"&&r.GetInt64(3)==64&&r.GetString(4)=="text"&&r.GetInt64(5) is>0 and<=65536&&!r.Read(),"configuration_receipt_bound");
 }
 using var q=Command(db,tx,"SELECT update_id,binding_sha256,receipt_json FROM promoted WHERE update_id=$id OR binding_sha256=$pin;");
 q.Parameters.AddWithValue("$id",updateId.ToString("D"));q.Parameters.AddWithValue("$pin",bindingPin);
 using var rr=q.ExecuteReader();
 // With no receipt, the promotion has not been written, so the stored current row must still be
 // previous.
 if(!rr.Read()){Require(current.Current==previous,"configuration_recovery_current");return new(current,current,null);}
 Require(rr.GetString(0)==updateId.ToString("D")&&rr.GetString(1)==bindingPin,"configuration_recovery_binding");
 var text=rr.GetString(2);var receipt=JsonSerializer.Deserialize<ConfigurationHandoffReceipt>(text)??throw new InvalidDataException("configuration_recovery_binding");
 Require(JsonSerializer.Serialize(receipt)==text&&!rr.Read()&&receipt.Protocol=="cylavan.configuration-handoff.v1"&&receipt.UpdateId==updateId&&receipt.BindingSha256==bindingPin&&receipt.Status=="CONFIGURATION_PROMOTED_CAPTURE_PAUSED","configuration_recovery_binding");
 Validate(receipt.Previous);Validate(receipt.Current);RequireTransition(receipt.Previous,receipt.Current);
 Require(receipt.Previous.Current==previous&&receipt.Current.Current==target,"configuration_recovery_versions");
 // With a receipt, the stored row must already be the promoted target. Previous comes from the
 // receipt, and Current from the store.
 Require(current==receipt.Current,"configuration_recovery_current");
 return new(receipt.Previous,current,receipt);}
/// <summary>
/// Scope, policy path, release key, policy hash, ring and trusted key id must stay the same.
/// Sequence must increase, and both the package and the journal path must change.
/// </summary>
static void RequireTransition(ProfileUpdateConfiguration expected,ProfileUpdateConfiguration target)
{Require(target.Current.Scope==expected.Current.Scope&&target.Current.PolicyPath==expected.Current.PolicyPath&&
 target.Current.Sequence>expected.Current.Sequence&&target.Current.PackageSha256!=expected.Current.PackageSha256&&
 target.JournalPath!=expected.JournalPath&&target.ReleaseKeySha256==expected.ReleaseKeySha256&&target.Context.PolicySha256==expected.Context.PolicySha256&&
 target.Context.Ring==expected.Context.Ring&&target.Context.TrustedKeyId==expected.Context.TrustedKeyId,"configuration_target");}
internal static ConfigurationHandoffReceipt Commit(string path,ProfileUpdateConfiguration expected,ProfileUpdateConfiguration target,
 Guid updateId,string bindingPin,System.Security.Cryptography.ECDsa key,Action beforeCommit,Action? afterCommit=null)
{Validate(expected);Validate(target);Require(updateId!=Guid.Empty&&Hash(bindingPin),"configuration_binding");RequireTransition(expected,target);
 Require(target.ReleaseKeySha256==PublicKeyPin(key),"configuration_target");
 var receipt=new ConfigurationHandoffReceipt("cylavan.configuration-handoff.v1",updateId,bindingPin,expected,target,
  "CONFIGURATION_PROMOTED_CAPTURE_PAUSED");
 // Uses the same 65536-byte bound the readers apply to stored receipts.
 Require(JsonSerializer.SerializeToUtf8Bytes(receipt).Length<=65536,"configuration_receipt_bound");
 // Declared before the connection, so the journal stays held until after the connection is
 // disposed, covering the whole transaction and its commit.
 using var journal=UpdateAcceptanceReadback.HoldInitialized(target.JournalPath,key,target.Context);
 // A non-deferred transaction takes the write lock at BEGIN, so the current row read here cannot
 // change before the update below.
 using var db=Open(path,SqliteOpenMode.ReadWrite);using var tx=db.BeginTransaction(false);Shape(db,tx);var current=Current(db,tx);
 using(var q=Command(db,tx,"SELECT typeof(binding_sha256),length(binding_sha256),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM promoted WHERE update_id=$id;"))
 {q.Parameters.AddWithValue("$id",updateId.ToString("D"));using var r=q.ExecuteReader();if(r.Read())Require(r.GetString(0)=="text"&&r.GetInt64(1)==64&&r.GetString(2)=="text"&&r.GetInt64(3) is>0 and<=65536&&!r.Read(),"configuration_receipt_bound");}
 using(var q=Command(db,tx,"SELECT binding_sha256,receipt_json FROM promoted WHERE update_id=$id;"))
 {q.Parameters.AddWithValue("$id",updateId.ToString("D"));using var r=q.ExecuteReader();
  if(r.Read())
  {Require(current==target&&r.GetString(0)==bindingPin&&r.GetString(1)==JsonSerializer.Serialize(receipt)&&!r.Read(),"configuration_retry");
   beforeCommit();journal.RequireCurrent();return receipt;}}
 // Without a prior receipt, the stored row must still be expected, otherwise the parent is stale.
 Require(current==expected,"configuration_stale_parent");
 using(var c=Command(db,tx,"UPDATE current_configuration SET value_json=$json WHERE singleton=1;")){c.Parameters.AddWithValue("$json",JsonSerializer.Serialize(target));Require(c.ExecuteNonQuery()==1,"configuration_state");}
 // binding_sha256 is UNIQUE, so reusing a pin under another update id makes this insert throw and
 // nothing is committed.
 using(var c=Command(db,tx,"INSERT INTO promoted VALUES($id,$pin,$json);"))
 {c.Parameters.AddWithValue("$id",updateId.ToString("D"));c.Parameters.AddWithValue("$pin",bindingPin);c.Parameters.AddWithValue("$json",JsonSerializer.Serialize(receipt));c.ExecuteNonQuery();}
 // Both checks run before the commit, so an exception from either one rolls back the update and
 // the receipt together.
 beforeCommit();journal.RequireCurrent();
 tx.Commit();
 // afterCommit runs only once the commit has succeeded. An exception from it still propagates,
 // although the data is already committed.
 afterCommit?.Invoke();
 return receipt;}}
