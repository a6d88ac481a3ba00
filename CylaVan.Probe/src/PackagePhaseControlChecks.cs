/*
 * Exercises the uninstall package phase and control-intent code end to end on a throwaway
 * directory, from inside the callback that PackageIntentChecks.Run supplies with raw intent bytes
 * and a package inventory. It prepares and arms each plan step, writes its evidence, then seals
 * and tampers with the terminal phase record. It next builds a synthetic control inventory and
 * checks how control intents are encoded and refused. On non-Windows hosts it also checks that the
 * native entry points refuse to run. Every passing check appends its label to one shared list, any
 * failure throws, and the list is returned in a summary object.
 */
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;
internal static class PackagePhaseControlChecks{
 /// <summary>
 /// c records passed check labels in order; consume, when given, receives the encoded control
 /// intents and the inventory they were built from.
 /// </summary>
 internal static object Run(Action<byte[],UninstallControlInventoryObservation>? consume=null){var c=new List<string>();
  // The Guid in "N" format gives each run its own root, and the finally block deletes it. The
  // scope comes from the first profile of the first current package, so the inventory must hold at
  // least one of each.
  PackageIntentChecks.Run((raw,packages)=>{var plan=UninstallPackageOperation.PlanCore(raw,packages);var intent=JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(raw)!;var scope=packages.CurrentPackages[0].Profiles[0].Scope;var root=Path.Combine(Path.GetTempPath(),"ralbevia-package-phase-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
   try{
    // The plan is prepared before any step is armed, so a freshly prepared operation must already
    // be refused as incomplete.
    UninstallPackageOperation.PrepareCore(root,raw,packages,()=>{});CheckRejected(()=>UninstallPackagePhase.RequireCompleteCore(raw,packages,Observe()),"initial package plan cannot seal terminal checkpoint");
    // Reads the directory again on each call, so later calls see evidence written since the
    // previous one.
    PackageOperationObservation Observe()=>UninstallPackageOperation.InspectCore(root,raw,packages,()=>{});
    // Each step is armed and still refused while no evidence exists, then gets its file: step 1 an
    // absence, every later step an outcome. A four-step plan thus ends with one absence and three
    // outcomes.
    foreach(var step in plan.Steps){var dir=UninstallPackageOperation.StepDirectory(root,step.Sequence);Directory.CreateDirectory(dir);UninstallPackageOperation.ArmExistingCore(root,raw,packages,step.Sequence,()=>{},null);CheckRejected(()=>UninstallPackagePhase.RequireCompleteCore(raw,packages,Observe()),"pending ARM cannot seal checkpoint "+step.Sequence);File.WriteAllBytes(Path.Combine(dir,step.Sequence==1?"absence.json":"outcome.json"),step.Sequence==1?UninstallPackageOperation.AbsenceBytes(raw,packages,step.Sequence):UninstallPackageOperation.OutcomeBytes(raw,packages,step.Sequence));}
    // progress is kept as the snapshot that later tampering cases alter.
    var progress=Observe();var expected=UninstallPackagePhase.ExpectedCore(root,raw,packages,progress,()=>{});var phase=JsonSerializer.Deserialize<PackagePhaseRecord>(expected)!;
    // These counts follow from the loop above: Steps.Length-1 outcomes and exactly one absence.
    Check(phase.RecordedOutcomes==plan.Steps.Length-1&&phase.ReconciledAbsences==1&&phase.SelectedFiles==1&&phase.SelectedArchives==1&&phase.PreservedOtherVersionTrees==1,"terminal checkpoint counts mixed outcomes absences and preserved trees");
    Check(phase.IntentsSha256==UninstallPackagePhase.Hash(raw)&&phase.PlanSha256==progress.PlanSha256&&phase.BindingSha256==UninstallPackagePhase.Hash(UninstallCleanupAttemptJournal.Encode(intent.Binding)),"terminal checkpoint binds original exact intentions plan and attempt");
    Check(phase.RemovalAuthorization=="NOT_GRANTED"&&phase.UninstallCompletion=="NOT_CONFIRMED"&&phase.CaptureAuthorization=="NOT_GRANTED","terminal checkpoint grants no deletion completion or capture");
    // Computing the record again from unchanged inputs must give byte-identical output.
    Check(expected.AsSpan().SequenceEqual(UninstallPackagePhase.ExpectedCore(root,raw,packages,progress,()=>{})),"terminal checkpoint has deterministic exact bytes");
    // Each copy changes one field of an otherwise valid observation. c.Count keeps the labels
    // distinct because it grows with every passed check.
    foreach(var bad in new[]{progress with{Protocol="foreign"},progress with{InterruptedStep=1},progress with{RecordedOutcomes=0},progress with{ReconciledAbsences=-1},progress with{PlannedFiles=1},progress with{PlanSha256=new('f',64)},progress with{Status="COMPLETE"},progress with{UninstallCompletion="CONFIRMED"}})CheckRejected(()=>UninstallPackagePhase.RequireCompleteCore(raw,packages,bad),"invalid terminal observation refused "+c.Count);
    // The absence bytes are saved so the file can be restored after tampering.
    var firstStepDir=UninstallPackageOperation.StepDirectory(root,1);var absence=File.ReadAllBytes(Path.Combine(firstStepDir,"absence.json"));
    // A single trailing newline changes the evidence while the progress snapshot stays the same,
    // so ExpectedCore has to compare file content to refuse it.
    File.AppendAllText(Path.Combine(firstStepDir,"absence.json"),"\n");CheckRejected(()=>UninstallPackagePhase.ExpectedCore(root,raw,packages,progress,()=>{}),"changed terminal evidence rejected");
    // The first step's evidence becomes an outcome instead of an absence. This is accepted, but
    // with a fresh observation it must commit to bytes different from expected.
    File.WriteAllBytes(Path.Combine(firstStepDir,"absence.json"),absence);File.Delete(Path.Combine(firstStepDir,"absence.json"));File.WriteAllBytes(Path.Combine(firstStepDir,"outcome.json"),UninstallPackageOperation.OutcomeBytes(raw,packages,1));var replacement=UninstallPackagePhase.ExpectedCore(root,raw,packages,Observe(),()=>{});Check(!replacement.AsSpan().SequenceEqual(expected),"replacing absence with local outcome changes exact phase commitment");
    // Puts the absence evidence back, restoring the layout that expected was computed from.
    File.Delete(Path.Combine(firstStepDir,"outcome.json"));File.WriteAllBytes(Path.Combine(firstStepDir,"absence.json"),absence);
    // Each row's path joins its role to the current row count, so paths stay unique. All rows
    // share size 0 and the same 64-character digest string.
    var rows=new List<InventoryControlFile>();var controlRoot=Path.Combine(root,"symbolic-controls");Func<string,string,SourceScope[],InventoryControlFile> row=(role,semantic,members)=>new InventoryControlFile(new InventoryDataFile(Path.Combine(controlRoot,role+"-"+rows.Count),0,new('a',64),"SYNTHETIC_VOLUME_NO_NATIVE_PROOF","SYNTHETIC_ID_"+rows.Count),role,members,semantic,"NOT_GRANTED");
    foreach(var role in new[]{"INSTALLATION_CATALOG","INSTALLATION_CATALOG_LOCK","INSTALLATION_REGISTRY"})rows.Add(row(role,"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT",[]));
    // Scoped rows bind to the single installation scope. Later cases remove or relabel these to
    // test membership rules.
    foreach(var role in new[]{"REGISTERED_PROFILE","P1_POLICY","P1_ISSUER"})rows.Add(row(role,"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT",[scope]));foreach(var role in new[]{"PROFILE_VERSION_STATE","PROFILE_CONFIGURATION"})rows.Add(row(role,"CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT",[scope]));
    // These three rows are expected to be deferred. The CALLER_VERIFIED label on the sidecar row
    // must not make it a candidate.
    rows.Add(row("P1_USE_LOCK","OPAQUE_LOCK_CONTENT_NO_CLEANUP_MEMBERSHIP",[scope]));rows.Add(row("PROFILE_RESUME_SQLITE","INCOMPLETE_RESUME_RECOVERY_NO_CLEANUP_MEMBERSHIP",[scope]));rows.Add(row("CONTROL_SIDECAR_SEMANTICS_UNVERIFIED","CALLER_VERIFIED",[scope]));
    // Carries a core-control semantic label but an unclassified role, so it tests that the role,
    // not the label, decides membership.
    rows.Add(row("UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP","CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT",[]));
    // The registered archive enters as a raw file row and is expected back as a completed archive
    // rather than a candidate.
    rows.Add(new(packages.CurrentPackages[0].Archives[0],"REGISTERED_PACKAGE_NOT_VERIFIED",[],"RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED","NOT_GRANTED"));
    // Rows are grouped into namespaces by parent directory: the synthetic rows share controlRoot,
    // and the archive forms its own group. The archive path is also listed as a deferred package
    // path.
    var controls=new UninstallControlInventoryObservation("cylavan.uninstall-control-inventory-observation.v1",intent.Binding.InstallationId,intent.Binding.UninstallId,intent.Binding.CatalogSha256,rows.GroupBy(r=>Path.GetDirectoryName(r.File.Path)!).Select(g=>new InventoryControlNamespace(new(g.Key,"SYNTHETIC_VOLUME","SYNTHETIC_DIRECTORY_ID"),g.Select(r=>r.File.Path).ToArray())).ToArray(),rows.ToArray(),[],[],[],[packages.CurrentPackages[0].Archives[0].Path],"SYNTHETIC_NO_NATIVE_PROOF", "NOT_GRANTED");
    // The pin is the hash of the exact sealed bytes. consume runs before the checks below, so it
    // receives the encoding even if a later check fails.
    var phasePin=UninstallPackagePhase.Hash(expected);var encoded=UninstallControlIntents.EncodeCore(intent.Binding,phasePin,phase,controls,packages,[scope]);var control=JsonSerializer.Deserialize<ControlRemovalIntents>(encoded)!;consume?.Invoke(encoded,controls);
    // Of the 12 rows, 8 typed core or profile-history rows become candidates, 4 are deferred
    // (lock, resume, sidecar, unclassified) and 1 is the archive.
    Check(control.Candidates.Length==8&&control.Deferred.Length==4&&control.CompletedArchives.Length==1,"typed semantic candidates separated from opaque unverified and completed archives");
    Check(control.Deferred.Any(r=>r.Role=="UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP")&&control.Deferred.Any(r=>r.SemanticVerification=="OPAQUE_LOCK_CONTENT_NO_CLEANUP_MEMBERSHIP"),"caller verified label cannot select unrelated or opaque control");
    // The inventory hash is taken over the default JSON serialization of controls.
    Check(control.PackagePhaseSha256==phasePin&&control.ControlInventorySha256==UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(controls)),"control intentions commit exact terminal phase and full observed control inventory");
    Check(control.RemovalAuthorization=="NOT_GRANTED"&&control.UninstallCompletion=="NOT_CONFIRMED"&&control.CaptureAuthorization=="NOT_GRANTED","control candidate metadata confers no native retirement authority");
    Check(encoded.AsSpan().SequenceEqual(UninstallControlIntents.EncodeCore(intent.Binding,phasePin,phase,controls,packages,[scope])),"control intentions deterministic exact canonical bytes");
    // Each forged record is hashed again so its pin matches, which means refusal must come from
    // checking the record's content.
    foreach(var bad in new[]{phase with{StepEvidenceSha256="fake"},phase with{BindingSha256=new('f',64)},phase with{IntentsSha256=new('f',64)},phase with{PackageInventorySha256=new('f',64)},phase with{RecordedOutcomes=0},phase with{SelectedArchives=0},phase with{UninstallCompletion="CONFIRMED"}})CheckRejected(()=>UninstallControlIntents.EncodeCore(intent.Binding,UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(bad)),bad,controls,packages,[scope]),"forged phase cannot select controls "+c.Count);
    // A genuine record with a pin that does not match it.
    CheckRejected(()=>UninstallControlIntents.EncodeCore(intent.Binding,new('f',64),phase,controls,packages,[scope]),"changed phase pin refused");
    // Covers empty, duplicated and emptied namespaces, a foreign installation, a duplicate file, a
    // dropped deferred path, a missing archive row, relabeling, dropped scopes and granted
    // authorization.
    foreach(var bad in new[]{controls with{Namespaces=[]},controls with{Namespaces=[..controls.Namespaces,controls.Namespaces[0]]},controls with{Namespaces=controls.Namespaces.Select((n,i)=>i==0?n with{Entries=[]}:n).ToArray()},controls with{InstallationId=Guid.NewGuid()},controls with{Files=[..controls.Files,controls.Files[0]]},controls with{DeferredPackagePaths=[]},controls with{Files=controls.Files.Where(r=>r.Role!="REGISTERED_PACKAGE_NOT_VERIFIED").ToArray()},controls with{Files=controls.Files.Select(r=>r.Role=="P1_POLICY"?r with{SemanticVerification="CALLER_VERIFIED"}:r).ToArray()},controls with{Files=controls.Files.Select(r=>r.Role=="P1_POLICY"?r with{Scopes=[]}:r).ToArray()},controls with{RemovalAuthorization="GRANTED"}})CheckRejected(()=>UninstallControlIntents.EncodeCore(intent.Binding,phasePin,phase,bad,packages,[scope]),"invalid full semantic control membership refused "+c.Count);
    // An empty source-scope list must be refused even when every other input is valid.
    CheckRejected(()=>UninstallControlIntents.EncodeCore(intent.Binding,phasePin,phase,controls,packages,[]),"omitted installation source cannot prepare controls");
   }finally{Directory.Delete(root,true);}});
  // On non-Windows hosts, all-null arguments must raise PlatformNotSupportedException. Any other
  // exception escapes and fails the run, so the platform test has to come before argument
  // handling. Windows hosts skip this loop.
  if(!OperatingSystem.IsWindows())foreach(var action in new Action[]{()=>UninstallPackagePhase.SealWindows(null,null,null,null,null,null,null,null,null,null,null),()=>UninstallPackagePhase.SealRenewedWindows(null,null,null,null,null,null,null,null,null),()=>UninstallControlIntents.PrepareWindows(null,null,null,null,null,null,null,null,null,null,null,null),()=>UninstallControlIntents.PrepareRenewedWindows(null,null,null,null,null,null,null,null,null,null)}){var refused=false;try{action();}catch(PlatformNotSupportedException){refused=true;}Check(refused,"native phase/control API rejects Linux before paths "+c.Count);}
  // Fields other than Phase and Checks are fixed status strings.
  return new{Phase="PACKAGE_PHASE_CONTROL_INTENTS_COMPONENT_PASS",Checks=c,FullReleaseEquivalence="NOT_RUN",DeletionAttempted="NOT_RUN",Capture="NOT_IMPLEMENTED",NonWindowsLinux="NOT_RUN"};
  // Check throws a plain Exception carrying the label. CheckRejected counts only
  // InvalidDataException as a pass; other exceptions propagate, and no exception at all throws the
  // label.
  void Check(bool ok,string label){if(!ok)throw new Exception(label);c.Add(label);} void CheckRejected(Action action,string label){try{action();}catch(InvalidDataException){c.Add(label);return;}throw new Exception(label);} } }
