/*
 * Declares immutable record shapes for an enrollment origin: a journal holding request details,
 * phase and optional results; a remote result carrying certificate and signed policy; a
 * hash-and-status summary; and an observation tying that summary to a data file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// CsrPem and Result default to null, so a journal can be built without them.
/// </summary>
internal sealed record EnrollmentOriginJournal(
	string Protocol,
	Guid OperationId,
	string Directory,
	string OwnerSid,
	Guid TenantId,
	Guid ProjectId,
	string Origin,
	string IssuerPem,
	string KeyName,
	DateTimeOffset CreatedUtc,
	string Phase,
	string? CsrPem = null,
	EnrollmentOriginRemoteResult? Result = null);

internal sealed record EnrollmentOriginRemoteResult(
	SourceScope Scope,
	string CertificatePem,
	string KeyId,
	SignedPolicy Policy);

/// <summary>
/// Only CanonicalPlaintextSha256 among the hashes is non-nullable.
/// </summary>
internal sealed record EnrollmentOriginValue(
	SourceScope Scope,
	Guid OperationId,
	string Phase,
	string KeyName,
	string? SpkiSha256,
	string? SourceKeyId,
	string? CertificateSha256,
	string CanonicalPlaintextSha256,
	string Status);

internal sealed record EnrollmentOriginObservation(
	EnrollmentOriginValue Origin,
	InventoryDataFile File,
	string KeyObservation);
