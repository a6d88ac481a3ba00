/*
 * Probes how uninstall recovery renewal manifests are encoded, decoded and validated, and returns
 * an anonymous status object listing the label of every check that passed. It builds one valid
 * two-member manifest and round-trips it through EncodeCore and DecodeCore. Broken variants then
 * go to the encoder, the decoder, the member roster matcher and the path separation check, and
 * each must throw one of three accepted exception types. Labels collect in the shared checks list
 * through the local Require and ExpectReject helpers. The first unexpected outcome throws a plain
 * Exception carrying that label and ends the run.
 */
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class NativeRenewalChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // Only a path prefix: nothing here creates or writes this directory, so Under just yields
        // absolute paths that do not collide.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-native-renewal-inputs");
        // The roster order is index 0 then index 1, and RequireMembersCore below is expected to
        // match that order exactly.
        var oldScopes = new[] { Scope(), Scope() };
        // Each member's paths embed its index, so the two members and the four role paths all
        // differ.
        var valid = new RecoveryRenewalInputs(
            "cylavan.uninstall-recovery-renewal-inputs.v1",
            new string('b', 64),
            Under("attempt.sqlite"),
            Under("data.sqlite"),
            Under("data-operation"),
            Under("identity.json"),
            new[] { Member(oldScopes[0], 0), Member(oldScopes[1], 1) });
        // Re-encoding the decoded manifest must reproduce the pinned bytes exactly, which requires
        // encoding to be deterministic.
        var raw = InstallationUninstallRenewal.EncodeCore(valid);
        var decoded = InstallationUninstallRenewal.DecodeCore(raw, Hash(raw), valid.RequestSha256);
        var canonical = InstallationUninstallRenewal.EncodeCore(decoded);
        Require(raw.AsSpan().SequenceEqual(canonical), "canonical full member manifest round trips exact bytes");
        // Passing means returning without an exception; the following Require(true) only records
        // the label.
        InstallationUninstallRenewal.RequireMembersCore(decoded, oldScopes);
        Require(true, "member order binds complete original source roster");
        // The roster is checked three ways: a member missing, the two members swapped, and the
        // right count with one scope that is not in the manifest.
        ExpectReject(() => InstallationUninstallRenewal.RequireMembersCore(valid, new[] { oldScopes[0] }), "omitted original member rejected");
        ExpectReject(() => InstallationUninstallRenewal.RequireMembersCore(valid, new[] { oldScopes[1], oldScopes[0] }), "reordered original members rejected");
        ExpectReject(() => InstallationUninstallRenewal.RequireMembersCore(valid, new[] { oldScopes[0], Scope() }), "same count with foreign scope rejected");
        // Each of these two rejections changes exactly one pin while the bytes stay valid: first
        // the manifest hash, then the original request hash.
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(raw, new string('c', 64), valid.RequestSha256), "manifest hash mismatch rejected");
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(raw, Hash(raw), new string('c', 64)), "manifest belongs to another original request rejected");
        // Each variant breaks one rule: the protocol, an uppercase request hash, no members, a
        // duplicated member, an uppercase document hash, a null scope, and an array of length one
        // whose element is null.
        RecoveryRenewalInputs[] malformed =
        {
            valid with { Protocol = "untrusted" }, valid with { RequestSha256 = new string('B', 64) },
            valid with { Members = Array.Empty<RecoveryRenewalMemberInput>() },
            valid with { Members = new[] { valid.Members[0], valid.Members[0] } },
            valid with { Members = new[] { valid.Members[0] with { DocumentSha256 = new string('A', 64) } } },
            valid with { Members = new[] { valid.Members[0] with { Scope = null! } } },
            valid with { Members = new RecoveryRenewalMemberInput[1] },
        };
        // The label is built before each call, so the suffix differs per variant: seven labels
        // exist at this point, so the first variant is tagged 7 and the next 8.
        foreach (var bad in malformed) ExpectReject(() => InstallationUninstallRenewal.EncodeCore(bad), "malformed manifest or duplicate identity rejected " + checks.Count);
        // Each variant reuses one path either in two roles or in two members.
        RecoveryRenewalInputs[] aliased =
        {
            valid with { AttemptPath = valid.IdentityIntentsPath },
            valid with { DataOperationDirectory = valid.DataIntentsPath },
            valid with { Members = new[] { valid.Members[0] with { ApprovalSignaturePath = valid.AttemptPath }, valid.Members[1] } },
            valid with { Members = new[] { valid.Members[0], valid.Members[1] with { RosterPath = valid.Members[0].RosterPath } } },
        };
        foreach (var bad in aliased) ExpectReject(() => InstallationUninstallRenewal.EncodeCore(bad), "cross role or cross member path alias rejected " + checks.Count);
        ExpectReject(() => InstallationUninstallRenewal.EncodeCore(valid with { AttemptPath = "relative.sqlite" }), "relative evidence locator rejected");
        // This variant keeps a single member whose scope has an empty tenant.
        ExpectReject(() => InstallationUninstallRenewal.EncodeCore(valid with
        {
            Members = new[] { valid.Members[0] with { Scope = oldScopes[0] with { TenantId = Guid.Empty } } },
        }), "empty tenant cannot consume original member slot");
        // Sixty-four members, each with a fresh scope and indexed paths, must still encode within
        // Maximum.
        var extended = valid with { Members = Enumerable.Range(0, 64).Select(i => Member(Scope(), i)).ToArray() };
        Require(InstallationUninstallRenewal.EncodeCore(extended).Length <= InstallationUninstallRenewal.Maximum, "bounded 64 member manifest supported");
        // These fixtures form the source and control namespaces that RequireSeparatedCore checks
        // candidate paths against: the version root, the protected directory and the old approval
        // file.
        var versionRoot = Under("versions");
        var currentPolicyPath = Under("protected/policy.json");
        var context = new InstalledCollectorContext(
            Under("protected/profile.json"), Under("protected/state.json"),
            versionRoot, Under("protected/package.zip"), "S-1-5-21-1-2-3-1001",
            new string('d', 64), Under("protected/config.sqlite"));
        var draft = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1", Guid.NewGuid(), Guid.NewGuid(), versionRoot, context.OwnerSid, new string('e', 64), new[] { context });
        var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", oldScopes[0], currentPolicyPath, Under("protected/issuer.pem"), new string('f', 64), "source-key", "https://localhost/v1/ingest/batches");
        var configuration = new ProfileUpdateConfiguration("synthetic", null, Under("protected/journal.sqlite"), new string('1', 64), null, "synthetic");
        // The 389 paths are the 4 role paths, 6 paths per member times 64 members, and the
        // appended manifest path.
        var allPaths = InstallationUninstallRenewal.Paths(extended).Append(Under("manifest.json")).ToArray();
        void CheckSeparated(string[] paths) => InstallationUninstallRenewal.RequireSeparatedCore(paths, draft, [profile], [configuration], [Under("protected")], [Under("old-approval.json")]);
        CheckSeparated(allPaths);
        Require(allPaths.Length == 389, "all 389 distinct paths of a 64 member manifest pass source and control separation");
        // One path more than the bounded total is rejected.
        ExpectReject(() => CheckSeparated(allPaths.Append(Under("extra")).ToArray()), "additional path beyond complete bounded manifest rejected");
        // Dropping the last path and appending the first keeps the length at 389 but introduces
        // one duplicate.
        ExpectReject(() => CheckSeparated(allPaths[..^1].Append(allPaths[0]).ToArray()), "duplicate path across separation chunks rejected");
        // Each of the next four inputs is a single path that falls inside one of the forbidden
        // namespaces set up above.
        ExpectReject(() => CheckSeparated(new[] { Under("protected/new-approval.json") }), "new signed evidence cannot become control namespace input");
        ExpectReject(() => CheckSeparated(new[] { Path.Combine(versionRoot, "new-approval.json") }), "renewal evidence cannot come from original package namespace");
        ExpectReject(() => CheckSeparated(new[] { Path.Combine(UserStorage.SourceDirectoryFor(oldScopes[0]), "renewal.json") }), "renewal manifest cannot read original source data namespace");
        ExpectReject(() => CheckSeparated(new[] { Under("old-approval.json") }), "new manifest cannot alias already approved old evidence");
        // A sixty-fifth member pushes the roster one past the bound.
        var expanded = extended with { Members = extended.Members.Append(Member(Scope(), 64)).ToArray() };
        ExpectReject(() => InstallationUninstallRenewal.EncodeCore(expanded), "65 member expansion rejected");
        // A leading space byte, with a hash computed over the spaced bytes, isolates the canonical
        // form check from the hash pin.
        var spaced = new byte[] { 32 }.Concat(raw).ToArray();
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(spaced, Hash(spaced), valid.RequestSha256), "noncanonical whitespace rejected even with matching pin");
        // Drops the closing brace and appends an extra field; this relies on the encoded text
        // ending in a closing brace.
        var unknown = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(raw)[..^1] + ",\"deleteNow\":true}");
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(unknown, Hash(unknown), valid.RequestSha256), "unknown destructive manifest field rejected");
        var oversized = new byte[InstallationUninstallRenewal.Maximum + 1];
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(oversized, Hash(oversized), valid.RequestSha256), "oversized manifest rejected before parsing");
        ExpectReject(() => InstallationUninstallRenewal.DecodeCore(Array.Empty<byte>(), new string('0', 64), valid.RequestSha256), "empty manifest rejected");
        // GetConstructors returns only public instance constructors, so a length of zero means
        // none are public.
        Require(typeof(UninstallEvidenceLease).GetConstructors().Length == 0, "actual evidence lease has no public DTO constructor");
        // Empty arguments make sure the platform guard fires before any path is used.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                InstallationUninstallRenewal.InspectWindows("", "", "", "");
                // Only PlatformNotSupportedException is caught, so this exception escapes and
                // fails the run.
                throw new Exception("native guard missing");
            }
            catch (PlatformNotSupportedException) { checks.Add("native renewal rejects non Windows before reading arbitrary paths"); }
            try
            {
                using var frame = UninstallEvidenceLease.OpenRenewedFenceRecoveryWindows("", "", "", "");
                throw new Exception("native frame guard missing");
            }
            catch (PlatformNotSupportedException) { checks.Add("private renewed evidence constructor requires actual Windows handles"); }
        }
        // Every field except Checks is a fixed string; the fields other than Status report steps
        // this probe does not perform.
        return new
        {
            Status = "NATIVE_RENEWAL_INPUT_COMPONENT_PASS",
            Checks = checks,
            NativeRenewal = "NOT_RUN",
            GeneralUpdate = "NOT_IMPLEMENTED",
            AcceptanceClosure = "NOT_RUN",
            ReleaseClaim = "NOT_RUN",
        };

        void Require(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        // Only InvalidDataException, JsonException or ContractException counts as a rejection. Any
        // other exception propagates, and returning normally throws the label as a failure.
        void ExpectReject(Action run, string label)
        {
            try { run(); }
            catch (Exception e) when (e is InvalidDataException or JsonException or ContractException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }

        string Under(string name) => Path.Combine(root, name);

        // The six member paths are distinct per index, and the 64 lowercase 'a' characters fill
        // the document hash slot.
        RecoveryRenewalMemberInput Member(SourceScope scope, int i) => new(
            scope, Under($"renewal-{i}.json"), new string('a', 64), Under($"renewal-{i}.sig"),
            Under($"approval-{i}.json"), Under($"approval-{i}.sig"), Under($"revocation-{i}.json"), Under($"roster-{i}.json"));
    }

    /// <summary>
    /// Lowercase hex matches the lowercase format the malformed checks require, since the uppercase
    /// variants are rejected.
    /// </summary>
    internal static string Hash(byte[] raw) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(raw));
    /// <summary>
    /// Four fresh GUIDs make each scope distinct from every other scope in these checks.
    /// </summary>
    internal static Ralbevia.Foundation.SourceScope Scope() => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
}
