/*
 * Verifies a renewal chain of signed source identity rosters, ordered oldest to newest. The newest
 * roster is checked at the current time. Each earlier roster is checked as of its successor's
 * issue time, must be strictly older than that successor, and must match it apart from its
 * timestamps.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralbevia.Foundation;

public sealed record SourceIdentityRosterEvidence(byte[] Raw, string Sha256);

public static class SourceIdentityRosterRenewal
{
    public const int MaximumChainLength = 64;

    public static SourceIdentityRoster Verify(
        IReadOnlyList<SourceIdentityRosterEvidence> chain,
        ECDsa issuer,
        SourceIdentityRosterRequest expected,
        DateTimeOffset now)
    {
        if (chain is null || chain.Count is < 2 or > MaximumChainLength)
            throw new ContractException("source_identity_renewal_bound");

        // Each payload is copied first, so changes to the caller's arrays after this point cannot
        // affect what is verified.
        var owned = new SourceIdentityRosterEvidence[chain.Count];
        for (var index = 0; index < owned.Length; index++)
        {
            if (chain[index] is not { Raw: { Length: > 0 and <= SourceIdentityRosterProof.Maximum } raw } evidence)
                throw new ContractException("source_identity_renewal_bound");
            owned[index] = new SourceIdentityRosterEvidence(raw.ToArray(), evidence.Sha256);
        }

        var refreshed = SourceIdentityRosterProof.Verify(
            owned[^1].Raw,
            owned[^1].Sha256,
            issuer,
            expected,
            now);
        // Walking backward, each earlier roster is verified as of the IssuedAt of the entry after
        // it, rather than now.
        var checkedLater = refreshed;
        for (var index = owned.Length - 2; index >= 0; index--)
        {
            var earlier = SourceIdentityRosterProof.Verify(
                owned[index].Raw,
                owned[index].Sha256,
                issuer,
                expected,
                checkedLater.IssuedAt);
            // Equal IssuedAt or ExpiresAt values are rejected, so both must strictly increase
            // along the chain.
            if (earlier.IssuedAt >= checkedLater.IssuedAt || earlier.ExpiresAt >= checkedLater.ExpiresAt)
                throw new ContractException("source_identity_renewal_order");

            // With the later timestamps copied in, byte-equal encodings show that nothing but the
            // timestamps changed.
            var normalized = earlier with
            {
                IssuedAt = checkedLater.IssuedAt,
                ExpiresAt = checkedLater.ExpiresAt
            };
            if (!SourceIdentityRosterProof.Encode(normalized)
                .AsSpan()
                .SequenceEqual(SourceIdentityRosterProof.Encode(checkedLater)))
            {
                throw new ContractException("source_identity_renewal_inventory_changed");
            }

            checkedLater = earlier;
        }

        return refreshed;
    }
}
