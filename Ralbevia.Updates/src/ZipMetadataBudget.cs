/*
 * Holds size limits and little-endian field readers for ZIP metadata; Need turns a failed check
 * into an InvalidDataException carrying a code. Verify calls Open with default as the second
 * argument and disposes the result immediately, so only the checks matter.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
namespace Ralbevia.Updates;

internal static partial class ZipMetadataBudget
{
    private const int CentralLimit = 128 * 1024;
    private const int LocalMetadataLimit = 128 * 1024;

    private static void Need(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    private static ushort U16(ReadOnlySpan<byte> b, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(b[offset..]);

    private static uint U32(ReadOnlySpan<byte> b, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]);

    public static void Verify(Stream source)
    {
        using var frozen = Open(source, default);
    }
}
