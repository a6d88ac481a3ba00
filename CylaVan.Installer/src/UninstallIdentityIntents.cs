/*
 * Builds, validates, stores and rereads a JSON record of which identity keys and certificates an
 * uninstall intends to remove, bound to a cleanup attempt, a hash of the current data phase and a
 * hash of the serialized identity plan. CreateCore derives the record from an approved inventory.
 * EncodeCore checks every field and limit before serializing. ReadCore accepts a stored file only
 * if its bytes equal a fresh encoding of the expected record. The Windows entry points run inside
 * the batch data-removal evidence callback and hold the output's parent directory, the data-phase
 * file and the output file. A Current action re-checks all of them and runs before and after the
 * caller-supplied consumer.
 */
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
namespace CylaVan.Installer;
using Ralbevia.Foundation;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
public static class UninstallIdentityIntents
{
    /// <summary>
    /// Status every key and certificate intent must carry; EncodeCore rejects any intent with a
    /// different status.
    /// </summary>
    internal const string Pending = "IDENTITY_INTENT_PENDING_NOT_REMOVED";
    /// <summary>
    /// Produces 64 lowercase hex digits, the exact form Hex accepts, so every pin made here passes
    /// EncodeCore's hash checks.
    /// </summary>
    private static string Pin(byte[] bytes) { return Convert.ToHexStringLower(SHA256.HashData(bytes)); }
    /// <summary>
    /// Accepts only exactly 64 characters from 0-9 and a-f. Null, uppercase digits or a
    /// 63-character value all return false.
    /// </summary>
    private static bool Hex(string? value)
    {
        return value is { Length: 64 } && value.All(static c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));
    }

    /// <summary>
    /// The phase argument is the raw data-phase content; only its SHA-256 pin is stored. The three
    /// trailing markers are fixed to the values EncodeCore demands.
    /// </summary>
    internal static IdentityRemovalIntents CreateCore(UninstallCombinedInventory approved, UninstallCleanupAttemptBinding binding, byte[] phase)
    {
        var plan = approved.IdentityPlan ?? throw new InvalidDataException("identity_intents_plan_required");
        UninstallIdentityCleanupPlan.RequireBinding(plan, approved.Identity, binding.OwnerSid);
        // Ties the plan to this attempt, so a plan from another installation, uninstall or catalog
        // cannot produce intents for this binding.
        if (plan.InstallationId != binding.InstallationId || plan.UninstallId != binding.UninstallId || plan.CatalogSha256 != binding.CatalogSha256) throw new InvalidDataException("identity_intents_binding");
        // Candidate keys are replaced by the full inventory key of the same name. Single throws if
        // the inventory has none or several. The ordinal sort is what EncodeCore's Ordered check
        // expects.
        var keys = plan.Keys.Where(k => k.Disposition == "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS").Select(k => new IdentityKeyIntent(approved.Identity.Inventory.Keys.Single(n => n.Key.Descriptor.Name == k.Name).Key, k.Members, Pending)).OrderBy(k => k.Key.Descriptor.Name, StringComparer.Ordinal).ToArray();
        // Certificates are matched to the inventory by SHA-256 and sorted the same way, so
        // re-encoding yields identical bytes.
        var certificates = plan.Certificates.Where(c => c.Disposition == "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS").Select(c => new IdentityCertificateIntent(approved.Identity.Inventory.Certificates.Single(n => n.Certificate.Sha256 == c.Sha256).Certificate, c.Members, Pending)).OrderBy(c => c.Certificate.Sha256, StringComparer.Ordinal).ToArray();
        // Every plan entry with any other disposition goes into the preserved name and hash lists,
        // so each entry ends up in exactly one list. The membership pin hashes the plan's JSON
        // serialization, tying the record to that exact plan.
        return new("cylavan.identity-removal-intents.v1", binding, Pin(phase), Pin(JsonSerializer.SerializeToUtf8Bytes(plan)), keys, certificates, plan.Keys.Where(k => k.Disposition != "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS").Select(k => k.Name).Order(StringComparer.Ordinal).ToArray(), plan.Certificates.Where(c => c.Disposition != "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS").Select(c => c.Sha256).Order(StringComparer.Ordinal).ToArray(), "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
    /// <summary>
    /// Throws through Require on the first broken rule and returns bytes only for a fully valid
    /// document. WriteCore and ReadCore both depend on it producing the same bytes for the same
    /// document.
    /// </summary>
    internal static byte[] EncodeCore(IdentityRemovalIntents document)
    {
        // True only for strictly ascending ordinal order without duplicates. ["a","b"] passes, but
        // ["b","a"] fails on order, and ["a","a"] fails because Distinct shortens it.
        bool Ordered(string[] values) => values.SequenceEqual(values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
        void RequireMembers(SourceScope[] members)
        {
            // Each member list holds 1 to 64 distinct scopes, at most the binding's profile count,
            // sorted ordinally by their string form.
            Require(members is { Length: > 0 and <= 64 } && members.Length <= document.Binding.Profiles && members.Distinct().Count() == members.Length && members.Select(s => s.ToString()).SequenceEqual(members.Select(s => s.ToString()).Order(StringComparer.Ordinal)));
            foreach (var member in members) member.Validate();
        }
        // The pattern both pins the protocol and three markers and captures the two pins, which
        // must then be 64-digit lowercase hex.
        Require(document is { Protocol: "cylavan.identity-removal-intents.v1", DataPhaseSha256: var phase, MembershipPlanSha256: var membership, RemovalAuthorization: "NOT_GRANTED", UninstallCompletion: "NOT_CONFIRMED", CaptureAuthorization: "NOT_GRANTED" } && Hex(phase) && Hex(membership));
        // The attempt journal's encoder is applied to the binding and its returned bytes are
        // discarded. Only an exception it raises matters here.
        UninstallCleanupAttemptJournal.Encode(document.Binding);
        Require(document.Keys is { Length: <= 4096 } && document.Certificates is { Length: <= 8192 } && document.PreservedKeys is { Length: <= 4096 } && document.PreservedCertificates is { Length: <= 8192 });
        // Caps also apply to totals: 3000 removal keys plus 1200 preserved keys is 4200 and fails,
        // even though each list alone is within 4096.
        Require(document.Keys.Length + document.PreservedKeys.Length <= 4096 && document.Certificates.Length + document.PreservedCertificates.Length <= 8192);
        // Ordering is checked on names and hashes, so a document not built by CreateCore's sorts
        // is rejected.
        Require(Ordered(document.Keys.Select(k => k.Key.Descriptor.Name).ToArray()) && Ordered(document.Certificates.Select(c => c.Certificate.Sha256).ToArray()) && Ordered(document.PreservedKeys) && Ordered(document.PreservedCertificates));
        // No key name or certificate hash may be both removed and preserved.
        Require(!document.Keys.Any(k => document.PreservedKeys.Contains(k.Key.Descriptor.Name, StringComparer.Ordinal)) && !document.Certificates.Any(c => document.PreservedCertificates.Contains(c.Certificate.Sha256, StringComparer.Ordinal)));
        foreach (var intent in document.Keys)
        {
            var key = intent.Key;
            var acl = key.OwnerAcl;
            // Each key must be a P-256 ECDSA key with zero flags, usage 2 and export policy 0, in
            // the observed-without-grant state. Its ACL must be owned by the binding's owner SID
            // with a nonzero owner access mask.
            Require(intent.Status == Pending && key.Descriptor is { Algorithm: "ECDSA_P256", Flags: 0 } && key.UniqueName is { Length: > 0 and <= 1024 } && Hex(key.SpkiSha256) && key.State == "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT" && key.Usage == 2 && key.ExportPolicy == 0 && acl is not null && acl.OwnerSid == document.Binding.OwnerSid && Hex(acl.DescriptorSha256) && acl.Status == "OWNER_AND_CLOSED_PRINCIPALS_OBSERVED_NO_ORIGIN_OR_REMOVAL_GRANT" && acl.OwnerAccessMask != 0);
            var name = key.Descriptor.Name;
            // The rotation prefix is tested first because "RALBEVIA-rotation-" also starts with
            // "RALBEVIA-". The suffix must be a non-empty GUID in lowercase 32-digit "N" form that
            // round-trips exactly.
            var prefix = name.StartsWith("RALBEVIA-rotation-", StringComparison.Ordinal) ? "RALBEVIA-rotation-" : "RALBEVIA-";
            Require(name.StartsWith(prefix, StringComparison.Ordinal) && Guid.TryParseExact(name[prefix.Length..], "N", out var identity) && identity != Guid.Empty && name == prefix + identity.ToString("N"));
            RequireMembers(intent.Members);
        }
        // Distinct descriptor names are already enforced above; this also forbids two keys sharing
        // one unique name.
        Require(document.Keys.Select(k => k.Key.UniqueName).Distinct(StringComparer.Ordinal).Count() == document.Keys.Length);
        foreach (var intent in document.Certificates)
        {
            var cert = intent.Certificate;
            // A certificate intent carries exactly one member, which the CNG link check below
            // relies on when reading Members[0].
            Require(intent.Status == Pending && Hex(cert.Sha256) && Hex(cert.SpkiSha256) && cert.SimpleName is { Length: <= 1024 } && intent.Members.Length == 1);
            RequireMembers(intent.Members);
            // A certificate with no provider, container, provider type, flags or legacy spec has
            // no key link to check.
            var simpleOnly = cert.Provider is null && cert.Container is null && cert.ProviderType == 0 && cert.Flags == 0 && cert.LegacySpec == 0;
            var key = document.Keys.SingleOrDefault(k => k.Key.Descriptor.Name == cert.Container);
            // A linked certificate must use the Microsoft software key storage provider. Its
            // container must name a key in this same document with equal legacy spec and SPKI
            // hash, and whose members include the certificate's one member.
            var cng = cert.Provider == System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider && cert.ProviderType == 0 && cert.Flags == 0 && key is not null && key.Key.Descriptor.LegacySpec == cert.LegacySpec && key.Key.SpkiSha256 == cert.SpkiSha256 && key.Members.Contains(intent.Members[0]);
            Require(simpleOnly || cng);
        }
        // Preserved entries are only names and hashes, so just their shape is checked.
        Require(document.PreservedKeys.All(k => k is { Length: > 0 and <= 1024 }) && document.PreservedCertificates.All(Hex));
        var data = JsonSerializer.SerializeToUtf8Bytes(document);
        // Matches the 1,048,576-byte limit the Windows paths pass when opening the stored file.
        Require(data.Length <= 1_048_576);
        return data;
    }
    /// <summary>
    /// Comparison is byte-for-byte against a re-encoding, so any difference in content, field order
    /// or whitespace fails. The expected document is validated again on each call.
    /// </summary>
    internal static byte[] ReadCore(string path, IdentityRemovalIntents expected)
    {
        var data = UninstallSingleDataRemoval.Read(path);
        if (!data.AsSpan().SequenceEqual(EncodeCore(expected))) throw new InvalidDataException("identity_intents_changed");
        return data;
    }
    /// <summary>
    /// Encoding first means an invalid document is never saved. The current check runs around the
    /// save and after the reread that confirms the stored bytes.
    /// </summary>
    internal static byte[] WriteCore(string path, IdentityRemovalIntents document, Action current)
    {
        var data = EncodeCore(document);
        current();
        UninstallSingleDataRemoval.Save(path, data);
        current();
        var read = ReadCore(path, document);
        current();
        return read;
    }
    /// <summary>
    /// Passes create as true, so the intents file is written before being reread and checked.
    /// </summary>
    public static IdentityRemovalIntentReceipt PrepareWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string output)
    { return NativeWindows(request, pin, attempt, dataIntents, dataDirectory, output, true, null, null); }
    /// <summary>
    /// Passes create as false: nothing is written, and the existing file must already match the
    /// freshly derived document.
    /// </summary>
    public static IdentityRemovalIntentReceipt InspectWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string output)
    { return NativeWindows(request, pin, attempt, dataIntents, dataDirectory, output, false, null, null); }
    /// <summary>
    /// The consumer's return value is captured by the closure. The consumer also receives the
    /// file-level current check, which it can call between its own steps.
    /// </summary>
    internal static T WithHeldWindows<T>(string request, string pin, string attempt, string dataIntents, string dataDirectory, string output, Func<NativeUninstallInventoryContext, UninstallCombinedInventory, IdentityRemovalIntents, Action, T> consume)
    {
        T? result = default;
        NativeWindows(request, pin, attempt, dataIntents, dataDirectory, output, false, (context, approved, document, current) => result = consume(context, approved, document, current), null);
        return result!;
    }
    /// <summary>
    /// Unlike NativeWindows, this path opens no current inventory graph or residual data scope and
    /// never writes. The output must already hold the matching document.
    /// </summary>
    internal static T WithOriginalEvidenceWindows<T>(
        string request,
        string pin,
        string attempt,
        string dataIntents,
        string dataDirectory,
        string output,
        Func<
            NativeUninstallInventoryContext,
            UninstallCombinedInventory,
            byte[],
            BatchDataRemovalPlan,
            BatchRemovalRecoveryObservation,
            IdentityRemovalIntents,
            Action,
            T> consume)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_evidence_requires_native_windows");
        return UninstallSingleDataRemoval.WithBatchEvidenceWindows(
            request,
            pin,
            attempt,
            dataIntents,
            dataDirectory,
            (context, approved, raw, batch, progress, evidenceCurrent) =>
                WithOriginalHeldEvidenceWindows(
                    context,
                    approved,
                    raw,
                    batch,
                    progress,
                    evidenceCurrent,
                    dataDirectory,
                    output,
                    consume));
    }
    /// <summary>
    /// Takes its data directory and intents path from the renewed manifest's paths and hands those
    /// paths on to the consumer.
    /// </summary>
    internal static T WithRenewedOriginalEvidenceWindows<T>(
        string request,
        string pin,
        string manifest,
        string manifestPin,
        Func<
            NativeUninstallInventoryContext,
            UninstallCombinedInventory,
            byte[],
            BatchDataRemovalPlan,
            BatchRemovalRecoveryObservation,
            IdentityRemovalIntents,
            Action,
            RenewedRecoveryPaths,
            T> consume)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("renewed_identity_evidence_requires_native_windows");
        return UninstallSingleDataRemoval.WithRenewedBatchEvidenceWindows(
            request,
            pin,
            manifest,
            manifestPin,
            (context, approved, raw, batch, progress, current, paths) =>
                WithOriginalHeldEvidenceWindows(
                    context,
                    approved,
                    raw,
                    batch,
                    progress,
                    current,
                    paths.DataDirectory,
                    paths.IdentityIntents,
                    (ctx, inventory, bytes, plan, recovery, intents, heldCurrent) =>
                        consume(ctx, inventory, bytes, plan, recovery, intents, heldCurrent, paths)));
    }

    /// <summary>
    /// The steps run in a fixed order: path checks, parent lease, private-directory check, phase
    /// file, phase read, expected document, output file. Current repeats the checks in the same
    /// order and runs once before and once after the consumer.
    /// </summary>
    private static T WithOriginalHeldEvidenceWindows<T>(
        NativeUninstallInventoryContext context,
        UninstallCombinedInventory approved,
        byte[] raw,
        BatchDataRemovalPlan batch,
        BatchRemovalRecoveryObservation progress,
        Action evidenceCurrent,
        string dataDirectory,
        string output,
        Func<
            NativeUninstallInventoryContext,
            UninstallCombinedInventory,
            byte[],
            BatchDataRemovalPlan,
            BatchRemovalRecoveryObservation,
            IdentityRemovalIntents,
            Action,
            T> consume)
    {
        // The output must be an allowed identity input and lie outside every namespace directory
        // and the data directory.
        context.RequireIdentityInputPaths(output);
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
            output,
            approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory));

        // The lease is held for the whole scope so later RequireCurrentWindows calls can detect a
        // changed parent.
        using var parent = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(output)!);
        Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, batch.Binding.OwnerSid);
        using var phaseFile = NativeInventoryFile.OpenWindows(
            Path.Combine(dataDirectory, "data-phase.json"),
            1_048_576,
            exclusive: false);
        NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, batch.Binding.OwnerSid);
        // The phase content read here is what CreateCore pins, so a later change to
        // data-phase.json makes Current's reread fail.
        var current = UninstallDataPhase.ReadCore(dataDirectory, batch, progress);
        var expected = CreateCore(approved, batch.Binding, current);
        using var file = NativeInventoryFile.OpenWindows(output, 1_048_576, exclusive: false);
        NativeRotationOriginInventory.CheckOwnerWindows(file, batch.Binding.OwnerSid);
        // The phase reread's result is discarded; only its validation matters. ReadCore then
        // compares the output against the document built before the consumer ran.
        void Current()
        {
            evidenceCurrent();
            parent.RequireCurrentWindows();
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, batch.Binding.OwnerSid);
            phaseFile.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, batch.Binding.OwnerSid);
            UninstallDataPhase.ReadCore(dataDirectory, batch, progress);
            file.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(file, batch.Binding.OwnerSid);
            ReadCore(output, expected);
        }
        Current();
        var result = consume(context, approved, raw, batch, progress, expected, Current);
        Current();
        return result;
    }

    internal static T WithRemovalWindows<T>(string request, string pin, string attempt, string dataIntents, string dataDirectory, string output, Func<NativeUninstallInventoryContext, UninstallCombinedInventory, IdentityRemovalIntents, Action, NativeUninstallCurrentInventory, T> consume)
    {
        T? result = default;
        NativeWindows(request, pin, attempt, dataIntents, dataDirectory, output, false, null, (context, approved, document, current, graph) => result = consume(context, approved, document, current, graph));
        return result!;
    }
    /// <summary>
    /// create decides whether the file is written. consume and remove are optional callbacks run
    /// inside the held scope, in that order.
    /// </summary>
    private static IdentityRemovalIntentReceipt NativeWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string output, bool create, Action<NativeUninstallInventoryContext, UninstallCombinedInventory, IdentityRemovalIntents, Action>? consume, Action<NativeUninstallInventoryContext, UninstallCombinedInventory, IdentityRemovalIntents, Action, NativeUninstallCurrentInventory>? remove = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_intents_require_native_windows");
        return UninstallSingleDataRemoval.WithBatchEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, (context, approved, raw, batch, progress, evidenceCurrent) =>
        {
            context.RequireIdentityInputPaths(output);
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(output, approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path).Append(dataDirectory));
            using var parent = NativeDirectoryLease.AcquireWindows(Path.GetDirectoryName(output)!);
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, batch.Binding.OwnerSid);
            using var phaseFile = NativeInventoryFile.OpenWindows(Path.Combine(dataDirectory, "data-phase.json"), 1_048_576, exclusive: false);
            NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, batch.Binding.OwnerSid);
            var current = UninstallDataPhase.ReadCore(dataDirectory, batch, progress);
            var document = CreateCore(approved, batch.Binding, current);
            // Validating here makes an invalid document fail before any inventory graph is opened,
            // in inspect mode as well.
            EncodeCore(document);
            // The flag is true only when a removal callback is supplied.
            using var graph = NativeUninstallCurrentInventory.OpenWindows(context, approved, remove is not null);
            IdentityRemovalIntentReceipt? result = null;
            // Scopes nest: the graph's non-data scope, then the residual data inventory, whose own
            // current check runs both the batch evidence check and the graph check.
            graph.WithApprovedNonDataWindows(raw, approved, (Action graphCurrent) =>
                NativeResidualDataInventory.WithWindows(context, approved.Data, batch, progress, () =>
                {
                    evidenceCurrent();
                    graphCurrent();
                },
                (ResidualDataRecoveryObservation observation, Action dataCurrent) =>
                {
                // Chains the data scope's check with the phase file, parent directory,
                // private-directory and phase-content checks.
                void Current()
                {
                    dataCurrent();
                    phaseFile.RequireCurrentWindows();
                    NativeRotationOriginInventory.CheckOwnerWindows(phaseFile, batch.Binding.OwnerSid);
                    parent.RequireCurrentWindows();
                    Ralbevia.Updates.WindowsPrivateDirectory.Validate(Path.GetDirectoryName(output)!, batch.Binding.OwnerSid);
                    UninstallDataPhase.ReadCore(dataDirectory, batch, progress);
                }
                Current();
                // Only PrepareWindows writes; inspection and held paths expect the file to exist
                // already.
                if (create) WriteCore(output, document, Current);
                // Opened after any write, so the held handle refers to the file just written.
                using var file = NativeInventoryFile.OpenWindows(output, 1_048_576, exclusive: false);
                NativeRotationOriginInventory.CheckOwnerWindows(file, batch.Binding.OwnerSid);
                // These bytes are what the receipt pins.
                var bytes = ReadCore(output, document);
                void FileCurrent()
                {
                    file.RequireCurrentWindows();
                    NativeRotationOriginInventory.CheckOwnerWindows(file, batch.Binding.OwnerSid);
                    ReadCore(output, document);
                    Current();
                }
                FileCurrent();
                consume?.Invoke(context, approved, document, FileCurrent);
                // The removal callback runs inside the graph's identity removal session and
                // receives the file-level check.
                if (remove is not null) graph.WithIdentityRemovalSessionWindows(document, FileCurrent, () => remove(context, approved, document, FileCurrent, graph), 0);
                FileCurrent();
                // The receipt records the pin of the stored bytes, the data-phase pin and the four
                // list counts, plus the fixed status markers.
                result = new(
                    "cylavan.identity-removal-intent-receipt.v1",
                    Pin(bytes),
                    document.DataPhaseSha256,
                    document.Keys.Length,
                    document.Certificates.Length,
                    document.PreservedKeys.Length,
                    document.PreservedCertificates.Length,
                    Pending,
                    "NOT_GRANTED",
                    "NOT_CONFIRMED",
                    "NOT_GRANTED");
                }));
            // Result stays null if the nested scopes return without running the inner callback.
            return result ?? throw new InvalidDataException("identity_intents_missing_result");
        });
    }
    /// <summary>
    /// Every document rule fails with the same error code, so the message does not say which rule
    /// failed.
    /// </summary>
    internal static void Require(bool value) { if (!value) throw new InvalidDataException("identity_intents_document"); }
}
