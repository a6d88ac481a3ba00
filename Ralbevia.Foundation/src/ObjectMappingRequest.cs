/*
 * Carries a request to merge or split objects, and Validate rejects it if any field is out of
 * range.
 */
namespace Ralbevia.Foundation;

public sealed record ObjectMappingRequest(
    long ExpectedRevision,
    string Action,
    Guid[] ObjectIds,
    Guid[] EvidenceEventIds,
    string Reason)
{
    public void Validate()
    {
        // Null arrays and a null Reason fail too. Action is compared with ordinal case, and a
        // revision of zero is accepted.
        if (ExpectedRevision < 0 || Action is not ("MERGE" or "SPLIT") ||
            ObjectIds is not { Length: >= 1 and <= 100 } || ObjectIds.Any(x => x == Guid.Empty) ||
            ObjectIds.Distinct().Count() != ObjectIds.Length ||
            EvidenceEventIds is not { Length: >= 1 and <= 200 } || EvidenceEventIds.Any(x => x == Guid.Empty) ||
            EvidenceEventIds.Distinct().Count() != EvidenceEventIds.Length ||
            string.IsNullOrWhiteSpace(Reason) || Reason.Length > 2000) throw new ContractException("object_mapping_invalid");
    }
}
