/*
 * Exercises the business-log import from mapping to stored-event recheck, holding the shared
 * Mapping and Csv fixtures fixed so every expected code, hash and line number can be traced by
 * hand. CSV rows and JSON records are parsed under one mapping, and each rejected input is
 * reported with its source line and code instead of aborting the import. Whole-file faults such as
 * a wrong header, bad syntax, bad encoding or a mismatched input format throw ImportException
 * instead. Later tests check the mapping fingerprint, recheck stored events against their mapping,
 * and pin down how typed values normalize.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Ralbevia.BusinessLog;

namespace CylaVan.Tests.BusinessLog;

public sealed class BusinessLogTests
{
    /// <summary>
    /// The fixture maps Created and Paid only, has a customer related column and a placed_by
    /// relationship from order to customer, and a required decimal total; the tests below depend on
    /// exactly this shape.
    /// </summary>
    internal static CsvMapping Mapping(string? inputFormat = null) => new(
        "4.0.0", "utf-8", "explicit-offset", "id", "order", "step", "at", "order",
        ImmutableDictionary<string, string>.Empty.Add("Created", "order.created").Add("Paid", "order.paid"),
        [new CsvObjectColumn("customer", "customer", false)], inputFormat,
        [new CsvRelationshipColumn("placed_by", "order", "customer", "placed_by", "x")],
        [new CsvValueColumn("total", "order", "total", "decimal_string", true)]);

    internal const string Csv = "id,order,step,at,customer,placed_by,total\r\n"
        + "e1,o-1,Created,2026-03-01T10:00:00+01:00,c-7,x,19.500\r\n"
        + "e2,o-1,Unknown,2026-03-01T11:00:00Z,,,1\r\n"
        + "e1,o-2,Paid,2026-03-01T12:00:00Z,,,2\r\n"
        + "e3,o-2,Paid,2026-03-01T12:00:00Z,,x,2\r\n";

    [Fact]
    public void CsvImportMapsRowsAndAccountsForEveryRejectedRow()
    {
        var bytes = Encoding.UTF8.GetBytes(Csv);
        var result = CsvImport.ParseConfigured(bytes, Mapping());

        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), result.FileSha256);
        Assert.Equal("ralbevia.csv.v4", result.TransformationVersion);
        var e = Assert.Single(result.Events);
        // The +01:00 offset is kept as 60 minutes while the instant becomes 10:00 - 1h = 09:00
        // UTC.
        Assert.Equal(("e1", "order.created", 60, 2), (e.SourceRecordId, e.Activity, e.OriginalOffsetMinutes, e.SourceLine));
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero), e.OccurredAtUtc);
        // The row hash covers the raw row text without its CRLF terminator.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("e1,o-1,Created,2026-03-01T10:00:00+01:00,c-7,x,19.500"))), e.RowSha256);
        Assert.Equal("c-7", Assert.Single(e.RelatedObjects!).ObjectId);
        Assert.Equal(("order", "o-1", "customer", "c-7"), (e.ObjectRelationships![0].FromObjectType, e.ObjectRelationships[0].FromObjectId, e.ObjectRelationships[0].ToObjectType, e.ObjectRelationships[0].ToObjectId));
        // "19.500" is stored normalized as "19.5" beside its original text.
        Assert.Equal(("19.5", "19.500"), (e.ObjectValues![0].Value, e.ObjectValues[0].OriginalValue));
        // The duplicate id only counts against a row that passed every other check.
        Assert.Equal(["3:activity_unmapped", "4:duplicate_event_id", "5:relationship_endpoint_missing"], result.Rejected.Select(r => $"{r.SourceLine}:{r.Code}"));

        // A quoted id holding a newline is legal CSV but an invalid event id, so only that row is
        // rejected.
        var quoted = CsvImport.ParseConfigured(Encoding.UTF8.GetBytes("id,order,step,at,customer,placed_by,total\r\n\"e4\n\",o-3,Paid,2026-03-01T12:00:00Z,,,2\r\n"), Mapping());
        Assert.Equal("event_id_invalid", Assert.Single(quoted.Rejected).Code);

        // These four faults concern the whole input, so Parse throws rather than rejecting rows; a
        // bare CR as a line break is a syntax error, and a json-array mapping cannot go through
        // the CSV parser.
        Assert.Equal("header_mismatch", Assert.Throws<ImportException>(() => CsvImport.Parse("id,order\r\ne1,o\r\n"u8, Mapping())).Code);
        Assert.Equal("csv_syntax", Assert.Throws<ImportException>(() => CsvImport.Parse(Encoding.UTF8.GetBytes(Csv.Replace("\r\ne2", "\re2")), Mapping())).Code);
        Assert.Equal("encoding_invalid", Assert.Throws<ImportException>(() => CsvImport.Parse([0x69, 0xFF, 0x0A], Mapping())).Code);
        Assert.Equal("input_format_invalid", Assert.Throws<ImportException>(() => CsvImport.Parse(bytes, Mapping("json-array"))).Code);
    }

    [Fact]
    public void JsonArrayImportNormalizesLikeCsvAndRejectsNonStringRecords()
    {
        var json = """[{"id":"e1","order":"o-1","step":"Created","at":"2026-03-01T10:00:00+01:00","customer":"c-7","placed_by":"x","total":"19.500"},{"id":"e2","order":"o-1","step":"Paid","at":"2026-03-01T10:00:00Z","total":5},7]""";
        // ParseConfigured follows the mapping's input format, so the same call parses a JSON array
        // here.
        var result = CsvImport.ParseConfigured(Encoding.UTF8.GetBytes(json), Mapping("json-array"));
        var csv = CsvImport.Parse(Encoding.UTF8.GetBytes(Csv), Mapping()).Events[0];

        var e = Assert.Single(result.Events);
        Assert.Equal("ralbevia.json.v4", result.TransformationVersion);
        // The JSON record normalizes to the same UTC instant and total as the CSV row with the
        // same fields.
        Assert.Equal((csv.OccurredAtUtc, csv.ObjectValues![0].Value), (e.OccurredAtUtc, e.ObjectValues![0].Value));
        // JSON records are numbered from 1, so the numeric total (record 2) and the bare 7 (record
        // 3) are rejected there.
        Assert.Equal(["2:json_record_invalid", "3:json_record_invalid"], result.Rejected.Select(r => $"{r.SourceLine}:{r.Code}"));
        Assert.Equal("json_fields", Assert.Throws<ImportException>(() => JsonImport.Parse("""[{"other":"1"}]"""u8, Mapping("json-array"))).Code);
        Assert.Equal("json_duplicate_property", Assert.Throws<ImportException>(() => JsonImport.Parse("""[{"id":"1","id":"2"}]"""u8, Mapping("json-array"))).Code);
        Assert.Equal("json_root", Assert.Throws<ImportException>(() => JsonImport.Parse("""{"id":"1"}"""u8, Mapping("json-array"))).Code);
    }

    [Fact]
    public void MappingValidationAndFingerprint()
    {
        var mapping = Mapping();
        // The fingerprint ignores the order activities were added in but changes with the input
        // format.
        var reordered = mapping with { Activities = ImmutableDictionary<string, string>.Empty.Add("Paid", "order.paid").Add("Created", "order.created") };
        Assert.Equal(CsvImport.MappingHash(mapping), CsvImport.MappingHash(reordered));
        Assert.NotEqual(CsvImport.MappingHash(mapping), CsvImport.MappingHash(mapping with { InputFormat = "json-array" }));
        // The transformation tag follows the mapping's major version, 1.0.0 giving v1.
        Assert.Equal("ralbevia.csv.v1", CsvImport.Transformation(mapping with { Version = "1.0.0" }));

        // Each case breaks one rule: an unsupported version or encoding, missing column lists even
        // for an older version, a relationship to its own type, an activity column reusing the id
        // column, or a target that is not a lowercase dotted name.
        CsvMapping[] bad =
        [
            mapping with { Version = "5.0.0" },
            mapping with { Encoding = "latin-1" },
            mapping with { ValueColumns = null },
            mapping with { RelatedColumns = null },
            mapping with { Version = "2.0.0", ValueColumns = null },
            mapping with { RelationshipColumns = [new("placed_by", "order", "order", "placed_by", "x")] },
            mapping with { ActivityColumn = "id" },
            mapping with { Activities = ImmutableDictionary<string, string>.Empty.Add("A", "Not Vocabulary") },
        ];
        Assert.All(bad, m => Assert.Equal("mapping_invalid", Assert.Throws<ImportException>(() => CsvImport.ValidateMapping(m)).Code));
    }

    [Fact]
    public void StoredEventsAreRecheckedAgainstTheirMapping()
    {
        var mapping = Mapping();
        var e = CsvImport.Parse(Encoding.UTF8.GetBytes(Csv), mapping).Events[0];
        Assert.True(CsvImport.ReferencesMatch(e, mapping));
        Assert.True(CsvImport.TransformationMatches("ralbevia.csv.v4", e));
        Assert.False(CsvImport.TransformationMatches("ralbevia.csv.v3", e));

        // Stored events are compared with what the mapping would produce, so a changed object type
        // or relationship target no longer matches.
        Assert.False(CsvImport.ReferencesMatch(e with { RelatedObjects = [new("customer", "supplier", "c-7")] }, mapping));
        Assert.False(CsvImport.ReferencesMatch(e with { ObjectRelationships = [e.ObjectRelationships![0] with { ToObjectId = "c-8" }] }, mapping));
        // A value left in its original form is not a valid stored value, and an empty value list
        // fails the required total.
        Assert.False(CsvImport.ValidReferences(e with { ObjectValues = [e.ObjectValues![0] with { Value = "19.500" }] }));
        Assert.False(BusinessValues.Matches(e with { ObjectValues = [] }, mapping));
        // An event may not name its own object as a related object.
        Assert.False(CsvImport.ValidReferences(e with { RelatedObjects = [new("customer", "order", "o-1")] }));
    }

    [Fact]
    public void TypedValuesNormalizeOrAreRefused()
    {
        (string Input, string Type, string Expected)[] good =
        [
            ("-42", "integer", "-42"), ("2.000", "decimal_string", "2"), ("-0.00", "decimal_string", "0"), ("true", "boolean", "true"),
            ("6F9619FF-8B86-D011-B42D-00C04FC964FF", "uuid", "6f9619ff-8b86-d011-b42d-00c04fc964ff"),
            ("2026-03-01T10:00:00+01:00", "utc_datetime", "2026-03-01T09:00:00.0000000Z"), (" x ", "string", " x "),
        ];
        // Normalization is canonical: decimals drop trailing zeros and -0.00 becomes 0, uuids are
        // lowercased, datetimes are converted to UTC, and strings keep their spaces.
        foreach (var (input, type, expected) in good)
            Assert.True(BusinessValues.TryNormalize(input, type, out var v) && v == expected, $"{type}:{input}");

        (string Input, string Type)[] bad =
        [
            ("", "string"), ("a\0", "string"), ("01", "integer"), ("+1", "integer"), ("9223372036854775808", "integer"), ("1.", "decimal_string"),
            ("True", "boolean"), ("{6F9619FF-8B86-D011-B42D-00C04FC964FF}", "uuid"), ("2026-03-01T10:00:00-00:00", "utc_datetime"), ("1", "float"),
        ];
        // Refused forms include empty or NUL-bearing strings, leading zeros or plus signs, values
        // past long.MaxValue, a trailing decimal point, capitalised booleans, braced uuids, a
        // -00:00 offset, and unknown types.
        Assert.All(bad, b => Assert.False(BusinessValues.TryNormalize(b.Input, b.Type, out _), $"{b.Type}:{b.Input}"));
        // Integers are emitted as JSON numbers, not strings.
        Assert.Equal(System.Text.Json.JsonValueKind.Number, BusinessValues.JsonValue(new("c", "o", "1", "n", "integer", "7", "7"))!.GetValueKind());
        Assert.True(BusinessValues.IsName("order.total") && !BusinessValues.IsName("Order"));
    }
}
