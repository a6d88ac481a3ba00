using System.Collections.Immutable;

namespace Ralbevia.Foundation;

/// <summary>
/// P1 collection policy for Windows UI Automation capture: which application and elements may be
/// observed, and when. PolicyVerifier checks and signs it.
/// </summary>
public sealed record P1Policy(
    SourceScope Scope, string Version, DateTimeOffset IssuedAt, DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil, DateTimeOffset LeaseUntil, string TimeZone, int StartHour, int EndHour,
    ImmutableArray<DayOfWeek> Days, string ApplicationId, ImmutableArray<string> ElementIds,
    Guid ActivationDecisionId, string NoticeSha256, string PrivacyProfile = "P1");
