/*
 * Turns a UTF-8 JSON array of flat objects into business events, reusing the CSV import's limits,
 * column list and row normalisation. The whole file is hashed, decoded and parsed. Each element is
 * then mapped to a string array in column order and passed to CsvImport.Normalize, which fills the
 * shared key set and the accepted and rejected lists. Problems within a single record reject only
 * that row, while bad encoding, bad syntax, unknown or duplicate properties, and oversized fields
 * or results abort the whole import with an ImportException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralbevia.BusinessLog;

// JSON array adapter. Each element of the top-level JSON array carries the
// same column names as the CSV import: strings are extracted literally,
// non-strings are rejected, and the resulting column sequence is normalised
// exactly like a CSV row.
public static class JsonImport
{
    /// <summary>
    /// Throws DecoderFallbackException on invalid UTF-8, which is mapped to encoding_invalid below.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    public static CsvImportResult Parse(ReadOnlySpan<byte> bytes, CsvMapping mapping)
    {
        CsvImport.ValidateMapping(mapping);
        if (mapping.InputFormat != "json-array") throw new ImportException("input_format_invalid");
        if (bytes.Length > CsvImport.MaxBytes || bytes.Length == 0) throw new ImportException("file_size");
        // The file hash covers the raw bytes, including any byte-order mark, before any decoding.
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        string text;
        try { text = Utf8.GetString(bytes); } catch (DecoderFallbackException) { throw new ImportException("encoding_invalid"); }
        if (text.StartsWith('\uFEFF')) text = text[1..];
        try
        {
            // A structure deeper than 4 levels raises JsonException, which is reported as
            // json_syntax.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 });
            if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new ImportException("json_root");
            if (doc.RootElement.GetArrayLength() > CsvImport.MaxRows) throw new ImportException("row_limit");
            var columns = CsvImport.Columns(mapping);
            // These are the columns that may be absent from a record: non-required related and
            // value columns, plus every relationship column.
            var optional = (mapping.RelatedColumns ?? System.Array.Empty<CsvObjectColumn>()).Where(c => !c.Required).Select(c => c.Column)
                .Concat((mapping.RelationshipColumns ?? System.Array.Empty<CsvRelationshipColumn>()).Select(c => c.Column))
                .Concat((mapping.ValueColumns ?? System.Array.Empty<CsvValueColumn>()).Where(c => !c.Required).Select(c => c.Column))
                .ToHashSet(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var accepted = new List<BusinessEvent>();
            var rejected = new List<RejectedRow>();
            int line = 0;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                line++;
                // Each row hash is taken over the element's raw JSON text, not over the normalised
                // values.
                var rowHash = Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(element.GetRawText())));
                if (element.ValueKind != JsonValueKind.Object) { rejected.Add(new RejectedRow(line, "json_record_invalid", rowHash)); continue; }
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                bool nonString = false;
                foreach (var property in element.EnumerateObject())
                {
                    // Duplicate or unknown property names abort the entire import instead of
                    // rejecting just the row.
                    if (!seen.Add(property.Name)) throw new ImportException("json_duplicate_property");
                    if (!columns.Contains(property.Name, StringComparer.Ordinal)) throw new ImportException("json_fields");
                    // Keeps scanning after a non-string value, so a later duplicate or unknown
                    // name still throws.
                    if (property.Value.ValueKind != JsonValueKind.String) { nonString = true; continue; }
                    var value = property.Value.GetString()!;
                    if (value.Length > CsvImport.MaxFieldChars) throw new ImportException("field_limit");
                    values.Add(property.Name, value);
                }
                if (nonString || columns.Any(c => !values.ContainsKey(c) && !optional.Contains(c)))
                    rejected.Add(new RejectedRow(line, "json_record_invalid", rowHash));
                else CsvImport.Normalize(columns.Select(c => values.GetValueOrDefault(c, "")).ToArray(), columns, mapping, line, rowHash, keys, accepted, rejected);
            }
            var result = new CsvImportResult(hash, mapping.Version, CsvImport.MappingHash(mapping), CsvImport.Transformation(mapping), accepted, rejected);
            // Enforces the size cap on the snake_case JSON form of the result.
            if (JsonSerializer.SerializeToUtf8Bytes(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }).Length > 8_380_416) throw new ImportException("result_size");
            return result;
        }
        catch (JsonException) { throw new ImportException("json_syntax"); }
        catch (InvalidOperationException) { throw new ImportException("json_syntax"); }
    }
}
