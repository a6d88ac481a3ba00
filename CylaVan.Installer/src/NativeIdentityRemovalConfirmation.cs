namespace CylaVan.Installer;

/// <summary>
/// Proof that one identity step was removed through a snapshot: the snapshot first observed the
/// key or certificate, and the live machine state, which must equal its remaining set, no longer
/// holds it.
/// </summary>
internal sealed class NativeIdentityRemovalConfirmation
{
    private readonly NativeIdentitySnapshot? snapshot;
    private readonly IdentityOperationStep step;
    private readonly string intentsSha256;

    internal NativeIdentityRemovalConfirmation(NativeIdentitySnapshot? snapshot, IdentityOperationStep step, string intentsSha256)
    {
        this.snapshot = snapshot; this.step = step; this.intentsSha256 = intentsSha256;
    }

    internal void RequireWindows(IdentityOperationStep step, string intentsSha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_confirmation_requires_native_windows");
        if (snapshot is null || step != this.step || intentsSha256 != this.intentsSha256)
            throw new InvalidDataException("identity_confirmation_binding");
        snapshot.RequireCurrentWindows();
        bool removed = step.Kind == "CNG_KEY"
            ? snapshot.Keys.Any(k => k.Descriptor.Name == step.Name) && snapshot.RemainingKeys.All(k => k.Descriptor.Name != step.Name)
            : snapshot.Certificates.Any(c => c.Sha256 == step.Name) && snapshot.RemainingCertificates.All(c => c.Sha256 != step.Name);
        if (!removed) throw new InvalidDataException("identity_confirmation_present");
    }
}
