/*
 * Immutable records nest an uninstall inventory: an observation holds profiles, each profile holds
 * sessions, and each session holds files with size, SHA-256 hash, volume and file id.
 */
using System;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Record equality compares the array members by reference, so copies with equal contents are not
/// equal.
/// </summary>
public sealed record UninstallDataInventoryObservation(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    InventoryProfileData[] Profiles,
    string Status,
    string DataDeletionAuthorization,
    string IdentityRemovalAuthorization,
    string CaptureAuthorization);

public sealed record InventoryProfileData(
    SourceScope Scope,
    string SourcePath,
    string Status,
    InventoryDataSession[] Sessions);

public sealed record InventoryDataSession(
    int SessionId,
    string Path,
    QueueSnapshotScopeObservation Queue,
    InventoryDataFile[] Files);

public sealed record InventoryDataFile(
    string Path,
    long Bytes,
    string Sha256,
    string Volume,
    string FileId);
