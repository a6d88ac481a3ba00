using System.Security.Cryptography;
using CylaVan.Installer;
using CylaVan.Windows;

/// <summary>
/// Holds every input one renewal check needs, so keys, profile, binding, both evidence sets and the
/// document come from a single fixed clock value.
/// </summary>
internal sealed record RecoveryRenewalFixture(
    ECDsa Release,
    ECDsa Issuer,
    CollectorProfile Profile,
    ProfileUpdateConfiguration Configuration,
    UninstallCleanupAttemptBinding Binding,
    RecoveryRenewalEvidence Original,
    RecoveryRenewalEvidence Renewed,
    RecoveryRenewalDocument Document,
    DateTimeOffset Now);
