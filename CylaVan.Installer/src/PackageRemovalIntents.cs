/*
 * Defines the internal removal-intent document, which ties an uninstall attempt to identity-phase
 * and inventory hashes, the selected files and the preserved other-version trees. It also defines
 * a public receipt that exposes only the document's hash, its counts and its fixed status fields.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

internal sealed record ManagedPackageRemovalIntents(string Protocol, UninstallCleanupAttemptBinding Binding,
    string IdentityPhaseSha256, string PackageInventorySha256, InventoryDataFile[] SelectedFiles,
    InventoryOtherVersionTree[] PreservedOtherVersionTrees, string Status, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);

public sealed record PackageRemovalIntentReceipt(string Protocol, string DocumentSha256, int SelectedFiles,
    int PreservedOtherVersionTrees, string Status, string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);
