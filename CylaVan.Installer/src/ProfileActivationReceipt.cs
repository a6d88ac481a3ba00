namespace CylaVan.Installer;

/// <summary>Rollback pointer for exactly one update-bound profile activation.</summary>
public sealed record ProfileActivationReceipt(
    string Protocol,
    Guid UpdateId,
    string BindingSha256,
    ProfileVersion Previous,
    ProfileVersion Current,
    string Status);
