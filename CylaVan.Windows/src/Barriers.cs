using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>
/// An unresolved update intent beside the policy stops capture, upload and maintenance. The check
/// writes nothing and never parses a marker: any entry of that name blocks.
/// </summary>
public static class UpdateBarrier
{
    public static string PathFor(CollectorProfile profile) => profile.PolicyPath + ".update-pending";

    /// <summary>An uninstall stop token blocks too, and wins over a pending update.</summary>
    public static void RequireClear(CollectorProfile profile)
    {
        RequireAbsent(profile.PolicyPath, UninstallBarrier.PathFor(profile), "uninstall_pending", "update_barrier_unavailable");
        RequireAbsent(profile.PolicyPath, PathFor(profile), "update_pending", "update_barrier_unavailable");
    }

    /// <summary>Throws presentCode for any entry at path, unavailableCode when that cannot be known.</summary>
    public static void RequireAbsent(string policyPath, string path, string presentCode, string unavailableCode)
    {
        // A relative policy path depends on the working directory, so its markers have no fixed
        // location.
        if (!Path.IsPathFullyQualified(policyPath)) throw new ContractException(unavailableCode);
        bool present;
        try
        {
            // Listing the parent by the marker's name sees a directory or a dangling link as well,
            // where File.Exists would miss both.
            present = Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)!, Path.GetFileName(path),
                SearchOption.TopDirectoryOnly).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable parent leaves the marker unknown, which must not read as clear.
            throw new ContractException(unavailableCode);
        }
        if (present) throw new ContractException(presentCode);
    }
}

/// <summary>After an update, capture stays paused until a separate explicit resume has finished.</summary>
public static class UpdateCapturePause
{
    public static string PathFor(CollectorProfile profile) => profile.PolicyPath + ".update-paused";
    public static string PendingResumePathFor(CollectorProfile profile) => profile.PolicyPath + ".update-resume-pending";

    /// <summary>
    /// The resume guard is checked first: a resume removes the pause marker while its guard is still
    /// in place.
    /// </summary>
    public static void RequireClear(CollectorProfile profile)
    {
        UpdateBarrier.RequireAbsent(profile.PolicyPath, PendingResumePathFor(profile), "update_capture_resume_pending", "update_capture_resume_unavailable");
        UpdateBarrier.RequireAbsent(profile.PolicyPath, PathFor(profile), "update_capture_paused", "update_capture_pause_unavailable");
    }
}

/// <summary>The zero-byte stop token an uninstall leaves beside each registered profile's policy.</summary>
public static class UninstallBarrier
{
    public static string PathFor(CollectorProfile profile) => profile.PolicyPath + ".uninstall-pending";

    public static void RequireClear(CollectorProfile profile) =>
        UpdateBarrier.RequireAbsent(profile.PolicyPath, PathFor(profile), "uninstall_pending", "uninstall_barrier_unavailable");
}

/// <summary>Startup gate of the uploader and Enroll maintenance: no uninstall, update or unfinished key rotation.</summary>
public static class RotationBarrier
{
    /// <summary>The protected journal of Enroll's key rotation; it exists only while a rotation is unfinished.</summary>
    public static string PathFor(CollectorProfile profile) => profile.PolicyPath + ".rotation-pending";

    public static void RequireClear(CollectorProfile profile)
    {
        UpdateBarrier.RequireClear(profile);
        UpdateBarrier.RequireAbsent(profile.PolicyPath, PathFor(profile), "rotation_pending", "rotation_barrier_unavailable");
    }
}
