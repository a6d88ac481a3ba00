/*
 * Immutable record grouping a protocol string, setup update and binding hash.
 */
namespace CylaVan.Installer;
public sealed record InstallationActivationRecoveryRequest(string Protocol, InstallationSetupRequest Update, string SetBindingSha256);
