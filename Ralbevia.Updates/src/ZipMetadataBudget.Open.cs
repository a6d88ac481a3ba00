using System.Security.Cryptography;
namespace Ralbevia.Updates;

internal static partial class ZipMetadataBudget
{
    /// <summary>
    /// Same 1 GiB bound as a signed package's package_bytes.
    /// </summary>
    private const long SourceLimit = 1024L * 1024 * 1024;

    /// <summary>
    /// Copies the whole source once and checks the copy's metadata. ZipArchive reads only the
    /// frozen copy, so the bytes measured here, the bytes hashed by BindSignedPackageHash and the
    /// bytes decoded are the same, whatever happens to the source meanwhile.
    /// </summary>
    public static FrozenZip Open(Stream source, CancellationToken token)
    {
        Need(source.CanRead && source.CanSeek, "staging_zip_source");
        token.ThrowIfCancellationRequested();
        var length = source.Length;
        Need(length is >= 22 and <= SourceLimit, "staging_zip_source_size");
        var bytes = new byte[length];
        source.Position = 0;
        for (var offset = 0; offset < bytes.Length;)
        {
            token.ThrowIfCancellationRequested();
            var count = source.Read(bytes, offset, Math.Min(1 << 20, bytes.Length - offset));
            // A source that shrinks during the copy ends early.
            Need(count > 0, "staging_zip_source_size");
            offset += count;
        }
        Measure(bytes);
        return new FrozenZip(bytes);
    }

    /// <summary>
    /// ZipArchive reads the whole central directory into memory and every local header on entry
    /// open, so both are measured from the end record before it sees them. Split and zip64 marker
    /// values cannot fit these bounds and fail too.
    /// </summary>
    private static void Measure(ReadOnlySpan<byte> b)
    {
        // The end record is the last signature within its 22 bytes plus the longest comment, the
        // one ZipArchive finds, and its comment must end the file.
        var end = -1;
        for (var p = b.Length - 22; p >= Math.Max(0, b.Length - 22 - ushort.MaxValue) && end < 0; p--)
            if (U32(b, p) == 0x06054b50) end = p;
        Need(end >= 0 && end + 22 + U16(b, end + 20) == b.Length, "staging_zip_end");
        int entries = U16(b, end + 10);
        long size = U32(b, end + 12), start = U32(b, end + 16);
        Need(size <= CentralLimit, "staging_zip_central_budget");
        Need(start + size <= end, "staging_zip_central");
        var locals = new List<long>(entries);
        var at = start;
        for (var i = 0; i < entries; i++)
        {
            Need(at + 46 <= start + size && U32(b, (int)at) == 0x02014b50, "staging_zip_central");
            locals.Add(U32(b, (int)at + 42));
            at += 46 + U16(b, (int)at + 28) + U16(b, (int)at + 30) + U16(b, (int)at + 32);
        }
        Need(at == start + size, "staging_zip_central");
        long local = 0;
        foreach (var offset in locals)
        {
            Need(offset + 30 <= start && U32(b, (int)offset) == 0x04034b50, "staging_zip_local");
            var header = 30L + U16(b, (int)offset + 26) + U16(b, (int)offset + 28);
            Need(offset + header <= start, "staging_zip_local");
            local += header;
            Need(local <= LocalMetadataLimit, "staging_zip_local_budget");
        }
    }

    /// <summary>
    /// Read-only, seekable view of the frozen package bytes.
    /// </summary>
    internal sealed class FrozenZip : MemoryStream
    {
        private readonly byte[] bytes;

        internal FrozenZip(byte[] bytes) : base(bytes, false) => this.bytes = bytes;

        /// <summary>
        /// Refuses unless the frozen bytes are exactly the signed package.
        /// </summary>
        public void BindSignedPackageHash(string sha256, CancellationToken token)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            for (var offset = 0; offset < bytes.Length; offset += 1 << 20)
            {
                token.ThrowIfCancellationRequested();
                hash.AppendData(bytes, offset, Math.Min(1 << 20, bytes.Length - offset));
            }
            Need(Convert.ToHexStringLower(hash.GetHashAndReset()) == sha256, "staging_zip_signed_view");
        }
    }
}
