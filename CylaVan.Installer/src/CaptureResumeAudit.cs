namespace CylaVan.Installer;

/// <summary>
/// One resume audit row: the completed pause it resumes from, the profile version current at the
/// time and the pause pin. CaptureStart stays "NONE"; the audit never starts capture itself.
/// </summary>
public sealed record CaptureResumeAudit(string Protocol, Guid ActionId, CompletedUpdatePause Pause, ProfileVersion Current,
    string PauseSha256, string Status, string CaptureStart);
