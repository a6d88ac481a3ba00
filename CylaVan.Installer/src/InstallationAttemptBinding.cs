/*
 * Immutable records for an installation attempt: the binding lists the update's source, policy,
 * package, version and trust identifiers, and the receipt pairs a binding with its hash, a status
 * and an authorization string.
 */
using Ralbevia.Foundation;

namespace CylaVan.Installer;

public sealed record InstallationAttemptBinding(string Protocol,Guid UpdateId,
    string ManifestSha256,string ReceiptSha256,SourceScope Scope,string PolicySha256,
    string FromPackageSha256,string FromVersion,string TargetPackageSha256,
    string TargetVersion,long Sequence,string Action,string Ring,
    string TrustedKeyId,string TrustedPublicKeySha256);
public sealed record InstallationAttemptReceipt(string Protocol,string BindingSha256,
    InstallationAttemptBinding Binding,string Status,string InstallAuthorization);
