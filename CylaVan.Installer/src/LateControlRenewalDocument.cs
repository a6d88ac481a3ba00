using System.Security.Principal;
using CylaVan.Windows; using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;
// Detached continuation manifest for a control/package resume whose
// data/identity evidence already reached a terminal, with active-phase anchors.
internal sealed record LateControlRenewalAnchors(
    UninstallCleanupAttemptBinding Binding,
    string TrustManifestSha256,
    string RootBindingSha256,
    string ControlIntentsSha256,
    string ControlPlanSha256,
    string TerminalBatchSha256,
    string TerminalDataPhaseSha256,
    string TerminalIdentityPhaseSha256,
    string TerminalPackagePhaseSha256);
/// <summary>
/// The terminal phase digests let a late control or package resume prove which data and identity
/// terminals it continues from, and the expiry bounds the window in which the renewal is accepted.
/// </summary>
internal sealed record LateControlRenewalDocument(
    string Protocol,
    Guid RenewalId,
    SourceScope Scope,
    LateControlRenewalAnchors Anchors,
    RecoveryRenewalEvidencePins Evidence,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string Status);
