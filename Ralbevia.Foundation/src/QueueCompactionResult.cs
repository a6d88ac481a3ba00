namespace Ralbevia.Foundation;

/// <summary>
/// Status is complete, limit, busy or legacy_format; FreePages is the freelist left afterwards.
/// </summary>
public sealed record QueueCompactionResult(string Status, long FreePages, long BeforeBytes, long AfterBytes)
{
    public bool Complete => Status == "complete";
}
