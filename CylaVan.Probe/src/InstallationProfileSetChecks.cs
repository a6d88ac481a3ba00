/*
 * Runs in-memory expectations against the installation profile catalog store, the set lease
 * validators and the Windows-only admission entry points, recording a label for each one that
 * holds. Check and Denied share the checks list, and the first expectation that fails throws with
 * its label, so Run returns only when every expectation held. Fixtures built early are reused by
 * later steps: two profiles, a catalog, its encoded bytes, a binding basis, a signing key and
 * pending inputs. The byte-tampering checks therefore depend on the encoded bytes from the round
 * trip. On non-Windows hosts it also expects three Windows entry points to refuse with
 * PlatformNotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

/// <summary>
/// Holds the probe as a single static entry point with no state kept between calls.
/// </summary>
internal static class InstallationProfileSetChecks
{
    /// <summary>
    /// Returns an anonymous summary object. A failed expectation never reaches the return, because
    /// the exception thrown by Check or Denied carries the failing label instead.
    /// </summary>
    public static object Run()
    {
        // Captured by both local functions and filled in the order the expectations pass, so the
        // returned list also shows how far the run got.
        var checks = new List<string>();
        // Serves as the versions root passed to Encode and Decode and as the prefix of every
        // absolute profile and policy path below, which the relative-path checks contrast against.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-installation-catalog-fixture");
        // Encode and Decode both take this owner SID. The wrong-configured-owner check decodes
        // with owner + "1", so it depends on that value differing from the encoded one.
        var owner = "S-1-5-21-1-2-3-1001";

        // Check(true, label) is used right after a call that returned normally, so it records that
        // the call did not throw.
        void Check(bool value, string label)
        {
            if (!value) { throw new Exception(label); }
            checks.Add(label);
        }
        // The filter catches only InvalidDataException, JsonException and ContractException. Any
        // other exception type propagates unchanged, so an unexpected failure mode is not counted
        // as a denial. If the action completes, the label is thrown.
        void Denied(Action action, string label)
        {
            try
            {
                action();
            }
            catch (Exception error) when (error is InvalidDataException or JsonException or ContractException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }

        // Each hash string is 64 characters of one lowercase letter, matching the length of a hex
        // SHA-256 digest. The malformed-fingerprint check later uses "ABC" to break both length
        // and case.
        var profileA = new RegisteredInstallationProfile(
            new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()),
            Path.Combine(root, "a", "profile.json"),
            Path.Combine(root, "a", "policy.json"),
            new string('a', 64));
        // B differs from A in SourceId, both paths and the hash. Each duplicate check below can
        // therefore copy one field from A and collide on that field alone.
        var profileB = profileA with
        {
            Scope = profileA.Scope with { SourceId = Guid.NewGuid() },
            ProfilePath = Path.Combine(root, "b", "profile.json"),
            PolicyPath = Path.Combine(root, "b", "policy.json"),
            ProfileSha256 = new string('b', 64)
        };
        var value = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), root, owner, [profileA, profileB]);
        var encoded = InstallationProfileCatalogStore.Encode(value, root, owner);
        var decoded = InstallationProfileCatalogStore.Decode(encoded, root, owner);
        // SequenceEqual compares element by element in order, so this requires Decode to keep the
        // profile order and every field of each record.
        Check(decoded.Profiles.SequenceEqual(value.Profiles), "canonical two-source catalog round-trip preserves exact scope/path/hash membership");

        // The request lists B before A, so passing here shows that membership is compared without
        // regard to order.
        InstallationProfileCatalogStore.RequireExactMembers(decoded, [profileB.ProfilePath, profileA.ProfilePath]);
        Check(true, "exact member set accepts reordered requests");
        Denied(() => InstallationProfileCatalogStore.RequireExactMembers(decoded, [profileA.ProfilePath]), "omitted registered profile denied");
        Denied(() => InstallationProfileCatalogStore.RequireExactMembers(decoded, [profileA.ProfilePath, profileB.ProfilePath, Path.Combine(root, "unknown.json")]), "extra unregistered profile denied");
        // This list has two entries, the same count as the registry. A count-only comparison would
        // accept it, so the denial requires checking each registered path.
        Denied(() => InstallationProfileCatalogStore.RequireExactMembers(decoded, [profileA.ProfilePath, profileA.ProfilePath]), "duplicate member cannot replace another registered profile");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [profileA, profileB with { Scope = profileA.Scope }] }, root, owner), "duplicate source scope denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [profileA, profileB with { ProfilePath = profileA.ProfilePath }] }, root, owner), "duplicate profile pathname denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [profileA, profileB with { PolicyPath = profileA.PolicyPath }] }, root, owner), "duplicate policy use-lock pathname denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [] }, root, owner), "empty inventory cannot establish a group fence");
        // All 65 entries are copies of profileA, one more than the 64 allowed.
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = Enumerable.Repeat(profileA, 65).ToArray() }, root, owner), "more than64 profiles denied before processing entries");
        Denied(() => InstallationProfileCatalogStore.Decode(Array.Empty<byte>(), root, owner), "empty catalog denied");
        // 1_048_577 bytes is one byte over 1 MiB (1,048,576).
        Denied(() => InstallationProfileCatalogStore.Decode(new byte[1_048_577], root, owner), "oversized catalog denied before JSON parsing");
        Denied(() => InstallationProfileCatalogStore.Decode(encoded, root, owner + "1"), "wrong configured owner denied");
        // Same owner and bytes but a different root, so only the root binding can cause the
        // denial.
        Denied(() => InstallationProfileCatalogStore.Decode(encoded, Path.Combine(root, "other"), owner), "catalog from another versions root denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { InstallationId = Guid.Empty }, root, owner), "empty installation identity denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Protocol = "other" }, root, owner), "wrong catalog protocol denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [profileA with { ProfileSha256 = "ABC" }] }, root, owner), "malformed profile fingerprint denied");
        Denied(() => InstallationProfileCatalogStore.Encode(value with { Profiles = [profileA with { ProfilePath = "relative.json" }] }, root, owner), "relative profile path denied");
        // Drops the closing brace, appends an extra property and re-closes the object, leaving the
        // rest of the encoded JSON as it was.
        var extra = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(encoded).TrimEnd('}') + ",\"Unknown\":1}");
        Denied(() => InstallationProfileCatalogStore.Decode(extra, root, owner), "unknown catalog field denied");
        // The appended Protocol repeats the catalog's own value, so only the repeated key, not a
        // changed value, can trigger the denial.
        var duplicate = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(encoded).TrimEnd('}') + ",\"Protocol\":\"cylavan.installation-profiles.v1\"}");
        Denied(() => InstallationProfileCatalogStore.Decode(duplicate, root, owner), "duplicate JSON key denied despite same semantic value");
        // A leading space still parses as the same JSON, so this separates the exact encoded bytes
        // from merely valid JSON.
        Denied(() => InstallationProfileCatalogStore.Decode([(byte)' ', .. encoded], root, owner), "noncanonical catalog bytes denied");

        var basis = new InstallationAttemptBinding("cylavan.installation-attempt-binding.v1", Guid.NewGuid(), new string('a', 64), new string('b', 64),
            profileA.Scope, new string('c', 64), new string('d', 64), "1.0.0", new string('e', 64), "2.0.0", 11, "update", "lab", "release", new string('f', 64));
        // The second binding changes only Scope and UpdateId, which are expected to vary between
        // independently scoped approvals.
        InstallationSetLease.RequireTargetAgreement([basis, basis with { Scope = profileB.Scope, UpdateId = Guid.NewGuid() }]);
        Check(true, "independently scoped approvals agree on common package/version/action/ring");
        // Each variant changes exactly one of the four target fields that RequireTargetAgreement
        // is expected to compare.
        InstallationAttemptBinding[] variants =
        [
            basis with { TargetPackageSha256 = new string('a', 64) },
            basis with { TargetVersion = "3.0.0" },
            basis with { Action = "rollback" },
            basis with { Ring = "approved" }
        ];
        foreach (var changed in variants)
        {
            // The label embeds the four field values, so an exception message identifies which
            // variant was wrongly accepted.
            Denied(() => InstallationSetLease.RequireTargetAgreement([basis, changed]),
                "inconsistent target package/version/action/ring denied: " + changed.TargetPackageSha256 + "/" + changed.TargetVersion + "/" + changed.Action + "/" + changed.Ring);
        }

        // The using declaration disposes the key when Run returns, after every input that
        // references it has been validated.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var context = new UpdateContext(profileA.Scope.TenantId, profileA.Scope.ProjectId, profileA.Scope.CampaignId, profileA.Scope.SourceId,
            new string('a', 64), new string('b', 64), new Version(1, 0, 0), 1, "lab", "release", null);
        // The journal sits next to each profile file, so different profiles get different journal
        // paths by default. The shared-acceptance-journal check below overrides this to force
        // sharing. The same key serves both signing slots.
        PendingProfileInstallation Input(RegisteredInstallationProfile profile) => new(profile.ProfilePath,
            Path.Combine(Path.GetDirectoryName(profile.ProfilePath)!, "acceptance.sqlite"), Guid.NewGuid(), new string('a', 64), new string('b', 64),
            [1], new byte[64], [1], key, key, context, null);
        var inputA = Input(profileA);
        var inputB = Input(profileB);
        // Inputs are passed B then A, so the roster check matches inputs to profiles rather than
        // relying on position.
        InstallationSetLease.ValidateInputs(value, [inputB, inputA]);
        Check(true, "two unique scoped input requests pass bounded exact roster preflight");
        Denied(() => InstallationSetLease.ValidateInputs(value, [inputA, inputB with { JournalPath = inputA.JournalPath }]), "shared acceptance journal for independent profiles denied");
        Denied(() => InstallationSetLease.ValidateInputs(value, [inputA, inputB with { Signature = [] }]), "malformed approval signature denied before reading profiles");
        Denied(() => InstallationSetLease.ValidateInputs(value, [inputA, inputB with { Manifest = [] }]), "missing approval manifest denied before reading profiles");
        Denied(() => InstallationSetLease.ValidateInputs(value, [inputA, inputB with { Package = [] }]), "missing package denied before reading profiles");
        Denied(() => InstallationSetLease.ValidateInputs(value, [inputA, inputB with { JournalPath = "relative.sqlite" }]), "relative approval journal path denied");
        // 64 profiles, exactly at the limit, with distinct scopes and paths. The roster itself is
        // therefore valid and only the package size is left to cause the denial.
        var many = Enumerable.Range(0, 64).Select(i => profileA with
        {
            Scope = profileA.Scope with { SourceId = Guid.NewGuid() },
            ProfilePath = Path.Combine(root, i.ToString(), "profile.json"),
            PolicyPath = Path.Combine(root, i.ToString(), "policy.json")
        }).ToArray();
        // 17 MiB per input: 64 × 17 MiB = 1088 MiB, above the 1024 MiB in 1 GiB. Every input
        // references this one array, so the probe allocates 17 MiB once.
        var large = new byte[17 * 1024 * 1024];
        Denied(() => InstallationSetLease.ValidateInputs(value with { Profiles = many }, many.Select(profile => Input(profile) with { Package = large }).ToArray()),
            "aggregate package bytes above1GiB denied without allocating64 copies");

        // On Windows these three expectations are skipped and their labels never appear in the
        // result.
        if (!OperatingSystem.IsWindows())
        {
            // Only PlatformNotSupportedException sets the flag. Any other exception escapes Run,
            // and a normal return leaves the flag false, so Check fails.
            bool denied = false;
            try
            {
                InstallationProfileCatalogStore.InitializeNewWindows(value);
            }
            catch (PlatformNotSupportedException)
            {
                denied = true;
            }
            Check(denied, "catalog initialization requires native Windows before IO");
            denied = false;
            try
            {
                using (InstallationProfileAdmission.AcquireRuntimeWindows(root, owner, profileA.ProfilePath)) { }
            }
            catch (PlatformNotSupportedException)
            {
                denied = true;
            }
            Check(denied, "runtime registration lease requires native Windows before IO");
            denied = false;
            try
            {
                // An empty input list is enough here, because the call is expected to refuse
                // before it looks at its arguments.
                using (InstallationSetLease.AcquireExistingWindows(root, owner, [], DateTimeOffset.UtcNow)) { }
            }
            catch (PlatformNotSupportedException)
            {
                denied = true;
            }
            Check(denied, "all-profile signed lease requires native Windows before IO and grants nothing on Linux");
        }

        // The status strings are constants rather than results. They mark native admission,
        // cross-process exclusion, crash recovery and signed leases as not exercised by these
        // managed checks.
        return new
        {
            Status = "REGISTERED_PROFILE_CATALOG_COMPONENT_PASS",
            Checks = checks,
            NativeWindowsAdmission = "NOT_RUN",
            CrossProcessExclusion = "NOT_PROVEN_BY_MANAGED_CATALOG",
            CrashRecovery = "NOT_RUN",
            SignedSessionLease = "NOT_RUN"
        };
    }
}
