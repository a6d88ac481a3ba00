/*
 * Defines a document upload policy and a locator for a position inside a document; each checks its
 * own fields and throws ContractException with a rule-specific code on the first failed check.
 * Hash validates first, so an invalid policy never yields a hash, then serializes with
 * PolicyVerifier.JsonOptions and hashes canonical JSON. WorkerValue also validates against the
 * format before returning "Sheet!Cell" for xlsx or the number otherwise.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Ralbevia.Foundation;
namespace Ralbevia.Documents;
public sealed record DocumentSourcePolicy(
    SourceScope Scope,string Version,
    DateTimeOffset IssuedAt,DateTimeOffset ValidFrom,DateTimeOffset ValidUntil,DateTimeOffset LeaseUntil,
    Guid ActivationDecisionId,string NoticeSha256,string ConfigurationSha256,ImmutableArray<string> Formats,
    int MaxDocumentBytes,int MaxSelectedSegments,int MaxExtractedUtf8Bytes,int RawRetentionHours,int NormalizedRetentionDays,
    string Profile="ralbevia.document.upload.v1")
{
 public void Validate(){if(Scope is null)throw new ContractException("document_policy_scope");Scope.Validate();
 if(Profile!="ralbevia.document.upload.v1"||Version!="1.0.0"||ActivationDecisionId==Guid.Empty||!DocumentContract.IsHash(NoticeSha256)||!DocumentContract.IsHash(ConfigurationSha256))throw new ContractException("document_policy_identity");
 // Formats must be a non-empty, ordinal-distinct subset of docx, xlsx and pdf; a default
 // ImmutableArray counts as empty.
 if(Formats.IsDefaultOrEmpty||Formats.Length>3||Formats.Any(x=>x is not ("docx"or"xlsx"or"pdf"))||Formats.Distinct(StringComparer.Ordinal).Count()!=Formats.Length)throw new ContractException("document_policy_formats");
 // Every timestamp must carry a zero offset, and the lease must end after both issue and start, no
 // later than ValidUntil, and within 24 hours of issue.
 if((new DateTimeOffset[]{IssuedAt,ValidFrom,ValidUntil,LeaseUntil}).Any(x=>x.Offset!=TimeSpan.Zero)||IssuedAt>=ValidUntil||ValidFrom>=ValidUntil||LeaseUntil<=IssuedAt||LeaseUntil<=ValidFrom||LeaseUntil>ValidUntil||LeaseUntil-IssuedAt>TimeSpan.FromHours(24))throw new ContractException("document_policy_window");
 if(MaxDocumentBytes is < 1 or > 8388608||MaxSelectedSegments is < 1 or > 1000||MaxExtractedUtf8Bytes is < 1 or > 262144||RawRetentionHours is < 1 or > 24||NormalizedRetentionDays is < 1 or > 3650||RawRetentionHours>NormalizedRetentionDays*24)throw new ContractException("document_policy_limits");}
 public string Hash(){Validate();return CanonicalJson.Hash(JsonSerializer.SerializeToNode(this,PolicyVerifier.JsonOptions)!);}
}
public sealed record DocumentLocator(string Kind,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] int?Number=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string?Sheet=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string?Cell=null)
{
 public void Validate(string format)
 {
  if(format is"docx"or"pdf")
  {
   // Docx locators are paragraphs 1 to 20000 and pdf locators are pages 1 to 1000, with Sheet and
   // Cell left null.
   if(Kind!=(format=="docx"?"paragraph":"page")||Number is null or<1||Number> (format=="docx"?20000:1000)||Sheet is not null||Cell is not null)throw new ContractException("document_locator_invalid");
   return;
  }
  if(format=="xlsx"&&Kind=="cell"&&Number is null&&!string.IsNullOrWhiteSpace(Sheet)&&Sheet.Length<=31&&DocumentContract.Unicode(Sheet)&&!Sheet.Any(c=>char.IsControl(c)||"[]:*?/\\".Contains(c))&&!Sheet.StartsWith('\'')&&!Sheet.EndsWith('\'')&&Cell is not null&&System.Text.RegularExpressions.Regex.IsMatch(Cell,"^[A-Z]{1,3}[1-9][0-9]{0,6}\\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant))
  {
   // Leading letters are read as base 26 with A=1, so "AB" gives 1*26+2=28; i stops at the first
   // digit.
   int i=0,c=0;while(i<Cell.Length&&char.IsAsciiLetterUpper(Cell[i]))c=c*26+Cell[i++]-'A'+1;
   // The regex already excludes leading zeros and longer digit runs, so parsing succeeds and only
   // the inclusive upper bounds remain.
   if(c<=16384&&int.TryParse(Cell[i..],out int r)&&r<=1048576)return;
  }throw new ContractException("document_locator_invalid");
 }
 /// <summary>
 /// Validate rejects unknown formats and ensures Number is set for docx and pdf.
 /// </summary>
 public JsonNode WorkerValue(string format){Validate(format);return format=="xlsx"?JsonValue.Create(Sheet+"!"+Cell)!:JsonValue.Create(Number!.Value)!;}
}
