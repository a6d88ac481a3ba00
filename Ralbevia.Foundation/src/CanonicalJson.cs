using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// One byte form per JSON value, so hashes and signatures can be compared: UTF-8, no whitespace,
/// object members sorted by ordinal name, strings escaped only where JSON requires it, numbers in
/// their shortest form.
/// </summary>
public static class CanonicalJson
{
    // Strict parse: duplicate names, comments and trailing commas are refused with JsonException.
    private static readonly JsonDocumentOptions Strict = new() { AllowDuplicateProperties = false, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false };
    // Throws on lone surrogates instead of writing U+FFFD, so two strings never encode alike.
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static byte[] Encode(string json)
    {
        using var document = JsonDocument.Parse(json, Strict);
        return Encode(document.RootElement);
    }

    public static byte[] Encode(JsonNode? value)
    {
        if (value is null) return "null"u8.ToArray();
        using var document = JsonDocument.Parse(value.ToJsonString(), Strict);
        return Encode(document.RootElement);
    }

    public static string Hash(JsonNode? value) => Convert.ToHexStringLower(SHA256.HashData(Encode(value)));

    private static byte[] Encode(JsonElement element)
    {
        var text = new StringBuilder();
        // A lone surrogate, escaped or not, is refused like any other malformed JSON.
        try { Write(element, text); return Utf8.GetBytes(text.ToString()); }
        catch (Exception e) when (e is InvalidOperationException or EncoderFallbackException) { throw new JsonException("invalid_string", e); }
    }

    private static void Write(JsonElement element, StringBuilder text)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                text.Append('{');
                var first = true;
                foreach (var member in element.EnumerateObject().OrderBy(m => m.Name, StringComparer.Ordinal))
                {
                    if (!first) text.Append(',');
                    first = false;
                    WriteString(member.Name, text);
                    text.Append(':');
                    Write(member.Value, text);
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    if (index++ != 0) text.Append(',');
                    Write(item, text);
                }
                text.Append(']');
                break;
            case JsonValueKind.String: WriteString(element.GetString()!, text); break;
            case JsonValueKind.Number: WriteNumber(element, text); break;
            case JsonValueKind.True: text.Append("true"); break;
            case JsonValueKind.False: text.Append("false"); break;
            default: text.Append("null"); break;
        }
    }

    private static void WriteString(string value, StringBuilder text)
    {
        text.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                default:
                    if (c < 0x20) text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else text.Append(c);
                    break;
            }
        }
        text.Append('"');
    }

    private static void WriteNumber(JsonElement element, StringBuilder text)
    {
        // Integers that fit a long keep every digit, so large counters are not rounded through a
        // double; any other number is written as the shortest double that reads back the same,
        // e.g. 1.0 and 1e0 both become 1, and 1.5e-7 becomes 1.5e-7.
        if (element.TryGetInt64(out var whole)) { text.Append(whole.ToString(CultureInfo.InvariantCulture)); return; }
        var value = element.GetDouble();
        if (!double.IsFinite(value)) throw new JsonException("number_range");
        if (value == Math.Floor(value) && Math.Abs(value) < 1e21)
        {
            text.Append(new System.Numerics.BigInteger(value).ToString(CultureInfo.InvariantCulture));
            return;
        }
        var shortest = value.ToString("R", CultureInfo.InvariantCulture);
        var exponent = shortest.IndexOf('E');
        if (exponent < 0) { text.Append(shortest); return; }
        // "1.5E-07" is written "1.5e-7" and "1E+21" is written "1e+21".
        var power = int.Parse(shortest.AsSpan(exponent + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        text.Append(shortest, 0, exponent).Append('e').Append(power < 0 ? "-" : "+").Append(Math.Abs(power).ToString(CultureInfo.InvariantCulture));
    }
}
