/*
 * Immutable records for an ordered package operation: numbered, kinded steps over inventory files,
 * plus protocol, digest and authorization strings.
 */
namespace CylaVan.Installer;

internal sealed record PackageOperationStep(int Sequence, string Kind, InventoryDataFile File);

internal sealed record PackageOperationPlan(string Protocol, string IntentsSha256,
    PackageOperationStep[] Steps, string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);
