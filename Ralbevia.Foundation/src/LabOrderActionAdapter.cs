/*
 * Runs the order.approve action, version 0.1.0, against synthetic Order objects in a local SQLite
 * file that is bound at construction to one route. ApplyAsync stores every attempt, applied or
 * not, in the same transaction as the object change, keyed by both attempt id and intent hash.
 * LookupAsync, replayed ApplyAsync calls and VerifyResultAsync all answer from that stored row.
 * Each database access runs under one lock on a single unpooled connection.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Text.Json;using System.Text.Json.Nodes;using System.Threading;using System.Threading.Tasks;

namespace Ralbevia.Foundation;

public sealed class LabOrderActionAdapter:IActionAdapter,IActionResultVerifier,IDisposable
{
 readonly SqliteConnection connection;readonly ActionAdapterRoute route;readonly object gate=new();
 public LabOrderActionAdapter(string databasePath,ActionAdapterRoute route)
 {
  if(route.TenantId==Guid.Empty||route.ProjectId==Guid.Empty||route.SourceId==Guid.Empty||string.IsNullOrWhiteSpace(route.ModelId)||route.ActionId!="order.approve"||route.ActionVersion!="0.1.0")throw new ContractException("lab_adapter_route");
  this.route=route;connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=databasePath,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString());connection.Open();
  // WAL with synchronous=FULL makes committed transactions durable. CHECK(id=1) allows at most one
  // binding row.
  try{using(var c=Command(null,"PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; CREATE TABLE IF NOT EXISTS binding(id INTEGER PRIMARY KEY CHECK(id=1),hash TEXT NOT NULL); CREATE TABLE IF NOT EXISTS objects(id TEXT PRIMARY KEY,version INTEGER NOT NULL,state TEXT NOT NULL); CREATE TABLE IF NOT EXISTS attempts(id TEXT PRIMARY KEY,intent_hash TEXT NOT NULL UNIQUE,status TEXT NOT NULL,object_id TEXT NOT NULL,version INTEGER,state TEXT,output TEXT,observed_at TEXT NOT NULL);"))c.ExecuteNonQuery();
   var h=CanonicalJson.Hash(new JsonObject{["tenant"]=route.TenantId.ToString(),["project"]=route.ProjectId.ToString(),["source"]=route.SourceId.ToString(),["model"]=route.ModelId,["action"]=route.ActionId,["version"]=route.ActionVersion});
   // INSERT OR IGNORE keeps the first route ever stored, so reopening the file with a different
   // route reads back another hash and fails. The catch then disposes the connection.
   using var tx=connection.BeginTransaction();using(var c=Command(tx,"INSERT OR IGNORE INTO binding(id,hash) VALUES(1,$1)",h))c.ExecuteNonQuery();using(var c=Command(tx,"SELECT hash FROM binding WHERE id=1")) if((string)c.ExecuteScalar()!=h)throw new ContractException("lab_adapter_route");tx.Commit();
  }catch{connection.Dispose();throw;}
 }
 /// <summary>
 /// Values bind positionally to $1, $2 and onward, in the order given.
 /// </summary>
 SqliteCommand Command(SqliteTransaction tx,string sql,params object[] values){var c=connection.CreateCommand();c.Transaction=tx;c.CommandText=sql;for(int i=0;i<values.Length;i++)c.Parameters.AddWithValue("$"+(i+1),values[i]);return c;}
 /// <summary>
 /// Versions must be below 9,007,199,254,740,991 (2^53−1), the same bound ApplyAsync checks before
 /// incrementing. Seeding an existing id fails on the primary key.
 /// </summary>
 public void SeedSynthetic(Guid objectId,long version,bool reviewed) { if(objectId==Guid.Empty||version<0||version>=9_007_199_254_740_991)throw new ContractException("lab_adapter_seed"); var p=new JsonObject{["object_type"]="Order",["state"]="Order.DRAFT",["properties"]=new JsonObject{["Order.status"]="DRAFT",["Order.reviewed"]=reviewed}};lock(gate){using var c=Command(null,"INSERT INTO objects(id,version,state) VALUES($1,$2,$3)",objectId.ToString(),version,p.ToJsonString());c.ExecuteNonQuery();} }
 ActionObjectSnapshot Snapshot(Guid id,long version,string state,DateTimeOffset? observedAt=null)=>new(route.TenantId,route.ProjectId,route.SourceId,id,version,observedAt??DateTimeOffset.UtcNow,ModelPackage.Parse(state));
 public Task<ActionObjectSnapshot> ReadAsync(Guid objectId,CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested();lock(gate){using var c=Command(null,"SELECT version,state FROM objects WHERE id=$1",objectId.ToString());using var r=c.ExecuteReader();if(!r.Read())throw new ContractException("scope_denied");return Task.FromResult(Snapshot(objectId,r.GetInt64(0),r.GetString(1)));}}
 /// <summary>
 /// A row may match by attempt id or by intent hash. Unless the first row matches both, the id was
 /// reused for another intent, or the intent came under another attempt, and a conflict is thrown.
 /// Applied rows keep their stored observed_at, so repeated reads give identical snapshots.
 /// </summary>
 ActionAdapterResult Saved(SqliteTransaction tx,Guid attempt,string hash){using var c=Command(tx,"SELECT id,intent_hash,status,object_id,version,state,output,observed_at FROM attempts WHERE id=$1 OR intent_hash=$2",attempt.ToString(),hash);using var r=c.ExecuteReader();if(!r.Read())return null;if(r.GetString(0)!=attempt.ToString()||r.GetString(1)!=hash)throw new ContractException("action_adapter_attempt_conflict");return r.GetString(2)=="APPLIED"?ActionAdapterResult.Applied("lab:"+attempt,Snapshot(Guid.Parse(r.GetString(3)),r.GetInt64(4),r.GetString(5),DateTimeOffset.ParseExact(r.GetString(7),"O",CultureInfo.InvariantCulture)),JsonNode.Parse(r.GetString(6))!):ActionAdapterResult.NotApplied("lab:"+attempt);}
 public Task<ActionAdapterResult> LookupAsync(Guid attemptId,string intentHash,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();lock(gate){return Task.FromResult(Saved(null,attemptId,intentHash)??ActionAdapterResult.Unknown());}}
 /// <summary>
 /// The intent's tenant, project, action id and version must match the route. A stored attempt is
 /// returned unchanged, which makes retries idempotent. Approval needs a matching version, DRAFT
 /// state and reviewed true. For example, stored version 4 with expected 4 becomes version 5
 /// APPROVED, while expected 3 permanently records NOT_APPLIED with null version, state and output.
 /// Cancellation is checked just before Commit, so a cancelled call persists nothing. The result is
 /// re-read so that it matches what LookupAsync returns.
 /// </summary>
 public Task<ActionAdapterResult> ApplyAsync(Guid attemptId,ActionIntent intent,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();var d=intent.Document;if(attemptId==Guid.Empty||d["tenant_id"].ToString()!=route.TenantId.ToString()||d["project_id"].ToString()!=route.ProjectId.ToString()||d["action_id"].ToString()!=route.ActionId||d["action_version"].ToString()!=route.ActionVersion)throw new ContractException("scope_denied");var id=Guid.Parse(d["object_id"].ToString());var expected=d["expected_object_version"].GetValue<long>();lock(gate){using var tx=connection.BeginTransaction();var saved=Saved(tx,attemptId,intent.Hash);if(saved!=null)return Task.FromResult(saved);long version;JsonObject state;using(var c=Command(tx,"SELECT version,state FROM objects WHERE id=$1",id.ToString())){using var r=c.ExecuteReader();if(!r.Read())throw new ContractException("scope_denied");version=r.GetInt64(0);state=ModelPackage.Parse(r.GetString(1));}bool allowed=version==expected&&version<9_007_199_254_740_991&&state["state"]!.ToString()=="Order.DRAFT"&&state["properties"]!["Order.reviewed"]!.GetValue<bool>();string output=null;if(allowed){state["state"]="Order.APPROVED";state["properties"]!["Order.status"]="APPROVED";output="{\"accepted\":true}";using var c=Command(tx,"UPDATE objects SET version=$1,state=$2 WHERE id=$3 AND version=$4",version+1,state.ToJsonString(),id.ToString(),expected);if(c.ExecuteNonQuery()!=1)throw new ContractException("action_object_version_conflict");}using var a=Command(tx,"INSERT INTO attempts(id,intent_hash,status,object_id,version,state,output,observed_at) VALUES($1,$2,$3,$4,$5,$6,$7,$8)",attemptId.ToString(),intent.Hash,allowed?"APPLIED":"NOT_APPLIED",id.ToString(),allowed?(object)(version+1):DBNull.Value,allowed?(object)state.ToJsonString():DBNull.Value,(object)output??DBNull.Value,DateTimeOffset.UtcNow.ToString("O"));a.ExecuteNonQuery();cancellationToken.ThrowIfCancellationRequested();tx.Commit();return Task.FromResult(Saved(null,attemptId,intent.Hash)!);}}
 /// <summary>
 /// Returns the canonical hash of the stored result only when it equals the hash of the caller's
 /// result document. Otherwise, including when no attempt is stored, it returns null.
 /// </summary>
 public Task<string> VerifyResultAsync(Guid attemptId,ActionIntent intent,ActionAdapterResult result,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();lock(gate){var saved=Saved(null,attemptId,intent.Hash);if(saved==null||saved.Status=="UNKNOWN")return Task.FromResult((string)null);var savedHash=CanonicalJson.Hash(saved.Document);return Task.FromResult(savedHash==CanonicalJson.Hash(result.Document)?savedHash:null);}}
 /// <summary>
 /// Taking the lock lets a running call finish before the connection closes.
 /// </summary>
 public void Dispose(){lock(gate)connection.Dispose();}
}
