using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using Ralbevia.Foundation;
namespace Ralbevia.Documents; public sealed record ValidatedDocumentExtraction(string CanonicalJson,string Sha256,int SegmentCount,int Utf8TextBytes); public static class DocumentExtractionResult{
/// <summary>
/// Accepts only slash-separated relative paths of letters, digits, underscore, dot, slash and
/// hyphen; empty, "." and ".." segments are rejected, so "a//b", "/a" and "a/../b" fail.
/// </summary>
static bool Part(string value)=>Regex.IsMatch(value,"\\A[A-Za-z0-9_./\\-]+\\z")&&value.Split('/').All(x=>x is not ""&&x is not"."&&x is not"..");
static void Require(bool b){if(!b)throw new ContractException("document_result_invalid");}
/// <summary>
/// Key order is ignored but the set must match exactly; a missing, extra or duplicated key fails
/// the ordinal sequence comparison.
/// </summary>
static void Keys(JsonElement e,params string[] keys)=>Require(e.ValueKind==JsonValueKind.Object&&e.EnumerateObject().Select(x=>x.Name).Order(StringComparer.Ordinal).SequenceEqual(keys.Order(StringComparer.Ordinal)));
static string Text(JsonElement e,string name){var v=e.GetProperty(name);Require(v.ValueKind==JsonValueKind.String);return v.GetString()!;}}
