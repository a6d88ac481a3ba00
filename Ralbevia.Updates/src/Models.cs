using System.Security.Cryptography;
using System.Text.Json;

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
/// A downloaded package spooled to Path and checked against the signed size and hash; no file
/// lease is held and installation is not granted.
/// </summary>
public sealed record VerifiedPackageFile(
    string Protocol,
    VerifiedUpdate Update,
    string Path,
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
