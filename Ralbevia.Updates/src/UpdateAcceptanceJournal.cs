/*
 * Keeps a single-file SQLite journal of accepted signed update manifests, tied to one deployment
 * context and trusted key by an anchor hash. Initialize must run first: it creates the file,
 * builds the state and accepted tables, and stores the anchor and starting sequence. Accept and
 * AcceptStreamAsync both go through AcceptCoreAsync. That method checks the anchor, and if the
 * same manifest bytes arrive again it replays the stored receipt. Otherwise it verifies the
 * manifest, records it and advances the state row in one transaction. A recorded acceptance leaves
 * active_update_id set, which makes any different new manifest fail.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using static System.Text.Json.JsonSerializer;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Updates;

public static class UpdateAcceptanceJournal {
 static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 /// <summary>
 /// The anchor hashes the JSON of the context's identity fields plus a SHA-256 of the key's public
 /// key info. LastSequence is left out, so the anchor still matches after highest_sequence
 /// advances.
 /// </summary>
 static string Anchor(UpdateContext c,ECDsa key)=>Hash(SerializeToUtf8Bytes(new{c.TenantId,c.ProjectId,c.CampaignId,c.SourceId,c.PolicySha256,c.CurrentPackageSha256,c.CurrentVersion,c.Ring,c.TrustedKeyId,PublicKeySha256=Hash(key.ExportSubjectPublicKeyInfo())}));
 /// <summary>
 /// A missing file throws instead of letting SQLite create an empty database. Pooling is off, so
 /// disposing the connection really closes the file.
 /// </summary>
 static SqliteConnection Open(string path){ if(!File.Exists(path))throw new InvalidDataException("update_journal_missing"); var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(path),Mode=SqliteOpenMode.ReadWrite,Pooling=false,DefaultTimeout=1}.ToString()); try{db.Open();using var p=db.CreateCommand();p.CommandText="PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;";p.ExecuteNonQuery();return db;}catch{db.Dispose();throw;}}
 static SqliteCommand Command(SqliteConnection db,SqliteTransaction tx,string sql,params(string N,object? V)[]values){ var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var v in values)c.Parameters.AddWithValue(v.N,v.V!);return c; }
 /// <summary>
 /// FileMode.CreateNew throws if the path exists, so an existing journal is never overwritten. On
 /// non-Windows systems the file is limited to owner read/write before any data is written.
 /// </summary>
 public static void Initialize(string path,UpdateContext bootstrap,ECDsa trustedKey,Action? beforeCommit=null){ if(bootstrap.LastSequence<0)throw new InvalidDataException("update_journal_sequence"); using(var create=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))create.Flush(true); if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite); using var db=Open(path);using var tx=db.BeginTransaction(false);
 // The CHECK on singleton allows only one state row. The UNIQUE manifest hash lets a retry be
 // found by content alone.
 using var schema=Command(db,tx,"CREATE TABLE state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),\n  protocol TEXT NOT NULL,anchor_sha256 TEXT NOT NULL,highest_sequence INTEGER NOT NULL CHECK(highest_sequence>=0),active_update_id TEXT);\nCREATE TABLE accepted(update_id TEXT PRIMARY KEY,manifest_sha256 TEXT NOT NULL UNIQUE,\n  raw_manifest BLOB NOT NULL,signature BLOB NOT NULL,original_context TEXT NOT NULL,receipt TEXT NOT NULL);");schema.ExecuteNonQuery();
 using var state=Command(db,tx,"INSERT INTO state VALUES(1,'cylavan.update-journal.v1',$anchor,$sequence,NULL);",("$anchor",Anchor(bootstrap,trustedKey)),("$sequence",bootstrap.LastSequence));state.ExecuteNonQuery();beforeCommit?.Invoke();tx.Commit();
 }
 /// <summary>
 /// The synchronous verifier ignores the historical flag, so replays and fresh acceptances use the
 /// same Verify call.
 /// </summary>
 public static UpdateAcceptance Accept(string path,byte[]raw,byte[]signature,byte[]package,ECDsa trustedKey,UpdateContext configured,DateTimeOffset now,Action? beforeCommit=null,Action? afterCommit=null)=>AcceptCoreAsync(path,raw,signature,trustedKey,configured,now,(body,sig,scope,at,historical)=>new ValueTask<VerifiedUpdate>(CollectorUpdateVerifier.Verify(body,sig,package,trustedKey,scope,at)),CancellationToken.None,beforeCommit,afterCommit).GetAwaiter().GetResult();
 /// <summary>
 /// The stream must be seekable because a fresh acceptance verifies it twice and a replay once, and
 /// each pass rewinds to position 0.
 /// </summary>
 public static Task<UpdateAcceptance>AcceptStreamAsync(string path,byte[]raw,byte[]signature,Stream package,ECDsa trustedKey,UpdateContext configured,DateTimeOffset now,CancellationToken token=default,Action? beforeCommit=null,Action? afterCommit=null){ if(!package.CanRead||!package.CanSeek)throw new InvalidDataException("update_journal_stream");return AcceptCoreAsync(path,raw,signature,trustedKey,configured,now,async(body,sig,scope,at,historical)=>{package.Position=0;return historical?await CollectorUpdateVerifier.VerifyHistoricalStreamAsync(body,sig,package,trustedKey,scope,at,token).ConfigureAwait(false):await CollectorUpdateVerifier.VerifyStreamAsync(body,sig,package,trustedKey,scope,at,token).ConfigureAwait(false);},token,beforeCommit,afterCommit); }
 /// <summary>
 /// The inputs are copied so that changes the caller makes later cannot alter the bytes that are
 /// verified and stored. Manifests may be 1 to 65536 bytes, and the signature must be exactly 64
 /// bytes.
 /// </summary>
 static async Task<UpdateAcceptance>AcceptCoreAsync(string path,byte[]raw,byte[]signature,ECDsa trustedKey,UpdateContext configured,DateTimeOffset now,Func<byte[],byte[],UpdateContext,DateTimeOffset,bool,ValueTask<VerifiedUpdate>>verify,CancellationToken token,Action? beforeCommit,Action? afterCommit){ var started=Stopwatch.GetTimestamp();token.ThrowIfCancellationRequested();if(raw.Length<=0||raw.Length>65536||signature.Length!=64)throw new InvalidDataException("update_journal_input"); raw=[..raw];signature=[..signature];using var db=Open(path);using var tx=db.BeginTransaction(false);
 string anchor,pin;string? active;long sequence;
 // The second Read rejects any extra row. A configured context or key that differs from the one
 // used at initialization fails here.
 using(var state=Command(db,tx,"SELECT protocol,anchor_sha256,highest_sequence,active_update_id FROM state WHERE singleton=1;")){using var r=state.ExecuteReader();if(!r.Read()||r.GetString(0)!="cylavan.update-journal.v1")throw new InvalidDataException("update_journal_state");anchor=r.GetString(1);sequence=r.GetInt64(2);active=r.IsDBNull(3)?null:r.GetString(3);if(r.Read()||anchor!=Anchor(configured,trustedKey))throw new InvalidDataException("update_journal_anchor");}
 // A retry must match the stored manifest and signature byte for byte. It is then verified again
 // against the stored context at the original AcceptedAt time, and it must still be the active
 // update. The stored receipt is returned without any write.
 pin=Hash(raw);using(var existing=Command(db,tx,"SELECT raw_manifest,signature,original_context,receipt FROM accepted WHERE manifest_sha256=$pin;",("$pin",pin))){using var reader=existing.ExecuteReader();if(reader.Read()){if(!((byte[])reader[0]).AsSpan().SequenceEqual(raw)||!((byte[])reader[1]).AsSpan().SequenceEqual(signature))throw new InvalidDataException("update_journal_conflicting_retry");var original=Deserialize<UpdateContext>(reader.GetString(2));var receipt=Deserialize<UpdateAcceptance>(reader.GetString(3))!;var replayed=await verify(raw,signature,original!,receipt.AcceptedAt,true).ConfigureAwait(false);if(Anchor(original!,trustedKey)!=anchor||receipt.Update!=replayed||receipt.ManifestSha256!=pin||receipt.Status!="ACCEPTED_PENDING_INSTALL"||receipt.InstallAuthorization!="NOT_GRANTED"||receipt.Protocol!="cylavan.update-acceptance.v1"||receipt.UpdateId!=replayed.UpdateId||receipt.Update!.Sequence>sequence||active!=replayed.UpdateId.ToString("D"))throw new InvalidDataException("update_journal_receipt");return receipt;}}
 if(active!=null)throw new InvalidDataException("update_journal_active_intent");
 // The stored highest_sequence replaces the caller's LastSequence; for example, a stored value of
 // 7 is passed to the verifier as LastSequence 7.
 var expected=configured with{LastSequence=sequence};var update=await verify(raw,signature,expected,now,false).ConfigureAwait(false);var result=new UpdateAcceptance("cylavan.update-acceptance.v1",update.UpdateId,pin,update,now,"ACCEPTED_PENDING_INSTALL","NOT_GRANTED");
 using(var intent=Command(db,tx,"INSERT INTO accepted VALUES($id,$pin,$raw,$signature,$context,$receipt);",("$id",update.UpdateId.ToString("D")),("$pin",pin),("$raw",raw),("$signature",signature),("$context",Serialize(expected)),("$receipt",Serialize(result)))){intent.ExecuteNonQuery();}
 // highest_sequence takes the accepted update's own Sequence, and that update becomes the active
 // one.
 using(var commit=Command(db,tx,"UPDATE state SET highest_sequence=$sequence,active_update_id=$id WHERE singleton=1;",("$sequence",update.Sequence),("$id",update.UpdateId.ToString("D")))){commit.ExecuteNonQuery();}
 // After beforeCommit, the manifest is verified again at now plus the elapsed time, and the result
 // must equal the first result. Any throw before Commit rolls back both writes. afterCommit runs
 // only after a successful commit.
 beforeCommit?.Invoke();token.ThrowIfCancellationRequested();if(await verify(raw,signature,expected,now+Stopwatch.GetElapsedTime(started),false).ConfigureAwait(false)!=update)throw new InvalidDataException("update_journal_changed_source");CollectorUpdateVerifier.RevalidateManifest(update,raw,signature,trustedKey,expected,now+Stopwatch.GetElapsedTime(started));tx.Commit();afterCommit?.Invoke();return result;}
}

/// <summary>
/// These are positional records that only carry a receipt, its hash and status strings; they have
/// no logic of their own.
/// </summary>
public sealed record HistoricalUpdateAcceptance(string Protocol,UpdateAcceptance Receipt,string ReceiptSha256,string Status,string InstallAuthorization,string FreshMutation);
public sealed record HistoricalSignedUpdateAcceptance(string Protocol,UpdateAcceptance Receipt,string ReceiptSha256,UpdateContext OriginalContext,string Status,string PackageVerification,string RollbackAuthority,string InstallAuthorization,string FreshMutation);
