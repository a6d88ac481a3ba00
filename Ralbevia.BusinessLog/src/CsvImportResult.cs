/*
 * Immutable record pairing identifying strings for an import with its accepted events and rejected
 * rows.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralbevia.BusinessLog;

/// <summary>
/// Record equality compares Events and Rejected by reference, not element by element.
/// </summary>
public sealed record CsvImportResult(
    string FileSha256,
    string MappingVersion,
    string MappingSha256,
    string TransformationVersion,
    IReadOnlyList<BusinessEvent> Events,
    IReadOnlyList<RejectedRow> Rejected);
