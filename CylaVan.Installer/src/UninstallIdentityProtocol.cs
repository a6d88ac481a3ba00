/*
 * Declares immutable records for an uninstall identity inventory: a request naming a protocol, a
 * draft path and rosters, each with a Sha256 string, and an internal observation holding
 * installation and uninstall IDs, origins, control and package inventories, and two authorization
 * strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

public sealed record UninstallIdentityRosterInput(
	SourceScope Scope,
	string Path,
	string Sha256);

/// <summary>
/// Generated record equality compares the Rosters array by reference, so two requests with equal
/// roster elements in separate arrays are not equal.
/// </summary>
public sealed record UninstallIdentityInventoryRequest(
	string Protocol,
	string DraftPath,
	string DraftSha256,
	UninstallIdentityRosterInput[] Rosters);

internal sealed record UninstallIdentityInventoryObservation(
	string Protocol,
	Guid InstallationId,
	Guid UninstallId,
	string CatalogSha256,
	IdentityInventoryMetadata Inventory,
	RotationOriginObservation[] RotationOrigins,
	EnrollmentOriginBundleObservation[] EnrollmentOrigins,
	UninstallControlInventoryObservation Controls,
	UninstallPackageInventoryObservation Packages,
	string DataDeletionAuthorization,
	string CaptureAuthorization);
