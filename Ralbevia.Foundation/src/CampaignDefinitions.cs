/*
 * Decides whether a data-collection campaign may run and moves it through its approval states.
 * CampaignDefinition holds the immutable scope and checks its own completeness; CampaignSnapshot
 * pairs it with a version, a state and the recorded approvers. Transition returns a new snapshot
 * per allowed step, and ActivationBlockers lists every unmet readiness condition. Each
 * RequireActive overload gates one policy kind by checking that the campaign is ACTIVE now and
 * that the policy's source, application, retention, decision, notice hash, per-source policy hash
 * and validity window all fit inside the definition.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralbevia.Foundation;

public sealed record CampaignDefinition(Guid DecisionId, string Purpose, string LegalBasis, string AuthorizedRequester, string ProcessOwnerSubject,
    ImmutableArray<Guid> Sources, ImmutableArray<string> Applications, DateTimeOffset StartsAt, DateTimeOffset EndsAt, int RetentionDays,
    string NoticeSha256, string SecurityApprovalReference, string PrivacyAssessmentDecisionReference, ImmutableDictionary<Guid,string> PolicySha256BySource)
{
    /// <summary>
    /// Serializes with the shared verifier options, canonicalizes, then SHA-256 hashes, giving 64
    /// lowercase hex characters, the format Validate expects for stored policy hashes.
    /// </summary>
    public static string PolicyHash(P1Policy policy) => Convert.ToHexStringLower(SHA256.HashData(CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions))));
    public void Validate()
    {
        // Any failure throws the same code. Equal counts plus every source being present means the
        // hash keys are exactly the sources: three distinct sources and three entries, all found,
        // leave no extra keys. Times must be UTC and the window non-empty.
        if (DecisionId == Guid.Empty || Sources.IsDefaultOrEmpty || Sources.Length > 500 || Sources.Any(x=>x==Guid.Empty) || Sources.Distinct().Count() != Sources.Length ||
            PolicySha256BySource is null || PolicySha256BySource.Count != Sources.Length || Sources.Any(id=>!PolicySha256BySource.TryGetValue(id,out var h) || string.IsNullOrEmpty(h) || h.Length != 64 || h.Any(c=>!char.IsAsciiHexDigit(c))) ||
            Applications.IsDefaultOrEmpty || Applications.Any(x=>!(x=="ralbevia.lab" || x=="csv.business-log" || x=="json.business-log" || x=="ralbevia.browser.lab" || x=="ralbevia.document.upload")) || Applications.Distinct().Count() != Applications.Length ||
            StartsAt >= EndsAt || StartsAt.Offset != TimeSpan.Zero || EndsAt.Offset != TimeSpan.Zero || RetentionDays is < 1 or > 3650 || string.IsNullOrEmpty(NoticeSha256) || NoticeSha256.Length != 64 || NoticeSha256.Any(c=>!char.IsAsciiHexDigit(c)) ||
            new[]{Purpose,LegalBasis,AuthorizedRequester,ProcessOwnerSubject,SecurityApprovalReference,PrivacyAssessmentDecisionReference}.Any(s=>string.IsNullOrWhiteSpace(s) || s.Length > 4096)) throw new ContractException("campaign_incomplete");
    }
}

public sealed record CampaignSnapshot(long Version, string State, CampaignDefinition Definition, string CreatedBy, string? SecurityApprovedBy = null, string? ApprovedBy = null)
{
    /// <summary>
    /// Collects every unmet condition instead of stopping at the first; an empty result means
    /// ready.
    /// </summary>
    public ImmutableArray<string> ActivationBlockers(DateTimeOffset now)
    {
        var blockers = ImmutableArray.CreateBuilder<string>();
        if (string.IsNullOrWhiteSpace(Definition.ProcessOwnerSubject)) blockers.Add("process_owner_required");
        // Only the incomplete-definition code becomes a blocker; any other exception propagates.
        try { Definition.Validate(); } catch (ContractException e) when (e.Code=="campaign_incomplete") { blockers.Add("campaign_scope_incomplete"); }
        if (string.IsNullOrWhiteSpace(SecurityApprovedBy)) blockers.Add("security_approval_required");
        if (string.IsNullOrWhiteSpace(ApprovedBy)) blockers.Add("process_owner_approval_required");
        if (now < Definition.StartsAt) blockers.Add("campaign_not_started");
        if (now >= Definition.EndsAt) blockers.Add("campaign_expired");
        // APPROVED counts as ready, so an approved but not yet activated campaign can report no
        // blockers.
        if (State is not ("APPROVED" or "ACTIVE")) blockers.Add("campaign_state_not_ready");
        return blockers.ToImmutable();
    }
    /// <summary>
    /// Returns a new snapshot and leaves this one unchanged; an invalid definition blocks every
    /// action.
    /// </summary>
    public CampaignSnapshot Transition(string action, string actor, string role, DateTimeOffset now)
    {
        Definition.Validate();
        // A caller claiming the process_owner role must be the definition's named subject,
        // whatever the action.
        if (role=="process_owner" && actor!=Definition.ProcessOwnerSubject) throw new ContractException("campaign_transition_denied");
        // Security approval keeps the state at REVIEW but records the approver once, who must not
        // be the creator; owner approval then requires that security approval and also excludes
        // the creator. Any unlisted action, state and role combination is denied.
        string target = (action, State, role) switch
        {
            ("submit","DRAFT","administrator") => "REVIEW",
            ("security_approve","REVIEW","privacy") when actor != CreatedBy && SecurityApprovedBy is null => "REVIEW",
            ("approve","REVIEW","process_owner") when actor==Definition.ProcessOwnerSubject && actor != CreatedBy && SecurityApprovedBy is not null => "APPROVED",
            ("activate","APPROVED","administrator") => "ACTIVE",
            ("pause","ACTIVE",var r) when r is "administrator" or "process_owner" or "privacy" => "PAUSED",
            ("resume","PAUSED","administrator") => "ACTIVE",
            ("complete",var s,"administrator") when s is "ACTIVE" or "PAUSED" => "COMPLETED",
            _ => throw new ContractException("campaign_transition_denied")
        };
        // Both activate and resume target ACTIVE, so both need the window open (end exclusive: now
        // equal to EndsAt fails) and a recorded owner approval.
        if (target=="ACTIVE" && (now<Definition.StartsAt || now>=Definition.EndsAt || ApprovedBy is null)) throw new ContractException("campaign_inactive");
        // Checked increment throws on overflow at long.MaxValue; approver fields change only on
        // their own action.
        return this with { Version=checked(Version+1), State=target, SecurityApprovedBy=action=="security_approve"?actor:SecurityApprovedBy, ApprovedBy=action=="approve"?actor:ApprovedBy };
    }
    public void RequireActive(CsvSourcePolicy policy, DateTimeOffset now) {
        Definition.Validate(); policy.Validate();
        // A json-array input maps to the JSON log application, any other format to CSV. Raw
        // retention is in hours: 30 campaign days allow up to 720. The hash lookup is reached only
        // after the source is known to be in Sources, and Validate guarantees a hash for each.
        if (State!="ACTIVE" || now<Definition.StartsAt || now>=Definition.EndsAt || now<policy.ValidFrom || now>=policy.ValidUntil ||
            !Definition.Sources.Contains(policy.Scope.SourceId) || !Definition.Applications.Contains(policy.Mapping.InputFormat=="json-array" ? "json.business-log" : "csv.business-log") ||
            policy.RawRetentionHours>Definition.RetentionDays*24 || policy.NormalizedRetentionDays>Definition.RetentionDays ||
            Definition.DecisionId!=policy.ActivationDecisionId || Definition.NoticeSha256!=policy.NoticeSha256 || Definition.PolicySha256BySource[policy.Scope.SourceId]!=policy.Hash() ||
            policy.ValidFrom<Definition.StartsAt || policy.ValidUntil>Definition.EndsAt) throw new ContractException("campaign_inactive");
    }
    /// <summary>
    /// Browser policies also require both approvals, issuance not in the future and an unexpired
    /// lease.
    /// </summary>
    public void RequireActive(BrowserPolicy policy, DateTimeOffset now) {
        Definition.Validate(); policy.Validate();
        if (State!="ACTIVE" || ApprovedBy is null || SecurityApprovedBy is null || now<Definition.StartsAt || now>=Definition.EndsAt || now<policy.IssuedAt || now<policy.ValidFrom || now>=policy.ValidUntil || now>=policy.LeaseUntil ||
            !Definition.Sources.Contains(policy.Scope.SourceId) || !Definition.Applications.Contains("ralbevia.browser.lab") ||
            policy.PersistedEvidenceRetentionDays > Definition.RetentionDays ||
            Definition.DecisionId!=policy.ActivationDecisionId || Definition.NoticeSha256!=policy.NoticeSha256 || Definition.PolicySha256BySource[policy.Scope.SourceId]!=policy.Hash() ||
            policy.ValidFrom<Definition.StartsAt || policy.ValidUntil>Definition.EndsAt) throw new ContractException("campaign_inactive");
    }
    public void RequireActive(Ralbevia.Documents.DocumentSourcePolicy policy, DateTimeOffset now) {
        Definition.Validate(); policy.Validate();
        // Document uploads add separation of duties: the owner approval must come from the process
        // owner, neither approver may be the creator, and now must be UTC.
        if (State!="ACTIVE" || string.IsNullOrWhiteSpace(ApprovedBy) || string.IsNullOrWhiteSpace(SecurityApprovedBy) || ApprovedBy!=Definition.ProcessOwnerSubject || ApprovedBy==CreatedBy || SecurityApprovedBy==CreatedBy || now.Offset!=TimeSpan.Zero || now<Definition.StartsAt || now>=Definition.EndsAt || now<policy.IssuedAt || now<policy.ValidFrom || now>=policy.ValidUntil || now>=policy.LeaseUntil ||
            !Definition.Sources.Contains(policy.Scope.SourceId) || !Definition.Applications.Contains("ralbevia.document.upload") || policy.RawRetentionHours>Definition.RetentionDays*24 || policy.NormalizedRetentionDays>Definition.RetentionDays ||
            Definition.DecisionId!=policy.ActivationDecisionId || Definition.NoticeSha256!=policy.NoticeSha256 || Definition.PolicySha256BySource[policy.Scope.SourceId]!=policy.Hash() ||
            policy.ValidFrom<Definition.StartsAt || policy.ValidUntil>Definition.EndsAt) throw new ContractException("campaign_inactive");
    }
    /// <summary>
    /// P1 policies are not self-validated here; their application comes from the policy, and their
    /// hash comes from PolicyHash.
    /// </summary>
    public void RequireActive(P1Policy policy, DateTimeOffset now) {
        Definition.Validate();
        if (State!="ACTIVE" || now<Definition.StartsAt || now>=Definition.EndsAt || now<policy.ValidFrom || now>=policy.ValidUntil || !Definition.Sources.Contains(policy.Scope.SourceId) || !Definition.Applications.Contains(policy.ApplicationId) ||
            Definition.DecisionId!=policy.ActivationDecisionId || Definition.NoticeSha256!=policy.NoticeSha256 ||
            Definition.PolicySha256BySource[policy.Scope.SourceId]!=CampaignDefinition.PolicyHash(policy) ||
            policy.ValidFrom<Definition.StartsAt || policy.ValidUntil>Definition.EndsAt) throw new ContractException("campaign_inactive");
    }
}
