/*
 * Parses JSON to a maximum depth of 32 and walks every element recursively. It rejects objects
 * that repeat a property name under ordinal comparison, and numbers that are not plain decimals.
 */
using System.Globalization;using System.Text.Json;
namespace Ralbevia.Foundation;
public static class ReviewJson
{
 public static void Validate(string json)
 {
  using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=32});Visit(document.RootElement);
 }
 static void Visit(JsonElement value)
 {
  if(value.ValueKind==JsonValueKind.Object){var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject()){if(!seen.Add(p.Name))throw new ContractException("duplicate_property");Visit(p.Value);}}
  else if(value.ValueKind==JsonValueKind.Array)foreach(var child in value.EnumerateArray())Visit(child);
  else if(value.ValueKind==JsonValueKind.Number){
   var raw=value.GetRawText();var dot=raw.IndexOf('.');
   // Exponent forms and more than 28 fraction digits are rejected, so 0.25 passes but 1.5E2
   // throws.
   if(raw.Contains('e',StringComparison.OrdinalIgnoreCase)||(dot>=0&&raw.Length-dot-1>28)||
      !decimal.TryParse(raw,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out _))
    throw new ContractException("unsupported_number");
  }
 }
}
