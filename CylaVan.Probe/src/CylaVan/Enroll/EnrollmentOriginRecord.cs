/*
 * Immutable positional record holding one enrollment operation's ids, tenant and project binding,
 * issuer, key name, phase, optional CSR and result.
 */
namespace CylaVan.Enroll;

internal sealed record EnrollmentOriginRecord(
    string Protocol,
    System.Guid OperationId,
    string Directory,
    string OwnerSid,
    System.Guid TenantId,
    System.Guid ProjectId,
    string Origin,
    string IssuerPem,
    string KeyName,
    System.DateTimeOffset CreatedUtc,
    string Phase,
    string? CsrPem = null,
    EnrollmentOriginResult? Result = null);
