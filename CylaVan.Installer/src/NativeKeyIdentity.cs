namespace CylaVan.Installer;

/// <summary>
/// The CNG key name entry as enumerated: name, algorithm, flags and legacy key spec.
/// </summary>
internal sealed record NativeKeyDescriptor(string Name, string Algorithm, uint Flags, uint LegacySpec);

/// <summary>
/// What was observed for one persisted key. The optional values stay null for keys that were not
/// opened, such as keys of another algorithm; State says which case applies.
/// </summary>
internal sealed record NativeKeyIdentity(
    NativeKeyDescriptor Descriptor,
    string? UniqueName,
    string? SpkiSha256,
    int? Usage,
    int? ExportPolicy,
    string State,
    CngKeyOwnerAclObservation? OwnerAcl);
