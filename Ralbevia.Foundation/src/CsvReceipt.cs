/*
 * Defines the immutable result record for one CSV job, carrying the job identity, a durability
 * flag, accepted and duplicate counts, rejected rows, a failure code and an optional
 * source-location kind.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Ralbevia.BusinessLog;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

/// <summary>
/// Positional record with value equality. Rejected is compared as a reference, not element by
/// element. Every property is always written to JSON except SourceLocationKind, which is left out
/// when null.
/// </summary>
public sealed record CsvReceipt(
    Guid JobId, bool Durable, int Accepted, int Duplicates,
    IReadOnlyList<RejectedRow> Rejected, string FailureCode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SourceLocationKind = null);
