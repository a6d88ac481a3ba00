namespace Ralbevia.Foundation;

/// <summary>
/// Reported by a transport after a failed exchange; AnalystModelAdapter maps it to a review code.
/// Values are fixed explicitly so stored or transmitted numbers keep their meaning.
/// </summary>
public enum AnalystModelFailureCode
{
    Success = 0,
    Timeout = 1,
    Cancelled = 2,
    ResponseTooLarge = 3,
    Unavailable = 4,
}
