using System.Text.Json; using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// Reads, applies and looks up action attempts against a source, keyed by attempt id.
/// </summary>
public interface IActionAdapter
{
    Task<ActionObjectSnapshot> ReadAsync(Guid objectId, CancellationToken cancellationToken);
    Task<ActionAdapterResult> ApplyAsync(Guid attemptId, ActionIntent intent, CancellationToken cancellationToken);
    /// <summary>
    /// Lets a caller find an attempt's result by id and intent hash, e.g. after a restart.
    /// </summary>
    Task<ActionAdapterResult> LookupAsync(Guid attemptId, string intentHash, CancellationToken cancellationToken);
}
public interface IActionResultVerifier
{
    /// <summary>
    /// Checks the immutable desired payload/acknowledgement, the latest
    /// UTC deadline, and the immutable independent-adapter result. Equality with
    /// the intent alone cannot establish acceptance.
    /// </summary>
    Task<string> VerifyResultAsync(Guid attemptId, ActionIntent intent, ActionAdapterResult result,
        CancellationToken cancellationToken);
}
public interface IActionApprovalAuthority
{
    /// <summary>
    /// Returns the current approval grant for the actor on this tenant, project, source, model and
    /// action.
    /// </summary>
    string CurrentActionApprovalGrant(Guid tenant, Guid project, Guid source, string model,
        string action, string actor);
}
