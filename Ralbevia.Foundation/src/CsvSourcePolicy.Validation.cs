using Ralbevia.BusinessLog;
using Ralbevia.Documents;

namespace Ralbevia.Foundation;

public sealed partial record CsvSourcePolicy
{
    public void Validate()
    {
        if (Scope is null) throw new ContractException("csv_policy_scope");
        Scope.Validate();
        if (ActivationDecisionId == Guid.Empty || !DocumentContract.IsHash(NoticeSha256) ||
            (ConnectorConfigurationSha256 is not null && !DocumentContract.IsHash(ConnectorConfigurationSha256)) ||
            !System.Version.TryParse(Version, out var version) || version.Build < 0 || version.Revision >= 0 || version.ToString(3) != Version)
            throw new ContractException("csv_policy_identity");
        // Every timestamp must be UTC, and both the validity window and the event window must be
        // non-empty.
        if (new[] { ValidFrom, ValidUntil, EventFrom, EventTo }.Any(t => t.Offset != TimeSpan.Zero) || ValidFrom >= ValidUntil || EventFrom >= EventTo)
            throw new ContractException("csv_policy_window");
        try { CsvImport.ValidateMapping(Mapping); }
        catch (ImportException) { throw new ContractException("csv_policy_mapping"); }
        // Raw files are kept 1 to 24 hours and never longer than the normalized events, e.g. 1
        // normalized day allows at most 24 raw hours.
        if (MaxPendingJobs < 1 || MaxPendingBytes < 1 || RawRetentionHours is < 1 or > 24 ||
            NormalizedRetentionDays is < 1 or > 3650 || RawRetentionHours > NormalizedRetentionDays * 24)
            throw new ContractException("csv_policy_limits");
    }
}
