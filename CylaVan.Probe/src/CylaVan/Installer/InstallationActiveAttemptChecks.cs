/*
 * Exercises InstallationActiveAttemptStore's permanent registry file and its active-attempt
 * reservation inside a throwaway temp directory, and checks that metadata admission (AdmitCore) is
 * refused in every bad or pending state. Run drives the sequence: missing registry, then a valid
 * registry, then corrupted registries, then odd reservation shapes, then a real reservation and
 * corrupted reservations. It then launches two copies of the current program that enter Crash and
 * exit with code 79 at a named phase, so it can check what survives a real process exit. Each
 * passed check adds its label to a list, and the list is returned in a summary object.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Ralbevia.Foundation;
namespace CylaVan.Installer;
internal static class InstallationActiveAttemptChecks{
 /// <summary>
 /// Builds a catalog rooted at root with one profile, fresh random GUIDs, a fixed owner string and
 /// a 64-character pin of repeated 'a'.
 /// </summary>
 private static InstallationProfileCatalog Catalog(string root)=>new("cylavan.installation-profiles.v1",Guid.NewGuid(),root,"S-1-5-21-1-2-3-1001",new[]{new RegisteredInstallationProfile(new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid()),Path.Combine(root,"profile.json"),Path.Combine(root,"policy.json"),new string('a',64))});
 /// <summary>
 /// The reservation is tied to the catalog through CatalogPin, and its journal path lies under
 /// VersionsRoot, which is why the crash checks look for set.sqlite inside each child root.
 /// </summary>
 private static InstallationActiveAttempt Active(InstallationProfileCatalog catalog)=>new("cylavan.installation-active.v1",catalog.InstallationId,InstallationActiveAttemptStore.CatalogPin(catalog),Guid.NewGuid(),new string('b',64),Path.Combine(catalog.VersionsRoot,"set.sqlite"));
 /// <summary>
 /// The registry is opened and validated first, then the store is asked to confirm that no
 /// reservation exists. If the registry is missing, File.OpenRead throws FileNotFoundException,
 /// which is an IOException, so Denied counts it as a refusal.
 /// </summary>
 private static void AdmitCore(InstallationProfileCatalog catalog)
 {
  using FileStream registry=File.OpenRead(InstallationActiveAttemptStore.RegistryPath(catalog.VersionsRoot));
  InstallationActiveAttemptStore.RequireRegistry(registry,catalog);
  InstallationActiveAttemptStore.RequireClearCore(catalog.VersionsRoot);
 }
 /// <summary>
 /// Entry point for the child process. Each phase the store reports is passed to the callback,
 /// which ends the process with code 79 when it matches the requested phase. If that phase is never
 /// reported, control reaches the throw, so the parent sees a different exit code.
 /// </summary>
 public static void Crash(string phase,string root,string document)
 {
  InstallationProfileCatalog catalog=JsonSerializer.Deserialize<InstallationProfileCatalog>(File.ReadAllBytes(document))!;
  if(catalog.VersionsRoot!=root)throw new Exception("crash root mismatch");
  InstallationActiveAttemptStore.CreateRegistryCore(catalog,null);
  InstallationActiveAttemptStore.CreateActiveCore(Active(catalog),catalog,p=>{if(p==phase)Environment.Exit(79);});
  throw new Exception("active reservation crash did not terminate");
 }
 public static object Run()
 {
  // A GUID in the directory name keeps each run's directory unique, and the finally block deletes
  // the whole tree.
  string root=Path.Combine(Path.GetTempPath(),"ralbevia-active-installation-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(root);
  List<string> checks=new();
  // A failed condition throws with its label, so checks holds only the labels that passed, in
  // order.
  void Check(bool condition,string label){if(!condition)throw new Exception(label);checks.Add(label);}
  void Denied(Action action,string label)
  {
   try{action();}
   catch(Exception error)when(error is InvalidDataException||error is IOException||error is JsonException){checks.Add(label);return;}
   throw new Exception(label);
  }
  try
  {
   InstallationProfileCatalog catalog=Catalog(root);
   InstallationActiveAttempt active=Active(catalog);
   string registry=InstallationActiveAttemptStore.RegistryPath(root);
   string activePath=InstallationActiveAttemptStore.ActivePath(root);
   Denied(()=>AdmitCore(catalog),"missing permanent registry cannot admit runtime");
   InstallationActiveAttemptStore.CreateRegistryCore(catalog,null);
   AdmitCore(catalog);
   Check(true,"canonical initialized registry with no active intent permits metadata admission");
   byte[] registryBytes=File.ReadAllBytes(registry);
   Denied(()=>InstallationActiveAttemptStore.CreateRegistryCore(catalog,null),"registry initialization cannot overwrite existing bytes");
   // Byte-for-byte comparison proves the refused re-creation wrote nothing to the registry.
   Check(File.ReadAllBytes(registry).AsSpan().SequenceEqual(registryBytes),"denied reinitialization preserves exact registry");
   using(FileStream file=File.OpenRead(registry))Denied(()=>InstallationActiveAttemptStore.RequireRegistry(file,catalog with{InstallationId=Guid.NewGuid()}),"registry from another installation denied");
   using(FileStream file=File.OpenRead(registry))Denied(()=>InstallationActiveAttemptStore.RequireRegistry(file,catalog with{Profiles=new[]{catalog.Profiles[0] with{ProfileSha256=new string('c',64)}}}),"catalog membership/content change invalidates registry commitment");
   // Three corruptions: zero bytes, the valid bytes plus one trailing space (byte 32), and an
   // empty JSON object. The valid bytes are written back afterwards so the steps that follow start
   // from a good registry.
   foreach(byte[] corrupt in new[]{Array.Empty<byte>(),registryBytes.Concat(new byte[]{32}).ToArray(),"{}"u8.ToArray()})
   {
    File.WriteAllBytes(registry,corrupt);
    Denied(()=>AdmitCore(catalog),"empty/noncanonical/corrupt permanent registry blocks admission");
   }
   File.WriteAllBytes(registry,registryBytes);
   foreach(string kind in new[]{"empty","corrupt","directory","dangling"})
   {
    // The dangling symbolic-link case runs only off Windows.
    if(kind=="dangling"&&OperatingSystem.IsWindows())continue;
    // Each shape is built at the active path, then removed at the end of the iteration so the next
    // shape starts from an empty slot.
    if(kind=="directory")Directory.CreateDirectory(activePath);
    else if(kind=="dangling")File.CreateSymbolicLink(activePath,Path.Combine(root,"missing"));
    else File.WriteAllText(activePath,kind=="empty"?"":"UNRESOLVED");
    // HasActive must report presence for every shape, including a directory or a link to nothing,
    // and no content is parsed.
    Check(InstallationActiveAttemptStore.HasActive(root),"active namespace detects "+kind+" reservation");
    Denied(()=>AdmitCore(catalog),"unresolved "+kind+" reservation blocks admission without parsing or repair");
    Denied(()=>InstallationActiveAttemptStore.CreateActiveCore(active,catalog,null),"existing "+kind+" reservation cannot be reset by new attempt");
    if(kind=="directory")Directory.Delete(activePath);else File.Delete(activePath);
   }
   InstallationActiveAttemptStore.CreateActiveCore(active,catalog,null);
   byte[] activeBytes=File.ReadAllBytes(activePath);
   // Uses record equality, so every field must round-trip exactly.
   using(FileStream file=File.OpenRead(activePath))Check(InstallationActiveAttemptStore.Read(file,catalog)==active,"canonical active reservation persists exact installation/attempt/journal commitment");
   Denied(()=>AdmitCore(catalog),"valid pending attempt blocks admission even when no attempt database exists");
   Check(!File.Exists(active.AttemptJournal),"registry admission denial does not create attempt DB or synthesize completion");
   Denied(()=>InstallationActiveAttemptStore.CreateActiveCore(active,catalog,null),"same attempt cannot implicitly repair or overwrite active reservation");
   Check(File.ReadAllBytes(activePath).AsSpan().SequenceEqual(activeBytes),"denied restart preserves exact durable active bytes");
   // Each entry changes one field of an otherwise valid reservation: a foreign installation, a
   // zero catalog pin, an empty attempt id, a malformed binding, or a relative journal path.
   foreach(InstallationActiveAttempt changed in new[]{active with{InstallationId=Guid.NewGuid()},active with{CatalogSha256=new string('0',64)},active with{AttemptId=Guid.Empty},active with{BindingSha256="bad"},active with{AttemptJournal="relative.sqlite"}})
    Denied(()=>InstallationActiveAttemptStore.Encode(changed,catalog),"invalid installation/catalog/attempt/pin/path cannot encode active intent");
   // Adds an extra property ahead of "Protocol" with an ordinal text replace, keeping the rest of
   // the JSON unchanged.
   byte[] unknownField=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(activeBytes).Replace("\"Protocol\":","\"Unknown\":0,\"Protocol\":",StringComparison.Ordinal));
   // The final entry is a large buffer of zero bytes.
   foreach(byte[] corrupt in new[]{Array.Empty<byte>(),activeBytes.Concat(new byte[]{32}).ToArray(),"{}"u8.ToArray(),unknownField,new byte[65537]})
   {
    File.WriteAllBytes(activePath,corrupt);
    using FileStream file=File.OpenRead(activePath);
    Denied(()=>InstallationActiveAttemptStore.Read(file,catalog),"bounded closed active reader rejects corrupt/noncanonical/unknown-field metadata");
    Denied(()=>AdmitCore(catalog),"corrupt active content never weakens persistent pause");
   }
   File.WriteAllBytes(activePath,activeBytes);
   // Each phase gets its own child root and catalog, and the catalog is written as JSON so the
   // child can rebuild the identical catalog.
   foreach(string phase in new[]{"reserved","after_flush"})
   {
    string childRoot=Path.Combine(root,phase);
    Directory.CreateDirectory(childRoot);
    InstallationProfileCatalog childCatalog=Catalog(childRoot);
    string document=Path.Combine(root,phase+".json");
    File.WriteAllBytes(document,JsonSerializer.SerializeToUtf8Bytes(childCatalog));
    ProcessStartInfo start=new(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
    // When the host is the dotnet executable, the assembly path must come first so the child runs
    // this same program.
    if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
    foreach(string argument in new[]{"--installation-active-crash",phase,childRoot,document})start.ArgumentList.Add(argument);
    using Process child=Process.Start(start)!;
    // Waits up to 30000 ms; on timeout, Kill(true) ends the whole process tree before failing.
    if(!child.WaitForExit(30000)){child.Kill(true);throw new Exception("active child timed out");}
    // Exit code 79 together with empty stdout and stderr shows the child stopped inside the
    // callback and not through normal completion.
    Check(child.ExitCode==79&&child.StandardOutput.ReadToEnd()==""&&child.StandardError.ReadToEnd()=="","actual child exits79 at "+phase+" without success output");
    Denied(()=>AdmitCore(childCatalog),"persistent pause survives real process termination at "+phase);
    Check(!File.Exists(Path.Combine(childRoot,"set.sqlite")),"crash before attempt DB leaves active reservation and no claimed installation");
    using FileStream file=File.OpenRead(InstallationActiveAttemptStore.ActivePath(childRoot));
    // At "reserved" the reservation file exists but Read must refuse it. At "after_flush" it must
    // parse and carry the child catalog's installation id.
    if(phase=="reserved")Denied(()=>InstallationActiveAttemptStore.Read(file,childCatalog),"empty interrupted reservation remains unresolved");
    else Check(InstallationActiveAttemptStore.Read(file,childCatalog).InstallationId==childCatalog.InstallationId,"durably flushed active binding survives real process exit");
   }
   if(!OperatingSystem.IsWindows())
   {
    bool rejected=false;
    // Off Windows, the call must throw PlatformNotSupportedException. Any other exception escapes
    // the try and fails Run.
    try{InstallationActiveAttemptStore.InspectWindows("missing","sid");}catch(PlatformNotSupportedException){rejected=true;}
    Check(rejected,"native registry inspection rejects Linux before I/O");
   }
   // ChildProcesses is 2 because the phase loop starts one child per phase.
   return new{Status="INSTALLATION_ACTIVE_REGISTRY_COMPONENT_PASS",Checks=checks,Boundary="PORTABLE_CORE_NOT_NATIVE_LAUNCH",ChildProcesses=2,NativeWindowsLaunch="NOT_RUN",NativeAclInspection="NOT_RUN",RuntimeAdmission="NOT_IMPLEMENTED",EndToEnd="NOT_RUN",Defects="NONE"};
  }
  finally{Directory.Delete(root,true);}
 }
}
