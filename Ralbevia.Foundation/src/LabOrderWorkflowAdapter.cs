/*
 * Keeps a lab order workflow in a SQLite file and exposes it as an action adapter for one route.
 * The constructor checks the route against the prepared model and pins the database to a binding
 * hash of both, so a file created for one route and model refuses to open for another. Orders
 * enter through SeedSynthetic as DRAFT observations. ApplyAsync runs the model's preflight
 * evaluation on the stored observation and, when it reports READY and the version and expiry
 * checks pass, moves the order to its target state in one transaction. Every attempt is stored
 * under its attempt id and intent hash, and Saved reads it back so LookupAsync, repeated
 * ApplyAsync calls and VerifyResultAsync all see the same persisted result.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

/// <summary>Persistent adapter whose canonical routes cannot run without reading the verifiable external model first.</summary>
public sealed class LabOrderWorkflowAdapter : IActionAdapter, IActionResultVerifier, IDisposable
{
    /// <summary>
    /// One unpooled connection opened by the constructor and shared by every method; all use of it
    /// happens while holding gate.
    /// </summary>
    private readonly SqliteConnection connection;
    private readonly object gate = new();
    private readonly ActionAdapterRoute route;
    /// <summary>
    /// Prepared model for the route; its Hash must equal the model_hash carried by each incoming
    /// intent.
    /// </summary>
    private readonly ModelActionPreflight.Plan plan;
    /// <summary>
    /// The config object of the route's action definition; ApplyAsync takes allowed_roles from it
    /// rather than from the request.
    /// </summary>
    private readonly JsonNode action;

    /// <summary>
    /// Rejects, with lab_adapter_route, any route whose ids are empty or differ from the package,
    /// whose action is not one of the four order actions, or whose action definition is not an
    /// Order ActionDefinition at the route's version.
    /// </summary>
    private static ModelActionPreflight.Plan PrepareRoute(ActionAdapterRoute route, JsonObject model, JsonObject? parent)
    {
        var plan = ModelActionPreflight.Prepare(model, parent);
        if (route.TenantId == Guid.Empty || route.ProjectId == Guid.Empty || route.SourceId == Guid.Empty ||
            route.TenantId.ToString() != plan.Package["tenant_id"]!.ToString() ||
            route.ProjectId.ToString() != plan.Package["project_id"]!.ToString() ||
            route.ModelId != plan.Package["model_id"]!.ToString() ||
            route.ActionId is not ("order.request_approval" or "order.approve" or "order.reject" or "order.submit") ||
            !plan.Elements.TryGetValue(route.ActionId, out var action) ||
            action["kind"]!.ToString() != "ActionDefinition" ||
            action["config"]!["object_type"]!.ToString() != "Order" ||
            action["config"]!["version"]!.ToString() != route.ActionVersion) throw new ContractException("lab_adapter_route");
        return plan;
    }

    /// <summary>
    /// Hashes the route scope, the model id, a fixed protocol tag and the model hash, so changing
    /// any of them yields a different binding.
    /// </summary>
    private static string Binding(ActionAdapterRoute route, string modelHash) => CanonicalJson.Hash(new JsonObject
    {
        ["tenant"] = route.TenantId.ToString(),
        ["project"] = route.ProjectId.ToString(),
        ["source"] = route.SourceId.ToString(),
        ["model"] = route.ModelId,
        ["protocol"] = "ralbevia.lab.order-workflow.v1",
        ["model_hash"] = modelHash
    });

    /// <summary>Calculates the binding hash for a route and its model.</summary>
    public static string ExpectedBinding(ActionAdapterRoute route, JsonObject model, JsonObject? parent = null)
        => Binding(route, PrepareRoute(route, model, parent).Hash);

    /// <summary>
    /// With requireExisting set, the file must already exist and no tables or binding row are
    /// created, so an unseeded file fails the binding check.
    /// </summary>
    public LabOrderWorkflowAdapter(string databasePath, ActionAdapterRoute route, JsonObject model, JsonObject? parent = null, bool requireExisting = false)
    {
        plan = PrepareRoute(route, model, parent);
        action = plan.Elements[route.ActionId]["config"]!;
        this.route = route;
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = requireExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        try
        {
            connection.Open();
            // WAL journaling with FULL sync makes each committed transaction durable before Commit
            // returns.
            using (var pragma = Command(null, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;"))
                pragma.ExecuteNonQuery();
            if (!requireExisting)
                using (var create = Command(null, """
CREATE TABLE IF NOT EXISTS approval_requests(id TEXT PRIMARY KEY,object_id TEXT NOT NULL,expected_version INTEGER NOT NULL,reason TEXT NOT NULL,status TEXT NOT NULL,UNIQUE(object_id,expected_version));
CREATE TABLE IF NOT EXISTS binding(id INTEGER PRIMARY KEY CHECK(id=1),hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS objects(id TEXT PRIMARY KEY,version INTEGER NOT NULL,state TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS attempts(id TEXT PRIMARY KEY,intent_hash TEXT NOT NULL UNIQUE,action TEXT NOT NULL,status TEXT NOT NULL,object_id TEXT NOT NULL,version INTEGER,state TEXT,output TEXT,observed_at TEXT NOT NULL);
""")) create.ExecuteNonQuery();
            var expected = Binding(route, plan.Hash);
            using var tx = connection.BeginTransaction();
            // INSERT OR IGNORE keeps whichever binding was stored first, so the following read
            // detects a file bound to a different route or model.
            if (!requireExisting)
                using (var bind = Command(tx, "INSERT OR IGNORE INTO binding(id,hash) VALUES(1,$1)", expected)) bind.ExecuteNonQuery();
            using (var stored = Command(tx, "SELECT hash FROM binding WHERE id=1"))
                if ((string?)stored.ExecuteScalar() != expected) throw new ContractException("lab_adapter_route");
            tx.Commit();
        }
        catch
        {
            // The connection is disposed before rethrowing, since a failed constructor leaves no
            // object whose Dispose could release it.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parameters are positional and named $1, $2 and so on, matching the placeholders in the SQL
    /// text.
    /// </summary>
    private SqliteCommand Command(SqliteTransaction? tx, string sql, params object?[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + (i + 1), values[i]);
        return command;
    }

    /// <summary>Seeds a conformance object only through the same persistent adapter that owns its mutable state.</summary>
    public void SeedSynthetic(Guid objectId, JsonObject observation)
    {
        // Round-tripping through text gives a private copy, so later edits to the caller's object
        // do not reach the stored state.
        observation = ModelPackage.Parse(observation.ToJsonString());
        // 9007199254740991 is 2^53−1; the seed version must stay below it, as must the current
        // version when ApplyAsync checks freshness before adding one.
        if (objectId == Guid.Empty || observation["object_type"]?.ToString() != "Order" || observation["state"]?.ToString() != "Order.DRAFT" ||
            observation["properties"] is not JsonObject props || props["Order.version"] is not JsonValue v || !v.TryGetValue<long>(out var version) || version is < 1 or >= 9007199254740991 || props["Order.status"]?.ToString() != "DRAFT") throw new ContractException("lab_adapter_seed");
        lock (gate)
        {
            // The whole observation is stored as the state column; seeding the same id twice fails
            // on the primary key.
            using var insert = Command(null, "INSERT INTO objects(id,version,state) VALUES($1,$2,$3)", objectId.ToString(), version,
                observation.ToJsonString());
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>Counts review requests used only by conformance assertions.</summary>
    public int ApprovalRequestCount(Guid objectId)
    {
        lock (gate)
        {
            using var command = Command(null, "SELECT count(*) FROM approval_requests WHERE object_id=$1", objectId.ToString());
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Fresh reads stamp the current time, while replays of stored attempts pass the persisted
    /// observed_at so repeated lookups produce identical snapshots.
    /// </summary>
    private ActionObjectSnapshot Snapshot(Guid id, long version, string state, DateTimeOffset? observedAt = null) =>
        new(route.TenantId, route.ProjectId, route.SourceId, id, version, observedAt ?? DateTimeOffset.UtcNow, ModelPackage.Parse(state));

    public Task<ActionObjectSnapshot> ReadAsync(Guid objectId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            using var command = Command(null, "SELECT version,state FROM objects WHERE id=$1", objectId.ToString());
            using var reader = command.ExecuteReader();
            // An unknown object is reported as scope_denied, the same code used for a foreign
            // tenant, project or action.
            if (!reader.Read()) throw new ContractException("scope_denied");
            return Task.FromResult(Snapshot(objectId, reader.GetInt64(0), reader.GetString(1)));
        }
    }

    private ActionAdapterResult? Saved(SqliteTransaction? tx, Guid attempt, string hash)
    {
        // Matching on id OR intent hash catches reuse of either one with a different partner.
        using var command = Command(tx, "SELECT id,intent_hash,status,object_id,version,state,output,observed_at,action FROM attempts WHERE id=$1 OR intent_hash=$2", attempt.ToString(), hash);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // A row found by one key but differing in the other, or recorded for another action, is a
        // conflict rather than a replay.
        if (reader.GetString(0) != attempt.ToString() || reader.GetString(1) != hash || reader.GetString(8) != route.ActionId) throw new ContractException("action_adapter_attempt_conflict");
        // Only APPLIED rows carry version, state and output; NOT_APPLIED rows return just the
        // receipt, such as lab-workflow: followed by the attempt id.
        if (reader.GetString(2) == "APPLIED")
            return ActionAdapterResult.Applied("lab-workflow:" + attempt,
                Snapshot(Guid.Parse(reader.GetString(3)), reader.GetInt64(4), reader.GetString(5), DateTimeOffset.ParseExact(reader.GetString(7), "O", CultureInfo.InvariantCulture)),
                JsonNode.Parse(reader.GetString(6))!);
        return ActionAdapterResult.NotApplied("lab-workflow:" + attempt);
    }

    public Task<ActionAdapterResult> LookupAsync(Guid attemptId, string intentHash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unknown means no attempt with this id or hash has been committed.
        lock (gate) return Task.FromResult(Saved(null, attemptId, intentHash) ?? ActionAdapterResult.Unknown());
    }

    /// <summary>Applies an order transition only when the authoritative model action guard permits it.</summary>
    public Task<ActionAdapterResult> ApplyAsync(Guid attemptId, ActionIntent intent, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var request = intent.Document;
        // The intent must target exactly this route's scope, action version and model hash before
        // any state is read.
        if (attemptId == Guid.Empty || request["tenant_id"]!.ToString() != route.TenantId.ToString() ||
            request["project_id"]!.ToString() != route.ProjectId.ToString() || request["action_id"]!.ToString() != route.ActionId ||
            request["action_version"]!.ToString() != route.ActionVersion || request["model_hash"]!.ToString() != plan.Hash) throw new ContractException("scope_denied");
        var objectId = Guid.Parse(request["object_id"]!.ToString());
        var expected = request["expected_object_version"]!.GetValue<long>();
        lock (gate)
        {
            using var tx = connection.BeginTransaction();
            // A stored attempt is returned unchanged, so retrying the same attempt id and intent
            // never applies twice.
            if (Saved(tx, attemptId, intent.Hash) is { } existing) return Task.FromResult(existing);
            long current;
            JsonObject observation;
            using (var read = Command(tx, "SELECT version,state FROM objects WHERE id=$1", objectId.ToString()))
            using (var reader = read.ExecuteReader())
            {
                if (!reader.Read()) throw new ContractException("scope_denied");
                current = reader.GetInt64(0); observation = ModelPackage.Parse(reader.GetString(1));
            }
            // Any actor_kind other than HUMAN is evaluated as AGENT, and the roles come from the
            // action definition, not from the caller.
            var evaluationInput = new JsonObject { ["process_id"] = request["process_id"]!.DeepClone(), ["action_id"] = route.ActionId,
                ["actor_kind"] = request["actor_kind"]!.ToString() == "HUMAN" ? "HUMAN" : "AGENT", ["agent_id"] = request["agent_id"]?.DeepClone(),
                ["roles"] = action["allowed_roles"]!.DeepClone(), ["input"] = request["input"]!.DeepClone(), ["observation"] = observation.DeepClone() };
            var evaluation = ModelActionPreflight.Evaluate(plan, evaluationInput);
            // Fresh requires the caller's expected version, the row version and the version inside
            // the stored properties to agree, and expires_at to be in the future.
            var fresh = current == expected && current < 9007199254740991 && observation["properties"]?["Order.version"]?.GetValue<long>() == current &&
                DateTimeOffset.ParseExact(request["expires_at"]!.ToString(), "O", CultureInfo.InvariantCulture) > DateTimeOffset.UtcNow;
            var accepted = fresh && evaluation["outcome"]!.ToString() == "READY";
            // Approve and reject also need exactly one PENDING request recorded at the current
            // version; zero or several leave the attempt not applied.
            if (accepted && route.ActionId is "order.approve" or "order.reject")
                using (var requests = Command(tx, "SELECT count(*) FROM approval_requests WHERE object_id=$1 AND expected_version=$2 AND status='PENDING'", objectId.ToString(), current))
                    accepted = Convert.ToInt32(requests.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            string? output = null;
            if (accepted)
            {
                var to = evaluation["to_state"]!.ToString();
                // If the model's evaluation names a different target than the action implies, the
                // exception rolls back the transaction and no attempt row is written.
                var requiredTarget = route.ActionId switch { "order.request_approval" => "Order.REVIEW_PENDING", "order.reject" => "Order.REJECTED", _ => "Order.APPROVED" };
                if (to != requiredTarget) throw new ContractException("lab_adapter_transition");
                // to[6..] drops the six-character Order. prefix, so Order.APPROVED sets status
                // APPROVED; the version goes from, say, 3 to 4.
                observation["state"] = to; observation["properties"]!["Order.status"] = to[6..]; observation["properties"]!["Order.version"] = current + 1;
                output = "{\"accepted\":true}";
                // The WHERE on the old version makes the update affect no row if the stored
                // version changed, which raises a version conflict.
                using (var update = Command(tx, "UPDATE objects SET version=$1,state=$2 WHERE id=$3 AND version=$4", current + 1,
                    observation.ToJsonString(), objectId.ToString(), expected))
                    if (update.ExecuteNonQuery() != 1) throw new ContractException("action_object_version_conflict");
                // The request is recorded at current + 1, the version the order holds after this
                // step, which is what a later approve or reject will read as current.
                if (route.ActionId == "order.request_approval")
                    using (var add = Command(tx, "INSERT INTO approval_requests(id,object_id,expected_version,reason,status) VALUES($1,$2,$3,$4,'PENDING')",
                        attemptId.ToString(), objectId.ToString(), current + 1, request["input"]!["reason"]!.ToString())) add.ExecuteNonQuery();
                if (route.ActionId is "order.approve" or "order.reject")
                    using (var resolve = Command(tx, "UPDATE approval_requests SET status=$1 WHERE object_id=$2 AND expected_version=$3 AND status='PENDING'",
                        to[6..], objectId.ToString(), current)) if (resolve.ExecuteNonQuery() != 1) throw new ContractException("lab_adapter_approval");
            }
            // Rejected attempts are persisted too, as NOT_APPLIED with null version, state and
            // output, so a retry returns the same refusal even if conditions later change.
            using (var insert = Command(tx, "INSERT INTO attempts(id,intent_hash,action,status,object_id,version,state,output,observed_at) VALUES($1,$2,$3,$4,$5,$6,$7,$8,$9)",
                attemptId.ToString(), intent.Hash, route.ActionId, accepted ? "APPLIED" : "NOT_APPLIED", objectId.ToString(),
                accepted ? (object?)(current + 1) : DBNull.Value, accepted ? (object?)observation.ToJsonString() : DBNull.Value, (object?)output ?? DBNull.Value, DateTimeOffset.UtcNow.ToString("O"))) insert.ExecuteNonQuery();
            // Cancellation here disposes the transaction uncommitted, discarding both the state
            // change and the attempt row.
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            // Reading back the committed row makes the returned result identical to what
            // LookupAsync will return for this attempt.
            return Task.FromResult(Saved(null, attemptId, intent.Hash)!);
        }
    }

    /// <summary>Returns the digest of the durably persisted result when it matches the given result.</summary>
    public Task<string?> VerifyResultAsync(Guid attemptId, ActionIntent intent, ActionAdapterResult result, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var request = intent.Document;
        // Only the model hash and scope are checked here; the result itself is judged solely
        // against the stored row.
        if (request["model_hash"]!.ToString() != plan.Hash || request["tenant_id"]!.ToString() != route.TenantId.ToString() ||
            request["project_id"]!.ToString() != route.ProjectId.ToString() || request["action_id"]!.ToString() != route.ActionId) throw new ContractException("scope_denied");
        lock (gate)
        {
            // Returns null when nothing durable exists for this attempt and intent.
            if (Saved(null, attemptId, intent.Hash) is not { } durable || durable.Status == "UNKNOWN") return Task.FromResult<string?>(null);
            var digest = CanonicalJson.Hash(durable.Document);
            // The digest is returned only when the caller's result document hashes the same as the
            // persisted one.
            return Task.FromResult(digest == CanonicalJson.Hash(result.Document) ? digest : null);
        }
    }

    public void Dispose()
    {
        // Taking the lock means disposal waits for any operation already running on the
        // connection.
        lock (gate) connection.Dispose();
    }
}
