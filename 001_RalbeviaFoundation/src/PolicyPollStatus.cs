namespace Ralbevia.Foundation;

/// <summary>
/// Values are fixed explicitly so stored or transmitted numbers keep their meaning.
/// </summary>
public enum PolicyPollStatus
{
    Current = 0,
    Changed = 1,
    Denied = 2,
    Invalid = 3,
    Unavailable = 4,
}
