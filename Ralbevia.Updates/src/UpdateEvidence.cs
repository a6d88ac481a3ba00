/*
 * Declares immutable value-equality records for the results of update steps: an initialized
 * journal, an accepted update, a staged package and its historical form. Each one carries
 * Protocol, Status and InstallAuthorization strings.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Updates;

public sealed record InitializedUpdateJournal(string Protocol, string AnchorSha256, long Sequence, string Status, string InstallAuthorization);

public sealed record UpdateAcceptance(string Protocol, Guid UpdateId, string ManifestSha256, VerifiedUpdate Update, DateTimeOffset AcceptedAt, string Status, string InstallAuthorization);

/// <summary>
/// A package decoded and published under Directory, named by its hash; installation is not granted.
/// </summary>
public sealed record StagedPackage(
    string Protocol,
    Guid UpdateId,
    string PackageSha256,
    string Directory,
    string Status,
    string InstallAuthorization);

/// <summary>
/// Takes a whole HistoricalUpdateAcceptance where StagedPackage holds an UpdateId and hash, and
/// adds a FreshMutation string.
/// </summary>
public sealed record HistoricalStagedPackage(
    string Protocol,
    HistoricalUpdateAcceptance Acceptance,
    string Directory,
    string Status,
    string InstallAuthorization,
    string FreshMutation);
