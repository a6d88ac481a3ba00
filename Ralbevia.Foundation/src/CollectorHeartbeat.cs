namespace Ralbevia.Foundation;

/// <summary>
/// Technical queue health sent to /v1/collector/heartbeat; it carries counters only, no event
/// content.
/// </summary>
public sealed record CollectorHeartbeat(
    Guid ReportId, Guid QueueId, DateTimeOffset ObservedAt, string CollectorVersion, long StorageBytes,
    long MaxBytes, bool QuotaActive, long QuotaStops, long ExpiredCount, long UnreportedExpiredCount)
{
    public void Validate(DateTimeOffset now)
    {
        // The observation must be UTC and may lead now by at most five seconds of clock skew; the
        // unreported expired events are a part of all expired events.
        if (ReportId == Guid.Empty || QueueId == Guid.Empty || ObservedAt.Offset != TimeSpan.Zero || ObservedAt > now.AddSeconds(5) ||
            !System.Version.TryParse(CollectorVersion, out var version) || version.Build < 0 || version.Revision >= 0 || version.ToString(3) != CollectorVersion ||
            StorageBytes < 0 || MaxBytes <= 0 || QuotaStops < 0 || ExpiredCount < 0 || UnreportedExpiredCount < 0 || UnreportedExpiredCount > ExpiredCount)
            throw new ContractException("heartbeat_invalid");
    }
}
