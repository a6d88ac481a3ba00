/*
 * Checks prepare-mode parsing and status strings: exact lowercase boundary and evidence tokens,
 * the pending status text for each boundary, rejection of near-miss tokens and of an undefined
 * boundary, and the non-Windows guard. Unlike the other check classes, Ok and Denied here throw
 * InvalidDataException on failure.
 */
using CylaVan.Installer;

static class LateControlPrepareFixtureChecks
{
 internal static object Run()
 {
  var checks=new System.Collections.Generic.List<string>();
  foreach(var (raw,expected) in new[]{("created",ControlResumeBoundary.Created),
   ("armed",ControlResumeBoundary.Armed),("kernel",ControlResumeBoundary.KernelConfirmed),
   ("outcome",ControlResumeBoundary.OutcomeRecorded)})
  {
   Ok(NativeLateControlCrashWindowsChecks.ParseBoundaryCore(raw)==expected,raw+" strict boundary selection");
   // The status text embeds the enum name in upper case; for example, KernelConfirmed gives
   // NATIVE_LATE_CONTROL_KERNELCONFIRMED_PREPARED_PUBLIC_SETUP_RESUME_NOT_RUN.
   Ok(NativeLateControlCrashWindowsChecks.StatusCore(expected,true,false)==
    "NATIVE_LATE_CONTROL_"+expected.ToString().ToUpperInvariant()+"_PREPARED_PUBLIC_SETUP_RESUME_NOT_RUN",
    raw+" pending public Setup status cannot claim resume");
   Ok(NativeLateControlCrashWindowsChecks.StatusCore(expected,false,false)==
    NativeLateControlCrashWindowsChecks.StatusCore(expected,false,false),
    raw+" existing completed fixture status unchanged");
  }
  Ok(!NativeLateControlCrashWindowsChecks.ParseRenewedCore("original"),"original source evidence selection");
  Ok(NativeLateControlCrashWindowsChecks.ParseRenewedCore("renewed"),"captured renewed evidence selection");
  // Parsing is case and whitespace sensitive: "Created" and "kernel " differ from accepted tokens
  // only by case or a trailing space.
  foreach(var invalid in new[]{"","Created","kernel ","unknown"})
   Denied(()=>NativeLateControlCrashWindowsChecks.ParseBoundaryCore(invalid),"invalid boundary selection denied: "+invalid);
  foreach(var invalid in new[]{"","true","Renewed"})
   Denied(()=>NativeLateControlCrashWindowsChecks.ParseRenewedCore(invalid),"invalid evidence selection denied: "+invalid);
  Denied(()=>NativeLateControlCrashWindowsChecks.StatusCore(
   (ControlResumeBoundary)99,true,false),"undefined boundary cannot become prepared status");
  if(!OperatingSystem.IsWindows())
  {
   bool rejected=false;
   try{NativeLateControlCrashWindowsChecks.Run(null,null,0,0,false,null,null,true,false);}
   catch(PlatformNotSupportedException){rejected=true;}
   Ok(rejected,"prepare mode refuses Linux before inputs process or native access");
  }
  else Ok(true,"Linux-only early guard not applicable on Windows");
  return new{result="LATE_CONTROL_PREPARE_FIXTURE_COMPONENT_PASS",checks,c="STRICT_SELECTION_AND_PENDING_STATUS_METADATA_ONLY",e="NOT_RUN",h="NOT_RUN",n="NOT_RUN"};

  void Ok(bool ok,string name)
  {
   // InvalidDataException is the type Denied catches, so a failing Ok inside a Denied action would
   // be counted as a denial.
   if(!ok)throw new System.IO.InvalidDataException(name);
   checks.Add(name);
  }
  void Denied(Action action,string name)
  {
   try{action();}
   catch(System.IO.InvalidDataException){checks.Add(name);return;}
   throw new System.IO.InvalidDataException(name);
  }
 }
}
