/*
 * Imports a CSV business event log under a versioned mapping. It checks the mapping, decodes the
 * bytes as strict UTF-8, splits them into rows with a quoted-field CSV reader, and matches the
 * header against the mapping's columns. Each data row then becomes either a BusinessEvent or a
 * RejectedRow with a reason code. Whole-file problems (size, encoding, syntax, limits) throw
 * ImportException, while a bad row only rejects that row. Read yields rows lazily to Parse, which
 * passes each to Normalize together with the shared set of seen event ids and the two output
 * lists. MappingHash and Transformation label the result, and ValidReferences and ReferencesMatch
 * recheck stored events against the same rules.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralbevia.BusinessLog;

public static partial class CsvImport
{
    /// <summary>
    /// MaxBytes limits the raw input, MaxRows counts data rows only (the header is excluded), and
    /// MaxFieldChars limits one field after quote unescaping.
    /// </summary>
    public const int MaxBytes = 1_048_576, MaxRows = 5000, MaxFieldChars = 4096;
    /// <summary>
    /// The second argument makes invalid byte sequences throw DecoderFallbackException instead of
    /// becoming replacement characters, which Parse turns into encoding_invalid.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Identifiers start with a letter or digit and are 1 to 128 characters long; \z anchors at the
    /// true end, so a trailing newline cannot slip through.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N}._:/-]{0,127}\z", RegexOptions.CultureInvariant)] private static partial Regex Identifier();
    /// <summary>
    /// Tokens that start with a lowercase ASCII letter, followed by lowercase letters, digits,
    /// underscore, dot or hyphen; used for object types, qualifiers and activity targets.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_.-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex Vocabulary();
    /// <summary>
    /// Requires seconds, allows a 1 to 7 digit fraction, and requires an explicit offset (Z or
    /// ±hh:mm), so a local time without an offset is rejected.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant)] private static partial Regex Timestamp();
    public static bool IsIdentifier(string value) => value is not null && Identifier().IsMatch(value);
    public static bool TryTimestamp(string value, out DateTimeOffset time)
    {
        time = default;
        // The regex enforces the exact shape before parsing, and "-00:00" is refused even though
        // it parses. Example: "2024-01-02T03:04:05.5+01:00" passes the regex, matches the second
        // format, and gives an offset of +01:00.
        return value is not null && Timestamp().IsMatch(value) && !value.EndsWith("-00:00", StringComparison.Ordinal) && DateTimeOffset.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"], CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }
    /// <summary>
    /// Throws mapping_invalid on any breach and returns normally only when every rule below holds.
    /// Parse and MappingHash both call it first, so neither runs on an invalid mapping.
    /// </summary>
    public static void ValidateMapping(CsvMapping mapping)
    {
        // Only a null InputFormat (CSV) or "json-array" is accepted, together with one of the four
        // known versions.
        if (mapping is null || mapping.InputFormat is not (null or "json-array") || mapping.Version is not ("1.0.0" or "2.0.0" or "3.0.0" or "4.0.0")) throw new ImportException("mapping_invalid");
        CsvObjectColumn[] related = mapping.RelatedColumns ?? [];
        // Related columns must be absent in 1.0.0, number 1 to 7 in 2.0.0 and 3.0.0, and be
        // present with at most 7 entries in 4.0.0, where an empty list is allowed. Null entries
        // are rejected here, before the next lines read c.Column.
        if ((mapping.Version == "1.0.0" && mapping.RelatedColumns is not null) || ((mapping.Version is "2.0.0" or "3.0.0") && related.Length is < 1 or > 7) ||
            (mapping.Version == "4.0.0" && (mapping.RelatedColumns is null || related.Length > 7)) ||
            related.Any(c => c is null || string.IsNullOrEmpty(c.ObjectType) || !Vocabulary().IsMatch(c.ObjectType))) throw new ImportException("mapping_invalid");
        CsvRelationshipColumn[] relationships = mapping.RelationshipColumns ?? [];
        // Relationship and value columns may point only at the primary object column or a related
        // column.
        HashSet<string> objectColumns = related.Select(c => c.Column).Append(mapping.ObjectIdColumn).ToHashSet(StringComparer.Ordinal);
        // Relationships are forbidden in 1.0.0 and 2.0.0, required in 3.0.0, and optional in
        // 4.0.0. There are at most 16, and no self-edge by column. The marker text must be
        // non-blank and at most 128 characters.
        if ((mapping.Version is "1.0.0" or "2.0.0" && mapping.RelationshipColumns is not null) || (mapping.Version == "3.0.0" && relationships.Length == 0) ||
            relationships.Length > 16 || relationships.Any(r => r is null || !objectColumns.Contains(r.FromColumn) || !objectColumns.Contains(r.ToColumn) || r.FromColumn == r.ToColumn ||
                string.IsNullOrEmpty(r.Qualifier) || !Vocabulary().IsMatch(r.Qualifier) || string.IsNullOrWhiteSpace(r.PresentValue) || r.PresentValue.Length > 128)) throw new ImportException("mapping_invalid");
        CsvValueColumn[] values = mapping.ValueColumns ?? [];
        // Value columns exist only in 4.0.0, where there must be 1 to 16 of them. Each (owner
        // column, name) pair may appear once, so two values with the same name are allowed only on
        // different objects.
        if (mapping.Version != "4.0.0" && mapping.ValueColumns is not null || mapping.Version == "4.0.0" && (values.Length is < 1 or > 16 || values.Any(v => v is null || !objectColumns.Contains(v.ObjectColumn) || !BusinessValues.IsName(v.Name) || !BusinessValues.IsType(v.DataType)) || values.Select(v => (v.ObjectColumn, v.Name)).Distinct().Count() != values.Length)) throw new ImportException("mapping_invalid");
        string[] names = Columns(mapping);
        // Every column name across all sections must be non-blank, at most 64 characters, and
        // unique by ordinal comparison. The activity table must map 1 to 256 source labels to
        // vocabulary tokens.
        if (mapping.Version is "1.0.0" or "2.0.0" or "3.0.0" or "4.0.0" && mapping.Encoding == "utf-8" && mapping.TimeMode == "explicit-offset" && !names.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > 64) && names.Distinct(StringComparer.Ordinal).Count() == names.Length && !string.IsNullOrEmpty(mapping.ObjectType) && Vocabulary().IsMatch(mapping.ObjectType) && mapping.Activities is { Count: >= 1 and <= 256 } &&
            !mapping.Activities.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 128 || string.IsNullOrEmpty(p.Value) || !Vocabulary().IsMatch(p.Value))) return;
        throw new ImportException("mapping_invalid");
    }
    /// <summary>
    /// Only CSV mappings are allowed here; ParseConfigured sends json-array mappings elsewhere.
    /// </summary>
    public static CsvImportResult Parse(ReadOnlySpan<byte> bytes, CsvMapping mapping)
    {
        ValidateMapping(mapping);
        if (mapping.InputFormat is not null) throw new ImportException("input_format_invalid");
        // Empty input counts as a size error, not as a missing header.
        if (bytes.Length is > MaxBytes or 0) throw new ImportException("file_size");
        // The file hash covers the raw bytes, including any byte order mark, so it identifies the
        // exact upload.
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes)); string text;
        try { text = StrictUtf8.GetString(bytes); } catch (DecoderFallbackException) { throw new ImportException("encoding_invalid"); }
        // A leading BOM is dropped after hashing, so it does not become part of the first header
        // name or of the first row's hash.
        if (text.StartsWith('\uFEFF')) text = text[1..]; if (text.Contains('\0')) throw new ImportException("encoding_invalid");
        // Read is lazy: syntax, field and column limit errors surface from MoveNext, possibly
        // after earlier rows were already normalized.
        var rows = Read(text).GetEnumerator();
        if (!rows.MoveNext()) throw new ImportException("header_missing");
        string[] header = rows.Current.Fields;
        string[] required = Columns(mapping);
        // The header must hold exactly the required names with no duplicates, in any order. Column
        // positions are later looked up by name, not by position.
        if (header.Length != required.Length || header.Distinct(StringComparer.Ordinal).Count() != required.Length || required.Any(c => !header.Contains(c, StringComparer.Ordinal))) throw new ImportException("header_mismatch");
        int eventColumn = Array.IndexOf(header, mapping.EventIdColumn), objectColumn = Array.IndexOf(header, mapping.ObjectIdColumn), activity = Array.IndexOf(header, mapping.ActivityColumn), timestamp = Array.IndexOf(header, mapping.TimestampColumn);
        List<BusinessEvent> events = []; List<RejectedRow> rejected = []; HashSet<string> seen = new(StringComparer.Ordinal);
        int count = 0;
        while (rows.MoveNext())
        {
            // Going past the limit aborts the whole import rather than rejecting the extra row.
            // The 5001st data row throws row_limit.
            if (++count > MaxRows) throw new ImportException("row_limit");
            Row row = rows.Current; Normalize(row.Fields, header, mapping, row.Line, row.Hash, seen, events, rejected);
        }
        var result = new CsvImportResult(hash, mapping.Version, MappingHash(mapping), Transformation(mapping), events, rejected);
        // For every version except 1.0.0, the result is serialized with snake_case names just to
        // measure its size, and an oversize result throws result_size.
        if (mapping.Version != "1.0.0" && JsonSerializer.SerializeToUtf8Bytes(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }).Length > 8_380_416) throw new ImportException("result_size");
        return result;
    }
    /// <summary>
    /// Line is the 1-based physical line where the row starts. Hash is the SHA-256 of the row's raw
    /// text without its line terminator.
    /// </summary>
    private sealed record Row(string[] Fields, int Line, string Hash);
    /// <summary>
    /// A single-pass state machine. quoted means inside quotes; closed means a closing quote was
    /// just seen and only a comma or line end may follow; fieldStart means no character of the
    /// current field has been read yet.
    /// </summary>
    private static IEnumerable<Row> Read(string text)
    {
        List<string> fields = []; StringBuilder field = new();
        int start = 0, line = 1, startLine = 1;
        // start is the text offset of the current row, which is needed for the row hash. startLine
        // records the line where it began, because quoted newlines advance line mid-row.
        bool quoted = false, closed = false, fieldStart = true;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is an escaped literal quote. Example: "a
                    // ""b""" yields a "b". Newlines inside quotes stay in the field and advance
                    // only the line counter.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else { quoted = false; closed = true; }
                }
                else { field.Append(c); if (c == '\n') line++; }
            }
            else if (c == ',') EndField();
            else if (c is '\n' or '\r')
            {
                // The row is closed before the CR check, so the hash range ends at the terminator.
                // A bare CR throws csv_syntax, while CRLF is consumed as one terminator.
                Row row = EndRow(i);
                if (c == '\r')
                {
                    if (i + 1 >= text.Length || text[i + 1] != '\n') throw new ImportException("csv_syntax");
                    i++;
                }
                line++; start = i + 1; startLine = line;
                yield return row;
            }
            else if (closed) throw new ImportException("csv_syntax");
            else if (c == '"')
            {
                // A quote after other characters in an unquoted field, such as ab"c, is a syntax
                // error rather than a literal.
                if (!fieldStart) throw new ImportException("csv_syntax");
                quoted = true; fieldStart = false;
            }
            else { field.Append(c); fieldStart = false; }
            // Checked after every character, so an oversized field fails as soon as it passes the
            // limit; escaped quotes count as one character.
            if (field.Length > MaxFieldChars) throw new ImportException("field_limit");
        }
        // Input that ends inside an open quote is rejected.
        if (quoted) throw new ImportException("csv_syntax");
        // A final row without a terminator is still emitted. When the text ends with a newline,
        // start equals the length and no empty trailing row appears. A blank line in the middle
        // still yields a row with one empty field.
        if (start < text.Length) yield return EndRow(text.Length);

        // Resets the per-field flags. A row with more than 64 fields throws column_limit for the
        // whole file.
        void EndField()
        {
            fields.Add(field.ToString()); field.Clear(); fieldStart = true; closed = false;
            if (fields.Count > 64) throw new ImportException("column_limit");
        }
        Row EndRow(int end)
        {
            EndField();
            // The hash is taken over text[start..end] re-encoded as UTF-8, which excludes the line
            // terminator. Fields are copied before the list is cleared for reuse.
            var row = new Row([.. fields], startLine, Convert.ToHexStringLower(SHA256.HashData(StrictUtf8.GetBytes(text[start..end]))));
            fields.Clear();
            return row;
        }
    }
    /// <summary>
    /// Appends exactly one entry, to either events or rejected. Checks run in order and the first
    /// failure sets reason. The later sections run only while reason is still null, so a short row
    /// never indexes past its fields.
    /// </summary>
    internal static void Normalize(string[] fields, string[] header, CsvMapping mapping, int line, string rowHash, HashSet<string> seen, List<BusinessEvent> events, List<RejectedRow> rejected)
    {
        int eventColumn = Array.IndexOf(header, mapping.EventIdColumn), objectColumn = Array.IndexOf(header, mapping.ObjectIdColumn), activity = Array.IndexOf(header, mapping.ActivityColumn), timestamp = Array.IndexOf(header, mapping.TimestampColumn);
        string reason = null;
        DateTimeOffset time = default;
        string type = null;
        // The activity lookup uses the Activities dictionary's own comparer. The matched value
        // becomes the event type.
        if (fields.Length != header.Length) reason = "column_count";
        else if (!Identifier().IsMatch(fields[eventColumn])) reason = "event_id_invalid";
        else if (!Identifier().IsMatch(fields[objectColumn])) reason = "object_id_invalid";
        else if (!mapping.Activities.TryGetValue(fields[activity], out type)) reason = "activity_unmapped";
        else if (!Timestamp().IsMatch(fields[timestamp]) || fields[timestamp].EndsWith("-00:00", StringComparison.Ordinal) ||
            !DateTimeOffset.TryParseExact(fields[timestamp], ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"], CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            reason = "timestamp_invalid";
        BusinessObjectReference[] related = null;
        if (reason is null && mapping.RelatedColumns is not null)
        {
            // identities starts with the primary object, so a related object equal to it, or two
            // related columns with the same type and id, is rejected. Columns are visited in
            // ordinal name order, so results do not depend on mapping order.
            var references = new List<BusinessObjectReference>(); var identities = new HashSet<(string, string)> { (mapping.ObjectType, fields[objectColumn]) };
            foreach (var column in mapping.RelatedColumns.OrderBy(c => c.Column, StringComparer.Ordinal))
            {
                string value = fields[Array.IndexOf(header, column.Column)];
                // A blank optional column is skipped. A blank required column fails IsIdentifier
                // and reports object_id_invalid.
                if (value.Length == 0 && !column.Required) continue;
                if (!IsIdentifier(value)) { reason = "object_id_invalid"; break; }
                // Once a section breaks with a reason, its partial array is ignored because the
                // row ends up rejected.
                if (!identities.Add((column.ObjectType, value))) { reason = "object_reference_duplicate"; break; }
                references.Add(new(column.Column, column.ObjectType, value));
            }
            related = [.. references];
        }
        BusinessObjectRelationship[] relationships = null;
        if (reason is null && mapping.RelationshipColumns is not null)
        {
            // Maps column names to resolved objects: the primary under ObjectIdColumn, plus each
            // related column that was filled in this row.
            var references = new Dictionary<string, BusinessObjectReference>(StringComparer.Ordinal)
            {
                [mapping.ObjectIdColumn] = new(mapping.ObjectIdColumn, mapping.ObjectType, fields[objectColumn])
            };
            foreach (var reference in related ?? [])
                references[reference.SourceColumn] = reference;
            var values = new List<BusinessObjectRelationship>();
            var edges = new HashSet<(string, string, string, string, string)>();
            foreach (var column in mapping.RelationshipColumns.OrderBy(c => c.Column, StringComparer.Ordinal))
            {
                string value = fields[Array.IndexOf(header, column.Column)];
                // A blank marker means no edge. Any other text must equal PresentValue exactly, by
                // ordinal comparison.
                if (value.Length == 0) continue;
                if (value != column.PresentValue) { reason = "relationship_marker_invalid"; break; }
                // An endpoint whose optional related column was blank is missing from references,
                // which rejects the row.
                if (!references.TryGetValue(column.FromColumn, out var from) || !references.TryGetValue(column.ToColumn, out var to))
                { reason = "relationship_endpoint_missing"; break; }
                // Edges are deduplicated by resolved objects and qualifier, so two marker columns
                // that yield the same edge reject the row.
                if (!edges.Add((from.ObjectType, from.ObjectId, to.ObjectType, to.ObjectId, column.Qualifier)))
                { reason = "relationship_duplicate"; break; }
                values.Add(new(column.Column, from.ObjectType, from.ObjectId, to.ObjectType, to.ObjectId, column.Qualifier));
            }
            relationships = [.. values];
        }
        BusinessObjectValue[] objectValues = null;
        if (reason is null && mapping.ValueColumns is not null)
        {
            // Values resolve their owner the same way edges resolve endpoints.
            var references = new Dictionary<string, BusinessObjectReference>(StringComparer.Ordinal) { [mapping.ObjectIdColumn] = new(mapping.ObjectIdColumn, mapping.ObjectType, fields[objectColumn]) };
            foreach (var reference in related ?? [])
                references[reference.SourceColumn] = reference;
            var values = new List<BusinessObjectValue>();
            foreach (var column in mapping.ValueColumns.OrderBy(c => c.Column, StringComparer.Ordinal))
            {
                string raw = fields[Array.IndexOf(header, column.Column)];
                if (raw.Length == 0 && !column.Required) continue;
                // The value is normalized before its owner is checked. An invalid value in a row
                // whose owner is also missing reports object_value_invalid.
                if (!BusinessValues.TryNormalize(raw, column.DataType, out string normalized)) { reason = "object_value_invalid"; break; }
                if (!references.TryGetValue(column.ObjectColumn, out var owner)) { reason = "object_value_endpoint_missing"; break; }
                values.Add(new(column.Column, owner.ObjectType, owner.ObjectId, column.Name, column.DataType, normalized, raw));
            }
            objectValues = [.. values];
        }
        // Runs last, so only accepted rows claim an event id. Example: if row 2 uses E1 but is
        // rejected for its timestamp, row 3 with E1 can still be accepted.
        if (reason is null && !seen.Add(fields[eventColumn])) reason = "duplicate_event_id";
        if (reason is not null) { rejected.Add(new(line, reason, rowHash)); return; }
        // Stores the UTC instant, the original timestamp text, and the offset in minutes. For
        // example, +05:30 gives 330 and -08:00 gives -480.
        events.Add(new(fields[eventColumn], mapping.ObjectType, fields[objectColumn], type, time.ToUniversalTime(), fields[timestamp], (int)time.Offset.TotalMinutes, line, rowHash, related, relationships, objectValues));
    }
    /// <summary>
    /// Builds a canonical form of the mapping, so reordering activities or columns does not change
    /// the hash. The result is the SHA-256 in lowercase hex.
    /// </summary>
    public static string MappingHash(CsvMapping mapping)
    {
        ValidateMapping(mapping);
        // SortedDictionary with ordinal order fixes the top-level key order, and the activities
        // are re-sorted the same way.
        var value = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["version"] = mapping.Version, ["encoding"] = mapping.Encoding, ["time_mode"] = mapping.TimeMode,
            ["event_id_column"] = mapping.EventIdColumn, ["object_id_column"] = mapping.ObjectIdColumn, ["activity_column"] = mapping.ActivityColumn,
            ["timestamp_column"] = mapping.TimestampColumn, ["object_type"] = mapping.ObjectType, ["activities"] = mapping.Activities.ToImmutableSortedDictionary(StringComparer.Ordinal) };
        if (mapping.InputFormat is not null) value["input_format"] = mapping.InputFormat;
        // Optional sections are added only when present, so a null section and a present section
        // give different hashes. Each list is sorted by column name.
        if (mapping.RelatedColumns is not null) value["related_columns"] = mapping.RelatedColumns.OrderBy(c => c.Column, StringComparer.Ordinal).Select(c => new { c.Column, c.ObjectType, c.Required }).ToArray();
        if (mapping.RelationshipColumns is not null) value["relationship_columns"] = mapping.RelationshipColumns.OrderBy(c => c.Column, StringComparer.Ordinal).Select(c => new { c.Column, c.FromColumn, c.ToColumn, c.Qualifier, c.PresentValue }).ToArray();
        if (mapping.ValueColumns is not null) value["value_columns"] = mapping.ValueColumns.OrderBy(c => c.Column, StringComparer.Ordinal).Select(c => new { c.Column, c.ObjectColumn, c.Name, c.DataType, c.Required }).ToArray();
        return Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    }
    /// <summary>
    /// Example: json-array with "3.0.0" gives "ralbevia.json.v3". Any version other than 1.0.0 to
    /// 3.0.0 falls to "v4".
    /// </summary>
    public static string Transformation(CsvMapping mapping) => (mapping.InputFormat == "json-array" ? "ralbevia.json." : "ralbevia.csv.") + (mapping.Version == "1.0.0" ? "v1" : mapping.Version == "2.0.0" ? "v2" : mapping.Version == "3.0.0" ? "v3" : "v4");
    /// <summary>
    /// Maps a transformation label to which optional event sections must be present or absent. In
    /// v4, relationships are left open because they are optional there. Unknown labels never match.
    /// </summary>
    public static bool TransformationMatches(string version, BusinessEvent entry) => version switch
    {
        "ralbevia.csv.v1" or "ralbevia.json.v1" => entry.RelatedObjects is null && entry.ObjectRelationships is null && entry.ObjectValues is null,
        "ralbevia.csv.v2" or "ralbevia.json.v2" => entry.RelatedObjects is not null && entry.ObjectRelationships is null && entry.ObjectValues is null,
        "ralbevia.csv.v3" or "ralbevia.json.v3" => entry.RelatedObjects is not null && entry.ObjectRelationships is not null && entry.ObjectValues is null,
        "ralbevia.csv.v4" or "ralbevia.json.v4" => entry.RelatedObjects is not null && entry.ObjectValues is not null,
        _ => false,
    };
    /// <summary>
    /// Returns the four fixed columns, then the related, relationship and value columns in mapping
    /// order; ValidateMapping and the header check both depend on this list.
    /// </summary>
    internal static string[] Columns(CsvMapping mapping)
    {
        var columns = new List<string> { mapping.EventIdColumn, mapping.ObjectIdColumn, mapping.ActivityColumn, mapping.TimestampColumn };
        columns.AddRange((mapping.RelatedColumns ?? []).Select(c => c.Column));
        columns.AddRange((mapping.RelationshipColumns ?? []).Select(c => c.Column));
        columns.AddRange((mapping.ValueColumns ?? []).Select(c => c.Column));
        return [.. columns];
    }
    /// <summary>
    /// Chooses the parser from the mapping's input format. Parse itself rejects a mapping that has
    /// a non-null input format.
    /// </summary>
    public static CsvImportResult ParseConfigured(ReadOnlySpan<byte> bytes, CsvMapping mapping) =>
        mapping.InputFormat == "json-array" ? JsonImport.Parse(bytes, mapping) : Parse(bytes, mapping);

    /// <summary>
    /// Checks a stored event's internal consistency without a mapping: limits, formats, unique
    /// source columns, and distinct objects that include the primary.
    /// </summary>
    public static bool ValidReferences(BusinessEvent entry)
    {
        if (!ValidRelationships(entry) || !BusinessValues.Valid(entry)) return false;
        if (entry.RelatedObjects is null) return true;
        // The distinct count must equal the number of related objects plus one, so no related
        // object may repeat another or equal the primary object.
        return entry.RelatedObjects.Length <= 7 && !entry.RelatedObjects.Any(static r => r is null || string.IsNullOrWhiteSpace(r.SourceColumn) ||
            r.SourceColumn.Length > 64 || string.IsNullOrEmpty(r.ObjectType) || !Vocabulary().IsMatch(r.ObjectType) || !IsIdentifier(r.ObjectId)) &&
            entry.RelatedObjects.Select(r => r.SourceColumn).Distinct(StringComparer.Ordinal).Count() == entry.RelatedObjects.Length &&
            entry.RelatedObjects.Select(r => (r.ObjectType, r.ObjectId)).Append((entry.ObjectType, entry.ObjectId)).Distinct().Count() == entry.RelatedObjects.Length + 1;
    }
    /// <summary>
    /// Checks that an event could have come from this mapping, by comparing its references, edges
    /// and values with the declared columns.
    /// </summary>
    public static bool ReferencesMatch(BusinessEvent entry, CsvMapping mapping)
    {
        if (!ValidReferences(entry) || !TransformationMatches(Transformation(mapping), entry)) return false;
        if (mapping.Version == "1.0.0") return entry.RelatedObjects is null;
        if (entry.RelatedObjects is null || mapping.RelatedColumns is null) return false;
        if (!entry.RelatedObjects.All(r => mapping.RelatedColumns.Any(c => c.Column == r.SourceColumn && c.ObjectType == r.ObjectType))) return false;
        // Needed before building refs below. A related entry that reused ObjectIdColumn would
        // duplicate a key and make ToDictionary throw.
        if (entry.RelatedObjects.Any(r => r.SourceColumn == mapping.ObjectIdColumn)) return false;
        if (entry.ObjectRelationships is not null)
        {
            if (mapping.RelationshipColumns is null) return false;
            var refs = entry.RelatedObjects.Append(new(mapping.ObjectIdColumn, entry.ObjectType, entry.ObjectId)).ToDictionary(r => r.SourceColumn, StringComparer.Ordinal);
            // Each edge must match some declared column by source column and qualifier, and that
            // column's endpoints must resolve to the edge's exact objects. The marker text is not
            // rechecked because events do not keep it.
            foreach (var edge in entry.ObjectRelationships)
                if (!mapping.RelationshipColumns.Any(c => c.Column == edge.SourceColumn && c.Qualifier == edge.Qualifier && refs.TryGetValue(c.FromColumn, out var from) && refs.TryGetValue(c.ToColumn, out var to) &&
                    from.ObjectType == edge.FromObjectType && from.ObjectId == edge.FromObjectId && to.ObjectType == edge.ToObjectType && to.ObjectId == edge.ToObjectId))
                    return false;
        }
        // Also requires that every required related column appears on the event.
        return BusinessValues.Matches(entry, mapping) && entry.RelatedObjects.All(r => mapping.RelatedColumns.Any(c => c.Column == r.SourceColumn && c.ObjectType == r.ObjectType)) && mapping.RelatedColumns.Where(c => c.Required).All(c => entry.RelatedObjects.Any(r => r.SourceColumn == c.Column));
    }
    /// <summary>
    /// Edges must join objects that the event itself carries and must not loop back to the same
    /// object. Source columns must be unique, and no two edges may share the same endpoints and
    /// qualifier.
    /// </summary>
    private static bool ValidRelationships(BusinessEvent entry)
    {
        if (entry.ObjectRelationships is null) return true;
        var edges = entry.ObjectRelationships;
        if (edges.Length > 16 || entry.RelatedObjects is null || entry.RelatedObjects.Any(r => r is null)) return false;
        // Contains the related objects plus the primary object, which together are the only valid
        // endpoints.
        var refs = entry.RelatedObjects.Select(r => (r.ObjectType, r.ObjectId)).Append((entry.ObjectType, entry.ObjectId)).ToHashSet();
        return edges.All(r => r is not null && !string.IsNullOrWhiteSpace(r.SourceColumn) && r.SourceColumn.Length <= 64 && !string.IsNullOrEmpty(r.Qualifier) &&
            Vocabulary().IsMatch(r.Qualifier) && refs.Contains((r.FromObjectType, r.FromObjectId)) && refs.Contains((r.ToObjectType, r.ToObjectId)) &&
            (r.FromObjectType != r.ToObjectType || r.FromObjectId != r.ToObjectId)) &&
            edges.Select(r => r.SourceColumn).Distinct(StringComparer.Ordinal).Count() == edges.Length &&
            edges.Select(r => (r.FromObjectType, r.FromObjectId, r.ToObjectType, r.ToObjectId, r.Qualifier)).Distinct().Count() == edges.Length;
    }
}
