/*
 * Checks and canonicalizes typed values imported from CSV, and checks an event's object values
 * against its referenced objects and a CSV mapping. TryNormalize turns raw text into one canonical
 * string per type. Valid re-normalizes each OriginalValue and requires the stored Value to equal
 * the result, so stored values must already be canonical. Matches runs Valid first and then
 * compares the values with the mapping's value columns, and JsonValue converts a stored value into
 * a JSON node.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralbevia.BusinessLog;

public static class BusinessValues
{
    /// <summary>
    /// Accepts 1 to 64 characters: a lowercase letter, then lowercase letters, digits, '_', '.' or
    /// '-'. \z, unlike $, rejects a trailing newline.
    /// </summary>
    public static bool IsName(string value) =>
        value is not null && Regex.IsMatch(value, @"\A[a-z][a-z0-9_.-]{0,63}\z", RegexOptions.CultureInvariant);

    public static bool IsType(string type) =>
        type is "string" or "integer" or "decimal_string" or "boolean" or "uuid" or "utc_datetime";

    public static bool TryNormalize(string input, string type, out string value)
    {
        value = "";
        // Null, empty, over-4096-character or NUL-containing input fails for every type, and value
        // stays "".
        if (input is null || input.Length is > 4096 or 0 || input.Contains('\0')) return false;
        switch (type)
        {
            case "string": value = input; return true;
            case "integer":
                // The regex rejects '+', whitespace and leading zeros such as "007". TryParse then
                // rejects anything outside long's range, such as 9223372036854775808.
                if (!Regex.IsMatch(input, @"\A-?(?:0|[1-9][0-9]*)\z", RegexOptions.CultureInvariant) || !long.TryParse(input, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
                value = v.ToString(System.Globalization.CultureInfo.InvariantCulture); return true;
            case "decimal_string":
                if (input.Length > 128 || !Regex.IsMatch(input, @"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?\z", RegexOptions.CultureInvariant)) return false;
                // Trailing zeros are trimmed only after a dot: "12.500" becomes "12.5", "3.000"
                // becomes "3." and then "3", while "100" is left unchanged.
                value = input.Contains('.') ? input.TrimEnd('0').TrimEnd('.') : input;
                // "-0.00" trims to "-0", which is mapped to "0" so zero has a single form.
                if (value == "-0") value = "0"; return true;
            case "boolean": if (input is not ("true" or "false")) return false; value = input; return true;
            // Only the hyphenated 36-character "D" form is accepted; ToString re-emits it in
            // lowercase.
            case "uuid": if (!Guid.TryParseExact(input, "D", out var u)) return false; value = u.ToString(); return true;
            case "utc_datetime": if (!CsvImport.TryTimestamp(input, out var t)) return false; value = t.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture); return true;
            default: return false;
        }
    }

    public static JsonNode? JsonValue(BusinessObjectValue value) => value.DataType switch
    {
        "integer" => System.Text.Json.Nodes.JsonValue.Create(long.Parse(value.Value, System.Globalization.CultureInfo.InvariantCulture)),
        "boolean" => System.Text.Json.Nodes.JsonValue.Create(value.Value == "true"),
        _ => System.Text.Json.Nodes.JsonValue.Create(value.Value),
    };

    public static bool Valid(BusinessEvent entry)
    {
        // An event without value data counts as valid.
        if (entry.ObjectValues is null) return true;
        if (entry.ObjectValues is not { Length: <= 16 } || entry.RelatedObjects?.Any(r => r is null) == true) return false;
        // Each value must target the event's own object or one of its related objects, matched by
        // (type, id).
        var objects = (entry.RelatedObjects ?? Array.Empty<BusinessObjectReference>()).Select(r => (r.ObjectType, r.ObjectId)).Append((entry.ObjectType, entry.ObjectId)).ToHashSet();
        return entry.ObjectValues.All(v => v is not null && !string.IsNullOrWhiteSpace(v.SourceColumn) && v.SourceColumn.Length <= 64 && objects.Contains((v.ObjectType, v.ObjectId)) && IsName(v.Name) && TryNormalize(v.OriginalValue, v.DataType, out var n) && n == v.Value)
            && entry.ObjectValues.Select(v=>v.SourceColumn).Distinct(StringComparer.Ordinal).Count()==entry.ObjectValues.Length
            && entry.ObjectValues.Select(v=>(v.ObjectType,v.ObjectId,v.Name)).Distinct().Count()==entry.ObjectValues.Length;
    }

    public static bool Matches(BusinessEvent entry, CsvMapping mapping)
    {
        if (!Valid(entry)) return false;
        // A mapping without value columns matches only events without values.
        if (mapping.ValueColumns is null) return entry.ObjectValues is null;
        if (entry.ObjectValues is null) return false;
        // The event's own object is keyed under the mapping's object-id column, so ObjectColumn
        // can resolve to it just like a related column.
        var refs = (entry.RelatedObjects ?? Array.Empty<BusinessObjectReference>()).Append(new(mapping.ObjectIdColumn, entry.ObjectType, entry.ObjectId)).ToDictionary(r => r.SourceColumn, StringComparer.Ordinal);
        return entry.ObjectValues.All(v => mapping.ValueColumns.Any(c => v.SourceColumn == c.Column && v.Name == c.Name && v.DataType == c.DataType && refs.TryGetValue(c.ObjectColumn, out var r) && v.ObjectType == r.ObjectType && v.ObjectId == r.ObjectId))
            && mapping.ValueColumns.Where(c => c.Required).All(c => entry.ObjectValues.Any(v => v.SourceColumn == c.Column && v.Name == c.Name && v.DataType == c.DataType && refs.TryGetValue(c.ObjectColumn, out var r) && v.ObjectType == r.ObjectType && v.ObjectId == r.ObjectId));
    }
}

/// <summary>
/// The code doubles as the exception message.
/// </summary>
public sealed class ImportException : Exception { public ImportException(string code):base(code){Code=code;} public string Code { get; } }

public sealed record CsvObjectColumn(string Column, string ObjectType, bool Required);
public sealed record CsvRelationshipColumn(string Column, string FromColumn, string ToColumn, string Qualifier, string PresentValue);
public sealed record BusinessObjectRelationship(string SourceColumn, string FromObjectType, string FromObjectId, string ToObjectType, string ToObjectId, string Qualifier);
public sealed record BusinessObjectReference(string SourceColumn, string ObjectType, string ObjectId);
