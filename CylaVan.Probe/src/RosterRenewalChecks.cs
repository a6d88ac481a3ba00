/*
 * Runs a self-check of signed source identity roster renewal and returns a summary of which cases
 * passed. Roster records are signed with a local P-256 issuer key and pinned by SHA-256. Chains of
 * them are then given to the renewal verifier at chosen observation times. One overlapping,
 * unchanged successor has to be accepted. Each broken chronology, signer, pin, content change or
 * chain shape has to fail with a ContractException. Any other outcome throws at once with the
 * check's label, so the returned list only ever holds the checks that passed.
 */
using System.Security.Cryptography;
using Ralbevia.Foundation;

static class RosterRenewalChecks
{
    internal static object Run()
    {
        // Every verification trusts only this key; the second key signs proofs that must count as
        // foreign.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        List<string> checks = new();
        // Fixed UTC base time; every issue, expiry and observation time below is a minute offset
        // from it.
        var t = new DateTimeOffset(2026, 10, 11, 0, 0, 0, TimeSpan.Zero);
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var request = new SourceIdentityRosterRequest(
            "cylavan.source-identity-roster-request.v1",
            Guid.NewGuid(),
            Guid.NewGuid(),
            new string('a', 64),
            scope,
            new string('b', 64),
            "source-key",
            new string('c', 64));
        void Pass(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }
        // Only a ContractException counts as the expected rejection. Any other exception escapes
        // unchanged, and a normal return fails the check.
        void TypedRejection(Action run, string label)
        {
            try { run(); }
            catch (ContractException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // Signs with the trusted issuer unless another key is given. The pin is the lowercase hex
        // SHA-256 of exactly the encoded bytes.
        SourceIdentityRosterEvidence Evidence(SourceIdentityRoster roster, ECDsa? signer = null)
        {
            var raw = SourceIdentityRosterProof.EncodeSigned(
                SourceIdentityRosterProof.Sign(roster, signer ?? issuer));
            return new(raw, Convert.ToHexStringLower(SHA256.HashData(raw)));
        }
        // The default observation time is t+25. That is after the original expires (t+20) but
        // inside the renewed window (t+15 to t+35).
        SourceIdentityRoster Verify(
            SourceIdentityRosterEvidence[] entries,
            DateTimeOffset? now = null)
            => SourceIdentityRosterRenewal.Verify(
                entries,
                issuer,
                request,
                now ?? t.AddMinutes(25));

        var original = new SourceIdentityRoster(
            "cylavan.source-identity-roster.v1",
            request,
            true,
            "source-key",
            [new("source-key", request.ClientCertificateSha256, new string('d', 64))],
            [],
            t,
            t.AddMinutes(20),
            "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
        // The successor overlaps its predecessor by five minutes (t+15 to t+20) and changes
        // nothing except its validity window.
        var renewed = original with { IssuedAt = t.AddMinutes(15), ExpiresAt = t.AddMinutes(35) };
        var a = Evidence(original);
        var b = Evidence(renewed);
        // Copy of the encoded bytes, taken so the check at the end can show they were not altered.
        var originalBytes = a.Raw.ToArray();

        // Accepts the result if it is record-equal to the successor or encodes to the same bytes,
        // so equality is not tied to how collection members compare.
        Pass(Verify([a, b]) == renewed ||
            SourceIdentityRosterProof.Encode(Verify([a, b],
                t.AddMinutes(25)))
            .SequenceEqual(SourceIdentityRosterProof.Encode(renewed)),
            "expired original accepted only through signed overlapping unchanged successor");
        // The single-proof verifier still rejects the original alone at t+25, so only the chain
        // path can accept it.
        TypedRejection(() =>
            SourceIdentityRosterProof.Verify(a.Raw, a.Sha256, issuer, request, t.AddMinutes(25)),
            "ordinary original verification still rejects expiry");
        // Observing at exactly t+35 fails, while t+35 minus one tick would still be inside the
        // window.
        TypedRejection(() => Verify([a, b], renewed.ExpiresAt), "latest expiry is exclusive");
        TypedRejection(() => Verify([a, b], renewed.IssuedAt.AddTicks(-1)), "future successor rejected");
        // A successor issued exactly at t+20, the predecessor's expiry, does not overlap it. A
        // successor issued at t+21 leaves a one-minute gap.
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { IssuedAt = original.ExpiresAt, ExpiresAt = t.AddMinutes(40) }),
        ]), "renewal at expired boundary rejected");
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { IssuedAt = t.AddMinutes(21), ExpiresAt = t.AddMinutes(40) }),
        ]), "gap cannot revive expired proof");
        TypedRejection(() => Verify([a, a], t.AddMinutes(1)), "duplicate signed proof cannot extend window");
        // A successor that does not push expiry past t+20 is rejected even while both proofs are
        // still live at t+16.
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { ExpiresAt = original.ExpiresAt }),
        ], t.AddMinutes(16)), "nonextended expiry rejected");
        TypedRejection(() => Verify([b, a], t.AddMinutes(16)), "reversed chronology rejected");
        TypedRejection(() => Verify([a, Evidence(renewed, other)]), "foreign successor issuer rejected");
        TypedRejection(() => Verify([Evidence(original, other), b]), "foreign predecessor issuer rejected");
        TypedRejection(() => Verify([a with { Sha256 = new string('e', 64) }, b]), "changed predecessor pin rejected");
        TypedRejection(() => Verify([a, b with { Sha256 = new string('e', 64) }]), "changed successor pin rejected");
        TypedRejection(() => Verify([a, Evidence(renewed with { SourceRevoked = false })]), "revocation state cannot change through continuity");
        // These cases change roster content: key material, certificate set, active key, rotation
        // history or request binding. Each must break continuity even though it is validly signed.
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { Certificates = [renewed.Certificates[0] with { SpkiSha256 = new string('e', 64) }] }),
        ]), "same key identifier with changed SPKI rejected");
        SourceCertificateIdentity extra = new("extra-key", new string('e', 64), new string('f', 64));
        TypedRejection(() => Verify([
            a,
            Evidence((renewed with {
                Certificates = [.. renewed.Certificates, extra],
            })),
        ]), "expanded certificate roster rejected");
        TypedRejection(() => Verify([
            a,
            Evidence((renewed with {
                Certificates = [.. renewed.Certificates, extra],
                ActiveSourceKeyId = "extra-key",
            })),
        ]), "active identity change rejected");
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { Rotations = [new(
                Guid.NewGuid(),
                "source-key",
                null,
                new string('e', 64),
                null,
                "cancelled_without_certificate"
            )] }),
        ]), "new rotation history rejected");
        TypedRejection(() => Verify([
            a,
            Evidence(renewed with { Request = request with { UninstallId = Guid.NewGuid() } }),
        ]), "different uninstall binding rejected");
        // Chain-shape limits: no links, a single link, one link over the maximum length, and empty
        // raw bytes carrying a valid pin.
        TypedRejection(() => Verify(Array.Empty<SourceIdentityRosterEvidence>()), "empty chain rejected");
        TypedRejection(() => Verify([b]), "singleton is not renewal");
        TypedRejection(() => Verify([.. Enumerable.Repeat(b, SourceIdentityRosterRenewal.MaximumChainLength + 1)]), "oversized chain rejected");
        TypedRejection(() => Verify([a, new SourceIdentityRosterEvidence([], b.Sha256)]), "empty evidence rejected");
        // Same instant as t+25, but expressed with a +01:00 offset, and rejected for that reason
        // alone.
        TypedRejection(() => Verify([a, b], t.AddMinutes(25).ToOffset(TimeSpan.FromHours(1))), "non UTC observation rejected");
        // Link i runs from t+15i to t+15i+20, so each link overlaps the next by five minutes. The
        // check below expects the last link at index 63, issued t+945, and observes it one minute
        // later.
        var d = Enumerable.Range(0, SourceIdentityRosterRenewal.MaximumChainLength)
            .Select(i => Evidence(original with {
                IssuedAt = t.AddMinutes(i * 15),
                ExpiresAt = t.AddMinutes(i * 15 + 20),
            })).ToArray();
        var e = Verify(d, t.AddMinutes(946));
        Pass(e.IssuedAt == t.AddMinutes(945) &&
            e.Status == "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT",
            "bounded 64-link chain retains remote evidence only status");
        var gap = d.ToArray();
        // Link 30 normally runs t+450 to t+470. Moving it to start at t+456 leaves a one-minute
        // gap after link 29 ends at t+455, while the final link is unchanged.
        gap[30] = Evidence(original with {
            IssuedAt = t.AddMinutes(456),
            ExpiresAt = t.AddMinutes(476),
        });
        TypedRejection(() => Verify(gap, t.AddMinutes(946)), "intermediate historical gap rejected even when latest signature valid");
        // The first evidence still holds its original bytes and pin after every verification
        // above.
        Pass(a.Raw.SequenceEqual(originalBytes) &&
            a.Sha256 == Convert.ToHexStringLower(SHA256.HashData(a.Raw)),
            "original evidence bytes retain their pin");
        // Summary object. Its extra fields report the stages this probe does not run.
        return new
        {
            status = "SIGNED_ROSTER_CONTINUITY_COMPONENT_PASS",
            checks,
            services_bound = "NOT_IMPLEMENTED",
            renewal_helper_or_controller_ipc = "NOT_RUN",
            elevated_service_renewal = "NOT_RUN",
        };
    }
}
