namespace CylaVan.Installer;

/// <summary>
/// The seven installation evidence locations a launched runtime component receives after
/// "--installation", in this order. Parsing checks only their form; admission is decided later by
/// the native launcher.
/// </summary>
public sealed record InstalledCollectorContext(string ProfilePath, string StatePath, string VersionsRoot, string PackagePath,
    string OwnerSid, string PublisherSha256, string ConfigurationPath)
{
    public string[] Arguments() => [ProfilePath, StatePath, VersionsRoot, PackagePath, OwnerSid, PublisherSha256, ConfigurationPath];

    public static InstalledCollectorContext Parse(string[] arguments)
    {
        // Exactly seven values; a missing configuration path or any extra argument is refused.
        if (arguments is not { Length: 7 }) throw new InvalidDataException("installed_context_arguments");
        var context = new InstalledCollectorContext(arguments[0], arguments[1], arguments[2], arguments[3], arguments[4], arguments[5], arguments[6]);
        context.Validate();
        return context;
    }

    /// <summary>
    /// Paths must already be fully qualified and normalized, the owner a SID string and the
    /// publisher pin 64 lowercase hex characters. No file is touched.
    /// </summary>
    public void Validate()
    {
        foreach (var path in new[] { ProfilePath, StatePath, VersionsRoot, PackagePath, ConfigurationPath })
            InstallationProfileCatalogStore.PathValue(path);
        InstallationProfileCatalogStore.Require(CngKeyOwnerAclModel.Sid(OwnerSid), "installed_context_owner");
        InstallationProfileCatalogStore.Require(PublisherSha256 is { Length: 64 } && PublisherSha256.All(char.IsAsciiHexDigitLower), "installed_context_publisher");
    }
}
