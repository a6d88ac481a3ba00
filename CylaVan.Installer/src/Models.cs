/*
 * Immutable records that describe an installation-set attempt: a binding that fixes its
 * identifiers, catalog hash, owner and member profiles with their attempt journals, and a receipt
 * that pairs that binding with its hash, status and per-member progress.
 */
using System;
namespace CylaVan.Installer;
public sealed record InstallationMemberAttemptPointer(string ProfilePath, string AttemptJournal, string AttemptSha256);
public sealed record InstallationSetAttemptMember(RegisteredInstallationProfile Profile, InstallationAttemptBinding Attempt, string AttemptJournal, string AttemptSha256);
public sealed record InstallationSetAttemptBinding(string Protocol, Guid AttemptId, Guid InstallationId, string CatalogSha256, string VersionsRoot, string OwnerSid, RegisteredInstallationProfile[] CatalogProfiles, InstallationSetAttemptMember[] Members);
/// <summary>
/// Activation is nullable, so a member's progress can be recorded before or without an activation
/// receipt.
/// </summary>
public sealed record InstallationSetMemberProgress(int Ordinal, string State, ProfileActivationReceipt? Activation);
public sealed record InstallationSetAttemptReceipt(string Protocol, string BindingSha256, InstallationSetAttemptBinding Binding, string Status, InstallationSetMemberProgress[] Members, string InstallAuthorization);
