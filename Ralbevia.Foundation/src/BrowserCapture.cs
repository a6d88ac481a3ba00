/*
 * Issues and redeems single-use capture permits for one browser document, tied to a validated
 * policy and to an authority observation that was authenticated earlier. Issue checks the current
 * document context, queries the authority again, reads the context a second time and stores one
 * pending permit. Accept consumes that pending permit, checks the context again, validates the
 * submitted field values against the policy and queries the authority once more before returning
 * projected evidence. A generation counter and the pending slot are shared under one lock, so
 * Invalidate or a newer Issue makes any call still in progress fail. Both Issue and Accept must
 * finish within five seconds of the issue timestamp.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

public sealed record BrowserCapturePermit(string Protocol, string PolicyHash, string Session, string Nonce, string RouteTemplate, ImmutableArray<BrowserField> Fields);
public sealed record BrowserProjectedEvidence(string PolicyHash, string RouteTemplate, ImmutableDictionary<string, string> Fields);
/// <summary>
/// Issue must be called before Accept. Each Accept consumes the pending permit whether or not it
/// succeeds, so a failed Accept needs a new Issue.
/// </summary>
public sealed class BrowserCaptureGrant
{
    private readonly BrowserPolicy policy; private readonly BrowserAuthorityObservation authenticated;
    private readonly Func<CancellationToken, Task<BrowserAuthorityObservation>> authority; private readonly Func<BrowserDocumentContext> context;
    /// <summary>
    /// A random 32-byte session value, fixed for the life of this grant; Accept requires the
    /// presented permit to carry it.
    /// </summary>
    private readonly TimeProvider clock; private readonly string session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// generation counts Issue and Invalidate calls, and pending holds at most one outstanding
    /// permit; both are read and written only inside lock(sync).
    /// </summary>
    private long generation; private Pending? pending; private readonly object sync = new();
    public BrowserCaptureGrant(BrowserPolicy policy, BrowserAuthorityObservation authenticated, Func<CancellationToken, Task<BrowserAuthorityObservation>> authority, Func<BrowserDocumentContext> context, TimeProvider? clock = null)
    {
        // Rejects an observation whose campaign version is below 1, or whose binding differs from
        // one rebuilt from this policy and the observation's own key and certificate hash.
        policy.Validate(); if (authenticated.CampaignVersion < 1 || authenticated.Binding.PolicyHash != policy.Hash() || BrowserProfileBinding.Bind(policy, authenticated.Binding.PublicKeySpki, authenticated.Binding.CollectorCertificateSha256) != authenticated.Binding) throw new ContractException("browser_capture_identity");
        this.policy = policy; this.authenticated = authenticated; this.authority = authority; this.context = context; this.clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Bumping generation makes any Issue or Accept that already captured the old value fail at its
    /// final locked check.
    /// </summary>
    public void Invalidate() { lock (sync) { generation++; pending = null; } }
    private string Check(BrowserDocumentContext value)
    {
        // All four bounds apply: now must be at or after both IssuedAt and ValidFrom, and strictly
        // before both ValidUntil and LeaseUntil.
        DateTimeOffset now = clock.GetUtcNow(); if (now < policy.IssuedAt || now < policy.ValidFrom || now >= policy.ValidUntil || now >= policy.LeaseUntil) throw new ContractException("browser_capture_expired");
        // Only the top frame (FrameId 0) of an active, non-incognito tab in the policy's extension
        // and profile is accepted.
        if (value.ExtensionId != policy.ExtensionId || value.ProfileId != policy.BrowserProfileId || value.TabId < 0 || value.Generation < 0 || value.FrameId != 0 || value.Incognito || !value.Active || string.IsNullOrEmpty(value.DocumentId) || value.DocumentId.Length > 128 || value.Url is null || value.Url.Length > 8192) throw new ContractException("browser_capture_context");
        // The URL must be exactly the origin plus a path: https, with no user info, query or
        // fragment, and one or more segments of letters, digits, underscore or hyphen. Comparing
        // value.Url with the rebuilt string also rejects any spelling that differs from that
        // rebuilt form.
        if (!Uri.TryCreate(value.Url, UriKind.Absolute, out Uri? raw) || raw.Scheme != Uri.UriSchemeHttps || raw.UserInfo.Length != 0 || raw.GetLeftPart(UriPartial.Authority) != policy.Origin || raw.Query.Length != 0 || raw.Fragment.Length != 0 || value.Url != policy.Origin + raw.AbsolutePath || !Regex.IsMatch(raw.AbsolutePath, "^/[A-Za-z0-9_-]+(?:/[A-Za-z0-9_-]+)*$")) throw new ContractException("browser_capture_origin");
        // Route segments that begin with '{' match any actual segment, and the others must match
        // exactly. Example: /orders/42 splits into ["", "orders", "42"]. That matches
        // /orders/{id}, but not /orders/{id}/items, because the segment counts differ.
        string[] actual = raw.AbsolutePath.Split('/'); string[] routes = [.. policy.Routes.Where(route => { string[] expected = route.Split('/'); return expected.Length == actual.Length && expected.Select((part, i) => part.StartsWith('{') || part == actual[i]).All(x => x); })];
        // No match fails, and so does an ambiguous match, such as when both /orders/{id} and
        // /orders/42 are listed.
        if (routes.Length != 1) throw new ContractException("browser_capture_route");
        return routes[0];
    }
    /// <summary>
    /// The authority is queried again, and its answer must compare equal to the observation given
    /// at construction.
    /// </summary>
    private async Task Fresh(CancellationToken cancellation) { if (await authority(cancellation) != authenticated) throw new ContractException("browser_capture_authority"); }
    public async Task<BrowserCapturePermit> Issue(CancellationToken cancellation = default)
    {
        // Clearing pending and taking a new generation first means that an older permit can no
        // longer be accepted. Any concurrent Issue or Accept will then fail its final check.
        long attempt; lock (sync) { pending = null; attempt = ++generation; }
        // The route is taken from the first context read. issued is a monotonic timestamp used for
        // the five-second limits here and in Accept.
        BrowserDocumentContext before = context(); string route = Check(before); long issued = clock.GetTimestamp(); await Fresh(cancellation);
        // The second read guards against navigation during the authority await. The context must
        // equal the first one, no other Issue or Invalidate may have run, and less than five
        // seconds may have passed. The permit carries a fresh random nonce and the policy's field
        // list.
        BrowserDocumentContext after = context(); Check(after); lock (sync) { if (attempt != generation || before != after || clock.GetElapsedTime(issued) >= TimeSpan.FromSeconds(5)) throw new ContractException("browser_capture_changed"); BrowserCapturePermit permit = new("ralbevia.browser.capture.v1", policy.Hash(), session, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), route, policy.Fields); pending = new(permit, before, issued, attempt); return permit; }
    }
    public async Task<BrowserProjectedEvidence> Accept(BrowserCapturePermit permit, IReadOnlyDictionary<string, string> fields, CancellationToken cancellation = default)
    {
        // Taking pending out under the lock makes a permit single-use: a second Accept, or one
        // after a failure below, finds nothing.
        Pending attempt; lock (sync) { attempt = pending ?? throw new ContractException("browser_capture_missing"); pending = null; }
        // Every permit member must equal the stored one. Field lists are compared element by
        // element, and a default array is rejected before SequenceEqual is reached.
        if (permit.Protocol != attempt.Permit.Protocol || permit.PolicyHash != attempt.Permit.PolicyHash || permit.Session != attempt.Permit.Session || permit.Nonce != attempt.Permit.Nonce || permit.RouteTemplate != attempt.Permit.RouteTemplate || permit.Fields.IsDefault || !permit.Fields.SequenceEqual(attempt.Permit.Fields) || clock.GetElapsedTime(attempt.Issued) >= TimeSpan.FromSeconds(5)) throw new ContractException("browser_capture_permit");
        // The document must still be exactly the context captured at issue.
        BrowserDocumentContext before = context(); Check(before); if (before != attempt.Context) throw new ContractException("browser_capture_navigation"); if (fields.Count != policy.Fields.Length) throw new ContractException("browser_capture_fields");
        ImmutableDictionary<string, string>.Builder result = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        // Each policy field must be present, non-empty and within MaxChars. It must also be free
        // of C0 and C1 control characters, zero-width and bidirectional marks, invisible
        // formatting characters and the byte-order mark. Together with the count check above, any
        // submitted key outside the policy causes failure.
        foreach (BrowserField field in policy.Fields) { if (!fields.TryGetValue(field.Name, out string? value) || string.IsNullOrEmpty(value) || value.Length > field.MaxChars || Regex.IsMatch(value, "[\\u0000-\\u001f\\u007f-\\u009f\\u200b-\\u200f\\u202a-\\u202e\\u2060-\\u206f\\ufeff]")) throw new ContractException("browser_capture_fields"); result.Add(field.Name, value); }
        // The same final sequence as Issue: query the authority again, then read and check the
        // context again. Under the lock, the generation and context must be unchanged and the
        // five-second window, measured from issue time, must still be open.
        await Fresh(cancellation); BrowserDocumentContext after = context(); Check(after); lock (sync) { if (attempt.Generation != generation || before != after || clock.GetElapsedTime(attempt.Issued) >= TimeSpan.FromSeconds(5)) throw new ContractException("browser_capture_changed"); return new(policy.Hash(), attempt.Permit.RouteTemplate, result.ToImmutable()); }
    }
    /// <summary>
    /// State kept between Issue and Accept: the permit handed out, the context it was issued for,
    /// its timestamp and the generation it was issued under.
    /// </summary>
    private sealed record Pending(BrowserCapturePermit Permit, BrowserDocumentContext Context, long Issued, long Generation);
}
