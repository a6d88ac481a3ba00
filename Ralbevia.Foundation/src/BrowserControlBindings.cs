/*
 * Rebuilds browser deletion intents from approvals, and replays a verified journal cut to confirm
 * that its events are consistent with a policy history. Intent maps fields of an approval's draft
 * into the intent layout. VerifyCore walks the publications in order and records control approvals
 * by job. It then requires each intent to equal the one rebuilt by Intent, and each completion or
 * abort to point at a recorded intent. VerifySemantics wraps VerifyCore so that parse and lookup
 * failures surface as the same contract error as failed checks.
 */
using Ralbevia.BusinessLog;
using System.Text.Json;

namespace Ralbevia.Foundation;

public static class BrowserControlBindings
{
    /// <summary>
    /// The result holds three fixed members, ten keys copied unchanged from the draft and five
    /// draft keys stored under new names, such as plan_hash as approved_snapshot_hash. Values are
    /// deep-cloned because a JSON node can belong to only one parent. A missing draft key throws
    /// NullReferenceException.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Intent(BrowserDeletionApproval approval, string historyHash)
    {
        System.Text.Json.Nodes.JsonObject draft = approval.IntentDraft(approval.Scope, approval.PolicyHash, approval.PlanHash, approval.MetadataHash, approval.ChangedAt);
        System.Text.Json.Nodes.JsonObject result = new() { ["protocol"] = "ralbevia.browser.deletion.intent.v1", ["kind"] = "browser_observations", ["history_hash"] = historyHash };
        foreach (string key in new[] { "tenant_id", "project_id", "source_id", "campaign_id", "policy_hash", "requested_at", "cutoff", "execute_before", "manifest_until", "approval_version" }) result[key] = draft[key]!.DeepClone();
        foreach ((string source, string target) in new[] { ("job_id", "deletion_job_id"), ("request_hash", "approved_preview_hash"), ("plan_hash", "approved_snapshot_hash"), ("metadata_hash", "data_profile_hash"), ("control_metadata_hash", "control_profile_hash") }) result[target] = draft[source]!.DeepClone();
        return result;
    }
    // Semantic model; must verify contiguity/scope/hashes
    public static void VerifySemantics(System.Text.Json.Nodes.JsonObject verified, SourceScope scope, Guid stream, string head, BrowserPolicyHistory policies)
    {
        // Maps JSON, cast, parse, overflow, null and missing-key exceptions from VerifyCore to the
        // binding error, so callers see one kind of failure.
        try { VerifyCore(verified, scope, stream, head, policies); } catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or OverflowException or NullReferenceException or KeyNotFoundException) { throw new ContractException("browser_control_intent_binding"); }
    }

    private static void VerifyCore(System.Text.Json.Nodes.JsonObject verified, SourceScope scope, Guid stream, string head, BrowserPolicyHistory policies)
    {
        void Check(bool ok) { if (!ok) throw new ContractException("browser_control_intent_binding"); }
        string Text(System.Text.Json.Nodes.JsonNode? root, string key) => root![key]!.GetValue<string>();
        // The cut must declare the verified-journal protocol, the given stream and the given head
        // hash, and the history must belong to the same scope.
        Check(Text(verified, "protocol") == "ralbevia.browser.verified-journal-cut.v1" && Text(verified, "stream_id") == stream.ToString() && Text(verified, "head_hash") == head && policies.Scope == scope);
        foreach ((string key, Guid expected) in new[] { ("tenant_id", scope.TenantId), ("project_id", scope.ProjectId), ("source_id", scope.SourceId), ("campaign_id", scope.CampaignId) }) Check(Text(verified["scope"], key) == expected.ToString());
        // approvals holds the latest approval for each deletion job as control events are
        // replayed, and intents maps each accepted intent's canonical hash to its job.
        Dictionary<Guid, BrowserDeletionApproval> approvals = [];
        Dictionary<string, Guid> intents = [];
        long count = 0;
        foreach (System.Text.Json.Nodes.JsonNode? row in verified["publications"]!.AsArray())
        {
            System.Text.Json.Nodes.JsonObject evidence = row!["event"]!.AsObject();
            System.Text.Json.Nodes.JsonNode? ack = row["ack"];
            System.Text.Json.Nodes.JsonObject payload = evidence["payload"]!.AsObject();
            // Acknowledgement sequences must run 1, 2, 3 and onward without gaps. Each ack's
            // event_hash must equal the canonical hash of its event.
            Check(ack!["sequence"]!.GetValue<long>() == ++count && Text(ack, "stream_id") == stream.ToString() && Text(ack, "event_hash") == CanonicalJson.Hash(evidence));
            string action = Text(evidence, "action");
            if (action == "browser_control")
            {
                Guid job = Guid.Parse(Text(payload, "job_id"));
                // The control's policy is read from the input of the first inner event. Its hash
                // is passed to VerifyControl together with the payload hash.
                BrowserPolicy control = JsonSerializer.Deserialize<BrowserPolicy>(payload["events"]![0]!["payload"]!["input"]!["policy"], PolicyVerifier.JsonOptions)!;
                BrowserDeletionApproval approval = policies.VerifyControl(payload, job, CanonicalJson.Hash(payload), control.Hash());
                // A later control event for the same job replaces the earlier approval, so later
                // intents and completions are judged against the newest state.
                approvals[job] = approval;
            }
            else if (action == "intent")
            {
                Guid deletion = Guid.Parse(Text(payload, "deletion_job_id"));
                // An intent needs an earlier control event for its job whose approval is approved
                // at version 2.
                Check(approvals.TryGetValue(deletion, out BrowserDeletionApproval? approval) && approval.State == "approved" && approval.Version == 2);
                // The payload must hash the same as the intent rebuilt from that approval and the
                // history digest, so no member can differ.
                Check(CanonicalJson.Hash(payload) == CanonicalJson.Hash(Intent(approval!, policies.Digest)));
                // A second intent with the same canonical hash fails.
                Check(intents.TryAdd(CanonicalJson.Hash(payload), deletion));
            }
            else if (action is "completed" or "aborted")
            {
                // A completion or abort must name an intent hash already seen. The approval
                // checked is the current one for that intent's job, which may have been replaced
                // since the intent.
                Check(intents.TryGetValue(Text(payload, "intent_hash"), out Guid job) && approvals.TryGetValue(job, out _));
                BrowserDeletionApproval approval = approvals[job];
                if (action == "completed") Check(approval.State == "approved" && approval.Version == 2);
                else
                {
                    // An abort is valid only as a withdrawal, after a control event moved the
                    // approval to withdrawn at version 3. Its proof hash must match the job,
                    // request hash, version and state rebuilt here.
                    Check(Text(payload, "reason") == "withdrawn" && approval.State == "withdrawn" && approval.Version == 3);
                    System.Text.Json.Nodes.JsonObject proof = new() { ["job_id"] = job.ToString(), ["request_hash"] = approval.RequestHash, ["version"] = approval.Version, ["state"] = approval.State };
                    Check(Text(payload, "resolution_proof_hash") == CanonicalJson.Hash(proof));
                }
            }
            else Check(false);
        }
        // The number of publications processed must equal the cut's declared entry_count.
        Check(count == verified["entry_count"]!.GetValue<long>());
    }
}
