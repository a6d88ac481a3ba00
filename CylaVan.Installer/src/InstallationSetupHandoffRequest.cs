
/*
 * Immutable records holding a setup handoff request, with one profile and journal path pair per
 * member, and the receipt linking a set attempt to per-member configuration receipts.
 */
namespace CylaVan.Installer;

public sealed record InstallationSetupHandoffMember(string ProfilePath, string NextJournalPath);

/// <summary>
/// Record equality compares the Handoffs array by reference, so two requests with equal elements in
/// separate arrays are not equal.
/// </summary>
public sealed record InstallationSetupHandoffRequest(
    string Protocol,
    InstallationSetupRequest Update,
    string ReceiptPath,
    InstallationSetupHandoffMember[] Handoffs);

public sealed record InstallationSetHandoffMember(string ProfilePath, string ConfigurationPath, ConfigurationHandoffReceipt Receipt);

public sealed record InstallationSetHandoffReceipt(
    string Protocol,
    string SetAttemptSha256,
    InstallationSetAttemptReceipt Attempt,
    InstallationSetHandoffMember[] Members,
    string Status,
    string InstallAuthorization);
