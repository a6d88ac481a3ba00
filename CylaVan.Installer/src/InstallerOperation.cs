/*
 * Records for a control recovery plan and the observation reported from it. The plan lists copies
 * of inventory control files, each with a relative path and purpose, alongside hashes and status
 * strings. The observation reduces a plan to its hash, counts of copies and verified profiles, and
 * the same status strings.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Microsoft.Data.Sqlite;
using CylaVan;

namespace CylaVan.Installer;

internal sealed record ControlRecoveryCopy(
    string RelativePath,
    InventoryControlFile Original,
    string Purpose);

internal sealed record ControlRecoveryPlan(
    string Protocol,
    string ControlIntentsSha256,
    string PackagePhaseSha256,
    ControlRecoveryCopy[] Copies,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

/// <summary>
/// TrustCapture defaults to null, and the JsonIgnore condition leaves the property out of
/// serialized JSON whenever it is null.
/// </summary>
public sealed record ControlRecoveryObservation(
    string Protocol,
    string PlanSha256,
    int Copies,
    int CandidateCopies,
    int DependencyCopies,
    int VerifiedCopiedProfiles,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ControlTrustCaptureObservation TrustCapture = null);
