/*
 * Declares the data shape of an installation setup request: one target package and set attempt
 * journal for the whole installation, plus per-profile members carrying their own file paths,
 * hashes, attempt journal and stage path.
 */
using System;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>
/// Per-profile part of a request; these records hold their paths and hashes as plain strings and
/// check none of them.
/// </summary>
public sealed record InstallationSetupMember(string ProfilePath,string StatePath,string ConfigurationPath,string ReleasePublicKeyPath,
    string ManifestPath,string ManifestSha256,string SignaturePath,string ReceiptSha256,string AttemptJournal,string StagePath);

/// <summary>
/// Members is an array, so record equality compares it by reference, not by its contents.
/// </summary>
public sealed record InstallationSetupRequest(string Protocol,Guid AttemptId,string VersionsRoot,string OwnerSid,string PublisherCertificateSha256,
    string TargetPackagePath,string TargetPackageSha256,string SetAttemptJournal,InstallationSetupMember[] Members);
