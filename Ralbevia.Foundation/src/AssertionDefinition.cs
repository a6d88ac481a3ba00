/*
 * Describes an assertion and checks it, and holds records for replacing an assertion or asking for
 * a versioned change to one. Validate tests every field in one condition and throws
 * ContractException "assertion_invalid", so the caller is not told which rule failed.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

public sealed record AssertionDefinition(string Subject, string Predicate, string Value, string SourceKind, string Owner, DateTimeOffset ValidFrom, DateTimeOffset ValidUntil, ImmutableArray<AssertionEvidence> Evidence, ImmutableArray<Guid> QuestionIds, string Derivation, decimal? Confidence = null)
{
    public void Validate()
    {
        // Both timestamps need a zero offset, and ValidFrom must come strictly before ValidUntil.
        // A null Confidence passes. Evidence needs 1 to 50 distinct entries, while QuestionIds may
        // be empty but not default. OBSERVED allows only "ui" evidence and IMPORTED only
        // "business".
        if (!Safe(Subject) || !Safe(Predicate) || !QuestionDefinition.Text(Value, 8000) || !QuestionDefinition.Text(Owner, 512) || !QuestionDefinition.Text(Derivation, 2000) || ValidFrom == default || ValidFrom.Offset != TimeSpan.Zero || ValidUntil.Offset != TimeSpan.Zero || ValidFrom >= ValidUntil || Confidence is < 0 or > 1 || SourceKind is not ("OBSERVED" or "IMPORTED" or "INFERRED" or "DECLARED") || Evidence.IsDefaultOrEmpty || Evidence.Length > 50 || Evidence.Any(e => e is null || e.EventId == Guid.Empty || e.Kind is not ("ui" or "business")) || Evidence.Distinct().Count() != Evidence.Length || QuestionIds.IsDefault || QuestionIds.Length > 50 || QuestionIds.Any(id => id == Guid.Empty) || QuestionIds.Distinct().Count() != QuestionIds.Length || SourceKind == "OBSERVED" && Evidence.Any(e => e.Kind != "ui") || SourceKind == "IMPORTED" && Evidence.Any(e => e.Kind != "business")) throw new ContractException("assertion_invalid");
    }

    /// <summary>
    /// Accepts 1 to 128 characters that start with a letter or digit, so "order:42/total" passes
    /// and "-x" fails. \z also rejects a trailing newline.
    /// </summary>
    internal static bool Safe(string? s) => s is not null && Regex.IsMatch(s, @"\A[A-Za-z0-9][A-Za-z0-9._:/-]{0,127}\z", RegexOptions.CultureInvariant);
}

public sealed record AssertionReplacement(Guid AssertionId, long Version);

public sealed record AssertionChange(Guid OperationId, long ExpectedVersion, string Action, AssertionDefinition? Definition = null, string? Reason = null, AssertionReplacement? Replacement = null);
