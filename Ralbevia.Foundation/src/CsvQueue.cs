/*
 * Records for queued CSV imports: job status and file hash, a leased work item carrying Base64
 * data, and its completion.
 */
using Ralbevia.BusinessLog;

namespace Ralbevia.Foundation;

public sealed record CsvJob(Guid JobId, string Status, string FileSha256);

public sealed record CsvWork(
    Guid JobId,
    Guid LeaseId,
    DateTimeOffset LeaseUntil,
    CsvSourcePolicy Policy,
    string CsvBase64);

public sealed record CsvCompletion(CsvImportResult Result, string? FailureCode = null);
