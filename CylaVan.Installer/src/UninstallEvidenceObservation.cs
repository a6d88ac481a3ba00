using System;

namespace CylaVan.Installer;

/// <summary>
/// One authenticated exact-once operator approval envelope, supplied only after the approver inspected this redacted
/// identity/ binding. The human-readable text is separate and cannot be minted by an agent.
/// </summary>
public sealed record UninstallEvidenceObservation(
    string Protocol, Guid InstallationId, Guid UninstallId, int Profiles, string Status,
    string DataDeletionAuthorization, string IdentityRemovalAuthorization, string CaptureAuthorization);
