/*
 * Immutable positional records describe an observed uninstall control inventory: the root record
 * gathers namespaces, control files, child directories and missing optional bindings, which locate
 * directories through a shared identity record.
 */
using System;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// Equality covers all three values, so matching paths with a different volume or file id compare
/// unequal.
/// </summary>
internal sealed record InventoryControlDirectoryIdentity(string Path, string Volume, string FileId);
internal sealed record InventoryControlBinding(
    string Path,
    string Role,
    SourceScope[] Scopes,
    bool Required,
    long Maximum);
internal sealed record InventoryControlNamespace(
    InventoryControlDirectoryIdentity Directory,
    string[] Entries);
internal sealed record InventoryControlFile(
    InventoryDataFile File,
    string Role,
    SourceScope[] Scopes,
    string SemanticVerification,
    string RemovalAuthorization);
internal sealed record InventoryControlChildDirectory(
    InventoryControlDirectoryIdentity Directory,
    string Status);
/// <summary>
/// Generated equality compares the array members by reference, so observations holding equal
/// contents in separate arrays are unequal.
/// </summary>
internal sealed record UninstallControlInventoryObservation(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string CatalogSha256,
    InventoryControlNamespace[] Namespaces,
    InventoryControlFile[] Files,
    InventoryControlChildDirectory[] ChildDirectories,
    InventoryControlBinding[] MissingOptional,
    string[] DeferredOptionalRoots,
    string[] DeferredPackagePaths,
    string Status,
    string RemovalAuthorization);
