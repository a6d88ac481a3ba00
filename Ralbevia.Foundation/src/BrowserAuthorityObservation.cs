namespace Ralbevia.Foundation;

/// <summary>
/// What the profile authority confirmed: the locally computed binding and the campaign version.
/// Compared by value, so a later check that differs in either part counts as a change.
/// </summary>
public sealed record BrowserAuthorityObservation(BrowserProfileBinding Binding, long CampaignVersion);
