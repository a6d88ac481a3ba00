/*
 * Re-checks an uninstall request's copied control evidence against a capture plan and returns an
 * observation of the result. VerifyCore drives the work. Its local Original reads a file only
 * after pinning it to exactly one plan entry by path, size and SHA-256, and its local Exact finds
 * the single plan entry of a kind. Decoded documents are cross-bound by hash or exact bytes, and
 * the set of captured files must match, by kind and scope, the set that the request, the inventory
 * rosters and any renewal imply. Each member is then checked through VerifySignedProfileCore,
 * which calls VerifySqlHistoryCore. The caller's `current` callback is invoked between reads and
 * steps, and any failed check throws InvalidDataException carrying a short code.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal static class RecoveredControlTrustVerification
{
    /// <summary>
    /// Every check in this class goes through here, so a failure always surfaces as an
    /// InvalidDataException whose message is the given code.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok)
            throw new InvalidDataException(code);
    }

    /// <summary>
    /// Verifies one member's copied profile, then its update history. The issuer key is opened from
    /// the control-mapped path, while the recovered profile record itself is passed on unchanged.
    /// The release key bytes come from `trust`, and VerifyCore passes its pinned Original reader
    /// for that.
    /// </summary>
    internal static void VerifySignedProfileCore(InstallationUninstallRequest request,
        UninstallProfileInput member, CopiedControlProfile recovered,
        InstallationProfileCatalog catalog, Func<string, byte[]> trust,
        Func<string, string> control, DateTimeOffset at)
    {
        // `with` builds a new record, so recovered.Profile keeps its captured issuer path and only
        // this copy points at the control location.
        var profile = recovered.Profile with
        {
            IssuerPublicKeyPath = control(recovered.Profile.IssuerPublicKeyPath)
        };
        // The issuer stays open for the original-signature check only and is disposed when the
        // method returns or throws.
        using var issuer = profile.OpenIssuer();
        CopiedUninstallTrust.VerifyOriginalCore(request, member, recovered.Profile,
            recovered.Configuration, catalog, issuer, trust, at);
        // This runs only if the original verification did not throw, so history is never checked
        // for a profile whose signatures failed.
        VerifySqlHistoryCore(recovered.Configuration, recovered.Promotions,
            trust(member.ReleasePublicKeyPath), control);
    }

    /// <summary>
    /// Opens the release verifier from the key bytes and configuration, reads the current journal
    /// from its control path, then checks each promotion's signed operation in the journal it came
    /// from. With an empty promotions array, only the current journal is read.
    /// </summary>
    internal static void VerifySqlHistoryCore(ProfileUpdateConfiguration configuration,
        ConfigurationHandoffReceipt[] promotions, byte[] releaseKey,
        Func<string, string> control)
    {
        using var release = CopiedUninstallTrust.ReleaseCore(releaseKey, configuration);
        UpdateAcceptanceReadback.ReadCurrentJournal(control(configuration.JournalPath),
            release, configuration.Context);
        foreach (var promotion in promotions)
        {
            // Each promotion is read from its previous journal path and context, not from the
            // current one, and its acceptance must be signed under the same release key.
            var historical = UpdateAcceptanceReadback.ReadSignedOperation(
                control(promotion.Previous.JournalPath), promotion.UpdateId, release,
                promotion.Previous.Context);
            UninstallProfileHistory.RequireSignedAcceptance(promotion, historical, release);
        }
    }

    internal static RecoveredControlTrustObservation VerifyCore(
        InstallationUninstallRequest request, ControlTrustCapturePlan plan,
        Func<string, byte[]> readTrust, InventoryControlFile[] rows,
        Func<string, string> control, Func<byte[], string, bool, byte[]> decrypt,
        Action current, DateTimeOffset now, LateControlRenewalReplay? late = null)
    {
        // Reads an original file only if exactly one plan copy has that path under the catalog
        // path comparer. Zero matches or a duplicate entry fails with
        // "recovered_trust_exact_dependency" before anything is read.
        byte[] Original(string path)
        {
            current();
            var matches = plan.Copies.Where(c =>
                InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, path)).ToArray();
            Require(matches.Length == 1, "recovered_trust_exact_dependency");
            var bytes = readTrust(path);
            // The size is compared first, so with && short-circuiting the hash is only computed
            // when the byte count already matches.
            Require(bytes.Length == matches[0].Original.Bytes &&
                UninstallPackagePhase.Hash(bytes) == matches[0].Original.Sha256,
                "recovered_trust_dependency_hash");
            current();
            return bytes;
        }
        // Looks up a plan entry by kind without reading it. Two entries of the same kind fail just
        // as a missing one does.
        ControlTrustCopy Exact(string kind)
        {
            var matches = plan.Copies.Where(c => c.Kind == kind).ToArray();
            Require(matches.Length == 1, "recovered_trust_global_dependency");
            return matches[0];
        }
        current();
        // Only a zero offset is accepted, so 12:00+02:00 is rejected even though it denotes the
        // same instant as 10:00Z.
        Require(now.Offset == TimeSpan.Zero, "recovered_trust_utc");
        // The request rebuilt from the captured request file must encode to exactly the same bytes
        // as the request supplied by the caller.
        Require(InstallationUninstall.Encode(
            NativeRecoveredTrustInputs.RequestCore(plan,
                Original(Exact("UNINSTALL_REQUEST").Original.Path))).AsSpan().SequenceEqual(
            InstallationUninstall.Encode(request)), "recovered_trust_request_binding");
        // Manifests are decoded in request member order, each checked against that member's
        // recorded SHA-256.
        var manifests = request.Members.Select((m, i) => UninstallCleanupManifest.Decode(
            Original(m.CleanupManifestPath), m.CleanupManifestSha256)).ToArray();
        var inventory = UninstallFullCleanupDraft.DecodeInventory(
            Original(request.Inventory.Path), manifests);
        var identity = inventory.IdentityPlan ?? throw new InvalidDataException(
            "recovered_trust_identity_plan_required");
        var intentBytes = Original(Exact("CONTROL_INTENTS").Original.Path);
        var intents = NativeRecoveredControlInputs.IntentsCore(intentBytes, request);
        var phaseBytes = Original(Exact("PACKAGE_PHASE").Original.Path);
        // The stored phase bytes must re-serialize identically, so a record that decodes correctly
        // but was written with other spacing or property order is still rejected.
        var phase = JsonSerializer.Deserialize<PackagePhaseRecord>(phaseBytes) ??
            throw new InvalidDataException("recovered_trust_package_phase");
        Require(phaseBytes.AsSpan().SequenceEqual(
            JsonSerializer.SerializeToUtf8Bytes(phase)),
            "recovered_trust_package_phase_encoding");
        // Binds the control intents to this exact phase file by hash.
        Require(intents.PackagePhaseSha256 == UninstallPackagePhase.Hash(phaseBytes),
            "recovered_trust_control_phase_binding");
        // The catalog is read through `control` rather than Original, so it is not pinned by a
        // plan entry here. It is decoded against the request's versions root and owner SID.
        var catalog = InstallationProfileCatalogStore.Decode(UninstallSingleDataRemoval
            .Read(control(InstallationProfileCatalogStore.PathFor(request.VersionsRoot))),
            request.VersionsRoot, request.OwnerSid);
        InstallationUninstall.RequireRegistered(request, catalog);
        // scopes[i] lines up with request.Members[i]. LINQ Single throws
        // InvalidOperationException, not InvalidDataException, if no catalog profile or more than
        // one has the member's profile path.
        var scopes = request.Members.Select(m => catalog.Profiles
            .Single(p => p.ProfilePath == m.Runtime.ProfilePath).Scope).ToArray();
        UninstallControlIntents.RequirePackagePhaseCore(intents.Binding,
            intents.PackagePhaseSha256, phase, inventory.Identity.Packages, scopes);
        // The recovery plan is recomputed from the intents. Its hash must equal the plan's, and
        // the caller's rows must serialize, ordinally and in order, exactly like the recomputed
        // copies' originals.
        var expectedRecovery = NativeControlRecovery.PlanCore(intentBytes,
            intents.Candidates.Concat(intents.Deferred).Concat(
                intents.CompletedArchives).ToArray());
        Require(UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(
            expectedRecovery)) == plan.ControlRecoveryPlanSha256 &&
            JsonSerializer.Serialize(rows.ToArray()).Equals(
            JsonSerializer.Serialize(expectedRecovery.Copies.Select(c => c.Original).ToArray()),
            StringComparison.Ordinal), "recovered_trust_control_mapping_binding");
        var terminal = Exact("TERMINAL_DATA_BATCH");
        var phaseFile = Exact("TERMINAL_DATA_PHASE");
        // Both terminal files must share one directory under the catalog comparer and carry the
        // fixed names batch.json and data-phase.json.
        Require(InstallationProfileCatalogStore.Paths.Equals(
            Path.GetDirectoryName(terminal.Original.Path)!,
            Path.GetDirectoryName(phaseFile.Original.Path)!) &&
            Path.GetFileName(terminal.Original.Path) == "batch.json" &&
            Path.GetFileName(phaseFile.Original.Path) == "data-phase.json",
            "recovered_trust_terminal_data_paths");
        // The decoded value is discarded; the call is made for its checks, which throw on
        // mismatch.
        _ = RecoveredTerminalData.DecodeCore(Original(terminal.Original.Path),
            Original(phaseFile.Original.Path), inventory.Data, intents.Binding);
        var identityPhaseFile = Exact("TERMINAL_IDENTITY_PHASE");
        // The identity decode reads the data phase file again alongside the identity phase file
        // and the package phase record.
        _ = RecoveredTerminalIdentities.DecodeCore(inventory, intents.Binding,
            Original(phaseFile.Original.Path), Original(identityPhaseFile.Original.Path), phase);
        LateControlRenewalInputs? lateInputs = null;
        // In late mode, the anchors are recomputed from the plan and intents using the late
        // replay's own trust manifest and root binding hashes, and must equal the anchors it
        // carries.
        if (late != null)
        {
            var expectedLateAnchors = NativeLateControlRenewal.AnchorsCore(plan, intents,
                late.Anchors.TrustManifestSha256, late.Anchors.RootBindingSha256);
            Require(late.Anchors == expectedLateAnchors,
                "recovered_trust_late_original_terminal_anchors");
            lateInputs = UninstallLateControlRenewal.DecodeInputsCore(late.Inputs,
                late.InputsSha256, expectedLateAnchors, scopes);
        }
        var renewalMarker = plan.Copies.Where(c => c.Kind ==
            "RECOVERY_RENEWAL_INPUTS").ToArray();
        // More than one renewal inputs entry is rejected; none means the request is verified
        // without renewal.
        Require(renewalMarker.Length <= 1, "recovered_trust_renewal_mode");
        var renewal = renewalMarker.Length == 0 ? null :
            InstallationUninstallRenewal.DecodeCore(Original(renewalMarker[0].Original.Path),
                renewalMarker[0].Original.Sha256, plan.RequestSha256);
        if (renewal != null) InstallationUninstallRenewal.RequireMembersCore(renewal, scopes);
        // Maps each expected path to one kind and its scopes. Keys use the catalog path comparer,
        // so paths that compare equal share one entry.
        var expected = new Dictionary<string, (string Kind, List<SourceScope> Scopes)>(
            InstallationProfileCatalogStore.Paths);
        // A path may appear under one kind only. Scopes accumulate without repeats, so two members
        // sharing one release key path yield a single RELEASE_PUBLIC_KEY entry with both scopes.
        // Global files carry no scope.
        void expect(string path, string kind, SourceScope? scope = null)
        {
            if (!expected.TryGetValue(path, out var entry)) expected.Add(path, entry = (kind, new List<SourceScope>()));
            Require(entry.Kind == kind, "recovered_trust_kind_alias");
            if (scope != null && !entry.Scopes.Contains(scope)) entry.Scopes.Add(scope);
        }
        expect(Exact("UNINSTALL_REQUEST").Original.Path, "UNINSTALL_REQUEST");
        expect(request.Inventory.Path, "COMBINED_INVENTORY");
        expect(Exact("CONTROL_INTENTS").Original.Path, "CONTROL_INTENTS");
        expect(Exact("PACKAGE_PHASE").Original.Path, "PACKAGE_PHASE");
        expect(terminal.Original.Path, "TERMINAL_DATA_BATCH");
        expect(phaseFile.Original.Path, "TERMINAL_DATA_PHASE");
        expect(identityPhaseFile.Original.Path, "TERMINAL_IDENTITY_PHASE");
        for (var i = 0; i < request.Members.Length; i++)
        {
            var member = request.Members[i];
            var scope = scopes[i];
            expect(member.ReleasePublicKeyPath, "RELEASE_PUBLIC_KEY", scope);
            expect(member.ApprovalPath, "UNINSTALL_APPROVAL", scope);
            expect(member.SignaturePath, "APPROVAL_SIGNATURE", scope);
            expect(member.CleanupManifestPath, "CLEANUP_MANIFEST", scope);
            expect(member.RevocationReceiptPath, "REVOCATION_RECEIPT", scope);
        }
        // The identity plan's rosters must list the same scopes in the same order as the request
        // members.
        Require(identity.Inputs.Rosters.Select(r => r.Scope).SequenceEqual(scopes),
            "recovered_trust_original_roster_members");
        foreach (var input in identity.Inputs.Rosters) expect(input.Path, "ORIGINAL_SIGNED_ROSTER", input.Scope);
        if (renewal != null)
        {
            expect(renewalMarker[0].Original.Path, "RECOVERY_RENEWAL_INPUTS");
            expect(renewal.AttemptPath, "RECOVERY_ATTEMPT");
            expect(renewal.DataIntentsPath, "RECOVERY_DATA_INTENTS");
            expect(renewal.IdentityIntentsPath, "RECOVERY_IDENTITY_INTENTS");
            // The renewal's data operation directory must hold the same data-phase.json already
            // pinned as the terminal data phase.
            Require(InstallationProfileCatalogStore.Paths.Equals(phaseFile.Original.Path,
                Path.Combine(renewal.DataOperationDirectory, "data-phase.json")),
                "recovered_trust_renewed_data_phase_path");
            foreach (var member in renewal.Members)
            {
                expect(member.DocumentPath, "RENEWAL_DOCUMENT", member.Scope);
                expect(member.SignaturePath, "RENEWAL_SIGNATURE", member.Scope);
                expect(member.ApprovalPath, "RENEWED_APPROVAL", member.Scope);
                expect(member.ApprovalSignaturePath, "RENEWED_APPROVAL_SIGNATURE", member.Scope);
                expect(member.RevocationPath, "RENEWED_REVOCATION", member.Scope);
                expect(member.RosterPath, "RENEWED_ROSTER", member.Scope);
            }
        }
        // The plan must have as many copies as expected paths, and each copy's path must be
        // expected with the same kind and the same set of scopes.
        Require(expected.Count == plan.Copies.Length && plan.Copies.All(c =>
            expected.TryGetValue(c.Original.Path, out var e) && e.Kind == c.Kind &&
            e.Scopes.ToHashSet().SetEquals(c.Scopes)), "recovered_trust_complete_kind_scope_membership");
        // Each original roster is read through the plan pin and also checked against the hash
        // recorded in the inventory's identity inputs.
        var originalRosters = identity.Inputs.Rosters.Select(input =>
        {
            var bytes = Original(input.Path);
            Require(UninstallPackagePhase.Hash(bytes) == input.Sha256,
                "recovered_trust_original_roster_pin");
            return (JsonSerializer.Deserialize<SignedSourceIdentityRoster>(bytes,
                SourceIdentityRosterProof.Json) ?? throw new InvalidDataException(
                "recovered_trust_original_roster")).Roster;
        }).ToArray();
        // Rosters passed to the replay default to the originals. A renewal replaces them with its
        // roster files, and late inputs replace those again, read through late.Read rather than
        // Original.
        var renewedRosters = renewal is null ? originalRosters : renewal.Members.Select(m =>
            (JsonSerializer.Deserialize<SignedSourceIdentityRoster>(Original(m.RosterPath),
                SourceIdentityRosterProof.Json) ?? throw new InvalidDataException(
                "recovered_trust_renewed_roster")).Roster).ToArray();
        if (lateInputs != null) renewedRosters = lateInputs.Members.Select(m =>
            (JsonSerializer.Deserialize<SignedSourceIdentityRoster>(late!.Read(m.RosterPath),
                SourceIdentityRosterProof.Json) ?? throw new InvalidDataException(
                "recovered_trust_late_roster")).Roster).ToArray();
        // Replays the copied control rows under a draft request built from the uninstall request's
        // fields and each member's runtime, yielding the recovered profiles.
        var copied = CopiedControlReplay.ReadCore(new UninstallDraftRequest(
            "cylavan.uninstall-draft-request.v1", request.UninstallId, request.InstallationId,
            request.VersionsRoot, request.OwnerSid, request.CatalogSha256,
            request.Members.Select(m => m.Runtime).ToArray()), rows, control, renewedRosters,
            decrypt, current);
        string? dataIntentSha = null;
        string? identityIntentSha = null;
        // In renewal mode, the attempt and data intent journals are read under the intents
        // binding. The renewed identity intents must be byte-equal to intents recreated from the
        // inventory and the data phase, and both intent hashes are kept for the renewal check.
        if (renewal != null)
        {
            UninstallCleanupAttemptJournal.ReadCore(control(renewal.AttemptPath),
                intents.Binding);
            // Available files are flattened from every profile session and ordered ordinally by
            // path before the data intent journal is checked against them.
            var available = inventory.Data.Profiles.SelectMany(p => p.Sessions)
                .SelectMany(s => s.Files).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
            UninstallRemovalIntentJournal.ReadCore(control(renewal.DataIntentsPath),
                intents.Binding, available);
            dataIntentSha = UninstallPackagePhase.Hash(Original(renewal.DataIntentsPath));
            var dataPhaseBytes = Original(Path.Combine(renewal.DataOperationDirectory, "data-phase.json"));
            var original = UninstallIdentityIntents.CreateCore(inventory,
                intents.Binding, dataPhaseBytes);
            var renewedBytes = Original(renewal.IdentityIntentsPath);
            Require(renewedBytes.AsSpan().SequenceEqual(
                UninstallIdentityIntents.EncodeCore(original)),
                "recovered_trust_original_identity_intents");
            identityIntentSha = UninstallPackagePhase.Hash(renewedBytes);
        }
        for (var i = 0; i < request.Members.Length; i++)
        {
            current();
            var member = request.Members[i];
            var recovered = copied.Single(p => p.ProfilePath == member.Runtime.ProfilePath);
            // Without renewal or late inputs, decisions are checked at `now`. Otherwise the later
            // issuance wins: an approval at 10:00 and a revocation at 10:05 give 10:05.
            var decisionAt = now;
            if (renewal != null || late != null)
            {
                var oldApproval = JsonSerializer.Deserialize<UninstallApprovalDocument>(
                    Original(member.ApprovalPath)) ?? throw new InvalidDataException(
                    "recovered_trust_old_approval");
                var oldRevocation = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(
                    Original(member.RevocationReceiptPath), SourceRevocationProof.Json) ??
                    throw new InvalidDataException("recovered_trust_old_revocation");
                decisionAt = oldApproval.IssuedAt > oldRevocation.Receipt.IssuedAt ? oldApproval.IssuedAt
                    : oldRevocation.Receipt.IssuedAt;
            }
            // Passing Original as the trust reader means the release key bytes used for history
            // checks are also plan-pinned.
            VerifySignedProfileCore(request, member, recovered, catalog, Original, control, decisionAt);
            var roster = identity.Inputs.Rosters[i];
            // A separate issuer is opened for roster verification, again from the control-mapped
            // key path.
            using var issuer = (recovered.Profile with
            {
                IssuerPublicKeyPath = control(recovered.Profile.IssuerPublicKeyPath)
            }).OpenIssuer();
            var subject = new SourceIdentityRosterRequest(
                "cylavan.source-identity-roster-request.v1", request.UninstallId,
                request.InstallationId, request.CatalogSha256, recovered.Profile.Scope,
                recovered.Configuration.Context.PolicySha256, recovered.Profile.SourceKeyId,
                recovered.Profile.ClientCertificateSha256.ToLowerInvariant());
            // The original roster is verified at `now` in plain mode, or at its own IssuedAt once
            // a renewal or late replay applies.
            SourceIdentityRosterProof.Verify(Original(roster.Path), roster.Sha256, issuer,
                subject, renewal is null && late is null ? now : originalRosters[i].IssuedAt);
            if (renewal != null)
            {
                // Renewal members are matched by scope, whereas late members below are matched by
                // index.
                var renewed = renewal.Members.Single(m => m.Scope == recovered.Profile.Scope);
                using var release = CopiedUninstallTrust.ReleaseCore(
                    Original(member.ReleasePublicKeyPath), recovered.Configuration);
                var original = new RecoveryRenewalEvidence(Original(member.ApprovalPath),
                    Original(member.SignaturePath), Original(member.RevocationReceiptPath),
                    Original(roster.Path));
                var replacement = new RecoveryRenewalEvidence(Original(renewed.ApprovalPath),
                    Original(renewed.ApprovalSignaturePath), Original(renewed.RevocationPath),
                    Original(renewed.RosterPath));
                // The issuance time is `now`, or the time captured in the renewal document when a
                // late replay is present. The final callback supplies an issuer and policy read
                // from control-mapped paths.
                UninstallRecoveryRenewal.VerifyCore(Original(renewed.DocumentPath),
                    renewed.DocumentSha256, Original(renewed.SignaturePath), release,
                    recovered.Profile, recovered.Configuration,
                    intents.Binding, dataIntentSha!, identityIntentSha!, member.ApprovalSha256,
                    member.RevocationReceiptSha256, roster.Sha256, original, replacement,
                    late == null ? now : NativeLateControlRenewal.CapturedIssuanceCore(Original(renewed.DocumentPath)),
                    () =>
                    {
                        // Both the issuer key and the policy path are redirected through `control`
                        // for this copy only.
                        var profileCopy = recovered.Profile with
                        {
                            IssuerPublicKeyPath = control(recovered.Profile.IssuerPublicKeyPath),
                            PolicyPath = control(recovered.Profile.PolicyPath)
                        };
                        var currentPolicy = profileCopy.ReadPolicy();
                        return (profileCopy.OpenIssuer(), currentPolicy);
                    });
            }
            if (lateInputs != null)
            {
                var renewed = lateInputs.Members[i];
                using var release = CopiedUninstallTrust.ReleaseCore(
                    Original(member.ReleasePublicKeyPath), recovered.Configuration);
                var original = new RecoveryRenewalEvidence(Original(member.ApprovalPath),
                    Original(member.SignaturePath), Original(member.RevocationReceiptPath),
                    Original(roster.Path));
                // The replacement evidence is read through the late replay, while the original
                // evidence stays plan-pinned.
                var replacement = new RecoveryRenewalEvidence(late!.Read(renewed.ApprovalPath),
                    late.Read(renewed.ApprovalSignaturePath), late.Read(renewed.RevocationPath),
                    late.Read(renewed.RosterPath));
                current();
                UninstallLateControlRenewal.VerifyCore(late.Read(renewed.DocumentPath),
                    renewed.DocumentSha256, late.Read(renewed.SignaturePath), release,
                    recovered.Profile, recovered.Configuration, late.Anchors,
                    member.ApprovalSha256, member.RevocationReceiptSha256, roster.Sha256,
                    original, replacement, now,
                    () =>
                    {
                        var profileCopy = recovered.Profile with
                        {
                            IssuerPublicKeyPath = control(recovered.Profile.IssuerPublicKeyPath),
                            PolicyPath = control(recovered.Profile.PolicyPath)
                        };
                        return (profileCopy.OpenIssuer(), profileCopy.ReadPolicy());
                    });
                current();
            }
        }
        current();
        // The count is the number of recovered profiles. The renewal flag is set when either
        // renewal or late inputs were applied, and the remaining status fields are fixed strings.
        return new RecoveredControlTrustObservation("cylavan.recovered-control-trust-observation.v1", plan.RequestSha256,
            copied.Length, renewal is not null || late is not null, now,
            "COPIED_SIGNATURES_TYPED_HISTORY_AND_RENEWAL_ANCHORS_VERIFIED",
            "NOT_ADMITTED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
}
