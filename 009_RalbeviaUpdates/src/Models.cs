using System.Security.Cryptography;
using System.Text.Json;
using Ralbevia.Common.Wire;

namespace Ralbevia.Updates;

/// <summary>
/// Immutable result of checking a package; ExpandedBytes and Files describe the same package, so
/// build them together.
/// </summary>
public sealed record ValidatedPackageFile(
    string Protocol,
    VerifiedUpdate Update,
    string Path,
    IReadOnlyList<PackageInventoryFile> Files,
    long ExpandedBytes,
    string Status,
    string InstallAuthorization,
    string FileLease);

/// <summary>
/// Existing is null when no earlier acceptance was recorded for this update.
/// </summary>
public sealed record FreshUpdateAcceptance(
    string Protocol,
    HistoricalUpdateAcceptance? Existing,
    VerifiedUpdate Update,
    string Status,
    string InstallAuthorization);
