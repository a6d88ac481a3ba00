/*
 * Opens and holds, on Windows, the recovered copies of control files named by a hash-pinned
 * recovery plan, keeping directory leases and open file handles alive so later reads see the same
 * bytes. OpenWindows checks the removal intents against the uninstall request, decodes the plan
 * manifest against its pin, then leases each copy's parent directory and opens each copy.
 * ReadWindows and WithSqlWindows re-run RequireCurrentWindows before and after use. Dispose
 * releases handles newest first.
 */
using CylaVan.Windows;
using Ralbevia.Updates;
using System.Data;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CylaVan.Installer;
public sealed record RecoveredControlJournalObservation(string Protocol,string PlanSha256,int PlannedControls,int RecordedLocalOutcomes,int? InterruptedStep,int HeldNativeRecords,int HeldStepDirectories,bool Renewed,string Status,string NativeGraphAdmission,string RemovalAuthorization,string? UninstallCompletion,string? CaptureAuthorization);
/// <summary>
/// Built only through OpenWindows, since the constructor is private.
/// </summary>
sealed class NativeRecoveredControlInputs:IDisposable
{readonly NativeRecoveredTrustInputs trust;readonly string directory;readonly ControlRecoveryPlan plan;NativeInventoryFile manifest=null!;bool disposed;
 /// <summary>
 /// owned keeps acquisition order so Dispose can unwind in reverse; leases pairs each directory
 /// with its lease for revalidation; files is keyed by the original recorded path.
 /// </summary>
 readonly List<IDisposable> owned=[];readonly List<(string,NativeDirectoryLease)> leases=[];readonly Dictionary<string,NativeInventoryFile> files=new(InstallationProfileCatalogStore.Paths);
 NativeRecoveredControlInputs(NativeRecoveredTrustInputs trust,string directory,ControlRecoveryPlan plan){this.trust=trust;this.directory=directory;this.plan=plan;}
 static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
 internal InventoryControlFile[] Rows=>[.. plan.Copies.Select(c=>c.Original)]; public void Dispose(){if(disposed)return;disposed=true;for(int i=owned.Count-1;i>=0;i--)owned[i].Dispose();}
 /// <summary>
 /// Accepts intents only if they are 1 to 1048576 bytes, re-serialize to exactly the same bytes,
 /// and carry a binding that matches the request field by field, including the hash of the
 /// re-encoded request and a profile count equal to the member count.
 /// </summary>
 internal static ControlRemovalIntents IntentsCore(byte[] raw,InstallationUninstallRequest request)
 {
     Require(raw.Length is>0 and<=1048576,"recovered_control_intents_bound");
     ControlRemovalIntents r=JsonSerializer.Deserialize<ControlRemovalIntents>(raw,Json)??throw new InvalidDataException("recovered_control_intents");Require(raw.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(r)),"recovered_control_intents_encoding");
     UninstallCleanupAttemptBinding b=r.Binding;UninstallCleanupAttemptJournal.Encode(b);
     Require(b.InstallationId==request.InstallationId&&b.UninstallId==request.UninstallId&&b.CatalogSha256==request.CatalogSha256&&b.RequestSha256==UninstallPackagePhase.Hash(InstallationUninstall.Encode(request))&&b.InventorySha256==request.Inventory.Sha256&&b.OwnerSid==request.OwnerSid&&b.Profiles==request.Members.Length,"recovered_control_original_request_binding");
     return r;
 }
 internal static ControlRecoveryPlan DecodeCore(byte[] raw,string pin,byte[] intents)
 {
     // The manifest must hash to the pin taken from the trusted plan.
     Require(raw.Length is>0 and<=1048576&&UninstallPackagePhase.Hash(raw)==pin,"recovered_control_plan_pin");
     ControlRemovalIntents r=JsonSerializer.Deserialize<ControlRemovalIntents>(intents,Json)??throw new InvalidDataException("recovered_control_intents");
     // The plan is rebuilt from the intents' candidates, deferred entries and completed archives,
     // and the manifest must equal its serialization byte for byte, so it can hold no mapping that
     // the intents do not produce.
     ControlRecoveryPlan plan=NativeControlRecovery.PlanCore(intents,[.. r.Candidates,.. r.Deferred,.. r.CompletedArchives]);Require(raw.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(plan)),"recovered_control_exact_mapping");return plan;
 }
 internal static NativeRecoveredControlInputs OpenWindows(NativeRecoveredTrustInputs trust,string directory)
 {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("recovered_control_requires_native_windows");trust.RequireCurrentWindows();InstallationProfileCatalogStore.PathValue(directory);var owner=trust.Request.OwnerSid;var intent=trust.Plan.Copies.Single(c=>c.Kind=="CONTROL_INTENTS");var intents=trust.ReadWindows(intent.Original.Path);IntentsCore(intents,trust.Request);
  // The first instance has a null plan so the lease and manifest handle are owned, and disposed by
  // the catch, if decoding fails. Ownership then moves to the rebuilt instance, and the old list
  // is cleared so nothing is disposed twice.
  var result=new NativeRecoveredControlInputs(trust,directory,null!);try{var l=NativeDirectoryLease.AcquireWindows([directory]);result.owned.Add(l);result.leases.Add((directory,l));WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory)!,owner);WindowsPrivateDirectory.Validate(directory,owner);var manifest=NativeInventoryFile.OpenWindows(Path.Combine(directory,"control-plan.json"),1048576L,false);result.owned.Add(manifest);NativeRotationOriginInventory.CheckOwnerWindows(manifest,owner);byte[] planBytes;using(var output=new MemoryStream()){manifest.CopyToMemoryWindows(output);planBytes=output.ToArray();}var value=DecodeCore(planBytes,trust.Plan.ControlRecoveryPlanSha256,intents);var rebuilt=new NativeRecoveredControlInputs(trust,directory,value){manifest=manifest};rebuilt.owned.AddRange(result.owned);rebuilt.leases.AddRange(result.leases);result.owned.Clear();result=rebuilt;NativeControlRecovery.RequireNamespaceCore(directory,value);
   // Each distinct parent directory of a copy is leased and checked as owner-private. Distinctness
   // uses the catalog's path comparer.
   var physical=new HashSet<(string Volume,string FileId)>();foreach(var parent in value.Copies.Select(c=>Path.GetDirectoryName(Path.Combine(directory,c.RelativePath.Replace('/',Path.DirectorySeparatorChar))))!.Distinct(InstallationProfileCatalogStore.Paths)){var lease=NativeDirectoryLease.AcquireWindows([parent!]);result.owned.Add(lease);result.leases.Add((parent!,lease));WindowsPrivateDirectory.Validate(parent!,owner);}
   // A copy must match the original's size and hash but sit at a different volume and file ID, so
   // the original itself is rejected. Its physical identity must also be unique: if two entries
   // resolve to one file, the second Add returns false and this throws. The size bound is at least
   // 1 so empty files still open.
   foreach(var copy in value.Copies){var path=Path.Combine(directory,copy.RelativePath.Replace('/',Path.DirectorySeparatorChar));var file=NativeInventoryFile.OpenWindows(path,Math.Max(1L,copy.Original.File.Bytes),false);result.owned.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,owner);var actual=file.Observation;var expected=copy.Original.File;Require(actual.Bytes==expected.Bytes&&actual.Sha256==expected.Sha256&&(actual.Volume!=expected.Volume||actual.FileId!=expected.FileId)&&physical.Add((actual.Volume,actual.FileId)),"recovered_control_actual_copy_identity");result.files.Add(expected.Path,file);}
   // Revalidates everything once more before handing out the instance.
   result.RequireCurrentWindows();return result;}catch{result.Dispose();throw;}}
 /// <summary>
 /// An unknown original path throws from the dictionary lookup.
 /// </summary>
 internal byte[] ReadWindows(string original){RequireCurrentWindows();using var output=new MemoryStream();files[original].CopyToMemoryWindows(output);RequireCurrentWindows();return output.ToArray();}
 /// <summary>
 /// Materializes each SQLite database into a fresh sibling directory with a random suffix. The
 /// consumer receives a resolver that maps original paths to these copies, or else to the held
 /// copy's path. The directory is always deleted afterwards.
 /// </summary>
 internal T WithSqlWindows<T>(Func<Func<string,string>,T> consume)
 {RequireCurrentWindows();var temp=directory+".validation-"+Guid.NewGuid().ToString("N");var owned=new List<IDisposable>();UserPrivateDirectory.CreateWindows(temp,true);try{var l=NativeDirectoryLease.AcquireWindows([temp]);owned.Add(l);WindowsPrivateDirectory.Validate(temp,trust.Request.OwnerSid);var mapping=new Dictionary<string,string>(InstallationProfileCatalogStore.Paths);
   foreach(var database in plan.Copies.Where(c=>NativeControlRecovery.Sqlite(c.Original))){var parent=Path.Combine(temp,Path.GetDirectoryName(database.RelativePath)!);UserPrivateDirectory.CreateWindows(parent,true);var l2=NativeDirectoryLease.AcquireWindows([parent]);owned.Add(l2);WindowsPrivateDirectory.Validate(parent,trust.Request.OwnerSid);
    // The prefix match picks up the database and its companions such as a "-wal" file, and skips
    // "-shm". CreateNew refuses existing files, and Flush(true) reaches disk before the copy is
    // reopened and hashed.
    foreach(var c in plan.Copies.Where(c=>c.RelativePath.StartsWith(database.RelativePath,StringComparison.Ordinal)&&!c.RelativePath.EndsWith("-shm",StringComparison.Ordinal))){RequireCurrentWindows();var file=Path.Combine(temp,c.RelativePath.Replace('/',Path.DirectorySeparatorChar));using(var target=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){files[c.Original.File.Path].CopyToMemoryWindows(target);target.Flush(true);}var opened=NativeInventoryFile.OpenWindows(file,Math.Max(1L,c.Original.File.Bytes),false);owned.Add(opened);NativeRotationOriginInventory.CheckOwnerWindows(opened,trust.Request.OwnerSid);Require(opened.Sha256==c.Original.File.Sha256,"recovered_control_sql_copy_hash");}
    mapping.Add(database.Original.File.Path,Path.Combine(temp,database.RelativePath.Replace('/',Path.DirectorySeparatorChar)));}
   // After the consumer runs, the held state, the temp lease and every temp copy are checked
   // again, so changes made during use are caught.
   RequireCurrentWindows();var result=consume(p=>mapping.TryGetValue(p,out var v)?v:files[p].Observation.Path);RequireCurrentWindows();l.RequireCurrentWindows();foreach(var file in owned.OfType<NativeInventoryFile>())file.RequireCurrentWindows();return result;}
   finally{for(int i=owned.Count-1;i>=0;i--)owned[i].Dispose();Directory.Delete(temp,true);}}
 /// <summary>
 /// Checks run in order: disposal, trust, namespace, each lease and directory owner, then the
 /// manifest's owner and pinned hash, then every held copy.
 /// </summary>
 internal void RequireCurrentWindows(){Require(!disposed,"recovered_control_released");trust.RequireCurrentWindows();NativeControlRecovery.RequireNamespaceCore(directory,plan);foreach(var lease in leases){lease.Item2.RequireCurrentWindows();WindowsPrivateDirectory.Validate(lease.Item1,trust.Request.OwnerSid);}manifest.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(manifest,trust.Request.OwnerSid);Require(manifest.Sha256==trust.Plan.ControlRecoveryPlanSha256,"recovered_control_manifest_changed");foreach(var file in files.Values){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,trust.Request.OwnerSid);}}
 /// <summary>
 /// Required parameters, nullability and rejection of unknown members, together with the
 /// byte-equality checks, let only canonical JSON through.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=32};
}
