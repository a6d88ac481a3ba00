/*
 * Enumerates five policy poll outcomes with fixed numeric values.
 */
namespace Ralbevia.Foundation;

public enum PolicyPollStatus
{
    Current = 0,
    Renewed = 1,
    Revoked = 2,
    Blocked = 3,
    Unreachable = 4,
}
