/*
 * Queue storage byte limits; Validate requires MaxBytes of 1 MiB to 2 GiB and a reserve from 64
 * KiB to half of MaxBytes.
 */
namespace Ralbevia.Foundation;

public sealed record QueueStorageBudget(
    long MaxBytes = 2_147_483_648,
    long RecoveryReserveBytes = 16_777_216)
{
    public void Validate()
    {
        if (MaxBytes is < 1_048_576 or > 2_147_483_648 ||
            RecoveryReserveBytes < 65_536 ||
            RecoveryReserveBytes > MaxBytes / 2)
            throw new ContractException("queue_storage_configuration");
    }
}
