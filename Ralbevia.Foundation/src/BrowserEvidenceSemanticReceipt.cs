/*
 * Result of a passed browser evidence check: identity, head, content hashes and observation count.
 */
namespace Ralbevia.Foundation;

public sealed record BrowserEvidenceSemanticReceipt(
    SourceScope Scope,
    Guid StreamId,
    string HeadHash,
    string CutSha256,
    string RowsSha256,
    string? PolicyHistorySha256,
    int ObservationCount);
