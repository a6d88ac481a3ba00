namespace CylaVan.Installer;

/// <summary>Complete recovered identity/package/publisher observation.</summary>
public sealed record RecoveredTrustInputsObservation(
    string Protocol,string RequestSha256,string ManifestSha256,int Dependencies,string Status,
    string SignatureClosure,string NativeGraphAdmission,string RemovalAuthorization,
    string UninstallCompletion,string CaptureAuthorization);
