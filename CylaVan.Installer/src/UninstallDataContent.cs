/*
 * Gives each held uninstall data file a content status, and no status ever authorizes removal or
 * capture. ObserveHeldWindows checks that the context is current and fenced and that the caller's
 * check passes. It then binds each held file to its inventory record by path and picks a status
 * from the file name. Queue database files and the key file are named by their name alone,
 * GUID-named temp files by trying to decrypt them, and other files of up to 1024 bytes through
 * ClassifySmall. Any file not matched keeps Preserve.
 */
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Current-owner-test-only content observation over the same attested holder.
/// The emitted status is evidence enrichment, not an admission grant.
/// </summary>
public sealed record UninstallDataContentEntry(InventoryDataFile File, string Status);

public sealed record UninstallDataContentObservation(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string InventorySha256,
    UninstallDataContentEntry[] Files,
    string RemovalAuthorization,
    string CaptureAuthorization);

internal static class UninstallDataContent
{
    internal const string Preserve = "UNPROVEN_AUXILIARY_CONTENT_PRESERVE";

    internal static string ClassifySmall(string name, ReadOnlySpan<byte> bytes)
    {
        string[] locks = ["capture.lock", "uploader.lock", "queue.db.ralbevia-quota-init", "queue.db.ralbevia-quota-lock"];
        if (locks.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            // Only an empty lock file gets the named status; any bytes in a lock file fall back to
            // Preserve.
            return bytes.Length == 0 ? "EMPTY_PRODUCER_LOCK_NO_GRANT" : Preserve;
        }
        var lower = name.ToLowerInvariant();
        // The name is lowercased and lower[31..] skips the 31 characters of the prefix and its
        // dot, so the suffix must be a 32-hex-digit "N" GUID that is not all zeros.
        if (lower == "queue.db.ralbevia-quota-budget" || (lower.StartsWith("queue.db.ralbevia-quota-budget.", StringComparison.Ordinal) &&
            Guid.TryParseExact(lower[31..], "N", out var tenant) && tenant != Guid.Empty))
        {
            // The expected bytes come from serializing the fixed default budget with the same
            // serializer, and the file must match them byte for byte, so any change in spacing or
            // field order yields Preserve.
            var expected = JsonSerializer.SerializeToUtf8Bytes(
                new QueueStorageBudget(2147483648L, 16777216L));
            return bytes.Length <= 1024 && bytes.SequenceEqual(expected)
                ? "CURRENT_COLLECTOR_DEFAULT_BUDGET_BYTES_MATCHED_NO_GRANT" : Preserve;
        }
        return Preserve;
    }

    internal static UninstallDataContentObservation ObserveHeldWindows(
        NativeUninstallInventoryContext context, string inventorySha256,
        UninstallDataInventoryObservation data, IReadOnlyList<NativeRemovalInventoryFile> holders, Action requireCurrent)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("data_content_requires_native_windows");
        context.RequireCurrent();
        if (!context.IsFenced) throw new InvalidDataException("data_content_fences_required");
        requireCurrent();
        var byPath = data.Profiles.SelectMany(p => p.Sessions.SelectMany(s => s.Files.Select(
            f => (File: f, Scope: p.Scope)))).ToDictionary(f => f.File.Path, InstallationProfileCatalogStore.Paths);
        if (byPath.Count != holders.Count) throw new InvalidDataException("data_content_holder_count");
        var entries = new List<UninstallDataContentEntry>();
        foreach (var holder in holders)
        {
            holder.RequireCurrentWindows(context.Request.OwnerSid);
            var observed = holder.Inventory.Observation;
            // The holder's observation must equal the inventory record for its path, so a holder
            // that differs in any field fails the whole call.
            if (!byPath.TryGetValue(observed.Path, out var source) || source.File != observed)
                throw new InvalidDataException("data_content_holder_binding");
            var name = Path.GetFileName(observed.Path);
            string status = Preserve;
            if (new[] { "queue.db", "queue.db-wal", "queue.db-journal" }
                .Contains(name, InstallationProfileCatalogStore.Paths))
                status = "AUTHENTICATED_QUEUE_SNAPSHOT_INPUT_NO_GRANT";
            else if (InstallationProfileCatalogStore.Paths.Equals(name, "queue-key.dpapi"))
                status = "CURRENT_USER_DPAPI_SCOPE_KEY_NO_GRANT";
            else if (name.Length == 40 && name.EndsWith(".tmp", StringComparison.Ordinal) &&
                Guid.TryParseExact(name[..36], "D", out _))
            {
                // Temp files of zero bytes or over 16384 bytes are not read and keep Preserve.
                if (observed.Bytes is > 0 and <= 16384)
                {
                    using var bounded = new MemoryStream();
                    holder.Inventory.CopyToMemoryWindows(bounded);
                    try
                    {
                        var decrypted = UserStorage.LoadExistingKey(bounded, source.Scope);
                        // The decrypted key is wiped at once; only the fact that decryption
                        // succeeded is kept.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted);
                        status = "SCOPED_CURRENT_USER_DPAPI_TEMP_NO_GRANT";
                    }
                    catch (System.Security.Cryptography.CryptographicException) { status = Preserve; }
                    catch (ContractException cex) when (cex.Code == "key_file_invalid") { status = Preserve; }
                }
            }
            else if (observed.Bytes <= 1024)
            {
                using var memory = new MemoryStream();
                holder.Inventory.CopyToMemoryWindows(memory);
                // GetBuffer can be longer than the data written, so the span is cut to Length.
                status = ClassifySmall(name, memory.GetBuffer().AsSpan(0, checked((int)memory.Length)));
            }
            entries.Add(new(observed, status));
            // Checking again after the read makes a holder that changed during the read throw
            // rather than report a status.
            holder.RequireCurrentWindows(context.Request.OwnerSid);
        }
        var observation = new UninstallDataContentObservation(
            "cylavan.uninstall-data-content.v1", context.Request.InstallationId,
            context.Request.UninstallId, inventorySha256,
            entries.OrderBy(e => e.File.Path, StringComparer.Ordinal).ToArray(),
            "NOT_GRANTED", "NOT_GRANTED");
        // The serialized observation is capped at 1048576 bytes.
        if (JsonSerializer.SerializeToUtf8Bytes(observation).Length > 1048576)
            throw new InvalidDataException("data_content_output_bound");
        // The final checks make sure the result is returned only if both are still current after
        // all files were read.
        requireCurrent(); context.RequireCurrent();
        return observation;
    }
}
