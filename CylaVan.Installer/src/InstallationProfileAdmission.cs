/*
 * Gives runtime callers a shared catalog lease that admits one profile, with no active
 * installation attempt either before or after admission.
 */
using CollectorProfile=CylaVan.Windows.CollectorProfile;

namespace CylaVan.Installer;

public static class InstallationProfileAdmission
{
 public static IDisposable AcquireRuntimeWindows(string versionsRoot,string ownerSid,string profilePath)
 {
  InstallationCatalogLease catalog=InstallationCatalogLease.OpenWindows(versionsRoot,ownerSid,false);
  // Checking the clear state both before and after admission rejects an attempt registered during
  // it.
  try{InstallationActiveAttemptStore.RequireClearCore(versionsRoot);catalog.HoldProfile(profilePath);catalog.RequireCurrent();InstallationActiveAttemptStore.RequireClearCore(versionsRoot);return catalog;}
  catch{catalog.Dispose();throw;}
 }
}
