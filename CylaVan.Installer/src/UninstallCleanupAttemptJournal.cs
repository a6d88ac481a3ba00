using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// One prepared cleanup attempt per file: a SQLite singleton that binds the attempt to its
/// uninstall request, inventory, fence and owner. It can only ever say PREPARED_NOTHING_REMOVED,
/// so it never grants removal or capture.
/// </summary>
public static class UninstallCleanupAttemptJournal
{
    private const string Prepared = "PREPARED_NOTHING_REMOVED";
    /// <summary>
    /// The singleton and status CHECKs allow one prepared row only. ReadCore compares this exact
    /// text with sqlite_schema, so changing it makes earlier journals unreadable.
    /// </summary>
    private const string Ddl = "CREATE TABLE cleanup_attempt(singleton INTEGER PRIMARY KEY CHECK(singleton=1),binding_sha256 TEXT NOT NULL,binding_json TEXT NOT NULL,status TEXT NOT NULL CHECK(status='PREPARED_NOTHING_REMOVED'))";
    private static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    private static bool Pin(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Canonical bytes of a well-formed binding: both ids set, four 64-hex pins, a SID owner and
    /// 1 to 64 profiles, at most 4096 bytes. Everything that hashes the binding hashes these bytes.
    /// </summary>
    internal static byte[] Encode(UninstallCleanupAttemptBinding binding)
    {
        Require(binding is { Protocol: "cylavan.uninstall-cleanup-attempt-binding.v1", Profiles: > 0 and <= 64 } &&
            binding.InstallationId != Guid.Empty && binding.UninstallId != Guid.Empty &&
            new[] { binding.CatalogSha256, binding.RequestSha256, binding.InventorySha256, binding.FenceSha256 }.All(Pin) &&
            CngKeyOwnerAclModel.Sid(binding.OwnerSid), "cleanup_attempt_binding");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(binding, Json);
        Require(bytes.Length <= 4096, "cleanup_attempt_bound");
        return bytes;
    }

    private static UninstallCleanupAttemptReceipt Receipt(UninstallCleanupAttemptBinding binding, byte[] encoded)
        => new("cylavan.uninstall-cleanup-attempt.v1", Convert.ToHexStringLower(SHA256.HashData(encoded)), binding, Prepared, "NOT_GRANTED", "NOT_GRANTED");

    /// <summary>
    /// The output may not be an observed root or lie anywhere beneath one. Containment is decided
    /// on whole path segments, so a sibling that only shares a name prefix stays allowed, and a
    /// root that already ends in a separator (a volume root) is not given a second one.
    /// </summary>
    internal static void RequireOutsideObservedRoots(string path, params IEnumerable<string> roots)
    {
        InstallationProfileCatalogStore.PathValue(path);
        foreach (var root in roots)
        {
            InstallationProfileCatalogStore.PathValue(root);
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            Require(!InstallationProfileCatalogStore.Paths.Equals(path, root) &&
                !path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal),
                "cleanup_attempt_observed_root");
        }
    }

    private static void PathCheck(string path)
    {
        InstallationProfileCatalogStore.PathValue(path);
        for (var d = new DirectoryInfo(Path.GetDirectoryName(path)!); d != null; d = d.Parent)
            Require(d.Exists && (d.Attributes & FileAttributes.ReparsePoint) == 0, "cleanup_attempt_parent");
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        PathCheck(path);
        Require(File.Exists(path) && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "cleanup_attempt_file");
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 1 }.ToString());
        try
        {
            db.Open();
            using var pragmas = db.CreateCommand();
            pragmas.CommandText = "PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL;";
            pragmas.ExecuteNonQuery();
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// current runs before the file is reserved, before COMMIT, after COMMIT and after the
    /// readback; afterCommit runs right after COMMIT. A refusal before COMMIT leaves an incomplete
    /// reservation that ReadCore refuses and CreateNew never overwrites.
    /// </summary>
    internal static UninstallCleanupAttemptReceipt BeginCore(string path, UninstallCleanupAttemptBinding binding, Action current, Action? afterCommit = null)
    {
        var encoded = Encode(binding);
        var expected = Receipt(binding, encoded);
        PathCheck(path);
        current();
        using (var reservation = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) reservation.Flush(true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using (var db = Open(path, SqliteOpenMode.ReadWrite))
        {
            using (var mode = db.CreateCommand()) { mode.CommandText = "PRAGMA journal_mode=DELETE;"; mode.ExecuteNonQuery(); }
            using var tx = db.BeginTransaction(deferred: false);
            using (var create = db.CreateCommand()) { create.Transaction = tx; create.CommandText = Ddl; create.ExecuteNonQuery(); }
            using (var insert = db.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText = "INSERT INTO cleanup_attempt VALUES(1,$pin,$json,'PREPARED_NOTHING_REMOVED');";
                insert.Parameters.AddWithValue("$pin", expected.BindingSha256);
                insert.Parameters.AddWithValue("$json", System.Text.Encoding.UTF8.GetString(encoded));
                insert.ExecuteNonQuery();
            }
            current();
            tx.Commit();
            afterCommit?.Invoke();
        }
        current();
        var receipt = ReadCore(path, binding);
        Require(receipt == expected, "cleanup_attempt_changed");
        current();
        return receipt;
    }

    /// <summary>
    /// Read-only recovery that trusts nothing stored: the exact schema, storage
    /// classes and sizes are checked before the single row is compared with the expected binding's
    /// canonical bytes and pin. The file is never written.
    /// </summary>
    internal static UninstallCleanupAttemptReceipt ReadCore(string path, UninstallCleanupAttemptBinding expected)
    {
        var encoded = Encode(expected);
        var receipt = Receipt(expected, encoded);
        using var db = Open(path, SqliteOpenMode.ReadOnly);
        using var tx = db.BeginTransaction(deferred: true);
        SqliteCommand Command(string sql) { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }
        SqliteSchema.RequireExact(db, tx, Ddl, "cleanup_attempt_schema");
        using (var shape = Command("SELECT typeof(singleton),typeof(binding_sha256),length(CAST(binding_sha256 AS BLOB)),typeof(binding_json),length(CAST(binding_json AS BLOB)),typeof(status),length(CAST(status AS BLOB)) FROM cleanup_attempt;"))
        using (var r = shape.ExecuteReader())
            Require(r.Read() && r.GetString(0) == "integer" && r.GetString(1) == "text" && r.GetInt64(2) == 64 && r.GetString(3) == "text" &&
                r.GetInt64(4) is > 0 and <= 4096 && r.GetString(5) == "text" && r.GetInt64(6) <= 64 && !r.Read(), "cleanup_attempt_bound");
        string json;
        using (var read = Command("SELECT singleton,binding_sha256,binding_json,status FROM cleanup_attempt;"))
        using (var r = read.ExecuteReader())
        {
            Require(r.Read() && r.GetInt64(0) == 1 && r.GetString(1) == receipt.BindingSha256 && r.GetString(3) == Prepared, "cleanup_attempt_state");
            json = r.GetString(2);
            Require(!r.Read(), "cleanup_attempt_state");
        }
        // The stored text is parsed strictly and must also equal the canonical bytes exactly.
        var stored = JsonSerializer.Deserialize<UninstallCleanupAttemptBinding>(json, Json) ?? throw new InvalidDataException("cleanup_attempt_binding");
        Require(stored == expected && System.Text.Encoding.UTF8.GetBytes(json).AsSpan().SequenceEqual(encoded), "cleanup_attempt_binding");
        return receipt;
    }

    public static UninstallCleanupAttemptReceipt PrepareWindows(string request, string pin, string attempt) => NativeWindows(request, pin, attempt, true);
    public static UninstallCleanupAttemptReceipt InspectWindows(string request, string pin, string attempt) => NativeWindows(request, pin, attempt, false);

    /// <summary>
    /// The binding is derived from the fenced uninstall evidence, never from the caller. Current()
    /// rechecks the evidence context, the attempt directory lease and its privacy around every
    /// step, and the written file must be owned by the request's owner.
    /// </summary>
    private static UninstallCleanupAttemptReceipt NativeWindows(string request, string pin, string attempt, bool create)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("cleanup_attempt_requires_native_windows");
        using var evidence = UninstallEvidenceLease.OpenFenceRecoveryWindows(request, pin);
        var context = NativeUninstallInventoryContext.FromFencedEvidenceWindows(evidence);
        context.RequireIdentityInputPaths(attempt);
        var inventory = evidence.ApprovedInventoryWindows().Value;
        RequireOutsideObservedRoots(attempt, inventory.Identity.Controls.Namespaces.Select(n => n.Directory.Path));
        var directory = Path.GetDirectoryName(attempt)!;
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        WindowsPrivateDirectory.Validate(directory, evidence.Request.OwnerSid);
        var fence = context.FenceBindingsWindows().Single(f => f.Binding.Role == "INSTALLATION_UNINSTALL_FENCE");
        var binding = new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1", evidence.Request.InstallationId,
            evidence.Request.UninstallId, evidence.Request.CatalogSha256, pin, evidence.Request.Inventory!.Sha256, fence.Sha256,
            evidence.Request.OwnerSid, evidence.Request.Members.Length);
        void Current() { context.RequireCurrent(); parent.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(directory, binding.OwnerSid); }
        var receipt = create ? BeginCore(attempt, binding, Current) : null;
        using var file = NativeInventoryFile.OpenWindows(attempt, 1048576, false);
        NativeRotationOriginInventory.CheckOwnerWindows(file, binding.OwnerSid);
        Current();
        var read = ReadCore(attempt, binding);
        Require(receipt is null || receipt == read, "cleanup_attempt_changed");
        file.RequireCurrentWindows();
        Current();
        return read;
    }
}
