/*
 * Runs an Order approval workflow and a gated source-model migration against one SQLite store, and
 * upgrades an older four-table store to the current seven-table layout. Action calls go through
 * ApplyAsync, which checks the intent against the route, evaluates it with ModelActionPreflight
 * and records each attempt, so a retry with the same attempt id and intent hash gets the stored
 * result back. Migration calls write hash-checked receipts keyed by operation and kind.
 * ApplyMigration gates objects and moves them to the target model; ReleaseMigration then clears
 * the gates, or RollbackMigration first restores the objects and a rollback release clears them.
 * CancelUnappliedMigration blocks an operation before it is applied. Instance methods share one
 * connection serialized by a lock, while the static verification and upgrade methods open their
 * own read-only or read-write connections.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

/// <summary>
/// Bound at construction to one route (tenant, project, source, model id, action) and one prepared
/// source model plan. Each instance method that uses the shared connection after construction takes
/// gate, so those calls run one at a time per instance.
/// </summary>
public sealed class LabVersionedOrderWorkflowAdapter : IActionAdapter, IActionResultVerifier,
    ICancellableMigrationSourceAdapter, IMigrationSourceAdapter, IResumableRollbackMigrationSourceAdapter, IRollbackMigrationSourceAdapter,
    IResumableReleaseMigrationSourceAdapter, IReleaseMigrationSourceAdapter, IMigrationVersionCounter, IDisposable
{
    /// <summary>
    /// Lock that serializes every use of connection by instance methods, including Dispose, so
    /// Dispose waits for an operation in progress.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Opened in the constructor with pooling off. It is disposed in Dispose, or in the
    /// constructor's catch when initialization fails.
    /// </summary>
    private readonly SqliteConnection connection;
    private readonly ActionAdapterRoute route;
    /// <summary>
    /// Prepared source model. Its Hash is written as model_hash on objects and attempts and as
    /// source_model_hash in migration receipts, so rows under another model hash are invisible to
    /// reads.
    /// </summary>
    private readonly ModelActionPreflight.Plan plan;
    /// <summary>
    /// The config node of the route's ActionDefinition; ApplyAsync takes allowed_roles from here
    /// instead of from the intent.
    /// </summary>
    private readonly JsonNode action;
    /// <summary>
    /// Reparsed copy of the parent model, or null when none was given; only passed on to the
    /// migration dry run.
    /// </summary>
    private readonly JsonObject parentModel;

    /// <summary>
    /// Records a CANCEL_APPLY receipt for an operation that has no APPLY receipt. Once it exists,
    /// ApplyMigration for that operation fails with migration_source_cancelled. Calling again with
    /// the same hashes returns the stored receipt, while different hashes fail with
    /// migration_operation_conflict.
    /// </summary>
    public JsonObject CancelUnappliedMigration(Guid operation, string dispatchHash, string planHash, Action validateAuthority)
    {
        // Hash arguments must be 64 lowercase hex characters; an empty operation id or a missing
        // authority callback is rejected before the database is touched.
        MigrationNeed(operation != Guid.Empty && MigrationHash(dispatchHash) && MigrationHash(planHash) && validateAuthority is not null, "migration_source_request");
        // The request basis depends only on the arguments, route and plan, so it is built before
        // the lock.
        var basis = Basis(operation, "CANCEL_APPLY", dispatchHash, planHash);
        lock (gate)
        {
            // Non-deferred transaction, so the write lock is held from the first check through the
            // insert.
            using var tx = connection.BeginTransaction(deferred: false);
            // Authority is checked once after the transaction opens and again just before commit.
            // An exception from either call leaves the transaction uncommitted, and disposal rolls
            // it back.
            validateAuthority();
            // An applied operation can no longer be cancelled.
            MigrationNeed(MigrationReceipt(tx, operation, "APPLY") is null, "migration_source_already_applied");
            var cancelled = MigrationReceipt(tx, operation, "CANCEL_APPLY");
            // A repeated call replays the stored receipt, but only if every request field matches.
            if (cancelled is not null) { MatchRequest(cancelled, basis); return cancelled; }
            // Without an APPLY receipt, no gate should carry this operation id, so finding one
            // counts as a broken store rather than a normal state.
            using (var count = Command(tx, "SELECT count(*) FROM source_migration_gates WHERE operation_id=$1", operation.ToString()))
                MigrationNeed((long)count.ExecuteScalar()! == 0, "migration_source_receipt_integrity");
            // The receipt is the basis plus status fields. The request hash passed below is taken
            // over the basis alone, before these fields are added.
            var receipt = (JsonObject)basis.DeepClone();
            receipt["status"] = "SOURCE_APPLY_CANCELLED";
            receipt["recorded_at"] = DateTimeOffset.UtcNow.ToString("O");
            receipt["authority_validation"] = "CALLER_RESPONSIBILITY";
            SaveMigrationReceipt(tx, receipt, CanonicalJson.Hash(basis));
            validateAuthority();
            tx.Commit();
            return receipt;
        }
    }

    /// <summary>
    /// Single failure path for migration checks: a false condition becomes a ContractException
    /// carrying the code.
    /// </summary>
    private static void MigrationNeed(bool ok, string code) { if (!ok) throw new ContractException(code); }

    /// <summary>
    /// Reads a required field as text; the key must be present.
    /// </summary>
    private static string Text(JsonNode n, string key) => n[key]!.ToString();

    /// <summary>
    /// Accepts exactly 64 characters of 0-9 or a-f. Uppercase hex or any other length fails.
    /// </summary>
    private static bool MigrationHash(string h) => h.Length == 64 && h.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Canonical text form, used both when storing receipts and packages and when comparing stored
    /// text character for character.
    /// </summary>
    private static string Canonical(JsonNode n) => Encoding.UTF8.GetString(CanonicalJson.Encode(n));

    /// <summary>
    /// Loads the receipt of one kind for an operation and re-checks all of it. It returns null only
    /// when no row exists; any mismatch in text, hashes, scope, key set, status or instance rows
    /// throws. tx may be null for reads outside a transaction.
    /// </summary>
    private JsonObject? MigrationReceipt(SqliteTransaction? tx, Guid operation, string kind)
    {
        using var cmd = Command(tx, "SELECT receipt,receipt_hash,request_hash FROM source_migration_receipts WHERE operation_id=$1 AND kind=$2", operation.ToString(), kind);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var receipt = ModelPackage.Parse(reader.GetString(0));
        // The stored text must already be the canonical encoding of what it parses to, and the
        // receipt_hash column must equal the hash of that parsed receipt.
        MigrationNeed(Canonical(receipt) == reader.GetString(0) && CanonicalJson.Hash(receipt) == reader.GetString(1), "migration_source_receipt_integrity");
        // A receipt from another tenant, project, source or source model is reported as
        // scope_denied, not as corruption.
        MigrationNeed(Text(receipt, "operation_id") == operation.ToString() && Text(receipt, "kind") == kind && Text(receipt, "tenant_id") == route.TenantId.ToString() && Text(receipt, "project_id") == route.ProjectId.ToString() && Text(receipt, "source_id") == route.SourceId.ToString() && Text(receipt, "source_model_hash") == plan.Hash, "scope_denied");
        // Request fields per kind, mirroring what the writing method adds to Basis. APPLY adds
        // target_model_hash and proposal_hash, ROLLBACK adds apply_receipt_hash, CANCEL_APPLY adds
        // nothing, and the release kinds add transition_receipt_hash.
        var fields = new[] { "protocol", "operation_id", "kind", "tenant_id", "project_id", "source_id", "source_model_hash", "execution_binding_hash", "plan_hash" }
            .Concat(kind == "APPLY" ? new[] { "target_model_hash", "proposal_hash" } : kind == "ROLLBACK" ? new[] { "apply_receipt_hash" } : kind == "CANCEL_APPLY" ? [] : new[] { "transition_receipt_hash" }).ToArray();
        // Full key set a receipt of this kind may have; only APPLY and ROLLBACK receipts carry
        // instances. SetEquals below rejects both extra and missing keys.
        var allowed = fields.Concat(["status", "recorded_at", "authority_validation", "request_hash", "historical_snapshot"]).Concat(kind is "APPLY" or "ROLLBACK" ? ["instances"] : []).ToHashSet(StringComparer.Ordinal);
        MigrationNeed(receipt.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(allowed) && Text(receipt, "protocol") == "ralbevia.lab.source-migration.v1" && receipt["historical_snapshot"]?.GetValue<bool>() == true && Text(receipt, "authority_validation") == "CALLER_RESPONSIBILITY", "migration_source_receipt_integrity");
        // Rebuilds the request basis from the stored request fields. Its hash must equal the
        // request_hash column and the request_hash field, tying the receipt to the request that
        // created it.
        var basis = new JsonObject();
        foreach (var field in fields) basis[field] = receipt[field]!.DeepClone();
        MigrationNeed(CanonicalJson.Hash(basis) == reader.GetString(2) && Text(receipt, "request_hash") == reader.GetString(2) && MigrationHash(Text(receipt, "execution_binding_hash")) && MigrationHash(Text(receipt, "plan_hash")), "migration_source_receipt_integrity");
        // Each kind has exactly one allowed status, matching what its writing method sets.
        MigrationNeed(Text(receipt, "status") == (kind == "APPLY" ? "SOURCE_APPLIED_GATED" : kind == "ROLLBACK" ? "SOURCE_ROLLED_BACK_GATED" : kind == "CANCEL_APPLY" ? "SOURCE_APPLY_CANCELLED" : "SOURCE_GATE_RELEASED"), "migration_source_receipt_integrity");
        if (kind is "APPLY" or "ROLLBACK")
        {
            // APPLY and ROLLBACK receipts must list between 1 and 1000 instances.
            var instances = receipt["instances"]!.AsArray(); var ids = new HashSet<Guid>(); var count = instances.Count;
            MigrationNeed(count > 0 && count <= 1000, "migration_source_receipt_integrity");
            foreach (var n in instances)
            {
                var row = n ?? throw new ContractException("migration_source_receipt_integrity");
                // Each row needs a distinct non-empty object id and a before_version from 1 up to
                // but excluding 9007199254740991 (2^53−1), with after_version exactly one higher.
                // For example, before_version 4 requires after_version 5, an after snapshot
                // hashing to after_hash, and an Order.version of 5 inside it.
                MigrationNeed(Guid.TryParse(Text(row, "object_id"), out var id) && id != Guid.Empty && ids.Add(id)
                    && row["before_version"]!.GetValue<long>() is > 0 and < 9007199254740991 && row["after_version"]!.GetValue<long>() == row["before_version"]!.GetValue<long>() + 1
                    && CanonicalJson.Hash(row["after"]!) == Text(row, "after_hash")
                    && row["after"]!["properties"]!["Order.version"]!.GetValue<long>() == row["after_version"]!.GetValue<long>(), "migration_source_receipt_integrity");
                // Only APPLY rows carry a before snapshot, so only they have a before_hash to
                // check.
                if (kind == "APPLY") MigrationNeed(CanonicalJson.Hash(row["before"]!) == Text(row, "before_hash"), "migration_source_receipt_integrity");
            }
        }
        return receipt;
    }

    /// <summary>
    /// Adds request_hash and historical_snapshot to the caller's receipt object before hashing, so
    /// the receipt returned to the caller hashes to the stored receipt_hash. Later rollback and
    /// release calls compare against that hash.
    /// </summary>
    private void SaveMigrationReceipt(SqliteTransaction tx, JsonObject receipt, string requestHash)
    {
        receipt["request_hash"] = requestHash;
        receipt["historical_snapshot"] = true;
        // Caps the canonical receipt at 8 MiB.
        MigrationNeed(CanonicalJson.Encode(receipt).Length <= 8 * 1024 * 1024, "migration_source_receipt_size");
        // Values follow the column order operation_id, kind, request_hash, receipt, receipt_hash.
        // The (operation_id, kind) primary key rejects a second receipt of the same kind.
        using var cmd = Command(tx, "INSERT INTO source_migration_receipts VALUES($1,$2,$3,$4,$5)", Text(receipt, "operation_id"), Text(receipt, "kind"), requestHash, Canonical(receipt), CanonicalJson.Hash(receipt));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Request fields shared by every receipt kind. The binding argument is stored as
    /// execution_binding_hash whichever binding the caller passes, and callers add the
    /// kind-specific fields before hashing.
    /// </summary>
    private JsonObject Basis(Guid operation, string kind, string binding, string planHash) => new()
    {
        ["protocol"] = "ralbevia.lab.source-migration.v1", ["operation_id"] = operation.ToString(), ["kind"] = kind, ["tenant_id"] = route.TenantId.ToString(), ["project_id"] = route.ProjectId.ToString(), ["source_id"] = route.SourceId.ToString(), ["source_model_hash"] = plan.Hash, ["execution_binding_hash"] = binding, ["plan_hash"] = planHash
    };

    /// <summary>
    /// Replay check: every basis field must deep-equal the stored value, while stored fields
    /// outside the basis such as status or instances are ignored.
    /// </summary>
    private static void MatchRequest(JsonObject receipt, JsonObject basis)
    {
        foreach (var field in basis) MigrationNeed(JsonNode.DeepEquals(field.Value, receipt[field.Key]), "migration_operation_conflict");
    }

    /// <summary>
    /// Freezes one object for an operation. It fails with migration_source_frozen if another
    /// operation already holds the object. On conflict only phase is updated, so the owning
    /// operation id never changes. ApplyAsync refuses any object that has a gate row.
    /// </summary>
    private void SourceGate(SqliteTransaction tx, Guid operation, string objectId, string phase)
    {
        // A null scalar means no gate row exists yet.
        using (var owner = Command(tx, "SELECT operation_id FROM source_migration_gates WHERE object_id=$1", objectId))
        { var value = owner.ExecuteScalar(); MigrationNeed(value is null || (string)value == operation.ToString(), "migration_source_frozen"); }
        using var cmd = Command(tx, "INSERT INTO source_migration_gates VALUES($1,$2,$3) ON CONFLICT(object_id) DO UPDATE SET phase=excluded.phase", objectId, operation.ToString(), phase);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves the proposal's objects from the source model to a registered target model inside one
    /// transaction. It gates each object, checks that a fresh dry run still matches the reviewed
    /// plan hash, and writes an APPLY receipt holding before and after snapshots. A repeated call
    /// with the same request returns that receipt.
    /// </summary>
    public JsonObject ApplyMigration(Guid operation, JsonObject targetModel, ModelInstanceMigration.Proposal proposal, string reviewedPlanHash, string executionBindingHash, Action validateAuthority)
    {
        MigrationNeed(operation != Guid.Empty && MigrationHash(reviewedPlanHash) && MigrationHash(executionBindingHash) && validateAuthority is not null, "migration_source_request");
        // The maps are rebuilt from their JSON text and the instances materialized into an array
        // before the proposal is hashed and replayed.
        proposal = proposal with { StateMap = ModelPackage.Parse(proposal.StateMap.ToJsonString()), PropertyMap = ModelPackage.Parse(proposal.PropertyMap.ToJsonString()), Instances = proposal.Instances.ToArray() };
        // The target model is prepared with the current source package as its parent.
        var target = ModelActionPreflight.Prepare(targetModel, plan.Package);
        MigrationNeed(proposal.SourceModelHash == plan.Hash && proposal.TargetModelHash == target.Hash && proposal.TenantId == route.TenantId && proposal.ProjectId == route.ProjectId && proposal.SourceId == route.SourceId, "scope_denied");
        var basis = Basis(operation, "APPLY", executionBindingHash, reviewedPlanHash);
        basis["target_model_hash"] = target.Hash;
        // The proposal hash covers the proposal as serialized with PolicyVerifier.JsonOptions, so
        // a replay with any different proposal content conflicts in MatchRequest.
        basis["proposal_hash"] = CanonicalJson.Hash(JsonSerializer.SerializeToNode(proposal, PolicyVerifier.JsonOptions));
        lock (gate)
        {
            using var tx = connection.BeginTransaction();
            validateAuthority();
            // A cancelled operation can never be applied, even with an identical request.
            MigrationNeed(MigrationReceipt(tx, operation, "CANCEL_APPLY") is null, "migration_source_cancelled");
            var existing = MigrationReceipt(tx, operation, "APPLY");
            if (existing is not null) { MatchRequest(existing, basis); return existing; }
            // The target model must already be registered with exactly its canonical package; this
            // method does not register it.
            using (var registered = Command(tx, "SELECT package FROM model_versions WHERE hash=$1", target.Hash))
                MigrationNeed((string?)registered.ExecuteScalar() == Canonical(target.Package), "lab_adapter_model_unregistered");
            var originals = new List<ActionObjectSnapshot>();
            // Instances are read in ObjectId order. Each must still exist under the source model,
            // and any object with a PENDING approval request blocks the whole migration.
            foreach (var instance in proposal.Instances.OrderBy(i => i.ObjectId))
            {
                using (var view = Command(tx, "SELECT version,state FROM objects WHERE id=$1 AND model_hash=$2", instance.ObjectId.ToString(), plan.Hash))
                using (var reader = view.ExecuteReader())
                {
                    MigrationNeed(reader.Read(), "migration_source_changed");
                    originals.Add(Snapshot(instance.ObjectId, reader.GetInt64(0), reader.GetString(1)));
                }
                using var pending = Command(tx, "SELECT count(*) FROM approval_requests WHERE object_id=$1 AND status='PENDING'", instance.ObjectId.ToString());
                MigrationNeed(Convert.ToInt32(pending.ExecuteScalar()!) == 0, "migration_source_pending_approval");
            }
            // Replays the migration against the snapshots just read. A plan hash that differs from
            // the reviewed one, or a version property other than Order.version, aborts before
            // anything is written.
            var replay = VersionedModelInstanceMigration.DryRun(plan.Package, target.Package, proposal, originals, "Order.version", parentModel);
            MigrationNeed(Text(replay, "plan_hash") == reviewedPlanHash && Text(replay["plan"]!["version_transition"]!, "target_property") == "Order.version", "migration_source_plan_changed");
            var applied = new JsonArray();
            foreach (var rep in replay["instances"]!.AsArray())
            {
                // Single requires exactly one original per replayed object id and throws
                // otherwise.
                var id = Text(rep!, "object_id"); var original = originals.Single(s => s.ObjectId.ToString() == id); var after = rep["after"]!.AsObject(); var version = rep["after_version"]!.GetValue<long>();
                // The new state must look like "Order.X" with Order.status equal to X, for example
                // "Order.APPROVED" with status "APPROVED".
                MigrationNeed(Text(after, "state").StartsWith("Order.", StringComparison.Ordinal) && after["properties"]!["Order.status"]?.ToString() == Text(after, "state")["Order.".Length..], "migration_source_state");
                // The gate is taken before the update, so an object owned by another operation
                // aborts the transaction.
                SourceGate(tx, operation, id, "APPLY");
                // Compare-and-set on the source model hash and the version read earlier. If no row
                // matches, the object changed, and the update fails with migration_source_changed.
                using var cmd = Command(tx, "UPDATE objects SET model_hash=$1,version=$2,state=$3 WHERE id=$4 AND model_hash=$5 AND version=$6", target.Hash, version, Canonical(after), id, plan.Hash, original.Version);
                MigrationNeed(cmd.ExecuteNonQuery() == 1, "migration_source_changed");
                applied.Add(new JsonObject { ["object_id"] = id, ["before_version"] = original.Version, ["after_version"] = version, ["before"] = original.Observation, ["after"] = after.DeepClone(), ["before_hash"] = CanonicalJson.Hash(original.Observation), ["after_hash"] = CanonicalJson.Hash(after) });
            }
            var receipt = (JsonObject)basis.DeepClone(); receipt["instances"] = applied; receipt["status"] = "SOURCE_APPLIED_GATED"; receipt["recorded_at"] = DateTimeOffset.UtcNow.ToString("O"); receipt["authority_validation"] = "CALLER_RESPONSIBILITY";
            SaveMigrationReceipt(tx, receipt, CanonicalJson.Hash(basis)); validateAuthority(); tx.Commit(); return receipt;
        }
    }

    /// <summary>
    /// Returns a stored receipt after the same full validation as the write paths. A missing
    /// receipt comes back as null despite the non-nullable return type. Runs outside a transaction.
    /// </summary>
    public JsonObject LookupMigration(Guid operation, string kind)
    {
        MigrationNeed(operation != Guid.Empty && kind is "APPLY" or "ROLLBACK" or "RELEASE_APPLY" or "RELEASE_ROLLBACK" or "CANCEL_APPLY", "migration_source_request");
        lock (gate) return MigrationReceipt(null, operation, kind)!;
    }

    /// <summary>
    /// Same as RollbackMigration. Because a stored ROLLBACK receipt is replayed, calling this after
    /// an interrupted call either completes the rollback or returns the existing receipt.
    /// </summary>
    public JsonObject ResumeMigrationRollback(Guid operation, string expectedApplyHash, string rollbackBindingHash, Action validateAuthority)
        => RollbackMigration(operation, expectedApplyHash, rollbackBindingHash, validateAuthority);

    /// <summary>
    /// Same as ReleaseMigration, and replay-safe for the same reason.
    /// </summary>
    public JsonObject ResumeMigrationRelease(Guid operation, bool rollback, string expectedReceiptHash, string completionBindingHash, Action validateAuthority)
        => ReleaseMigration(operation, rollback, expectedReceiptHash, completionBindingHash, validateAuthority);

    /// <summary>
    /// Moves every applied object back to the source model with its original before state while
    /// keeping versions rising. If apply took an object from 4 to 5, rollback writes version 6 with
    /// the before snapshot's Order.version set to 6. The caller must supply the exact hash of the
    /// APPLY receipt.
    /// </summary>
    public JsonObject RollbackMigration(Guid operation, string expectedApplyHash, string rollbackBindingHash, Action validateAuthority)
    {
        MigrationNeed(operation != Guid.Empty && MigrationHash(expectedApplyHash) && MigrationHash(rollbackBindingHash) && validateAuthority is not null, "migration_source_request");
        lock (gate)
        {
            using var tx = connection.BeginTransaction();
            validateAuthority();
            var apply = MigrationReceipt(tx, operation, "APPLY") ?? throw new ContractException("migration_source_missing");
            MigrationNeed(CanonicalJson.Hash(apply) == expectedApplyHash, "migration_source_receipt_changed");
            // The rollback request inherits the apply's plan hash and pins the exact APPLY receipt
            // it reverses.
            var basis = Basis(operation, "ROLLBACK", rollbackBindingHash, Text(apply, "plan_hash")); basis["apply_receipt_hash"] = expectedApplyHash;
            // An existing rollback is replayed before the phase check, so a retry still succeeds
            // after the apply gates have moved to the ROLLBACK phase.
            var existing = MigrationReceipt(tx, operation, "ROLLBACK"); if (existing is not null) { MatchRequest(existing, basis); return existing; }
            // Once the apply gates have been released, the operation can no longer be rolled back.
            MigrationNeed(MigrationReceipt(tx, operation, "RELEASE_APPLY") is null, "migration_source_phase");
            var rollback = new JsonArray();
            foreach (var item in apply["instances"]!.AsArray())
            {
                // after + 1 must stay within 2^53−1.
                var id = Text(item!, "object_id"); var after = item["after_version"]!.GetValue<long>(); MigrationNeed(after < 9007199254740991, "migration_version_overflow");
                // The object must still sit exactly where the apply left it: target model, apply's
                // after version, and a state hashing to the apply's after_hash.
                using (var current = Command(tx, "SELECT model_hash,version,state FROM objects WHERE id=$1", id))
                using (var reader = current.ExecuteReader()) MigrationNeed(reader.Read() && reader.GetString(0) == Text(apply, "target_model_hash") && reader.GetInt64(1) == after && CanonicalJson.Hash(ModelPackage.Parse(reader.GetString(2))) == Text(item, "after_hash"), "migration_source_changed");
                // The gate must exist, belong to this operation, and still be in the APPLY phase;
                // a gate owned by another operation reports frozen.
                using (var gateRead = Command(tx, "SELECT operation_id,phase FROM source_migration_gates WHERE object_id=$1", id))
                using (var reader = gateRead.ExecuteReader()) { MigrationNeed(reader.Read(), "migration_source_gate_not_owned"); MigrationNeed(reader.GetString(0) == operation.ToString(), "migration_source_frozen"); MigrationNeed(reader.GetString(1) == "APPLY", "migration_source_gate_not_owned"); }
                // Moves the gate to the ROLLBACK phase; the object stays frozen until a rollback
                // release.
                SourceGate(tx, operation, id, "ROLLBACK");
                var before = item["before"]!.DeepClone().AsObject(); before["properties"]!["Order.version"] = after + 1;
                using (var cmd = Command(tx, "UPDATE objects SET model_hash=$1,version=$2,state=$3 WHERE id=$4 AND model_hash=$5 AND version=$6", plan.Hash, after + 1, Canonical(before), id, Text(apply, "target_model_hash"), after))
                    MigrationNeed(cmd.ExecuteNonQuery() == 1, "migration_source_changed");
                // Rollback rows store the restored state as "after" and carry no before snapshot.
                // MigrationReceipt checks before_hash only for APPLY receipts.
                rollback.Add(new JsonObject { ["object_id"] = id, ["before_version"] = after, ["after_version"] = after + 1, ["after_hash"] = CanonicalJson.Hash(before), ["after"] = before });
            }
            var receipt = (JsonObject)basis.DeepClone(); receipt["instances"] = rollback; receipt["status"] = "SOURCE_ROLLED_BACK_GATED"; receipt["recorded_at"] = DateTimeOffset.UtcNow.ToString("O"); receipt["authority_validation"] = "CALLER_RESPONSIBILITY";
            SaveMigrationReceipt(tx, receipt, CanonicalJson.Hash(basis)); validateAuthority(); tx.Commit(); return receipt;
        }
    }

    /// <summary>
    /// Clears the gates left by an APPLY (rollback false) or ROLLBACK (rollback true) receipt and
    /// records a RELEASE_APPLY or RELEASE_ROLLBACK receipt. The caller must supply the exact hash
    /// of the receipt being released.
    /// </summary>
    public JsonObject ReleaseMigration(Guid operation, bool rollback, string expectedReceiptHash, string completionBindingHash, Action validateAuthority)
    {
        MigrationNeed(operation != Guid.Empty && MigrationHash(expectedReceiptHash) && MigrationHash(completionBindingHash) && validateAuthority is not null, "migration_source_request");
        var source = rollback ? "ROLLBACK" : "APPLY";
        lock (gate)
        {
            using var tx = connection.BeginTransaction();
            validateAuthority();
            var receipt = MigrationReceipt(tx, operation, source) ?? throw new ContractException("migration_source_missing");
            MigrationNeed(CanonicalJson.Hash(receipt) == expectedReceiptHash, "migration_source_receipt_changed");
            // The release kind is "RELEASE_" plus the released kind, matching the two release
            // kinds LookupMigration accepts.
            var basis = Basis(operation, "RELEASE_" + source, completionBindingHash, Text(receipt, "plan_hash")); basis["transition_receipt_hash"] = expectedReceiptHash;
            var existing = MigrationReceipt(tx, operation, "RELEASE_" + source); if (existing is not null) { MatchRequest(existing, basis); return existing; }
            // An apply that was rolled back can only be released through the rollback receipt.
            if (!rollback) MigrationNeed(MigrationReceipt(tx, operation, "ROLLBACK") is null, "migration_source_phase");
            foreach (var item in receipt["instances"]!.AsArray())
            {
                var id = Text(item!, "object_id");
                // Each object must still match the released transition: source model after a
                // rollback or target model after an apply, at that receipt's after version and
                // after_hash.
                using (var read = Command(tx, "SELECT model_hash,version,state FROM objects WHERE id=$1", id))
                using (var reader = read.ExecuteReader()) MigrationNeed(reader.Read() && reader.GetString(0) == (rollback ? plan.Hash : Text(receipt, "target_model_hash")) && reader.GetInt64(1) == item["after_version"]!.GetValue<long>() && CanonicalJson.Hash(ModelPackage.Parse(reader.GetString(2))) == Text(item, "after_hash"), "migration_source_changed");
                // Deletes only a gate owned by this operation in the phase being released;
                // anything other than one deleted row aborts.
                using var cmd = Command(tx, "DELETE FROM source_migration_gates WHERE object_id=$1 AND operation_id=$2 AND phase=$3", id, operation.ToString(), source);
                MigrationNeed(cmd.ExecuteNonQuery() == 1, "migration_source_gate_not_owned");
            }
            // Release receipts carry no instances; MigrationReceipt rejects the key on these
            // kinds.
            var result = (JsonObject)basis.DeepClone(); result["status"] = "SOURCE_GATE_RELEASED"; result["recorded_at"] = DateTimeOffset.UtcNow.ToString("O"); result["authority_validation"] = "CALLER_RESPONSIBILITY";
            SaveMigrationReceipt(tx, result, CanonicalJson.Hash(basis)); validateAuthority(); tx.Commit(); return result;
        }
    }

    public string MigrationVersionProperty => "Order.version";

    /// <summary>
    /// Checks the route against the model: non-empty ids, tenant, project and model ids equal to
    /// the package's, one of four action ids, and an Order ActionDefinition whose version equals
    /// the route's. Every mismatch raises lab_adapter_route.
    /// </summary>
    private static ModelActionPreflight.Plan PrepareRoute(ActionAdapterRoute route, JsonObject model, JsonObject? parent)
    {
        var plan = ModelActionPreflight.Prepare(model, parent);
        if (route.TenantId == Guid.Empty || route.ProjectId == Guid.Empty || route.SourceId == Guid.Empty || route.TenantId.ToString() != plan.Package["tenant_id"]!.ToString() || route.ProjectId.ToString() != plan.Package["project_id"]!.ToString() || route.ModelId != plan.Package["model_id"]!.ToString() || route.ActionId is not ("order.request_approval" or "order.approve" or "order.reject" or "order.submit") || !plan.Elements.TryGetValue(route.ActionId, out var action) || action["kind"]!.ToString() != "ActionDefinition" || action["config"]!["object_type"]!.ToString() != "Order" || action["config"]!["version"]!.ToString() != route.ActionVersion)
            throw new ContractException("lab_adapter_route");
        return plan;
    }

    /// <summary>
    /// The store binding hashes tenant, project, source, model id and the v3 protocol name. The
    /// action id is not part of it, so adapters for different actions of one model share a store.
    /// </summary>
    private static string Binding(ActionAdapterRoute route, string modelHash) => CanonicalJson.Hash(new JsonObject
    {
        ["tenant"] = route.TenantId.ToString(), ["project"] = route.ProjectId.ToString(), ["source"] = route.SourceId.ToString(), ["model"] = route.ModelId, ["protocol"] = "ralbevia.lab.versioned-order-workflow.v3"
    });

    /// <summary>
    /// Validates the route and returns the binding hash that a store opened for it must hold.
    /// </summary>
    public static string ExpectedBinding(ActionAdapterRoute route, JsonObject model, JsonObject? parent = null) => Binding(route, PrepareRoute(route, model, parent).Hash);

    /// <summary>
    /// With requireExisting the store must already exist: it is checked read-only first, opened
    /// read-write without create, and must be in WAL mode. Otherwise the file may be created and is
    /// either initialized with a matching binding or must be empty of user objects.
    /// </summary>
    public LabVersionedOrderWorkflowAdapter(string databasePath, ActionAdapterRoute route, JsonObject model, JsonObject? parent = null, bool requireExisting = false)
    {
        // Route validation runs first, so a bad route fails before the database file is touched.
        plan = PrepareRoute(route, model, parent); parentModel = parent is null ? null! : ModelPackage.Parse(parent.ToJsonString()); action = plan.Elements[route.ActionId]["config"]!; this.route = route;
        if (requireExisting) VerifyExisting(databasePath, route, model, parent);
        connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = requireExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        try
        {
            connection.Open();
            // The binding table marks an initialized store.
            using (var initialized = Command(null, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='binding'"))
            {
                if (Convert.ToInt32(initialized.ExecuteScalar()) != 0)
                {
                    // An initialized store must hold this route's binding and exactly the expected
                    // schema.
                    using (var view = Command(null, "SELECT hash FROM binding WHERE id=1"))
                        if ((string)view.ExecuteScalar()! != Binding(route, plan.Hash)) throw new ContractException("lab_adapter_route");
                    VerifySourceSchema(null);
                }
                else
                {
                    // An uninitialized store must hold no user tables, indexes or other
                    // non-internal objects. With requireExisting, any uninitialized store is
                    // rejected.
                    using var empty = Command(null, "SELECT count(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'");
                    if (requireExisting || Convert.ToInt32(empty.ExecuteScalar()) != 0) throw new ContractException("lab_adapter_schema");
                }
            }
            // WAL is switched on only when creating. In requireExisting mode the journal mode is
            // left as found and checked by VerifyJournal below.
            using (var pragma = Command(null, requireExisting ? "PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;" : "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;")) pragma.ExecuteNonQuery();
            // The finally block disposes the transaction, which rolls it back if Commit was not
            // reached.
            var tx = connection.BeginTransaction();
            try
            {
                // IF NOT EXISTS makes re-running the schema harmless on an initialized store.
                if (!requireExisting) foreach (var sql in SourceSchema) { using var c = Command(tx, sql); c.ExecuteNonQuery(); }
                VerifySourceSchema(tx);
                if (!requireExisting)
                {
                    // INSERT OR IGNORE keeps any binding already present; the check after this
                    // block rejects a mismatch.
                    using (var c = Command(tx, "INSERT OR IGNORE INTO binding(id,hash) VALUES(1,$1)", Binding(route, plan.Hash))) c.ExecuteNonQuery();
                    // A model version string may map to only one hash. Without this check, the
                    // UNIQUE version column would make the insert below skip silently. Example:
                    // version "3" stored with hash A and a new package for "3" hashing to B raises
                    // lab_adapter_route.
                    using (var existing = Command(tx, "SELECT hash FROM model_versions WHERE version=$1", plan.Package["version"]!.ToString()))
                        if (existing.ExecuteScalar() is string old && old != plan.Hash) throw new ContractException("lab_adapter_route");
                    // Re-opening with an already registered model is a no-op; the registration is
                    // then checked field by field.
                    using var register = Command(tx, "INSERT OR IGNORE INTO model_versions(hash,version,package) VALUES($1,$2,$3)", plan.Hash, plan.Package["version"]!.ToString(), Encoding.UTF8.GetString(CanonicalJson.Encode(plan.Package)));
                    register.ExecuteNonQuery();
                }
                using (var view = Command(tx, "SELECT hash FROM binding WHERE id=1")) if ((string)view.ExecuteScalar()! != Binding(route, plan.Hash)) throw new ContractException("lab_adapter_route");
                VerifyRegisteredModel(connection, tx, plan);
                if (requireExisting) VerifyJournal(connection, tx);
                tx.Commit();
            }
            finally { tx.Dispose(); }
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Read-only check that a store is initialized for this route and model: exact schema, matching
    /// binding, exact model registration and WAL journal. Nothing is written.
    /// </summary>
    public static void VerifyExisting(string databasePath, ActionAdapterRoute route, JsonObject model, JsonObject? parent = null)
    {
        var plan = PrepareRoute(route, model, parent);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        // The deferred transaction gives all checks one consistent read snapshot.
        connection.Open(); using var tx = connection.BeginTransaction(deferred: true);
        VerifySourceSchema(connection, tx);
        using (var view = Command(connection, tx, "SELECT hash FROM binding WHERE id=1")) if ((string)view.ExecuteScalar()! != Binding(route, plan.Hash)) throw new ContractException("lab_adapter_route");
        VerifyRegisteredModel(connection, tx, plan);
        VerifyJournal(connection, tx);
        tx.Commit();
    }

    /// <summary>
    /// The journal mode must read "wal", compared case-insensitively.
    /// </summary>
    private static void VerifyJournal(SqliteConnection source, SqliteTransaction? tx)
    {
        using var mode = Command(source, tx, "PRAGMA journal_mode");
        if (!string.Equals((string?)mode.ExecuteScalar(), "wal", StringComparison.OrdinalIgnoreCase)) throw new ContractException("lab_adapter_journal");
    }

    /// <summary>
    /// The model hash must be registered with the plan's version string and exactly the canonical
    /// package text.
    /// </summary>
    private static void VerifyRegisteredModel(SqliteConnection source, SqliteTransaction? tx, ModelActionPreflight.Plan expected)
    {
        using var view = Command(source, tx, "SELECT version,package FROM model_versions WHERE hash=$1", expected.Hash);
        using var reader = view.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0) || reader.IsDBNull(1) || reader.GetString(0) != expected.Package["version"]!.ToString() || reader.GetString(1) != Encoding.UTF8.GetString(CanonicalJson.Encode(expected.Package))) throw new ContractException("lab_adapter_model_unregistered");
    }

    private void VerifySourceSchema(SqliteTransaction? tx) => VerifySourceSchema(connection, tx);

    /// <summary>
    /// The store must contain exactly the tables in SourceSchema with identical SQL and nothing
    /// else. Indexes, views or triggers fail because only type "table" is accepted, while internal
    /// sqlite_ names are skipped. The key is the last word before the first '(', so "CREATE TABLE
    /// IF NOT EXISTS objects(id..." maps to "objects", and the expected SQL drops the IF NOT EXISTS
    /// clause.
    /// </summary>
    private static void VerifySourceSchema(SqliteConnection source, SqliteTransaction? tx)
    {
        var expected = SourceSchema.ToDictionary(sql => sql.Split('(')[0].Split(' ')[^1], sql => sql.Replace("CREATE TABLE IF NOT EXISTS ", "CREATE TABLE ", StringComparison.Ordinal), StringComparer.Ordinal);
        using var command = Command(source, tx, "SELECT type,name,sql FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'");
        using var reader = command.ExecuteReader();
        var count = 0;
        while (reader.Read())
        {
            if (reader.GetString(0) != "table" || !expected.TryGetValue(reader.GetString(1), out var sql) || reader.IsDBNull(2) || reader.GetString(2) != sql) throw new ContractException("lab_adapter_schema");
            count++;
        }
        // Together with the per-row checks, the count proves no expected table is missing.
        if (count != expected.Count) throw new ContractException("lab_adapter_schema");
    }

    private SqliteCommand Command(SqliteTransaction? tx, string sql, params object?[] values) => Command(connection, tx, sql, values);
    /// <summary>
    /// Binds values positionally as $1, $2 and so on, matching the placeholders in each SQL string.
    /// Values may be DBNull.Value for nullable columns.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection source, SqliteTransaction? tx, string sql, params object?[] values)
    {
        var c = source.CreateCommand(); c.Transaction = tx; c.CommandText = sql; for (var i = 0; i < values.Length; i++) c.Parameters.AddWithValue("$" + (i + 1), values[i]); return c;
    }

    /// <summary>
    /// Inserts a new DRAFT Order under the source model for tests. Version must be from 1 to below
    /// 2^53−1, and Order.status must be "DRAFT". A duplicate id fails at the primary key. The input
    /// is reparsed first.
    /// </summary>
    public void SeedSynthetic(Guid objectId, JsonObject observation)
    {
        observation = ModelPackage.Parse(observation.ToJsonString());
        if (objectId == Guid.Empty || observation["object_type"]?.ToString() != "Order" || observation["state"]?.ToString() != "Order.DRAFT" || observation["properties"] is not JsonObject props || props["Order.version"] is not JsonValue versionNode || !versionNode.TryGetValue<long>(out var version) || version is < 1 or >= 9_007_199_254_740_991 || props["Order.status"]?.ToString() != "DRAFT") throw new ContractException("lab_adapter_seed");
        lock (gate)
        {
            // State is stored as the reparsed observation's JSON text, not in canonical form.
            using var c = Command(null, "INSERT INTO objects(id,version,state,model_hash) VALUES($1,$2,$3,$4)", objectId.ToString(), version, observation.ToJsonString(), plan.Hash);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counts approval requests of any status for the object, and returns 0 when the object is not
    /// stored under this source model.
    /// </summary>
    public int ApprovalRequestCount(Guid objectId)
    {
        lock (gate) { using var c = Command(null, "SELECT count(*) FROM approval_requests WHERE object_id=$1 AND EXISTS(SELECT 1 FROM objects WHERE id=$1 AND model_hash=$2)", objectId.ToString(), plan.Hash); return Convert.ToInt32(c.ExecuteScalar()); }
    }

    /// <summary>
    /// observedAt defaults to now; Saved passes the recorded time instead so replayed results keep
    /// their original timestamp.
    /// </summary>
    private ActionObjectSnapshot Snapshot(Guid id, long version, string state, DateTimeOffset? observedAt = null) => new(route.TenantId, route.ProjectId, route.SourceId, id, version, observedAt ?? DateTimeOffset.UtcNow, ModelPackage.Parse(state));

    /// <summary>
    /// Runs synchronously under the lock. An object that is missing or stored under another model
    /// hash, for example after a migration, raises scope_denied.
    /// </summary>
    public Task<ActionObjectSnapshot> ReadAsync(Guid objectId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested(); lock (gate)
        {
            using var c = Command(null, "SELECT version,state FROM objects WHERE id=$1 AND model_hash=$2", objectId.ToString(), plan.Hash); using var r = c.ExecuteReader(); if (!r.Read()) throw new ContractException("scope_denied"); return Task.FromResult(Snapshot(objectId, r.GetInt64(0), r.GetString(1)));
        }
    }

    /// <summary>
    /// Finds an attempt by its id or its intent hash. The first row found must match both, plus
    /// this route's action and model; otherwise it is a conflict. For example, a known intent hash
    /// arriving with a new attempt id fails.
    /// </summary>
    private ActionAdapterResult? Saved(SqliteTransaction tx, Guid attempt, string hash)
    {
        using var c = Command(tx, "SELECT id,intent_hash,status,object_id,version,state,output,observed_at,action,model_hash FROM attempts WHERE id=$1 OR intent_hash=$2", attempt.ToString(), hash); using var r = c.ExecuteReader(); if (!r.Read()) return null;
        if (r.GetString(0) != attempt.ToString() || r.GetString(1) != hash || r.GetString(8) != route.ActionId || r.GetString(9) != plan.Hash) throw new ContractException("action_adapter_attempt_conflict");
        // APPLIED rows rebuild the result from the recorded snapshot and output; other rows become
        // NotApplied. Both carry the receipt id "lab-workflow:" plus the attempt id.
        return r.GetString(2) == "APPLIED" ? ActionAdapterResult.Applied("lab-workflow:" + attempt, Snapshot(Guid.Parse(r.GetString(3)), r.GetInt64(4), r.GetString(5), DateTimeOffset.ParseExact(r.GetString(7), "O", CultureInfo.InvariantCulture)), JsonNode.Parse(r.GetString(6))!) : ActionAdapterResult.NotApplied("lab-workflow:" + attempt);
    }

    /// <summary>
    /// Returns the recorded outcome, or Unknown when neither the attempt id nor the intent hash has
    /// been seen.
    /// </summary>
    public Task<ActionAdapterResult> LookupAsync(Guid attemptId, string intentHash, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); lock (gate) return Task.FromResult(Saved(null!, attemptId, intentHash) ?? ActionAdapterResult.Unknown()); }

    /// <summary>
    /// Applies one Order action idempotently. It returns a recorded attempt unchanged, refuses
    /// gated objects, and otherwise evaluates the intent and records APPLIED or NOT_APPLIED in the
    /// same transaction that changes the object.
    /// </summary>
    public Task<ActionAdapterResult> ApplyAsync(Guid attemptId, ActionIntent intent, CancellationToken cancellationToken)
    {
        // The intent must name this route's tenant, project, action, action version and source
        // model hash.
        cancellationToken.ThrowIfCancellationRequested(); var d = intent.Document; if (attemptId == Guid.Empty || d["tenant_id"]!.ToString() != route.TenantId.ToString() || d["project_id"]!.ToString() != route.ProjectId.ToString() || d["action_id"]!.ToString() != route.ActionId || d["action_version"]!.ToString() != route.ActionVersion || d["model_hash"]!.ToString() != plan.Hash) throw new ContractException("scope_denied");
        var id = Guid.Parse(d["object_id"]!.ToString()); var expected = d["expected_object_version"]!.GetValue<long>();
        lock (gate)
        {
            // A recorded attempt is returned without re-evaluating anything, even if the object
            // has changed since.
            using var tx = connection.BeginTransaction(); var saved = Saved(tx, attemptId, intent.Hash); if (saved is not null) return Task.FromResult(saved);
            // Objects held by a migration gate reject every action until the gate is released.
            using (var sourceFrozen = Command(tx, "SELECT count(*) FROM source_migration_gates WHERE object_id=$1", id.ToString()))
                if (Convert.ToInt32(sourceFrozen.ExecuteScalar()) != 0) throw new ContractException("migration_source_frozen");
            long version; JsonObject observation;
            using (var read = Command(tx, "SELECT version,state FROM objects WHERE id=$1 AND model_hash=$2", id.ToString(), plan.Hash))
            using (var reader = read.ExecuteReader()) { if (!reader.Read()) throw new ContractException("scope_denied"); version = reader.GetInt64(0); observation = ModelPackage.Parse(reader.GetString(1)); }
            // Actor kind is narrowed to HUMAN or AGENT, and roles come from the action definition
            // rather than the intent.
            var evaluationInput = new JsonObject { ["process_id"] = d["process_id"]!.DeepClone(), ["action_id"] = route.ActionId, ["actor_kind"] = d["actor_kind"]!.ToString() == "HUMAN" ? "HUMAN" : "AGENT", ["agent_id"] = d["agent_id"]?.DeepClone(), ["roles"] = action["allowed_roles"]!.DeepClone(), ["input"] = d["input"]!.DeepClone(), ["observation"] = observation.DeepClone() };
            var evaluation = ModelActionPreflight.Evaluate(plan, evaluationInput);
            // A failed condition here is not an error. It leads to a NOT_APPLIED record, so a
            // stale version, a mismatched Order.version property, an expired intent or a non-READY
            // evaluation is recorded and returned.
            var allow = version == expected && version < 9_007_199_254_740_991 && observation["properties"]?["Order.version"]?.GetValue<long>() == version && DateTimeOffset.ParseExact(d["expires_at"]!.ToString(), "O", CultureInfo.InvariantCulture) > DateTimeOffset.UtcNow && evaluation["outcome"]!.ToString() == "READY";
            // Approve and reject also need exactly one PENDING request at the object's current
            // version.
            if (allow && route.ActionId is "order.approve" or "order.reject")
                using (var request = Command(tx, "SELECT count(*) FROM approval_requests WHERE object_id=$1 AND expected_version=$2 AND status='PENDING'", id.ToString(), version))
                    allow = Convert.ToInt32(request.ExecuteScalar()) == 1;
            string? output = null;
            if (allow)
            {
                // Each action must lead to one fixed state; an evaluation pointing anywhere else
                // throws instead of being recorded.
                var to = evaluation["to_state"]!.ToString(); var expectedState = route.ActionId switch { "order.request_approval" => "Order.REVIEW_PENDING", "order.reject" => "Order.REJECTED", _ => "Order.APPROVED" };
                if (to != expectedState) throw new ContractException("lab_adapter_transition");
                // State, status and version change together. For example, version 3 with to
                // "Order.REVIEW_PENDING" becomes version 4 with status "REVIEW_PENDING".
                observation["state"] = to; observation["properties"]!["Order.status"] = to["Order.".Length..]; observation["properties"]!["Order.version"] = version + 1; output = "{\"accepted\":true}";
                // Compare-and-set on the expected version guards against a concurrent writer
                // outside this lock.
                using (var cmd = Command(tx, "UPDATE objects SET version=$1,state=$2 WHERE id=$3 AND version=$4", version + 1, observation.ToJsonString(), id.ToString(), expected)) if (cmd.ExecuteNonQuery() != 1) throw new ContractException("action_object_version_conflict");
                // The request is keyed by the attempt id and expects the new version. After
                // request_approval takes the object from 3 to 4, approve at version 4 finds it,
                // moves the object to 5 and marks the request APPROVED.
                if (route.ActionId == "order.request_approval")
                    using (var cmd = Command(tx, "INSERT INTO approval_requests(id,object_id,expected_version,reason,status) VALUES($1,$2,$3,$4,'PENDING')", attemptId.ToString(), id.ToString(), version + 1, d["input"]!["reason"]!.ToString())) cmd.ExecuteNonQuery();
                // The request's status becomes the state suffix, "APPROVED" or "REJECTED".
                if (route.ActionId is "order.approve" or "order.reject")
                    using (var cmd = Command(tx, "UPDATE approval_requests SET status=$1 WHERE object_id=$2 AND expected_version=$3 AND status='PENDING'", to["Order.".Length..], id.ToString(), version))
                        if (cmd.ExecuteNonQuery() != 1) throw new ContractException("lab_adapter_approval");
            }
            // NOT_APPLIED rows keep version, state and output null.
            using (var cmd = Command(tx, "INSERT INTO attempts(id,intent_hash,action,status,object_id,version,state,output,observed_at,model_hash) VALUES($1,$2,$3,$4,$5,$6,$7,$8,$9,$10)", attemptId.ToString(), intent.Hash, route.ActionId, allow ? "APPLIED" : "NOT_APPLIED", id.ToString(), allow ? version + 1 : DBNull.Value, allow ? observation.ToJsonString() : DBNull.Value, output ?? (object)DBNull.Value, DateTimeOffset.UtcNow.ToString("O"), plan.Hash)) cmd.ExecuteNonQuery();
            // A cancellation arriving here rolls back the object change and the attempt record
            // together. Otherwise the result is re-read from the committed row, so first calls and
            // replays return the same shape.
            cancellationToken.ThrowIfCancellationRequested(); tx.Commit(); return Task.FromResult(Saved(null!, attemptId, intent.Hash)!);
        }
    }

    /// <summary>
    /// Returns the hash of the recorded result document when it equals the hash of the given
    /// result's document, otherwise null. A missing or unknown record also gives null.
    /// </summary>
    public Task<string?> VerifyResultAsync(Guid attemptId, ActionIntent intent, ActionAdapterResult result, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested(); var d = intent.Document;
        if (d["model_hash"]!.ToString() != plan.Hash || d["tenant_id"]!.ToString() != route.TenantId.ToString() || d["project_id"]!.ToString() != route.ProjectId.ToString() || d["action_id"]!.ToString() != route.ActionId)
            throw new ContractException("scope_denied");
        lock (gate)
        {
            var recorded = Saved(null!, attemptId, intent.Hash);
            if (recorded is null || recorded.Status == "UNKNOWN") return Task.FromResult<string?>(null);
            var recordedHash = CanonicalJson.Hash(recorded.Document);
            return Task.FromResult(recordedHash == CanonicalJson.Hash(result.Document) ? recordedHash : null);
        }
    }

    /// <summary>
    /// Takes the lock, so disposal waits for a running operation.
    /// </summary>
    public void Dispose() { lock (gate) connection.Dispose(); }

    /// <summary>
    /// Read-only check of a store shared by several models. It allows 1 to 50 models with 1 to 4
    /// distinct routes each and at most 50 routes in all. Every route must yield the same binding,
    /// and the registered models must be exactly these model hashes, no more and no fewer.
    /// </summary>
    public static void VerifyExistingStore(string databasePath, IReadOnlyList<LabVersionedWorkflowModel> models)
    {
        if (models is null || models.Count is < 1 or > 50) throw new ContractException("lab_adapter_registration");
        var plans = new Dictionary<string, ModelActionPreflight.Plan>(StringComparer.Ordinal);
        string? expectedBinding = null;
        var routes = 0;
        foreach (var item in models)
        {
            if (item?.Model is null || item.Routes is not { Length: > 0 and <= 4 }) throw new ContractException("lab_adapter_registration");
            ModelActionPreflight.Plan? plan = null;
            var localRoutes = new HashSet<ActionAdapterRoute>();
            foreach (var route in item.Routes)
            {
                // Rejects a route already added for this model, and counts routes across all
                // models.
                if (route is null || !localRoutes.Add(route) || ++routes > 50) throw new ContractException("lab_adapter_registration");
                plan = PrepareRoute(route, item.Model, item.Parent);
                var binding = Binding(route, plan.Hash);
                // All routes must share one binding, which Binding makes possible only for a
                // single tenant, project, source and model id.
                if (expectedBinding is not null && expectedBinding != binding) throw new ContractException("lab_adapter_route");
                expectedBinding = binding;
            }
            // Two entries preparing to the same model hash are rejected.
            if (!plans.TryAdd(plan!.Hash, plan)) throw new ContractException("lab_adapter_registration");
        }
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open(); using var tx = connection.BeginTransaction(deferred: true);
        VerifySourceSchema(connection, tx);
        using (var view = Command(connection, tx, "SELECT hash FROM binding WHERE id=1")) if ((string)view.ExecuteScalar()! != expectedBinding) throw new ContractException("lab_adapter_route");
        using (var view = Command(connection, tx, "SELECT count(*) FROM model_versions"))
            if (Convert.ToInt64(view.ExecuteScalar()) != plans.Count) throw new ContractException("lab_adapter_model_set");
        foreach (var plan in plans.Values) VerifyRegisteredModel(connection, tx, plan);
        VerifyJournal(connection, tx);
        tx.Commit();
    }

    /// <summary>
    /// Upgrade checks default to lab_source_upgrade_invalid unless a more specific code is given.
    /// </summary>
    private static void UpgradeNeed(bool ok, string code = "lab_source_upgrade_invalid") { if (!ok) throw new ContractException(code); }

    /// <summary>
    /// The legacy store must hold exactly the four LegacySchema tables with identical SQL and no
    /// other objects, and must be in WAL mode.
    /// </summary>
    private static void VerifyLegacySchema(SqliteConnection c, SqliteTransaction tx)
    {
        var expected = LegacySchema.ToDictionary(s => s.Split('(')[0].Split(' ')[^1], StringComparer.Ordinal);
        using var cmd = Command(c, tx, "SELECT type,name,sql FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'");
        using var r = cmd.ExecuteReader(); var n = 0;
        while (r.Read())
        {
            UpgradeNeed(r.GetString(0) == "table" && expected.TryGetValue(r.GetString(1), out var sql) && !r.IsDBNull(2) && r.GetString(2) == sql, "lab_adapter_schema");
            n++;
        }
        UpgradeNeed(n == 4, "lab_adapter_schema");
        VerifyJournal(c, tx);
    }

    /// <summary>
    /// Reads the legacy columns of objects, attempts and approval_requests ordered by id, then
    /// checks their contents and cross-references. The same read runs after the upgrade, and its
    /// hash proves the data was kept. Limits are 10,000 rows per table, 1 MiB per string and 16 MiB
    /// of canonical row data in total.
    /// </summary>
    private static JsonObject UpgradeRows(SqliteConnection c, SqliteTransaction tx)
    {
        long bytes = 0; var rows = new JsonObject();
        foreach (var (table, columns) in LegacyColumns)
        {
            var result = new JsonArray();
            // Reading one row past the limit lets the 10,001st row trip the check below.
            using var cmd = Command(c, tx, "SELECT " + string.Join(',', columns) + " FROM " + table + " ORDER BY id LIMIT 10001");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                UpgradeNeed(result.Count < 10_000, "lab_source_upgrade_limit");
                var row = new JsonObject();
                for (var i = 0; i < columns.Length; i++)
                {
                    var v = r.GetValue(i);
                    // Only null, integer and text values are accepted; a REAL or BLOB value aborts
                    // the upgrade.
                    UpgradeNeed(v is DBNull or long or string, "lab_source_upgrade_data");
                    if (v is string s) { UpgradeNeed(Encoding.UTF8.GetByteCount(s) <= 1_048_576, "lab_source_upgrade_limit"); row[columns[i]] = s; }
                    else row[columns[i]] = v is long l ? JsonValue.Create(l) : null;
                }
                bytes += CanonicalJson.Encode(row).Length; UpgradeNeed(bytes <= 16 * 1024 * 1024, "lab_source_upgrade_limit"); result.Add(row);
            }
            rows[table] = result;
        }
        // Objects keyed by id so attempts and requests can check that their object exists and
        // compare versions against it.
        var objects = rows["objects"]!.AsArray().ToDictionary(n => Text(n!, "id"), n => n!, StringComparer.Ordinal);
        foreach (var o in objects.Values)
        {
            UpgradeNeed(Guid.TryParse(Text(o, "id"), out var id) && id != Guid.Empty, "lab_source_upgrade_data");
            ValidateUpgradeState(o, "version", "state");
        }
        foreach (var a in rows["attempts"]!.AsArray())
        {
            // Each attempt needs a valid id, a well-formed intent hash, one of the four actions,
            // an existing object and an "O"-format observed_at.
            UpgradeNeed(Guid.TryParse(Text(a!, "id"), out var id) && id != Guid.Empty && MigrationHash(Text(a, "intent_hash")) && a["action"]!.ToString() is "order.request_approval" or "order.approve" or "order.reject" or "order.submit" && objects.ContainsKey(Text(a, "object_id")), "lab_source_upgrade_data");
            UpgradeNeed(DateTimeOffset.TryParseExact(Text(a, "observed_at"), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _), "lab_source_upgrade_data");
            // An APPLIED attempt must hold a valid Order state at a version no higher than the
            // object's current one, with output exactly {"accepted":true}. Any other attempt must
            // be NOT_APPLIED with null version, state and output, or the upgrade fails as
            // unresolved.
            if (Text(a, "status") == "APPLIED")
            {
                ValidateUpgradeState(a, "version", "state");
                UpgradeNeed(a["version"]!.GetValue<long>() <= objects[Text(a, "object_id")]["version"]!.GetValue<long>() && JsonNode.DeepEquals(ModelPackage.Parse(Text(a, "output")), new JsonObject { ["accepted"] = true }), "lab_source_upgrade_data");
            }
            else UpgradeNeed(Text(a, "status") == "NOT_APPLIED" && a["version"] is null && a["state"] is null && a["output"] is null, "lab_source_upgrade_unresolved");
        }
        foreach (var a in rows["approval_requests"]!.AsArray())
        {
            // Any PENDING approval request blocks the upgrade, so approvals must be drained first.
            UpgradeNeed(Text(a!, "status") != "PENDING", "lab_source_upgrade_not_drained");
            // Requests must be APPROVED or REJECTED at a version from 1 up to below the object's
            // current version.
            UpgradeNeed(Guid.TryParse(Text(a, "id"), out var id) && id != Guid.Empty && objects.ContainsKey(Text(a, "object_id")) && a["expected_version"]!.GetValue<long>() > 0 && a["expected_version"]!.GetValue<long>() < objects[Text(a, "object_id")]["version"]!.GetValue<long>() && a["status"]!.ToString() is "APPROVED" or "REJECTED", "lab_source_upgrade_data");
        }
        return rows;
    }

    /// <summary>
    /// Version must be from 1 to 2^53−1. State must be an Order whose "Order.X" state matches
    /// Order.status X and whose Order.version equals the row's version; [6..] skips the six
    /// characters of "Order.".
    /// </summary>
    private static void ValidateUpgradeState(JsonNode row, string versionKey, string stateKey)
    {
        var version = row[versionKey]!.GetValue<long>(); var state = ModelPackage.Parse(Text(row, stateKey));
        UpgradeNeed(version is > 0 and <= 9_007_199_254_740_991 && Text(state, "object_type") == "Order" && Text(state, "state").StartsWith("Order.", StringComparison.Ordinal) && state["properties"]?["Order.version"]?.GetValue<long>() == version && state["properties"]?["Order.status"]?.ToString() == Text(state, "state")[6..], "lab_source_upgrade_data");
    }

    /// <summary>
    /// Binding hash of the legacy v1 protocol. Unlike the current binding, it also includes the
    /// model hash.
    /// </summary>
    private static string LegacyBinding(ActionAdapterRoute route, string hash) => CanonicalJson.Hash(new JsonObject
    {
        ["tenant"] = route.TenantId.ToString(), ["project"] = route.ProjectId.ToString(), ["source"] = route.SourceId.ToString(), ["model"] = route.ModelId, ["protocol"] = "ralbevia.lab.order-workflow.v1", ["model_hash"] = hash
    });

    /// <summary>
    /// Describes the upgrade: old and new binding hashes, model hash, rows hash and row counts per
    /// table. plan_hash is computed over all other fields and then added, so any change in the rows
    /// or bindings changes it.
    /// </summary>
    private static JsonObject UpgradePlan(ActionAdapterRoute route, ModelActionPreflight.Plan model, JsonObject rows)
    {
        var counts = new JsonObject();
        foreach (var (table, value) in rows) counts[table] = value!.AsArray().Count;
        var plan = new JsonObject
        {
            ["protocol"] = "ralbevia.lab.source-upgrade-plan.v1", ["legacy_binding_hash"] = LegacyBinding(route, model.Hash), ["target_binding_hash"] = Binding(route, model.Hash), ["model_hash"] = model.Hash, ["rows_hash"] = CanonicalJson.Hash(rows), ["preserved_counts"] = counts,
            ["source_protocol"] = "ralbevia.lab.order-workflow.v1", ["target_protocol"] = "ralbevia.lab.versioned-order-workflow.v3", ["version_policy"] = "PRESERVE_ALL_VERSIONS", ["gateway_drain"] = "CALLER_RESPONSIBILITY"
        };
        plan["plan_hash"] = CanonicalJson.Hash(plan);
        return plan;
    }

    /// <summary>
    /// The binding table must hold exactly one row, with id 1 and the expected hash.
    /// </summary>
    private static void CheckBinding(SqliteConnection c, SqliteTransaction tx, string expected)
    {
        using var cmd = Command(c, tx, "SELECT id,hash FROM binding"); using var r = cmd.ExecuteReader();
        UpgradeNeed(r.Read() && r.GetInt64(0) == 1 && r.GetString(1) == expected && !r.Read(), "lab_adapter_route");
    }

    /// <summary>
    /// Read-only preview for a legacy store. Its plan_hash is what UpgradeLegacySource must be
    /// given, so the upgrade proceeds only on unchanged data.
    /// </summary>
    public static JsonObject PreviewLegacyUpgrade(string databasePath, ActionAdapterRoute route, JsonObject model, JsonObject? parent = null)
    {
        var plan = PrepareRoute(route, model, parent);
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        c.Open(); using var tx = c.BeginTransaction(deferred: true);
        VerifyLegacySchema(c, tx); CheckBinding(c, tx, LegacyBinding(route, plan.Hash));
        return UpgradePlan(route, plan, UpgradeRows(c, tx));
    }

    /// <summary>
    /// Upgrades a legacy store in place within one immediate transaction. It checks the legacy
    /// layout, re-derives the plan and requires it to equal the previewed hash, and rebuilds
    /// objects and attempts with a model_hash column. It then swaps the binding and proves the data
    /// survived by re-hashing the rows.
    /// </summary>
    public static JsonObject UpgradeLegacySource(string databasePath, ActionAdapterRoute route, JsonObject model, string expectedPlanHash, Action validateDrainedAuthority, JsonObject? parent = null)
    {
        UpgradeNeed(MigrationHash(expectedPlanHash) && validateDrainedAuthority is not null, "lab_source_upgrade_invalid");
        var plan = PrepareRoute(route, model, parent);
        // Drained authority is checked before opening, after the transaction starts and just
        // before commit.
        validateDrainedAuthority();
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        c.Open();
        // Set before the transaction begins, since SQLite ignores a foreign_keys change inside
        // one.
        using (var pragma = Command(c, null, "PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;")) pragma.ExecuteNonQuery();
        using var tx = c.BeginTransaction(deferred: false);
        try
        {
            validateDrainedAuthority(); VerifyLegacySchema(c, tx); CheckBinding(c, tx, LegacyBinding(route, plan.Hash));
            var rows = UpgradeRows(c, tx); var upgradePlan = UpgradePlan(route, plan, rows);
            // Any change since the preview, in rows, bindings or model, aborts with
            // lab_source_upgrade_changed.
            UpgradeNeed(Text(upgradePlan, "plan_hash") == expectedPlanHash, "lab_source_upgrade_changed");
            // Only objects and attempts change shape. approval_requests and binding already match
            // SourceSchema, so the IF NOT EXISTS statements below leave them in place.
            using (var rename = Command(c, tx, "ALTER TABLE objects RENAME TO legacy_upgrade_objects; ALTER TABLE attempts RENAME TO legacy_upgrade_attempts;")) rename.ExecuteNonQuery();
            // Creates the new tables; model_versions comes before objects and attempts, which
            // reference it.
            foreach (var sql in SourceSchema) { using var cmd = Command(c, tx, sql); cmd.ExecuteNonQuery(); }
            using (var register = Command(c, tx, "INSERT INTO model_versions(hash,version,package) VALUES($1,$2,$3)", plan.Hash, Text(plan.Package, "version"), Canonical(plan.Package))) register.ExecuteNonQuery();
            // Copies every legacy row under the single model hash, then drops the renamed tables.
            using (var copy = Command(c, tx, "INSERT INTO objects(id,model_hash,version,state) SELECT id,$1,version,state FROM legacy_upgrade_objects; INSERT INTO attempts(id,intent_hash,model_hash,action,status,object_id,version,state,output,observed_at) SELECT id,intent_hash,$1,action,status,object_id,version,state,output,observed_at FROM legacy_upgrade_attempts; DROP TABLE legacy_upgrade_objects; DROP TABLE legacy_upgrade_attempts;", plan.Hash)) copy.ExecuteNonQuery();
            // Compare-and-set swap from the legacy binding to the v3 binding.
            using (var bind = Command(c, tx, "UPDATE binding SET hash=$1 WHERE id=1 AND hash=$2", Binding(route, plan.Hash), Text(upgradePlan, "legacy_binding_hash"))) UpgradeNeed(bind.ExecuteNonQuery() == 1, "lab_source_upgrade_changed");
            // The re-read uses only the legacy columns, so an unchanged rows hash shows every
            // copied value survived.
            VerifySourceSchema(c, tx); VerifyRegisteredModel(c, tx, plan); UpgradeNeed(CanonicalJson.Hash(UpgradeRows(c, tx)) == Text(upgradePlan, "rows_hash"), "lab_source_upgrade_preservation");
            validateDrainedAuthority(); tx.Commit();
            return UpgradeReceipt(upgradePlan);
        }
        finally { tx.Dispose(); }
    }

    /// <summary>
    /// Upgrade result; execution_authorized is always false here.
    /// </summary>
    private static JsonObject UpgradeReceipt(JsonObject plan) => new() { ["protocol"] = "ralbevia.lab.source-upgrade-result.v1", ["plan"] = plan.DeepClone(), ["status"] = "UPGRADED_SOURCE_V3", ["historical_snapshot"] = true, ["execution_authorized"] = false };

    /// <summary>
    /// Read-only check that a store is in the exact state an upgrade leaves behind. Only this model
    /// may be registered and referenced, no migration receipts or gates may exist, and the rows
    /// must still hash to the expected plan. It returns the same receipt UpgradeLegacySource
    /// returns.
    /// </summary>
    public static JsonObject ReadLegacyUpgrade(string databasePath, ActionAdapterRoute route, JsonObject model, string expectedPlanHash, JsonObject? parent = null)
    {
        var plan = PrepareRoute(route, model, parent); using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()); c.Open(); using var tx = c.BeginTransaction(deferred: true);
        VerifySourceSchema(c, tx); VerifyJournal(c, tx);
        CheckBinding(c, tx, Binding(route, plan.Hash)); VerifyRegisteredModel(c, tx, plan);
        // No registered model, object or attempt may belong to another model hash.
        foreach (var sql in new[] { "SELECT count(*) FROM model_versions WHERE hash<>$1", "SELECT count(*) FROM objects WHERE model_hash<>$1", "SELECT count(*) FROM attempts WHERE model_hash<>$1" })
        { using var empty = Command(c, tx, sql, plan.Hash); UpgradeNeed(Convert.ToInt64(empty.ExecuteScalar()) == 0, "lab_source_upgrade_changed"); }
        // Migration activity after the upgrade makes the store no longer match the upgrade
        // receipt.
        foreach (var table in new[] { "source_migration_receipts", "source_migration_gates" })
        { using var empty = Command(c, tx, "SELECT count(*) FROM " + table); UpgradeNeed(Convert.ToInt64(empty.ExecuteScalar()) == 0, "lab_source_upgrade_changed"); }
        var upgradePlan = UpgradePlan(route, plan, UpgradeRows(c, tx));
        UpgradeNeed(Text(upgradePlan, "plan_hash") == expectedPlanHash, "lab_source_upgrade_changed");
        return UpgradeReceipt(upgradePlan);
    }

    /// <summary>
    /// Current seven-table layout. It serves both to create the store and, with IF NOT EXISTS
    /// removed, as the exact expected SQL; the table name is the last word before the first '('.
    /// </summary>
    private static readonly string[] SourceSchema =
    [
        "CREATE TABLE IF NOT EXISTS source_migration_receipts(operation_id TEXT NOT NULL,kind TEXT NOT NULL,request_hash TEXT NOT NULL,receipt TEXT NOT NULL,receipt_hash TEXT NOT NULL,PRIMARY KEY(operation_id,kind))",
        "CREATE TABLE IF NOT EXISTS source_migration_gates(object_id TEXT PRIMARY KEY,operation_id TEXT NOT NULL,phase TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS model_versions(hash TEXT PRIMARY KEY,version TEXT NOT NULL UNIQUE,package TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS approval_requests(id TEXT PRIMARY KEY,object_id TEXT NOT NULL,expected_version INTEGER NOT NULL,reason TEXT NOT NULL,status TEXT NOT NULL,UNIQUE(object_id,expected_version))",
        "CREATE TABLE IF NOT EXISTS binding(id INTEGER PRIMARY KEY CHECK(id=1),hash TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS objects(id TEXT PRIMARY KEY,model_hash TEXT NOT NULL REFERENCES model_versions(hash),version INTEGER NOT NULL,state TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS attempts(id TEXT PRIMARY KEY,intent_hash TEXT NOT NULL UNIQUE,model_hash TEXT NOT NULL REFERENCES model_versions(hash),action TEXT NOT NULL,status TEXT NOT NULL,object_id TEXT NOT NULL,version INTEGER,state TEXT,output TEXT,observed_at TEXT NOT NULL)"
    ];

    /// <summary>
    /// Four-table legacy layout, stored in the form compared directly against sqlite_master.
    /// </summary>
    private static readonly string[] LegacySchema =
    [
        "CREATE TABLE approval_requests(id TEXT PRIMARY KEY,object_id TEXT NOT NULL,expected_version INTEGER NOT NULL,reason TEXT NOT NULL,status TEXT NOT NULL,UNIQUE(object_id,expected_version))",
        "CREATE TABLE binding(id INTEGER PRIMARY KEY CHECK(id=1),hash TEXT NOT NULL)",
        "CREATE TABLE objects(id TEXT PRIMARY KEY,version INTEGER NOT NULL,state TEXT NOT NULL)",
        "CREATE TABLE attempts(id TEXT PRIMARY KEY,intent_hash TEXT NOT NULL UNIQUE,action TEXT NOT NULL,status TEXT NOT NULL,object_id TEXT NOT NULL,version INTEGER,state TEXT,output TEXT,observed_at TEXT NOT NULL)"
    ];

    /// <summary>
    /// Columns read before and after the upgrade. model_hash is left out, so the rows hash is the
    /// same for both layouts.
    /// </summary>
    private static readonly Dictionary<string, string[]> LegacyColumns = new(StringComparer.Ordinal)
    {
        ["objects"] = ["id", "version", "state"],
        ["attempts"] = ["id", "intent_hash", "action", "status", "object_id", "version", "state", "output", "observed_at"],
        ["approval_requests"] = ["id", "object_id", "expected_version", "reason", "status"]
    };
}
