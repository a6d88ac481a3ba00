/*
 * Keeps a decoded installation profile catalog alive together with open handles on the catalog
 * file, its lock file and the active-attempt registry, plus a directory lease on the versions
 * root. OpenWindows builds and checks the lease. HoldProfile admits registered profiles and keeps
 * their files open until disposal. The active-attempt methods move one active-attempt marker
 * through registering, checking and a two-phase clear. The internal operations begin with
 * RequireCurrent, so any change to the catalog bytes, the lock content or a held handle makes them
 * fail.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Updates;
using CollectorProfile=CylaVan.Windows.CollectorProfile;

namespace CylaVan.Installer;

internal sealed class InstallationCatalogLease:IDisposable
{
 /// <summary>
 /// bytes is the catalog content read at open, which RequireCurrent compares against on every call;
 /// activeClearing and activeCleared record how far ClearActiveWindows has got.
 /// </summary>
 readonly NativeDirectoryLease directories;readonly FileStream catalog,use,registry;readonly List<FileStream> profiles=[];readonly List<NativeDirectoryLease> profileDirectories=[];readonly byte[] bytes;bool disposed;bool activeClearing,activeCleared;
 /// <summary>
 /// active and activeBinding are set together by HoldActive. ClearActiveWindows closes active but
 /// keeps activeBinding so the clear-phase checks can still compare against it.
 /// </summary>
 FileStream? active;InstallationActiveAttempt? activeBinding;
 internal InstallationProfileCatalog Value{get;}
 InstallationCatalogLease(NativeDirectoryLease directories,FileStream catalog,FileStream use,FileStream registry,byte[] bytes,InstallationProfileCatalog value){this.directories=directories;this.catalog=catalog;this.use=use;this.registry=registry;this.bytes=bytes;Value=value;}
 internal static InstallationCatalogLease OpenWindows(string versionsRoot,string ownerSid,bool exclusive)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("installation_catalog_requires_native_windows");
  NativeDirectoryLease directories=NativeDirectoryLease.AcquireWindows(versionsRoot);FileStream? use=null,catalog=null,registry=null;
  try
  {
   WindowsPrivateDirectory.Validate(versionsRoot,ownerSid);
   // With exclusive set, the lock file is opened read-write with FileShare.None, so no other
   // opener can share it; otherwise it is opened read-only and shared for reading only.
   use=NativeCaptureResume.HoldRegular(InstallationProfileCatalogStore.LockPath(versionsRoot),4096,exclusive?FileAccess.ReadWrite:FileAccess.Read,exclusive?FileShare.None:FileShare.Read,false);
   catalog=NativeCaptureResume.HoldRegular(InstallationProfileCatalogStore.PathFor(versionsRoot),InstallationProfileCatalogStore.MaximumBytes,FileAccess.Read,FileShare.Read,false);
   // The checked cast throws OverflowException for a length beyond int range instead of allocating
   // a wrong-sized buffer.
   byte[] bytes=new byte[checked((int)catalog.Length)];catalog.ReadExactly(bytes);
   InstallationProfileCatalog decoded=InstallationProfileCatalogStore.Decode(bytes,versionsRoot,ownerSid);
   registry=NativeCaptureResume.HoldRegular(InstallationActiveAttemptStore.RegistryPath(versionsRoot),InstallationActiveAttemptStore.RegistryMaximum,FileAccess.Read,FileShare.Read,false);
   var lease=new InstallationCatalogLease(directories,catalog,use,registry,bytes,decoded);
   // An exclusive lease also binds any existing active attempt. A failure here disposes the lease
   // as well as the streams.
   try{if(exclusive&&InstallationActiveAttemptStore.HasActive(versionsRoot))lease.HoldActive();lease.RequireCurrent();return lease;}catch{lease.Dispose();throw;}
  }catch{registry?.Dispose();catalog?.Dispose();use?.Dispose();directories.Dispose();throw;}
 }
 /// <summary>
 /// SingleOrDefault throws if two registered entries match the path; no match is reported as
 /// installation_catalog_unregistered.
 /// </summary>
 internal CollectorProfile HoldProfile(string path)
 {RequireCurrent();RegisteredInstallationProfile registered=Value.Profiles.SingleOrDefault(p=>InstallationProfileCatalogStore.Paths.Equals(p.ProfilePath,path))??throw new InvalidDataException("installation_catalog_unregistered");
  WindowsPrivateDirectory.Validate(Path.GetDirectoryName(path),Value.OwnerSid);
  NativeDirectoryLease directories=NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(path),Path.GetDirectoryName(registered.PolicyPath));
  FileStream? stream=null;
  try
  {
   stream=NativeCaptureResume.HoldRegular(path,32768,FileAccess.Read,FileShare.Read,false);byte[] bytes=new byte[checked((int)stream.Length)];stream.ReadExactly(bytes);
   // The registered hash is lowercase hex of SHA-256 over the exact bytes read from the held
   // stream.
   InstallationProfileCatalogStore.Require(Convert.ToHexStringLower(SHA256.HashData(bytes))==registered.ProfileSha256,"installation_catalog_profile_hash");
   CollectorProfile profile=CollectorProfile.Load(path);InstallationProfileCatalogStore.Require(profile.Scope==registered.Scope&&InstallationProfileCatalogStore.Paths.Equals(profile.PolicyPath,registered.PolicyPath),"installation_catalog_profile_binding");
   // The stream and directory lease are kept only after every check passes, so a failed admission
   // leaves nothing held.
   profileDirectories.Add(directories);profiles.Add(stream);return profile;
  }catch{stream?.Dispose();directories.Dispose();throw;}
 }
 /// <summary>
 /// Not available while an active attempt is held. The order is catalog, lock, registry, then
 /// profile streams in the order they were admitted.
 /// </summary>
 internal FileStream[] ControlStreams(){RequireCurrent();InstallationProfileCatalogStore.Require(active==null,"control_inventory_active_attempt");return[catalog,use,registry,..profiles]; }
 internal void RequireCurrent()
 {
  InstallationProfileCatalogStore.Require(!disposed&&!catalog.SafeFileHandle.IsClosed&&!use.SafeFileHandle.IsClosed,"installation_catalog_released");directories.RequireCurrentWindows();
  foreach(NativeDirectoryLease lease in profileDirectories)lease.RequireCurrentWindows();
  WindowsPrivateDirectory.Validate(Value.VersionsRoot,Value.OwnerSid);
  // Rereads the catalog from offset 0 and checks length and then content against the snapshot.
  InstallationProfileCatalogStore.Require(catalog.Length==bytes.Length,"installation_catalog_changed");catalog.Position=0;byte[] now=new byte[bytes.Length];catalog.ReadExactly(now);
  InstallationProfileCatalogStore.Require(now.SequenceEqual(bytes),"installation_catalog_changed");
  // The lock file must contain exactly the bytes derived from the decoded catalog.
  byte[] lockBytes=InstallationProfileCatalogStore.LockBytes(Value);InstallationProfileCatalogStore.Require(use.Length==lockBytes.Length,"installation_catalog_lock");use.Position=0;
  byte[] lockNow=new byte[lockBytes.Length];use.ReadExactly(lockNow);
  InstallationProfileCatalogStore.Require(lockNow.SequenceEqual(lockBytes),"installation_catalog_lock");
  InstallationProfileCatalogStore.Require(profiles.All(f=>!f.SafeFileHandle.IsClosed)&&!registry.SafeFileHandle.IsClosed,"installation_catalog_released");
  InstallationActiveAttemptStore.RequireRegistry(registry,Value);
  // A held active-attempt file must still decode to the binding captured when it was opened.
  if(active!=null)InstallationProfileCatalogStore.Require(InstallationActiveAttemptStore.Read(active,Value)==activeBinding!,"installation_active_changed");
 }
 /// <summary>
 /// The fields are assigned only after decoding succeeds, so a failed read leaves no partial active
 /// state.
 /// </summary>
 void HoldActive()
 {
  FileStream? stream=null;
  try{stream=NativeCaptureResume.HoldRegular(InstallationActiveAttemptStore.ActivePath(Value.VersionsRoot),InstallationActiveAttemptStore.ActiveMaximum,FileAccess.Read,FileShare.Read,false);
   InstallationActiveAttempt bound=InstallationActiveAttemptStore.Read(stream,Value);active=stream;activeBinding=bound;
  }catch{stream?.Dispose();throw;}
 }
 /// <summary>
 /// Creates the marker, then reopens it and checks that the stored record equals one rebuilt from
 /// the same binding and journal.
 /// </summary>
 internal void RegisterActive(InstallationSetAttemptBinding binding,string journal)
 {RequireCurrent();InstallationProfileCatalogStore.Require(active==null,"installation_active_attempt");
  InstallationActiveAttemptStore.CreateActiveCore(new("cylavan.installation-active.v1",Value.InstallationId,InstallationActiveAttemptStore.CatalogPin(Value),binding.AttemptId,InstallationSetAttemptJournal.BindingPin(binding),journal),Value,null);
  HoldActive();RequireActive(binding,journal);
 }
 internal void RequireActive(InstallationSetAttemptBinding binding,string journal)
 {RequireCurrent();InstallationActiveAttempt expected=new("cylavan.installation-active.v1",Value.InstallationId,InstallationActiveAttemptStore.CatalogPin(Value),binding.AttemptId,InstallationSetAttemptJournal.BindingPin(binding),journal);
  InstallationProfileCatalogStore.Require(active!=null&&activeBinding==expected,"installation_active_attempt_mismatch");
 }
 /// <summary>
 /// Valid only once ClearActiveWindows has closed the marker (active is null, activeClearing is
 /// true). cleared must match the phase: false during deletion, true afterwards.
 /// </summary>
 internal void RequireClearPhase(InstallationSetAttemptBinding binding,string journal,bool cleared)
 {RequireCurrent();InstallationActiveAttempt expected=new("cylavan.installation-active.v1",Value.InstallationId,InstallationActiveAttemptStore.CatalogPin(Value),binding.AttemptId,InstallationSetAttemptJournal.BindingPin(binding),journal);
  InstallationProfileCatalogStore.Require(activeClearing&&active==null&&activeBinding==expected&&activeCleared==cleared,"installation_clear_phase");
  if(cleared)InstallationActiveAttemptStore.RequireClearCore(Value.VersionsRoot);
 }
 /// <summary>
 /// For recovery when this lease never held the attempt: the evidence and binding must both match
 /// this catalog, and no attempt may be held or mid-clear.
 /// </summary>
 internal void RequireRecoveredClearWindows(InstallationSetAttemptBinding binding,string journal,CompletionRecoveryEvidence evidence)
 {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("completion_recovery_requires_native_windows");
  RequireCurrent();evidence.RequireBound(binding,journal);InstallationProfileCatalogStore.Require(binding.InstallationId==Value.InstallationId&&binding.CatalogSha256==InstallationActiveAttemptStore.CatalogPin(Value)&&binding.VersionsRoot==Value.VersionsRoot&&binding.OwnerSid==Value.OwnerSid,"installation_recovered_clear_catalog");
  InstallationProfileCatalogStore.Require(active==null&&activeBinding==null&&!activeClearing,"installation_recovered_clear_phase");
  InstallationActiveAttemptStore.RequireClearCore(Value.VersionsRoot);
 }
 internal void ClearActiveWindows(InstallationSetAttemptBinding binding,string journal,Action<bool> checkAllPaused)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("installation_clear_requires_native_windows");RequireActive(binding,journal);InstallationProfileCatalogStore.Require(!activeClearing,"installation_clear_phase");
  // The file identity and expected bytes are captured from the held handle before closing it. That
  // handle's sharing mode excludes deletion, so the delete cannot proceed while it stays open.
  // activeClearing is set before the delete so the callback's phase check passes.
  byte[] expected=InstallationActiveAttemptStore.Encode(activeBinding!,Value);NativeMarkerIdentity identity=NativeBoundMarkerDelete.RegularIdentityWindows(active!.SafeFileHandle,false,InstallationActiveAttemptStore.ActiveMaximum);active.Dispose();active=null;activeClearing=true;
  using(NativeBoundMarkerDelete delete=NativeBoundMarkerDelete.OpenRegularWindows(InstallationActiveAttemptStore.ActivePath(Value.VersionsRoot),expected,identity,InstallationActiveAttemptStore.ActiveMaximum))
   delete.DeleteWindows(()=>{RequireClearPhase(binding,journal,false);checkAllPaused(false);});
  // After deletion the clear state is confirmed, the phase is marked cleared, and checkAllPaused
  // is called again with true.
  InstallationActiveAttemptStore.RequireClearCore(Value.VersionsRoot);activeCleared=true;RequireClearPhase(binding,journal,true);checkAllPaused(true);
 }
 /// <summary>
 /// Repeated calls do nothing. Profile handles and their directory leases are released before the
 /// catalog handles and the root lease.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;foreach(FileStream stream in profiles)stream.Dispose();foreach(NativeDirectoryLease lease in profileDirectories)lease.Dispose();active?.Dispose();registry.Dispose();catalog.Dispose();use.Dispose();directories.Dispose();}
}
