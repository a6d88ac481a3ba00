using System.Text;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// The canonical form (members ordered by name) as text, for callers that keep or hash a string.
/// </summary>
public static class OrderedCanonicalJson
{
    public static string Encode(JsonNode? value) => Encoding.UTF8.GetString(CanonicalJson.Encode(value));
}
