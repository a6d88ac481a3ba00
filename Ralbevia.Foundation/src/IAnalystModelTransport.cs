using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

/// <summary>
/// Transport boundary for human or model analysts. It requests artifacts and never
/// receives engine credentials, raw network credentials, spend authority, browser
/// identity, or the ability to submit physical or release evidence.
/// </summary>
public interface IAnalystModelTransport : IAsyncDisposable
{
    /// <summary>
    /// Returns the raw response bytes; parsing and checking are left to the caller.
    /// </summary>
    Task<ReadOnlyMemory<byte>> PostAsync(AnalystModelProfile profile, string json, CancellationToken cancellationToken);
    /// <summary>Why the last PostAsync failed, or Success.</summary>
    AnalystModelFailureCode LastFailure { get; }
}
