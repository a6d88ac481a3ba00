/*
 * Immutable records for package publisher recovery: a witness per package, an internal plan that
 * groups witnesses with protocol, hash and authorization strings, and a public observation
 * summarizing a plan.
 */
using System.Buffers;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace CylaVan.Installer;

internal sealed record PackagePublisherWitness(string PackageSha256, string CopyRelativePath,
    InventoryDataFile Original, string PublisherSha256, string Status);

/// <summary>
/// Record equality compares the Witnesses array by reference, so two plans with identical witness
/// contents are still unequal.
/// </summary>
internal sealed record PackagePublisherRecoveryPlan(string Protocol, string IntentsSha256,
    string OperationPlanSha256, PackagePublisherWitness[] Witnesses, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

/// <summary>
/// Holds an integer count of publisher copies rather than witness records.
/// </summary>
public sealed record PackagePublisherRecoveryObservation(string Protocol, string PlanSha256,
    int PublisherCopies, string Status, string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);
