/*
 * Builds and checks fixtures for a late-control crash-and-resume scenario on Windows. Prepare
 * reads the recovered trust inputs and pin store. It re-signs each member's revocation receipt and
 * identity roster with fresh times, issues new approval and renewal documents signed by the
 * release key, and writes them with an inputs document into a fresh temp directory. The Core
 * methods check what surrounds that: expiry deadlines, the expected status for each resume
 * boundary, the exact counts in a recovery receipt, and a sorted snapshot of a directory tree.
 * Every failed check goes through Require and throws InvalidDataException carrying a short code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Enroll;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static partial class NativeLateControlCrashWindowsChecks {
    /// <summary>
    /// Every validation here uses this check: a false condition throws InvalidDataException whose
    /// message is the given code, so the failing rule can be told from the message alone.
    /// </summary>
    private static void Require(bool ok, string code) {
        if (!ok) {
            throw new InvalidDataException(code);
        }
    }

    /// <summary>
    /// Delegates to the installer's hash, so evidence pins and snapshot entries use the same
    /// function as the uninstall package phase.
    /// </summary>
    private static string Hash(byte[] bytes) => UninstallPackagePhase.Hash(bytes);

    private static void Write(string path, byte[] bytes) {
        // CreateNew throws an IOException if the file already exists, so one member file can never
        // silently replace another; FileShare.None keeps other handles out while it is written.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // Flushing through to disk, not just the OS buffer, makes each file durable before the
        // next write starts.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Returns the latest expiry, but only if all timestamps are UTC and there are 1 to 1024 of
    /// them; the length check turns the throw Max would give on an empty array into the shape code.
    /// </summary>
    internal static DateTimeOffset DeadlineCore(
        DateTimeOffset[] expiries,
        DateTimeOffset now) {
        Require(
            now.Offset == TimeSpan.Zero
                && expiries.Length is > 0 and <= 1024
                && expiries.All(e => e.Offset == TimeSpan.Zero),
            "fixture_late_control_expiry_shape");
        var deadline = expiries.Max();
        // For example, with now at 10:00 and expiries at 10:05 and 10:14 the result is 10:14,
        // while an expiry at 10:16 fails with the bounded-expiry code; expiries already past still
        // pass.
        Require(deadline <= now.AddMinutes(15), "fixture_late_control_bounded_expiry");
        return deadline;
    }

    /// <summary>
    /// Each resume boundary maps to a fixed expected shape, and the last argument lists the files
    /// expected to exist at that point: none after Created, armed.json from Armed on, and
    /// outcome.json added at OutcomeRecorded.
    /// </summary>
    internal static LateControlBoundaryShape BoundaryCore(ControlResumeBoundary boundary) => boundary switch {
        ControlResumeBoundary.Created => new LateControlBoundaryShape(
            86, 0, 0, 0, []),
        ControlResumeBoundary.Armed => new LateControlBoundaryShape(
            87, 0, 0, 0, ["armed.json"]),
        ControlResumeBoundary.KernelConfirmed => new LateControlBoundaryShape(
            79, 0, 1, 1, ["armed.json"]),
        ControlResumeBoundary.OutcomeRecorded => new LateControlBoundaryShape(
            88, 1, 1, 0, ["armed.json", "outcome.json"]),
        _ => throw new InvalidDataException("fixture_late_control_boundary_defined")
    };

    /// <summary>
    /// Matching is exact, so "Armed" or any unknown token throws the prepare-boundary code.
    /// </summary>
    internal static ControlResumeBoundary ParseBoundaryCore(string value) => value switch {
        "created" => ControlResumeBoundary.Created,
        "armed" => ControlResumeBoundary.Armed,
        "kernel" => ControlResumeBoundary.KernelConfirmed,
        "outcome" => ControlResumeBoundary.OutcomeRecorded,
        _ => throw new InvalidDataException("fixture_late_prepare_boundary")
    };

    /// <summary>
    /// Anything other than the two exact words throws rather than falling back to a default mode.
    /// </summary>
    internal static bool ParseRenewedCore(string value) => value switch {
        "original" => false,
        "renewed" => true,
        _ => throw new InvalidDataException("fixture_late_prepare_evidence_mode")
    };

    internal static string StatusCore(
        ControlResumeBoundary boundary,
        bool prepareForSetup = false,
        bool expiryDuringResume = false) {
        // BoundaryCore is called only for its check, so undefined enum values are rejected before
        // any string is built.
        _ = BoundaryCore(boundary);
        // Asking for both modes at once throws instead of picking one.
        Require(
            !(prepareForSetup && expiryDuringResume),
            "fixture_late_modes_exclusive");
        // The status stage is the upper-cased boundary name, so Created gives CREATED; the
        // fixture checks build the expected status the same way.
        var stage = boundary.ToString().ToUpperInvariant();
        // Expiry during resume yields the mid-resume status for every boundary.
        if (expiryDuringResume) {
            return $"NATIVE_LATE_CONTROL_{stage}_MID_RESUME_REAL_EXPIRY_DENIAL_REAPPROVAL_AND_RETRY";
        }
        // In plain crash mode KernelConfirmed uses the short stage KERNEL, the same word as its
        // parse token; prepare-for-setup still uses the full KERNELCONFIRMED, as do the other
        // boundaries, such as OUTCOMERECORDED.
        return prepareForSetup
            ? $"NATIVE_LATE_CONTROL_{stage}_PREPARED_PUBLIC_SETUP_RESUME_NOT_RUN"
            : (boundary == ControlResumeBoundary.KernelConfirmed
                ? "NATIVE_LATE_CONTROL_KERNEL_CRASH_EXPIRED_DENIAL_FRESH_REAPPROVAL_AND_RETRY"
                : $"NATIVE_LATE_CONTROL_{stage}_CRASH_EXPIRED_DENIAL_FRESH_REAPPROVAL_AND_RETRY");
    }

    /// <summary>
    /// When completed is true, every selected outcome must already be recorded before the session
    /// and nothing is removed in it. Otherwise removals equal selected minus the boundary's missing
    /// originals; for example, selected 5 at the KernelConfirmed boundary expects 4 removed and 1
    /// reconciled.
    /// </summary>
    internal static void ReceiptCore(
        ControlRecoveryReceipt receipt,
        int selected,
        int deferred,
        bool completed,
        ControlResumeBoundary boundary = ControlResumeBoundary.KernelConfirmed) {
        // An undefined boundary throws here, before any receipt field is read.
        var expected = BoundaryCore(boundary);
        // All fields are tested in one condition, so any mismatch gives the single exact-counts
        // code without naming the field. With completed true, selected 3 and deferred 2, the
        // receipt needs PriorLocalOutcomes 3, RemovedInSession 0, ReconciledInSession 0,
        // RecordedLocalOutcomes 3 and PreservedDeferredControls 2. Renewed must also be true.
        Require(
            selected > 0
                && deferred >= 0
                && receipt.Protocol == "cylavan.control-recovery-receipt.v1"
                && receipt.PriorLocalOutcomes == (completed ? selected : expected.PriorOutcomes)
                && receipt.PriorReconciledOutcomes == (completed ? expected.Reconciled : 0)
                && receipt.RemovedInSession == (completed ? 0 : selected - expected.MissingOriginals)
                && receipt.ReconciledInSession == (completed ? 0 : expected.Reconciled)
                && receipt.RecordedLocalOutcomes == selected
                && receipt.PreservedDeferredControls == deferred
                && receipt.Renewed
                && receipt.OriginalKernelConfirmation == "NOT_RECREATED"
                && receipt.RemovalAuthorization == "NOT_GRANTED"
                && receipt.UninstallCompletion == "NOT_CONFIRMED"
                && receipt.CaptureAuthorization == "NOT_GRANTED"
                && receipt.Status == "ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION",
            "fixture_late_control_exact_resume_counts");
        // The plan hash is pinned only after every field check has passed.
        ControlOperationRootBindings.PinCore(receipt.PlanSha256);
    }

    /// <summary>
    /// Each subdirectory becomes "D:" plus its relative path and each file "F:", its relative path
    /// and its content hash. A file a.txt in folder sub gives D:sub and F:sub\a.txt: followed by
    /// its hash. Ordinal sorting makes snapshots of identical trees equal element by element. Each
    /// file is read whole into memory.
    /// </summary>
    internal static string[] SnapshotCore(string directory) => Directory.GetDirectories(
        directory,
        "*",
        SearchOption.AllDirectories)
        .Select(p => "D:" + Path.GetRelativePath(directory, p))
        .Concat(Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
            .Select(p => "F:" + Path.GetRelativePath(directory, p) + ":" + Hash(File.ReadAllBytes(p))))
        .Order(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Writes a new renewal bundle to disk and returns its directory, inputs path, inputs hash and
    /// member count; nothing here deletes that directory.
    /// </summary>
    internal static NativeLateControlBundle Prepare(
        NativeControlCrashInput input,
        ECDsa issuer,
        ECDsa release,
        int minutes = 50) {
        // Any window other than 2 or 50 minutes throws before a file is opened.
        Require(minutes is 2 or 50, "fixture_late_bundle_window_defined");
        // The trust inputs and the pin store are disposed when Prepare returns; the store is used
        // only for its journal pin.
        using var trust = NativeRecoveredTrustInputs.OpenWindows(
            NativeControlTrustCapture.DirectoryFor(input.Recovery),
            input.RequestPin,
            input.ManifestPin);
        using var store = NativeControlPinStore.OpenWindows(
            input.Store,
            input.RequestPin,
            input.ManifestPin,
            input.Journal,
            Convert.FromBase64String(input.PublicKeyBase64),
            input.SignerPin);
        var request = trust.Request;
        // Single throws unless the plan holds exactly one CONTROL_INTENTS copy, whose original
        // bytes are decoded against the request.
        var intents = NativeRecoveredControlInputs.IntentsCore(
            trust.ReadWindows(trust.Plan.Copies.Single(c => c.Kind == "CONTROL_INTENTS").Original.Path),
            request);
        // The anchors are computed once and shared by every member's renewal document and by the
        // inputs document.
        var anchors = NativeLateControlRenewal.AnchorsCore(
            trust.Plan,
            intents,
            input.ManifestPin,
            store.JournalPinWindows());
        // Each cleanup manifest is decoded against its recorded hash; the inventory decoded from
        // them supplies the roster inputs looked up per member.
        var manifests = request.Members.Select(m => UninstallCleanupManifest.Decode(
            trust.ReadWindows(m.CleanupManifestPath),
            m.CleanupManifestSha256)).ToArray();
        var fullInventory = UninstallFullCleanupDraft.DecodeInventory(
            trust.ReadWindows(request.Inventory.Path),
            manifests);
        // A fresh GUID gives each run its own directory under the temp path.
        var directory = Path.Combine(
            Path.GetTempPath(),
            "ralbevia-late-control-approval-" + Guid.NewGuid().ToString("N"));
        EnrollmentOrigin.CreateWindowsDirectory(directory);
        var members = new System.Collections.Generic.List<RecoveryRenewalMemberInput>();
        // One timestamp serves the whole run, so all renewed documents share the same IssuedAt,
        // and their ExpiresAt lies exactly the given number of minutes later.
        var now = DateTimeOffset.UtcNow;
        var expires = now.AddMinutes(minutes);
        foreach (var member in request.Members) {
            var originalApproval = trust.ReadWindows(member.ApprovalPath);
            var originalRevocation = trust.ReadWindows(member.RevocationReceiptPath);
            var approval = JsonSerializer.Deserialize<UninstallApprovalDocument>(originalApproval)!;
            var revocation = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(
                originalRevocation,
                SourceRevocationProof.Json)!.Receipt;
            // Exactly one roster input must match the approval's scope; zero or several throws.
            var rosterInput = fullInventory.IdentityPlan.Inputs.Rosters.Single(
                x => x.Scope == approval.Scope);
            var originalRoster = trust.ReadWindows(rosterInput.Path);
            var roster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                originalRoster,
                SourceIdentityRosterProof.Json)!.Roster;
            // The revocation and roster are rebuilt with fresh times and signed with the issuer
            // key, and the roster is also marked SourceRevoked.
            var renewedRevocation = SourceRevocationProof.EncodeSigned(
                SourceRevocationProof.Sign(revocation with { IssuedAt = now, ExpiresAt = expires }, issuer));
            var renewedRoster = SourceIdentityRosterProof.EncodeSigned(
                SourceIdentityRosterProof.Sign(
                    roster with { SourceRevoked = true, IssuedAt = now, ExpiresAt = expires },
                    issuer));
            // The renewed approval gets a new id and binds the hash of the renewed revocation, not
            // the original one. It is encoded unsigned; the release key signs it below.
            var renewedApproval = SignedUninstallApproval.Encode(
                approval with {
                    ApprovalId = Guid.NewGuid(),
                    RevocationReceiptSha256 = Hash(renewedRevocation),
                    IssuedAt = now,
                    ExpiresAt = expires
                });
            // The pins hash the original and renewed bytes of all three documents, tying each
            // renewal to the exact bytes it replaces.
            var evidence = new RecoveryRenewalEvidencePins(
                Hash(originalApproval),
                Hash(originalRevocation),
                Hash(originalRoster),
                Hash(renewedApproval),
                Hash(renewedRevocation),
                Hash(renewedRoster));
            var document = UninstallLateControlRenewal.EncodeCore(new LateControlRenewalDocument(
                "cylavan.uninstall-late-control-renewal.v1",
                Guid.NewGuid(),
                approval.Scope,
                anchors,
                evidence,
                now,
                expires,
                "EXPLICIT_REAPPROVAL_OF_ORIGINAL_TERMINAL_CONTROL_SCOPE_NO_NATIVE_GRANT"));
            // The paths use members.Count before the Add at the loop's end, so the first member's
            // files are member-0-..., the next member-1-..., and so on.
            var memberInput = new RecoveryRenewalMemberInput(
                approval.Scope,
                Path.Combine(directory, $"member-{members.Count}-renewal.json"),
                Hash(document),
                Path.Combine(directory, $"member-{members.Count}-renewal.sig"),
                Path.Combine(directory, $"member-{members.Count}-approval.json"),
                Path.Combine(directory, $"member-{members.Count}-approval.sig"),
                Path.Combine(directory, $"member-{members.Count}-revocation.json"),
                Path.Combine(directory, $"member-{members.Count}-roster.json"));
            Write(memberInput.DocumentPath, document);
            // The release key signs with SHA-256 in IEEE P1363 fixed-field form, r and s
            // concatenated rather than DER-encoded.
            Write(memberInput.SignaturePath, release.SignData(
                document,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            Write(memberInput.ApprovalPath, renewedApproval);
            Write(memberInput.ApprovalSignaturePath, release.SignData(
                renewedApproval,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            Write(memberInput.RevocationPath, renewedRevocation);
            Write(memberInput.RosterPath, renewedRoster);
            members.Add(memberInput);
        }
        // Repeats the request and manifest pins and the anchors' hashes, and lists the member
        // inputs in loop order.
        var inputBytes = UninstallLateControlRenewal.EncodeInputsCore(new LateControlRenewalInputs(
            "cylavan.uninstall-late-control-renewal-inputs.v1",
            input.RequestPin,
            input.ManifestPin,
            anchors.RootBindingSha256,
            anchors.ControlPlanSha256,
            [.. members]));
        var inputPath = Path.Combine(directory, "late-inputs.json");
        Write(inputPath, inputBytes);
        // The hash of the exact inputs bytes written lets the caller pin that file.
        return new NativeLateControlBundle(
            directory,
            inputPath,
            Hash(inputBytes),
            members.Count);
    }
}
