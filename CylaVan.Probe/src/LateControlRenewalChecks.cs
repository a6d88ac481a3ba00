/*
 * Runs the late-control renewal contract against a fixture that RecoveryRenewalChecks.Run hands to
 * the callback. One honest renewal document is encoded, signed and verified, and then many
 * single-field variants are each expected to be rejected. Each passing case appends its label to a
 * shared list, which the returned object carries as the ordered trail of passed cases. Verify and
 * Renew re-sign and re-pin every candidate with the release key by default, so most negatives get
 * past the envelope checks and must fail on content. A second half does the same for the inputs
 * manifest that ties each original member to its evidence file paths.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class LateControlRenewalChecks
{
    internal static object Run()
    {
        // Labels are appended in execution order. Some negative labels embed checks.Count, which
        // is read when the label string is built, before the case runs, so each suffix is the
        // number of cases passed so far and keeps the labels distinct.
        var checks = new List<string>();
        // A false condition throws a plain Exception carrying the label, which the Throws filter
        // below does not absorb.
        void Check(bool ok, string label) { if (!ok) { throw new Exception(label); } checks.Add(label); }
        void Throws(Action action, string label)
        {
            // Only these three contract-failure types count as a correct rejection. Any other
            // exception type propagates unchanged, and a normal return is itself reported as a
            // failure under the label.
            try { action(); } catch (Exception e) when (e is InvalidDataException or ContractException or System.Text.Json.JsonException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        RecoveryRenewalChecks.Run(null, f =>
        {
            // An unrelated P-256 key that signs envelopes and rosters which must be refused as
            // coming from a foreign signer.
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The expected anchors are the fixture binding plus eight 64-character pins built from
            // distinct characters, so they differ from each other and from the Pin('0') used in
            // the mutations.
            var anchors = new LateControlRenewalAnchors(
                f.Binding,
                Pin('6'), Pin('7'), Pin('8'), Pin('9'), Pin('a'), Pin('b'), Pin('c'), Pin('d'));
            // Each pin is the lowercase hex SHA-256 of the real fixture bytes, the same form
            // DocumentPin yields, so the honest case matches the supplied evidence exactly.
            var evidence = new RecoveryRenewalEvidencePins(
                DocumentPin(f.Original.Approval), DocumentPin(f.Original.Revocation), DocumentPin(f.Original.Roster),
                DocumentPin(f.Renewed.Approval), DocumentPin(f.Renewed.Revocation), DocumentPin(f.Renewed.Roster));
            // The honest document is valid from f.Now for ten minutes, which is inside the
            // one-hour limit tested below.
            var doc = new LateControlRenewalDocument(
                "cylavan.uninstall-late-control-renewal.v1", Guid.NewGuid(), f.Profile.Scope,
                anchors, evidence, f.Now, f.Now.AddMinutes(10),
                "EXPLICIT_REAPPROVAL_OF_ORIGINAL_TERMINAL_CONTROL_SCOPE_NO_NATIVE_GRANT");
            // Builds a separate ECDsa that holds only the issuer public key, taken through a
            // SubjectPublicKeyInfo export and import, and pairs it with the profile policy.
            // VerifyCore receives this through a delegate, and a null delegate is tested below.
            static (ECDsa, SignedPolicy) ReadSigner(RecoveryRenewalFixture fixture)
            {
                var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(fixture.Issuer.ExportSubjectPublicKeyInfo(), out _);
                return (key, fixture.Profile.ReadPolicy());
            }
            // Every optional argument defaults to its honest value, so a call overrides exactly
            // one input. The pin defaults to the hash of the bytes actually passed and the
            // envelope is re-signed over them, so altered bytes still carry a matching pin and a
            // valid signature.
            LateControlRenewalObservation Verify(
                byte[] raw, string? pin = null, ECDsa? signer = null, DateTimeOffset? now = null,
                RecoveryRenewalEvidence? old = null, RecoveryRenewalEvidence? fresh = null,
                LateControlRenewalAnchors? expected = null)
            {
                pin ??= DocumentPin(raw);
                // The IEEE P1363 format gives a fixed 64-byte r||s for P-256. A foreign signer
                // therefore produces a well-formed signature that differs only in key from
                // f.Release, which is always what VerifyCore is given as the release key.
                var envelope = (signer ?? f.Release).SignData(
                    raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return UninstallLateControlRenewal.VerifyCore(
                    raw, pin, envelope, f.Release, f.Profile, f.Configuration, expected ?? anchors,
                    evidence.OriginalApprovalSha256, evidence.OriginalRevocationSha256,
                    evidence.OriginalRosterSha256, old ?? f.Original, fresh ?? f.Renewed,
                    now ?? f.Now, () => ReadSigner(f));
            }
            // Encodes the honest document, or a supplied variant, and verifies it, optionally with
            // substituted renewed evidence.
            LateControlRenewalObservation Renew(
                LateControlRenewalDocument? renewal = null, RecoveryRenewalEvidence? fresh = null) =>
                Verify(UninstallLateControlRenewal.EncodeCore(renewal ?? doc), fresh: fresh);

            var observed = Renew();
            // The honest case must echo the profile scope and report every native or destructive
            // capability as not granted, not admitted or not confirmed.
            Check(observed.Scope == f.Profile.Scope && observed.NativeGraphAdmission == "NOT_ADMITTED"
                && observed.RemovalAuthorization == "NOT_GRANTED" && observed.UninstallCompletion == "NOT_CONFIRMED"
                && observed.CaptureAuthorization == "NOT_GRANTED",
                "actual P256 renewed evidence authenticates expired originals and terminal anchor metadata without native grants");

            // Kept as the reference encoding. The final check compares it with a fresh encoding of
            // doc.
            var raw = UninstallLateControlRenewal.EncodeCore(doc);
            Throws(() => Verify(raw, pin: Pin('0')), "independently trusted document pin mismatch denied");
            Throws(() => Verify(raw, signer: other), "foreign envelope signer denied");
            // Expiry is exclusive: verifying at exactly ExpiresAt (f.Now plus 10 minutes) must
            // fail.
            Throws(() => Verify(raw, now: doc.ExpiresAt), "exclusive renewal expiry denied");
            // One tick before IssuedAt counts as future issuance.
            Throws(() => Verify(raw, now: f.Now.AddTicks(-1)), "future issuance denied");
            // This is the same instant as f.Now but with a +01:00 offset. It must be refused, so
            // the verifier checks the offset itself and not only the instant.
            Throws(() => Verify(raw, now: f.Now.ToOffset(TimeSpan.FromHours(1))), "non UTC verification denied");

            // Each entry changes exactly one anchor or binding field, while Verify keeps passing
            // the unmodified anchors as expected.
            var mutations = new LateControlRenewalAnchors[]
            {
                anchors with { TrustManifestSha256 = Pin('0') },
                anchors with { RootBindingSha256 = Pin('0') },
                anchors with { ControlIntentsSha256 = Pin('0') },
                anchors with { ControlPlanSha256 = Pin('0') },
                anchors with { TerminalBatchSha256 = Pin('0') },
                anchors with { TerminalDataPhaseSha256 = Pin('0') },
                anchors with { TerminalIdentityPhaseSha256 = Pin('0') },
                anchors with { TerminalPackagePhaseSha256 = Pin('0') },
                anchors with { Binding = f.Binding with { RequestSha256 = Pin('0') } },
                anchors with { Binding = f.Binding with { InventorySha256 = Pin('0') } },
                anchors with { Binding = f.Binding with { FenceSha256 = Pin('0') } },
                anchors with { Binding = f.Binding with { CatalogSha256 = Pin('0') } },
                anchors with { Binding = f.Binding with { OwnerSid = "S-1-5-21-9" } },
                anchors with { Binding = f.Binding with { InstallationId = Guid.NewGuid() } },
                anchors with { Binding = f.Binding with { UninstallId = Guid.NewGuid() } },
                anchors with { Binding = f.Binding with { Profiles = 2 } }
            };
            for (var i = 0; i < mutations.Length; i++)
            {
                // A per-pass copy of the index, so the lambda's element and label refer to this
                // iteration.
                var index = i;
                // The mutated document is re-encoded, re-pinned and re-signed, which leaves the
                // comparison against the expected anchors as the only place it can fail.
                Throws(() => Renew(doc with { Anchors = mutations[index] }),
                    "resigned terminal or original anchor mutation denied " + index);
            }
            // Each entry changes one of the four scope identifiers.
            var foreignScopes = new SourceScope[]
            {
                f.Profile.Scope with { TenantId = Guid.NewGuid() },
                f.Profile.Scope with { ProjectId = Guid.NewGuid() },
                f.Profile.Scope with { CampaignId = Guid.NewGuid() },
                f.Profile.Scope with { SourceId = Guid.NewGuid() }
            };
            foreach (var scope in foreignScopes)
            {
                Throws(() => Renew(doc with { Scope = scope }),
                    "resigned foreign source scope denied " + checks.Count);
            }
            // Swaps one of the six evidence pins inside the signed document while the supplied
            // evidence bytes stay genuine, so the pin and its evidence disagree.
            var evidenceMutations = new RecoveryRenewalEvidencePins[]
            {
                evidence with { OriginalApprovalSha256 = Pin('0') },
                evidence with { OriginalRevocationSha256 = Pin('0') },
                evidence with { OriginalRosterSha256 = Pin('0') },
                evidence with { RenewedApprovalSha256 = Pin('0') },
                evidence with { RenewedRevocationSha256 = Pin('0') },
                evidence with { RenewedRosterSha256 = Pin('0') }
            };
            foreach (var pins in evidenceMutations)
            {
                Throws(() => Renew(doc with { Evidence = pins }),
                    "resigned original or renewed evidence substitution denied " + checks.Count);
            }
            // Replaces the original approval signature with a blank 64-byte array of P1363 length,
            // so the original evidence must still be signature-checked.
            Throws(() => Verify(raw, old: f.Original with { ApprovalSignature = new byte[64] }),
                "original approval signature remains required");
            Throws(() => Renew(fresh: f.Renewed with { ApprovalSignature = new byte[64] }),
                "new approval signature remains required");
            // Stretching the window from ten to twenty-one minutes, or starting it two minutes
            // early, must be refused against the renewed evidence.
            Throws(() => Renew(doc with { ExpiresAt = f.Now.AddMinutes(21) }),
                "renewal cannot outlive new evidence");
            Throws(() => Renew(doc with { IssuedAt = f.Now.AddMinutes(-2) }),
                "renewal cannot precede new evidence");
            // One hour plus one tick is the smallest step past the one-hour window limit.
            Throws(() => Renew(doc with { ExpiresAt = f.Now.AddHours(1).AddTicks(1) }),
                "renewal window over one hour denied");
            Throws(() => Renew(doc with { RenewalId = Guid.Empty }),
                "empty renewal identifier denied");
            Throws(() => Renew(doc with { Status = "REMOVE_NOW" }),
                "destructive grant status denied");
            // The older recovery-renewal protocol string inside an otherwise late-schema document.
            Throws(() => Renew(doc with { Protocol = "cylavan.uninstall-recovery-renewal.v1" }),
                "legacy protocol cannot claim terminal anchors");
            // A genuine document from the older encoder, pinned and signed afresh, fed into the
            // late verifier.
            Throws(() => Verify(UninstallRecoveryRenewal.EncodeCore(f.Document)),
                "actual legacy document cannot bypass late schema");
            // Appends a single space byte (0x20) after the canonical bytes. Verify then pins and
            // signs the padded bytes, so only a canonical-form comparison can reject them.
            var padded = new byte[raw.Length + 1];
            raw.CopyTo(padded, 0);
            padded[raw.Length] = 32;
            Throws(() => Verify(padded), "resigned noncanonical envelope denied");
            var extra = Encoding.UTF8.GetString(raw);
            // Drops the final character, expected to be the closing brace of the JSON object, and
            // re-closes the object with an extra property.
            extra = extra[..^1] + ",\"Unexpected\":true}";
            Throws(() => Verify(Encoding.UTF8.GetBytes(extra)), "resigned unknown envelope field denied");

            // Builds a renewed approval that differs only in its cleanup manifest pin and signs it
            // with the release key, so its signature is valid.
            var changedApproval = SignedUninstallApproval.Encode(
                JsonSerializer.Deserialize<UninstallApprovalDocument>(f.Renewed.Approval)! with
                {
                    CleanupManifestSha256 = Pin('0')
                });
            var changed = f.Renewed with
            {
                Approval = changedApproval,
                ApprovalSignature = f.Release.SignData(changedApproval, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            };
            // The document's renewed approval pin is updated to the changed bytes, so the only
            // obstacle left is the comparison with the original cleanup membership.
            Throws(() => Renew(
                doc with { Evidence = evidence with { RenewedApprovalSha256 = DocumentPin(changedApproval) } },
                changed), "valid fresh approval cannot expand original cleanup membership");
            var identityRoster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                f.Renewed.Roster, SourceIdentityRosterProof.Json)!.Roster;
            // A roster that the issuer signs properly but that marks the source as not revoked, so
            // it must fail on its content.
            var changedRoster = SourceIdentityRosterProof.EncodeSigned(
                SourceIdentityRosterProof.Sign(identityRoster with { SourceRevoked = false }, f.Issuer));
            Throws(() => Renew(
                doc with { Evidence = evidence with { RenewedRosterSha256 = DocumentPin(changedRoster) } },
                f.Renewed with { Roster = changedRoster }),
                "issuer signed nonrevoked fresh roster denied");
            // The unchanged roster content signed by the foreign key, with its pin matched in the
            // document.
            var forgedRoster = SourceIdentityRosterProof.EncodeSigned(
                SourceIdentityRosterProof.Sign(identityRoster, other));
            Throws(() => Renew(
                doc with { Evidence = evidence with { RenewedRosterSha256 = DocumentPin(forgedRoster) } },
                f.Renewed with { Roster = forgedRoster }),
                "foreign issuer roster denied even with matching new hash");

            // Lawful already-revoked reapproval keeps the historical source scope and changes nonterminal
            // evidence. Native-graph admission remains distinct and still fails closed.
            var revokedRoster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                f.Original.Roster, SourceIdentityRosterProof.Json)!.Roster with { SourceRevoked = true };
            // Re-signs the original roster, now marked revoked, with the genuine issuer key.
            var revokedOriginal = f.Original with
            {
                Roster = SourceIdentityRosterProof.EncodeSigned(
                    SourceIdentityRosterProof.Sign(revokedRoster, f.Issuer))
            };
            // The original roster pin must follow the new bytes, because VerifyCore takes the
            // original pins as separate arguments.
            var pinnedOriginal = evidence with { OriginalRosterSha256 = DocumentPin(revokedOriginal.Roster) };
            var revokedRaw = UninstallLateControlRenewal.EncodeCore(doc with { Evidence = pinnedOriginal });
            // VerifyCore is called directly because Verify always passes the unmodified evidence
            // pins and f.Original.
            var revokedObserved = UninstallLateControlRenewal.VerifyCore(
                revokedRaw, DocumentPin(revokedRaw),
                f.Release.SignData(revokedRaw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                f.Release, f.Profile, f.Configuration, anchors, pinnedOriginal.OriginalApprovalSha256,
                pinnedOriginal.OriginalRevocationSha256, pinnedOriginal.OriginalRosterSha256,
                revokedOriginal, f.Renewed, f.Now, () => ReadSigner(f));
            Check(revokedObserved.NativeGraphAdmission == "NOT_ADMITTED",
                "already revoked historical roster permits exact fresh reapproval without native authority");

            // Flips the lowest bit of the first signature byte, leaving document and pin intact.
            // Verify cannot express this case because it always re-signs.
            var corruptedSignature = f.Release.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            corruptedSignature[0] ^= 1;
            Throws(() => UninstallLateControlRenewal.VerifyCore(raw, DocumentPin(raw), corruptedSignature, f.Release,
                f.Profile, f.Configuration, anchors, evidence.OriginalApprovalSha256,
                evidence.OriginalRevocationSha256, evidence.OriginalRosterSha256, f.Original, f.Renewed, f.Now,
                () => ReadSigner(f)),
                "tampered envelope signature denied");
            // A null issuer-reader delegate must be rejected rather than answered some other way.
            Throws(() => UninstallLateControlRenewal.VerifyCore(raw, DocumentPin(raw),
                f.Release.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                f.Release, f.Profile, f.Configuration, anchors, evidence.OriginalApprovalSha256,
                evidence.OriginalRevocationSha256, evidence.OriginalRosterSha256, f.Original, f.Renewed, f.Now, null),
                "late verifier cannot fall back to missing original issuer files");

            // Every evidence path sits in the policy directory, and the document pin is the hash
            // of raw.
            var member = new RecoveryRenewalMemberInput(f.Profile.Scope,
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "late.json"), DocumentPin(raw),
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "late.sig"),
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "approval.json"),
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "approval.sig"),
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "revocation.json"),
                Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "roster.json"));
            // The manifest repeats the request, trust manifest, root binding and control plan pins
            // from the same anchors that DecodeInputsCore is given.
            var inputs = new LateControlRenewalInputs(
                "cylavan.uninstall-late-control-renewal-inputs.v1", f.Binding.RequestSha256,
                anchors.TrustManifestSha256, anchors.RootBindingSha256, anchors.ControlPlanSha256,
                new[] { member });
            byte[] CanonicalInputs(LateControlRenewalInputs value) => UninstallLateControlRenewal.EncodeInputsCore(value);
            // Encodes canonically, then decodes. The pin defaults to the hash of those exact bytes
            // and the expected scopes default to the single profile scope.
            LateControlRenewalInputs Decode(LateControlRenewalInputs value, SourceScope[]? scopes = null, string? pin = null)
            {
                var raw = CanonicalInputs(value);
                return UninstallLateControlRenewal.DecodeInputsCore(raw, pin ?? DocumentPin(raw),
                    anchors, scopes ?? new[] { f.Profile.Scope });
            }
            // The single decoded member must equal the member that was encoded.
            Check(Decode(inputs).Members.Single() == member, "canonical independently pinned input links exact original member");
            Throws(() => Decode(inputs, pin: Pin('0')), "fresh input independent pin mismatch denied");
            var inputMutations = new LateControlRenewalInputs[]
            {
                inputs with { RequestSha256 = Pin('0') },
                inputs with { TrustManifestSha256 = Pin('0') },
                inputs with { RootBindingSha256 = Pin('0') },
                inputs with { ControlPlanSha256 = Pin('0') }
            };
            for (var i = 0; i < inputMutations.Length; i++)
            {
                var changedInput = inputMutations[i];
                Throws(() => Decode(changedInput),
                    "fresh input original root or plan binding mutation denied " + checks.Count);
            }
            // An empty member list is refused.
            Throws(() => Decode(inputs with { Members = Array.Empty<RecoveryRenewalMemberInput>() }), "empty member input denied");
            // Listing the same member twice repeats its scope.
            Throws(() => Decode(inputs with { Members = new[] { member, member } }), "duplicate member scope denied");
            // A member whose signature path is the same file as its document path.
            Throws(() => Decode(inputs with
            {
                Members = new[] { member with { SignaturePath = member.DocumentPath } }
            }), "evidence path alias denied");
            // "bad" is not a 64-character hex pin.
            Throws(() => Decode(inputs with
            {
                Members = new[] { member with { DocumentSha256 = "bad" } }
            }), "invalid signed document pin denied");
            // A member scope that is absent from the expected original scopes.
            Throws(() => Decode(inputs with
            {
                Members = new[] { member with { Scope = f.Profile.Scope with { SourceId = Guid.NewGuid() } } }
            }), "foreign fresh input member denied");
            // Two original scopes are expected but only one member is supplied.
            Throws(() => Decode(inputs, new[] { f.Profile.Scope, f.Profile.Scope with { SourceId = Guid.NewGuid() } }),
                "incomplete original membership denied");
            var canonicalInputs = CanonicalInputs(inputs);
            var paddedInputs = new byte[canonicalInputs.Length + 1];
            canonicalInputs.CopyTo(paddedInputs, 0);
            paddedInputs[canonicalInputs.Length] = 32;
            // The padded bytes are re-pinned, so only the canonical check in DecodeInputsCore can
            // reject them.
            Throws(() => UninstallLateControlRenewal.DecodeInputsCore(paddedInputs, DocumentPin(paddedInputs),
                anchors, new[] { f.Profile.Scope }), "repinned noncanonical input denied");

            // A second member with its own scope and a distinct file for every evidence path.
            var second = member with
            {
                Scope = f.Profile.Scope with { SourceId = Guid.NewGuid() },
                DocumentPath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second.json"),
                SignaturePath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second.sig"),
                ApprovalPath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second-approval.json"),
                ApprovalSignaturePath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second-approval.sig"),
                RevocationPath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second-revocation.json"),
                RosterPath = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "second-roster.json")
            };
            // Profiles is raised to 2 to match the two-member manifest.
            var multipleAnchors = anchors with { Binding = f.Binding with { Profiles = 2 } };
            var multiple = inputs with { Members = new[] { member, second } };
            // The expected scope order is member first, then second.
            LateControlRenewalInputs DecodeMultiple(LateControlRenewalInputs value)
            {
                var raw = UninstallLateControlRenewal.EncodeInputsCore(value);
                return UninstallLateControlRenewal.DecodeInputsCore(raw, DocumentPin(raw),
                    multipleAnchors, new[] { member.Scope, second.Scope });
            }
            Check(DecodeMultiple(multiple).Members.Length == 2,
                "complete multiple member input preserves exact original order");
            // The same two members in swapped order, with a matching fresh pin.
            Throws(() => DecodeMultiple(multiple with { Members = new[] { second, member } }), "repinned member reordering denied");
            Throws(() => DecodeMultiple(multiple with { Members = new[] { member } }), "repinned omitted original member denied");
            // The second member's signature path aliases the first member's, across members.
            Throws(() => DecodeMultiple(multiple with
            {
                Members = new[] { member, second with { SignaturePath = member.SignaturePath } }
            }), "cross member evidence alias denied");
            // Re-encoding doc must reproduce raw byte for byte, so encoding is deterministic and
            // nothing above altered raw.
            Check(raw.AsSpan().SequenceEqual(UninstallLateControlRenewal.EncodeCore(doc)),
                "verification leaves original envelope bytes unchanged");
        });
        // Returned only when Run returns normally. The fixed markers state which native actions
        // this run did not exercise.
        return new
        {
            Result = "LATE_CONTROL_RENEWAL_SIGNED_CONTRACT_COMPONENT_PASS",
            Checks = checks,
            OriginatingPublicNetwork = "EXPECTED_TERMINAL_METADATA_NOT_NATIVE_PROOF",
            NativeGraphAdmission = "NOT_IMPLEMENTED",
            UninstallCompletion = "NOT_RUN",
            CaptureAuthorization = "NOT_RUN"
        };
    }

    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters.
    /// </summary>
    internal static string DocumentPin(byte[] raw) => Convert.ToHexStringLower(SHA256.HashData(raw));
    /// <summary>
    /// A string of 64 copies of c, the same length as a DocumentPin result.
    /// </summary>
    internal static string Pin(char c) => new(c, 64);
}
