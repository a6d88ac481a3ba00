/*
 * Writes and re-verifies a SQLite journal that records one pending removal intent per inventory
 * file, tied to an uninstall cleanup-attempt binding. EncodeFiles validates and serializes the
 * files, and Receipt derives the binding and plan hashes from those bytes. BeginCore creates a new
 * database, writes both tables in one transaction, then reads the file back through ReadCore and
 * requires the same receipt. ReadCore opens read-only and checks the schema text, column types,
 * size bounds and every stored value against values recomputed from the caller's inputs.
 * NativeWindows wraps both in evidence and directory leases and reruns a Current check around
 * every write and read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Data.Common;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// A record, so the == comparisons in BeginCore and NativeWindows compare all seven fields by
/// value.
/// </summary>
public sealed record UninstallRemovalIntentReceipt(string Protocol,string BindingSha256,string PlanSha256,int Files,string Status,string RemovalAuthorization,string CaptureAuthorization);

public static class UninstallRemovalIntentJournal
{
 /// <summary>
 /// The only status the removal_intent CHECK constraint accepts, so no row in this schema can
 /// record a completed removal.
 /// </summary>
 internal const string Pending="INTENT_PENDING_NOT_REMOVED";
 /// <summary>
 /// ReadCore compares this exact text with sqlite_schema.sql, so any edit, even whitespace, makes
 /// existing journals fail with removal_intent_schema; CHECK(singleton=1) limits the table to one
 /// header row.
 /// </summary>
 private const string Header="CREATE TABLE removal_plan(singleton INTEGER PRIMARY KEY CHECK(singleton=1),binding_sha256 TEXT NOT NULL,binding_json TEXT NOT NULL,plan_sha256 TEXT NOT NULL,file_count INTEGER NOT NULL)";
 private const string Rows="CREATE TABLE removal_intent(sequence INTEGER PRIMARY KEY,file_sha256 TEXT NOT NULL,file_json TEXT NOT NULL,status TEXT NOT NULL CHECK(status='INTENT_PENDING_NOT_REMOVED'))";
 /// <summary>
 /// Unknown JSON members are rejected, required constructor parameters and nullable annotations are
 /// enforced, and nesting stops at depth 16.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=16};
 /// <summary>
 /// Throws InvalidDataException carrying the short code, and the attribute lets nullable analysis
 /// treat the condition as true afterwards.
 /// </summary>
 private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,string code) { if(!value) throw new InvalidDataException(code); }
 private static string Pin(byte[] bytes)=>Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
 /// <summary>
 /// Paths must be strictly ascending by ordinal compare and unique ignoring case: "A" then "a"
 /// passes the order test but fails the set. Volume plus FileId must be unique and the FileId not
 /// all zeros. Each file is capped at 2 GiB, the running total at 16 GiB, and the combined JSON at
 /// 1 MiB, with checked arithmetic throwing on overflow.
 /// </summary>
 internal static byte[][] EncodeFiles(InventoryDataFile[] files){Require(files!=null&&files.Length<=8192,"removal_intent_files_bound");var paths=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);var ids=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);long bytes=0;int total=0;string previous=null;var encoded=new System.Collections.Generic.List<byte[]>();foreach(var f in files){Require(f!=null&&f.Bytes>=0&&f.Bytes<=2147483648L,"removal_intent_file");InstallationProfileCatalogStore.PathValue(f.Path);Require(f.Path.Length<=32767&&paths.Add(f.Path)&&(previous==null||StringComparer.Ordinal.Compare(previous,f.Path)<0),"removal_intent_order");previous=f.Path;Require(Hex(f.Sha256,64)&&Hex(f.Volume,16)&&Hex(f.FileId,32)&&f.FileId.Any(c=>c!='0')&&ids.Add(f.Volume+f.FileId),"removal_intent_identity");bytes=checked(bytes+f.Bytes);Require(bytes<=17179869184L,"removal_intent_data_bound");var b=JsonSerializer.SerializeToUtf8Bytes(f,Json);total=checked(total+b.Length);Require(total<=1048576,"removal_intent_json_bound");encoded.Add(b);}return encoded.ToArray();}
 /// <summary>
 /// Only lowercase hex passes, matching Convert.ToHexStringLower output.
 /// </summary>
 private static bool Hex(string value,int length)=>value!=null&&value.Length==length&&value.All(c=>c is>= '0' and<= '9' or>= 'a' and<= 'f');
 /// <summary>
 /// Prefixing each item with its decimal length and a colon keeps item boundaries fixed, so moving
 /// bytes between the binding and a file changes the hash; a 120-byte binding is preceded by
 /// "120:".
 /// </summary>
 private static string PlanPin(byte[] binding,byte[][] files){using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);foreach(var item in new[]{binding}.Concat(files)){hash.AppendData(System.Text.Encoding.ASCII.GetBytes(item.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"));hash.AppendData(item);}return Convert.ToHexStringLower(hash.GetHashAndReset());}
 /// <summary>
 /// Both authorization fields are constant, so a receipt never grants removal or capture.
 /// </summary>
 private static UninstallRemovalIntentReceipt Receipt(byte[] binding,byte[][] files)=>new("cylavan.uninstall-removal-intents.v1",Pin(binding),PlanPin(binding,files),files.Length,Pending,"NOT_GRANTED","NOT_GRANTED");
 /// <summary>
 /// Every statement is enlisted in the caller's transaction, which Microsoft.Data.Sqlite requires
 /// once a transaction is open.
 /// </summary>
 private static SqliteCommand Command(SqliteConnection db,SqliteTransaction tx,string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
 /// <summary>
 /// Walks from the file's directory up to the root, requiring every ancestor to exist and none to
 /// be a reparse point.
 /// </summary>
 private static void PathCheck(string path){InstallationProfileCatalogStore.PathValue(path);for(var d=new DirectoryInfo(Path.GetDirectoryName(path));d!=null;d=d.Parent)Require(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)==0,"removal_intent_parent");}
 /// <summary>
 /// The file must already exist as a plain file, since SQLite would otherwise create it. Pooling is
 /// off, so disposing the connection releases the file. On any failure the connection is disposed
 /// before the exception propagates.
 /// </summary>
 private static SqliteConnection Open(string path,SqliteOpenMode mode){PathCheck(path);Require(File.Exists(path)&&(File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))==0,"removal_intent_file");var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Pooling=false,DefaultTimeout=1}.ToString());try{connection.Open();using var c=connection.CreateCommand();c.CommandText="PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL;";c.ExecuteNonQuery();return connection;}catch{connection.Dispose();throw;}}
 /// <summary>
 /// Inputs are encoded and hashed before the disk is touched, so bad input leaves no file.
 /// CreateNew fails if the path exists, so an earlier journal is never overwritten. The stream
 /// shares read and write so SQLite can open the file while it stays held. Journal mode DELETE is
 /// set because ReadCore rejects any other mode. Sequences start at 1. If the current() call before
 /// Commit throws, the undisposed transaction rolls back. After the write, the file is reread and
 /// must yield the expected receipt.
 /// </summary>
 internal static UninstallRemovalIntentReceipt BeginCore(string path,UninstallCleanupAttemptBinding binding,InventoryDataFile[] files,Action current,Action afterCommit=null){var encodedBinding=UninstallCleanupAttemptJournal.Encode(binding);var encodedFiles=EncodeFiles(files);var expected=Receipt(encodedBinding,encodedFiles);PathCheck(path);current();using(var creation=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.ReadWrite)){creation.Flush(true);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);using(var db=Open(path,SqliteOpenMode.ReadWrite)){using(var c=db.CreateCommand()){c.CommandText="PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;";c.ExecuteNonQuery();}using var tx=db.BeginTransaction();foreach(var sql in new[]{Header,Rows}){using var c=Command(db,tx,sql);c.ExecuteNonQuery();}using(var c=Command(db,tx,"INSERT INTO removal_plan VALUES(1,$pin,$json,$plan,$count);")){c.Parameters.AddWithValue("$pin",expected.BindingSha256);c.Parameters.AddWithValue("$json",System.Text.Encoding.UTF8.GetString(encodedBinding));c.Parameters.AddWithValue("$plan",expected.PlanSha256);c.Parameters.AddWithValue("$count",encodedFiles.Length);c.ExecuteNonQuery();}for(int i=0;i<encodedFiles.Length;i++){using var c=Command(db,tx,"INSERT INTO removal_intent VALUES($sequence,$pin,$json,'INTENT_PENDING_NOT_REMOVED');");c.Parameters.AddWithValue("$sequence",i+1);c.Parameters.AddWithValue("$pin",Pin(encodedFiles[i]));c.Parameters.AddWithValue("$json",System.Text.Encoding.UTF8.GetString(encodedFiles[i]));c.ExecuteNonQuery();}current();tx.Commit();afterCommit?.Invoke();}current();var receipt=ReadCore(path,binding,files);current();Require(expected==receipt,"removal_intent_changed");return receipt;}}
 /// <summary>
 /// A deferred read transaction gives all checks one snapshot. Exactly two schema entries means no
 /// indexes, triggers or views. Ordering by name returns removal_intent before removal_plan,
 /// matching the array order. typeof checks are needed because SQLite columns accept any storage
 /// class. The coalesce calls turn zero rows into 0, so an empty file list passes. The receipt
 /// returned is recomputed from the inputs, not built from stored text.
 /// </summary>
 internal static UninstallRemovalIntentReceipt ReadCore(string path,UninstallCleanupAttemptBinding expected,InventoryDataFile[] files){var encodedBinding=UninstallCleanupAttemptJournal.Encode(expected);var encodedFiles=EncodeFiles(files);var expectedReceipt=Receipt(encodedBinding,encodedFiles);using(var db=Open(path,SqliteOpenMode.ReadOnly)){using var tx=db.BeginTransaction(true);using(var c=Command(db,tx,"PRAGMA journal_mode;")){Require((string)c.ExecuteScalar()=="delete","removal_intent_mode");}using(var c=Command(db,tx,"SELECT count(*),max(length(CAST(sql AS BLOB))),max(length(CAST(name AS BLOB))),max(length(CAST(type AS BLOB))),max(length(CAST(tbl_name AS BLOB))) FROM sqlite_schema;"))using(var r=c.ExecuteReader()){Require(r.Read()&&r.GetInt64(0)==2&&r.GetInt64(1)<=4096&&r.GetInt64(2)<=64&&r.GetInt64(3)<=32&&r.GetInt64(4)<=64,"removal_intent_schema");}using(var c=Command(db,tx,"SELECT type,name,tbl_name,sql FROM sqlite_schema ORDER BY name;"))using(var r=c.ExecuteReader())foreach(var row in new[]{("removal_intent",Rows),("removal_plan",Header)})Require(r.Read()&&r.GetString(0)=="table"&&r.GetString(1)==row.Item1&&r.GetString(2)==row.Item1&&r.GetString(3)==row.Item2,"removal_intent_schema");using(var c=Command(db,tx,"SELECT typeof(singleton),typeof(binding_sha256),length(CAST(binding_sha256 AS BLOB)),typeof(binding_json),length(CAST(binding_json AS BLOB)),typeof(plan_sha256),length(CAST(plan_sha256 AS BLOB)),typeof(file_count) FROM removal_plan;"))using(var r=c.ExecuteReader())Require(r.Read()&&r.GetString(0)=="integer"&&r.GetString(1)=="text"&&r.GetInt64(2)==64&&r.GetString(3)=="text"&&r.GetInt64(4) is> 0 and<= 4096&&r.GetString(5)=="text"&&r.GetInt64(6)==64&&r.GetString(7)=="integer"&&!r.Read(),"removal_intent_header_bound");using(var c=Command(db,tx,"SELECT singleton,binding_sha256,binding_json,plan_sha256,file_count FROM removal_plan;"))using(var r=c.ExecuteReader())Require(r.Read()&&r.GetInt64(0)==1&&r.GetString(1)==expectedReceipt.BindingSha256&&r.GetString(2)==System.Text.Encoding.UTF8.GetString(encodedBinding)&&r.GetString(3)==expectedReceipt.PlanSha256&&r.GetInt64(4)==encodedFiles.Length&&!r.Read(),"removal_intent_binding");using(var c=Command(db,tx,"SELECT count(*),coalesce(sum(length(CAST(file_json AS BLOB))),0),coalesce(max(length(CAST(file_sha256 AS BLOB))),0),coalesce(max(length(CAST(status AS BLOB))),0) FROM removal_intent;"))using(var r=c.ExecuteReader())Require(r.Read()&&r.GetInt64(0)==encodedFiles.Length&&r.GetInt64(1)<=1048576&&r.GetInt64(2)<=64&&r.GetInt64(3)<=64,"removal_intent_rows_bound");using(var c=Command(db,tx,"SELECT sequence,file_sha256,file_json,status,typeof(sequence),typeof(file_sha256),typeof(file_json),typeof(status) FROM removal_intent ORDER BY sequence;"))using(var r=c.ExecuteReader()){for(int i=0;i<encodedFiles.Length;i++)Require(r.Read()&&r.GetString(4)=="integer"&&r.GetString(5)=="text"&&r.GetString(6)=="text"&&r.GetString(7)=="text"&&r.GetInt64(0)==i+1&&r.GetString(1)==Pin(encodedFiles[i])&&r.GetString(2)==System.Text.Encoding.UTF8.GetString(encodedFiles[i])&&r.GetString(3)==Pending,"removal_intent_row");Require(!r.Read(),"removal_intent_rows_bound");}return expectedReceipt;}}
 /// <summary>
 /// Creates the journal and then verifies it.
 /// </summary>
 public static UninstallRemovalIntentReceipt PrepareWindows(string request,string pin,string attempt,string intents)=>NativeWindows(request,pin,attempt,intents,true);
 /// <summary>
 /// Verifies an existing journal without writing.
 /// </summary>
 public static UninstallRemovalIntentReceipt InspectWindows(string request,string pin,string attempt,string intents)=>NativeWindows(request,pin,attempt,intents,false);
 /// <summary>
 /// The attempt and intents paths must differ and lie outside every observed namespace directory.
 /// Single throws unless exactly one uninstall fence binding exists. Current rechecks both parent
 /// leases, the private directories, the attempt file's owner and journal, and the data holders; it
 /// runs before sorting, inside BeginCore and at the end. Files are sorted by ordinal path to meet
 /// EncodeFiles' ordering rule. If the callback never runs, result stays null and
 /// removal_intent_missing is thrown.
 /// </summary>
 private static UninstallRemovalIntentReceipt NativeWindows(string request,string pin,string attempt,string intents,bool create){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("removal_intents_require_native_windows");using var evidence=UninstallEvidenceLease.OpenFenceRecoveryWindows(request,pin);var context=NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);context.RequireIdentityInputPaths(new[]{attempt,intents});Require(!InstallationProfileCatalogStore.Paths.Equals(attempt,intents),"removal_intent_output_alias");var inventory=evidence.ApprovedInventoryWindows();var directories=inventory.Value.Identity.Controls.Namespaces.Select(n=>n.Directory.Path).ToArray();UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(attempt,directories);UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(intents,directories);using var attemptParent=NativeDirectoryLease.AcquireWindows(new[]{Path.GetDirectoryName(attempt)});using var intentParent=NativeDirectoryLease.AcquireWindows(new[]{Path.GetDirectoryName(intents)});using var attemptFile=NativeInventoryFile.OpenWindows(attempt,1048576,false);NativeRotationOriginInventory.CheckOwnerWindows(attemptFile,evidence.Request.OwnerSid);var fence=context.FenceBindingsWindows().Single(f=>f.Binding.Role=="INSTALLATION_UNINSTALL_FENCE");var binding=new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1",evidence.Request.InstallationId,evidence.Request.UninstallId,evidence.Request.CatalogSha256,pin,evidence.Request.Inventory.Sha256,fence.Sha256,evidence.Request.OwnerSid,evidence.Request.Members.Length);UninstallCleanupAttemptJournal.ReadCore(attempt,binding);using var current=NativeUninstallCurrentInventory.OpenWindows(context,inventory.Value,false,false);UninstallRemovalIntentReceipt? result=null;current.WithApprovedRemovalHoldersWindows(inventory.Bytes,inventory.Value.OwnerSid,(dataCurrent,holders)=>{void Current(){attemptParent.RequireCurrentWindows();intentParent.RequireCurrentWindows();WindowsPrivateDirectory.Validate(Path.GetDirectoryName(attempt),binding.OwnerSid);WindowsPrivateDirectory.Validate(Path.GetDirectoryName(intents),binding.OwnerSid);attemptFile.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(attemptFile,binding.OwnerSid);UninstallCleanupAttemptJournal.ReadCore(attempt,binding);dataCurrent();}Current();var files=holders.Select(h=>h.Inventory.Observation).OrderBy(f=>f.Path,StringComparer.Ordinal).ToArray();if(create)result=BeginCore(intents,binding,files,Current);using var output=NativeInventoryFile.OpenWindows(intents,4194304,false);NativeRotationOriginInventory.CheckOwnerWindows(output,binding.OwnerSid);var receipt=ReadCore(intents,binding,files);Require(result==null||result==receipt,"removal_intent_changed");result=receipt;output.RequireCurrentWindows();Current();});return result??throw new InvalidDataException("removal_intent_missing");}
}
