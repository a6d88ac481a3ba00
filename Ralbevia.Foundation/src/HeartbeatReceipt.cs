/*
 * Holds a report id and a receive time, compared by value.
 */
namespace Ralbevia.Foundation;

public sealed record HeartbeatReceipt(Guid ReportId, DateTimeOffset ReceivedAt);
