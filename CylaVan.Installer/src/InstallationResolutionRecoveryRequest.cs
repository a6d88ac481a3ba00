/*
 * A request naming a setup handoff together with two hex hashes.
 */
using System.Security.Principal;

namespace CylaVan.Installer;

public sealed record InstallationResolutionRecoveryRequest(string Protocol,InstallationSetupHandoffRequest Handoff,string SetBindingSha256,string HandoffSha256);
