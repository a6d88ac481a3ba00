/*
 * Opens, on Windows only, a private flat directory that holds a late control renewal input
 * document and one set of files per member. It derives the expected anchors from the trust plan
 * and the removal intents, and holds every leaf through a native handle. It then re-proves the
 * whole held state before each read. OpenWindows builds and checks an instance.
 * RequireCurrentWindows repeats the checks, and VerifyWindows runs trust verification with a
 * replay that reads only held files. The trust, copy and pin-store owners are shared with the
 * caller, and Dispose releases the owned handles in reverse order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// Pins and revalidates held original evidence after request, roster, manifest,
/// row-kind and intent resolution. Every path read is an original private leaf.
sealed class NativeLateControlRenewal : IDisposable
{
    readonly NativeRecoveredTrustInputs trust;
    readonly NativeRecoveredControlInputs copies;
    readonly NativeControlPinStore store;
    readonly string path, pin, directory, recoveryDirectory;
    readonly LateControlRenewalAnchors anchors;
    readonly SourceScope[] scopes;
    /// <summary>
    /// Lease and inputs stay at their defaults until OpenWindows assigns them after construction.
    /// </summary>
    NativeDirectoryLease lease;
    LateControlRenewalInputs inputs;
    bool disposed;
    /// <summary>
    /// Every disposable in acquisition order, so Dispose can release them newest first.
    /// </summary>
    readonly List<IDisposable> owned = [];
    /// <summary>
    /// Keyed with the catalog path comparer; Dictionary.Add throws on a repeated key, so a path
    /// named twice fails while being held.
    /// </summary>
    readonly Dictionary<string, NativeInventoryFile> files = new(InstallationProfileCatalogStore.Paths);

    NativeLateControlRenewal(NativeRecoveredTrustInputs trust, NativeRecoveredControlInputs copies,
        NativeControlPinStore store, string recoveryDirectory, string path, string pin,
        LateControlRenewalAnchors anchors, SourceScope[] scopes)
    {
        this.trust = trust; this.copies = copies; this.store = store;
        this.path = path; this.pin = pin;
        this.directory = Path.GetDirectoryName(path)!;
        this.anchors = anchors; this.scopes = scopes;
        this.recoveryDirectory = recoveryDirectory;
    }

    /// <summary>
    /// DoesNotReturnIf(false) lets flow analysis treat the condition as true afterwards; the code
    /// becomes the exception message.
    /// </summary>
    static void Require([DoesNotReturnIf(false)] bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// Derives distinct original anchors from previously parsed retained owners.
    internal static LateControlRenewalAnchors AnchorsCore(ControlTrustCapturePlan plan,
        ControlRemovalIntents document, string manifestPin, string rootPin)
    {
        // Zero or several copies of one kind both fail, so each terminal anchor comes from exactly
        // one copy.
        ControlTrustCopy Global(string kind)
        {
            ControlTrustCopy[] matches = [.. plan.Copies.Where(c => c.Kind == kind)];
            Require(matches.Length == 1, "late_control_native_exact_terminal_anchor");
            return matches[0];
        }
        ControlOperationRootBindings.PinCore(manifestPin);
        ControlOperationRootBindings.PinCore(rootPin);
        // The plan is re-serialized and hashed, so the manifest pin must equal the digest of this
        // exact serialization, and the request digests of the plan and the intents must agree.
        Require(UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(plan)) == manifestPin &&
            plan.RequestSha256 == document.Binding.RequestSha256,
            "late_control_native_original_manifest_binding");
        // Verify the exact typed trust relationship, not just the digest of
        // bytes produced by some plan with the same request digest.
        NativeRecoveredTrustInputs.DecodeCore(JsonSerializer.SerializeToUtf8Bytes(plan), manifestPin,
            document.Binding.RequestSha256);
        // The intents are hashed as re-serialized here and must equal the recorded digest of the
        // original CONTROL_INTENTS copy.
        byte[] intentBytes = JsonSerializer.SerializeToUtf8Bytes(document);
        Require(Global("CONTROL_INTENTS").Original.Sha256 == UninstallPackagePhase.Hash(intentBytes),
            "late_control_native_original_intents_pin");
        // Anchor order: binding, both pins, intents digest, digest of the plan bytes derived from
        // the intents, then four terminal digests.
        return new(document.Binding, manifestPin, rootPin, UninstallPackagePhase.Hash(intentBytes),
            UninstallPackagePhase.Hash(UninstallControlOperation.PlanBytes(intentBytes)),
            Global("TERMINAL_DATA_BATCH").Original.Sha256,
            Global("TERMINAL_DATA_PHASE").Original.Sha256,
            Global("TERMINAL_IDENTITY_PHASE").Original.Sha256,
            Global("PACKAGE_PHASE").Original.Sha256);
    }

    /// Returns the issuance time of a canonically encoded captured renewal document.
    internal static DateTimeOffset CapturedIssuanceCore(byte[] raw)
    {
        // Null, empty, or more than 16384 bytes all fail before parsing.
        Require(raw is { Length: > 0 and <= 16384 },
            "late_control_native_captured_renewal_bound");
        RecoveryRenewalDocument captured = JsonSerializer.Deserialize<RecoveryRenewalDocument>(
            raw, SourceRevocationProof.Json) ?? throw new InvalidDataException(
            "late_control_native_captured_renewal");
        // Re-encoding must give back the raw bytes exactly, so spacing or field-order variants
        // with the same values are rejected.
        Require(raw.AsSpan().SequenceEqual(UninstallRecoveryRenewal.EncodeCore(captured)),
            "late_control_native_captured_renewal_encoding");
        return captured.IssuedAt;
    }

    /// Lexical, private, flat namespace witness for the current document plus
    /// every member document, signature, approval evidence and revocation slot.
    internal static string[] NamespacePlanCore(string path, LateControlRenewalInputs inputs,
        IEnumerable<string> forbiddenRoots,
        IEnumerable<string>? originalPaths = null)
    {
        InstallationProfileCatalogStore.PathValue(path);
        UninstallLateControlRenewal.EncodeInputsCore(inputs);
        string directory = Path.GetDirectoryName(path)!;
        // The current document plus every path named by the decoded inputs.
        string[] planned = [path, .. UninstallLateControlRenewal.PathsCore(inputs)];
        // No duplicates, and every path must share the document's directory, so there are no
        // subdirectories.
        Require(planned.Distinct(InstallationProfileCatalogStore.Paths).Count() == planned.Length &&
            planned.All(p => InstallationProfileCatalogStore.Paths.Equals(Path.GetDirectoryName(p), directory)),
            "late_control_native_private_flat_namespace");
        // An output may equal none of the held request/trust/control/inventory
        // originals.
        HashSet<string> originals = (originalPaths ?? []).ToHashSet(
            InstallationProfileCatalogStore.Paths);
        // A null originalPaths means no originals, so only the forbidden roots constrain the plan.
        Require(!planned.Any(originals.Contains), "late_control_native_original_path_alias");
        string[] roots = [.. forbiddenRoots];
        // Checks both directions: no planned leaf or the directory against the forbidden roots,
        // and no root against the directory.
        foreach (string sentinel in planned.Append(directory))
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(sentinel, roots);
        foreach (string root in roots)
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(root, [directory]);
        // Sorted with the same comparer that NamespaceCore uses for its sequence comparison.
        return [.. planned.Order(InstallationProfileCatalogStore.Paths)];
    }

    /// Exact namespace comparison, including any leaves not named by the plan.
    internal static void NamespaceCore(string directory, string[] paths)
    {
        // Taking one entry more than expected is enough to expose a surplus leaf; for 8 planned
        // paths, a ninth entry makes the sequences differ.
        string[] entries = [.. Directory.EnumerateFileSystemEntries(directory)
            .Take(paths.Length + 1)
            .Order(InstallationProfileCatalogStore.Paths)];
        Require(entries.SequenceEqual(paths, InstallationProfileCatalogStore.Paths),
            "late_control_native_closed_namespace");
        // Every entry must be a plain file, neither a directory nor a reparse point.
        Require(entries.All(p => (File.GetAttributes(p) &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0),
            "late_control_native_namespace_entry_kind");
    }

    /// Pins the current body immediately before a syscall uses its signature.
    internal static void CurrentDocumentCore(byte[] raw, string pin,
        LateControlRenewalAnchors expected, SourceScope scope, DateTimeOffset now)
    {
        // Size bound and content pin are checked before any parsing.
        Require(raw is { Length: > 0 and <= UninstallLateControlRenewal.Maximum } &&
            UninstallPackagePhase.Hash(raw) == pin, "late_control_native_current_document_pin");
        LateControlRenewalDocument document = JsonSerializer.Deserialize<LateControlRenewalDocument>(
            raw, SourceRevocationProof.Json) ?? throw new InvalidDataException(
            "late_control_native_current_document");
        // Canonical encoding, plus an exact match of anchors and scope against the caller's
        // expectation.
        Require(raw.AsSpan().SequenceEqual(UninstallLateControlRenewal.EncodeCore(document)) &&
            document.Anchors == expected && document.Scope == scope,
            "late_control_native_current_original_binding");
        // The window is half-open: now equal to IssuedAt passes, now equal to ExpiresAt fails, and
        // a non-UTC offset fails.
        Require(now.Offset == TimeSpan.Zero && document.IssuedAt <= now && now < document.ExpiresAt,
            "late_control_native_current_expiry");
    }

    internal static NativeLateControlRenewal OpenWindows(NativeRecoveredTrustInputs trust,
        NativeRecoveredControlInputs copies, NativeControlPinStore store,
        string recoveryDirectory, string path, string pin, string[] forbiddenRoots)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "late_control_renewal_requires_native_windows");
        InstallationProfileCatalogStore.PathValue(path);
        ControlOperationRootBindings.PinCore(pin); trust.RequireCurrentWindows(); copies.RequireCurrentWindows();
        store.RequireCurrentWindows();
        InstallationUninstallRequest request = trust.Request;
        // Single throws unless exactly one intents copy exists; AnchorsCore repeats this rule with
        // its own code.
        ControlTrustCopy intent = trust.Plan.Copies.Single(c => c.Kind == "CONTROL_INTENTS");
        ControlRemovalIntents document = NativeRecoveredControlInputs.IntentsCore(
            trust.ReadWindows(intent.Original.Path), request);
        // Each member's cleanup manifest is decoded against that member's own digest.
        UninstallCleanupManifest[] manifests = [.. request.Members.Select(m =>
            UninstallCleanupManifest.Decode(trust.ReadWindows(m.CleanupManifestPath), m.CleanupManifestSha256))];
        IdentityCleanupPlan? identityPlan = UninstallFullCleanupDraft.DecodeInventory(
            trust.ReadWindows(request.Inventory.Path), manifests).IdentityPlan;
        // Without an identity plan there are no roster scopes, and opening fails.
        SourceScope[] original = identityPlan?.Inputs.Rosters.Select(r => r.Scope).ToArray() ??
            throw new InvalidDataException("late_control_native_original_roster_members");
        // The manifest pin comes from the current trust observation, and the root pin comes from
        // the store journal.
        LateControlRenewalAnchors anchors = AnchorsCore(trust.Plan, document,
            trust.ObserveWindows().ManifestSha256, store.JournalPinWindows());
        // Constructed before the try so that the catch can dispose whatever was acquired before a
        // failure.
        var self = new NativeLateControlRenewal(trust, copies, store, recoveryDirectory, path, pin, anchors, original);
        try
        {
            foreach (string sentinel in forbiddenRoots)
                UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(sentinel, [self.directory]);
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(self.directory, forbiddenRoots);
            // The lease joins owned immediately, so a later failure still releases it.
            self.lease = NativeDirectoryLease.AcquireWindows([self.directory]); self.owned.Add(self.lease);
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(self.directory)!, request.OwnerSid);
            WindowsPrivateDirectory.Validate(self.directory, request.OwnerSid);
            // The input document is held under a 1048576-byte cap before its bytes are decoded
            // from the held handle.
            self.HoldWindows(path, 1048576);
            self.inputs = UninstallLateControlRenewal.DecodeInputsCore(Read(self.files[path]), pin, anchors, original);
            IEnumerable<string> originals = trust.Plan.Copies.Select(c => c.Original.Path)
                .Concat(copies.Rows.Select(c => c.File.Path));
            // Originals are the trust copy originals plus the copied control rows; no output may
            // share their paths.
            string[] namespacePaths = NamespacePlanCore(path, self.inputs, forbiddenRoots, originals);
            NamespaceCore(self.directory, namespacePaths);
            // Caps differ per kind, with 64 bytes for each signature; a member path repeated
            // anywhere fails in files.Add.
            foreach (RecoveryRenewalMemberInput member in self.inputs.Members)
            {
                self.HoldWindows(member.DocumentPath, UninstallLateControlRenewal.Maximum);
                self.HoldWindows(member.SignaturePath, 64);
                self.HoldWindows(member.ApprovalPath, 65536);
                self.HoldWindows(member.ApprovalSignaturePath, 64);
                self.HoldWindows(member.RevocationPath, 65536);
                self.HoldWindows(member.RosterPath, 1048576);
            }
            // Distinct (volume, file id) pairs must equal the planned count, so two names that are
            // hard links to one file fail.
            Require(self.files.Values.Select(f => (f.Observation.Volume, f.Observation.FileId))
                .Distinct().Count() == namespacePaths.Length,
                "late_control_native_unique_original_input_handles");
            // A full recheck before returning, so the caller receives an already current instance.
            self.RequireCurrentWindows();
            return self;
        }
        catch { self.Dispose(); throw; }
    }

    void HoldWindows(string input, long maximum)
    {
        var held = NativeInventoryFile.OpenWindows(input, maximum, false);
        // Added to owned before the owner check, so a rejected file is still disposed.
        owned.Add(held);
        NativeRotationOriginInventory.CheckOwnerWindows(held, trust.Request.OwnerSid);
        files.Add(input, held);
    }

    /// <summary>
    /// Copies the whole held body into a new array.
    /// </summary>
    static byte[] Read(NativeInventoryFile file)
    {
        using MemoryStream destination = new();
        file.CopyToMemoryWindows(destination);
        return destination.ToArray();
    }

    /// <summary>
    /// The read is bracketed by full rechecks, so returned bytes were read while every held
    /// condition still matched; an unheld path fails.
    /// </summary>
    byte[] ReadWindows(string input)
    {
        RequireCurrentWindows();
        Require(files.TryGetValue(input, out NativeInventoryFile? held), "late_control_native_unknown_input");
        byte[] bytes = Read(held!);
        RequireCurrentWindows();
        return bytes;
    }

    /// Proves every held file identity, the closed namespace, every owner lease
    /// and body still matches immediately before a consuming syscall.
    internal void RequireCurrentWindows()
    {
        // Any use after Dispose fails with its own code.
        Require(!disposed, "late_control_native_released");
        trust.RequireCurrentWindows(); copies.RequireCurrentWindows(); store.RequireCurrentWindows(); lease.RequireCurrentWindows();
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory)!, trust.Request.OwnerSid);
        WindowsPrivateDirectory.Validate(directory, trust.Request.OwnerSid);
        // The held keys must be the whole directory, so an added, removed or renamed leaf fails.
        NamespaceCore(directory, [.. files.Keys.Order(InstallationProfileCatalogStore.Paths)]);
        foreach (NativeInventoryFile held in files.Values)
        {
            held.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(held, trust.Request.OwnerSid);
        }
        // The document must still match its pin, and the journal pin must still equal the root
        // binding anchor.
        Require(files[path].Sha256 == pin && store.JournalPinWindows() == anchors.RootBindingSha256,
            "late_control_native_held_binding_changed");
        // The inputs are re-decoded from the held bytes and must re-encode identically to those
        // captured when opening.
        LateControlRenewalInputs observed = UninstallLateControlRenewal.DecodeInputsCore(Read(files[path]),
            pin, anchors, scopes);
        Require(UninstallLateControlRenewal.EncodeInputsCore(observed).AsSpan()
            .SequenceEqual(UninstallLateControlRenewal.EncodeInputsCore(inputs)),
            "late_control_native_held_inputs_changed");
        // Each member's current document is rechecked at the present UTC time, so an unchanged
        // document can still fail after it expires.
        foreach (RecoveryRenewalMemberInput member in observed.Members)
            CurrentDocumentCore(Read(files[member.DocumentPath]), member.DocumentSha256, anchors,
                member.Scope, DateTimeOffset.UtcNow);
        lease.RequireCurrentWindows();
    }

    internal RecoveredControlTrustObservation VerifyWindows(NativeRecoveredTrustInputs actualTrust,
        NativeRecoveredControlInputs actualCopies)
    {
        // Reference identity is required, not value equality, so verification uses the very owners
        // this instance checks.
        Require(ReferenceEquals(actualTrust, trust) && ReferenceEquals(actualCopies, copies),
            "late_control_native_actual_owner_references");
        RequireCurrentWindows();
        var replay = new LateControlRenewalReplay(anchors, ReadWindows(path), pin, ReadWindows);
        // The resolver maps a trust plan original to its capture under the recovery directory by
        // relative path and sends any other path to the copy callback; RequireCurrentWindows is
        // passed as the check callback.
        RecoveredControlTrustObservation observed = copies.WithSqlWindows(copy =>
            RecoveredControlTrustVerification.VerifyCore(trust.Request, trust.Plan, trust.ReadWindows,
                copies.Rows, original => trust.Plan.Copies.Any(c =>
                InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, original)) ?
                    Path.Combine(NativeControlTrustCapture.DirectoryFor(recoveryDirectory),
                        trust.Plan.Copies.Single(c => InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, original)).RelativePath) :
                    copy(original), CopiedControlReplay.DecryptOriginWindows, RequireCurrentWindows,
                DateTimeOffset.UtcNow, replay));
        // Rechecks after verification, so the result is returned only if nothing changed during
        // it.
        RequireCurrentWindows();
        return observed;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        // Reverse order releases the member files, then the document, and the lease last.
        for (int i = owned.Count - 1; i >= 0; i--) owned[i].Dispose();
    }
}

/// <summary>
/// Positional record whose value equality covers all seven members.
/// </summary>
public sealed record MarkerResolutionReceipt(
    string Protocol, Guid UpdateId, string BindingSha256, CompletedUpdatePause Pause,
    string Status, string InstallAuthorization, string CaptureAuthorization);
