namespace Ralbevia.Foundation;

/// <summary>RetryAfter is the wait before the next poll; it is positive for Current and Unreachable.</summary>
public sealed record PolicyPollResult(PolicyPollStatus Status, TimeSpan RetryAfter);
