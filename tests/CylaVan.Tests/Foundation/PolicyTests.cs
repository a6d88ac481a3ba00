/*
 * Tests how policies are canonicalized, signed and checked. Every policy kind, whether P1,
 * browser, document or CSV, is signed with the fixture issuer, verified against scope, minimum
 * version and time, then altered one field at a time so each refusal code shows up on its own.
 * CanonicalJson fixes the exact bytes that are signed and hashed, so a hash taken from a verified
 * payload matches one recomputed from the policy object. Campaign snapshots go through their
 * review transitions, and an active campaign then gates each policy by the hash it names.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.Documents;
using Ralbevia.Foundation;
using static CylaVan.Tests.Foundation.FoundationFixture;

namespace CylaVan.Tests.Foundation;

public sealed class PolicyTests
{
    /// <summary>Signs <paramref name="text"/> as a payload with the fixture issuer, whatever it holds.</summary>
    static SignedPolicy Raw(FoundationFixture f, string text)
    {
        // The text is signed exactly as given, not re-encoded, so tests can produce correctly
        // signed payloads that are not canonical. The signature is the fixed-length r‖s form,
        // base64-encoded with the payload.
        var bytes = Encoding.UTF8.GetBytes(text);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(f.Issuer.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    static string Payload(SignedPolicy policy) => Encoding.UTF8.GetString(Convert.FromBase64String(policy.Payload));

    [Fact]
    public void CanonicalJsonSortsKeysShortensNumbersAndRefusesDuplicates()
    {
        // Canonical form sorts keys at every depth and drops whitespace. It writes 1.0 as 1 and
        // 15e-8 as 1.5e-7, keeps é as a literal character, and escapes only the control character
        // and the quote.
        const string expected = """{"a":[1,1.5e-7,"\u001f\"é"],"b":{"x":null,"y":true}}""";
        var text = """ { "b" : { "y" : true, "x" : null }, "a" : [ 1.0, 15e-8, "\u001f\"\u00e9" ] } """;
        Assert.Equal(expected, Encoding.UTF8.GetString(CanonicalJson.Encode(text)));
        // The string encoder, which returns bytes, and the node encoder, which returns a string,
        // must produce the same text.
        Assert.Equal(expected, OrderedCanonicalJson.Encode(JsonNode.Parse(text)));
        // Hash is the lowercase hex SHA-256 of the canonical UTF-8 bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(expected))), CanonicalJson.Hash(JsonNode.Parse(expected)));
        // 2^53 + 1 fits a long but not a double: every digit is kept.
        Assert.Equal("9007199254740993", Encoding.UTF8.GetString(CanonicalJson.Encode("9007199254740993")));

        // Duplicate keys and a lone high surrogate both fail during parsing, before any output is
        // produced.
        Assert.ThrowsAny<JsonException>(() => CanonicalJson.Encode("""{"a":1,"a":2}"""));
        Assert.ThrowsAny<JsonException>(() => CanonicalJson.Encode("\"\\ud800\""));
    }

    [Fact]
    public void P1PoliciesAreSignedAndVerifiedInScopeAndTime()
    {
        using var f = new FoundationFixture();
        var signed = PolicyVerifier.Sign(f.P1(), f.Issuer);
        // Verify returns the policy together with the hash of the exact decoded payload bytes that
        // carried the signature.
        var (policy, hash) = PolicyVerifier.Verify(signed, f.Issuer, f.Scope, Now, "1.0.0");
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(signed.Payload))), hash);
        // The verified policy serializes back to what was signed.
        Assert.Equal((hash, hash), (CampaignDefinition.PolicyHash(f.P1()), CampaignDefinition.PolicyHash(policy)));
        Assert.Contains("\"element_ids\":[\"order.save\"]", Payload(signed));

        // VerifyDocument takes no time, and the minimum defaults to 0.0.0, so each Denied case can
        // fail only on what it changes.
        void Denied(string code, SignedPolicy envelope, SourceScope? scope = null, string minimum = "0.0.0") =>
            Refused(code, () => PolicyVerifier.VerifyDocument(envelope, f.Issuer, scope ?? f.Scope, minimum));
        var bytes = Convert.FromBase64String(signed.Payload);
        // Flipping the low bit of the second-to-last payload byte leaves the old signature over
        // different bytes.
        bytes[^2] ^= 1;
        Denied("policy_signature", signed with { Payload = Convert.ToBase64String(bytes) });
        Denied("scope_denied", signed, f.Scope with { SourceId = Guid.NewGuid() });
        // The policy passes at a minimum of 1.0.0 and is refused at 1.0.1, the first version above
        // it.
        Denied("policy_rollback", signed, minimum: "1.0.1");
        // Only Verify takes a time, so expiry is checked here; 23 hours after Now is already
        // outside the window.
        Refused("policy_expired", () => PolicyVerifier.Verify(signed, f.Issuer, f.Scope, Now.AddHours(23)));
        // A validly signed payload that is not the canonical form of its policy is still refused.
        Denied("policy_encoding", Raw(f, Payload(signed).Replace(",\"", ", \"")));
        // Sign validates before signing: a lease ending 30 hours after Now is refused, and so are
        // repeated element IDs.
        Refused("policy_window", () => PolicyVerifier.Sign(f.P1() with { LeaseUntil = Now.AddHours(30) }, f.Issuer));
        Refused("policy_elements", () => PolicyVerifier.Sign(f.P1() with { ElementIds = ["a", "a"] }, f.Issuer));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // A P-384 key is refused at signing, before any payload is produced.
        Refused("policy_key", () => PolicyVerifier.Sign(f.P1(), p384));
    }

    [Fact]
    public void BrowserPoliciesCarryTheirRetentionAndCurrentWindow()
    {
        using var f = new FoundationFixture();
        var signed = BrowserPolicyVerifier.Sign(f.Browser(), f.Issuer);
        // VerifyCurrentDocument combines the version floor of 1.1.0 with the time check.
        var (policy, hash) = BrowserPolicyVerifier.VerifyCurrentDocument(signed, f.Issuer, f.Scope, "1.1.0", Now);
        // The signed hash, the fixture policy's own hash and the verified policy's hash all agree,
        // and durable evidence returns 30 for the default policy.
        Assert.Equal((hash, hash, 30), (f.Browser().Hash(), policy.Hash(), policy.RequireDurableEvidence()));
        // 1.0.0 policies predate retention: they sign without it and never allow durable evidence.
        var legacy = BrowserPolicyVerifier.Sign(f.Browser("1.0.0", null), f.Issuer);
        Assert.DoesNotContain("retention", Payload(legacy));
        // The 1.0.0 document verifies, but asking it for durable evidence is refused.
        Refused("browser_persistence_not_approved", () => BrowserPolicyVerifier.VerifyDocument(legacy, f.Issuer, f.Scope, "1.0.0").Policy.RequireDurableEvidence());

        // The same legacy document is a rollback once the floor is 1.1.0.
        Refused("policy_rollback", () => BrowserPolicyVerifier.VerifyDocument(legacy, f.Issuer, f.Scope, "1.1.0"));
        Refused("policy_expired", () => BrowserPolicyVerifier.VerifyCurrentDocument(signed, f.Issuer, f.Scope, "1.1.0", Now.AddHours(23)));
        // Validate ties retention to version: 1.1.0 must carry retention, and 1.0.0 must not.
        Refused("browser_policy_retention", () => f.Browser("1.1.0", null).Validate());
        Refused("browser_policy_retention", () => f.Browser("1.0.0", 30).Validate());
    }

    [Fact]
    public void DocumentPoliciesAreBoundToTheirConfigurationAndWindow()
    {
        using var f = new FoundationFixture();
        var signed = DocumentPolicyVerifier.Sign(f.Document(), f.Issuer);
        // Verification also takes the processing configuration hash, so a policy verifies only
        // together with the configuration it was issued for.
        var (policy, hash) = DocumentPolicyVerifier.VerifyCurrentDocument(signed, f.Issuer, f.Scope, "1.0.0", Processing.Hash(), Now);
        Assert.Equal(policy.Hash(), hash);

        // Any configuration hash other than the one the policy names is a conflict, even when the
        // signature is valid.
        Refused("document_configuration_conflict", () => DocumentPolicyVerifier.VerifyDocument(signed, f.Issuer, f.Scope, "1.0.0", H('9')));
        Refused("policy_expired", () => DocumentPolicyVerifier.RequireCurrent(policy, Now.AddDays(1)));
        // A raw retention of 25 hours is over the limit, and a start 31 days ahead is outside the
        // window.
        Refused("document_policy_limits", () => (f.Document() with { RawRetentionHours = 25 }).Validate());
        Refused("document_policy_window", () => (f.Document() with { ValidFrom = Now.AddDays(31) }).Validate());
    }

    [Fact]
    public void CampaignsMoveThroughReviewAndGateEachKindOfPolicy()
    {
        using var f = new FoundationFixture();
        var p1 = f.P1();
        // Each definition names one source and maps it to the policy hash given, so changing the
        // hash changes which policy the campaign admits.
        CampaignDefinition Definition(string hash) => new(f.Decision, "Mjerenje obrade narudžbi", "ugovor", "voditelj", "owner", [f.Scope.SourceId],
            ["ralbevia.lab", "csv.business-log", "ralbevia.browser.lab", "ralbevia.document.upload"], Now.AddDays(-2), Now.AddDays(60), 60, H('a'), "SEC-1", "DPIA-1",
            ImmutableDictionary<Guid, string>.Empty.Add(f.Scope.SourceId, hash));
        // A draft starts at version 1, and each transition adds one.
        var draft = new CampaignSnapshot(1, "DRAFT", Definition(CampaignDefinition.PolicyHash(p1)), "admin");
        // The blockers are reported in this order: security approval, then process-owner approval,
        // then state.
        Assert.Equal<string>(["security_approval_required", "process_owner_approval_required", "campaign_state_not_ready"], draft.ActivationBlockers(Now));

        var review = draft.Transition("submit", "admin", "administrator", Now)
            .Transition("security_approve", "privacy", "privacy", Now);
        // The approver is checked by name: "someone" is refused where "owner" is accepted.
        Refused("campaign_transition_denied", () => review.Transition("approve", "someone", "process_owner", Now));
        // The only change here is CreatedBy; once the approver is also the creator, approval is
        // refused.
        Refused("campaign_transition_denied", () => (review with { CreatedBy = "owner" }).Transition("approve", "owner", "process_owner", Now));
        var approved = review.Transition("approve", "owner", "process_owner", Now);
        // Three transitions take version 1 to 4, and both approvers are recorded.
        Assert.Equal((4L, "APPROVED", "privacy", "owner"), (approved.Version, approved.State, approved.SecurityApprovedBy, approved.ApprovedBy));
        Assert.Empty(approved.ActivationBlockers(Now));
        var active = approved.Transition("activate", "admin", "administrator", Now);
        active.RequireActive(p1, Now);
        // Policy 1.0.1 hashes differently from the hash the campaign names, so it is inactive.
        Refused("campaign_inactive", () => active.RequireActive(f.P1("1.0.1"), Now));
        // At exactly ValidUntil the policy is already inactive, so the end of the window is
        // exclusive.
        Refused("campaign_inactive", () => active.RequireActive(p1, p1.ValidUntil));

        // CSV, browser and document policies are each active only under a campaign naming their hash.
        CampaignSnapshot Under(string hash) => active with { Definition = Definition(hash) };
        var (csv, browser, document) = (f.Csv(), f.Browser(), f.Document());
        Under(csv.Hash()).RequireActive(csv, Now);
        Under(browser.Hash()).RequireActive(browser, Now);
        Under(document.Hash()).RequireActive(document, Now);
        // Changing the CSV retention changes its hash away from the one the campaign names.
        Refused("campaign_inactive", () => Under(csv.Hash()).RequireActive(csv with { RawRetentionHours = 23 }, Now));
        // The browser hash still matches, but lowering the campaign's retention to 10 days makes
        // the campaign refuse the policy.
        Refused("campaign_inactive", () => (Under(browser.Hash()) with { Definition = Definition(browser.Hash()) with { RetentionDays = 10 } }).RequireActive(browser, Now));
        // The security approver is set to "admin", the name the draft was created with, and the
        // campaign then counts as inactive.
        Refused("campaign_inactive", () => (Under(document.Hash()) with { SecurityApprovedBy = "admin" }).RequireActive(document, Now));
        // "ABC" in place of a policy hash leaves the definition incomplete.
        Refused("campaign_incomplete", () => Definition("ABC").Validate());
    }

    [Fact]
    public void CsvSourcePoliciesHashOnlyWhenValid()
    {
        using var f = new FoundationFixture();
        var policy = f.Csv();
        // The hash depends only on content, so a field-for-field copy hashes the same.
        Assert.Equal(policy.Hash(), (policy with { }).Hash());
        Assert.NotEqual(policy.Hash(), (policy with { Mapping = policy.Mapping with { ObjectType = "invoice" } }).Hash());

        // Hash validates first, so an unsupported mapping version is refused before any digest is
        // computed.
        Refused("csv_policy_mapping", () => (policy with { Mapping = policy.Mapping with { Version = "9.0.0" } }).Hash());
        Refused("csv_policy_identity", () => (policy with { NoticeSha256 = H('A') }).Validate());
        // A window whose end equals its start is empty and is refused.
        Refused("csv_policy_window", () => (policy with { EventTo = policy.EventFrom }).Validate());
        Refused("csv_policy_limits", () => (policy with { RawRetentionHours = 25 }).Validate());
    }
}
