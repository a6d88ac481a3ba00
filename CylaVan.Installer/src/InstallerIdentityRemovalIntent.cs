/*
 * Immutable records describe which identity keys and certificates an uninstall cleanup intends to
 * remove, each tied to its member source scopes, plus a public receipt reporting hashes and counts
 * instead of entries.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

sealed record IdentityKeyIntent(
    NativeKeyIdentity Key,
    SourceScope[] Members,
    string Status);

sealed record IdentityCertificateIntent(
    NativeCertificateIdentity Certificate,
    SourceScope[] Members,
    string Status);

/// <summary>
/// Record equality compares these array fields by reference, so two intent sets with equal contents
/// but separate arrays are unequal.
/// </summary>
sealed record IdentityRemovalIntents(
    string Protocol,
    UninstallCleanupAttemptBinding Binding,
    string DataPhaseSha256,
    string MembershipPlanSha256,
    IdentityKeyIntent[] Keys,
    IdentityCertificateIntent[] Certificates,
    string[] PreservedKeys,
    string[] PreservedCertificates,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

/// <summary>
/// Only this receipt is public; the intent records default to internal, and counts replace their
/// arrays here.
/// </summary>
public sealed record IdentityRemovalIntentReceipt(
    string Protocol,
    string DocumentSha256,
    string DataPhaseSha256,
    int Keys,
    int Certificates,
    int PreservedKeys,
    int PreservedCertificates,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);
