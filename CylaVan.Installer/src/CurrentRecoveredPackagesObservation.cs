/*
 * Immutable record of counts and status strings describing recovered package files, tagged with a
 * protocol name and the request's SHA-256.
 */
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

public sealed record CurrentRecoveredPackagesObservation(string Protocol, string RequestSha256,
    int SelectedOriginalsAbsent, int PreservedOtherFiles, int HeldOriginalDirectories,
    bool Renewed, string Status, string NativeGraphAdmission, string RemovalAuthorization,
    string UninstallCompletion, string CaptureAuthorization);
