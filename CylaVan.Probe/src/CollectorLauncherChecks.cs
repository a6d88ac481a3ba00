/*
 * Runs a fixed sequence of launcher and profile-version checks in a fresh temporary directory and
 * returns the labels of the checks that passed. It first inspects the process plan that
 * NativeCollectorLauncher.BuildProcess produces, then seeds a version database with a bootstrap
 * record and commits a successor. It expects the committed successor, lacking completion, to block
 * ReadLaunchable. The returned object pairs the passed labels with fixed status strings.
 */
using CylaVan.Installer;using Ralbevia.Foundation;
/// <summary>
/// Check throws with the label as its message on the first failure, so a completed run always lists
/// every executed label, in order.
/// </summary>
internal static class CollectorLauncherChecks{public static object Run(){var checks=new System.Collections.Generic.List<string>();void Check(bool ok,string label){if(!ok)throw new System.Exception(label);checks.Add(label);}
// The GUID suffix keeps concurrent runs apart; the finally block deletes the directory recursively
// even when a check throws.
var directory=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"ralbevia-launcher-"+System.Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(directory);
try{var profile=System.IO.Path.Combine(directory,"profile with spaces $(literal).json");var process=NativeCollectorLauncher.BuildProcess(directory,profile);
Check(process.FileName==System.IO.Path.Combine(directory,"UI","CylaVan.UI.exe")&&process.UseShellExecute==false,"launcher selects exact UI apphost without shell invocation");
Check(process.ArgumentList.Count==2&&process.ArgumentList[0]=="--profile"&&process.ArgumentList[1]==profile,"profile path including spaces and metacharacters remains one literal argument");
Check(process.WorkingDirectory==System.IO.Path.Combine(directory,"UI")&&!process.ArgumentList.Contains("--start"),"launch plan uses version UI directory and never auto-starts capture");
// Only InvalidDataException counts as a refusal; any other exception escapes and aborts the run.
var rejectedRelative=false;try{NativeCollectorLauncher.BuildProcess("relative",profile);}catch(System.IO.InvalidDataException){rejectedRelative=true;}
Check(rejectedRelative,"relative version directory refuses executable launch plan");
var scope=new SourceScope(System.Guid.NewGuid(),System.Guid.NewGuid(),System.Guid.NewGuid(),System.Guid.NewGuid());var bootstrap=new ProfileVersion("cylavan.profile-version.v1",scope,profile,new string('a',64),"1.0.0",10,directory);var database=System.IO.Path.Combine(directory,"state.sqlite");
ProfileVersionStore.InitializeNew(database,bootstrap);
Check(ProfileVersionStore.ReadLaunchable(database,scope,profile)==bootstrap,"verified bootstrap metadata can select initial version");
// The successor copies the bootstrap's scope and path, changing only hash, version and sequence
// (10 to 11).
var successor=bootstrap with{PackageSha256=new string('b',64),Version="1.1.0",Sequence=11};
ProfileVersionStore.Commit(database,bootstrap,successor,System.Guid.NewGuid(),new string('c',64),()=>{});
// The filter matches the exact message, so an InvalidDataException with any other message
// propagates.
var pendingRejected=false;try{ProfileVersionStore.ReadLaunchable(database,scope,profile);}catch(System.IO.InvalidDataException ex)when(ex.Message=="profile_version_completion_required"){pendingRejected=true;}
Check(pendingRejected,"committed activation without completion cannot select a runnable version");
// On Windows this check is skipped and its label is absent from the result.
if(!System.OperatingSystem.IsWindows()){var nativeRejected=false;try{NativeCollectorLauncher.RunWindows("missing","missing","missing","missing","sid","pin",null,null,false,false);}catch(System.PlatformNotSupportedException){nativeRejected=true;}
Check(nativeRejected,"native launcher rejects Linux before profile IO or Process.Start");}
return new{checks,real_service_host="NOT_RUN",real_windows_uri="NOT_RUN",promotion="NOT_IMPLEMENTED",blocking_spool_entries="NONE",launch_acceptance="NOT_RUN"};}finally{System.IO.Directory.Delete(directory,true);}}}
