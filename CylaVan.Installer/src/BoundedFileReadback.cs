namespace CylaVan.Installer;

/// <summary>
/// Readback of a held metadata file against the exact bytes accepted earlier, for records larger
/// than the 4 KiB pause marker helper allows.
/// </summary>
internal static class BoundedFileReadback
{
    /// <summary>
    /// The caller's bound may be at most 16 MiB, and the expected bytes and the file must both fit
    /// in it. The whole file is reread from offset 0 and compared byte for byte.
    /// </summary>
    internal static void RequireHeld(FileStream file, byte[] expected, long maximum)
    {
        InstallationProfileCatalogStore.Require(file is not null && file.CanRead && file.CanSeek && !file.SafeFileHandle.IsClosed && !file.SafeFileHandle.IsInvalid, "bounded_readback_released");
        InstallationProfileCatalogStore.Require(maximum is > 0 and <= 16 * 1024 * 1024 && expected is { Length: > 0 } && expected.Length <= maximum && file!.Length == expected!.Length, "bounded_readback_bound");
        file.Position = 0;
        var actual = new byte[expected.Length];
        file.ReadExactly(actual);
        InstallationProfileCatalogStore.Require(actual.AsSpan().SequenceEqual(expected), "bounded_readback_changed");
    }
}
