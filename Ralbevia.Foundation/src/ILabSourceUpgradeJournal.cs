using System.Reflection.Emit; using System.Runtime.Serialization; using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

/// <summary>
/// Crash record for one collector-hosted Lab upgrade. It stores no credential and
/// may never approve; on restart it inspects whether the source adapter committed
/// and completes through the same provider's receipt API, or safely aborts before
/// a source commit while leaving the original installers supervised.
/// </summary>
public interface ILabSourceUpgradeJournal
{
    /// <summary>
    /// Null means no record exists for this operation.
    /// </summary>
    JsonObject? Read(Guid operation);
    /// <summary>
    /// Atomically binds path, runtime family, exact reviewed target model, source
    /// plan hash, and envelope. A different request for the same operation fails,
    /// so a restart cannot change the target after authorization.
    /// </summary>
    JsonObject Prepare(Guid operation, string sourcePath, ActionAdapterRoute route,
        JsonObject model, string planHash, JsonObject audit, JsonObject? parent = null);
    /// <summary>
    /// The prepared hash must match the record made by Prepare.
    /// </summary>
    JsonObject Complete(Guid operation, string preparedHash, JsonObject upgrade, JsonObject audit);
}
