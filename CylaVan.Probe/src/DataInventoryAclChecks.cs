/*
 * Tests the directory ACL verifier (WindowsPrivateDirectory.VerifyRuleContract) and the file ACL
 * verifier (InstallationUninstallDataInventory.RequireFileAcl) using rule sets built from
 * UserPrivateDirectory.RulesFor. Run first builds directory rules from the producer plan. It then
 * builds file rules by marking each one inherited with zero inheritance and propagation flags.
 * Next it passes many variants through State helpers, which either expect success or expect
 * InvalidDataException. systemDirs is only filled near the end, so WellKnown and WellKnown2 must
 * not run before that assignment.
 */
using CylaVan.Installer;using Ralbevia.Updates;using CylaVan.Windows;
internal static class DataInventoryAclChecks{
 /// <summary>
 /// Holds the shared lists that the variant methods read. checks must be set at construction, and
 /// dirs and files must be assigned before any variant runs.
 /// </summary>
 sealed class State{public List<string> checks;public StorageAclRule[] dirs,files,systemDirs;
  internal void pass(Action action,string label){action();checks.Add(label);}
  /// <summary>
  /// Only InvalidDataException counts as a correct rejection. Any other exception passes through,
  /// and returning normally throws with the label.
  /// </summary>
  internal void reject(Action action,string label){try{action();}catch(InvalidDataException){checks.Add(label);return;}throw new Exception(label);}
  /// <summary>
  /// Directory's arguments are, in order, rules, protection, canonical, actual owner and current
  /// identity.
  /// </summary>
  internal void Dirs()=>DataInventoryAclChecks.Directory(dirs,true,true,"S-1-5-21-101-102-103-1001","S-1-5-21-101-102-103-1001");
  internal void Files()=>DataInventoryAclChecks.File(files,true,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Makes every file rule explicit instead of inherited.
  /// </summary>
  internal void Explicit()=>DataInventoryAclChecks.File(files.Select(r=>r with{Inherited=false}).ToArray(),true,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Keeps only the first file rule, made explicit.
  /// </summary>
  internal void Legacy()=>DataInventoryAclChecks.File([files[0] with{Inherited=false}],true,"S-1-5-21-101-102-103-1001");
  internal void OwnerOnly()=>DataInventoryAclChecks.File(files.Take(2).ToArray(),true,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Tests a directory plan reduced to its first rule.
  /// </summary>
  internal void Owner()=>DataInventoryAclChecks.Directory([dirs[0]],true,true,"S-1-5-21-101-102-103-1001","S-1-5-21-101-102-103-1001");
  internal void Legacy2()=>DataInventoryAclChecks.Directory(dirs,false,true,"S-1-5-21-101-102-103-1001","S-1-5-21-101-102-103-1001");
  internal void Noncanonical()=>DataInventoryAclChecks.Directory(dirs,true,false,"S-1-5-21-101-102-103-1001","S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Foreign changes the actual owner SID, while Installed below changes the current identity. Each
  /// must be rejected.
  /// </summary>
  internal void Foreign()=>DataInventoryAclChecks.Directory(dirs,true,true,"S-1-5-21-9","S-1-5-21-101-102-103-1001");
  internal void Installed()=>DataInventoryAclChecks.Directory(dirs,true,true,"S-1-5-21-101-102-103-1001","S-1-5-21-9");
  /// <summary>
  /// Marks every directory rule inherited, which the strict directory verifier must reject.
  /// </summary>
  internal void NonInherited()=>DataInventoryAclChecks.Directory(dirs.Select(r=>r with{Inherited=true}).ToArray(),true,true,"S-1-5-21-101-102-103-1001","S-1-5-21-101-102-103-1001");
  internal void ForeignFile()=>DataInventoryAclChecks.File(files,true,"S-1-5-21-9");
  internal void NonCanonical()=>DataInventoryAclChecks.File(files,false,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Skip(1) removes the first rule, which the label treats as the owner's.
  /// </summary>
  internal void NoOwner()=>DataInventoryAclChecks.File(files.Skip(1).ToArray(),true,"S-1-5-21-101-102-103-1001");
  internal void Duplicate()=>DataInventoryAclChecks.File([files[0],files[0]],true,"S-1-5-21-101-102-103-1001");
  internal void Everyone()=>DataInventoryAclChecks.File([files[0],files[1] with{Sid="S-1-1-0"}],true,"S-1-5-21-101-102-103-1001");
  internal void OwnerForeign()=>DataInventoryAclChecks.File([files[0],files[1] with{Sid="S-1-5-21-9"}],true,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Appending a copy of the first rule makes the list one entry longer than the accepted set, and
  /// it is expected to be rejected as oversized.
  /// </summary>
  internal void Many()=>DataInventoryAclChecks.File(files.Append(files[0]).ToArray(),true,"S-1-5-21-101-102-103-1001");
  /// <summary>
  /// Uses the same well-known SID as expected owner, current identity and actual owner, so the plan
  /// must not list that principal twice.
  /// </summary>
  internal void WellKnown()=>WindowsPrivateDirectory.VerifyRuleContract("S-1-5-18","S-1-5-18","S-1-5-18",true,true,systemDirs);
  /// <summary>
  /// Turns the well-known directory plan into file form (inherited, no inheritance flags) before
  /// checking it.
  /// </summary>
  internal void WellKnown2()=>InstallationUninstallDataInventory.RequireFileAcl("S-1-5-18","S-1-5-18",true,systemDirs.Select(r=>r with{Inherited=true,Inheritance=0}).ToArray());
 }
 internal static object Run(){
  var state=new State{checks=[]};
  // Copies each planned rule into a StorageAclRule record so that variants can be made with `with`
  // expressions.
  state.dirs=[..UserPrivateDirectory.RulesFor("S-1-5-21-101-102-103-1001").Select(r=>new StorageAclRule(r.Sid,r.Rights,r.Allow,r.Inherited,r.Inheritance,r.Propagation))];
  // File rules keep the same principals and rights as the directory rules but are inherited and
  // carry no inheritance or propagation flags.
  state.files=[..state.dirs.Select(r=>r with{Inherited=true,Inheritance=0,Propagation=0})];
  state.pass(state.Dirs,"source and session consumer accepts actual common producer directory plan");
  state.pass(state.Files,"queue and DPAPI file consumer accepts closed inherited owner SYSTEM Administrators DACL shape");
  state.pass(state.Explicit,"closed explicit file ACEs also accepted");
  state.pass(state.Legacy,"legacy explicit owner-only file remains private");
  state.pass(state.OwnerOnly,"closed owner and SYSTEM file DACL accepted");
  state.reject(state.Owner,"legacy owner-only session directory rejected by strict common consumer");
  state.reject(state.Legacy2,"unprotected source directory rejected");state.reject(state.Noncanonical,"noncanonical directory rejected");
  state.reject(state.Foreign,"foreign directory owner rejected");state.reject(state.Installed,"foreign current Windows identity rejected");
  state.reject(state.NonInherited,"inherited session directory ACEs rejected");state.reject(state.ForeignFile,"foreign file owner rejected");
  state.reject(state.NonCanonical,"noncanonical file DACL rejected");
  state.reject(()=>DataInventoryAclChecks.File([],true,"S-1-5-21-101-102-103-1001"),"empty file DACL rejected");
  state.reject(state.NoOwner,"file DACL without owner rejected");state.reject(state.Duplicate,"duplicate file principal rejected");
  state.reject(state.Everyone,"Everyone file ACE rejected");state.reject(state.OwnerForeign,"foreign user file ACE rejected");
  state.reject(state.Many,"oversized file DACL rejected");
  // Each mutation replaces only the first file rule and keeps the rest. The changes are deny
  // instead of allow, rights 0x00000001, rights 0x11F01FF, inheritance 1 and propagation 1, and
  // each one alone must be rejected.
  foreach(var r in new[]{state.files[0] with{Allow=false},state.files[0] with{Rights=0x00000001},state.files[0] with{Rights=0x11F01FF},state.files[0] with{Inheritance=1},state.files[0] with{Propagation=1}})state.reject(()=>DataInventoryAclChecks.File(state.files.Skip(1).Prepend(r).ToArray(),true,"S-1-5-21-101-102-103-1001"),"deny weak excess-rights or inheritable file rule rejected");
  // Filled only after all per-user checks, because only the two well-known methods below read it.
  state.systemDirs=[..UserPrivateDirectory.RulesFor("S-1-5-18").Select(r=>new StorageAclRule(r.Sid,r.Rights,r.Allow,r.Inherited,r.Inheritance,r.Propagation))];
  state.pass(state.WellKnown,"well-known owner directory plan has no duplicate principals");
  state.pass(state.WellKnown2,"well-known owner file DACL accepted without duplicate principals");
  return new{Status="UNINSTALL_DATA_ACL_ALIGNMENT_COMPONENT_PASS",Module=state.checks,
    Runtime="PORTABLE_PRODUCER_PLAN_AND_ACTUAL_SCANNER_RULE_CONTRACT",ValidationAuthority="NOT_RUN",
    NativeWindows="NOT_RUN",RemovalAuthority="NOT_GRANTED",ExecutableProof="NOT_RUN",KnownUserAuthority="NOT_ENABLED"};
 }
 /// <summary>
 /// The expected owner is fixed. Both actual and current default to that same SID, so callers
 /// override one of them to test a mismatch.
 /// </summary>
 internal static void Directory(StorageAclRule[] rules,bool protection=true,bool canonical=true,string actual="S-1-5-21-101-102-103-1001",string current="S-1-5-21-101-102-103-1001")=>WindowsPrivateDirectory.VerifyRuleContract("S-1-5-21-101-102-103-1001",current,actual,protection,canonical,rules);
 /// <summary>
 /// The expected owner is fixed, and the actual owner defaults to the same SID.
 /// </summary>
 internal static void File(StorageAclRule[] rules,bool canonical=true,string actual="S-1-5-21-101-102-103-1001")=>InstallationUninstallDataInventory.RequireFileAcl("S-1-5-21-101-102-103-1001",actual,canonical,rules);
}
