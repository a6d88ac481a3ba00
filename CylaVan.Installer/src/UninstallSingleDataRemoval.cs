/*
 * Records and carries out the removal of approved uninstall data files as a chain of small on-disk
 * markers, so that an interrupted run can be inspected and resumed. A single removal, or each step
 * of a batch, first writes armed.json, then removes the file natively, then writes outcome.json; a
 * batch also writes batch.json first and data-phase.json last. Every marker is rebuilt from the
 * expected descriptor and compared byte for byte with what is on disk, never trusted after
 * parsing. The Windows entry points hold leases on the evidence, directories and files, and pass a
 * freshness callback that every step calls before and after each write. Inspection, sealing and
 * resume reuse one held-evidence wrapper that reads back the recorded plan and its progress first.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;
namespace CylaVan.Installer;
public static class UninstallSingleDataRemoval{
 /// <summary>
 /// Strict settings used both to write and to read: required constructor parameters and nullable
 /// annotations are enforced, unknown JSON members are rejected, and nesting stops at 16 levels.
 /// Because the same options produce the canonical bytes, changing them changes every comparison
 /// against existing markers.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=16};
 /// <summary>
 /// Upper bound of 1 MiB, enforced on encoded descriptors and plans and on every marker file read
 /// back.
 /// </summary>
 private const int Maximum=1048576;
 /// <summary>
 /// Content statuses under which a data file may be selected for removal; any other status keeps
 /// the file preserved in batch mode and rejects it in single mode.
 /// </summary>
 internal static bool Eligible(string status)=>status is "AUTHENTICATED_QUEUE_SNAPSHOT_INPUT_NO_GRANT" or "CURRENT_USER_DPAPI_SCOPE_KEY_NO_GRANT" or "SCOPED_CURRENT_USER_DPAPI_TEMP_NO_GRANT" or "EMPTY_PRODUCER_LOCK_NO_GRANT" or "CURRENT_COLLECTOR_DEFAULT_BUDGET_BYTES_MATCHED_NO_GRANT";
 /// <summary>
 /// Lowercase hex of the SHA-256 of the given bytes: 64 characters, the same form that Encode
 /// demands for PlanSha256.
 /// </summary>
 private static string Pin(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 internal static byte[] Encode(SingleDataRemovalDescriptor descriptor){
  // The plan pin must be exactly 64 lowercase hex characters; uppercase or any other length is
  // rejected before anything is serialized.
  if(descriptor is null||descriptor.Protocol!="cylavan.single-data-removal-descriptor.v1"||descriptor.PlanSha256 is not{Length:64}||!descriptor.PlanSha256.All(static c=>(c>='0'&&c<='9')||(c>='a'&&c<='f')))throw new InvalidDataException("single_removal_descriptor");
  // The binding and the file go through the journal encoders only so those encoders can reject
  // them; their output is discarded.
  UninstallCleanupAttemptJournal.Encode(descriptor.Binding);UninstallRemovalIntentJournal.EncodeFiles([descriptor.File]);
  byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(descriptor,Json);
  if(bytes.Length>Maximum)throw new InvalidDataException("single_removal_bound");
  return bytes;
 }
 /// <summary>
 /// A marker ties a status to the pin of the encoded descriptor, so an outcome or absence marker
 /// written for one file or plan never matches a different descriptor.
 /// </summary>
 private static byte[] Marker(SingleDataRemovalDescriptor descriptor,string status)=>JsonSerializer.SerializeToUtf8Bytes(new SingleDataRemovalMarker("cylavan.single-data-removal-marker.v1",Pin(Encode(descriptor)),status),Json);
 /// <summary>
 /// CreateNew makes a second write to an existing marker fail instead of overwriting it;
 /// Flush(true) asks for the bytes to be on disk before any read-back.
 /// </summary>
 internal static void Save(string path,byte[] bytes){InstallationProfileCatalogStore.PathValue(path);using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);stream.Write(bytes);stream.Flush(true);}
 /// <summary>
 /// Empty files and files over 1 MiB are both rejected; the checked cast cannot overflow once the 1
 /// MiB bound has passed.
 /// </summary>
 internal static byte[] Read(string path){InstallationProfileCatalogStore.PathValue(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<=0||stream.Length>Maximum)throw new InvalidDataException("single_removal_bound");var bytes=new byte[checked((int)stream.Length)];stream.ReadExactly(bytes);return bytes;}
 /// <summary>
 /// Freshness is checked before the write, between the write and the read-back, and after; the
 /// read-back compares against a fresh encoding, not against the buffer that was written.
 /// </summary>
 internal static void ArmCore(string directory,SingleDataRemovalDescriptor descriptor,Action current){current();Save(Path.Combine(directory,"armed.json"),Encode(descriptor));current();ReadArmedCore(directory,descriptor);current();}
 /// <summary>
 /// Byte-for-byte comparison means any change to the binding, plan pin or file record gives a
 /// different encoding and fails here.
 /// </summary>
 internal static void ReadArmedCore(string directory,SingleDataRemovalDescriptor descriptor){if(!Read(Path.Combine(directory,"armed.json")).AsSpan().SequenceEqual(Encode(descriptor)))throw new InvalidDataException("single_removal_armed_changed");}
 /// <summary>
 /// Records that one armed removal finished; the native confirmation must name the same file record
 /// as the descriptor.
 /// </summary>
 internal static void ConfirmWindows(string directory,SingleDataRemovalDescriptor descriptor,NativeDataRemovalConfirmation native,Action current){
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("single_removal_outcome_requires_native_windows");
  if(native is null||native.File!=descriptor.File)throw new InvalidDataException("single_removal_native_confirmation_required");
  // armed.json is checked again just before outcome.json is written, so an outcome is only ever
  // recorded beside the armed marker of the same descriptor.
  current();ReadArmedCore(directory,descriptor);Save(Path.Combine(directory,"outcome.json"),Marker(descriptor,"ORIGINAL_HANDLE_CLOSED_FILE_REMOVED"));current();
  if(!Read(Path.Combine(directory,"outcome.json")).AsSpan().SequenceEqual(Marker(descriptor,"ORIGINAL_HANDLE_CLOSED_FILE_REMOVED")))throw new InvalidDataException("single_removal_outcome_changed");
 }
 /// <summary>
 /// Gives one of two statuses for a step: armed plus a matching outcome means the removal was
 /// recorded locally; armed with no outcome file means recovery is needed. A mismatched outcome, or
 /// any read error other than a missing file, throws.
 /// </summary>
 internal static string InspectMarkersCore(string directory,SingleDataRemovalDescriptor descriptor){ReadArmedCore(directory,descriptor);try{if(!Read(Path.Combine(directory,"outcome.json")).AsSpan().SequenceEqual(Marker(descriptor,"ORIGINAL_HANDLE_CLOSED_FILE_REMOVED")))throw new InvalidDataException("single_removal_outcome_changed");return "LOCAL_OUTCOME_RECORD_NOT_FRESH_NATIVE_PROOF";}catch(FileNotFoundException){return "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED";}}
 /// <summary>
 /// Status text of the absence marker, written when the original file was already gone at recovery
 /// time rather than removed by this code.
 /// </summary>
 private const string AbsenceStatus="ORIGINAL_PATH_ABSENT_RECONCILED_NOT_REMOVAL_PROOF";
 internal static void ReadAbsenceCore(string directory,SingleDataRemovalDescriptor descriptor){ReadArmedCore(directory,descriptor);if(!Read(Path.Combine(directory,"absence.json")).AsSpan().SequenceEqual(Marker(descriptor,AbsenceStatus)))throw new InvalidDataException("batch_recovery_absence_changed");}
 /// <summary>
 /// The callback must keep proving that the original file is absent before the write, after it and
 /// after the read-back; the armed marker is checked before the absence marker is written.
 /// </summary>
 internal static void WriteAbsenceCore(string directory,SingleDataRemovalDescriptor descriptor,Action requireAbsentCurrent){requireAbsentCurrent();ReadArmedCore(directory,descriptor);Save(Path.Combine(directory,"absence.json"),Marker(descriptor,AbsenceStatus));requireAbsentCurrent();ReadAbsenceCore(directory,descriptor);requireAbsentCurrent();}
 /// <summary>
 /// Before the marker is written, the file record must still be one the context approves, and the
 /// source parent directory is held under a lease for the whole write.
 /// </summary>
 private static void RecordAbsenceWindows(NativeUninstallInventoryContext context,string directory,SingleDataRemovalDescriptor descriptor,Action current){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("absence_reconciliation_requires_windows");context.RequireApprovedDataFileWindows(descriptor.File);
  var sourceParent=Path.GetDirectoryName(descriptor.File.Path)!;using var parent=NativeDirectoryLease.AcquireWindows([sourceParent]);
  // File.GetAttributes throwing FileNotFoundException is the only accepted outcome; if it returns,
  // the original is present and the absence cannot be recorded. Other exceptions propagate.
  WriteAbsenceCore(directory,descriptor,()=>{current();context.RequireApprovedDataFileWindows(descriptor.File);parent.RequireCurrentWindows();Ralbevia.Updates.WindowsPrivateDirectory.Validate(sourceParent,context.Request.OwnerSid);try{File.GetAttributes(descriptor.File.Path);}catch(FileNotFoundException){return;}throw new InvalidDataException("absence_reconciliation_original_present");});
 }
 /// <summary>
 /// Validates the plan like Encode does, then passes Selected, Preserved and their union sorted by
 /// ordinal path through the intent journal encoder, so the two sets must also be valid as one
 /// combined list.
 /// </summary>
 internal static byte[] EncodeBatchPlan(BatchDataRemovalPlan plan){if(plan is null||plan.Protocol!="cylavan.batch-data-removal-plan.v1"||plan.PlanSha256 is not{Length:64}||!plan.PlanSha256.All(static c=>(c>='0'&&c<='9')||(c>='a'&&c<='f')))throw new InvalidDataException("batch_removal_plan");UninstallCleanupAttemptJournal.Encode(plan.Binding);UninstallRemovalIntentJournal.EncodeFiles(plan.Selected);UninstallRemovalIntentJournal.EncodeFiles(plan.Preserved);UninstallRemovalIntentJournal.EncodeFiles(plan.Selected.Concat(plan.Preserved).OrderBy(static f=>f.Path,StringComparer.Ordinal).ToArray());var bytes=JsonSerializer.SerializeToUtf8Bytes(plan,Json);if(bytes.Length>Maximum)throw new InvalidDataException("batch_removal_plan_bound");return bytes;}
 /// <summary>
 /// Same write, re-check and read-back order as ArmCore, for batch.json.
 /// </summary>
 internal static void WriteBatchPlanCore(string directory,BatchDataRemovalPlan plan,Action current){current();Save(Path.Combine(directory,"batch.json"),EncodeBatchPlan(plan));current();ReadBatchPlanCore(directory,plan);current();}
 internal static void ReadBatchPlanCore(string directory,BatchDataRemovalPlan plan){if(!Read(Path.Combine(directory,"batch.json")).AsSpan().SequenceEqual(EncodeBatchPlan(plan)))throw new InvalidDataException("batch_removal_plan_changed");}
 /// <summary>
 /// Rebuilds progress from the operation directory: batch.json, an optional data-phase.json, and
 /// step directories 00000001, 00000002, and so on, each holding nothing, armed, armed plus
 /// outcome, or armed plus absence.
 /// </summary>
 internal static BatchRemovalRecoveryObservation InspectBatchRecoveryCore(string directory,BatchDataRemovalPlan plan,Action current){
  // Rejects reparse points and requires the entry to be a directory or a plain file as expected.
  void Ordinary(string path,bool expectDirectory){var a=File.GetAttributes(path);if((a&FileAttributes.ReparsePoint)!=0||((a&FileAttributes.Directory)!=0)!=expectDirectory)throw new InvalidDataException("batch_recovery_entry_kind");}
  current();Ordinary(directory,true);Ordinary(Path.Combine(directory,"batch.json"),false);ReadBatchPlanCore(directory,plan);
  // Enumeration is capped at Selected.Length+3 names: every step, batch.json, data-phase.json and
  // one extra. For example, with 2 selected files the cap is 5, so a third step directory beside
  // batch.json and data-phase.json still surfaces and fails the count check below.
  var raw=Directory.EnumerateFileSystemEntries(directory).Take(plan.Selected.Length+3).Select(Path.GetFileName).Select(static n=>n!).Order(StringComparer.Ordinal).ToArray();
  if(!raw.Contains("batch.json",StringComparer.Ordinal))throw new InvalidDataException("batch_recovery_namespace");
  var hasPhase=raw.Contains("data-phase.json",StringComparer.Ordinal);if(hasPhase)Ordinary(Path.Combine(directory,"data-phase.json"),false);
  // Every remaining name counts as a step, so a stray file name also ends up failing the prefix or
  // count checks.
  var steps=raw.Where(static n=>n is not "batch.json" and not "data-phase.json").ToArray();
  if(steps.Length>plan.Selected.Length)throw new InvalidDataException("batch_recovery_namespace");
  var recognized=new List<(string Path,string[] Entries)>{(directory,raw)};
  int outcomes=0,absences=0;int? interrupted=null;string interruptedStatus="PLAN_RECORDED_NO_STEPS";
  // Sorted names must be exactly 00000001 up to n with no gaps, and no step may follow one that is
  // empty or armed but unconfirmed.
  for(int i=0;i<steps.Length;i++){var expected=(i+1).ToString("D8",CultureInfo.InvariantCulture);if(steps[i]!=expected||interrupted!=null)throw new InvalidDataException("batch_recovery_nonprefix");
   // Three names are read so that a step with more than the two allowed entries shows up and fails
   // the namespace check.
   var step=Path.Combine(directory,expected);Ordinary(step,true);var entries=Directory.EnumerateFileSystemEntries(step).Take(3).Select(Path.GetFileName).Select(static n=>n!).Order(StringComparer.Ordinal).ToArray();recognized.Add((step,entries));
   // An empty step directory means the step was created but never armed; a later step would then
   // fail the prefix check.
   if(entries.Length==0){interrupted=i+1;interruptedStatus="STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED";continue;}
   // Ordinal sorting makes absence.json come before armed.json, which is the order compared here.
   bool absence=entries.SequenceEqual(new[]{"absence.json","armed.json"});
   if(!absence&&!entries.SequenceEqual(new[]{"armed.json"})&&!entries.SequenceEqual(new[]{"armed.json","outcome.json"}))throw new InvalidDataException("batch_recovery_step_namespace");
   foreach(var entry in entries)Ordinary(Path.Combine(step,entry),false);
   // Each step's descriptor is rebuilt from the plan and the selected file at the same index, so
   // step i+1 belongs to Selected[i].
   var descriptor=new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1",plan.Binding,plan.PlanSha256,plan.Selected[i]);
   // The status follows the last step seen, but once any absence has been counted, later outcome
   // steps keep the absence wording.
   if(absence){ReadAbsenceCore(step,descriptor);absences++;interruptedStatus="LOCAL_RECONCILED_ABSENCE_PREFIX_NOT_REMOVAL_PROOF";}else{var status=InspectMarkersCore(step,descriptor);if(status=="ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED"){interrupted=i+1;interruptedStatus=status;}else{outcomes++;interruptedStatus=absences==0?"LOCAL_OUTCOME_PREFIX_NOT_FRESH_NATIVE_PROOF":"LOCAL_RECONCILED_ABSENCE_PREFIX_NOT_REMOVAL_PROOF";}}current();}
  // After the walk, batch.json is checked again and every directory listing recorded above is
  // compared with a fresh listing; Take(length+1) lets one added entry show as a mismatch.
  ReadBatchPlanCore(directory,plan);current();
  foreach(var recorded in recognized){
    if(!Directory.EnumerateFileSystemEntries(recorded.Path).Take(recorded.Entries.Length+1).Select(Path.GetFileName).Select(static n=>n!).Order(StringComparer.Ordinal).SequenceEqual(recorded.Entries,StringComparer.Ordinal))throw new InvalidDataException("batch_recovery_namespace_changed");}
  // A second pass re-reads every step's markers after the listings were confirmed unchanged;
  // recognized[i+1] holds step i, since index 0 is the operation directory itself.
  for(int i=0;i<steps.Length;i++){
   var step=Path.Combine(directory,(i+1).ToString("D8",CultureInfo.InvariantCulture));Ordinary(step,true);
   foreach(var entry in recognized[i+1].Entries)Ordinary(Path.Combine(step,entry),false);
   if(recognized[i+1].Entries.Length!=0){
    var stepDescriptor=new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1",plan.Binding,plan.PlanSha256,plan.Selected[i]);
    if(recognized[i+1].Entries.Contains("absence.json",StringComparer.Ordinal))ReadAbsenceCore(step,stepDescriptor);else InspectMarkersCore(step,stepDescriptor);
   }
  }
  Ordinary(Path.Combine(directory,"batch.json"),false);ReadBatchPlanCore(directory,plan);current();
  // Grant and confirmation fields are fixed as not granted and not confirmed.
  var result=new BatchRemovalRecoveryObservation(outcomes,interrupted,interruptedStatus,"NOT_GRANTED","NOT_CONFIRMED",absences);
  // When data-phase.json exists it must agree with the plan and with the progress just computed.
  if(hasPhase){UninstallDataPhase.ReadCore(directory,plan,result);current();}
  return result;
 }
 /// <summary>
 /// Loads batch.json from disk and accepts it only if it matches the expected binding and plan pin
 /// and re-encodes to exactly the stored bytes.
 /// </summary>
 internal static BatchDataRemovalPlan ReadRecordedBatchPlanCore(string directory,UninstallCleanupAttemptBinding binding,InventoryDataFile[] original,string planPin){
  var bytes=Read(Path.Combine(directory,"batch.json"));
  var plan=JsonSerializer.Deserialize<BatchDataRemovalPlan>(bytes,Json)??throw new InvalidDataException("batch_recovery_plan");
  if(plan.Binding!=binding||plan.PlanSha256!=planPin||!bytes.AsSpan().SequenceEqual(EncodeBatchPlan(plan)))throw new InvalidDataException("batch_recovery_plan_binding");
  // Selected plus Preserved, sorted by ordinal path, must equal the original approved file list
  // element by element, so every original file sits in exactly one of the two sets.
  var recorded=plan.Selected.Concat(plan.Preserved).OrderBy(static f=>f.Path,StringComparer.Ordinal).ToArray();UninstallRemovalIntentJournal.EncodeFiles(original);
  if(!recorded.AsSpan().SequenceEqual(original))throw new InvalidDataException("batch_recovery_original_partition");return plan;
 }
 /// <summary>
 /// Returns the recovered progress without touching any data file.
 /// </summary>
 public static BatchRemovalRecoveryObservation InspectBatchWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory)=>WithBatchEvidenceWindows(requestPath,requestPin,attemptPath,intentsPath,operationDirectory,static (_,_,_,_,recovery,_)=>recovery);
 /// <summary>
 /// Opens the current inventory graph and runs the residual data inventory inside the approved
 /// non-data window, with a freshness check that also covers the held evidence.
 /// </summary>
 public static ResidualDataRecoveryObservation InspectResidualWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory)=>WithBatchEvidenceWindows(requestPath,requestPin,attemptPath,intentsPath,operationDirectory,static(context,approved,raw,plan,recovery,evidenceCurrent)=>{
  using var graph=NativeUninstallCurrentInventory.OpenWindows(context,approved,false,false);ResidualDataRecoveryObservation? result=null;
  // The observation is stored only from the inner callback, after its own freshness check passes;
  // a missing result throws below.
  graph.WithApprovedNonDataWindows(raw,approved,current=>NativeResidualDataInventory.WithWindows(context,approved.Data,plan,recovery,()=>{evidenceCurrent();current();},(observation,heldCurrent)=>{heldCurrent();result=observation;}));
  return result??throw new InvalidDataException("residual_inventory_missing_result");
 });
 /// <summary>
 /// Writes data-phase.json when it is absent; otherwise opens it with a 1 MiB bound, checks the
 /// owner, validates its content against plan and progress, and returns its bytes.
 /// </summary>
 private static byte[] EnsureDataPhaseWindows(string directory,BatchDataRemovalPlan plan,BatchRemovalRecoveryObservation progress,Action current){
  try{File.GetAttributes(Path.Combine(directory,"data-phase.json"));}
  catch(FileNotFoundException){return UninstallDataPhase.WriteCore(directory,plan,progress,current);}
  using var file=NativeInventoryFile.OpenWindows(Path.Combine(directory,"data-phase.json"),1048576L,false);
  NativeRotationOriginInventory.CheckOwnerWindows(file,plan.Binding.OwnerSid);current();var bytes=UninstallDataPhase.ReadCore(directory,plan,progress);file.RequireCurrentWindows();current();return bytes;
 }
 public static UninstallDataPhaseReceipt SealDataPhaseWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory)=>WithBatchEvidenceWindows(requestPath,requestPin,attemptPath,intentsPath,operationDirectory,(context,approved,raw,plan,progress,evidenceCurrent)=>{
  // Sealing needs a complete prefix: no interrupted step, and outcomes plus absences equal to the
  // selected count. The sum is taken in long so it cannot overflow.
  if(progress.InterruptedStep is not null||(long)progress.RecordedOutcomes+(long)progress.ReconciledAbsences!=plan.Selected.Length)throw new InvalidDataException("data_phase_incomplete_prefix");
  using var graph=NativeUninstallCurrentInventory.OpenWindows(context,approved,false,false);UninstallDataPhaseReceipt? result=null;
  graph.WithApprovedNonDataWindows(raw,approved,graphCurrent=>NativeResidualDataInventory.WithWindows(context,approved.Data,plan,progress,()=>{evidenceCurrent();graphCurrent();},(observation,current)=>{
   // After the phase file is ensured, it is opened again and its owner, freshness and content are
   // re-checked before the receipt is built.
   current();var bytes=EnsureDataPhaseWindows(operationDirectory,plan,progress,current);using var file=NativeInventoryFile.OpenWindows(Path.Combine(operationDirectory,"data-phase.json"),1048576L,false);NativeRotationOriginInventory.CheckOwnerWindows(file,plan.Binding.OwnerSid);file.RequireCurrentWindows();current();UninstallDataPhase.ReadCore(operationDirectory,plan,progress);file.RequireCurrentWindows();current();
   // The receipt pins the data-phase bytes that EnsureDataPhaseWindows returned.
   result=new UninstallDataPhaseReceipt("cylavan.uninstall-data-phase-receipt.v1",Pin(bytes),plan.Selected.Length,plan.Preserved.Length,progress.RecordedOutcomes,progress.ReconciledAbsences,"SELECTED_ABSENCE_AND_PRESERVED_ORIGINALS_REVALIDATED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
  }));
  return result??throw new InvalidDataException("data_phase_missing_result");
 });
 /// <summary>
 /// Reconciles plan and progress with the files present, then returns the index of the first
 /// unfinished step. For example, 3 outcomes and 1 absence give 4, which is Selected[4] in step
 /// directory 00000005.
 /// </summary>
 internal static int ResumeStartCore(BatchDataRemovalPlan plan,BatchRemovalRecoveryObservation progress,InventoryDataFile[] present){NativeResidualDataInventory.ReconcileCore(plan,progress,present);return checked(progress.RecordedOutcomes+progress.ReconciledAbsences);}
 internal static void RequireResumeContentCore(BatchDataRemovalPlan plan,int start,InventoryDataFile[] present,UninstallDataContentObservation content){
  // The content observation must cover exactly the present files in the same order, and start must
  // lie between 0 and the selected count.
  if(start<0||start>plan.Selected.Length||!content.Files.Select(static e=>e.File).SequenceEqual(present))throw new InvalidDataException("resume_data_content_binding");
  var available=present.Select(static f=>f.Path).ToHashSet(InstallationProfileCatalogStore.Paths);var eligible=content.Files.Where(static e=>Eligible(e.Status)).Select(static e=>e.File.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
  // A remaining selected file that is still present must have an eligible status; a remaining file
  // that is gone is allowed here and later gets an absence marker.
  if(plan.Selected.Skip(start).Any(f=>available.Contains(f.Path)&&!eligible.Contains(f.Path)))throw new InvalidDataException("resume_data_selected_content_unproven");
 }
 /// <summary>
 /// Resumes a batch from the first unfinished step under held evidence, then seals the data phase.
 /// </summary>
 public static BatchDataResumeReceipt ResumeBatchWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory)=>WithBatchEvidenceWindows(requestPath,requestPin,attemptPath,intentsPath,operationDirectory,
  (context,approved,raw,plan,progress,evidenceCurrent)=>{
   using var graph=NativeUninstallCurrentInventory.OpenWindows(context,approved,false,false);BatchDataResumeReceipt? result=null;
   graph.WithApprovedResidualRemovalWindows(raw,approved,plan,progress,evidenceCurrent,(dataCurrent,holders,content)=>{
    // Present files come from the removal holders, sorted by ordinal path, so they line up with
    // the content check and the reconciliation.
    var files=holders.Select(static h=>h.Inventory.Observation).OrderBy(static f=>f.Path,StringComparer.Ordinal).ToArray();int start=ResumeStartCore(plan,progress,files);int absences=0;
    var byPath=holders.ToDictionary(static h=>h.Inventory.Observation.Path,InstallationProfileCatalogStore.Paths);
    RequireResumeContentCore(plan,start,files,content);
    // C extends the held-evidence freshness check with every step directory and marker file added
    // during this resume.
    var added=new List<NativeInventoryFile>();var addedDirectories=new List<(string Path,NativeDirectoryLease Lease)>();void C(){dataCurrent();foreach(var (path,lease) in addedDirectories){lease.RequireCurrentWindows();Ralbevia.Updates.WindowsPrivateDirectory.Validate(path,plan.Binding.OwnerSid);}foreach(var file in added){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,plan.Binding.OwnerSid);}}
    // Opens a marker just written, keeps it held until the finally block, and checks its owner and
    // freshness.
    void Protect(string path){var file=NativeInventoryFile.OpenWindows(path,1048576L,false);added.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,plan.Binding.OwnerSid);file.RequireCurrentWindows();}
    var outcomes=new List<SingleDataRemovalReceipt>();
    try{
    for(int i=start;i<plan.Selected.Length;i++){
     C();var file=plan.Selected[i];var step=Path.Combine(operationDirectory,(i+1).ToString("D8",CultureInfo.InvariantCulture));context.RequireIdentityInputPaths([Path.Combine(step,"armed.json"),Path.Combine(step,"outcome.json"),Path.Combine(step,"absence.json")]);var descriptor=new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1",plan.Binding,plan.PlanSha256,file);
     // Only the interrupted step reuses its existing directory; every later step directory is
     // created new.
     bool reconcile=progress.InterruptedStep==i+1;
     if(!reconcile)CylaVan.Windows.UserPrivateDirectory.CreateWindows(step,true);addedDirectories.Add((step,NativeDirectoryLease.AcquireWindows([step])));Ralbevia.Updates.WindowsPrivateDirectory.Validate(step,plan.Binding.OwnerSid);
     // A step that is armed but not confirmed keeps its armed.json, which is only re-read; a step
     // that was created but not armed, or a new step, is armed now.
     if(reconcile&&progress.Status=="ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED")ReadArmedCore(step,descriptor);else ArmCore(step,descriptor,C);Protect(Path.Combine(step,"armed.json"));ReadArmedCore(step,descriptor);C();
     // A selected file with no current holder is recorded as absent, not removed; otherwise it is
     // removed natively and the confirmation becomes outcome.json plus a receipt.
     if(!byPath.TryGetValue(file.Path,out var holder)){RecordAbsenceWindows(context,step,descriptor,C);Protect(Path.Combine(step,"absence.json"));absences++;}
     else{var confirmed=holder.RemoveMatchedDataWindows(graph);C();ConfirmWindows(step,descriptor,confirmed,C);Protect(Path.Combine(step,"outcome.json"));outcomes.Add(new("cylavan.single-data-removal-receipt.v1",Pin(Encode(descriptor)),confirmed.File,"ONE_APPROVED_ORIGINAL_DATA_FILE_REMOVED","NOT_CONFIRMED","NOT_GRANTED"));}C();
    }
    // A fresh inspection must show the whole plan done before the data phase is written.
    C();var checkpoint=InspectBatchRecoveryCore(operationDirectory,plan,C);if(checkpoint.InterruptedStep is not null||checkpoint.RecordedOutcomes+checkpoint.ReconciledAbsences!=plan.Selected.Length)throw new InvalidDataException("resume_data_incomplete_prefix");
    // Uses the fresh checkpoint, not the progress from before the resume, to write or check
    // data-phase.json.
    EnsureDataPhaseWindows(operationDirectory,plan,checkpoint,C);Protect(Path.Combine(operationDirectory,"data-phase.json"));C();
    result=new BatchDataResumeReceipt("cylavan.batch-data-resume-receipt.v1",plan.PlanSha256,progress.RecordedOutcomes,progress.ReconciledAbsences,outcomes.ToArray(),absences,plan.Preserved,"REMAINING_SELECTED_DATA_STEPS_PROCESSED","NOT_CONFIRMED","NOT_GRANTED");
    }finally{for(int i=added.Count-1;i>=0;i--)added[i].Dispose();for(int i=addedDirectories.Count-1;i>=0;i--)addedDirectories[i].Lease.Dispose();}
   });
   return result??throw new InvalidDataException("resume_data_missing_result");
  });
 /// <summary>
 /// Opens the fence recovery evidence from the request and runs the shared held-evidence flow.
 /// </summary>
 internal static T WithBatchEvidenceWindows<T>(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory,Func<NativeUninstallInventoryContext,UninstallCombinedInventory,byte[],BatchDataRemovalPlan,BatchRemovalRecoveryObservation,Action,T> consume){
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("batch_recovery_requires_native_windows");
  using var evidence=UninstallEvidenceLease.OpenFenceRecoveryWindows(requestPath,requestPin);return WithBatchHeldEvidenceWindows(evidence,requestPin,attemptPath,intentsPath,operationDirectory,consume);
 }
 internal static T WithRenewedBatchEvidenceWindows<T>(string request,string pin,string manifest,string manifestPin,Func<NativeUninstallInventoryContext,UninstallCombinedInventory,byte[],BatchDataRemovalPlan,BatchRemovalRecoveryObservation,Action,RenewedRecoveryPaths,T> consume){
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("renewed_batch_evidence_requires_native_windows");
  // The attempt, intent and data-directory paths come from the renewed evidence and are also
  // passed on to the consumer.
  using var evidence=UninstallEvidenceLease.OpenRenewedFenceRecoveryWindows(request,pin,manifest,manifestPin);var paths=evidence.RenewedPathsWindows();
  return WithBatchHeldEvidenceWindows(evidence,pin,paths.Attempt,paths.DataIntents,paths.DataDirectory,(context,approved,raw,batch,progress,current)=>consume(context,approved,raw,batch,progress,current,paths));
 }
 /// <summary>
 /// Holds the evidence, journals, plan, step directories and markers, checks them, reads the
 /// recorded plan and progress, and only then calls the consumer with a freshness callback that
 /// covers all of them.
 /// </summary>
 private static T WithBatchHeldEvidenceWindows<T>(UninstallEvidenceLease evidence,string requestPin,string attemptPath,string intentsPath,string operationDirectory,Func<NativeUninstallInventoryContext,UninstallCombinedInventory,byte[],BatchDataRemovalPlan,BatchRemovalRecoveryObservation,Action,T> consume)
 {
  var context=NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);var (raw,approved)=evidence.ApprovedInventoryWindows();
  var planPath=Path.Combine(operationDirectory,"batch.json");
  context.RequireIdentityInputPaths([attemptPath,intentsPath,planPath]);
  // The three inputs must be distinct paths under the catalog path comparer.
  if(new[]{attemptPath,intentsPath,planPath}.Distinct(InstallationProfileCatalogStore.Paths).Count()!=3)throw new InvalidDataException("batch_recovery_input_alias");
  foreach(var protectedPath in new[]{attemptPath,intentsPath,planPath})UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(protectedPath,approved.Identity.Controls.Namespaces.Select(static n=>n.Directory.Path));
  var fence=context.FenceBindingsWindows().Single(f=>f.Binding.Role=="INSTALLATION_UNINSTALL_FENCE");
  var binding=new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1",evidence.Request.InstallationId,evidence.Request.UninstallId,evidence.Request.CatalogSha256,requestPin,evidence.Request.Inventory.Sha256,fence.Sha256,evidence.Request.OwnerSid,evidence.Request.Members.Length);
  // The original list is every file in every session of every approved profile, sorted by ordinal
  // path, in the same order ReadRecordedBatchPlanCore compares against.
  var original=approved.Data.Profiles.SelectMany(static p=>p.Sessions).SelectMany(static s=>s.Files).OrderBy(static f=>f.Path,StringComparer.Ordinal).ToArray();
  var dirs=new List<(string Path,NativeDirectoryLease Lease)>();var held=new List<NativeInventoryFile>();
  // Protect leases a directory and checks its private ownership; Hold opens a file with a size
  // bound and checks its owner.
  void Protect(string path){dirs.Add((path,NativeDirectoryLease.AcquireWindows([path])));Ralbevia.Updates.WindowsPrivateDirectory.Validate(path,binding.OwnerSid);}void Hold(string path,long max){var file=NativeInventoryFile.OpenWindows(path,max,false);held.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,binding.OwnerSid);}
  // Current re-checks the context, every lease and held file, and re-reads both journals against
  // the binding and original list.
  void Current(){context.RequireCurrent();foreach(var lease in dirs){lease.Lease.RequireCurrentWindows();Ralbevia.Updates.WindowsPrivateDirectory.Validate(lease.Path,binding.OwnerSid);}foreach(var file in held){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,binding.OwnerSid);}UninstallCleanupAttemptJournal.ReadCore(attemptPath,binding);UninstallRemovalIntentJournal.ReadCore(intentsPath,binding,original);}
  try{
   Protect(operationDirectory);Protect(Path.GetDirectoryName(attemptPath)!);Protect(Path.GetDirectoryName(intentsPath)!);Hold(attemptPath,1048576L);Hold(intentsPath,4194304L);Hold(planPath,1048576L);Current();
   var intents=UninstallRemovalIntentJournal.ReadCore(intentsPath,binding,original);var plan=ReadRecordedBatchPlanCore(operationDirectory,binding,original,intents.PlanSha256);
   // The first inspection checks the layout before any step file is opened and held.
   InspectBatchRecoveryCore(operationDirectory,plan,Current);
   bool phaseExists=true;try{File.GetAttributes(Path.Combine(operationDirectory,"data-phase.json"));}catch(FileNotFoundException){phaseExists=false;}if(phaseExists)Hold(Path.Combine(operationDirectory,"data-phase.json"),1048576L);
   // Steps are held up to the first missing one; a missing parent directory throws. Three files
   // per step matches the largest step layout.
   for(int i=0;i<plan.Selected.Length;i++){var step=Path.Combine(operationDirectory,(i+1).ToString("D8",CultureInfo.InvariantCulture));try{File.GetAttributes(step);}catch(FileNotFoundException){break;}catch(DirectoryNotFoundException){throw new InvalidDataException("batch_recovery_parent_missing");}Protect(step);foreach(var file in Directory.EnumerateFiles(step).Take(3))Hold(file,1048576L);}
   // The second inspection, taken with every marker held, gives the progress handed to the
   // consumer.
   Current();var progress=InspectBatchRecoveryCore(operationDirectory,plan,Current);Current();
   var result=consume(context,approved,raw,plan,progress,Current);Current();return result;
  }
  finally{for(int i=held.Count-1;i>=0;i--)held[i].Dispose();for(int i=dirs.Count-1;i>=0;i--)dirs[i].Lease.Dispose();}
 }
 public static SingleDataRemovalReceipt ApplyWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string targetPath,string operationDirectory){
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("single_data_removal_requires_native_windows");
  // Runs the core in single mode; Single() throws unless exactly one removal receipt came back.
  InstallationProfileCatalogStore.PathValue(targetPath);return ApplyCoreWindows(requestPath,requestPin,attemptPath,intentsPath,targetPath,operationDirectory).Removed.Single();
 }
 public static BatchDataRemovalReceipt ApplyBatchWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string operationDirectory)=>ApplyCoreWindows(requestPath,requestPin,attemptPath,intentsPath,null,operationDirectory);
 /// <summary>
 /// A null targetPath selects batch mode with numbered step directories; otherwise the operation
 /// directory itself is the single step.
 /// </summary>
 private static BatchDataRemovalReceipt ApplyCoreWindows(string requestPath,string requestPin,string attemptPath,string intentsPath,string? targetPath,string operationDirectory)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("data_removal_requires_native_windows");
  using var evidence=UninstallEvidenceLease.OpenFenceRecoveryWindows(requestPath,requestPin);var context=NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);var (raw,approved)=evidence.ApprovedInventoryWindows();
  var batch=targetPath is null;
  var planPath=Path.Combine(operationDirectory,"batch.json");
  context.RequireIdentityInputPaths([attemptPath,intentsPath,planPath]);
  if(new[]{attemptPath,intentsPath,planPath}.Distinct(InstallationProfileCatalogStore.Paths).Count()!=3)throw new InvalidDataException("data_removal_input_alias");
  var roots=approved.Identity.Controls.Namespaces.Select(static n=>n.Directory.Path).ToArray();
  foreach(var protectedPath in new[]{attemptPath,intentsPath,planPath})UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(protectedPath,roots);
  // A batch needs an empty operation directory; a single removal refuses to start if armed.json or
  // outcome.json already exists there.
  using var parent=NativeDirectoryLease.AcquireWindows([operationDirectory]);Ralbevia.Updates.WindowsPrivateDirectory.Validate(operationDirectory,evidence.Request.OwnerSid);if(batch?Directory.EnumerateFileSystemEntries(operationDirectory).Take(1).Any():Path.Exists(Path.Combine(operationDirectory,"armed.json"))||Path.Exists(Path.Combine(operationDirectory,"outcome.json")))throw new InvalidDataException("data_removal_operation_already_started");
  using var attemptParent=NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(attemptPath)!]);
  using var intentsParent=NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(intentsPath)!]);
  using var attempt=NativeInventoryFile.OpenWindows(attemptPath,1048576L,false);
  using var intents=NativeInventoryFile.OpenWindows(intentsPath,4194304L,false);
  NativeRotationOriginInventory.CheckOwnerWindows(attempt,evidence.Request.OwnerSid);NativeRotationOriginInventory.CheckOwnerWindows(intents,evidence.Request.OwnerSid);
  var fence=context.FenceBindingsWindows().Single(f=>f.Binding.Role=="INSTALLATION_UNINSTALL_FENCE");
  var binding=new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1",evidence.Request.InstallationId,evidence.Request.UninstallId,evidence.Request.CatalogSha256,requestPin,evidence.Request.Inventory.Sha256,fence.Sha256,evidence.Request.OwnerSid,evidence.Request.Members.Length);
  UninstallCleanupAttemptJournal.ReadCore(attemptPath,binding);
  using var graph=NativeUninstallCurrentInventory.OpenWindows(context,approved,false,false);BatchDataRemovalReceipt? result=null;
  // Current holders and content statuses come from the native single-removal window over the
  // approved graph.
  graph.WithApprovedSingleDataRemovalWindows(raw,approved.OwnerSid,(dataCurrent,holders,content)=>{
   var observed=holders.OrderBy(static h=>h.Inventory.Observation.Path,StringComparer.Ordinal).ToArray();var files=observed.Select(static h=>h.Inventory.Observation).ToArray();
   // The intent journal is read against the files observed now, and supplies the plan pin used in
   // every descriptor.
   var intentReceipt=UninstallRemovalIntentJournal.ReadCore(intentsPath,binding,files);
   var eligible=content.Files.Where(static e=>Eligible(e.Status)).Select(static e=>e.File.Path).ToHashSet(InstallationProfileCatalogStore.Paths);
   // Batch mode selects every eligible holder; single mode selects holders whose path equals the
   // target.
   var selectedHolders=batch?observed.Where(h=>eligible.Contains(h.Inventory.Observation.Path)).ToArray():observed.Where(h=>InstallationProfileCatalogStore.Paths.Equals(h.Inventory.Observation.Path,targetPath)).ToArray();
   // Single mode needs exactly one match, and it must be eligible.
   if(!batch){if(selectedHolders.Length!=1||!eligible.Contains(selectedHolders[0].Inventory.Observation.Path))throw new InvalidDataException("single_removal_target_not_approved_or_content_preserved");}
   // Every observed file that is not selected is preserved; in single mode that is every other
   // file.
   var selectedPaths=selectedHolders.Select(static h=>h.Inventory.Observation.Path).ToHashSet(InstallationProfileCatalogStore.Paths);var preserved=files.Where(f=>!selectedPaths.Contains(f.Path)).ToArray();
   var outcomes=new List<SingleDataRemovalReceipt>();
   // C re-checks the parent leases and private directories, both journals, each step directory by
   // its index-based name, every held marker, and the data window.
   var evidenceFiles=new List<NativeInventoryFile>();var children=new List<NativeDirectoryLease>();void C(){parent.RequireCurrentWindows();attemptParent.RequireCurrentWindows();intentsParent.RequireCurrentWindows();Ralbevia.Updates.WindowsPrivateDirectory.Validate(operationDirectory,binding.OwnerSid);Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(attemptPath)!,binding.OwnerSid);Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(intentsPath)!,binding.OwnerSid);attempt.RequireCurrentWindows();intents.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(attempt,binding.OwnerSid);NativeRotationOriginInventory.CheckOwnerWindows(intents,binding.OwnerSid);for(int i=0;i<children.Count;i++){children[i].RequireCurrentWindows();Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.Combine(operationDirectory,(i+1).ToString("D8",CultureInfo.InvariantCulture)),binding.OwnerSid);}foreach(var file in evidenceFiles){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,binding.OwnerSid);}UninstallCleanupAttemptJournal.ReadCore(attemptPath,binding);UninstallRemovalIntentJournal.ReadCore(intentsPath,binding,files);dataCurrent();}
   void Protect(string path){var file=NativeInventoryFile.OpenWindows(path,1048576L,false);evidenceFiles.Add(file);NativeRotationOriginInventory.CheckOwnerWindows(file,binding.OwnerSid);file.RequireCurrentWindows();}
   try{
    C();
    // In batch mode the plan is written and held before any step, so a recovery can always find
    // batch.json first.
    if(batch){var plan=new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1",binding,intentReceipt.PlanSha256,selectedHolders.Select(static h=>h.Inventory.Observation).ToArray(),preserved);WriteBatchPlanCore(operationDirectory,plan,C);Protect(planPath);ReadBatchPlanCore(operationDirectory,plan);C();}
    for(int i=0;i<selectedHolders.Length;i++){
     var holder=selectedHolders[i];var step=operationDirectory;
     // Marker paths are checked against the identity inputs before the step directory is created
     // and leased.
     if(batch){C();step=Path.Combine(operationDirectory,(i+1).ToString("D8",CultureInfo.InvariantCulture));context.RequireIdentityInputPaths([Path.Combine(step,"armed.json"),Path.Combine(step,"outcome.json")]);CylaVan.Windows.UserPrivateDirectory.CreateWindows(step,true);children.Add(NativeDirectoryLease.AcquireWindows([step]));Ralbevia.Updates.WindowsPrivateDirectory.Validate(step,binding.OwnerSid);}else{context.RequireIdentityInputPaths([Path.Combine(step,"armed.json"),Path.Combine(step,"outcome.json")]);}
     var descriptor=new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1",binding,intentReceipt.PlanSha256,holder.Inventory.Observation);C();
     ArmCore(step,descriptor,C);Protect(Path.Combine(step,"armed.json"));ReadArmedCore(step,descriptor);C();
     // The native removal happens only after armed.json is written, held and re-read.
     var confirmed=holder.RemoveMatchedDataWindows(graph);C();
     ConfirmWindows(step,descriptor,confirmed,C);Protect(Path.Combine(step,"outcome.json"));C();
     outcomes.Add(new("cylavan.single-data-removal-receipt.v1",Pin(Encode(descriptor)),confirmed.File,"ONE_APPROVED_ORIGINAL_DATA_FILE_REMOVED","NOT_CONFIRMED","NOT_GRANTED"));
    }
    // Recovery inspection runs on the finished batch, and its progress is what data-phase.json
    // records.
    if(batch){var plan=new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1",binding,intentReceipt.PlanSha256,selectedHolders.Select(static h=>h.Inventory.Observation).ToArray(),preserved);var progress=InspectBatchRecoveryCore(operationDirectory,plan,C);EnsureDataPhaseWindows(operationDirectory,plan,progress,C);Protect(Path.Combine(operationDirectory,"data-phase.json"));C();}
    // Status: nothing selected gives the no-eligible status, nothing preserved gives the
    // all-removed status, otherwise the partial status. For example, a single removal out of three
    // files reports the partial status.
    C();result=new("cylavan.batch-data-removal-receipt.v1",intentReceipt.PlanSha256,outcomes.ToArray(),preserved,selectedHolders.Length==0?"NO_ELIGIBLE_DATA_FILES_PRESERVED":preserved.Length==0?"ALL_PLANNED_DATA_FILES_REMOVED_IN_LIVE_SESSION":"ELIGIBLE_DATA_FILES_REMOVED_UNPROVEN_FILES_PRESERVED","NOT_CONFIRMED","NOT_GRANTED");
   }
   finally{for(int i=evidenceFiles.Count-1;i>=0;i--)evidenceFiles[i].Dispose();for(int i=children.Count-1;i>=0;i--)children[i].Dispose();}
  });
  return result??throw new InvalidDataException("data_removal_missing_result");
 }
}
