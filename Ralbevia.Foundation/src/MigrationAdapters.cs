/*
 * Declares the source-adapter contracts for model migrations: a base contract applies and looks up
 * a migration, and derived contracts add release, cancellation of unapplied work, rollback, and
 * resumption of rollback or release. Each mutating call takes operation-bound hashes alongside a
 * validateAuthority callback.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using System.Reflection.Emit;

namespace Ralbevia.Foundation;

public interface IMigrationSourceAdapter
{
    JsonObject ApplyMigration(Guid operation, JsonObject targetModel, ModelInstanceMigration.Proposal proposal,
        string reviewedPlanHash, string executionBindingHash, Action validateAuthority);
    JsonObject LookupMigration(Guid operation, string kind);
}

public interface IReleaseMigrationSourceAdapter : IMigrationSourceAdapter
{
    JsonObject ReleaseMigration(Guid operation, bool rollback, string expectedReceiptHash,
        string completionBindingHash, Action validateAuthority);
}

public interface ICancellableMigrationSourceAdapter : IMigrationSourceAdapter
{
    JsonObject CancelUnappliedMigration(Guid operation, string dispatchHash, string planHash, Action validateAuthority);
}

/// <summary>
/// Extends the rollback contract, so an implementer must also supply RollbackMigration and the base
/// apply and lookup members.
/// </summary>
public interface IResumableRollbackMigrationSourceAdapter : IRollbackMigrationSourceAdapter
{
    JsonObject ResumeMigrationRollback(Guid operation, string expectedApplyHash,
        string rollbackBindingHash, Action validateAuthority);
}

public interface IRollbackMigrationSourceAdapter : IMigrationSourceAdapter
{
    JsonObject RollbackMigration(Guid operation, string expectedApplyHash,
        string rollbackBindingHash, Action validateAuthority);
}

public interface IResumableReleaseMigrationSourceAdapter : IReleaseMigrationSourceAdapter
{
    JsonObject ResumeMigrationRelease(Guid operation, bool rollback,
        string expectedReceiptHash, string completionBindingHash, Action validateAuthority);
}

/// <summary>
/// Exposes the name of a model property as a string.
/// </summary>
public interface IMigrationVersionCounter
{
    string MigrationVersionProperty { get; }
}
