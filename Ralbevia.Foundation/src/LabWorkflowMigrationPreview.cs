/*
 * Builds a read-only preview of a model instance migration from a SQLite store. It first checks
 * that the route and proposal share a scope and that the stored binding hash matches the one
 * expected for the route and source model. Inside one deferred transaction it then reads each
 * proposed instance's version and state, plus its approval requests. The snapshots feed
 * ModelInstanceMigration.DryRun, whose result is annotated with store and approval facts and then
 * hashed. Any approval request found marks the preview as blocked.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

public static class LabWorkflowMigrationPreview
{
    public static JsonObject Read(
        string databasePath, ActionAdapterRoute route, JsonObject sourceModel,
        JsonObject targetModel, ModelInstanceMigration.Proposal proposal, JsonObject? sourceParent = null)
    {
        // Tenant, project and source must all match, and a mismatch in any one fails before the
        // database is opened.
        if (route.TenantId != proposal.TenantId || route.ProjectId != proposal.ProjectId || route.SourceId != proposal.SourceId)
            throw new ContractException("migration_scope");
        string expectedBinding = LabOrderWorkflowAdapter.ExpectedBinding(route, sourceModel, sourceParent);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        connection.Open();
        // All reads below share this transaction, so they see one database state, which is what
        // the CONSISTENT_READ_ONLY_SNAPSHOT label asserts.
        SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using SqliteCommand bindingCommand = SqliteCommand(connection, transaction, "SELECT hash FROM binding WHERE id=1");
            // A missing row, a non-string hash or a different hash all fail the same way.
            if (bindingCommand.ExecuteScalar() is not string storedBinding || storedBinding != expectedBinding)
                throw new ContractException("migration_store_binding");
            var snapshots = new List<ActionObjectSnapshot>();
            var approvals = new JsonArray();
            // Ordering by ObjectId fixes the order of snapshots and approvals whatever order the
            // proposal lists them in.
            foreach (ModelInstanceMigration.Instance instance in proposal.Instances.OrderBy(static i => i.ObjectId))
            {
                using SqliteCommand objectCommand = SqliteCommand(connection, transaction,
                    "SELECT version,state FROM objects WHERE id=$1", instance.ObjectId.ToString());
                using (SqliteDataReader reader = objectCommand.ExecuteReader())
                {
                    // Every proposed instance must exist in the objects table, and one absent row
                    // aborts the whole preview.
                    if (!reader.Read()) throw new ContractException("migration_instance_missing");
                    // The timestamp is the read time, not a stored value.
                    snapshots.Add(new ActionObjectSnapshot(proposal.TenantId, proposal.ProjectId, proposal.SourceId,
                        instance.ObjectId, reader.GetInt64(0), DateTimeOffset.UtcNow, ModelPackage.Parse(reader.GetString(1))));
                }
                using SqliteCommand requestCommand = SqliteCommand(connection, transaction,
                    "SELECT id,expected_version,status FROM approval_requests WHERE object_id=$1 ORDER BY id", instance.ObjectId.ToString());
                using var requests = requestCommand.ExecuteReader();
                while (requests.Read())
                    approvals.Add(new JsonObject
                    {
                        ["object_id"] = instance.ObjectId.ToString(),
                        ["request_id"] = requests.GetString(0),
                        ["expected_version"] = requests.GetInt64(1),
                        ["status"] = requests.GetString(2),
                    });
            }
            JsonObject result = ModelInstanceMigration.DryRun(sourceModel, targetModel, proposal, snapshots, sourceParent);
            result["source_store_binding"] = expectedBinding;
            result["source_store_read"] = "CONSISTENT_READ_ONLY_SNAPSHOT";
            result["business_approval_requests"] = approvals;
            result["gateway_quiescence"] = "NOT_RUN";
            // For example, two requests across all instances give REQUIRES_EXPLICIT_MAPPING and
            // override DryRun's status, while zero requests leave that status unchanged.
            result["business_approval_migration"] = approvals.Count == 0 ? "NO_LOCAL_REQUESTS" : "REQUIRES_EXPLICIT_MAPPING";
            if (approvals.Count > 0) result["status"] = "BLOCKED_BUSINESS_APPROVAL_MAPPING";
            // The hash covers every annotation set above but not the preview_hash key itself.
            result["preview_hash"] = CanonicalJson.Hash(result);
            transaction.Commit();
            return result;
        }
        finally
        {
            // Disposing without a prior Commit rolls the read transaction back on any exception.
            transaction.Dispose();
        }
    }

    static SqliteCommand SqliteCommand(SqliteConnection connection, SqliteTransaction transaction,
        string sql, params object[] values)
    {
        SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Values bind in order to $1, $2 and so on, matching the placeholders in the SQL text.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + (i + 1), values[i]);
        return command;
    }
}
