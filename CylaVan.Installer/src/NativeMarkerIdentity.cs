using System.Buffers.Binary;

namespace CylaVan.Installer;

/// <summary>
/// A file's volume serial number and 128-bit file ID, as lowercase hex in the form inventory
/// records use. The default value names no file.
/// </summary>
internal readonly record struct NativeMarkerIdentity(string Volume, string FileId)
{
    internal static NativeMarkerIdentity From(ulong volume, ulong fileIdLow, ulong fileIdHigh)
    {
        // FILE_ID_128 is a byte array; its bytes are written in memory order.
        var id = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(id, fileIdLow);
        BinaryPrimitives.WriteUInt64LittleEndian(id.AsSpan(8), fileIdHigh);
        return new(volume.ToString("x16"), Convert.ToHexStringLower(id));
    }
}
