/*
 * Holds one immutable set of values that are fixed at construction and compared field by field,
 * because a positional record gets value-based equality.
 */
using System;

namespace CylaVan.Installer;

public sealed record RecoveredControlTrustObservation(
    string Protocol,
    string RequestSha256,
    int VerifiedProfiles,
    bool Renewed,
    DateTimeOffset VerifiedAt,
    string SignatureClosure,
    string NativeGraphAdmission,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);
