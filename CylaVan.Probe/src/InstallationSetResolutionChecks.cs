using System.Diagnostics; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Text.Json; using CylaVan.Installer; using Ralbevia.Foundation; using Ralbevia.Updates;
/// <summary>
/// Self-checks for writing, inspecting and validating an installation-set resolution receipt that
/// covers two paused profiles. They run against real files in a temporary directory. Each check
/// either proves a condition or proves a rejection, and its label is recorded only when it passes.
/// </summary>
static class InstallationSetResolutionChecks
{
 /// <summary>
 /// The checks field collects the label of every passed check, in order, and root is the per-run
 /// scratch directory that every path below is built under.
 /// </summary>
 sealed class Harness { public List<string> checks; public string root;
 /// <summary>
 /// A false condition throws with the label as its message, so the first failed check stops Run,
 /// and its label never reaches checks.
 /// </summary>
 internal void Require(bool ok,string label){ if(!ok)throw new Exception(label); checks.Add(label); }
 /// <summary>
 /// Only InvalidDataException, IOException and JsonException count as a rejection. Any other
 /// exception escapes unrecorded, and an action that completes normally is treated as a failure.
 /// </summary>
 internal void RequireRejected(Action action,string label){try{action();}catch(Exception exception) when(exception is InvalidDataException or IOException or JsonException){checks.Add(label); return;} throw new Exception(label);} }
 internal static InstallationSetHandoffReceipt Fixture(string root)
 {var a=InstallationSetAttemptChecks.Fixture(root);var j=Path.Combine(root,"group.sqlite");var outer=InstallationSetAttemptJournal.BindingPin(a);
  // The first record call passes null for both the member index and the activation, and it comes
  // before any member activation is recorded.
  InstallationSetAttemptJournal.BeginCore(j,a,()=>{},null);InstallationSetAttemptJournal.RecordCore(j,outer,a,null,null,()=>{},null);InstallationSetAttemptReceipt r=null!;
  // Members 0 and 1 are activated in order, and r keeps the receipt of the last call. Later code
  // reads r.Members[i].Activation for both indexes, so r is expected to carry both activations.
  for(int i=0;i<2;i++)r=InstallationSetAttemptJournal.RecordCore(j,outer,a,i,InstallationSetAttemptChecks.Activation(a,i),()=>{},null);
  var list=new List<InstallationSetHandoffMember>();
  // The context starts from the attempt's source side: the from-package pin, the from-version and
  // the sequence of the previous activation.
  for(int i=0;i<2;i++){var m=a.Members[i];var at=m.Attempt;var act=r.Members[i].Activation;var s=at.Scope;var c=new UpdateContext(s.TenantId,s.ProjectId,s.CampaignId,s.SourceId,at.PolicySha256,at.FromPackageSha256,System.Version.Parse(at.FromVersion),act.Previous.Sequence,at.Ring,at.TrustedKeyId,null);
   var oldc=new ProfileUpdateConfiguration("cylavan.update-configuration.v1",act.Previous,Path.Combine(root,$"old{i}.sqlite"),at.TrustedPublicKeySha256,c,"CONFIGURED_CAPTURE_PAUSED");
   // The successor configuration is a copy of the old one via with. Only Current, the journal path
   // and the context's package, version and sequence move to the attempt's target values.
   var nextc=oldc with{Current=act.Current,JournalPath=Path.Combine(root,$"next{i}.sqlite"),Context=c with{CurrentPackageSha256=at.TargetPackageSha256,CurrentVersion=System.Version.Parse(at.TargetVersion),LastSequence=at.Sequence}};
   var h=new ConfigurationHandoffReceipt("cylavan.configuration-handoff.v1",at.UpdateId,m.AttemptSha256,oldc,nextc,"CONFIGURATION_PROMOTED_CAPTURE_PAUSED");
   list.Add(new(m.Profile.ProfilePath,Path.Combine(root,$"config{i}.sqlite"),h));}
  return new("cylavan.installation-set-handoff.v1",outer,r,list.ToArray(),"HANDOFF_RECORDED_CAPTURE_PAUSED","NOT_GRANTED");}
 /// <summary>
 /// Entry point for a child process. It rebuilds the receipt from the JSON file and writes it to
 /// path, and the phase callback hard-exits with 79 as soon as WriteNew reports the requested
 /// phase. If WriteNew returns without reaching that phase, the throw makes the child end with a
 /// different code, which the parent's exit-code check then fails.
 /// </summary>
 public static void Crash(string phase,string path,string document){var r=JsonSerializer.Deserialize<InstallationSetResolutionReceipt>(File.ReadAllBytes(document))!;InstallationSetMarkerResolution.WriteNew(path,r,()=>{},p=>{if(p==phase)Environment.Exit(79);});throw new Exception("crash did not terminate");}
 public static object Run()
 {var root=Path.Combine(Path.GetTempPath(),"ralbevia-set-resolution-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
  var a=new Harness{root=root,checks=[]};
  try
  {var handoff=Fixture(a.root); var results=new List<MarkerResolutionReceipt>();
   // For each member, the expected pause is derived from the handoff, prepared on disk, then
   // reopened and held while its bytes are compared with a fresh encoding.
   for(int i=0;i<2;i++){var pause=InstallationSetMarkerResolution.ExpectedPause(handoff,i); var marker=Path.Combine(a.root,$"pause{i}.json");
    PauseMarkerStore.Prepare(marker,pause,()=>{},null);
    // The using declaration releases the held stream at the end of each loop iteration, before the
    // next marker is prepared.
    using var stream=PauseMarkerStore.HoldExisting(marker,PauseMarkerStore.Encode(pause));PauseMarkerStore.RequireHeld(stream,PauseMarkerStore.Encode(pause));
    a.Require(pause.ConfigurationReceiptSha256==PauseMarkerStore.ReceiptPin(handoff.Members[i].Receipt),"actual durable pause bytes bind profile configuration receipt "+i);
    // results keeps member order aligned with handoff.Members, and later checks depend on that
    // index order.
    results.Add(new("cylavan.marker-resolution.v1",pause.UpdateId,pause.BindingSha256,pause,"UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED","NOT_GRANTED","NOT_GRANTED"));}
   // The handoff commitment is H of the encoded handoff. It is a 64-character lowercase hex
   // SHA-256.
   var value=new InstallationSetResolutionReceipt("cylavan.installation-set-resolution.v1",H(InstallationSetupHandoff.EncodeReceipt(handoff)),handoff,results.ToArray(),"ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE","NOT_GRANTED","NOT_GRANTED");
   // Setup members reuse the attempt's profile paths and pins, but their files are synthetic paths
   // under root.
   var attempt=handoff.Attempt.Binding; var setupMembers=attempt.Members.Select((m,i)=>new InstallationSetupMember(m.Profile.ProfilePath,Path.Combine(a.root,$"state{i}.sqlite"),handoff.Members[i].ConfigurationPath,Path.Combine(a.root,"release.der"),Path.Combine(a.root,$"manifest{i}.json"),m.Attempt.ManifestSha256,Path.Combine(a.root,$"sig{i}"),m.Attempt.ReceiptSha256,m.AttemptJournal,Path.Combine(a.root,"staged"))).ToArray();
   var update=new InstallationSetupRequest("cylavan.setup-request.v1",attempt.AttemptId,attempt.VersionsRoot,attempt.OwnerSid,new('a',64),Path.Combine(a.root,"package.zip"),attempt.Members[0].Attempt.TargetPackageSha256,Path.Combine(a.root,"set.sqlite"),setupMembers);
   var plan=new InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1",update,Path.Combine(a.root,"handoff.json"),handoff.Members.Select(m=>new InstallationSetupHandoffMember(m.ProfilePath,m.Receipt.Current.JournalPath)).ToArray());
   // With ReceiptPath ending in handoff.json, the expected output is handoff.json.resolution.json.
   string derived=InstallationSetMarkerResolution.OutputPath(plan); a.Require(derived==plan.ReceiptPath+".resolution.json","explicit handoff receipt path determines a separate canonical resolution output");
   // Each variant points one existing input at the derived output path, and OutputPath is expected
   // to refuse the collision.
   a.RequireRejected(()=>InstallationSetMarkerResolution.OutputPath(plan with{Update=update with{Members=[setupMembers[0] with{StatePath=derived},setupMembers[1]]}}),"derived resolution output cannot replace a profile state file");
   a.RequireRejected(()=>InstallationSetMarkerResolution.OutputPath(plan with{Handoffs=[plan.Handoffs[0] with{NextJournalPath=derived},plan.Handoffs[1]]}),"derived resolution output cannot replace a successor journal");
   // fresh counts calls to the freshness callback, and the next check expects exactly two during
   // one successful write.
   var bytes=InstallationSetMarkerResolution.Encode(value);var path=Path.Combine(a.root,"resolution.json");int fresh=0;InstallationSetMarkerResolution.WriteNew(path,value,()=>fresh++,null);
   // Inspect is given the SHA-256 of the expected bytes as its pin.
   var inspected=InstallationSetMarkerResolution.Inspect(path,H(bytes));a.Require(fresh==2&&inspected.Members.Length==2&&inspected.CaptureAuthorization=="NOT_GRANTED","durable two-profile resolution metadata checks freshness and grants no capture");
   a.RequireRejected(()=>InstallationSetMarkerResolution.WriteNew(path,value,()=>{},null),"resolution cannot overwrite existing result");
   // The byte comparison shows that the rejected calls before it left the written file unchanged.
   a.RequireRejected(()=>InstallationSetMarkerResolution.Inspect(path,new string('0',64)),"wrong expected resolution pin denied");a.Require(File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes),"denied mutation preserves original resolution bytes");
   // Each case changes one field of an otherwise valid receipt, and Encode alone must refuse it,
   // with no file IO.
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0]]}),"one resolved member cannot claim all profiles paused");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=results.AsEnumerable().Reverse().ToArray()}),"cross-profile resolution order denied");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],results[0]]}),"duplicate first receipt cannot replace second profile");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{HandoffSha256=new('0',64)}),"changed global handoff commitment denied");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{InstallAuthorization="GRANTED"}),"resolution cannot grant installation permission");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{CaptureAuthorization="GRANTED"}),"resolution cannot grant capture permission");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Status="COMPLETED"}),"resolution cannot claim final global completion");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],results[1] with{Status="UPDATE_PENDING_CAPTURE_PAUSED"}]}),"still-pending profile cannot be recorded as resolved");
   // A pause whose configuration receipt pin no longer matches the handoff's second member.
   MarkerResolutionReceipt wrong=results[1] with{Pause=results[1].Pause with{ConfigurationReceiptSha256=new('0',64)}};
   a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],wrong]}),"different configuration receipt cannot authorize second pause");
   wrong=results[1] with{Pause=results[1].Pause with{PolicySha256=new('0',64)}};a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],wrong]}),"changed policy pin denied");
   wrong=results[1] with{Pause=results[1].Pause with{PackageSha256=new('0',64)}};a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],wrong]}),"changed target package pin denied");
   // Copying member 0's scope into member 1's pause tests that the scope is checked per member,
   // not just per set.
   wrong=results[1] with{Pause=results[1].Pause with{Scope=results[0].Pause.Scope}};a.RequireRejected(()=>InstallationSetMarkerResolution.Encode(value with{Members=[results[0],wrong]}),"other source/tenant pause cannot substitute second member");
   // Two altered encodings are built: one with a trailing space and one with an extra leading
   // property. Because Inspect gets the hash of the altered bytes, only the format checks can
   // reject them.
   byte[][] altered=[[..bytes,(byte)' '],Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\"Protocol\":","\"Extra\":true,\"Protocol\":",StringComparison.Ordinal))];
   foreach(var item in altered){string bad=Path.Combine(a.root,"altered-"+a.checks.Count+".json");File.WriteAllBytes(bad,item); a.RequireRejected(()=>InstallationSetMarkerResolution.Inspect(bad,H(item)),"hash-matching unknown/noncanonical resolution denied"); a.Require(File.ReadAllBytes(bad).AsSpan().SequenceEqual(item),"read-only resolution inspection cannot repair altered bytes");}
   string empty=Path.Combine(a.root,"reserved.json");int called=0;
   // The callback passes its first call and throws on its second, which happens after the output
   // file has been reserved.
   a.RequireRejected(()=>InstallationSetMarkerResolution.WriteNew(empty,value,()=>{if(++called==2)throw new InvalidDataException("expired");},null),"expired approval after reservation denies completion bytes");
   // The reservation is left as a zero-length file, and the next check shows Inspect refuses it
   // even with the hash of empty input.
   a.Require(new FileInfo(empty).Length==0,"failed second freshness check leaves empty non-authorizing reservation");
   a.RequireRejected(()=>InstallationSetMarkerResolution.Inspect(empty,H([])),"empty reserved resolution cannot claim completed pauses");
   string fixture=Path.Combine(a.root,"fixture.json");File.WriteAllBytes(fixture,bytes);
   // Relaunches this executable, and when the host is dotnet the assembly path is prepended as the
   // first argument. After 20 seconds the child and its process tree are killed. A crash in the
   // reserved phase must leave a file that Inspect rejects, while a crash after the flush phase
   // must leave one that Inspect accepts.
   foreach(var phase in new[]{"reserved","after_flush"}){string p=Path.Combine(a.root,"crash-"+phase+".json");var info=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")info.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);foreach(var x in new[]{"--set-resolution-crash",phase,p,fixture})info.ArgumentList.Add(x);using var child=Process.Start(info)!;if(!child.WaitForExit(20000)){child.Kill(true);throw new Exception("resolution crash timed out");}a.Require(child.ExitCode==79,"actual resolution child exit79 at "+phase);if(phase=="reserved"){a.RequireRejected(()=>InstallationSetMarkerResolution.Inspect(p,H(bytes)),"crash before resolution bytes cannot become complete");continue;}a.Require(InstallationSetMarkerResolution.Inspect(p,H(bytes)).CaptureAuthorization=="NOT_GRANTED","flushed resolution survives hard exit but still cannot grant capture");}
   // On non-Windows the coordinator must throw PlatformNotSupportedException even for a
   // nonexistent path.
   if(!OperatingSystem.IsWindows()){bool unsupported=false;try{InstallationSetupCoordinator.ApplyAndPauseWindows("missing",new('a',64));}catch(PlatformNotSupportedException){unsupported=true;}a.Require(unsupported,"actual Linux group pause coordinator rejects before input IO");}
   return new{suite="SET_MARKER_RESOLUTION_COMPONENT_PASS",checks=a.checks,cryptographic_vectors=2,live_assembly="NOT_RUN",live_driver="NOT_RUN",continuous_operational_proof="NOT_IMPLEMENTED",state="PAUSED",hazard_reduction="NOT_RUN",statement="actual SQLite/JSON/files with synthetic binding/authority; no native delete",residue="NONE"};
  } finally{Directory.Delete(a.root,true);} }
 /// <summary>
 /// Lowercase hex SHA-256, always 64 characters, matching the pin format used throughout.
 /// </summary>
 internal static string H(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
}
