/*
 * Reads and writes messages framed as a 4-byte unsigned length in BitConverter's machine byte
 * order, followed by that many UTF-8 JSON bytes, at most 64 KiB. Read returns null on a clean end
 * of stream. It rejects truncated frames, a zero or oversized length, invalid UTF-8, text that
 * CanonicalJson.Encode rejects, and non-object JSON. Write encodes canonically and flushes after
 * each frame.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class BrowserNativeFraming
{
    public const int MaximumBytes = 64 * 1024;

    public static async Task<JsonObject?> Read(Stream input, CancellationToken cancellation = default)
    {
        byte[] header = new byte[4];
        // Zero bytes means the stream ended between frames; one to three bytes is a truncated
        // header.
        int count = await input.ReadAtLeastAsync(header, 4, false, cancellation); if (count == 0) { return null; }
        if (count != 4) { throw new ContractException("native_truncated"); }
        uint size = BitConverter.ToUInt32(header);
        if (size is 0 or > MaximumBytes) { throw new ContractException("native_size"); }
        byte[] bytes = new byte[(int)size];
        count = await input.ReadAtLeastAsync(bytes, bytes.Length, false, cancellation);
        if (count != bytes.Length) { throw new ContractException("native_truncated"); }
        // Throws on malformed UTF-8 instead of substituting replacement characters.
        string text = new UTF8Encoding(false, true).GetString(bytes);
        // The result is discarded; only an exception it raises matters here.
        CanonicalJson.Encode(text);
        return JsonNode.Parse(text) as JsonObject ?? throw new ContractException("native_object_required");
    }

    public static async Task Write(Stream output, JsonObject message, CancellationToken cancellation = default)
    {
        byte[] bytes = CanonicalJson.Encode(message);
        if (bytes.Length > MaximumBytes) { throw new ContractException("native_size"); }
        await output.WriteAsync(BitConverter.GetBytes((uint)bytes.Length), cancellation);
        await output.WriteAsync(bytes, cancellation); await output.FlushAsync(cancellation);
    }
}
