/*
 * Recovers an interrupted set-resolution step from a journal document pinned by its SHA-256.
 * Encode and Decode accept only a canonical JSON form under a 1 MiB bound. WithInputsWindows
 * leases the relevant directories, holds and checks every input file, and verifies each member's
 * signed update. It then passes those inputs and a revalidation callback to an operation.
 * RecoverCoreWindows uses that operation to resolve each member under a group lease and to write,
 * or re-verify, the resolution receipt. Every step reruns the same freshness checks.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// Canonical, pinned journal for a retryable old-generation side effect.
public static class InstallationResolutionRecovery
{
    /// <summary>
    /// Strict options reject unknown JSON members and missing required or non-nullable values.
    /// Decode relies on this so that a document with extra or null fields fails instead of being
    /// partly read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Marked DoesNotReturnIf(false), so the compiler treats code after a failed check as
    /// unreachable. The code string becomes the failure identifier.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) =>
        InstallationProfileCatalogStore.Require(ok, code);

    /// <summary>
    /// Validates the request in full before serializing, so Decode can reuse it as the canonical
    /// form. The embedded handoff is re-encoded under its own protocol with the same set binding.
    /// The pin must be exactly 64 lowercase hex characters. The output path must be derivable from
    /// the handoff.
    /// </summary>
    internal static byte[] Encode(InstallationResolutionRecoveryRequest request)
    {
        // The null test comes first so that a null request fails with the protocol code, not a
        // null dereference.
        Require(request is not null && request.Protocol == "cylavan.resolution-recovery.v1", "resolution_recovery_protocol");
        InstallationHandoffRecovery.Encode(new InstallationHandoffRecoveryRequest("cylavan.handoff-recovery.v1",
            request.Handoff, request.SetBindingSha256));
        Require(request.HandoffSha256 is { Length: 64 } && request.HandoffSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "resolution_recovery_pin");
        InstallationSetMarkerResolution.OutputPath(request.Handoff);
        // The output is capped at 1,048,576 bytes (1 MiB), the same bound Decode and the document
        // hold use.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        Require(bytes.Length <= 1_048_576, "resolution_recovery_bound");
        return bytes;
    }

    internal static InstallationResolutionRecoveryRequest Decode(byte[] bytes, string pin)
    {
        // Size and SHA-256 pin are checked on the raw bytes before any parsing. A document whose
        // hash differs from the caller's pin is never deserialized.
        Require(bytes.Length is > 0 and <= 1_048_576 &&
            Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin, "resolution_recovery_document");
        InstallationResolutionRecoveryRequest request = JsonSerializer.Deserialize<InstallationResolutionRecoveryRequest>(bytes, Json)
            ?? throw new InvalidDataException("resolution_recovery_protocol");
        // Round-trip check: the parsed request is re-encoded and must match the input byte for
        // byte. Different whitespace, member order or escaping is rejected even if it parses to
        // the same values.
        Require(bytes.AsSpan().SequenceEqual(Encode(request)), "resolution_recovery_encoding");
        return request;
    }

    /// <summary>
    /// Ties a decoded request to a handoff receipt. The receipt's encoding must hash to
    /// HandoffSha256, and its set attempt must equal the request's binding. The handoff binding is
    /// checked under the optional rollback mode.
    /// </summary>
    internal static void RequireHandoff(InstallationResolutionRecoveryRequest request, InstallationSetHandoffReceipt handoff, RollbackRecoveryMode? mode = null)
    {
        // Encode is called only to rerun its validation; the bytes are discarded.
        Encode(request);
        Require(Convert.ToHexStringLower(SHA256.HashData(InstallationSetupHandoff.EncodeReceipt(handoff))) == request.HandoffSha256 &&
            handoff.SetAttemptSha256 == request.SetBindingSha256, "resolution_recovery_handoff");
        InstallationHandoffRecovery.RequireBinding(new InstallationHandoffRecoveryRequest(
            "cylavan.handoff-recovery.v1", request.Handoff, request.SetBindingSha256), handoff.Attempt.Binding, mode);
        foreach (InstallationSetHandoffMember entry in handoff.Members)
        {
            // Single throws if a receipt member has no matching profile path in the request, or
            // has more than one. Each receipt member must therefore map to exactly one setup
            // member and one handoff entry.
            InstallationSetupMember member = request.Handoff.Update.Members.Single(m => m.ProfilePath == entry.ProfilePath);
            InstallationSetupHandoffMember source = request.Handoff.Handoffs.Single(m => m.ProfilePath == entry.ProfilePath);
            Require(member.ConfigurationPath == entry.ConfigurationPath &&
                source.NextJournalPath == entry.Receipt.Current.JournalPath, "resolution_recovery_member");
        }
    }

    /// Write the resolution receipt unless it is already present, then hold it and verify its exact
    /// content before and after the freshness callback.
    internal static void WriteOrRecover(string path, InstallationSetResolutionReceipt receipt, Action fresh)
    {
        // The receipt is encoded up front so that the written file, the held readback and both
        // digest inspections all compare against one byte sequence.
        byte[] bytes = InstallationSetMarkerResolution.Encode(receipt);
        InstallationProfileCatalogStore.PathValue(path);
        // Freshness runs before the existence test. Any change to the inputs stops the call before
        // a new receipt can be created.
        fresh();
        // An existing receipt is not overwritten. It falls through to the same digest check, so a
        // retry succeeds only if the earlier write produced identical content.
        if (!NativeCaptureResume.Present(path))
            InstallationSetMarkerResolution.WriteNew(path, receipt, fresh);
        string digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        InstallationSetMarkerResolution.Inspect(path, digest);
        using FileStream held = NativeCaptureResume.HoldRegular(path, InstallationSetMarkerResolution.MaximumReceipt,
            FileAccess.Read, FileShare.Read);
        // The file is read through the open handle before and after the callback. A replacement
        // between the two checks, or during the callback, fails the readback.
        BoundedFileReadback.RequireHeld(held, bytes, InstallationSetMarkerResolution.MaximumReceipt);
        fresh();
        BoundedFileReadback.RequireHeld(held, bytes, InstallationSetMarkerResolution.MaximumReceipt);
        InstallationSetMarkerResolution.Inspect(path, digest);
    }

    /// <summary>
    /// Rejects empty files and files over the given maximum, then rewinds to offset 0. Stream
    /// readers that already advanced the position still get the whole file.
    /// </summary>
    private static byte[] Read(FileStream file, int maximum)
    {
        Require(file.Length is > 0 and <= int.MaxValue && file.Length <= maximum, "resolution_recovery_bound");
        file.Position = 0;
        byte[] bytes = new byte[checked((int)file.Length)];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Entry point for a forward update: no rollback mode is passed, so the document is decoded
    /// against the caller's pin.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static InstallationSetResolutionReceipt RecoverWindows(
        string documentPath, string documentSha256)
        => RecoverCoreWindows(documentPath, documentSha256, null);

    /// <summary>
    /// Rollback entry point: the mode supplies the request and authorizes each member.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static InstallationSetResolutionReceipt RecoverRollbackWindows(
        string documentPath, string documentSha256, RollbackRecoveryMode mode)
        => RecoverCoreWindows(documentPath, documentSha256, mode);

    [SupportedOSPlatform("windows")]
    private static InstallationSetResolutionReceipt RecoverCoreWindows(
        string documentPath, string documentSha256, RollbackRecoveryMode? mode)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
        // In rollback mode the raw bytes and pin are ignored here; mode.Resolution() provides the
        // request instead.
        return WithInputsWindows<InstallationSetResolutionReceipt>(documentPath, documentSha256,
            (bytes, pin) => mode is null ? Decode(bytes, pin) : mode.Resolution(),
            (request, handoff, inputs, checkInputs) =>
        {
            string output = InstallationSetMarkerResolution.OutputPath(request.Handoff);
            using MixedInstallationRecoveryLease group = MixedInstallationRecoveryLease.AcquireWindows(request, handoff,
                inputs, mode);
            // Combines the input checks from WithInputsWindows with the group lease's own currency
            // check. It runs before and after each step and is also passed into member resolution
            // and the receipt write.
            void CheckCurrent()
            {
                checkInputs();
                group.RequireCurrent();
            }

            CheckCurrent();
            // Validate a retained output's exact digest while all inputs are retained.
            using FileStream? existing = NativeCaptureResume.Present(output) ? NativeCaptureResume.HoldRegular(output,
                InstallationSetMarkerResolution.MaximumReceipt, FileAccess.Read, FileShare.Read) : null;
            // A receipt left by an earlier attempt must equal what the group produces now.
            // Otherwise recovery stops before any member is resolved again.
            if (existing is not null)
            {
                InstallationSetResolutionReceipt replayed = group.Complete();
                BoundedFileReadback.RequireHeld(existing, InstallationSetMarkerResolution.Encode(replayed),
                    InstallationSetMarkerResolution.MaximumReceipt);
                CheckCurrent();
            }

            // Members are resolved by position in handoff order, with a full check before each
            // one.
            for (int ordinal = 0; ordinal < handoff.Members.Length; ordinal++)
            {
                CheckCurrent();
                group.ResolveWindows(ordinal, CheckCurrent);
            }

            // Completed again after all members are resolved. WriteOrRecover then writes this
            // receipt or confirms an identical one.
            InstallationSetResolutionReceipt receipt = group.Complete();
            WriteOrRecover(output, receipt, CheckCurrent);
            CheckCurrent();
            // The returned receipt comes from re-inspecting the file on disk against the digest of
            // the expected encoding, not from the in-memory value.
            return InstallationSetMarkerResolution.Inspect(output, Convert.ToHexStringLower(SHA256.HashData(
                InstallationSetMarkerResolution.Encode(receipt))));
        }, mode);
    }

    [SupportedOSPlatform("windows")]
    internal static T WithInputsWindows<T>(string documentPath, string documentSha256,
        Func<byte[], string, InstallationResolutionRecoveryRequest> decode,
        Func<InstallationResolutionRecoveryRequest, InstallationSetHandoffReceipt, IReadOnlyList<PendingProfileInstallation>, Action, T> operation,
        RollbackRecoveryMode? mode = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("resolution_recovery_requires_native_windows");
        InstallationProfileCatalogStore.PathValue(documentPath);
        List<IDisposable> resources = new();

        TResource Track<TResource>(TResource item) where TResource : IDisposable
        {
            resources.Add(item);
            return item;
        }

        try
        {
            List<NativeDirectoryLease> dirs = new();

            void Acquire(params string[] paths) => dirs.Add(Track(NativeDirectoryLease.AcquireWindows(paths)));

            // The document's directory is leased before the document is opened, so the held file
            // sits in a retained directory.
            foreach (string path in new[] { Path.GetDirectoryName(documentPath)! }) Acquire(path);
            FileStream contentGuardDocument = Track(NativeCaptureResume.HoldRegular(documentPath,
                1_048_576, FileAccess.Read, FileShare.Read));
            byte[] raw = Read(contentGuardDocument, 1_048_576);
            // In rollback mode, the raw document is first checked by the mode before decoding.
            mode?.RequireDocument(raw, documentSha256);
            InstallationResolutionRecoveryRequest request = decode(raw, documentSha256);
            InstallationSetupRequest update = request.Handoff.Update;
            string output = InstallationSetMarkerResolution.OutputPath(request.Handoff);
            // Collects the parent directory of every path the recovery touches: member artifacts,
            // next journals, the versions root, package, set journal, handoff receipt and
            // document. Case- or form-equivalent paths are merged by the catalog path comparer.
            List<string> parents = update.Members.SelectMany(m => new[] { Path.GetDirectoryName(m.ProfilePath)!, Path.GetDirectoryName(m.StatePath)!,
                Path.GetDirectoryName(m.ConfigurationPath)!, Path.GetDirectoryName(m.ReleasePublicKeyPath)!, Path.GetDirectoryName(m.ManifestPath)!,
                Path.GetDirectoryName(m.SignaturePath)!, Path.GetDirectoryName(m.AttemptJournal)! })
                .Concat(request.Handoff.Handoffs.Select(m => Path.GetDirectoryName(m.NextJournalPath)!))
                .Concat([update.VersionsRoot, Path.GetDirectoryName(update.TargetPackagePath)!,
                    Path.GetDirectoryName(update.SetAttemptJournal)!, Path.GetDirectoryName(request.Handoff.ReceiptPath)!,
                    Path.GetDirectoryName(documentPath)!])
                .Distinct(InstallationProfileCatalogStore.Paths).ToList();
            // Leases are taken in groups of at most 256 directories. A set with 600 distinct
            // parents gets three leases covering 256, 256 and 88.
            foreach (string[] chunk in parents.Chunk(256)) Acquire(chunk);
            foreach (string parent in parents)
                WindowsPrivateDirectory.Validate(parent, update.OwnerSid);

            // The resolution output must not be the recovery document itself, or writing the
            // receipt would replace the pinned input.
            Require(!InstallationProfileCatalogStore.Paths.Equals(output, documentPath), "resolution_recovery_alias");
            FileStream handoffFile = Track(NativeCaptureResume.HoldRegular(request.Handoff.ReceiptPath, InstallationSetupHandoff.MaximumReceipt,
                FileAccess.Read, FileShare.Read));
            byte[] handoffBytes = Read(handoffFile, InstallationSetupHandoff.MaximumReceipt);
            // Parsed from the path against the pinned digest. The separately held bytes are
            // compared again on every Check.
            InstallationSetHandoffReceipt handoff = InstallationSetupHandoff.Inspect(request.Handoff.ReceiptPath,
                request.HandoffSha256);
            RequireHandoff(request, handoff, mode);

            FileStream payload = Track(NativeCaptureResume.HoldRegular(update.TargetPackagePath,
                1_073_741_824, FileAccess.Read, FileShare.Read));
            // The package budget depends on the member count and the file size, and is checked
            // before the package is read into memory. The hold itself caps it at 1,073,741,824
            // bytes (1 GiB).
            InstallationSetupCoordinator.RequirePackageBudget(update.Members.Length, payload.Length);
            byte[] packageBytes = Read(payload, 1_073_741_824);
            Require(Convert.ToHexStringLower(SHA256.HashData(packageBytes)) == update.TargetPackageSha256, "resolution_recovery_package");
            List<PendingProfileInstallation> inputs = new();
            foreach (InstallationSetAttemptMember bound in handoff.Attempt.Binding.Members)
            {
                // Loops over the attempt binding's members. Each must resolve to exactly one setup
                // member and one handoff receipt member.
                InstallationSetupMember member = update.Members.Single(m => m.ProfilePath == bound.Profile.ProfilePath);
                Track(NativeCaptureResume.HoldRegular(member.ProfilePath, 32_768, FileAccess.Read, FileShare.Read));
                CollectorProfile profile = CollectorProfile.Load(member.ProfilePath);
                ConfigurationHandoffReceipt source = handoff.Members.Single(m => m.ProfilePath == member.ProfilePath).Receipt;
                Require(profile.Scope == bound.Profile.Scope && profile.PolicyPath == bound.Profile.PolicyPath, "resolution_recovery_profile");
                // Retain each private root's exact object, not only its pathname or DACL.
                foreach (string path in new[] { Path.GetDirectoryName(profile.PolicyPath)!,
                    Path.GetDirectoryName(profile.IssuerPublicKeyPath)! })
                {
                    // These directories are added to parents after the chunked leasing, so each
                    // gets its own lease here. Adding them to parents also makes Check revalidate
                    // their owner.
                    Acquire(path);
                    parents.Add(path);
                    WindowsPrivateDirectory.Validate(path, update.OwnerSid);
                }

                // The output may not alias any of the profile's own artifacts.
                Require(!new[] { source.Previous.JournalPath, profile.PolicyPath,
                    profile.IssuerPublicKeyPath, profile.PolicyPath + ".use.lock", UpdateBarrier.PathFor(profile),
                    UpdateCapturePause.PathFor(profile), UpdateCapturePause.PendingResumePathFor(profile), profile.PolicyPath + ".resume.sqlite" }.Contains(output,
                    InstallationProfileCatalogStore.Paths), "resolution_recovery_alias");
                ECDsa release = Track(ECDsa.Create());
                byte[] releaseBytes = Read(Track(NativeCaptureResume.HoldRegular(member.ReleasePublicKeyPath, 4_096,
                    FileAccess.Read, FileShare.Read)), 4_096);
                // The key must be a SubjectPublicKeyInfo that consumes every byte of the file. Its
                // pin must equal the release key recorded by the previous generation.
                release.ImportSubjectPublicKeyInfo(releaseBytes, out int consumed);
                Require(consumed == releaseBytes.Length && ProfileConfigurationStore.PublicKeyPin(release) ==
                    source.Previous.ReleaseKeySha256, "resolution_recovery_release_authority");
                Track(NativeCaptureResume.HoldRegular(profile.IssuerPublicKeyPath, 16_384, FileAccess.Read, FileShare.Read));
                ECDsa issuer = Track(profile.OpenIssuer());
                byte[] manifest = Read(Track(NativeCaptureResume.HoldRegular(member.ManifestPath, 65_536,
                    FileAccess.Read, FileShare.Read)), 65_536);
                byte[] signature = Read(Track(NativeCaptureResume.HoldRegular(member.SignaturePath, 64,
                    FileAccess.Read, FileShare.Read)), 64);
                // The signature file must be exactly 64 bytes. The manifest must match the hash
                // recorded for that setup member.
                Require(signature.Length == 64 &&
                    Convert.ToHexStringLower(SHA256.HashData(manifest)) == member.ManifestSha256, "resolution_recovery_manifest");
                // Only rollback mode yields an approval. Its authorized context replaces the
                // previous generation's context for verification, and the verified update must
                // satisfy it.
                SignedRollbackApproval? approval = mode?.Authorize(member.ProfilePath, profile, source.Previous, release);
                UpdateContext authorization = approval?.AuthorizedContext ?? source.Previous.Context;
                VerifiedUpdate verified = CollectorUpdateVerifier.Verify(manifest, signature, packageBytes,
                    release, authorization, DateTimeOffset.UtcNow);
                approval?.RequireUpdate(verified, DateTimeOffset.UtcNow);
                // A forward recovery accepts only "update" actions and a rollback only "rollback".
                // The update id must equal the one in the bound attempt.
                Require(verified.Action == (mode is null ? "update" : "rollback") && verified.UpdateId == bound.Attempt.UpdateId,
                    "resolution_recovery_update");
                inputs.Add(new(member.ProfilePath, source.Previous.JournalPath, verified.UpdateId,
                    member.ManifestSha256, member.ReceiptSha256, manifest, signature, packageBytes, release, issuer, authorization, approval));
            }

            // Rechecks everything retained so far: rollback mode state, the document and handoff
            // bytes through their open handles, each directory lease, and the owner SID on every
            // parent, including the profile roots added in the loop.
            void Check()
            {
                mode?.RequireCurrent();
                BoundedFileReadback.RequireHeld(contentGuardDocument, raw, 1_048_576);
                BoundedFileReadback.RequireHeld(handoffFile, handoffBytes, InstallationSetupHandoff.MaximumReceipt);
                foreach (NativeDirectoryLease lease in dirs) lease.RequireCurrentWindows();
                foreach (string path in parents)
                    WindowsPrivateDirectory.Validate(path, update.OwnerSid);
            }

            // Revalidate all retained objects before the operation runs.
            Check();
            return operation(request, handoff, inputs, Check);
        }
        finally
        {
            // Disposed newest first, so files and keys are released before the directory leases
            // that were acquired ahead of them.
            for (int index = resources.Count - 1; index >= 0; index--)
                resources[index].Dispose();
        }
    }
}
