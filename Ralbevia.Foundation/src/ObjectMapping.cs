/*
 * Builds the records for proposing, deciding and recording an object-mapping change, and plans how
 * ID groups are regrouped. A decision checks its own fields. Plan checks the selection against the
 * current groups, then either merges them or splits one. The output is sorted by each GUID's
 * 32-digit hex text, so equal inputs give identical arrays.
 */
#nullable enable
using System;using System.Collections.Generic;using System.Linq;
namespace Ralbevia.Foundation;
public sealed record ObjectMappingProposal(Guid ProposalId,long BaseRevision,string Action,Guid[] SelectedIds,Guid[][] Partitions,Guid[] EvidenceEventIds,string Reason,string Author,DateTimeOffset CreatedAt);
public sealed record ObjectMappingDecision(Guid OperationId,long ExpectedRevision,string Decision,string Reason){
 /// <summary>
 /// A reason that is blank or longer than 2000 characters is rejected.
 /// </summary>
 public void Validate(){if(OperationId==Guid.Empty||ExpectedRevision<0||Decision is not("approve"or"reject")||string.IsNullOrWhiteSpace(Reason)||Reason.Length>2000)throw new ContractException("object_mapping_invalid");}
}
public sealed record ObjectMappingReceipt(Guid ProposalId,Guid OperationId,string Decision,long BaseRevision,long MappingRevision,string Reason,string Actor,DateTimeOffset DecidedAt);
public static class ObjectResolution{
 public static Guid[] Ordered(IEnumerable<Guid> ids)=>ids.OrderBy(x=>x.ToString("N"),StringComparer.Ordinal).ToArray();
 public static Guid[][] Plan(string action,Guid[] selected,Guid[][] current){var all=current.SelectMany(x=>x).ToArray();
  // Each current group must contain at least one selected ID. There may be at most 100 distinct,
  // non-empty IDs overall.
  if(selected.Length<1||selected.Length>100||selected.Any(x=>x==Guid.Empty)||selected.Distinct().Count()!=selected.Length||current.Length==0||current.Any(x=>x.Length==0)||all.Length>100||all.Any(x=>x==Guid.Empty)||all.Distinct().Count()!=all.Length||selected.Any(x=>!all.Contains(x))||current.Any(g=>!g.Intersect(selected).Any()))throw new ContractException("object_mapping_invalid");
  // Merging needs two or more groups, and splitting needs a single group and a partial selection.
  // Anything else throws no_change. For example, splitting {a,b,c} with b selected gives [b] and
  // [a,c].
  return action switch{"MERGE" when current.Length>=2=>[Ordered(all)],"SPLIT" when current.Length==1&&selected.Length<all.Length=>new[]{Ordered(selected),Ordered(all.Except(selected))}.OrderBy(g=>g[0].ToString("N"),StringComparer.Ordinal).ToArray(),_=>throw new ContractException("object_mapping_no_change")};}
}
