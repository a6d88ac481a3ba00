/*
 * Runs checks on a SQLite file that stores the current profile version. The pointer is read back
 * only under a matching scope and policy path. Commit is exercised as a compare-and-swap from
 * previous to target, keyed by an update id and a binding string, with one callback before COMMIT
 * and one after it. Each passing check adds a label and the first failure throws, and the finally
 * block removes the root directory.
 */
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;
using System.Security.Cryptography;
/// <summary>
/// target is previous with only the package hash, version, sequence (10 to 11) and directory
/// changed, so the scope and policy path still match.
/// </summary>
internal static class VersionActivationChecks{public static object Run(){var checks=new List<string>();var root=Path.Combine(Path.GetTempPath(),$"ralbevia-version-activation-{Guid.NewGuid():N}");Directory.CreateDirectory(root);var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());var previous=new ProfileVersion("cylavan.profile-version.v1",scope,Path.Combine(root,"policy.json"),new('a',64),"1.0.0",10,Path.Combine(root,"previous"));var target=previous with{PackageSha256=new('b',64),Version="1.1.0",Sequence=11,Directory=Path.Combine(root,"target")};var path=Path.Combine(root,"current.sqlite");var id=Guid.NewGuid();var binding=new string('c',64);
 // Unlike the pause checks, only InvalidDataException with a matching message counts, and anything
 // else propagates.
 bool Throws(Action action,string code,string label){try{action();}catch(InvalidDataException error)when(error.Message==code){checks.Add(label);return true;}throw new Exception(label);}
 // A second InitializeNew on an existing file must throw IOException and leave the file's hash
 // unchanged.
 try{ProfileVersionStore.InitializeNew(path,previous);Req(ProfileVersionStore.Read(path,scope,previous.PolicyPath)==previous,"explicit baseline stores exact profile scope, policy path, package, version and sequence");var before=Sha(path);var rejected=false;try{ProfileVersionStore.InitializeNew(path,previous);}catch(IOException){rejected=true;}Req(rejected&&Sha(path)==before,"existing current state cannot be silently initialized or reset");
  Throws(()=>ProfileVersionStore.Read(path,scope with{ProjectId=Guid.NewGuid()},previous.PolicyPath),"profile_version_scope","another project cannot read current pointer");
  Throws(()=>ProfileVersionStore.Read(path,scope,previous.PolicyPath+".alias"),"profile_version_scope","another policy alias cannot reuse scoped current pointer");
  // If the pre-COMMIT callback throws, the pointer stays at previous and the file bytes match the
  // baseline, so no receipt row survived either.
  bool rolledBack=false;try{ProfileVersionStore.Commit(path,previous,target,id,binding,()=>throw new OperationCanceledException(),null);}catch(OperationCanceledException){rolledBack=true;}Req(rolledBack&&ProfileVersionStore.Read(path,scope,previous.PolicyPath)==previous&&Sha(path)==before,"pre-COMMIT refusal rolls back both current pointer and activation receipt bytes");
  // A retry with identical arguments must run the check callback, return an equal receipt and
  // leave the file bytes unchanged.
  var committed=ProfileVersionStore.Commit(path,previous,target,id,binding,()=>{},null);Req(committed.Current==target&&committed.Previous==previous&&committed.Status=="ACTIVATED_CAPTURE_PAUSED","atomic compare-and-swap records target and receipt without resuming capture");Req(ProfileVersionStore.Read(path,scope,previous.PolicyPath)==target,"reopened database reads committed target pointer");var storedBefore=Sha(path);var checkedRetry=false;var retry=ProfileVersionStore.Commit(path,previous,target,id,binding,()=>checkedRetry=true,null);Req(retry==committed&&checkedRetry&&Sha(path)==storedBefore,"exact lost-response retry revalidates and returns receipt without new writes");
  Throws(()=>ProfileVersionStore.Commit(path,previous,target,id,new('d',64),()=>{},null),"profile_activation_retry","conflicting binding for same update refuses retry");
  // Once the pointer is at target, a different update id that still names previous as parent is
  // stale.
  Throws(()=>ProfileVersionStore.Commit(path,previous,target,Guid.NewGuid(),new('d',64),()=>{},null),"profile_activation_stale_parent","different update cannot overwrite already advanced parent");
  // Sequence 10 is not above the current 11, so the target is refused.
  Throws(()=>ProfileVersionStore.Commit(path,target,target with{Sequence=10},Guid.NewGuid(),binding,()=>{},null),"profile_activation_target","non-monotonic sequence refuses pointer mutation");
  Throws(()=>ProfileVersionStore.Commit(path,target,target with{Sequence=12,PackageSha256="BAD"},Guid.NewGuid(),binding,()=>{},null),"profile_version_state","non-hash target cannot become a current version");
  Throws(()=>ProfileVersionStore.Commit(path,target,target with{Sequence=12,Scope=scope with{SourceId=Guid.NewGuid()}},Guid.NewGuid(),binding,()=>{},null),"profile_activation_target","other source target refuses pointer mutation");
  Req(Sha(path)==storedBefore,"all retry and stale-parent refusals preserve committed SQLite bytes");
  // On a fresh database, the post-COMMIT callback throws IOException, yet the pointer has already
  // moved to target. The retry's receipt compares equal to the one from the first database.
  var lostResponse=Path.Combine(root,"lost.sqlite");ProfileVersionStore.InitializeNew(lostResponse,previous);var lostFailure=false;try{ProfileVersionStore.Commit(lostResponse,previous,target,id,binding,()=>{},()=>throw new IOException("SYNTHETIC LOST RESPONSE"));}catch(IOException){lostFailure=true;}Req(lostFailure&&ProfileVersionStore.Read(lostResponse,scope,previous.PolicyPath)==target,"exception after COMMIT preserves completed metadata transaction");Req(ProfileVersionStore.Commit(lostResponse,previous,target,id,binding,()=>{},null)==committed,"lost response recovers exact durable receipt");
  // Mode=ReadWrite opens without creating the file, and Pooling=false lets the connection really
  // close on dispose. The stored JSON is replaced with 1<<20 = 1,048,576 characters.
  using(var oversized=new SqliteConnection($"Data Source={path};Mode=ReadWrite;Pooling=false")){oversized.Open();using var command=oversized.CreateCommand();command.CommandText="UPDATE current_version SET value_json=$json;";command.Parameters.AddWithValue("$json",new string('x',1<<20));command.ExecuteNonQuery();}
  Throws(()=>ProfileVersionStore.Read(path,scope,previous.PolicyPath),"profile_version_bound","oversized stored pointer refused before JSON materialization");
  if(!OperatingSystem.IsWindows()){
   // Off Windows, both native activation calls must throw PlatformNotSupportedException, and any
   // other exception escapes and fails Run.
   bool unsupported=false;try{NativeVersionActivation.InitializeCurrentWindows("missing",null,"missing",[],"sid","pin");}catch(PlatformNotSupportedException){unsupported=true;}Req(unsupported,"native initialization rejects Linux before any path mutation");
   unsupported=false;try{NativeVersionActivation.ActivateWindows("missing",null,"missing","pin","missing","sid","pin");}catch(PlatformNotSupportedException){unsupported=true;}Req(unsupported,"native activation has no unsupported-platform success fallback");
  }
  // The status fields are fixed strings. Only checks reflects what this run verified.
  return new{checks,mutation="NOT_RUN",replay="NOT_IMPLEMENTED",build="NOT_IMPLEMENTED",rollbackAttempted="NONE",productionChange="NOT_RUN"};
 }finally{Directory.Delete(root,true);}
 string Sha(string p)=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p)));
 void Req(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
}}
