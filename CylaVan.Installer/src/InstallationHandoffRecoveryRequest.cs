/*
 * Carries a protocol, a setup handoff and a binding hash together.
 */
namespace CylaVan.Installer;
public sealed record InstallationHandoffRecoveryRequest(
 string Protocol,InstallationSetupHandoffRequest Handoff,string SetBindingSha256);
