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
static string Text(JsonElement e,string name){var v=e.GetProperty(name);Require(v.ValueKind==JsonValueKind.String);return v.GetString()!;}
/// <summary>
/// Checks a worker's extraction against what it answers: the same content, format, request and
/// processing configuration, then one segment {locator, part, text} per selected locator in
/// selection order, within the policy's text budget. Returns the canonical JSON and its SHA-256.
/// </summary>
public static ValidatedDocumentExtraction Validate(string json,DocumentProvenance provenance,DocumentSourcePolicy policy,DocumentProcessingProfile processing)
{
 policy.Validate();
 Require(provenance.Scope==policy.Scope&&provenance.PolicySha256==policy.Hash()&&
  provenance.ConfigurationSha256==processing.Hash()&&policy.Formats.Contains(provenance.Format,StringComparer.Ordinal)&&!provenance.Selection.IsDefaultOrEmpty);
 // The strict canonical encoding refuses duplicate keys and lone surrogates before any field is read.
 byte[] canonical;
 try{canonical=CanonicalJson.Encode(json);}catch(JsonException){throw new ContractException("document_result_invalid");}
 using var document=JsonDocument.Parse(canonical);
 var root=document.RootElement;
 Keys(root,"protocol","content_sha256","format","request_sha256","configuration_sha256","segments");
 Require(Text(root,"protocol")=="ralbevia.document.extraction.v1"&&Text(root,"content_sha256")==provenance.ContentSha256&&Text(root,"format")==provenance.Format&&
  Text(root,"request_sha256")==provenance.RequestSha256&&Text(root,"configuration_sha256")==provenance.ConfigurationSha256);
 var segments=root.GetProperty("segments");
 Require(segments.ValueKind==JsonValueKind.Array&&segments.GetArrayLength()==provenance.Selection.Length&&segments.GetArrayLength()<=policy.MaxSelectedSegments);
 int count=0,bytes=0;
 foreach(var segment in segments.EnumerateArray())
 {
  Keys(segment,"locator","part","text");
  // Locators are compared in canonical form, so 3 and "Sheet1!A1" must be echoed as the worker
  // received them.
  var expected=CanonicalJson.Encode(provenance.Selection[count++].WorkerValue(provenance.Format));
  Require(CanonicalJson.Encode(System.Text.Json.Nodes.JsonNode.Parse(segment.GetProperty("locator").GetRawText())).AsSpan().SequenceEqual(expected)&&Part(Text(segment,"part")));
  bytes=checked(bytes+System.Text.Encoding.UTF8.GetByteCount(Text(segment,"text")));
 }
 Require(bytes<=policy.MaxExtractedUtf8Bytes);
 return new(System.Text.Encoding.UTF8.GetString(canonical),Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(canonical)),count,bytes);
}
}
