/*
 * Builds, on Windows, a private directory that holds byte copies of each approved package's listed
 * executables. Each copy is paired with the SHA-256 publisher pin taken from that package's
 * recorded signature, and a serialized plan of the copies sits beside them. The plan is derived
 * deterministically from the intents and the package observation. Creating the directory and later
 * reopening it therefore recompute the same plan and compare it with what is on disk. Once open,
 * the instance holds leases on every directory, file and signature verification, and
 * RequireCurrentWindows re-checks all of them with the caller's freshness callback before anything
 * is reported.
 */
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;
/// <summary>
/// Instances come only from OpenWindows, because the constructor is private. EnsureWindows also
/// ends by calling OpenWindows.
/// </summary>
internal sealed class NativePackagePublisherRecovery : IDisposable {
 /// <summary>
 /// originalCurrent is the caller's freshness callback, run on every check. expected holds the
 /// serialized plan bytes that the plan file on disk must match. owner is the request's owner SID,
 /// used for every private-directory and file-owner check.
 /// </summary>
 readonly NativeUninstallInventoryContext context; readonly Action originalCurrent; readonly string directory; readonly string owner; readonly byte[] expected; readonly PackagePublisherRecoveryPlan plan; bool disposed;
 /// <summary>
 /// owned holds every disposable in acquisition order, so Dispose can release them in reverse. The
 /// other lists view the same objects by kind for checking. files[0] is always the plan file,
 /// because OpenWindows adds it before any copy.
 /// </summary>
 readonly List<IDisposable> owned=new(); readonly List<NativeDirectoryLease> leases=new(); readonly List<string> directories=new(); readonly List<NativeInventoryFile> files=new(); readonly List<AuthenticodeFileLease> signatures=new();
 NativePackagePublisherRecovery(NativeUninstallInventoryContext context,Action current,string directory,byte[] expected,PackagePublisherRecoveryPlan plan){this.context=context;originalCurrent=current;this.directory=directory;this.expected=expected;this.plan=plan;owner=context.Request.OwnerSid;}
 /// <summary>
 /// Require turns a failed condition into an InvalidDataException carrying the code string. Hash
 /// returns lowercase hex SHA-256, the form that Pin accepts.
 /// </summary>
 static string Hash(byte[] bytes)=>Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)); static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
 internal static string DirectoryFor(string operation)=>operation+".publisher-witnesses";
 /// <summary>
 /// Accepts only a 64-character string of 0-9 and a-f; uppercase letters or null fail.
 /// </summary>
 static bool Pin(string? value)=>value is{Length:64}&&value.All(c=>c is>='a'and<='f'or>='0'and<='9');
 internal static PackagePublisherRecoveryPlan PlanCore(byte[] intents,UninstallPackageInventoryObservation packages){
  // Calls the package operation planner only for its checks and drops the result; the planner's
  // serialized bytes are hashed into the plan below.
  _=UninstallPackageOperation.PlanCore(intents,packages); var witnesses=new List<PackagePublisherWitness>();
  // Each package must carry exactly one signature per listed executable, and no two signatures may
  // share a path under the catalog's path comparer.
  foreach(var package in packages.CurrentPackages){Require(package.Signatures.Length==UninstallPackageInventory.Executables.Length&&package.Signatures.Select(s=>s.Path).Distinct(InstallationProfileCatalogStore.Paths).Count()==package.Signatures.Length,"publisher_recovery_signature_set");
   // Relative entries use '/', which is converted to the platform separator before the entry is
   // resolved under the package directory.
   foreach(var relative in UninstallPackageInventory.Executables){var path=Path.GetFullPath(Path.Combine(package.Directory,relative.Replace('/',Path.DirectorySeparatorChar)));
    var file=package.Files.SingleOrDefault(f=>InstallationProfileCatalogStore.Paths.Equals(f.Path,path))??throw new InvalidDataException("publisher_recovery_original_executable");
    var signature=package.Signatures.SingleOrDefault(s=>InstallationProfileCatalogStore.Paths.Equals(s.Path,path))??throw new InvalidDataException("publisher_recovery_original_signature");
    // The signature must describe the very file bytes observed, carry a well-formed pin and report
    // the verified status; otherwise the executable cannot serve as a witness.
    Require(signature.FileSha256==file.Sha256&&Pin(signature.PublisherSha256)&&signature.Status=="NATIVE_WINVERIFYTRUST_PUBLISHER_PIN_VERIFIED","publisher_recovery_original_publisher_binding");
    // The copy path nests the executable's relative path under the package hash. For example, hash
    // H and "bin/app.exe" give "H/bin/app.exe".
    witnesses.Add(new(package.PackageSha256,$"{package.PackageSha256}/{relative}",file,signature.PublisherSha256!,"PUBLISHER_BYTES_COPY_NOT_ORIGINAL_FILE_ID_OR_REMOVAL_AUTHORIZATION"));
  }}
  // Duplicate copy paths, such as the same package listed twice, fail here, and so does an empty
  // witness set.
  Require(witnesses.Count>0&&witnesses.Select(c=>c.CopyRelativePath).Distinct(StringComparer.Ordinal).Count()==witnesses.Count,"publisher_recovery_unique_copy_namespace");
  // Witnesses are sorted by ordinal copy path, so the serialized plan and its hash do not depend
  // on package enumeration order.
  return new("cylavan.package-publisher-recovery-plan.v1",Hash(intents),Hash(UninstallPackageOperation.PlanBytes(intents,packages)),witnesses.OrderBy(c=>c.CopyRelativePath,StringComparer.Ordinal).ToArray(),"NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");}
 /// <summary>
 /// The 1 MiB bound matches the size cap OpenWindows uses when reading the plan file back.
 /// </summary>
 internal static byte[] PlanBytes(byte[] intents,UninstallPackageInventoryObservation packages){var bytes=JsonSerializer.SerializeToUtf8Bytes(PlanCore(intents,packages));Require(bytes.Length<=1_048_576,"publisher_recovery_plan_bound");return bytes;}
 /// <summary>
 /// Yields every prefix of a copy path that ends just before a '/', so "H/bin/app.exe" gives "H"
 /// and "H/bin". Ordinal sorting puts each parent before its children, since a prefix sorts before
 /// any longer string that starts with it. Callers rely on this order to create and lease
 /// directories.
 /// </summary>
 internal static string[] DirectoryNamesCore(PackagePublisherRecoveryPlan plan)=>plan.Witnesses.SelectMany(w=>Enumerable.Range(0,w.CopyRelativePath.Length).Where(i=>w.CopyRelativePath[i]=='/').Select(i=>w.CopyRelativePath[..i])).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
 internal static void RequireNamespaceCore(string root,PackagePublisherRecoveryPlan plan){
  // The expected namespace is exactly the witness copies, the plan file and their ancestor
  // directories; anything else under root fails.
  var files=plan.Witnesses.Select(w=>w.CopyRelativePath).Append("publisher-plan.json").ToHashSet(StringComparer.Ordinal);var dirs=DirectoryNamesCore(plan).ToHashSet(StringComparer.Ordinal);var observedFiles=new HashSet<string>(StringComparer.Ordinal);var observedDirs=new HashSet<string>(StringComparer.Ordinal);
  // Rejects a reparse point on root or on any ancestor up to the volume root.
  for(var ancestor=new DirectoryInfo(root);ancestor!=null;ancestor=ancestor.Parent)Require((ancestor.Attributes&FileAttributes.ReparsePoint)==0,"publisher_recovery_reparse");
  var pending=new Stack<string>();pending.Push(root);
  while(pending.TryPop(out var current)){Require((File.GetAttributes(current)&FileAttributes.ReparsePoint)==0,"publisher_recovery_reparse");
   // Each directory is enumerated at most one entry beyond the expected total, which is enough to
   // detect an extra entry without reading an unbounded listing. Every entry must be a
   // non-reparse, expected name seen for the first time, and directories are pushed for a later
   // visit.
   foreach(var entry in Directory.EnumerateFileSystemEntries(current).Take(files.Count+dirs.Count+1)){var attrs=File.GetAttributes(entry);Require((attrs&FileAttributes.ReparsePoint)==0,"publisher_recovery_reparse");var relative=Path.GetRelativePath(root,entry).Replace('\\','/');if((attrs&FileAttributes.Directory)!=0){Require(dirs.Contains(relative)&&observedDirs.Add(relative),"publisher_recovery_namespace");pending.Push(entry);}else Require(files.Contains(relative)&&observedFiles.Add(relative),"publisher_recovery_namespace");}}
  // The loop has already ruled out unexpected entries; this confirms that nothing expected is
  // absent.
  Require(observedFiles.SetEquals(files)&&observedDirs.SetEquals(dirs),"publisher_recovery_namespace");
 }
 internal static NativePackagePublisherRecovery EnsureWindows(NativeUninstallInventoryContext context,UninstallCombinedInventory approved,byte[] intents,IReadOnlyList<NativeRemovalInventoryFile> originals,string directory,Action current){
  // An existing directory is never rebuilt; it is opened and fully checked instead.
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("publisher_recovery_requires_native_windows");if(Directory.Exists(directory))return OpenWindows(context,approved,intents,directory,current);
  var plan=PlanCore(intents,approved.Identity.Packages);ValidateContextWindows(context,approved,plan);UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,approved.Identity.Controls.Namespaces.Select(n=>n.Directory.Path));current();
  // The supplied originals must match, in order, the observations selected from the approved
  // packages' profile scopes. Each witness then finds its source by observation below.
  var observed=UninstallPackageIntents.SelectCore(approved.Identity.Packages,approved.Identity.Packages.CurrentPackages.SelectMany(p=>p.Profiles).Select(p=>p.Scope).ToArray());Require(originals.Select(h=>h.Inventory.Observation).SequenceEqual(observed),"publisher_recovery_original_native_owner_set");
  var parent=NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(directory)!);NativeDirectoryLease root;
  // One freshness check run around each step. It covers the caller's callback, the context, both
  // directory leases and the private ownership of the new directory.
  void Fresh(){current();context.RequireCurrent();parent.RequireCurrentWindows();root.RequireCurrentWindows();WindowsPrivateDirectory.Validate(directory,context.Request.OwnerSid);}
  try{parent.RequireCurrentWindows();UserPrivateDirectory.CreateWindows(directory,true);root=NativeDirectoryLease.AcquireWindows(directory);
   // Subdirectories are created parent-first, in DirectoryNamesCore order.
   try{WindowsPrivateDirectory.Validate(directory,context.Request.OwnerSid);Fresh();foreach(var relative in DirectoryNamesCore(plan)){Fresh();UserPrivateDirectory.CreateWindows(Path.Combine(directory,relative.Replace('/',Path.DirectorySeparatorChar)),true);Fresh();}
    // A witness whose original is already confirmed removed cannot be copied.
    foreach(var witness in plan.Witnesses){Fresh();var original=originals.Single(h=>h.Inventory.Observation==witness.Original);Require(!original.RemovalConfirmed,"publisher_recovery_original_already_removed");original.RequireCurrentWindows(context.Request.OwnerSid);var destination=Path.Combine(directory,witness.CopyRelativePath.Replace('/',Path.DirectorySeparatorChar));context.RequireIdentityInputPaths(destination);
     // CreateNew fails if the destination already exists. Flush(true) pushes the bytes to disk
     // before the original is re-checked.
     using(var stream=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)){original.Inventory.CopyToMemoryWindows(stream);stream.Flush(true);}original.RequireCurrentWindows(context.Request.OwnerSid);Fresh();
     // The copy is reopened and must match the original's size and hash and pass Authenticode
     // verification against the pinned publisher. This verification lease is released at the end
     // of the iteration, because OpenWindows acquires its own.
     using var copy=NativeInventoryFile.OpenWindows(destination,witness.Original.Bytes,false);NativeRotationOriginInventory.CheckOwnerWindows(copy,context.Request.OwnerSid);Require(copy.Observation.Bytes==witness.Original.Bytes&&copy.Sha256==witness.Original.Sha256,"publisher_recovery_copy_bytes");using var signature=AuthenticodeFileLease.Verify(destination,witness.Original.Sha256,witness.PublisherSha256);Require(!signature.IsDisposed,"publisher_recovery_copy_signature");copy.RequireCurrentWindows();Fresh();}
    // The plan file is written last, so a directory without it fails when it is later opened.
    var planPath=Path.Combine(directory,"publisher-plan.json");context.RequireIdentityInputPaths(planPath);Fresh();UninstallSingleDataRemoval.Save(planPath,PlanBytes(intents,approved.Identity.Packages));Fresh();
    // Reopening from disk re-derives and re-verifies everything just written, rather than relying
    // on this method's own results.
    return OpenWindows(context,approved,intents,directory,current);
   }finally{root.Dispose();}
  }finally{parent.Dispose();}
 }
 /// <summary>
 /// Requires fenced evidence. For each witness, every registered member of the package must report
 /// the same publisher pin and currently point at the same package hash and directory.
 /// </summary>
 static void ValidateContextWindows(NativeUninstallInventoryContext context,UninstallCombinedInventory approved,PackagePublisherRecoveryPlan plan){context.RequireCurrent();Require(context.IsFenced,"publisher_recovery_fenced_evidence_required");
  foreach(var witness in plan.Witnesses){context.RequireApprovedPackageFileWindows(witness.Original);var package=approved.Identity.Packages.CurrentPackages.Single(p=>p.PackageSha256==witness.PackageSha256);
   // The member count must equal the package's profile count, so a profile with no registered
   // member fails.
   var members=context.Request.Members.Where(m=>package.Profiles.Any(p=>InstallationProfileCatalogStore.Paths.Equals(p.ProfilePath,m.ProfilePath))).ToArray();Require(members.Length==package.Profiles.Length&&members.All(m=>m.PublisherSha256==witness.PublisherSha256),"publisher_recovery_actual_registered_publisher_required");
   // Configurations are looked up by the member's index in the request, so this check relies on
   // ControlConfigurations lining up with Request.Members.
   var configurations=context.ControlConfigurations();for(var index=0;index<members.Length;index++){var member=members[index];var configIndex=Array.FindIndex(context.Request.Members,m=>m.ProfilePath==member.ProfilePath);Require(configIndex>=0&&configurations[configIndex].Current.PackageSha256==package.PackageSha256&&InstallationProfileCatalogStore.Paths.Equals(configurations[configIndex].Current.Directory,package.Directory),"publisher_recovery_actual_registered_package_required");}}
  context.RequireCurrent();}
 internal static NativePackagePublisherRecovery OpenWindows(NativeUninstallInventoryContext context,UninstallCombinedInventory approved,byte[] intents,string directory,Action current){
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("publisher_recovery_requires_native_windows");var plan=PlanCore(intents,approved.Identity.Packages);ValidateContextWindows(context,approved,plan);
  UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory,approved.Identity.Controls.Namespaces.Select(n=>n.Directory.Path));
  // The instance is constructed before anything is acquired, so a failure can release whatever has
  // been added.
  var expected=PlanBytes(intents,approved.Identity.Packages);var result=new NativePackagePublisherRecovery(context,current,directory,expected,plan);
  // On any failure the partial instance is disposed, releasing the leases acquired so far, before
  // the exception propagates.
  try{
   context.RequireIdentityInputPaths(plan.Witnesses.Select(w=>Path.Combine(directory,w.CopyRelativePath.Replace('/',Path.DirectorySeparatorChar))).Append(Path.Combine(directory,"publisher-plan.json")).ToArray());
   // The empty prefix stands for the root, which is leased first; the other directories follow
   // parent-first.
   foreach(var relative in DirectoryNamesCore(plan).Prepend("")){var path=relative==""?directory:Path.Combine(directory,relative.Replace('/',Path.DirectorySeparatorChar));var lease=NativeDirectoryLease.AcquireWindows(path);result.owned.Add(lease);result.leases.Add(lease);result.directories.Add(path);WindowsPrivateDirectory.Validate(path,result.owner);}
   // The plan file is read back whole and must equal the freshly recomputed plan bytes, so changed
   // intents or packages are rejected.
   var planFile=NativeInventoryFile.OpenWindows(Path.Combine(directory,"publisher-plan.json"),1_048_576,false);result.owned.Add(planFile);result.files.Add(planFile);NativeRotationOriginInventory.CheckOwnerWindows(planFile,result.owner);using(var stream=new MemoryStream()){planFile.CopyToMemoryWindows(stream);Require(stream.ToArray().AsSpan().SequenceEqual(expected),"publisher_recovery_original_plan_changed");}
   // Unlike in EnsureWindows, each copy's Authenticode lease is kept for the instance's lifetime
   // and checked by RequireCurrentWindows.
   foreach(var witness in plan.Witnesses){var path=Path.Combine(directory,witness.CopyRelativePath.Replace('/',Path.DirectorySeparatorChar));var file=NativeInventoryFile.OpenWindows(path,witness.Original.Bytes,false);result.owned.Add(file);result.files.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,result.owner);Require(file.Observation.Bytes==witness.Original.Bytes&&file.Sha256==witness.Original.Sha256,"publisher_recovery_copy_bytes");var signature=AuthenticodeFileLease.Verify(path,witness.Original.Sha256,witness.PublisherSha256);result.owned.Add(signature);result.signatures.Add(signature);}
   result.RequireCurrentWindows();return result;
  }catch{result.Dispose();throw;}
 }
 /// <summary>
 /// The context, callback and directory leases are checked both before and after the filesystem
 /// walk and file checks, so a change during those checks is also caught. The plan's hash is
 /// checked through files[0].
 /// </summary>
 internal void RequireCurrentWindows(){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("publisher_recovery_requires_native_windows");Require(!disposed,"publisher_recovery_released");context.RequireCurrent();originalCurrent();foreach(var lease in leases)lease.RequireCurrentWindows();foreach(var path in directories)WindowsPrivateDirectory.Validate(path,owner);RequireNamespaceCore(directory,plan);foreach(var file in files){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,owner);}Require(signatures.Count==plan.Witnesses.Length&&signatures.All(s=>!s.IsDisposed),"publisher_recovery_copy_signature_released");Require(files[0].Sha256==Hash(expected),"publisher_recovery_original_plan_changed");foreach(var lease in leases)lease.RequireCurrentWindows();context.RequireCurrent();originalCurrent();}
 /// <summary>
 /// Always runs the full check first. The observation carries the plan hash and witness count, and
 /// its grant and confirmation fields are fixed.
 /// </summary>
 internal PackagePublisherRecoveryObservation ObserveWindows(){RequireCurrentWindows();return new("cylavan.package-publisher-recovery-observation.v1",Hash(expected),plan.Witnesses.Length,"ACTUAL_WINVERIFYTRUST_PINNED_COPIES_NOT_ORIGINAL_NATIVE_IDENTITIES_OR_REMOVAL_CAPABILITY","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");}
 /// <summary>
 /// Repeated calls do nothing. Reverse order releases signatures and files before the directory
 /// leases that contain them.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;for(var index=owned.Count-1;index>=0;index--)owned[index].Dispose();}}
/// <summary>
/// Binds a package operation step to the intents and plan hashes it was confirmed for.
/// </summary>
sealed class NativePackageRemovalConfirmation {
 readonly NativeUninstallCurrentInventory graph;internal readonly PackageOperationStep Step;internal readonly string IntentsSha256,PlanSha256;
 internal NativePackageRemovalConfirmation(NativeUninstallCurrentInventory graph,PackageOperationStep step,string intents,string plan){this.graph=graph;Step=step;IntentsSha256=intents;PlanSha256=plan;}
 /// <summary>
 /// Any mismatch of step or either hash throws before the inventory graph is asked to re-check this
 /// confirmation.
 /// </summary>
 internal void RequireWindows(PackageOperationStep step,string intents,string plan){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("package_confirmation_requires_native_windows");if(Step!=step||IntentsSha256!=intents||PlanSha256!=plan)throw new InvalidDataException("package_confirmation_binding");graph.RequirePackageConfirmationWindows(this);}}
