/*
 * Recovers a recorded handoff for an installation set by re-reading and re-verifying each member's
 * profile, configuration, activation state, release key, manifest and package before it writes
 * successor journals, configuration promotions or the set receipt. Encode and Decode form a
 * canonical round trip, so a request document is accepted only when its bytes hash to the pin and
 * re-encode to the same bytes. RecoverCoreWindows registers each file, key and directory lease it
 * opens in one resource list, which is released in reverse order at the end. A local revalidate
 * step runs before every mutating phase. The phases run in a fixed order: existing successor
 * journals, an existing receipt, successor journal recovery, configuration promotion, and finally
 * writing or recovering the receipt and reading it back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Re-derives the complete user/system handoff from durable inputs and replaces
/// its evidence only after the committed installation-set recovery envelope proves
/// that the corresponding profile/journal generations were themselves published.
/// </summary>
public static class InstallationHandoffRecovery
{
    /// <summary>
    /// Required constructor parameters and nullable annotations are enforced and unknown JSON
    /// members are rejected, so a document with missing, null or extra fields fails to deserialize
    /// instead of losing data.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells flow analysis that this call does not return when
    /// ok is false; the code string names the check that failed.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) =>
        InstallationProfileCatalogStore.Require(ok, code);
    /// <summary>
    /// Checks the protocol string, the handoff and the pin shape before serializing. Decode reuses
    /// it to confirm canonical bytes, and RequireBinding calls it only for these checks.
    /// </summary>
    internal static byte[] Encode(InstallationHandoffRecoveryRequest request)
    {
        Require(request is not null && request.Protocol == "cylavan.handoff-recovery.v1", "handoff_recovery_protocol");
        InstallationSetupHandoff.Validate(request.Handoff);
        // The pin must be exactly 64 lowercase hex characters, the hex length of a SHA-256 digest;
        // a pin containing an uppercase 'A' is rejected.
        Require(request.SetBindingSha256?.Length == 64 && request.SetBindingSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'), "handoff_recovery_pin");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // The 1,048,576-byte (1 MiB) limit matches the bound in Decode and the document read, so
        // anything Encode accepts can also be read back.
        Require(bytes.Length <= 1_048_576, "handoff_recovery_bound");
        return bytes;
    }
    internal static InstallationHandoffRecoveryRequest Decode(byte[] bytes, string pin)
    {
        // The lowercase hex hash of the bytes must equal the pin string exactly, so an uppercase
        // pin never matches.
        Require(bytes.Length is > 0 and <= 1_048_576 && Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin, "handoff_recovery_document");
        // A document consisting of the JSON literal null deserializes to null and is reported as a
        // protocol error.
        var request = JsonSerializer.Deserialize<InstallationHandoffRecoveryRequest>(bytes, Json)
            ?? throw new InvalidDataException("handoff_recovery_protocol");
        // Re-encoding must give back the identical bytes, so differences in whitespace, property
        // order or escaping are rejected even when the hash matches the pin.
        Require(bytes.AsSpan().SequenceEqual(Encode(request)), "handoff_recovery_encoding");
        return request;
    }
    /// <summary>
    /// The Encode result is discarded and only its checks count. Binding validation is delegated to
    /// activation recovery, which receives the handoff's update request, this pin and the same
    /// optional rollback mode.
    /// </summary>
    internal static void RequireBinding(InstallationHandoffRecoveryRequest request, InstallationSetAttemptBinding binding,
        RollbackRecoveryMode? mode = null)
    {
        Encode(request);
        InstallationActivationRecovery.RequireBinding(new("cylavan.activation-recovery.v1", request.Handoff.Update,
            request.SetBindingSha256), binding, mode);
        // A collision class does not prove equality of the absolute/normalized
        // spelling on case-sensitive filesystems or UNC/long-path forms. Re-derive
        // each handoff path from the recovered set transaction's exact spelling.
        RequireHandoffSpelling(request, binding);
    }
    /// <summary>
    /// Profile paths are compared with ordinal string equality, so a path that differs only in case
    /// or form from a bound member's path fails.
    /// </summary>
    internal static void RequireHandoffSpelling(InstallationHandoffRecoveryRequest request, InstallationSetAttemptBinding binding)
    {
        Require(request.Handoff.Handoffs.All(h => binding.Members.Any(m =>
            m.Profile.ProfilePath == h.ProfilePath)),
            "handoff_recovery_member_spelling");
    }
    /// <summary>
    /// The previous configuration must match the recorded activation and the attempt's from-state
    /// field by field. Versions are compared as strings, so a Version of 1.2.0 matches only a
    /// FromVersion spelled "1.2.0" and not "1.2". A rollback approval must be absent.
    /// </summary>
    internal static void RequireConfiguration(ProfileConfigurationStore.RecoveryState state,
        InstallationSetAttemptMember member, ProfileActivationReceipt activation, string nextJournal)
    {
        var original = state.Previous;
        var update = member.Attempt;
        var old = original.Context;
        var scope = update.Scope;
        Require(original.Current == activation.Previous && original.ReleaseKeySha256 == update.TrustedPublicKeySha256
            && old.TenantId == scope.TenantId && old.ProjectId == scope.ProjectId && old.CampaignId == scope.CampaignId
            && old.SourceId == scope.SourceId && old.PolicySha256 == update.PolicySha256
            && old.Ring == update.Ring && old.TrustedKeyId == update.TrustedKeyId
            && old.RollbackApprovalSha256 is null && old.CurrentPackageSha256 == update.FromPackageSha256
            && old.CurrentVersion.ToString() == update.FromVersion && old.LastSequence == activation.Previous.Sequence,
            "handoff_recovery_original_configuration");
        // Only when a promotion is recorded is the current configuration checked: it must point at
        // the successor journal and carry the target package, version and sequence, with no
        // rollback approval.
        if (state.Promotion is not null)
        {
            Require(state.Current.JournalPath == nextJournal && state.Current.Context == old with
            { CurrentPackageSha256 = update.TargetPackageSha256, CurrentVersion = Version.Parse(update.TargetVersion),
              LastSequence = update.Sequence, RollbackApprovalSha256 = null },
                "handoff_recovery_successor_configuration");
        }
    }
    /// <summary>
    /// Length must be in 1..maximum. Position is reset to 0 because the held stream may already
    /// have been read. ReadExactly throws if fewer bytes arrive than the length reported.
    /// </summary>
    private static byte[] Read(FileStream file, int maximum)
    {
        Require(file.Length > 0 && file.Length <= maximum, "handoff_recovery_bound");
        file.Position = 0;
        var bytes = new byte[checked((int)file.Length)]; file.ReadExactly(bytes); return bytes;
    }
    /// <summary>Idempotently recovers the full current-user→system set handoff.</summary>
    public static InstallationSetHandoffReceipt RecoverWindows(string documentPath, string documentSha256)
        => RecoverCoreWindows(documentPath, documentSha256, null);
    /// <summary>
    /// With a rollback mode, the mode validates the document, supplies the handoff and authorizes
    /// each member, and every verified update must have action "rollback" instead of "update".
    /// </summary>
    internal static InstallationSetHandoffReceipt RecoverRollbackWindows(string documentPath,
        string documentSha256, RollbackRecoveryMode mode)
        => RecoverCoreWindows(documentPath, documentSha256, mode);
    private static InstallationSetHandoffReceipt RecoverCoreWindows(string documentPath,
        string documentSha256, RollbackRecoveryMode? mode)
    {
        // Non-Windows platforms are refused before any path is touched.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("handoff_recovery_requires_native_windows");
        // Called only for its checks on documentPath; the return value is unused.
        InstallationProfileCatalogStore.PathValue(documentPath);
        var resources = new List<IDisposable>();
        // hold registers each disposable as it is opened, so the finally block releases it even
        // when a later Require throws.
        T hold<T>(T value) where T : IDisposable { resources.Add(value); return value; }
        try
        {
            var directoryLeases = new List<NativeDirectoryLease>();
            // Each lease is kept both for disposal and for revalidate, which checks every lease is
            // still current.
            void acquire(params string[] paths) => directoryLeases.Add(hold(NativeDirectoryLease.AcquireWindows(paths)));
            acquire(System.IO.Path.GetDirectoryName(documentPath)!);
            // The document stays held until the end so revalidate can confirm it still contains
            // the bytes in raw.
            var document = hold(NativeCaptureResume.HoldRegular(documentPath, 1_048_576, FileAccess.Read, FileShare.Read, false));
            var raw = Read(document, 1_048_576);
            mode?.RequireDocument(raw, documentSha256);
            // Without a mode, Decode enforces the pin and canonical encoding. With a mode, the
            // mode checked the raw bytes above and supplies the request itself.
            var recovery = mode is null ? Decode(raw, documentSha256) : mode.Handoff();
            var request = recovery.Handoff.Update;
            // Collects the parent directories of every member input, each successor journal, the
            // receipt, the package, the set journal and the document, plus the versions root
            // itself, deduplicated with the catalog's path comparer.
            var parents = request.Members.SelectMany(m => new[]
            {
                System.IO.Path.GetDirectoryName(m.ProfilePath)!, System.IO.Path.GetDirectoryName(m.StatePath)!,
                System.IO.Path.GetDirectoryName(m.ConfigurationPath)!, System.IO.Path.GetDirectoryName(m.ReleasePublicKeyPath)!,
                System.IO.Path.GetDirectoryName(m.ManifestPath)!, System.IO.Path.GetDirectoryName(m.SignaturePath)!,
                System.IO.Path.GetDirectoryName(m.AttemptJournal)! })
                .Concat(recovery.Handoff.Handoffs.Select(h => System.IO.Path.GetDirectoryName(h.NextJournalPath)!))
                .Append(System.IO.Path.GetDirectoryName(recovery.Handoff.ReceiptPath)!)
                .Append(request.VersionsRoot).Append(System.IO.Path.GetDirectoryName(request.TargetPackagePath)!)
                .Append(System.IO.Path.GetDirectoryName(request.SetAttemptJournal)!)
                .Append(System.IO.Path.GetDirectoryName(documentPath)!).Distinct(InstallationProfileCatalogStore.Paths).ToList();
            // Leases at most 256 directories per call; for example, 600 directories give batches
            // of 256, 256 and 88.
            foreach (var chunk in parents.Chunk(256)) acquire(chunk);
            foreach (var directory in parents) WindowsPrivateDirectory.Validate(directory, request.OwnerSid);
            var protectedPaths = new List<string>();
            // These paths are written later in recovery, so none may be the request document.
            var nextJournals = recovery.Handoff.Handoffs.Select(h => h.NextJournalPath).Append(recovery.Handoff.ReceiptPath).ToArray();
            Require(!nextJournals.Contains(documentPath, InstallationProfileCatalogStore.Paths), "handoff_recovery_alias");
            // The set attempt journal is read against the same pin, checked against this request's
            // binding, and must already record an activated state.
            var recorded = InstallationSetAttemptJournal.InspectRecovery(request.SetAttemptJournal, recovery.SetBindingSha256);
            RequireBinding(recovery, recorded.Binding, mode);
            InstallationSetupHandoff.RequireActivated(recorded);
            var package = hold(NativeCaptureResume.HoldRegular(request.TargetPackagePath, 1_073_741_824, FileAccess.Read, FileShare.Read, false));
            // The budget check on member count and package length runs before the package (up to
            // 1,073,741,824 bytes) is loaded into memory and hashed.
            InstallationSetupCoordinator.RequirePackageBudget(request.Members.Length, package.Length); var packageBytes = Read(package, 1_073_741_824);
            Require(Convert.ToHexStringLower(SHA256.HashData(packageBytes)) == request.TargetPackageSha256, "handoff_recovery_package");
            var inputs = new List<PendingProfileInstallation>();
            // Snapshot of each member, reused by revalidate and by every later phase.
            var states = new List<(InstallationSetupMember Request, InstallationSetAttemptMember Bound, ProfileActivationReceipt Activation, ProfileUpdateConfiguration OriginalConfiguration, string NextJournal, ConfigurationHandoffReceipt? Promotion)>();
            // Members are processed in binding order, and the states list keeps that order for the
            // later phases.
            foreach (var bound in recorded.Binding.Members)
            {
                // Single throws when the request or the handoff list has zero or several entries
                // for this profile path.
                var entry = request.Members.Single(m => m.ProfilePath == bound.Profile.ProfilePath);
                var successorJournal = recovery.Handoff.Handoffs.Single(h => h.ProfilePath == bound.Profile.ProfilePath).NextJournalPath;
                hold(NativeCaptureResume.HoldRegular(entry.ProfilePath, 32_768, FileAccess.Read, FileShare.Read, false));
                var profile = CollectorProfile.Load(entry.ProfilePath);
                Require(profile.Scope == bound.Profile.Scope && profile.PolicyPath == bound.Profile.PolicyPath, "handoff_recovery_profile");
                // The policy and issuer key directories are leased, validated and appended to
                // parents, so the final validation in revalidate covers them too.
                foreach (var parent in new[] { Path.GetDirectoryName(profile.PolicyPath)!, Path.GetDirectoryName(profile.IssuerPublicKeyPath)! })
                {
                    acquire(parent); WindowsPrivateDirectory.Validate(parent, request.OwnerSid); parents.Add(parent);
                }
                // Matches the activation whose ordinal equals this member's index in the binding;
                // for example, the third member pairs with ordinal 2.
                var activation = recorded.Members.Single(m => m.Ordinal == Array.IndexOf(recorded.Binding.Members, bound)).Activation;
                var configuration = ProfileConfigurationStore.ReadRecovery(entry.ConfigurationPath,
                    activation.Previous, activation.Current, bound.Attempt.UpdateId, bound.AttemptSha256);
                RequireConfiguration(configuration, bound, activation, successorJournal);
                var recoverable = ProfileVersionStore.InspectRecoverableActivation(entry.StatePath,
                    activation.Previous, activation.Current, bound.Attempt.UpdateId, bound.AttemptSha256);
                // The state file may differ from the recorded activation only in its status; every
                // other field must be equal.
                Require(recoverable is not null && recoverable with { Status = "ACTIVATED_CAPTURE_PAUSED" } == activation,
                    "handoff_recovery_activation");
                // The prior journal, policy, issuer key and their lock, pending, pause and resume
                // companions are collected so no successor journal or receipt may overwrite them.
                foreach (var path in new[] { configuration.Previous.JournalPath, profile.PolicyPath, profile.IssuerPublicKeyPath,
                    profile.PolicyPath + ".use.lock", profile.PolicyPath + ".update-pending", UpdateCapturePause.PathFor(profile),
                    UpdateCapturePause.PendingResumePathFor(profile), profile.PolicyPath + ".resume.sqlite" }) protectedPaths.Add(path);
                var releasePublic = Read(hold(NativeCaptureResume.HoldRegular(entry.ReleasePublicKeyPath, 4096,
                    FileAccess.Read, FileShare.Read, false)), 4096);
                // The import must consume every byte of the key file, so trailing data is
                // rejected. The key's pin must equal the release key recorded in the previous
                // configuration.
                var release = hold(ECDsa.Create()); release.ImportSubjectPublicKeyInfo(releasePublic, out var consumed);
                Require(consumed == releasePublic.Length && ProfileConfigurationStore.PublicKeyPin(release) == configuration.Previous.ReleaseKeySha256,
                    "handoff_recovery_release_authority");
                hold(NativeCaptureResume.HoldRegular(profile.IssuerPublicKeyPath, 16_384, FileAccess.Read, FileShare.Read, false));
                var issuer = hold(profile.OpenIssuer());
                var manifest = Read(hold(NativeCaptureResume.HoldRegular(entry.ManifestPath, 65_536, FileAccess.Read, FileShare.Read, false)), 65_536);
                var signature = Read(hold(NativeCaptureResume.HoldRegular(entry.SignaturePath, 64, FileAccess.Read, FileShare.Read, false)), 64);
                // The signature must be exactly 64 bytes, and the manifest hash must equal the
                // pinned manifest hash.
                Require(signature.Length == 64 && Convert.ToHexStringLower(SHA256.HashData(manifest)) == entry.ManifestSha256, "handoff_recovery_manifest");
                var rollback = mode?.Authorize(entry.ProfilePath, profile, configuration.Previous, release);
                // A rollback authorization may supply its own context; otherwise the update is
                // verified against the previous configuration's context.
                var updateContext = rollback?.AuthorizedContext ?? configuration.Previous.Context;
                var update = CollectorUpdateVerifier.Verify(manifest, signature, packageBytes, release, updateContext, DateTimeOffset.UtcNow);
                rollback?.RequireUpdate(update, DateTimeOffset.UtcNow);
                Require(update.Action == (mode is null ? "update" : "rollback") && update.UpdateId == bound.Attempt.UpdateId,
                    "handoff_recovery_update");
                inputs.Add(new(entry.ProfilePath, configuration.Previous.JournalPath, update.UpdateId, entry.ManifestSha256,
                    entry.ReceiptSha256, manifest, signature, packageBytes, release, issuer, updateContext,
                    rollback));
                states.Add((entry, bound, activation, configuration.Previous, successorJournal, configuration.Promotion));
            }
            // Runs after all members are gathered, so it catches a successor journal or receipt
            // that aliases a path belonging to any member.
            Require(!nextJournals.Any(p => protectedPaths.Contains(p, InstallationProfileCatalogStore.Paths)), "handoff_recovery_alias");
            // The installation lease is built from the verified inputs and disposed when the try
            // block exits, before the held resources are released.
            using var installation = InstallationSetLease.AcquireExistingWindows(request.VersionsRoot, request.OwnerSid, inputs, DateTimeOffset.UtcNow);
            revalidate();
            // Published-version state is read through the first member's attempt journal and
            // scope, and is rechecked before each later phase.
            using var published = NativeVersionPublisher.ReadPublishedWindows(installation.Member(states[0].Bound.Profile.Scope),
                states[0].Bound.AttemptJournal, states[0].Bound.AttemptSha256, request.VersionsRoot, request.OwnerSid, request.PublisherCertificateSha256);
            // Rechecks the rollback mode, the held document bytes, every directory lease, an
            // active and activated set journal, each member's configuration and activation against
            // their snapshots, and the ownership of every directory.
            void revalidate()
            {
                mode?.RequireCurrent();
                BoundedFileReadback.RequireHeld(document, raw, 1_048_576);
                foreach (var directory in directoryLeases) directory.RequireCurrentWindows();
                InstallationSetupHandoff.RequireActivated(InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,
                    recovery.SetBindingSha256, installation, requireActive: true));
                foreach (var state in states)
                {
                    var currentConfiguration = ProfileConfigurationStore.ReadRecovery(state.Request.ConfigurationPath,
                        state.Activation.Previous, state.Activation.Current, state.Bound.Attempt.UpdateId, state.Bound.AttemptSha256);
                    RequireConfiguration(currentConfiguration, state.Bound, state.Activation, state.NextJournal);
                    Require(currentConfiguration.Previous == state.OriginalConfiguration, "handoff_recovery_configuration_changed");
                    var currentActivation = ProfileVersionStore.InspectRecoverableActivation(state.Request.StatePath,
                        state.Activation.Previous, state.Activation.Current, state.Bound.Attempt.UpdateId, state.Bound.AttemptSha256);
                    Require(currentActivation is not null && currentActivation with { Status = "ACTIVATED_CAPTURE_PAUSED" } == state.Activation,
                        "handoff_recovery_activation");
                }
                foreach (var directory in parents) WindowsPrivateDirectory.Validate(directory, request.OwnerSid);
            }
            // Members whose successor journal already exists must hold an initialized journal. A
            // missing journal is allowed only when no promotion was recorded, since a promotion
            // implies the journal was written.
            foreach (var state in states)
            {
                revalidate(); published.RequireCurrent();
                // Listing entries that match the file name tests whether anything exists at that
                // path, whether a file or a directory.
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(state.NextJournal)!,
                    Path.GetFileName(state.NextJournal)).Any())
                {
                    Require(state.Promotion is null, "handoff_recovery_committed_successor_missing");
                    continue;
                }
                var input = inputs.Single(i => i.ProfilePath == state.Request.ProfilePath);
                hold(UpdateAcceptanceReadback.HoldInitialized(state.NextJournal, input.TrustedReleaseKey,
                    installation.Member(state.Bound.Profile.Scope).SuccessorContext()));
            }
            // An existing receipt is accepted only if every member was already promoted and its
            // bytes equal the encoding of a receipt rebuilt from the journal and those promotions.
            if (Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(recovery.Handoff.ReceiptPath)!,
                Path.GetFileName(recovery.Handoff.ReceiptPath)).Any())
            {
                Require(states.All(s => s.Promotion is not null), "handoff_recovery_receipt_before_configuration");
                var recordedMembers = states.Select(s => new InstallationSetHandoffMember(s.Request.ProfilePath, s.Request.ConfigurationPath, s.Promotion!)).ToArray();
                var receipt = new InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1",
                    recovery.SetBindingSha256, recorded, recordedMembers, "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
                BoundedFileReadback.RequireHeld(hold(NativeCaptureResume.HoldRegular(recovery.Handoff.ReceiptPath,
                    InstallationSetupHandoff.MaximumReceipt, FileAccess.Read, FileShare.Read, false)), InstallationSetupHandoff.EncodeReceipt(receipt), InstallationSetupHandoff.MaximumReceipt);
                revalidate(); published.RequireCurrent();
            }
            // Recovers each successor journal through the installation lease and holds it
            // initialized against the recovered context.
            foreach (var state in states)
            {
                revalidate(); published.RequireCurrent();
                var member = installation.Member(state.Bound.Profile.Scope);
                var context = NativeVersionActivation.RecoverSuccessorJournalWindows(installation, request.SetAttemptJournal,
                    recovery.SetBindingSha256, state.NextJournal, state.Request.StatePath, member, state.Bound.AttemptJournal, state.Bound.AttemptSha256,
                    request.VersionsRoot, request.OwnerSid, request.PublisherCertificateSha256);
                var input = inputs.Single(i => i.ProfilePath == state.Request.ProfilePath); hold(UpdateAcceptanceReadback.HoldInitialized(state.NextJournal, input.TrustedReleaseKey, context));
            }
            var completedMembers = new List<InstallationSetHandoffMember>();
            // Rechecks every member promoted so far: its configuration receipt, its launchable
            // version state and its current successor journal. It is passed to WriteOrRecover and
            // called again after the receipt is read back.
            void checkPromoted()
            {
                revalidate(); published.RequireCurrent();
                foreach (var entry in completedMembers)
                {
                    ProfileConfigurationStore.InspectRecovery(entry.ConfigurationPath, entry.Receipt);
                    var statePath = states.Single(s => s.Request.ProfilePath == entry.ProfilePath).Request.StatePath;
                    Require(ProfileVersionStore.ReadLaunchable(statePath, entry.Receipt.Current.Current.Scope,
                        entry.Receipt.Current.Current.PolicyPath) == entry.Receipt.Current.Current, "handoff_recovery_final_state");
                    var input = inputs.Single(i => i.ProfilePath == entry.ProfilePath);
                    using var successor = UpdateAcceptanceReadback.HoldInitialized(entry.Receipt.Current.JournalPath,
                        input.TrustedReleaseKey, entry.Receipt.Current.Context);
                    successor.RequireCurrent();
                }
            }
            // Promotes each configuration in order; completedMembers grows only after
            // PromoteWindows returns.
            foreach (var state in states)
            {
                revalidate(); published.RequireCurrent();
                var member = installation.Member(state.Bound.Profile.Scope);
                var configuration = NativeConfigurationHandoff.PromoteWindows(installation, request.SetAttemptJournal,
                    recovery.SetBindingSha256, state.Request.ConfigurationPath, state.NextJournal, state.Request.StatePath,
                    member, state.Bound.AttemptJournal, state.Bound.AttemptSha256, request.VersionsRoot, request.OwnerSid,
                    request.PublisherCertificateSha256);
                completedMembers.Add(new(state.Bound.Profile.ProfilePath, state.Request.ConfigurationPath, configuration));
            }
            // The set journal is read again after promotion, so the receipt records the journal
            // state that followed the promotions.
            var completedRecorded = InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,
                recovery.SetBindingSha256, installation, requireActive: true);
            var completed = new InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1",
                recovery.SetBindingSha256, completedRecorded, completedMembers.ToArray(), "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
            InstallationSetupHandoff.WriteOrRecover(recovery.Handoff.ReceiptPath, completed, checkPromoted);
            var receiptFile = hold(NativeCaptureResume.HoldRegular(recovery.Handoff.ReceiptPath, InstallationSetupHandoff.MaximumReceipt,
                FileAccess.Read, FileShare.Read, false));
            // The receipt file is reopened, read and checked with checkPromoted before its bytes
            // are compared with the expected encoding and confirmed as still held.
            var receiptBytes = Read(receiptFile, InstallationSetupHandoff.MaximumReceipt);
            checkPromoted();
            Require(receiptBytes.AsSpan().SequenceEqual(InstallationSetupHandoff.EncodeReceipt(completed)), "handoff_recovery_receipt_changed");
            BoundedFileReadback.RequireHeld(receiptFile, receiptBytes, InstallationSetupHandoff.MaximumReceipt);
            // The returned receipt is inspected from the file, pinned by the hash of the bytes
            // just verified.
            return InstallationSetupHandoff.Inspect(recovery.Handoff.ReceiptPath,
                Convert.ToHexStringLower(SHA256.HashData(receiptBytes)));
        }
        finally
        {
            // Reverse order releases later holds, such as files inside leased directories, before
            // the directory leases they depend on.
            for (var i = resources.Count - 1; i >= 0; i--) resources[i].Dispose();
        }
    }
}
