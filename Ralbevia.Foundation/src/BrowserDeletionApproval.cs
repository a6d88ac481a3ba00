/*
 * Models a deletion request that a second person must decide on, as an immutable object where each
 * change returns a new instance with a higher version. Request checks the identity hashes and a
 * UTC time window, then fixes a request hash. Decide moves the state from requested to approved,
 * rejected or cancelled, or from approved to withdrawn. IntentDraft emits a draft only while the
 * approval still matches the current scope, policy, plan and metadata. BrowserDeletionHistory
 * rebuilds an approval by replaying a hashed event log through Request and Decide, and
 * BrowserDeletionProfile accepts only two known metadata hash pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Ralbevia.Foundation; public sealed class BrowserDeletionApproval { public BrowserDeletionProfile Profile { get; } public Guid JobId { get; }
 public SourceScope Scope { get; } public string PolicyHash { get; } public string PlanHash { get; } public string MetadataHash { get; }
 public DateTimeOffset RequestedAt { get; } public DateTimeOffset Cutoff { get; } public DateTimeOffset ExecuteBefore { get; }
 public DateTimeOffset ManifestUntil { get; } public string Requester { get; } public string? Reviewer { get; } public string State { get; }
 public long Version { get; } public DateTimeOffset ChangedAt { get; } public string RequestHash { get; }
 /// <summary>
 /// RequestHash covers Basis plus requester, so reviewer, state and version never change it; Decide
 /// carries the basis fields forward unchanged, so every version of one request keeps the same
 /// hash.
 /// </summary>
 private BrowserDeletionApproval(Guid job, SourceScope scope, string policy, string plan, BrowserDeletionProfile profile,
  DateTimeOffset requested, DateTimeOffset cutoff, DateTimeOffset execute, DateTimeOffset manifest, string requester,
  string? reviewer, string state, long version, DateTimeOffset changed)
 { JobId=job;Scope=scope;PolicyHash=policy;PlanHash=plan;Profile=profile;MetadataHash=profile.DataSha256;RequestedAt=requested;Cutoff=cutoff;
   ExecuteBefore=execute;ManifestUntil=manifest;Requester=requester;Reviewer=reviewer;State=state;Version=version;ChangedAt=changed;
   var basis=Basis();basis["requester"]=Requester;RequestHash=CanonicalJson.Hash(basis); }
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters; uppercase hex or a 63-character string fails, and
 /// requester and actor must take this form too.
 /// </summary>
 private static bool Hash(string? value)=>value is {Length:64} && value.All(c=>c is >= 'a' and <= 'f' or >= '0' and <= '9');
 private static void Require(bool value,string code){ if(!value) throw new ContractException(code); }
 /// <summary>
 /// Fields shared by the request hash and the intent draft; times use the round-trip "O" format,
 /// and because offsets must be zero they serialize with +00:00.
 /// </summary>
 private JsonObject Basis()=>new(){["profile"]="ralbevia.browser.deletion-request.draft.v1",["job_id"]=JobId.ToString(),["tenant_id"]=Scope.TenantId.ToString(),
  ["project_id"]=Scope.ProjectId.ToString(),["source_id"]=Scope.SourceId.ToString(),["campaign_id"]=Scope.CampaignId.ToString(),["policy_hash"]=PolicyHash,
  ["plan_hash"]=PlanHash,["metadata_hash"]=MetadataHash,["control_metadata_hash"]=Profile.ControlSha256,
  ["requested_at"]=RequestedAt.ToString("O"),["cutoff"]=Cutoff.ToString("O"),["execute_before"]=ExecuteBefore.ToString("O"),["manifest_until"]=ManifestUntil.ToString("O")};
 /// <summary>
 /// The policy must pass RequireDurableEvidence first; the result starts at version 1 in state
 /// "requested", with no reviewer and ChangedAt equal to now.
 /// </summary>
 public static BrowserDeletionApproval Request(Guid job,BrowserPolicy historicalPolicy,string planHash,string requester,DateTimeOffset now,
  DateTimeOffset cutoff,DateTimeOffset executeBefore,DateTimeOffset manifestUntil,BrowserDeletionProfile profile)
 { ArgumentNullException.ThrowIfNull(profile); historicalPolicy.RequireDurableEvidence();
   Require(job!=Guid.Empty && Hash(planHash) && Hash(requester),"browser_deletion_identity");
   // Example: cutoff 09:00, now 10:00, executeBefore 12:00 and manifestUntil 18:00 pass, while
   // executeBefore equal to now or any non-UTC offset fails.
   Require(new[]{now,cutoff,executeBefore,manifestUntil}.All(t=>t.Offset==TimeSpan.Zero) && cutoff <= now && now < executeBefore && executeBefore < manifestUntil,"browser_deletion_window");
   return new BrowserDeletionApproval(job,historicalPolicy.Scope,historicalPolicy.Hash(),planHash,profile,now,cutoff,executeBefore,manifestUntil,requester,null,"requested",1,now); }
 /// <summary>
 /// The caller must present the current Version and RequestHash, so a decision made on a stale copy
 /// throws browser_deletion_conflict.
 /// </summary>
 public BrowserDeletionApproval Decide(string actor,string decision,long expectedVersion,string expectedRequestHash,DateTimeOffset now)
 { Require(Hash(actor),"browser_deletion_actor");Require(expectedVersion==Version && expectedRequestHash==RequestHash,"browser_deletion_conflict");
   // now >= ChangedAt keeps decision times non-decreasing; the flag named approve is true for both
   // "approve" and "reject".
   Require(now.Offset==TimeSpan.Zero && now>=ChangedAt,"browser_deletion_clock");bool approve=decision is "approve" or "reject";
   // Approve or reject needs state "requested", an actor other than the requester and a time
   // before ExecuteBefore; cancel needs the requester while still requested; withdraw needs the
   // recorded reviewer after approval; any other string fails.
   Require(approve ? State=="requested" && actor!=Requester && now<ExecuteBefore
    : decision=="cancel" ? State=="requested" && actor==Requester : decision=="withdraw" && State=="approved" && actor==Reviewer,"browser_deletion_transition");
   // The default arm is reached only by "withdraw", since the check above rejects every other
   // unlisted decision.
   var next=decision switch{"approve"=>"approved","reject"=>"rejected","cancel"=>"cancelled",_=>"withdrawn"};
   // The actor becomes reviewer on approve or reject and is kept otherwise; checked addition
   // throws OverflowException at long.MaxValue.
   return new BrowserDeletionApproval(JobId,Scope,PolicyHash,PlanHash,Profile,RequestedAt,Cutoff,ExecuteBefore,ManifestUntil,Requester,approve?actor:Reviewer,next,checked(Version+1),now); }
 public JsonObject IntentDraft(SourceScope currentScope,string currentPolicyHash,string freshPlanHash,string currentMetadataHash,DateTimeOffset now)
 { Require(State=="approved" && Reviewer is not null && Reviewer!=Requester,"browser_deletion_not_approved");
   Require(now.Offset==TimeSpan.Zero && now>=ChangedAt && now<ExecuteBefore,"browser_deletion_expired");
   Require(currentScope==Scope && currentPolicyHash==PolicyHash && freshPlanHash==PlanHash && currentMetadataHash==MetadataHash,"browser_deletion_basis_changed");
   // Reuses Basis under a different profile name and adds the request hash and approval version.
   var draft=Basis();draft["profile"]="ralbevia.browser.deletion-intent.draft.v1";draft["request_hash"]=RequestHash;draft["approval_version"]=Version;return draft; }
}
public static class BrowserDeletionHistory
{
 private static void Require(bool ok){if(!ok)throw new ContractException("browser_control_history_invalid");}
 /// <summary>
 /// Key sets must match exactly, with ordinal comparison: a missing or extra key fails.
 /// </summary>
 private static void Keys(JsonObject value,params string[] keys){Require(value.Select(p=>p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(keys));}
 /// <summary>
 /// A missing key or a non-string value throws the history error instead of a cast exception.
 /// </summary>
 private static string Text(JsonObject value,string key){Require(value[key] is JsonValue v && v.TryGetValue<string>(out _));return value[key]!.GetValue<string>();}
 private sealed record RequestInput(BrowserPolicy Policy,string PlanHash,string Actor,string MetadataHash,string ControlMetadataHash,DateTimeOffset Cutoff,DateTimeOffset ExecuteBefore,DateTimeOffset ManifestUntil);
 private sealed record DecisionInput(string Actor,string Decision,long ExpectedVersion,string RequestHash);
 /// <summary>
 /// Parse, format and overflow errors, including a checked version overflow during replay, all
 /// surface as browser_control_history_invalid.
 /// </summary>
 public static BrowserDeletionApproval Verify(JsonObject document,SourceScope scope,Guid job,string expectedHash,SignedPolicy signedPolicy,ECDsa trustedIssuer)
 { try{return VerifyCore(document,scope,job,expectedHash,signedPolicy,trustedIssuer);}
   catch(Exception ex) when(ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or OverflowException) {throw new ContractException("browser_control_history_invalid");}}
 private static BrowserDeletionApproval VerifyCore(JsonObject document,SourceScope scope,Guid job,string expectedHash,SignedPolicy signedPolicy,ECDsa trustedIssuer)
 { scope.Validate(); Require(job!=Guid.Empty && expectedHash is {Length:64}); var canonical=document.DeepClone().AsObject();
   // Rejects documents whose UTF-8 JSON exceeds 1048576 bytes before hashing.
   Require(System.Text.Encoding.UTF8.GetByteCount(canonical.ToJsonString())<=1048576);
   // The canonical hash must equal expectedHash before the structure is inspected.
   Require(CanonicalJson.Hash(canonical)==expectedHash); Keys(canonical,"protocol","tenant_id","project_id","source_id","campaign_id","job_id","events");
   Require(Text(canonical,"protocol")=="ralbevia.browser.control-history.draft.v1");
   // Each id must match Guid.ToString() exactly, the lowercase hyphenated form.
   foreach(var (key,value) in new (string key,Guid id)[]{("tenant_id",scope.TenantId),("project_id",scope.ProjectId),("source_id",scope.SourceId),("campaign_id",scope.CampaignId),("job_id",job)}) Require(Text(canonical,key)==value.ToString());
   // One request plus at most two decisions, for example approve then withdraw.
   Require(canonical["events"] is JsonArray); var events=canonical["events"]!.AsArray(); Require(events.Count is >=1 and <=3);
   // The policy comes from the signed document checked against the trusted issuer for "1.1.0", and
   // the request's embedded policy must hash equal to it.
   var policy=BrowserPolicyVerifier.VerifyDocument(signedPolicy,trustedIssuer,scope,"1.1.0").Item1; policy.RequireDurableEvidence();
   BrowserDeletionApproval? approval=null; var operations=new HashSet<Guid>();
   for(int i=0;i<events.Count;i++)
   { Require(events[i] is JsonObject); var record=events[i]!.AsObject(); Keys(record,"version","operation_id","command_hash","payload");
     // Each event's version must equal its position plus one, whether read as long or int.
     Require(record["version"] is JsonValue versionValue && (versionValue.TryGetValue<long>(out var version)&&version==i+1 || versionValue.TryGetValue<int>(out var iv)&&iv==i+1));
     // Operation ids must be canonical, non-empty and unique within the log, and the first must
     // equal the job id.
     var rawId=Text(record,"operation_id"); Require(Guid.TryParse(rawId,out var opId) && opId!=Guid.Empty && rawId==opId.ToString() && operations.Add(opId));
     if(i==0) Require(opId==job);
     Require(record["payload"] is JsonObject); var payload=record["payload"]!.AsObject(); Keys(payload,"kind","input","at");
     Require(record["payload"]!["input"] is JsonObject);
     Require(DateTimeOffset.TryParseExact(Text(payload,"at"),"O",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var at)&&at.Offset==TimeSpan.Zero);
     // Recomputes the command hash over kind and input, binding each record to its payload.
     string kind=Text(payload,"kind"); Require(CanonicalJson.Hash(new JsonObject{["kind"]=kind,["input"]=payload["input"]!.DeepClone()})==Text(record,"command_hash"));
     // The first event must be a request, and its "at" time becomes the request's now.
     if(i==0) { Require(kind=="request"); var request=JsonSerializer.Deserialize<RequestInput>(payload["input"],PolicyVerifier.JsonOptions)!;
       Require(request.Policy.Hash()==policy.Hash()); var resolvedProfile=BrowserDeletionProfile.Resolve(request.MetadataHash,request.ControlMetadataHash);
       approval=BrowserDeletionApproval.Request(job,policy,request.PlanHash,request.Actor,at,request.Cutoff,request.ExecuteBefore,request.ManifestUntil,resolvedProfile); }
     else { Require(kind=="decision"); var decision=JsonSerializer.Deserialize<DecisionInput>(payload["input"],PolicyVerifier.JsonOptions)!;
       // Decide enforces the transitions, so each decision's ExpectedVersion and RequestHash must
       // match the state left by the previous event.
       approval=approval!.Decide(decision.Actor,decision.Decision,decision.ExpectedVersion,decision.RequestHash,at); } }
   return approval!; }
}
public sealed class BrowserDeletionProfile
{
 private const string Control="4ff0427fa46b5a9409fb3c9c64cb0a65e3912fc50de3e3f852d7124b4ec7cfeb";
 public string DataSha256 { get; } public string ControlSha256 { get; }
 private BrowserDeletionProfile(string data,string control) { DataSha256=data;ControlSha256=control; }
 /// <summary>
 /// Returns a shared instance only when both hashes match a known pair; both pairs share one
 /// control hash, so the data hash tells them apart.
 /// </summary>
 public static BrowserDeletionProfile Resolve(string data,string control)
 { foreach(var known in new[]{Legacy,Installed}) if(data==known.DataSha256 && control==known.ControlSha256) return known;
   throw new ContractException("browser_deletion_profile_unknown"); }
 public static BrowserDeletionProfile Legacy { get; } = new("eeca700ee5f0161847c28d2f473cb283641f37d9c7b356a48d5bf520e138ac27",Control);
 public static BrowserDeletionProfile Installed { get; } = new("8cb05020299ce9a0adfa34eecf8d9506d6a496426eb424eeea98afcc540810fa",Control);
}
