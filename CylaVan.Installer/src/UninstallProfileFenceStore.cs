/*
 * Creates per-profile uninstall barrier files and reports, on Windows, that the profile fences of
 * an uninstall request are held. EnsureCore checks the profile's policy path, then creates an
 * empty barrier file only when no entry of that name exists. ReconcileWindows opens a
 * fence-recovery evidence lease, ensures the fences, checks that the evidence is current, and
 * returns an observation whose authorization fields are all NOT_GRANTED.
 */
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

public sealed record UninstallProfileFenceObservation(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    int Profiles,
    string Status,
    string DataDeletionAuthorization,
    string IdentityRemovalAuthorization,
    string CaptureAuthorization);
public static class UninstallProfileFenceStore
{
    internal const int Maximum = 4096;
    internal static void EnsureCore(CollectorProfile profile)
    {
        InstallationProfileCatalogStore.PathValue(profile.PolicyPath);
        string path = UninstallBarrier.PathFor(profile);
        // Any matching entry, file or directory, skips creation. CreateNew still throws if the
        // file appears between the check and the create. Flush(true) writes the empty marker
        // through to disk.
        if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)!,
            Path.GetFileName(path), SearchOption.TopDirectoryOnly).Any())
        {
            using FileStream stream = new(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            stream.Flush(true);
        }
    }
    public static UninstallProfileFenceObservation ReconcileWindows(
        string documentPath, string documentSha256)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "uninstall_profile_fence_requires_native_windows");
        using var evidence = UninstallEvidenceLease.OpenFenceRecoveryWindows(
            documentPath, documentSha256);
        evidence.EnsureProfileFencesWindows();
        // The current-time check runs after the fences are ensured, using UTC.
        evidence.RequireCurrent(DateTimeOffset.UtcNow);
        return new UninstallProfileFenceObservation(
            "cylavan.uninstall-profile-fence-observation.v1",
            evidence.Request.InstallationId, evidence.Request.UninstallId,
            evidence.Request.Members.Length,
            "ALL_REGISTERED_PROFILE_STOP_TOKENS_HELD_LOCAL_CLEANUP_NOT_GRANTED",
            "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
    }
}
