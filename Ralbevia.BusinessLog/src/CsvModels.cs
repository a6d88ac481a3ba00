/*
 * Immutable records that describe a CSV mapping, the business events read under it and the rows
 * rejected, with System.Text.Json attributes shaping their JSON form.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Ralbevia.BusinessLog;

/// <summary>
/// The four trailing parameters default to null and, through JsonIgnore WhenWritingNull, are left
/// out of written JSON when unset, so minimal mappings stay compact.
/// </summary>
public sealed record CsvMapping(string Version, string Encoding, string TimeMode, string EventIdColumn, string ObjectIdColumn, string ActivityColumn, string TimestampColumn, string ObjectType, ImmutableDictionary<string, string> Activities, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CsvObjectColumn[]? RelatedColumns = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InputFormat = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CsvRelationshipColumn[]? RelationshipColumns = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CsvValueColumn[]? ValueColumns = null);

/// <summary>
/// Keeps the timestamp text and an offset in minutes beside the DateTimeOffset; the three optional
/// arrays are likewise omitted from JSON when null.
/// </summary>
public sealed record BusinessEvent(string SourceRecordId, string ObjectType, string ObjectId, string Activity, DateTimeOffset OccurredAtUtc, string OriginalTimestamp, int OriginalOffsetMinutes, int SourceLine, string RowSha256, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BusinessObjectReference[]? RelatedObjects = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BusinessObjectRelationship[]? ObjectRelationships = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BusinessObjectValue[]? ObjectValues = null);

/// <summary>
/// Holds only a line number, a code and a hash, not the row's contents.
/// </summary>
public sealed record RejectedRow(int SourceLine, string Code, string RowSha256);
