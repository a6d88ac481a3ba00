/*
 * Declares three records of rotation state: a journal with optional trailing fields, a value of
 * identifiers and hashes, and an observation pairing that value with a data file.
 */
using System.Security.Cryptography;
using Ralbevia.Foundation;
using CylaVan.Windows;

namespace CylaVan.Installer;

/// <summary>
/// Only the first four members are required; the rest default to null or false.
/// </summary>
internal sealed record RotationOriginJournal(
    string ProfilePath,
    CollectorProfile Original,
    Guid OperationId,
    DateTimeOffset ExecuteBefore,
    string? CsrPem = null,
    DeviceRotationPrepared? Prepared = null,
    System.Text.Json.Nodes.JsonObject? Receipt = null,
    bool CancellationRequested = false);

/// <summary>
/// Only the two trailing hashes may be null.
/// </summary>
internal sealed record RotationOriginValue(
    SourceScope Scope,
    Guid OperationId,
    string Outcome,
    string KeyName,
    string SpkiSha256,
    string SourceKeyId,
    string? CertificateSha256,
    string? CanonicalPlaintextSha256,
    string Status);

/// <summary>
/// All three members are required.
/// </summary>
internal sealed record RotationOriginObservation(
    RotationOriginValue Origin,
    InventoryDataFile File,
    string KeyObservation);
