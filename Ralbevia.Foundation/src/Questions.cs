/*
 * Defines three records for questions. A definition holds a title, owner, UTC due time, priority,
 * block labels and evidence event ids. A decision holds an answer, reason, optional risk and a UTC
 * validity window. A change carries an operation id, expected version and action. Each Validate
 * method throws ContractException with a single code when any rule fails.
 */
using System.Collections.Immutable;using System.Text.RegularExpressions;
namespace Ralbevia.Foundation;
public sealed record QuestionDefinition(string Title,string Owner,DateTimeOffset DueAt,string Priority,ImmutableArray<string> Blocks,ImmutableArray<Guid> EvidenceEventIds)
{
 public void Validate()
 {
  if(!Text(Title,2000)||!Text(Owner,512)||DueAt==default(DateTimeOffset)||DueAt.Offset!=TimeSpan.Zero||
     Priority is not ("normal" or "high" or "critical")||Blocks.IsDefaultOrEmpty||Blocks.Length>50||
     Blocks.Any(b=>b==null||!Regex.IsMatch(b,"^[A-Za-z0-9][A-Za-z0-9._:/-]{0,127}$",RegexOptions.CultureInvariant))||
     Blocks.Distinct(StringComparer.Ordinal).Count()!=Blocks.Length||EvidenceEventIds.IsDefaultOrEmpty||
     EvidenceEventIds.Length>50||EvidenceEventIds.Any(id=>id==Guid.Empty)||EvidenceEventIds.Distinct().Count()!=EvidenceEventIds.Length)
   throw new ContractException("question_invalid");
 }
 /// <summary>
 /// Accepts non-blank text no longer than max that has no control characters except tab, newline
 /// and carriage return, so a 2001-character title fails with max 2000.
 /// </summary>
 internal static bool Text(string s,int max)=>!string.IsNullOrWhiteSpace(s)&&s.Length<=max&&!s.Any(c=>char.IsControl(c)&&c is not ('\t'or'\n'or'\r'));
}
public sealed record QuestionDecision(string Answer,string Reason,string Risk,DateTimeOffset ValidFrom,DateTimeOffset ValidUntil)
{
 /// <summary>
 /// Risk may be null unless assumption is true. The window must start before it ends and must still
 /// be open after now.
 /// </summary>
 public void Validate(bool assumption,DateTimeOffset now)
 {
  if(!QuestionDefinition.Text(Answer,8000)||!QuestionDefinition.Text(Reason,4000)||
     Risk!=null&&!QuestionDefinition.Text(Risk,4000)||assumption&&!QuestionDefinition.Text(Risk,4000)||
     ValidFrom==default||ValidFrom.Offset!=TimeSpan.Zero||ValidUntil.Offset!=TimeSpan.Zero||
     ValidFrom>=ValidUntil||ValidUntil<=now)throw new ContractException("question_decision_invalid");
 }
}
public sealed record QuestionChange(Guid OperationId,long ExpectedVersion,string Action,QuestionDefinition Definition=null,QuestionDecision Decision=null,string Reason=null);
