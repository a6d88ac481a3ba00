/*
 * Runs a chain of checks on the capture pause that follows a completed update, inside a throwaway
 * temp directory. Each check that passes adds its label to a shared list, and the first one that
 * fails throws. Run builds a synthetic scope, collector profile and pause record, and writes an
 * unresolved-update marker. It then publishes, holds, retries and refuses pause records through
 * PauseMarkerStore, asserting that UpdateCapturePause and RecordingSession stay blocked
 * throughout. With crashMode set, the same method acts as a child process that exits at a
 * publication checkpoint, and the parent launches itself twice to inspect what each child left.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
internal static class UpdatePauseChecks{
 /// <summary>
 /// With no fixtureRoot, the root is a fresh GUID-named directory under the same temp prefix that
 /// the check below demands of caller-supplied roots.
 /// </summary>
 public static object Run(string? crashMode=null,string? fixtureRoot=null){var checks=new List<string>();var root=fixtureRoot??Path.Combine(Path.GetTempPath(),$"ralbevia-update-pause-{Guid.NewGuid():N}");
 // A caller-supplied root must be an absolute path that does not exist yet and sits under the temp
 // "ralbevia-update-pause-" prefix, because the finally block deletes the root recursively. Case is
 // ignored on Windows only.
 if(fixtureRoot!=null&&(!Path.IsPathFullyQualified(root)||Path.Exists(root)||!Path.GetFullPath(root).StartsWith(Path.Combine(Path.GetTempPath(),"ralbevia-update-pause-"),OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)))throw new Exception("crash fixture requires a new owned temporary directory");
 // The pause path and the pending-marker path are both derived from the profile, so profiles with
 // different policy paths get independent pause and marker files.
 Directory.CreateDirectory(root);var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());var profile=new CollectorProfile("ralbevia.synthetic-lab.v1",scope,Path.Combine(root,"policy.json"),Path.Combine(root,"issuer.pub"),new('c',64),"synthetic.key","https://localhost/v1/ingest/batches");var pause=new CompletedUpdatePause("cylavan.completed-update-pause.v1",Guid.NewGuid(),scope,new('a',64),new('b',64),new('d',64),new('e',64),"CAPTURE_PAUSED_AFTER_UPDATE");var path=UpdateCapturePause.PathFor(profile);var marker=UpdateBarrier.PathFor(profile);
 // Passes only for a ContractException whose Code matches, or an InvalidDataException whose
 // Message matches. Any other exception propagates, and a normal return fails with the label, so
 // when it does return the result is always true.
 bool Throws(Action action,string code,string label){try{action();}catch(ContractException error)when(error.Code==code){checks.Add(label);return true;}catch(InvalidDataException error)when(error.Message==code){checks.Add(label);return true;}throw new Exception(label);}
 try{
  // A clear check on a fresh root must be read-only and leave no pause file behind.
  UpdateCapturePause.RequireClear(profile);Req(!Path.Exists(path),"absent durable pause check creates no state");
  // The pending marker's hash is pinned here, and the closing checks compare against it to prove
  // that no step rewrites the marker.
  File.WriteAllText(marker,"SYNTHETIC UNRESOLVED UPDATE");var priorPending=Sha(marker);
  // recovery.json is written before Prepare so the parent can rebuild the profile, pause and pin.
  // Exit code 71 marks the pre-write checkpoint and 72 the post-flush one, and reaching the throw
  // means neither exit fired.
  if(crashMode!=null){File.WriteAllText(Path.Combine(root,"recovery.json"),JsonSerializer.Serialize(new{profile,pause,pendingPin=priorPending}));PauseMarkerStore.Prepare(path,pause,()=>{if(crashMode=="before")Environment.Exit(71);},()=>{if(crashMode=="after")Environment.Exit(72);});throw new Exception("pause crash fixture did not terminate");}
  bool before=false,after=false;PauseMarkerStore.Prepare(path,pause,()=>before=true,()=>after=true);Req(before&&after,"pause publication performs explicit pre-write and post-flush revalidation");
  // While the handle is held, a write-open fails with IOException even when it requests
  // FileShare.ReadWrite, which shows the holder grants no write sharing.
  var expected=PauseMarkerStore.Encode(pause);var expectedSha=Sha(path);using(var held=PauseMarkerStore.HoldExisting(path,expected)){Req(held.Length==expected.Length,"held pause readback binds exact scoped update and configuration receipt bytes");bool writeDenied=false;try{using(new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.ReadWrite)){}}catch(IOException){writeDenied=true;}Req(writeDenied,"held pause denies cooperating write-open");}
  Throws(()=>UpdateCapturePause.RequireClear(profile),"update_capture_paused","durable pause independently blocks capture");
  // The original profile has both a pending marker and a pause, and the expected code shows the
  // pending update is reported first.
  Throws(()=>{using(new RecordingSession(profile)){}},"update_pending","unresolved update still takes precedence before Windows storage setup");
  // captureProfile's different policy path gives it its own pause file with no pending marker, so
  // the pause alone must block the next constructor.
  var captureProfile=profile with{PolicyPath=Path.Combine(root,"capture-only.json")};PauseMarkerStore.Prepare(UpdateCapturePause.PathFor(captureProfile),pause,()=>{},null);
  Throws(()=>{using(new RecordingSession(captureProfile)){}},"update_capture_paused","actual RecordingSession constructor blocks pause before identity, DPAPI or queue creation");
  Req(Directory.GetDirectories(root).Length==0,"paused constructor creates no source storage or queue directory");
  // Republishing identical bytes still runs both callbacks, and the unchanged hash shows the
  // existing file is kept rather than rewritten.
  before=false;after=false;PauseMarkerStore.Prepare(path,pause,()=>before=true,()=>after=true);Req(before&&after&&Sha(path)==expectedSha,"exact pause publication retry revalidates and performs no overwrite");
  Throws(()=>PauseMarkerStore.Prepare(path,pause with{UpdateId=Guid.NewGuid()},()=>{},null),"update_pause_binding","different update cannot replace an existing same-length scoped pause");
  Throws(()=>PauseMarkerStore.Prepare(path,pause with{Scope=scope with{ProjectId=Guid.NewGuid()}},()=>{},null),"update_pause_binding","different project cannot reuse or overwrite existing pause");
  // If the pre-write callback throws, Prepare propagates the exception and the target path must
  // not exist afterwards.
  var refused=Path.Combine(root,"refused.pause");var pre=false;try{PauseMarkerStore.Prepare(refused,pause,()=>throw new OperationCanceledException(),null);}catch(OperationCanceledException){pre=true;}Req(pre&&!Path.Exists(refused),"pre-write refusal creates no pause reservation");
  // If the post-flush callback throws, the file remains and HoldExisting still accepts it; Prepare
  // then succeeds on it. A disposed handle is rejected by RequireHeld.
  var lost=Path.Combine(root,"lost.pause");var post=false;try{PauseMarkerStore.Prepare(lost,pause,()=>{},()=>throw new OperationCanceledException());}catch(OperationCanceledException){post=true;}using(PauseMarkerStore.HoldExisting(lost,expected))Req(post,"post-flush refusal retains durable exact pause for recovery");PauseMarkerStore.Prepare(lost,pause,()=>{},null);var released=PauseMarkerStore.HoldExisting(lost,expected);released.Dispose();Throws(()=>PauseMarkerStore.RequireHeld(released,expected),"update_pause_released","released pause handle cannot stand in for a live fence");
  // An empty prior file fails with update_pause_bound instead of being overwritten with the new
  // record.
  var corrupt=Path.Combine(root,"corrupt.pause");File.WriteAllText(corrupt,"");Throws(()=>PauseMarkerStore.Prepare(corrupt,pause,()=>{},null),"update_pause_bound","partial or corrupt prior pause is not implicitly repaired");
  var directory=Path.Combine(root,"directory.pause");Directory.CreateDirectory(directory);Throws(()=>PauseMarkerStore.Prepare(directory,pause,()=>{},null),"update_pause_nonregular","directory cannot be reused as a pause record");
  // The alias is a directory symlink pointing back at root, so a successful write through it would
  // appear as root/new.pause.
  var linkedParent=Path.Combine(root,"alias");Directory.CreateSymbolicLink(linkedParent,root);Throws(()=>PauseMarkerStore.Prepare(Path.Combine(linkedParent,"new.pause"),pause,()=>{},null),"update_pause_reparse","symlink parent refuses pause publication before creating an aliased file");Req(!File.Exists(Path.Combine(root,"new.pause")),"parent alias refusal leaves no candidate pause");
  // The pause path here is the policy path plus ".update-paused". A symlink whose target does not
  // exist must count as a pause, not as absence.
  var dangling=Path.Combine(root,"dangling.json");File.CreateSymbolicLink(dangling+".update-paused",Path.Combine(root,"missing"));Throws(()=>UpdateCapturePause.RequireClear(profile with{PolicyPath=dangling}),"update_capture_paused","dangling pause symlink blocks capture instead of appearing absent");
  Req(Sha(path)==expectedSha&&Sha(marker)==priorPending,"success, refusals and readback preserve original pending marker and capture pause bytes");
  // Marshal.SizeOf on the non-public nested structs must give 24, 52 and 1 bytes, which pins their
  // native layout.
  foreach(var layout in new[]{("FileIdentity",24),("HandleInfo",52),("Disposition",1)})Req(Marshal.SizeOf(typeof(NativeBoundMarkerDelete).GetNestedType(layout.Item1,BindingFlags.NonPublic)!)==layout.Item2,$"native ABI structure {layout.Item1} has documented byte size");
  // Off Windows, each native entry point must throw PlatformNotSupportedException. Any other
  // exception escapes the loop and fails Run.
  if(!OperatingSystem.IsWindows())foreach(var native in new (Action action,string name)[]{(()=>NativeMarkerReconciliation.ResolveAndPauseWindows("missing","missing","missing",null,"missing","pin","missing","sid","pin"),"resolution"),(()=>NativeMarkerReconciliation.InspectWindows(null,"missing","missing",null,null,"sid"),"recovery"),(()=>{using var handle=NativeBoundMarkerDelete.OpenWindows("missing",Array.Empty<byte>(),default);},"handle deletion")}){bool typed=false;try{native.action();}catch(PlatformNotSupportedException){typed=true;}Req(typed,$"native {native.name} rejects Linux before IO or successful emulation");}
  // When the host is dotnet, the assembly path goes first so the child runs this probe. Both
  // output streams are read asynchronously before waiting so a full pipe cannot stall the child. A
  // timeout of 60 seconds kills the child's process tree. The child must exit with the checkpoint
  // code and print nothing. Its directory uses the same temp prefix and is deleted in the finally
  // block.
  foreach(var mode in new[]{"before","after"}){var child=Path.Combine(Path.GetTempPath(),$"ralbevia-update-pause-{Guid.NewGuid():N}");try{var psi=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};if(Path.GetFileNameWithoutExtension(Environment.ProcessPath!)=="dotnet")psi.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);psi.ArgumentList.Add("--pause-crash");psi.ArgumentList.Add(child);psi.ArgumentList.Add(mode);using var owned=Process.Start(psi)!;var stdout=owned.StandardOutput.ReadToEndAsync();var stderr=owned.StandardError.ReadToEndAsync();if(!owned.WaitForExit(60000)){owned.Kill(true);owned.WaitForExit();throw new Exception("owned pause crash child timed out");}Req(owned.ExitCode==(mode=="before"?71:72)&&stdout.Result.Length==0&&stderr.Result.Length==0,$"actual pause child terminates {mode} publication at expected checkpoint");using var recovery=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(child,"recovery.json")));var childProfile=JsonSerializer.Deserialize<CollectorProfile>(recovery.RootElement.GetProperty("profile"))!;var childPause=JsonSerializer.Deserialize<CompletedUpdatePause>(recovery.RootElement.GetProperty("pause"))!;var childPath=UpdateCapturePause.PathFor(childProfile);var childMarker=UpdateBarrier.PathFor(childProfile);if(mode=="before")Req(!File.Exists(childPath),"process exit before publication leaves pending marker as the capture fence");else using(PauseMarkerStore.HoldExisting(childPath,PauseMarkerStore.Encode(childPause))){Throws(()=>UpdateCapturePause.RequireClear(childProfile),"update_capture_paused","process exit after durable flush retains recoverable capture pause");}Req(Sha(childMarker)==recovery.RootElement.GetProperty("pendingPin").GetString(),$"actual {mode} pause crash never clears old pending intent");}finally{if(Directory.Exists(child))Directory.Delete(child,true);}}
  // The status fields are fixed strings. Only checks reflects work done in this run.
  return new{checks,mutation="NOT_RUN",replay="NOT_RUN",build="NOT_RUN",productionChange="NONE",durableOsKill="NONE",createNewPositiveBooleanCorrectnessProven="NOT_PROVEN",parentSwapClosureProven="NOT_PROVEN",comparison="NOT_RUN"};
 }finally{Directory.Delete(root,true);}
 // Lowercase hex SHA-256 of the whole file, used to compare bytes before and after a step.
 string Sha(string file)=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
 void Req(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
}
}
