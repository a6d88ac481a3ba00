/*
 * Immutable records that nest into one uninstall inventory result: the top-level record holds
 * current packages and other-version trees, each with its own directories, files, status and
 * removal authorization strings.
 */
using CylaVan.Windows;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace CylaVan.Installer {
    /// <summary>
    /// Pairs a directory identity with its owner SID and a security descriptor digest, all kept as
    /// strings.
    /// </summary>
    sealed record InventoryPackageDirectory(InventoryControlDirectoryIdentity Directory, string OwnerSid, string SecurityDescriptorSha256);

    sealed record InventoryPackageSignature(string Path, string FileSha256, string PublisherSha256, string Status);

    /// <summary>
    /// Status and RemovalAuthorization are free strings, so no set of values is enforced here.
    /// </summary>
    sealed record InventoryPackageObservation(string PackageSha256, string Directory, InventoryPackageProfile[] Profiles, InventoryDataFile[] Archives, InventoryPackageDirectory[] ArchiveDirectories, InventoryPackageDirectory[] Directories, InventoryDataFile[] Files, InventoryPackageSignature[] Signatures, string Status, string RemovalAuthorization);

    sealed record InventoryOtherVersionTree(string Root, InventoryPackageDirectory[] Directories, InventoryDataFile[] Files, VersionTreeDirectory[] Namespaces, string Status, string RemovalAuthorization);

    /// <summary>
    /// Record equality compares these array members by reference, so two inventories holding equal
    /// contents in separate arrays are not equal.
    /// </summary>
    sealed record UninstallPackageInventoryObservation(string Protocol, InventoryPackageObservation[] CurrentPackages, string[] OtherVersionDirectories, InventoryOtherVersionTree[] OtherVersionTrees, string Status, string RemovalAuthorization);
} // namespace CylaVan.Installer
