using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Group journal of one installation set attempt: the binding of every registered profile's
/// attempt, whether the shared package publication was recorded, and each member's committed
/// activation. Its statuses only ever describe progress; no receipt grants installation.
/// </summary>
public static class InstallationSetAttemptJournal
{
    /// <summary>
    /// The attempt singleton carries the binding and the publication flag; member rows follow the
    /// binding's member order and hold a receipt only once that member is activated. Inspection
    /// compares this exact text with sqlite_schema.
    /// </summary>
    const string Ddl = "CREATE TABLE attempt(singleton INTEGER PRIMARY KEY CHECK(singleton=1),binding_sha256 TEXT NOT NULL,binding_json TEXT NOT NULL,package_verified INTEGER NOT NULL CHECK(package_verified IN (0,1)));CREATE TABLE member(ordinal INTEGER PRIMARY KEY,attempt_sha256 TEXT NOT NULL,receipt_json TEXT)";
    const string Activated = "ACTIVATED_CAPTURE_PAUSED";
    static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 32 };
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    static bool Pin(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// A binding names the whole registered catalog, pinned by its exact encoding, and one member
    /// per catalog profile in canonical profile path order. Each member's attempt belongs to its
    /// profile, is pinned by its own journal's binding hash, and all members share one target.
    /// </summary>
    internal static void Validate(InstallationSetAttemptBinding binding)
    {
        Require(binding is { Protocol: "cylavan.installation-set-attempt.v1", CatalogProfiles: not null, Members: not null } &&
            binding.AttemptId != Guid.Empty && binding.InstallationId != Guid.Empty, "installation_set_attempt_binding");
        var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", binding.InstallationId, binding.VersionsRoot, binding.OwnerSid, binding.CatalogProfiles);
        Require(binding.CatalogSha256 == Convert.ToHexStringLower(SHA256.HashData(InstallationProfileCatalogStore.Encode(catalog, binding.VersionsRoot, binding.OwnerSid))), "installation_set_attempt_catalog");
        var members = binding.Members;
        Require(members.Length == binding.CatalogProfiles.Length && members.All(m => m is { Profile: not null, Attempt: not null }), "installation_set_attempt_members");
        for (var i = 0; i < members.Length; i++)
        {
            var member = members[i];
            Require(binding.CatalogProfiles.Contains(member.Profile) &&
                (i == 0 || InstallationProfileCatalogStore.Paths.Compare(members[i - 1].Profile.ProfilePath, member.Profile.ProfilePath) < 0),
                "installation_set_attempt_member_order");
            InstallationProfileCatalogStore.PathValue(member.AttemptJournal);
            Require(member.Attempt.Protocol == "cylavan.installation-attempt-binding.v1" && member.Attempt.Scope == member.Profile.Scope &&
                member.AttemptSha256 == InstallationAttemptJournal.BindingPin(member.Attempt), "installation_set_attempt_member");
        }
        Require(members.Select(m => m.AttemptJournal).Distinct(InstallationProfileCatalogStore.Paths).Count() == members.Length, "installation_set_attempt_journals");
        InstallationSetLease.RequireTargetAgreement(members.Select(m => m.Attempt).ToArray());
    }

    /// <summary>
    /// SHA-256 over the serialized binding, as 64 lowercase hex characters, taken only from a
    /// binding that validates.
    /// </summary>
    public static string BindingPin(InstallationSetAttemptBinding binding)
    {
        Validate(binding);
        return Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(binding)));
    }

    /// <summary>
    /// An activation may only move this member's exact attempt from its bound source version to
    /// the target version published under the versions root; either lifecycle status is accepted.
    /// </summary>
    internal static void ValidateActivation(InstallationSetAttemptMember member, ProfileActivationReceipt activation, string versionsRoot)
    {
        var attempt = member.Attempt;
        Require(activation is { Protocol: "cylavan.profile-activation.v1", Previous: not null, Current: not null, Status: Activated or "VERSION_VERIFIED_CAPTURE_PAUSED" } &&
            activation.UpdateId == attempt.UpdateId && activation.BindingSha256 == member.AttemptSha256, "installation_set_activation_member");
        ProfileVersionStore.Validate(activation.Previous);
        ProfileVersionStore.Validate(activation.Current);
        var previous = activation.Previous;
        Require(previous.Scope == attempt.Scope && previous.PolicyPath == member.Profile.PolicyPath &&
            previous.PackageSha256 == attempt.FromPackageSha256 && previous.Version == attempt.FromVersion &&
            previous.Directory == Path.Combine(versionsRoot, attempt.FromPackageSha256) &&
            activation.Current == previous with { PackageSha256 = attempt.TargetPackageSha256, Version = attempt.TargetVersion, Sequence = attempt.Sequence, Directory = Path.Combine(versionsRoot, attempt.TargetPackageSha256) },
            "installation_set_activation_target");
    }

    /// <summary>
    /// The representative attempt journal and pin must be the ones this set bound for that profile.
    /// </summary>
    internal static void RequirePointer(InstallationSetAttemptReceipt receipt, SourceScope scope, string attemptJournal, string attemptPin)
    {
        Require(receipt is not null && receipt.BindingSha256 == BindingPin(receipt.Binding), "installation_set_pointer");
        var member = receipt.Binding.Members.SingleOrDefault(m => m.Profile.Scope == scope);
        Require(member is not null && member.AttemptJournal == attemptJournal && member.AttemptSha256 == attemptPin, "installation_set_pointer");
    }

    static void LocalPath(string path)
    {
        InstallationProfileCatalogStore.PathValue(path);
        for (var d = new DirectoryInfo(Path.GetDirectoryName(path)!); d != null; d = d.Parent)
            Require(d.Exists && (d.Attributes & FileAttributes.ReparsePoint) == 0, "installation_set_attempt_parent");
    }

    static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        LocalPath(path);
        Require(File.Exists(path) && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "installation_set_attempt_file");
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 1 }.ToString());
        try
        {
            db.Open();
            using var pragmas = db.CreateCommand();
            pragmas.CommandText = mode == SqliteOpenMode.ReadOnly ? "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;" : "PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL;";
            pragmas.ExecuteNonQuery();
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql) { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }

    /// <summary>
    /// Reads the whole journal inside the caller's transaction and trusts nothing stored: schema,
    /// storage classes and bounds first, then the binding text must hash to the expected pin and
    /// round-trip, members must follow the binding, and an activation may exist only after the
    /// publication was recorded.
    /// </summary>
    static (InstallationSetAttemptBinding Binding, bool Published, ProfileActivationReceipt?[] Activations) Read(SqliteConnection db, SqliteTransaction tx, string pin)
    {
        SqliteSchema.RequireExact(db, tx, Ddl, "installation_set_attempt_schema");
        using (var shape = Command(db, tx, "SELECT typeof(singleton),typeof(binding_sha256),length(CAST(binding_sha256 AS BLOB)),typeof(binding_json),length(CAST(binding_json AS BLOB)),typeof(package_verified) FROM attempt;"))
        using (var r = shape.ExecuteReader())
            Require(r.Read() && r.GetString(0) == "integer" && r.GetString(1) == "text" && r.GetInt64(2) == 64 && r.GetString(3) == "text" &&
                r.GetInt64(4) is > 0 and <= 1048576 && r.GetString(5) == "integer" && !r.Read(), "installation_set_attempt_bound");
        string json; bool published;
        using (var read = Command(db, tx, "SELECT singleton,binding_sha256,binding_json,package_verified FROM attempt;"))
        using (var r = read.ExecuteReader())
        {
            Require(r.Read() && r.GetInt64(0) == 1 && r.GetString(1) == pin && r.GetInt64(3) is 0 or 1, "installation_set_attempt_state");
            json = r.GetString(2); published = r.GetInt64(3) == 1;
        }
        Require(Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))) == pin, "installation_set_attempt_binding_hash");
        var binding = JsonSerializer.Deserialize<InstallationSetAttemptBinding>(json, Json) ?? throw new InvalidDataException("installation_set_attempt_binding");
        Require(BindingPin(binding) == pin, "installation_set_attempt_binding_hash");
        var activations = new ProfileActivationReceipt?[binding.Members.Length];
        using (var bound = Command(db, tx, "SELECT count(*),coalesce(max(length(CAST(receipt_json AS BLOB))),0) FROM member;"))
        using (var r = bound.ExecuteReader())
            Require(r.Read() && r.GetInt64(0) == binding.Members.Length && r.GetInt64(1) <= 32768, "installation_set_attempt_members_bound");
        using (var rows = Command(db, tx, "SELECT ordinal,typeof(ordinal),attempt_sha256,typeof(attempt_sha256),receipt_json,typeof(receipt_json) FROM member ORDER BY ordinal;"))
        using (var r = rows.ExecuteReader())
            for (var i = 0; i < activations.Length; i++)
            {
                Require(r.Read() && r.GetString(1) == "integer" && r.GetInt64(0) == i && r.GetString(3) == "text" && r.GetString(2) == binding.Members[i].AttemptSha256 &&
                    r.GetString(5) is "null" or "text", "installation_set_attempt_member_row");
                if (r.IsDBNull(4)) continue;
                var text = r.GetString(4);
                var activation = JsonSerializer.Deserialize<ProfileActivationReceipt>(text, Json) ?? throw new InvalidDataException("installation_set_attempt_activation");
                Require(published && activation.Status == Activated && JsonSerializer.Serialize(activation) == text, "installation_set_attempt_activation");
                ValidateActivation(binding.Members[i], activation, binding.VersionsRoot);
                activations[i] = activation;
            }
        return (binding, published, activations);
    }

    static InstallationSetAttemptReceipt Receipt(string pin, (InstallationSetAttemptBinding Binding, bool Published, ProfileActivationReceipt?[] Activations) state)
    {
        var count = state.Activations.Count(a => a is not null);
        var status = !state.Published ? "PREPARED_NOT_INSTALLED" : count == 0 ? "PACKAGE_VERIFIED_PROFILES_PENDING"
            : count < state.Activations.Length ? "PARTIAL_ACTIVATION_RECOVERY_REQUIRED" : "PROFILES_ACTIVATED_HANDOFF_PENDING";
        var members = state.Activations.Select((a, i) => new InstallationSetMemberProgress(i, a is null ? "ACTIVATION_PENDING_CAPTURE_PAUSED" : Activated, a)).ToArray();
        return new("cylavan.installation-set-receipt.v1", pin, state.Binding, status, members, "NOT_GRANTED");
    }

    /// <summary>
    /// Read-only recovery view. query_only and a deferred transaction keep the file unchanged; an
    /// incomplete reservation or an uncommitted transaction fails instead of being repaired.
    /// </summary>
    public static InstallationSetAttemptReceipt InspectRecovery(string path, string expectedBindingPin)
    {
        Require(Pin(expectedBindingPin), "installation_set_attempt_pin");
        using var db = Open(path, SqliteOpenMode.ReadOnly);
        using var tx = db.BeginTransaction(deferred: true);
        return Receipt(expectedBindingPin, Read(db, tx, expectedBindingPin));
    }

    /// <summary>
    /// CreateNew never replaces an existing journal. failure is a test hook at "reserved",
    /// "before_commit" and "after_commit"; current runs once, immediately before COMMIT, so a
    /// refusal leaves only a reservation that inspection rejects.
    /// </summary>
    internal static InstallationSetAttemptReceipt BeginCore(string path, InstallationSetAttemptBinding binding, Action current, Action<string>? failure = null)
    {
        var pin = BindingPin(binding);
        var json = JsonSerializer.Serialize(binding);
        LocalPath(path);
        using (var reservation = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) reservation.Flush(true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        failure?.Invoke("reserved");
        using (var db = Open(path, SqliteOpenMode.ReadWrite))
        {
            using (var mode = db.CreateCommand()) { mode.CommandText = "PRAGMA journal_mode=DELETE;"; mode.ExecuteNonQuery(); }
            using var tx = db.BeginTransaction(deferred: false);
            using (var create = Command(db, tx, Ddl)) create.ExecuteNonQuery();
            using (var insert = Command(db, tx, "INSERT INTO attempt VALUES(1,$pin,$json,0);"))
            {
                insert.Parameters.AddWithValue("$pin", pin);
                insert.Parameters.AddWithValue("$json", json);
                insert.ExecuteNonQuery();
            }
            for (var i = 0; i < binding.Members.Length; i++)
            {
                using var member = Command(db, tx, "INSERT INTO member VALUES($ordinal,$pin,NULL);");
                member.Parameters.AddWithValue("$ordinal", i);
                member.Parameters.AddWithValue("$pin", binding.Members[i].AttemptSha256);
                member.ExecuteNonQuery();
            }
            failure?.Invoke("before_commit");
            current();
            tx.Commit();
        }
        failure?.Invoke("after_commit");
        return InspectRecovery(path, pin);
    }

    /// <summary>
    /// With no ordinal, records the verified package publication; with one, records that member's
    /// activation, normalized to ACTIVATED_CAPTURE_PAUSED, which needs the publication first. An
    /// exact retry changes nothing but still runs current before its COMMIT; anything else that
    /// differs from what is recorded is refused.
    /// </summary>
    internal static InstallationSetAttemptReceipt RecordCore(string path, string pin, InstallationSetAttemptBinding binding, int? ordinal,
        ProfileActivationReceipt? activation, Action current, Action<string>? failure = null)
    {
        Require(BindingPin(binding) == pin, "installation_set_attempt_generation");
        Require(ordinal is null == activation is null && (ordinal is null || ordinal >= 0 && ordinal < binding.Members.Length), "installation_set_attempt_record");
        string? normalized = null;
        if (ordinal is int index)
        {
            ValidateActivation(binding.Members[index], activation!, binding.VersionsRoot);
            normalized = JsonSerializer.Serialize(activation! with { Status = Activated });
        }
        using (var db = Open(path, SqliteOpenMode.ReadWrite))
        {
            using var tx = db.BeginTransaction(deferred: false);
            var state = Read(db, tx, pin);
            if (ordinal is int member)
            {
                Require(state.Published, "installation_set_publication_required");
                if (state.Activations[member] is { } existing)
                    Require(JsonSerializer.Serialize(existing) == normalized, "installation_set_activation_changed");
                else
                {
                    using var update = Command(db, tx, "UPDATE member SET receipt_json=$json WHERE ordinal=$ordinal AND receipt_json IS NULL;");
                    update.Parameters.AddWithValue("$json", normalized);
                    update.Parameters.AddWithValue("$ordinal", member);
                    Require(update.ExecuteNonQuery() == 1, "installation_set_activation_changed");
                }
            }
            else if (!state.Published)
            {
                using var update = Command(db, tx, "UPDATE attempt SET package_verified=1 WHERE singleton=1 AND package_verified=0;");
                Require(update.ExecuteNonQuery() == 1, "installation_set_publication_changed");
            }
            failure?.Invoke("before_commit");
            current();
            tx.Commit();
        }
        failure?.Invoke("after_commit");
        return InspectRecovery(path, pin);
    }

    /// <summary>
    /// Reads the journal for a live set lease. The binding must name the lease's versions root and
    /// owner, and with requireActive the catalog's active-attempt record must name this exact
    /// journal and binding.
    /// </summary>
    internal static InstallationSetAttemptReceipt RequireWindows(string path, string pin, InstallationSetLease installation, bool requireActive = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("installation_set_attempt_requires_native_windows");
        installation.RequireCurrent();
        var receipt = InspectRecovery(path, pin);
        Require(InstallationProfileCatalogStore.Paths.Equals(receipt.Binding.VersionsRoot, installation.VersionsRoot) && receipt.Binding.OwnerSid == installation.OwnerSid,
            "installation_set_attempt_lease");
        if (requireActive) installation.RequireActiveAttempt(receipt.Binding, path);
        return receipt;
    }

    /// <summary>
    /// Creates the group journal from the set lease's own description of the member attempts, then
    /// registers it as the installation's single active attempt.
    /// </summary>
    internal static InstallationSetAttemptReceipt BeginNewWindows(string path, InstallationSetLease? installation, Guid attemptId, IReadOnlyList<InstallationMemberAttemptPointer> members)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("installation_set_attempt_requires_native_windows");
        Require(installation is not null, "installation_set_required");
        var binding = installation.DescribeAttempt(attemptId, members);
        var directory = Path.GetDirectoryName(path)!;
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        WindowsPrivateDirectory.Validate(directory, binding.OwnerSid);
        void Current() { installation.RequireCurrent(); parent.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(directory, binding.OwnerSid); }
        var prepared = BeginCore(path, binding, Current);
        installation.RegisterActiveAttempt(binding, path);
        Current();
        return RequireWindows(path, prepared.BindingSha256, installation, true);
    }

    /// <summary>
    /// Native wrapper of RecordCore: the member is found by scope in the recorded binding, and
    /// beforeWrite plus the directory lease are rechecked right before COMMIT.
    /// </summary>
    internal static InstallationSetAttemptReceipt RecordWindows(string path, string pin, InstallationSetLease installation, SourceScope? scope,
        ProfileActivationReceipt? activation, Action beforeWrite)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("installation_set_attempt_requires_native_windows");
        var receipt = RequireWindows(path, pin, installation, true);
        int? ordinal = scope is null ? null : Array.FindIndex(receipt.Binding.Members, m => m.Profile.Scope == scope);
        Require(ordinal is null or >= 0, "installation_set_member");
        var directory = Path.GetDirectoryName(path)!;
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        WindowsPrivateDirectory.Validate(directory, receipt.Binding.OwnerSid);
        return RecordCore(path, pin, receipt.Binding, ordinal, activation, () =>
        {
            beforeWrite();
            parent.RequireCurrentWindows();
            WindowsPrivateDirectory.Validate(directory, receipt.Binding.OwnerSid);
            installation.RequireActiveAttempt(receipt.Binding, path);
        });
    }
}
