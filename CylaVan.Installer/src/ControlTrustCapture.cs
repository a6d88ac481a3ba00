/*
 * Declares three immutable positional records: a per-file copy entry, a plan that bundles those
 * entries with protocol, request and status strings, and an observation that reports dependency
 * counts instead of entries.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;
internal sealed record ControlTrustCopy(string RelativePath, InventoryDataFile Original, string Kind, SourceScope[] Scopes, string? RemovalAuthorization);
internal sealed record ControlTrustCapturePlan(string Protocol,string RequestSha256,string ControlRecoveryPlanSha256,ControlTrustCopy[] Copies,string Status,string? RemovalAuthorization,string? UninstallCompletion,string? CaptureAuthorization);
/// <summary>
/// Only this record is public, so it is the one shape of capture state visible outside the
/// assembly.
/// </summary>
public sealed record ControlTrustCaptureObservation(string Protocol,string ManifestSha256,string RequestSha256,int Dependencies,int RenewalDependencies,string Status,string? RemovalAuthorization,string? UninstallCompletion,string? CaptureAuthorization);
