/*
 * Waits until every approval, revocation receipt and identity roster behind a recovery request has
 * expired, then runs an ordinary Windows identity resume and requires it to be refused with one of
 * three expiry codes. Before and after that resume it snapshots the operation directory (relative
 * paths plus file hashes) and the CNG keys and current-user certificates named by the identity
 * intents, and requires both snapshots to match. The result is written once to a new JSON evidence
 * file and returned. Every failed check throws InvalidDataException carrying a short code.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Probe;

internal static class NativeRecoveryExpiredWindowsChecks
{
    /// <summary>
    /// Every fixture check goes through here, so a failure always surfaces as InvalidDataException
    /// whose message is the code.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok)
        {
            throw new InvalidDataException(code);
        }
    }

    /// <summary>
    /// Output is lowercase hex, which matters because certificate digests are matched ordinally
    /// against the hashes stored in the intents.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    internal static NativeRecoveryExpiredObservation WaitAndDeny(
        NativeRecoveryApprovalPhase approval,
        NativeRecoveryDataPhase data,
        string identityIntents,
        string operation)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("native_recovery_expired_fixture_requires_windows");
        }

        var request = JsonSerializer.Deserialize<InstallationUninstallRequest>(File.ReadAllBytes(approval.RequestPath))
            ?? throw new InvalidDataException("fixture_expired_original_request");
        var inventory = JsonSerializer.Deserialize<UninstallCombinedInventory>(File.ReadAllBytes(request.Inventory.Path))
            ?? throw new InvalidDataException("fixture_expired_original_inventory");
        // Taking the latest expiry across all three sources means that once it has passed, every
        // artifact has expired; Max throws if the request and rosters yield no values.
        var expiry = request.Members.Select(m => JsonSerializer.Deserialize<UninstallApprovalDocument>(File.ReadAllBytes(m.ApprovalPath))!.ExpiresAt)
            .Concat(request.Members.Select(m => JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(File.ReadAllBytes(m.RevocationReceiptPath), SourceRevocationProof.Json)!.Receipt.ExpiresAt))
            .Concat(inventory.IdentityPlan.Inputs.Rosters.Select(m => JsonSerializer.Deserialize<SignedSourceIdentityRoster>(File.ReadAllBytes(m.Path), SourceIdentityRosterProof.Json)!.Roster.ExpiresAt))
            .Max();
        var clock = Stopwatch.StartNew();
        var start = DateTimeOffset.UtcNow;
        // Expiry must lie at most five minutes ahead; the loop's six-minute stopwatch deadline
        // uses elapsed time, so wall-clock changes cannot stretch the wait further.
        Require(expiry <= start.AddMinutes(5), "fixture_expiry_wait_bound");
        // Strictly past expiry is required, matching the check after the resume; an expiry four
        // minutes ahead takes about 480 half-second sleeps.
        while (DateTimeOffset.UtcNow <= expiry)
        {
            Require(clock.Elapsed < TimeSpan.FromMinutes(6), "fixture_expiry_monotonic_deadline");
            Thread.Sleep(500);
        }

        var intents = JsonSerializer.Deserialize<IdentityRemovalIntents>(File.ReadAllBytes(identityIntents))
            ?? throw new InvalidDataException("fixture_expired_original_intents");
        // Entries look like "D:sub" or "F:sub/file:hash" and are sorted ordinally, so two
        // snapshots compare equal regardless of enumeration order.
        string[] Tree()
        {
            return Directory.GetDirectories(operation, "*", SearchOption.AllDirectories).Select(p => $"D:{Path.GetRelativePath(operation, p)}")
                .Concat(Directory.GetFiles(operation, "*", SearchOption.AllDirectories).Select(p => $"F:{Path.GetRelativePath(operation, p)}:{Hash(File.ReadAllBytes(p))}"))
                .Order(StringComparer.Ordinal).ToArray();
        }

        (string[] Keys, string[] Certificates) Remaining()
        {
            // Only keys still present in the software key storage provider are reported, by name.
            var keys = intents.Keys.Where(k => CngKey.Exists(k.Key.Descriptor.Name, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                .Select(k => k.Key.Descriptor.Name).Order(StringComparer.Ordinal).ToArray();
            var expected = intents.Certificates.Select(c => c.Certificate.Sha256).ToHashSet(StringComparer.Ordinal);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var found = new List<string>();
            // Each certificate from the store is disposed after hashing; a certificate that
            // appears twice would be counted twice.
            foreach (var certificate in store.Certificates)
            {
                using (certificate)
                {
                    var digest = Hash(certificate.RawData);
                    if (expected.Contains(digest))
                    {
                        found.Add(digest);
                    }
                }
            }
            return (keys, found.Order(StringComparer.Ordinal).ToArray());
        }

        var original = Tree();
        var originalIdentities = Remaining();
        // Exactly two keys and one certificate must remain before the resume, so the denial is
        // tested against a partly removed identity set.
        Require(originalIdentities.Keys.Length == 2 && originalIdentities.Certificates.Length == 1, "fixture_expired_remaining_original_counts");
        // Only the two filtered catches assign this; any other exception escapes the method.
        string denial = null!;
        try
        {
            UninstallIdentityResume.ResumeWindows(approval.RequestPath, approval.RequestSha256, approval.AttemptPath, data.IntentsPath, data.OperationDirectory, identityIntents, operation);
        }
        catch (InvalidDataException error) when (error.Message == "uninstall_approval_expiry")
        {
            denial = error.Message;
        }
        catch (ContractException error) when (error.Code is "source_revocation_expiry" or "source_identity_expiry")
        {
            denial = error.Code;
        }
        // A resume that returns normally leaves denial null and fails here.
        Require(denial != null, "fixture_ordinary_expired_restart_must_deny");
        var final = Remaining();
        // The denied resume must leave keys, certificates and every file in the operation
        // directory unchanged.
        Require(originalIdentities.Keys.SequenceEqual(final.Keys) && originalIdentities.Certificates.SequenceEqual(final.Certificates) && original.SequenceEqual(Tree()), "fixture_expired_denial_preserves_remaining_identities_and_journal");
        var observed = DateTimeOffset.UtcNow;
        Require(observed > expiry, "fixture_actual_expiry_required");
        var observation = new NativeRecoveryExpiredObservation(
            expiry,
            observed,
            denial,
            final.Keys.Length,
            final.Certificates.Length,
            "UNCHANGED_AFTER_ORDINARY_EXPIRY_DENIAL",
            "NOT_GRANTED_BY_OBSERVATION");
        // CreateNew fails if a report already exists, so an earlier observation is never
        // overwritten; Flush(true) also flushes to disk.
        using var report = new FileStream(Path.Combine(approval.EvidenceDirectory, "fixture-expired-denial.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        report.Write(JsonSerializer.SerializeToUtf8Bytes(observation));
        report.Flush(true);
        return observation;
    }
}
/// <summary>
/// Holds eight strings for an identity crash fixture and has no behaviour of its own.
/// </summary>
internal sealed record NativeRecoveryIdentityCrashInput(
    string Protocol,
    string Request,
    string Pin,
    string Attempt,
    string DataIntents,
    string DataDirectory,
    string IdentityIntents,
    string IdentityDirectory);
