/*
 * Two positional records hold CSV column settings and string values tied to an object; as records,
 * they compare by every field.
 */
namespace Ralbevia.BusinessLog;

public sealed record CsvValueColumn(
    string Column,
    string ObjectColumn,
    string Name,
    string DataType,
    bool Required);

public sealed record BusinessObjectValue(
    string SourceColumn,
    string ObjectType,
    string ObjectId,
    string Name,
    string DataType,
    string Value,
    string OriginalValue);
