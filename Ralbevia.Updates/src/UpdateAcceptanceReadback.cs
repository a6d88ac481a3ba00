/*
 * Reads an update journal kept in a SQLite file and checks it against a configured update context
 * and a trusted ECDSA key, without writing to it. HoldInitialized confirms a newly initialized
 * journal with no accepted rows and returns a lease that keeps the file, connection and read
 * transaction open. ReadInitialized takes the same readback and releases the lease at once. The
 * other public reads go through ReadCore, which checks the schema, the single state row and at
 * most one accepted row, then reparses the stored manifest and receipt and hands them to the
 * verifier. Every failed check throws InvalidDataException carrying a short code.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace Ralbevia.Updates
{
 /// <summary>
 /// Static and stateless; each call opens its own read-only connection, and only HoldInitialized
 /// leaves resources open for the caller.
 /// </summary>
 public static class UpdateAcceptanceReadback
 {
  /// <summary>
  /// Expected DDL for the single-row state table; stored schema SQL is compared with it after
  /// Compact, so only whitespace and trailing semicolons may differ.
  /// </summary>
  const string StateSql=
   "CREATE TABLE state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),\n"+
   "  protocol TEXT NOT NULL,anchor_sha256 TEXT NOT NULL,highest_sequence INTEGER NOT NULL CHECK(highest_sequence>=0),active_update_id TEXT)";
  /// <summary>
  /// Expected DDL for accepted; its TEXT primary key and UNIQUE column produce the two automatic
  /// indexes the schema checks require.
  /// </summary>
  const string AcceptedSql=
   "CREATE TABLE accepted(update_id TEXT PRIMARY KEY,manifest_sha256 TEXT NOT NULL UNIQUE,\n"+
   "  raw_manifest BLOB NOT NULL,signature BLOB NOT NULL,original_context TEXT NOT NULL,receipt TEXT NOT NULL)";
  /// <summary>
  /// Verifies the caller's manifest, signature and package now, then requires the stored history
  /// for the same id to describe the identical update.
  /// </summary>
  public static FreshUpdateAcceptance ReadFreshExisting(string path,Guid id,string manifestPin,string receiptPin,byte[] raw,byte[] signature,byte[] package,ECDsa trustedKey,UpdateContext configured,Guid tenantId,Guid projectId,Guid campaignId,Guid sourceId,string profilePolicySha256,DateTimeOffset now)
  {
   // Fails before any verification if the separately passed profile identifiers or policy hash
   // disagree with configured.
   long started=Stopwatch.GetTimestamp(); Require(configured.TenantId==tenantId&&configured.ProjectId==projectId&&configured.CampaignId==campaignId&&configured.SourceId==sourceId&&configured.PolicySha256==profilePolicySha256,"update_install_profile_binding");
   // Uses the same bounds ReadCore applies to stored rows: a manifest of 1 to 65536 bytes and a
   // signature of exactly 64 bytes.
   Require(raw.Length>0&&raw.Length<=65536&&signature.Length==64,"update_size");
   // ToArray makes new arrays, so later changes to the caller's arrays cannot alter the bytes
   // checked here.
   byte[] manifest=raw.ToArray(),sig=signature.ToArray(),bytes=package.ToArray();
   // The check time is now plus the time this call has already taken, so the verdict applies to
   // the current instant rather than to the moment the call began.
   var verified=CollectorUpdateVerifier.Verify(manifest,sig,bytes,trustedKey,configured,now+Stopwatch.GetElapsedTime(started));
   // The pin must match the hash of the copied bytes, so it binds these exact manifest bytes and
   // not just the update id.
   Require(verified.UpdateId==id&&Hash(manifest)==manifestPin,"update_install_manifest_binding");
   // ReadExisting checks both pins against the stored row and passes the stored manifest and this
   // package copy to the verifier.
   var historical=ReadExisting(path,id,manifestPin,receiptPin,bytes,trustedKey,configured);
   // Record equality ties the fresh result to the stored receipt's update; a difference in any
   // field, such as the sequence, rejects.
   Require(historical.Receipt.Update==verified,"update_install_receipt_binding");
   // Runs again after the database read with a later clock, so the result reflects the time after
   // that read.
   CollectorUpdateVerifier.RevalidateManifest(verified,manifest,sig,trustedKey,configured,now+Stopwatch.GetElapsedTime(started));
   return new FreshUpdateAcceptance("cylavan.fresh-update-readback.v1",historical,verified,"CURRENT_APPROVAL_AND_ACTIVE_RECEIPT_VERIFIED","NOT_GRANTED");
  }

  /// <summary>
  /// Only the readback escapes; the lease and its file, connection and transaction are disposed
  /// before the value is returned.
  /// </summary>
  public static InitializedUpdateJournal ReadInitialized(string path,ECDsa trustedKey,UpdateContext configured)
  { using var lease=HoldInitialized(path,trustedKey,configured); return lease.Readback; }
  /// <summary>
  /// On success the returned lease owns the open file stream, connection and transaction; on any
  /// failure they are disposed here and the exception is rethrown.
  /// </summary>
  public static InitializedUpdateJournalLease HoldInitialized(string path,ECDsa trustedKey,UpdateContext configured)
  {
   // The path must already be absolute and normalized, because it has to equal its own full form,
   // and the file must exist.
   Require(Path.IsPathFullyQualified(path)&&Path.GetFullPath(path)==path&&File.Exists(path),"update_bootstrap_path");
   Require((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0,"update_bootstrap_reparse");
   // Walks every ancestor directory up to the root, so a reparse point anywhere on the path is
   // rejected, not only on the file.
   for(var d=new DirectoryInfo(Path.GetDirectoryName(path)!);d!=null;d=d.Parent)
    Require((d.Attributes&FileAttributes.ReparsePoint)==0,"update_bootstrap_reparse");
   // Context rules: last sequence at least 0, key on one fixed curve, no empty identifiers,
   // lowercase 64-hex hashes, a version with a build but no revision, a known ring, a key id of 1
   // to 128 characters, and no rollback approval.
   Require(configured.LastSequence>=0&&trustedKey.ExportParameters(false).Curve.Oid.Value=="1.2.840.10045.3.1.7"&&
    new[]{configured.TenantId,configured.ProjectId,configured.CampaignId,configured.SourceId}.All(id=>id!=Guid.Empty)&&
    Regex.IsMatch(configured.PolicySha256,"\\A[0-9a-f]{64}\\z")&&Regex.IsMatch(configured.CurrentPackageSha256,"\\A[0-9a-f]{64}\\z")&&
    configured.CurrentVersion.Build>=0&&configured.CurrentVersion.Revision<0&&
    configured.Ring is "lab" or "pilot" or "approved"&&!string.IsNullOrWhiteSpace(configured.TrustedKeyId)&&configured.TrustedKeyId.Length<=128&&
    configured.RollbackApprovalSha256==null,"update_bootstrap_context");
   // Declared outside try so the catch can dispose whatever was opened before the failure.
   FileStream? file=null;SqliteConnection db=null!;SqliteTransaction tx=null!;
   // Each command built here joins tx, so it must only be called after the transaction below is
   // assigned.
   SqliteCommand Command(string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
   try
   {
    // Acquire and keep one read-only byte identity.
    file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    // The file must be 1 byte to 1 MiB before it is hashed.
    long size=file.Length;Require(size>0&&size<=1_048_576,"update_bootstrap_bound");
    // FileShare.Read lets others read but not write while this stream stays open; the position is
    // rewound after hashing, and the hash goes to the lease.
    byte[] before=SHA256.HashData(file);file.Position=0;
    // Read-only query-only snapshot; invalid state is rejected before any caller can initialize.
    db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=1}.ToString());
    db.Open();
    // query_only blocks writes on this connection, and trusted_schema=OFF restricts which
    // functions SQL stored in the schema may run.
    using(var af=db.CreateCommand()){af.CommandText="PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;";af.ExecuteNonQuery();}
    // Deferred read transaction, so every query below reads one consistent snapshot.
    tx=db.BeginTransaction(true);
    // Only journal mode delete is accepted; any other mode, such as wal, rejects.
    using(var c=Command("PRAGMA journal_mode;"))Require((string?)c.ExecuteScalar()=="delete","update_bootstrap_journal_mode");
    // Caps the schema row count and text lengths before any schema text is read in full.
    using(var c=Command("SELECT count(*),max(length(CAST(sql AS BLOB))),max(length(CAST(name AS BLOB))),max(length(CAST(tbl_name AS BLOB))),max(length(CAST(type AS BLOB))) FROM sqlite_schema;"))
    using(var r=c.ExecuteReader())Require(r.Read()&&r.GetInt64(0)==4&&r.GetInt64(1)<=4096&&r.GetInt64(2)<=256&&r.GetInt64(3)<=256&&r.GetInt64(4)<=32,"update_bootstrap_schema");
    using(var c=Command("SELECT type,name,tbl_name,sql FROM sqlite_schema ORDER BY name;"))
    using(var r=c.ExecuteReader()){int tables=0,indexes=0;
     // Each table must be state or accepted, belong to itself, and have SQL equal to the expected
     // DDL after Compact; each index must be one of the two accepted autoindexes with no SQL.
     while(r.Read()){if(r.GetString(0)=="table"){string n=r.GetString(1);Require(n=="state"||n=="accepted","update_bootstrap_schema");Require(r.GetString(2)==n&&!r.IsDBNull(3)&&Compact(r.GetString(3))==Compact(n=="state"?StateSql:AcceptedSql),"update_bootstrap_schema");tables++;}
     else{Require(r.GetString(0)=="index"&&r.GetString(2)=="accepted"&&r.IsDBNull(3)&&(r.GetString(1)=="sqlite_autoindex_accepted_1"||r.GetString(1)=="sqlite_autoindex_accepted_2"),"update_bootstrap_schema");indexes++;}}
     Require(tables==2&&indexes==2,"update_bootstrap_schema");}
    // Anchor covers the context except LastSequence and rollback approval, plus a hash of the
    // public key.
    string anchor=Anchor(configured,trustedKey);
    // Storage types and byte lengths are read along with the values, so a value stored under the
    // wrong SQLite type is rejected rather than converted.
    using(var c=Command("SELECT singleton,protocol,anchor_sha256,highest_sequence,active_update_id,typeof(singleton),typeof(protocol),typeof(anchor_sha256),typeof(highest_sequence),typeof(active_update_id),length(CAST(protocol AS BLOB)),length(CAST(anchor_sha256 AS BLOB)) FROM state;"))
    using(var r=c.ExecuteReader())
    { Require(r.Read()&&r.GetString(5)=="integer"&&r.GetString(6)=="text"&&r.GetString(7)=="text"&&r.GetString(8)=="integer"&&r.GetString(9)=="null"&&r.GetInt64(10)<=64&&r.GetInt64(11)==64,"update_bootstrap_state");
      // A fresh journal has exactly one state row with the fixed protocol, this context's anchor,
      // highest_sequence equal to LastSequence, and no active update.
      Require(r.GetInt64(0)==1&&r.GetString(1)=="cylavan.update-journal.v1"&&r.GetString(2)==anchor&&r.GetInt64(3)==configured.LastSequence&&r.IsDBNull(4)&&!r.Read(),"update_bootstrap_anchor"); }
    // Any accepted row means the journal has been used and is not reported as initialized.
    using(var c=Command("SELECT count(*) FROM accepted;"))Require((long)c.ExecuteScalar()! ==0,"update_bootstrap_used");
    var readback=new InitializedUpdateJournal("cylavan.initialized-journal.v1",anchor,configured.LastSequence,"INITIALIZED_NO_ACTIVE_INTENT","NOT_GRANTED");
    // Ownership of file, db and tx passes to the lease here.
    var lease=new InitializedUpdateJournalLease(file,db,tx,before,readback);
    // If this throws, the catch disposes the same resources the lease holds.
    lease.RequireCurrent();
    return lease;
   }
   catch{try{tx?.Dispose();}finally{try{db?.Dispose();}finally{file?.Dispose();}}throw;}
  }
  /// <summary>
  /// The single failure path: the exception message is the short code.
  /// </summary>
  static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
  /// <summary>
  /// Lowercase hex SHA-256, the form in which all pins and anchors are compared.
  /// </summary>
  static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
  /// <summary>
  /// Serialized property order follows the anonymous type, so changing its members or their order
  /// changes every anchor and makes existing journals fail the anchor check.
  /// </summary>
  static string Anchor(UpdateContext c,ECDsa key)=>Hash(JsonSerializer.SerializeToUtf8Bytes(new{c.TenantId,c.ProjectId,c.CampaignId,c.SourceId,c.PolicySha256,c.CurrentPackageSha256,c.CurrentVersion,c.Ring,c.TrustedKeyId,PublicKeySha256=Hash(key.ExportSubjectPublicKeyInfo())}));
  /// <summary>
  /// Null separators split on whitespace; the words are joined with single spaces and trailing
  /// semicolons are dropped. Example: "CREATE TABLE t(a,\n  b);" becomes "CREATE TABLE t(a, b)".
  /// </summary>
  static string Compact(string sql)=>string.Join(" ",sql.Split((char[])null!,StringSplitOptions.RemoveEmptyEntries)).TrimEnd(';');
  /// <summary>
  /// The property names must match the given set exactly, with none missing, extra or repeated.
  /// Example: {"A":1,"A":2} checked against A fails because two names are found but only one is
  /// expected.
  /// </summary>
  static void Shape(JsonElement value,params string[] names){Require(value.ValueKind==JsonValueKind.Object,"update_readback_json");var actual=value.EnumerateObject().Select(p=>p.Name).ToArray();Require(actual.Length==names.Length&&actual.Distinct(StringComparer.Ordinal).Count()==actual.Length&&actual.ToHashSet(StringComparer.Ordinal).SetEquals(names),"update_readback_json");}
  /// <summary>
  /// Full mode: pins and package bytes are required, and the stored update's sequence may be at or
  /// below the journal's highest sequence.
  /// </summary>
  public static HistoricalUpdateAcceptance ReadExisting(string path,Guid id,string manifestPin,string receiptPin,byte[] package,ECDsa trustedKey,UpdateContext configured)=>
   ReadCore(path,id,manifestPin,receiptPin,package,trustedKey,configured,false).Item1!;

  // Signature-only operator history. It consumes neither package bytes nor pins.
  public static HistoricalSignedUpdateAcceptance ReadSignedOperation(string path,Guid id,ECDsa trustedKey,UpdateContext configured)
  {
   // Empty pins and a null package are accepted because signatureOnly makes ReadCore take the pins
   // from the row and skip package verification.
   var read=ReadCore(path,id,string.Empty,string.Empty,null!,trustedKey,configured,true);
   return new HistoricalSignedUpdateAcceptance("cylavan.signed-update-history.v1",read.Item1!.Receipt,read.Item1.ReceiptSha256,read.Item2,
    "HISTORICAL_SIGNATURE_ONLY","NOT_OBSERVED","NOT_GRANTED","NOT_GRANTED","NOT_AUTHORIZED");
  }

  // Non-mutating inventory: schema, state and signature checks only; no package bytes, activation, or grant.
  public static UpdateJournalInventoryObservation ReadCurrentJournal(string path,ECDsa trustedKey,UpdateContext configured)
  {
   // With Guid.Empty, ReadCore takes the id from the active state; a null first item means no row
   // has been accepted.
   var read=ReadCore(path,Guid.Empty,string.Empty,string.Empty,null!,trustedKey,configured,true,true);
   var signed=read.Item1==null?null:new HistoricalSignedUpdateAcceptance("cylavan.signed-update-history.v1",read.Item1.Receipt,
    read.Item1.ReceiptSha256,read.Item2,"HISTORICAL_SIGNATURE_ONLY","NOT_OBSERVED",
    "NOT_GRANTED","NOT_GRANTED","NOT_AUTHORIZED");
   // Item3 is highest_sequence from the state row.
   return new UpdateJournalInventoryObservation("cylavan.update-journal-inventory.v1",read.Item3,signed,
    signed==null?"INITIALIZED_NO_ACCEPTED_ROWS":"SINGLE_SIGNED_INTENT_INSTALLATION_NOT_PROVEN",
    "NOT_OBSERVED","NOT_GRANTED","NOT_GRANTED","NOT_AUTHORIZED");
  }

  /// <summary>
  /// Returns the stored acceptance (null only for an unused current journal), the context read from
  /// the row or configured when there is none, and highest_sequence.
  /// </summary>
  static (HistoricalUpdateAcceptance?,UpdateContext,long) ReadCore(string path,Guid id,string manifestPin,string receiptPin,byte[] package,ECDsa trustedKey,UpdateContext configured,bool signatureOnly,bool currentJournal=false)
  {
   // An id is required unless it comes from the journal, and the pins must be 64 hex characters
   // unless they come from the row.
   Require((currentJournal||id!=Guid.Empty)&&(signatureOnly||(Regex.IsMatch(manifestPin,"^[0-9a-f]{64}$")&&Regex.IsMatch(receiptPin,"^[0-9a-f]{64}$"))),"update_readback_pins");
   // Same context rules as HoldInitialized, because this mode later requires the stored context to
   // equal configured.
   if(currentJournal)
    Require(configured.LastSequence>=0&&trustedKey.ExportParameters(false).Curve.Oid.Value=="1.2.840.10045.3.1.7"&&
     new[]{configured.TenantId,configured.ProjectId,configured.CampaignId,configured.SourceId}.All(value=>value!=Guid.Empty)&&
     Regex.IsMatch(configured.PolicySha256,@"\A[0-9a-f]{64}\z")&&Regex.IsMatch(configured.CurrentPackageSha256,@"\A[0-9a-f]{64}\z")&&
     configured.CurrentVersion.Build>=0&&configured.CurrentVersion.Revision<0&&
     configured.Ring is "lab" or "pilot" or "approved"&&!string.IsNullOrWhiteSpace(configured.TrustedKeyId)&&configured.TrustedKeyId.Length<=128&&configured.RollbackApprovalSha256==null,"update_readback_current_context");
   Require(File.Exists(path),"update_readback_missing");
   SqliteTransaction tx;
   using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(path),Mode=SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=1}.ToString());
   SqliteCommand Command(string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
   db.Open();
   using(var a=db.CreateCommand()){a.CommandText="PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;";a.ExecuteNonQuery();}
   // Checked before the transaction opens, unlike in HoldInitialized; any mode other than delete
   // rejects.
   using(var j=db.CreateCommand()){j.CommandText="PRAGMA journal_mode;";Require((string?)j.ExecuteScalar()=="delete","update_readback_journal_mode");}
   // tx is assigned here, and Command captures it, so every command created afterwards joins the
   // deferred read transaction.
   using var transaction=tx=db.BeginTransaction(true);
   using(var c=Command("SELECT count(*),max(length(CAST(type AS BLOB))),max(length(CAST(name AS BLOB))),max(length(CAST(tbl_name AS BLOB))),max(length(CAST(sql AS BLOB))) FROM sqlite_schema;"))
   using(var r=c.ExecuteReader())if(!r.Read()||r.GetInt64(0)!=4||r.GetInt64(1)>32||r.GetInt64(2)>256||r.GetInt64(3)>256||r.GetInt64(4)>4096)throw new InvalidDataException("update_readback_schema_bound");
   using(var c=Command("SELECT type,name,tbl_name,sql FROM sqlite_schema ORDER BY name;"))
   using(var r=c.ExecuteReader())
   { var rows=new List<(string T,string N,string O,string?S)>();while(r.Read())rows.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.IsDBNull(3)?null:r.GetString(3)));
    // Order-independent match: one state table and one accepted table with the expected DDL, and
    // exactly two SQL-less autoindexes on accepted.
    Require(rows.Count==4&&rows.Any(r=>r.T=="table"&&r.N=="state"&&r.O=="state"&&r.S!=null&&Compact(r.S!)==Compact(StateSql))&&
     rows.Any(r=>r.T=="table"&&r.N=="accepted"&&r.O=="accepted"&&r.S!=null&&Compact(r.S!)==Compact(AcceptedSql))&&
     rows.Count(r=>r.T=="index"&&r.O=="accepted"&&r.S==null&&(r.N=="sqlite_autoindex_accepted_1"||r.N=="sqlite_autoindex_accepted_2"))==2,"update_readback_schema"); }
   long rowCount=-1;
   // Counted only in signature-only modes; elsewhere rowCount stays -1. Zero rows is allowed only
   // when reading the current journal.
   if(signatureOnly){using(var count=Command("SELECT count(*) FROM accepted;"))
    { rowCount=(long)count.ExecuteScalar()!;
      Require(rowCount>=0&&rowCount<=1&&(currentJournal||rowCount==1),"update_readback_epoch_rows"); }}
   long state;
   bool noActiveUpdate=false;
   // Header and text lengths precede all materialization.
   using(var c=Command("SELECT singleton,protocol,anchor_sha256,highest_sequence,active_update_id,typeof(singleton),typeof(protocol),typeof(anchor_sha256),typeof(highest_sequence),typeof(active_update_id),length(CAST(protocol AS BLOB)),length(CAST(anchor_sha256 AS BLOB)),length(CAST(active_update_id AS BLOB)) FROM state;"))
   {using(var r=c.ExecuteReader()){Require(r.Read(),"update_readback_state");Require(r.GetString(5)=="integer"&&r.GetString(6)=="text"&&r.GetString(7)=="text"&&r.GetString(8)=="integer"&&(currentJournal&&rowCount==0?r.GetString(9)=="null":r.GetString(9)=="text"&&r.GetInt64(12)==36)&&r.GetInt64(10)<=64&&r.GetInt64(11)==64,"update_readback_state_bound");Require(r.GetInt64(0)==1&&r.GetString(1)=="cylavan.update-journal.v1"&&r.GetString(2)==Anchor(configured,trustedKey),"update_readback_anchor");state=r.GetInt64(3);
    // For an unused current journal the sequence must still equal LastSequence. Otherwise the
    // 36-byte active id must be the requested id; in current mode it is parsed instead and must
    // round-trip in lowercase D form.
    if(currentJournal&&rowCount==0){Require(state==configured.LastSequence&&r.IsDBNull(4)&&!r.Read(),"update_readback_unused_state");noActiveUpdate=true;}
    else{if(currentJournal)Require(Guid.TryParseExact(r.GetString(4),"D",out id)&&id!=Guid.Empty&&id.ToString("D")==r.GetString(4),"update_readback_active_state");Require(state>=0&&!r.IsDBNull(4)&&r.GetString(4)==id.ToString("D")&&!r.Read(),"update_readback_active_state");}}
   }
   // Nothing has been accepted, so configured is returned as the context along with the sequence.
   if(noActiveUpdate)return(null,configured,state);
   // Checks the types and byte lengths of the accepted row before any blob or text is loaded.
   using(var c=Command("SELECT typeof(manifest_sha256),length(CAST(manifest_sha256 AS BLOB)),typeof(raw_manifest),length(raw_manifest),typeof(signature),length(signature),typeof(original_context),length(CAST(original_context AS BLOB)),typeof(receipt),length(CAST(receipt AS BLOB)) FROM accepted WHERE update_id=$id;"))
   {c.Parameters.AddWithValue("$id",id.ToString("D"));using(var r=c.ExecuteReader())
    { Require(r.Read(),"update_readback_absent");Require(r.GetString(0)=="text"&&r.GetInt64(1)==64&&r.GetString(2)=="blob"&&r.GetInt64(3)>0&&r.GetInt64(3)<=65536&&r.GetString(4)=="blob"&&r.GetInt64(5)==64&&r.GetString(6)=="text"&&r.GetInt64(7)>0&&r.GetInt64(7)<=16384&&r.GetString(8)=="text"&&r.GetInt64(9)>0&&r.GetInt64(9)<=16384&&!r.Read(),"update_readback_stored_bound"); }
   }
   using var c2=Command("SELECT manifest_sha256,raw_manifest,signature,original_context,receipt FROM accepted WHERE update_id=$id;");
   c2.Parameters.AddWithValue("$id",id.ToString("D"));
   using var r2=c2.ExecuteReader();Require(r2.Read(),"update_readback_absent");
   // In signature-only mode the pins come from the row itself, so the pin and hash checks below
   // confirm that the row agrees with itself rather than with a caller's pin.
   if(signatureOnly){manifestPin=r2.GetString(0);receiptPin=Hash(System.Text.Encoding.UTF8.GetBytes(r2.GetString(4)));}
   Require(r2.GetString(0)==manifestPin,"update_readback_manifest_pin");
   byte[] stored=(byte[])r2[1],sig=(byte[])r2[2];
   string originalText=r2.GetString(3),receiptText=r2.GetString(4);
   // Repeats the bounds on the loaded values and requires that no second row exists.
   Require(stored.Length>0&&stored.Length<=65536&&sig.Length==64&&System.Text.Encoding.UTF8.GetByteCount(originalText)<=16384&&System.Text.Encoding.UTF8.GetByteCount(receiptText)<=16384&&!r2.Read(),"update_readback_bound");
   // The receipt pin is the SHA-256 of the stored UTF-8 text, so any reformatting of that JSON
   // breaks the match.
   Require(Hash(stored)==manifestPin&&Hash(System.Text.Encoding.UTF8.GetBytes(receiptText))==receiptPin,"update_readback_hash");
   // Closed object shapes precede object-to-record mapping; unknown and duplicate properties are rejected.
   using(var ctx=JsonDocument.Parse(originalText))Shape(ctx.RootElement,"TenantId","ProjectId","CampaignId","SourceId","PolicySha256","CurrentPackageSha256","CurrentVersion","LastSequence","Ring","TrustedKeyId","RollbackApprovalSha256");
   // The nested Update object is shape-checked as well, before deserialization maps it to records.
   using(var receiptDocument=JsonDocument.Parse(receiptText))
   {Shape(receiptDocument.RootElement,"Protocol","UpdateId","ManifestSha256","Update","AcceptedAt","Status","InstallAuthorization");Shape(receiptDocument.RootElement.GetProperty("Update"),"UpdateId","Action","TargetVersion","Sequence","PackageSha256","PackageBytes","PolicySha256");}
   var original=JsonSerializer.Deserialize<UpdateContext>(originalText)!;
   var receipt=JsonSerializer.Deserialize<UpdateAcceptance>(receiptText)!;
   // Rollback approval is cleared before comparing because configured must have none; every other
   // field must equal configured.
   if(currentJournal)Require(original with{RollbackApprovalSha256=null}==configured,"update_readback_current_original_context");
   // The anchor must match configured; full reads also require the same rollback approval.
   Require(Anchor(original,trustedKey)==Anchor(configured,trustedKey)&&(signatureOnly||original.RollbackApprovalSha256==configured.RollbackApprovalSha256),"update_readback_original_context");
   // Verification runs at the receipt's AcceptedAt, so history is judged as of the time it was
   // accepted.
   var update=signatureOnly?CollectorUpdateVerifier.VerifyHistoricalManifest(stored,sig,trustedKey,original,receipt.AcceptedAt):CollectorUpdateVerifier.Verify(stored,sig,package,trustedKey,original,receipt.AcceptedAt);
   // Signature-only reads require the stored update's sequence to equal highest_sequence; full
   // reads allow any sequence up to it.
   Require(receipt.Protocol=="cylavan.update-acceptance.v1"&&receipt.UpdateId==id&&update.UpdateId==id&&
    receipt.ManifestSha256==manifestPin&&receipt.Update==update&&receipt.Status=="ACCEPTED_PENDING_INSTALL"&&receipt.InstallAuthorization=="NOT_GRANTED"&&(signatureOnly?update.Sequence==state:update.Sequence<=state),"update_readback_receipt");
   return(new HistoricalUpdateAcceptance("cylavan.update-readback.v1",receipt,receiptPin,"HISTORICAL_ONLY","NOT_GRANTED","NOT_AUTHORIZED"),original,state);
  }
 }
}
