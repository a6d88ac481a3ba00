/*
 * Immutable records make up an identity cleanup plan. Keys are identified by SPKI SHA-256 and
 * certificates by SHA-256, each with its member scopes, disposition and reason. The plan also
 * holds per-scope coverage observations and unresolved issues, plus its inputs, statements, status
 * and removal authorization.
 */
using Ralbevia.Foundation;

namespace CylaVan.Installer;

internal sealed record IdentityCleanupKey(
    string Name,
    string SpkiSha256,
    SourceScope[] Members,
    string Disposition,
    string Reason);

internal sealed record IdentityCleanupCertificate(
    string Sha256,
    SourceScope[] Members,
    string Disposition,
    string Reason);

internal sealed record IdentityCleanupCoverage(
    SourceScope Scope,
    string Kind,
    string Identity,
    string Observation);

internal sealed record IdentityCleanupIssue(
    string Kind,
    string Identity,
    SourceScope[] Members,
    string Reason);

/// <summary>
/// Record equality compares these array members by reference, so two plans holding equal contents
/// in separate arrays are not equal.
/// </summary>
internal sealed record IdentityCleanupPlan(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string CatalogSha256,
    string OwnerSid,
    UninstallIdentityInventoryRequest Inputs,
    SourceIdentityRoster[] Statements,
    IdentityCleanupKey[] Keys,
    IdentityCleanupCertificate[] Certificates,
    IdentityCleanupCoverage[] Coverage,
    IdentityCleanupIssue[] Unresolved,
    string Status,
    string RemovalAuthorization);
