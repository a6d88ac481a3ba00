/*
 * Runs an end-to-end self-check of signed rollback for two synthetic profiles inside a fresh temp
 * directory, and also hosts the child-process side of that check. Run builds the profiles, the
 * installation catalog, release-signed approvals and manifests, acceptance journals, and version
 * and configuration stores. It walks each profile from approval through pending lease to state and
 * configuration commits, pairing each success with Deny calls that must fail with one of five
 * exception types. It then records a two-member group attempt, round-trips a rollback request, and
 * relaunches the current executable three times with a phase and a JSON fixture. Those arguments
 * line up with Crash's phase, output and fixture parameters. Crash replays the first profile's
 * inputs and exits with 79 at the named point, after which Run inspects what the child left
 * behind.
 */
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

internal static class SignedRollbackChecks
{
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters. Every pin compared in this file is produced
    /// here; for example, the payload's hash becomes targetPin and also names the target directory
    /// under versions.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Child-process entry that replays the first profile's rollback from the CrashInput fixture.
    /// It re-verifies the approval against the Previous context at the current clock, so the child
    /// must start before the approval's five-minute expiry set by Run. The phase selects which
    /// callback calls Environment.Exit(79); Run treats any other outcome as failure.
    /// </summary>
    public static void Crash(string phase, string output, string fixture)
    {
        // Run writes the fixture with default JsonSerializer options, so byte arrays travel as
        // base64 strings and the keys arrive as SubjectPublicKeyInfo DER.
        CrashInput input = JsonSerializer.Deserialize<CrashInput>(File.ReadAllBytes(fixture))!;
        // No curve is passed here because ImportSubjectPublicKeyInfo takes the curve from the
        // encoded key.
        using var release = ECDsa.Create();
        release.ImportSubjectPublicKeyInfo(input.ReleasePublic, out _);
        using var issuer = ECDsa.Create();
        issuer.ImportSubjectPublicKeyInfo(input.IssuerPublic, out _);
        // This is the same Verify call as in Run, but on the fixture's approval bytes. The
        // returned AuthorizedContext, not the raw Previous context, is what the lease is acquired
        // with.
        SignedRollbackApproval rollback = SignedRollbackApproval.Verify(
            input.Approval, input.ApprovalSignature, release, input.Previous, DateTimeOffset.UtcNow);
        using PendingInstallationLease session = PendingInstallationLease.AcquireExisting(
            input.Profile, input.Journal, input.Id, input.ManifestPin, input.ReceiptPin,
            input.Manifest, input.Signature, input.Package, release, issuer,
            rollback.AuthorizedContext, DateTimeOffset.UtcNow, rollback);
        // For this phase, Run initializes the output store with Configuration before launching the
        // child. This commit moves it to Next, and the final delegate exits. Run then requires
        // that output reads back exactly as Next.
        if (phase == "after_configuration")
            ProfileConfigurationStore.Commit(
                output, input.Configuration, input.Next, input.Id, input.BindingPin, release,
                session.RequireCurrent, () => Environment.Exit(79));
        else
            InstallationAttemptJournal.BeginNew(
                output, session,
                () =>
                {
                    // The lease is rechecked before the exit, so a lease that is no longer current
                    // throws instead of reaching exit 79.
                    session.RequireCurrent();
                    // An exit from the first delegate, which is Run's before_commit case. Run then
                    // requires InspectRecovery on this output to fail.
                    if (phase == "before_commit") Environment.Exit(79);
                },
                () =>
                {
                    // An exit from the second delegate, which is Run's after_commit case. Run then
                    // requires InspectRecovery to return a binding whose action is rollback.
                    if (phase == "after_commit") Environment.Exit(79);
                });
        // This point is reached only if no phase callback exited. The unhandled exception gives a
        // non-79 exit code and writes to stderr, so the parent's check fails.
        throw new Exception("signed rollback child did not terminate");
    }

    /// <summary>
    /// The recovery flag adds the predecessor-history checks and RollbackRecoveryChecks.Verify. It
    /// also switches two reported values: rollback_receipts goes from 3 to 6, and
    /// signed_standalone_completion changes its label.
    /// </summary>
    public static object Run(bool recovery = false)
    {
        // Labels are appended in the order checks pass, and the list is returned to the caller.
        // The first failing Check or Deny throws with its own label as the message.
        var checks = new List<string>();
        // The "N" format gives 32 hex characters with no dashes, so each run gets its own
        // directory. The finally block deletes it recursively even when a check throws, so every
        // file created below, including the crash fixture, is gone once Run returns.
        string directory = Path.Combine(
            Path.GetTempPath(),
            "ralbevia-signed-rollback-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Two fresh P-256 keys are created. The release key signs approvals and manifests, and the
        // issuer key signs policies. Only their public halves are ever written to disk.
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            // A false condition aborts the whole run. Labels are recorded only for conditions that
            // held.
            void Check(bool ok, string label)
            {
                if (!ok) throw new Exception(label);
                checks.Add(label);
            }
            // A denial counts only when the action throws one of the five listed exception types.
            // Any other exception type escapes the filter and ends Run, and an action that returns
            // normally throws the label instead.
            void Deny(Action action, string label)
            {
                try { action(); }
                catch (Exception ex) when (ex is InvalidDataException or
                    JsonException or ContractException or IOException or SqliteException)
                { checks.Add(label); return; }
                throw new Exception(label);
            }

            // A single timestamp anchors every window. Policies are valid from now-1min to now+1h,
            // and approvals from now-1min to now+5min. The later probes at now+6min and now-2min
            // fall just outside the approval window.
            var now = DateTimeOffset.UtcNow;
            Guid tenantId = Guid.NewGuid();
            Guid projectId = Guid.NewGuid();
            Guid campaignId = Guid.NewGuid();
            // The package bytes are never installed anywhere. Only their hash, targetPin, and
            // their length enter the documents.
            byte[] payload = "SYNTHETIC ROLLBACK PACKAGE NEVER INSTALLED"u8.ToArray();
            string targetPin = Hash(payload);
            string fromPin = new('b', 64);
            string versions = Path.Combine(directory, "versions");
            Directory.CreateDirectory(versions);
            var profiles = new List<CollectorProfile>();
            var contexts = new List<UpdateContext>();
            var registered = new List<RegisteredInstallationProfile>();
            // Two profiles are built under directory/0 and directory/1. They share tenant, project
            // and campaign, and each gets its own new SourceId, so their scopes differ only by
            // source.
            for (int i = 0; i < 2; i++)
            {
                string profileDirectory = Path.Combine(directory, i.ToString());
                Directory.CreateDirectory(profileDirectory);
                var scope = new SourceScope(tenantId, projectId,
                    campaignId, Guid.NewGuid());
                var profile = new CollectorProfile(
                    "ralbevia.synthetic-lab.v1", scope,
                    Path.Combine(profileDirectory, "policy.json"),
                    Path.Combine(profileDirectory, "issuer.pem"),
                    new('a', 64), "lab.key", "https://localhost/v1/ingest/batches");
                var localPolicy = PolicyVerifier.Sign(new P1Policy(
                    scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1),
                    now.AddHours(1), now.AddHours(1), "Europe/Zagreb",
                    0, 24, [DayOfWeek.Monday], "ralbevia.lab", ["order.save"],
                    Guid.NewGuid(), new('a', 64), "P1"), issuer);
                File.WriteAllBytes(profile.PolicyPath,
                    JsonSerializer.SerializeToUtf8Bytes(localPolicy, PolicyVerifier.JsonOptions));
                // A lock file is already present beside the policy before any lease is taken, and
                // the rest of the run proceeds with it in place.
                File.WriteAllText(profile.PolicyPath + ".use.lock", "SYNTHETIC EXISTING LOCK");
                File.WriteAllText(profile.IssuerPublicKeyPath, issuer.ExportSubjectPublicKeyInfoPem());
                // The profile is serialized once, and the same bytes are both written and hashed.
                // The registered entry therefore pins exactly what is on disk, and rewriting
                // profile.json afterwards would break that pin.
                string profilePath = Path.Combine(profileDirectory, "profile.json");
                byte[] profileBytes = JsonSerializer.SerializeToUtf8Bytes(
                    profile, PolicyVerifier.JsonOptions);
                File.WriteAllBytes(profilePath, profileBytes);
                registered.Add(new RegisteredInstallationProfile(
                    scope, profilePath, profile.PolicyPath, Hash(profileBytes)));
                profiles.Add(profile);
                // The starting context is current package fromPin, version 2.0.0, last sequence
                // 10, ring "lab". Its PolicySha256 comes from verifying the policy just written.
                contexts.Add(new UpdateContext(scope.TenantId, scope.ProjectId,
                    scope.CampaignId, scope.SourceId,
                    PolicyVerifier.VerifyDocument(localPolicy, issuer, scope, "0.0.0")
                        .Item2,
                    fromPin, new Version(2, 0, 0), 10, "lab",
                    "memory-only-release-key"));
                File.WriteAllText(Path.Combine(profileDirectory, "queue-preserved"),
                    "SYNTHETIC QUEUE BYTES");
                File.WriteAllText(Path.Combine(profileDirectory, "identity-preserved"),
                    "SYNTHETIC IDENTITY BYTES");
            }
            var preUpdateCatalog = new InstallationProfileCatalog(
                "cylavan.installation-profiles.v1", Guid.NewGuid(), versions,
                "S-1-5-21-1-2-3-1001", registered.ToArray());
            byte[] preUpdateCatalogBytes = InstallationProfileCatalogStore.Encode(
                preUpdateCatalog, versions, preUpdateCatalog.OwnerSid);
            File.WriteAllBytes(InstallationProfileCatalogStore.PathFor(versions),
                preUpdateCatalogBytes);
            // The registry is created from the catalog before catalogPin is taken. The pin is then
            // embedded in every approval document, tying each approval to this catalog.
            InstallationActiveAttemptStore.CreateRegistryCore(preUpdateCatalog);
            string catalogPin =
                InstallationActiveAttemptStore.CatalogPin(preUpdateCatalog);
            Guid attemptId = Guid.NewGuid();
            // These lists are filled once per profile, and index i lines up across them and with
            // registered. The group binding, setup request and approval locators after the loop
            // depend on that alignment.
            var granted = new List<SignedRollbackApproval>();
            var documents = new List<RollbackApprovalDocument>();
            var pending = new List<PendingProfileInstallation>();
            var setup = new List<InstallationSetupMember>();
            var handoffMembers = new List<InstallationSetupHandoffMember>();
            var attemptMembers = new List<InstallationSetAttemptMember>();
            var activationMembers = new List<InstallationSetHandoffMember>();
            var activationReceipts = new List<ProfileActivationReceipt>();
            // This is set only on the first iteration, inside the lease block. The crash phase
            // dereferences it with !.
            CrashInput? crashInput = null;
            for (int i = 0; i < 2; i++)
            {
                var context = contexts[i];
                var profile = profiles[i];
                string profileDirectory = Path.GetDirectoryName(profile.PolicyPath)!;
                Guid childUpdateId = Guid.NewGuid();
                // The approval moves from version 2.0.0 at sequence 10 to target 1.0.0 at sequence
                // 11. The version goes down while the sequence goes up, and the window runs from
                // now-1min to now+5min.
                var doc = new RollbackApprovalDocument(
                    "cylavan.rollback-approval.v1", Guid.NewGuid(),
                    preUpdateCatalog.InstallationId,
                    catalogPin,
                    attemptId,
                    childUpdateId,
                    profile.Scope, context.PolicySha256, fromPin, "2.0.0", 10,
                    targetPin, "1.0.0", 11, "lab", context.TrustedKeyId,
                    now.AddMinutes(-1), now.AddMinutes(5));
                // Encode produces the bytes that are signed, hashed into manifests and written as
                // approval.json. The IEEE P1363 format makes the P-256 signature a fixed 64-byte
                // r||s concatenation.
                byte[] body = SignedRollbackApproval.Encode(doc);
                byte[] detached = release.SignData(
                    body, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                SignedRollbackApproval approval = SignedRollbackApproval.Verify(
                    body, detached, release, context, now);
                granted.Add(approval);
                documents.Add(doc);
                approval.RequireInstallation(preUpdateCatalog);
                approval.RequireAttempt(attemptId);
                // The authorized context must carry the hash of these exact approval bytes, and
                // the approval's installation authorization must still be "NOT_GRANTED".
                Check(approval.AuthorizedContext.RollbackApprovalSha256 == Hash(body)
                    && approval.InstallAuthorization == "NOT_GRANTED",
                    $"actual separate P256 approval binds profile and grants no install {i}");
                if (i == 0)
                {
                    // One bit of each caller buffer is flipped after verification, and the
                    // approval must still report the hash of the original bytes. This proves
                    // Verify kept its own copies. The buffers are restored afterwards because they
                    // are reused below and written to disk.
                    byte[] bodySnapshot = body.ToArray();
                    byte[] detachedSnapshot = detached.ToArray();
                    body[0] ^= 1;
                    detached[0] ^= 1;
                    approval.RequireFresh(now);
                    Check(approval.ApprovalSha256 == Hash(bodySnapshot),
                        "verified authority owns independent immutable approval and signature snapshots");
                    bodySnapshot.CopyTo(body, 0);
                    detachedSnapshot.CopyTo(detached, 0);
                    // The corrupted signature is a clone, so the restored detached array stays
                    // valid for the calls that follow.
                    var corrupt = (byte[])detached.Clone(); corrupt[0] ^= 1;
                    Deny(() => SignedRollbackApproval.Verify(body, corrupt, release, context, now),
                        "modified independent approval signature denied");
                    using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    Deny(() => SignedRollbackApproval.Verify(body, detached, otherKey, context, now),
                        "another release authority denied");
                    // The trailing space is freshly signed, so the signature is valid. The denial
                    // must therefore come from a check that the body is the canonical encoding.
                    var spaced = body.Append((byte)' ').ToArray();
                    Deny(() => SignedRollbackApproval.Verify(
                        spaced, release.SignData(spaced, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                        release, context, now),
                        "correct signature on noncanonical approval denied");
                    // This drops the body's final character, appends a "Grant" property, and
                    // re-signs the result. The extra field is validly signed and must still be
                    // rejected.
                    var unknown = System.Text.Encoding.UTF8.GetBytes(
                        System.Text.Encoding.UTF8.GetString(body)[..^1] + ",\"Grant\":true}");
                    Deny(() => SignedRollbackApproval.Verify(
                        unknown, release.SignData(unknown, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                        release, context, now),
                        "signed unknown approval grant denied");

                    // 65537 zero bytes paired with the real signature. Only one of the listed
                    // exception types is accepted as the denial.
                    Deny(() => SignedRollbackApproval.Verify(
                        new byte[65537], detached, release, context, now),
                        "oversized approval denied before verification");
                    // Each record copy changes a single field, so each Encode denial isolates one
                    // rule. Sequence 10 equals the current last sequence, and an ExpiresAt of two
                    // days exceeds the window named in the label.
                    Deny(() => SignedRollbackApproval.Encode(doc with { Scope = null! }),
                        "null approval scope denied");
                    Deny(() => SignedRollbackApproval.Encode(doc with { TargetVersion = "3.0.0" }),
                        "rollback approval cannot authorize upgrade");
                    Deny(() => SignedRollbackApproval.Encode(doc with { Sequence = 10 }),
                        "rollback cannot decrease or reuse sequence");
                    Deny(() => SignedRollbackApproval.Encode(doc with { TargetPackageSha256 = fromPin }),
                        "rollback cannot reuse current package as target");
                    Deny(() => SignedRollbackApproval.Encode(doc with
                    {
                        ExpiresAt = now.AddDays(2)
                    }),
                        "approval beyond24 hours denied");
                    // These Verify denials keep the body and signature intact and vary only the
                    // parent context: source, policy hash, last sequence, or an already-present
                    // approval hash.
                    Deny(() => SignedRollbackApproval.Verify(body, detached, release,
                        context with { SourceId = Guid.NewGuid() }, now),
                        "another source parent denied");
                    Deny(() => SignedRollbackApproval.Verify(body, detached, release,
                        context with { PolicySha256 = new('c', 64) }, now),
                        "another policy parent denied");
                    Deny(() => SignedRollbackApproval.Verify(body, detached, release,
                        context with { LastSequence = 9 }, now),
                        "another sequence parent denied");
                    Deny(() => SignedRollbackApproval.Verify(body, detached, release,
                        context with { RollbackApprovalSha256 = Hash((byte[])body.Clone()) }, now),
                        "approval cannot derive from already-authorized context");
                    // These are checks on the verified authority itself: a different installation
                    // ID, a catalog listing only the first profile, or a different attempt ID.
                    Deny(() => approval.RequireInstallation(preUpdateCatalog with
                    {
                        InstallationId = Guid.NewGuid()
                    }), "another actual installation denied");
                    Deny(() => approval.RequireInstallation(preUpdateCatalog with
                    {
                        Profiles = [registered[0]]
                    }), "changed catalog roster denied");
                    Deny(() => approval.RequireAttempt(Guid.NewGuid()),
                        "another global rollback attempt denied");
                    // At now+6min the approval is past its now+5min expiry. At now-2min it is
                    // before its now-1min issue time.
                    Deny(() => approval.RequireFresh(now.AddMinutes(6)),
                        "expired rollback authority denied");
                    Deny(() => approval.RequireFresh(now.AddMinutes(-2)),
                        "future rollback approval denied");
                    // The approval must refuse its own authorized context when it is paired with a
                    // release key other than the one it was verified with.
                    Deny(() => approval.RequireContext(approval.AuthorizedContext,
                        otherKey, now),
                        "verified approval cannot substitute another configured release key");
                }

                // The manifest fields mirror the approval document: same update ID, scope, pins,
                // target version 1.0.0, sequence 11, ring, key ID and window.
                // rollback_approval_sha256 binds the manifest to the exact approval bytes.
                var metadata = new Dictionary<string, object?>
                {
                    ["protocol"] = "cylavan.update.v1",
                    ["update_id"] = childUpdateId.ToString("D"),
                    ["action"] = "rollback",
                    ["tenant_id"] = profile.Scope.TenantId.ToString("D"),
                    ["project_id"] = profile.Scope.ProjectId.ToString("D"),
                    ["campaign_id"] = profile.Scope.CampaignId.ToString("D"),
                    ["source_id"] = profile.Scope.SourceId.ToString("D"),
                    ["policy_sha256"] = context.PolicySha256,
                    ["from_package_sha256"] = fromPin,
                    ["package_sha256"] = targetPin,
                    ["package_bytes"] = payload.Length,
                    ["target_version"] = "1.0.0",
                    ["sequence"] = 11,
                    ["ring"] = "lab",
                    ["key_id"] = context.TrustedKeyId,
                    ["issued_at"] = Stamp(now.AddMinutes(-1)),
                    ["expires_at"] = Stamp(now.AddMinutes(5)),
                    ["rollback_approval_sha256"] = Hash(body)
                };
                // These raw bytes are signed, hashed into manifestPin, and written as
                // manifest.json. The verifier therefore sees exactly what was signed.
                byte[] raw = JsonSerializer.SerializeToUtf8Bytes(metadata);
                byte[] sig = release.SignData(raw, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                VerifiedUpdate verified = CollectorUpdateVerifier.Verify(
                    raw, sig, payload, release,
                    approval.AuthorizedContext, now);
                // The verified manifest is cross-checked against the approval. The denials below
                // show that changing the update ID, the sequence (12), or the action ("update")
                // must each be rejected.
                approval.RequireUpdate(verified, now);
                // For example, 1.0.0 < 2.0.0 while 11 > 10. A rollback must lower the version yet
                // still advance the sequence.
                Check(verified.Action == "rollback" && verified.TargetVersion
                    < context.CurrentVersion && verified.Sequence
                    > context.LastSequence,
                    $"actual signed rollback manifest decreases version and increases sequence {i}");
                if (i == 0)
                {
                    Deny(() => CollectorUpdateVerifier.Verify(
                        raw, sig, payload, release,
                        context, now), "signed rollback manifest without independent approval denied");
                    Deny(() => approval.RequireUpdate(verified with
                    {
                        UpdateId = Guid.NewGuid()
                    }, now), "another update ID denied against independent approval");
                    Deny(() => approval.RequireUpdate(verified with { Sequence = 12 }, now),
                        "another target sequence denied against independent approval");
                    Deny(() => approval.RequireUpdate(verified with { Action = "update" },
                        now), "ordinary update cannot consume rollback approval");
                }
                // The acceptance journal is initialized for the current context, at 2.0.0 and
                // sequence 10.
                string journal = Path.Combine(profileDirectory, "acceptance.sqlite");
                UpdateAcceptanceJournal.Initialize(journal, context, release);
                string configuration = Path.Combine(profileDirectory, "configuration.sqlite");
                string predecessor = Path.Combine(profileDirectory, "previous.sqlite");
                // The predecessor version is the target package at 1.0.0 and sequence 9. This
                // models history in which the profile earlier ran the package it is now rolling
                // back to.
                var rollbackFrom = new ProfileVersion("cylavan.profile-version.v1",
                    profile.Scope, profile.PolicyPath, targetPin, "1.0.0", 9,
                    Path.Combine(versions, targetPin));
                var rollbackContext = context with
                {
                    CurrentPackageSha256 = targetPin,
                    CurrentVersion = new Version(1, 0, 0),
                    LastSequence = 9
                };
                // The predecessor journal is opened with that earlier context: targetPin, 1.0.0,
                // sequence 9.
                UpdateAcceptanceJournal.Initialize(predecessor, rollbackContext, release);
                // The prior configuration is at 1.0.0 with the predecessor journal. The configured
                // record is the same configuration moved to fromPin, 2.0.0 and sequence 10, with
                // the current journal and context.
                var prior = new ProfileUpdateConfiguration(
                    "cylavan.update-configuration.v1", rollbackFrom, predecessor,
                    ProfileConfigurationStore.PublicKeyPin(release), rollbackContext,
                    "CONFIGURED_CAPTURE_PAUSED");
                var upgradeFrom = rollbackFrom with
                {
                    PackageSha256 = fromPin,
                    Version = "2.0.0",
                    Sequence = 10,
                    Directory = Path.Combine(versions, fromPin)
                };
                var configured = prior with
                {
                    Current = upgradeFrom,
                    JournalPath = journal,
                    Context = context
                };
                // The store starts at prior, and the commit moves it to configured. This leaves a
                // one-step promotion history, priorTransition, that the pause marker and the later
                // rollback are checked against.
                ProfileConfigurationStore.InitializeNew(configuration, prior, () => { });
                Guid priorUpdateId = Guid.NewGuid();
                string priorDocument = new('d', 64);
                ConfigurationHandoffReceipt priorTransition =
                    ProfileConfigurationStore.Commit(
                        configuration, prior, configured, priorUpdateId, priorDocument,
                        release, () => { });
                // The pause marker binds the earlier update ID, the fromPin package, the earlier
                // document pin, and the receipt pin of priorTransition. The denials below tamper
                // with the receipt pin or the package.
                var priorPause = new CompletedUpdatePause(
                    "cylavan.completed-update-pause.v1", priorUpdateId,
                    profile.Scope, context.PolicySha256, fromPin, priorDocument,
                    PauseMarkerStore.ReceiptPin(priorTransition), "CAPTURE_PAUSED_AFTER_UPDATE");
                byte[] priorPauseBytes = PauseMarkerStore.Encode(priorPause);
                PauseMarkerStore.Prepare(UpdateCapturePause.PathFor(profile),
                    priorPause, () => { });
                // The exact encoded pause bytes must resolve back to the same transition receipt
                // that the earlier commit returned.
                Check(PriorRollbackPauseLease.RequirePredecessor(
                    configuration, priorPauseBytes, configured) == priorTransition,
                    $"actual existing pause binds exact prior configuration history {i}");
                if (i == 0)
                {
                    Deny(() => PriorRollbackPauseLease.RequirePredecessor(
                        configuration, PauseMarkerStore.Encode(priorPause with
                        {
                            ConfigurationReceiptSha256 = new('0', 64)
                        }), configured),
                        "forged predecessor pause receipt pin denied");
                    Deny(() => PriorRollbackPauseLease.RequirePredecessor(
                        configuration, PauseMarkerStore.Encode(priorPause with
                        {
                            PackageSha256 = targetPin
                        }), configured),
                        "another predecessor pause package denied");
                    Deny(() =>
                    {
                        byte[] spacedPrior = priorPauseBytes
                            .Append((byte)' ').ToArray();
                        PriorRollbackPauseLease.RequirePredecessor(
                            configuration, spacedPrior, configured);
                    }, "noncanonical predecessor pause denied");
                    // On non-Windows hosts the native lease must throw
                    // PlatformNotSupportedException. Any other exception escapes Run, and on
                    // Windows this probe is skipped.
                    if (!OperatingSystem.IsWindows())
                    {
                        bool derivationGate = false;
                        try
                        {
                            PriorRollbackPauseLease.HoldWindows(
                                profile, configuration, configured);
                        }
                        catch (PlatformNotSupportedException)
                        {
                            derivationGate = true;
                        }
                        Check(derivationGate,
                            "native predecessor pause lease rejects Linux before IO");
                    }
                }
                // Acceptance uses the authorized context, not the plain one. The acceptance record
                // is reserialized with default options and hashed into receiptPin, so the intent
                // file pins both manifest and receipt.
                UpdateAcceptance acceptance = UpdateAcceptanceJournal.Accept(
                    journal, raw, sig, payload, release,
                    approval.AuthorizedContext, now);
                string manifestPin = Hash(raw);
                string receiptPin = Hash(JsonSerializer.SerializeToUtf8Bytes(acceptance));
                // The pending intent is written to the barrier path before AcquireExisting, which
                // is passed the same update ID and pins.
                File.WriteAllBytes(UpdateBarrier.PathFor(profile), PendingInstallationLease.EncodePendingIntent(
                    childUpdateId, manifestPin, receiptPin, context.PolicySha256,
                    targetPin));
                string originalJournal = Hash(File.ReadAllBytes(journal));
                // The same inputs with a null approval must be refused, so the authorized context
                // alone cannot stand in for the verified approval.
                if (i == 0)
                    Deny(() => PendingInstallationLease.AcquireExisting(
                        profile, journal, childUpdateId, manifestPin, receiptPin, raw, sig,
                        payload, release, issuer, approval.AuthorizedContext, now, null),
                        "raw context hash cannot replace verified rollback authority");
                // Everything that mutates state or configuration happens while this lease is held.
                // lease.RequireCurrent is handed to each store as its guard callback.
                using (var lease = PendingInstallationLease.AcquireExisting(
                    profile, journal, childUpdateId, manifestPin, receiptPin, raw, sig,
                    payload, release, issuer,
                    approval.AuthorizedContext, now, approval))
                {
                    lease.RequireCurrent();
                    Check(lease.DescribeAttempt().Action == "rollback"
                        && lease.InstallAuthorization == "NOT_GRANTED",
                        $"actual signed P1 and active acceptance compose under held rollback pending lease {i}");
                    // The second acquisition with a clock at now+6min, past the approval's expiry,
                    // must be refused while the first lease is still held.
                    if (i == 0)
                        Deny(() => PendingInstallationLease.AcquireExisting(
                            profile, journal, childUpdateId, manifestPin, receiptPin,
                            raw, sig, payload, release, issuer,
                            approval.AuthorizedContext, now.AddMinutes(6), approval),
                            "expired independent authority refuses pending admission before IO");
                    string state = Path.Combine(profileDirectory, "state.sqlite");
                    string next = Path.Combine(profileDirectory, "next.sqlite");
                    string attempt = Path.Combine(profileDirectory, "attempt.sqlite");
                    // The source version comes from the lease's view. The target copies it and
                    // changes only package, version 1.0.0, sequence 11 and directory, matching the
                    // manifest.
                    ProfileVersion sourceVersion = lease.ExpectedCurrentVersion(versions);
                    ProfileVersion targetVersion = sourceVersion
                        with
                        {
                            PackageSha256 = targetPin,
                            Version = "1.0.0",
                            Sequence = 11,
                            Directory = Path.Combine(versions, targetPin)
                        };
                    ProfileUpdateConfiguration expectedConfiguration =
                        new("cylavan.update-configuration.v1", sourceVersion,
                        journal,
                        ProfileConfigurationStore.PublicKeyPin(release), context,
                        "CONFIGURED_CAPTURE_PAUSED");
                    // The successor context must drop the rollback approval hash while taking
                    // sequence 11. A later update must then exceed 11 and cannot reuse this
                    // approval.
                    UpdateContext successorContext = lease.SuccessorContext();
                    Check(successorContext.RollbackApprovalSha256 == null
                        && successorContext.LastSequence == 11,
                        $"successor drops rollback authority and retains monotonic sequence {i}");
                    // The version store is initialized at the source version before the attempt
                    // begins. The commit and completion check are bound to the attempt's binding
                    // hash.
                    ProfileVersionStore.InitializeNew(state, sourceVersion);
                    InstallationAttemptReceipt attemptReceipt =
                        InstallationAttemptJournal.BeginNew(attempt, lease);
                    ProfileActivationReceipt stateCommit = ProfileVersionStore.Commit(
                        state, sourceVersion, targetVersion, childUpdateId,
                        attemptReceipt.BindingSha256, lease.RequireCurrent);
                    ProfileVersionStore.VerifyCompletion(
                        state, sourceVersion, targetVersion, childUpdateId,
                        attemptReceipt.BindingSha256, lease.RequireCurrent);
                    activationReceipts.Add(stateCommit);
                    // A new journal is initialized for the successor context. The successor
                    // configuration points at it together with the target version.
                    UpdateAcceptanceJournal.Initialize(next, successorContext, release);
                    var configuredSuccessor = expectedConfiguration with
                    {
                        Current = targetVersion,
                        JournalPath = next,
                        Context = successorContext
                    };
                    // The configuration moves from expected to successor under the same update ID
                    // and attempt binding hash used for the version commit.
                    ConfigurationHandoffReceipt configurationCommit =
                        ProfileConfigurationStore.Commit(
                            configuration, expectedConfiguration, configuredSuccessor,
                            childUpdateId, attemptReceipt.BindingSha256, release,
                            lease.RequireCurrent);
                    ProfileConfigurationStore.InspectRecovery(
                        configuration, configurationCommit);
                    // Recovery checks run after the configuration has advanced. The history lookup
                    // must still find priorTransition, while the ordinary predecessor check must
                    // now refuse.
                    if (recovery)
                    {
                        Check(PriorRollbackPauseLease.RequirePredecessorHistory(
                            configuration, priorPauseBytes, configured) == priorTransition,
                            $"recovery binds actual predecessor pause history after new configuration CAS {i}");
                        Deny(() => PriorRollbackPauseLease.RequirePredecessor(
                            configuration, priorPauseBytes, configured),
                            $"ordinary predecessor admission still rejects configuration already advanced {i}");
                        Deny(() => PriorRollbackPauseLease.RequirePredecessorHistory(
                            configuration, priorPauseBytes, configuredSuccessor),
                            $"old pause history cannot substitute actual recovery previous context {i}");
                    }
                    // The earlier promotion must still be readable by its update ID and document
                    // pin after the new commit.
                    Check(ProfileConfigurationStore.ReadPromotionHistory(
                        configuration, priorUpdateId, priorDocument) == priorTransition,
                        $"actual predecessor history remains exact after rollback CAS {i}");
                    Deny(() => PriorRollbackPauseLease.RequirePredecessor(
                        configuration, priorPauseBytes, configuredSuccessor),
                        $"old pause cannot claim new rollback configuration {i}");
                    // The launchable version must be the lower target version, and the stored
                    // configuration must carry no rollback approval hash.
                    Check(ProfileVersionStore.ReadLaunchable(
                        state, profile.Scope, profile.PolicyPath) == targetVersion
                        && ProfileConfigurationStore.Read(
                        configuration, profile.Scope, profile.PolicyPath)
                        .Context.RollbackApprovalSha256 == null,
                        $"actual state/configuration CAS accepts approved lower version without persistent rollback authority {i}");
                    // HoldInitialized together with RequireCurrent is the real check. Check(true)
                    // only records the label once neither throws.
                    using var initialized = UpdateAcceptanceReadback
                        .HoldInitialized(next, release, successorContext);
                    initialized.RequireCurrent();
                    Check(true, $"actual initialized successor readback validates rollback result {i}");
                    attemptMembers.Add(new InstallationSetAttemptMember(
                        registered[i], attemptReceipt.Binding, attempt,
                        attemptReceipt.BindingSha256));
                    activationMembers.Add(new InstallationSetHandoffMember(
                        registered[i].ProfilePath, configuration,
                        configurationCommit));
                    handoffMembers.Add(new InstallationSetupHandoffMember(
                        registered[i].ProfilePath, next));
                    // The manifest, its signature and the release public key (DER) are written
                    // beside the profile. The setup member references these paths along with the
                    // pins computed above.
                    string manifestPath = Path.Combine(profileDirectory, "manifest.json");
                    string signaturePath = Path.Combine(profileDirectory, "manifest.sig");
                    string publicPath = Path.Combine(profileDirectory, "release.der");
                    string stage = Path.Combine(profileDirectory, "stage");
                    Directory.CreateDirectory(stage);
                    File.WriteAllBytes(manifestPath, raw);
                    File.WriteAllBytes(signaturePath, sig);
                    File.WriteAllBytes(publicPath,
                        release.ExportSubjectPublicKeyInfo());
                    setup.Add(new InstallationSetupMember(
                        registered[i].ProfilePath, state, configuration, publicPath,
                        manifestPath, manifestPin, signaturePath, receiptPin,
                        attempt, stage));
                    pending.Add(new PendingProfileInstallation(
                        registered[i].ProfilePath, journal, childUpdateId,
                        manifestPin, receiptPin, raw, sig, payload, release,
                        issuer, approval.AuthorizedContext, approval));
                    if (i == 0)
                        crashInput = new CrashInput(profile, journal, childUpdateId,
                            manifestPin, receiptPin, raw, sig, payload,
                            release.ExportSubjectPublicKeyInfo(),
                            issuer.ExportSubjectPublicKeyInfo(),
                            context, body, detached, expectedConfiguration, configuredSuccessor,
                            attemptReceipt.BindingSha256);
                }
                // The acceptance journal must be unchanged and both marker files must keep their
                // exact text after the whole per-profile sequence.
                Check(Hash(File.ReadAllBytes(journal)) == originalJournal
                    && File.ReadAllText(Path.Combine(profileDirectory, "queue-preserved"))
                    == "SYNTHETIC QUEUE BYTES"
                    && File.ReadAllText(Path.Combine(profileDirectory, "identity-preserved"))
                    == "SYNTHETIC IDENTITY BYTES",
                    $"portable rollback metadata preserves acceptance and synthetic queue/identity bytes {i}");
                // These files are reread after the loop to build the approval locators, including
                // the hash of approval.json.
                File.WriteAllBytes(Path.Combine(profileDirectory, "approval.json"), body);
                File.WriteAllBytes(Path.Combine(profileDirectory, "approval.sig"), detached);
            }
            // The set binding reuses the catalog's installation ID, pin, owner and roster, with
            // one attempt member per profile in loop order.
            var attempts = new InstallationSetAttemptBinding("cylavan.installation-set-attempt.v1", attemptId,
                preUpdateCatalog.InstallationId,
                catalogPin,
                versions, preUpdateCatalog.OwnerSid,
                preUpdateCatalog.Profiles, attemptMembers.ToArray());
            string group = Path.Combine(directory, "group.sqlite");
            // The group journal is begun, then recorded once with null member and receipt. Each
            // member is then recorded with its activation receipt, and lastReceipt ends as the one
            // recorded for index 1.
            InstallationSetAttemptJournal.BeginCore(group, attempts, () => { });
            InstallationSetAttemptJournal.RecordCore(group,
                InstallationSetAttemptJournal.BindingPin(attempts), attempts, null,
                null, () => { });
            InstallationSetAttemptReceipt? lastReceipt = null;
            for (int i = 0; i < 2; i++)
                lastReceipt = InstallationSetAttemptJournal.RecordCore(group,
                    InstallationSetAttemptJournal.BindingPin(attempts),
                    attempts, i,
                    activationReceipts[i], () => { });
            // The handoff receipt binds the set attempt pin, the final group receipt and both
            // configuration commits. EncodeReceipt's output is discarded, so this only requires
            // encoding not to throw.
            var transfer = new InstallationSetHandoffReceipt(
                "cylavan.installation-set-handoff.v1",
                InstallationSetAttemptJournal.BindingPin(attempts), lastReceipt!,
                activationMembers.ToArray(),
                "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
            InstallationSetupHandoff.EncodeReceipt(transfer);
            Check(true, "actual two-profile group journal binds lower-version handoff metadata");

            // The package file holds the same payload whose hash is targetPin, and the request
            // names that pin alongside the group journal and both setup members.
            string packageFile = Path.Combine(directory, "package.zip");
            File.WriteAllBytes(packageFile, payload);
            var request = new InstallationSetupRequest(
                "cylavan.setup-request.v1", attemptId,
                versions, preUpdateCatalog.OwnerSid,
                new('a', 64), packageFile, targetPin, group, setup.ToArray());
            var plan = new InstallationSetupHandoffRequest(
                "cylavan.setup-handoff-request.v1", request,
                Path.Combine(directory, "handoff.json"),
                handoffMembers.ToArray());
            // There is one locator per registered profile, in roster order, each pinning the hash
            // of approval.json as it is now on disk.
            var locators = registered.Select(p => new InstallationRollbackApprovalInput(
                p.ProfilePath,
                Path.Combine(Path.GetDirectoryName(p.ProfilePath)!, "approval.json"),
                Hash(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(p.ProfilePath)!,
                    "approval.json"))),
                Path.Combine(Path.GetDirectoryName(p.ProfilePath)!, "approval.sig"))).ToArray();
            var rollbackRequest = new InstallationRollbackRequest(
                "cylavan.rollback-request.v1", plan, locators);
            // Decode requires the hash of the exact encoded bytes. The round trip must return both
            // approvals.
            byte[] rollbackBytes = InstallationRollback.Encode(rollbackRequest);
            Check(InstallationRollback.Decode(
                rollbackBytes, Hash(rollbackBytes)).Approvals.Length == 2,
                "closed rollback request covers every exact registered member");
            // Each request denial alters only the approvals: dropping one, duplicating the first,
            // or pointing a path at the state store or at a completion output.
            Deny(() => InstallationRollback.Encode(rollbackRequest with
            {
                Approvals = [locators[0]]
            }), "omitted rollback profile denied");
            Deny(() => InstallationRollback.Encode(rollbackRequest with
            {
                Approvals = [locators[0], locators[0]]
            }), "duplicate rollback approval cannot replace second profile");
            Deny(() => InstallationRollback.Encode(rollbackRequest with
            {
                Approvals = [locators[0] with { ApprovalPath = setup[0].StatePath }, locators[1]]
            }), "approval input cannot alias mutable state");
            Deny(() => InstallationRollback.Encode(rollbackRequest with
            {
                Approvals = [locators[0] with
                {
                    SignaturePath = InstallationSetCompletion.OutputPaths(plan)[1]
                }, locators[1]]
            }), "approval signature cannot alias final completion");
            // A wrong document hash and a freshly hashed noncanonical copy must both be refused,
            // so the hash alone does not make a request acceptable.
            Deny(() => InstallationRollback.Decode(
                rollbackBytes, new('0', 64)), "wrong rollback document hash denied");
            byte[] spacedRollback = rollbackBytes.Append((byte)' ').ToArray();
            Deny(() => InstallationRollback.Decode(
                spacedRollback, Hash(spacedRollback)), "noncanonical rollback request denied");
            // The recovery checks receive the same checks list, so their labels appear in the
            // returned result.
            if (recovery)
                RollbackRecoveryChecks.Verify(
                    rollbackRequest, transfer, checks);
            // Both calls must not throw. Check(true) then records that the pending inputs validate
            // against the catalog and that both attempts agree on target and action.
            InstallationSetLease.ValidateInputs(preUpdateCatalog, pending);
            InstallationSetLease.RequireTargetAgreement(
                attemptMembers.Select(b => b.Attempt).ToArray());
            Check(true, "independent rollback members agree on common target and action");
            // On non-Windows hosts both native entry points must throw
            // PlatformNotSupportedException. The request file must still not exist afterwards,
            // showing nothing was written.
            if (!OperatingSystem.IsWindows())
            {
                bool nativeGate = false;
                try
                {
                    InstallationRollback.ApplyWindows(
                        Path.Combine(directory, "missing-request.json"),
                        Hash(rollbackBytes));
                }
                catch (PlatformNotSupportedException) { nativeGate = true; }
                Check(nativeGate && !File.Exists(Path.Combine(
                    directory, "missing-request.json")),
                    "native rollback rejects Linux before IO or mutation");
                nativeGate = false;
                try
                {
                    NativeVersionPublisher.ReuseRollbackWindows(
                        null!, "missing", "pin", null!, "missing", "pin",
                        versions, preUpdateCatalog.OwnerSid, "pin");
                }
                catch (PlatformNotSupportedException) { nativeGate = true; }
                Check(nativeGate,
                    "native rollback target reuse rejects Linux before lookup");
            }

            // The fixture holds only the first profile's inputs. Each phase writes to its own
            // output file, so the three children do not share a store.
            string crash = Path.Combine(directory, "crash.json");
            File.WriteAllBytes(crash, JsonSerializer.SerializeToUtf8Bytes(crashInput));
            string[] phases = ["before_commit", "after_commit", "after_configuration"];
            foreach (string phase in phases)
            {
                string output = Path.Combine(directory, "child-" + phase + ".sqlite");
                // Only the configuration phase needs a pre-initialized store, because the child
                // commits from Configuration to Next. The other phases start their attempt
                // journals in an empty output.
                if (phase == "after_configuration")
                    ProfileConfigurationStore.InitializeNew(
                        output, crashInput!.Configuration, () => { });
                // Both streams are redirected and read asynchronously before waiting, so a child
                // that writes a lot cannot block on a full pipe.
                var start = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // When the host is the dotnet launcher, the assembly path must come before the
                // crash arguments.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet")
                    start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
                foreach (string argument in new[] { "--signed-rollback-crash", phase,
                    output, crash })
                    start.ArgumentList.Add(argument);
                using var process = Process.Start(start)!;
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                // A 30-second limit applies. On timeout the whole process tree is killed and
                // reaped before Run fails.
                if (!process.WaitForExit(30_000))
                {
                    process.Kill(true); process.WaitForExit();
                    throw new Exception("owned rollback child timeout");
                }
                // A passing child exits with exactly 79 and writes nothing to either stream.
                Check(process.ExitCode == 79 && stdout.Result.Length == 0
                    && stderr.Result.Length == 0,
                    $"actual signed rollback child exit79 at {phase}");
                if (phase == "before_commit")
                {
                    // A crash before commit must leave nothing that InspectRecovery accepts as an
                    // installed rollback for the first profile's scope.
                    Deny(() => InstallationAttemptJournal.InspectRecovery(
                        output, crashInput!.BindingPin, profiles[0].Scope),
                        "uncommitted crash attempt cannot claim installed rollback");
                }
                else if (phase == "after_commit")
                {
                    // A crash after commit must leave a recoverable attempt whose binding action
                    // is rollback.
                    Check(InstallationAttemptJournal.InspectRecovery(
                        output, crashInput!.BindingPin, profiles[0].Scope)
                        .Binding.Action == "rollback",
                        "after-COMMIT crash retains exact signed rollback attempt");
                }
                else
                {
                    // A crash after the configuration commit must leave the store reading exactly
                    // as Next, the successor without rollback authority.
                    Check(ProfileConfigurationStore.Read(
                        output, profiles[0].Scope, profiles[0].PolicyPath)
                        == crashInput!.Next,
                        "post-configuration crash retains exact lower-version CAS without rollback authority");
                }
            }
            // Besides the check labels, every field here is a fixed literal chosen only by the
            // recovery flag. None is computed from the checks above.
            return new
            {
                checks,
                rollback_receipts = recovery ? 6 : 3,
                exact_installation_group = "NOT_RUN",
                exact_or_release_target_consensus = "NOT_RUN",
                exact_or_release_request_object = "NOT_RUN",
                dual_platform_artifact_exchange = "NOT_RUN",
                dual_publisher_promotion_cohort = "NOT_RUN",
                signed_standalone_completion = recovery
                    ? "PORTABLE_METADATA_CHECKED_NATIVE_NOT_RUN" : "NOT_IMPLEMENTED",
                retention_debt = "NOT_GRANTED",
                independent_updater = "NOT_RUN"
            };
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Stamp writes a literal 'Z' without converting the offset. This is correct here only because
    /// every caller passes values derived from DateTimeOffset.UtcNow, and it gives seven
    /// fractional-second digits.
    /// </summary>
    private static string Stamp(DateTimeOffset at) =>
        at.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

    /// <summary>
    /// Every field is serialized into crash.json and read back by Crash. The keys travel only as
    /// public DER bytes, and BindingPin is the attempt binding hash used by InspectRecovery.
    /// </summary>
    private sealed record CrashInput(
        CollectorProfile Profile, string Journal, Guid Id, string ManifestPin, string ReceiptPin,
        byte[] Manifest, byte[] Signature, byte[] Package, byte[] ReleasePublic, byte[] IssuerPublic,
        UpdateContext Previous, byte[] Approval, byte[] ApprovalSignature,
        ProfileUpdateConfiguration Configuration,
        ProfileUpdateConfiguration Next, string BindingPin);
}
