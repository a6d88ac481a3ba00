namespace CylaVan.Installer;

/// <summary> Binding of a control operation to its request, trust manifest,
/// intents and plan hashes, its control directory, and the key owner's
/// descriptor pin and status, followed by the removal, uninstall and capture
/// authorization records. </summary>
internal sealed record ControlOperationRootBinding(
    string Protocol,
    string RequestSha256,
    string TrustManifestSha256,
    string IntentsSha256,
    string PlanSha256,
    InventoryControlDirectoryIdentity Directory,
    string OwnerSid,
    string SecurityDescriptorSha256,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);
