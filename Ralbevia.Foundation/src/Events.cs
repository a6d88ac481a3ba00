/*
 * Checks and builds JSON events against embedded schemas and the active P1Policy.
 * ValidateIntegrity checks size, schema, scope and the event's own hash. Validate adds the policy
 * field, time window and schedule rules. Create assembles an event of fixed shape, hashes it and
 * runs Validate, so an event that would be refused is never returned. Batches and receipts are
 * checked against the same embedded batch schema.
 */
using System;using System.Text.Json.Nodes;using Json.Schema;
namespace Ralbevia.Foundation;
public static class Events
{
 static readonly JsonSchema Schema=JsonSchema.FromText(ReadResource("event.schema.json"));
 static readonly JsonSchema BatchSchema=JsonSchema.FromText(ReadResource("RALBEVIA.Foundation.batch.schema.json"));
 static readonly JsonSchema ReceiptSchema=LoadReceiptSchema();
 static JsonSchema LoadReceiptSchema()
 {
  var full=JsonNode.Parse(ReadResource("RALBEVIA.Foundation.batch.schema.json"))!.AsObject();
  // Pointing the root $ref at the BatchReceipt component makes the whole document validate as a
  // receipt while its other definitions in the same document still resolve.
  full["$ref"]="#/components/schemas/BatchReceipt";
  return JsonSchema.FromText(full.ToJsonString());
 }
 public static void ValidateReceipt(JsonObject receipt){if(!ReceiptSchema.Evaluate(receipt,new EvaluationOptions{RequireFormatValidation=true}).IsValid)throw new ContractException("receipt_invalid");}
 static string ReadResource(string name)
 {
  // If the resource is missing, the stream is null and the StreamReader constructor throws while
  // the static schemas load.
  using var reader=new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!);return reader.ReadToEnd();
 }
 public static void ValidateBatch(JsonObject batch){if(!BatchSchema.Evaluate(batch,new EvaluationOptions{RequireFormatValidation=true}).IsValid)throw new ContractException("batch_schema");}
 public static void ValidateIntegrity(JsonObject value,SourceScope scope)
 {
  if(CanonicalJson.Encode(value).Length>64*1024)throw new ContractException("event_size");
  if(!Schema.Evaluate(value,new EvaluationOptions{RequireFormatValidation=true}).IsValid)throw new ContractException("event_schema");
  scope.Match(value);
  // The hash covers every field except event_hash itself. That field is removed from a clone, so
  // the caller's object is left unchanged.
  var clone=(JsonObject)value.DeepClone();var hash=clone["event_hash"]!.GetValue<string>();clone.Remove("event_hash");
  if(hash!=CanonicalJson.Hash(clone))throw new ContractException("event_hash");
 }
 public static void Validate(JsonObject value,P1Policy policy,string policyHash){
  ValidateIntegrity(value,policy.Scope);
  // Every listed field must match the policy exactly. A missing element or element_id reads as the
  // empty string and fails the ElementIds check, and name_template_id must be absent or null.
  bool unsafeEvent=value["privacy_profile"]!.GetValue<string>()!="P1"||value["policy_version"]!.GetValue<string>()!=policy.Version||value["policy_sha256"]!.GetValue<string>()!=policyHash||value["application_id"]!.GetValue<string>()!=policy.ApplicationId||value["source_kind"]!.GetValue<string>()!="windows_uia"||
   value["event_type"]!.GetValue<string>() is not ("ui.focus_observed" or "ui.invoke_observed")||value["object_refs"]!.AsArray().Count!=0||value["element"]?["control_type"]?.GetValue<string>()!="button"||value["element"]?["name_template_id"]!=null||!policy.ElementIds.Contains(value["element"]?["element_id"]?.GetValue<string>()??"");
  if(unsafeEvent)throw new ContractException("event_policy");
  var occurred=DateTimeOffset.Parse(value["occurred_at"]!.GetValue<string>(),System.Globalization.CultureInfo.InvariantCulture);
  // Accepted times run from ValidFrom up to, but not including, the earlier of ValidUntil and
  // LeaseUntil.
  if(occurred<policy.ValidFrom||occurred>=policy.ValidUntil||occurred>=policy.LeaseUntil)throw new ContractException("event_time");
  var local=TimeZoneInfo.ConvertTime(occurred,TimeZoneInfo.FindSystemTimeZoneById(policy.TimeZone));
  // Day and hour are checked in the policy's time zone, and the hours form a half-open range: with
  // StartHour 8 and EndHour 17, 16:59 local time passes and 17:00 fails.
  if(!policy.Days.Contains(local.DayOfWeek)||local.Hour<policy.StartHour||local.Hour>=policy.EndHour)throw new ContractException("outside_schedule");
 }
 /// <summary>
 /// The hash is computed before event_hash is set, matching ValidateIntegrity, which removes that
 /// field before recomputing. application_id and element_id are fixed here, so Validate throws
 /// unless the policy matches them, and it also throws for a time outside the schedule.
 /// </summary>
 public static JsonObject Create(P1Policy policy,string hash,Guid session,long sequence,string previousHash,long monotonicMs,DateTimeOffset now,string eventType)
 {
  var scope=policy.Scope;var value=new JsonObject{["schema_version"]="1.0.0",["event_id"]=Guid.NewGuid().ToString(),["tenant_id"]=scope.TenantId.ToString(),
   ["project_id"]=scope.ProjectId.ToString(),["campaign_id"]=scope.CampaignId.ToString(),["source_id"]=scope.SourceId.ToString(),["session_id"]=session.ToString(),
   ["sequence"]=sequence,["occurred_at"]=now.UtcDateTime.ToString("O"),["monotonic_ms"]=monotonicMs,["clock_uncertainty_ms"]=1000,["event_type"]=eventType,
   ["source_kind"]="windows_uia",["application_id"]="ralbevia.lab",["element"]=new JsonObject{["element_id"]="order.save",["control_type"]="button"},["object_refs"]=new JsonArray(),
   ["attributes"]=new JsonArray(),["evidence_refs"]=new JsonArray(),["policy_version"]=policy.Version,["policy_sha256"]=hash,["privacy_profile"]="P1",["quality_flags"]=new JsonArray("clock_uncertain"),
   ["previous_hash"]=previousHash};value["event_hash"]=CanonicalJson.Hash(value);Validate(value,policy,hash);return value;
 }
}
