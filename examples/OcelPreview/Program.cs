using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralbevia.BusinessLog;
using Ralbevia.Foundation;

// Imports a CSV business log with its mapping and prints the preview of its OCEL 2.0 export.
if (args.Length != 2) { Console.Error.WriteLine("Upotreba: OcelPreview <dnevnik.csv> <mapiranje.json>"); return 2; }
var mapping = JsonSerializer.Deserialize<CsvMapping>(File.ReadAllBytes(args[1]), PolicyVerifier.JsonOptions)!;
var import = CsvImport.ParseConfigured(File.ReadAllBytes(args[0]), mapping);
Console.WriteLine($"Događaji: {import.Events.Count}, odbijeni redci: {import.Rejected.Count}");
foreach (var row in import.Rejected) Console.WriteLine($"  redak {row.SourceLine}: {row.Code}");

// Ids derived from names keep the preview's ids the same from run to run; a real caller has its
// own tenant, project, source, event and object ids.
static Guid Id(string name) => new(SHA256.HashData(Encoding.UTF8.GetBytes(name))[..16]);
Guid tenant = Id("tenant"), project = Id("project"), source = Id("source");
// Each event carries its observation with the import's file, mapping and transformation
// fingerprints, and the hash of its canonical content.
var events = import.Events.Select(e => new OcelSourceEvent(Id("event:" + e.SourceRecordId), source, new JsonObject
{
    ["observation"] = JsonSerializer.SerializeToNode(e, PolicyVerifier.JsonOptions), ["file_sha256"] = import.FileSha256,
    ["mapping_sha256"] = import.MappingSha256, ["transformation_version"] = import.TransformationVersion
}, BusinessContent.Hash(e))).ToArray();
// Every object an event names, once; a source object is its own canonical object.
var objects = import.Events.SelectMany(e => (e.RelatedObjects ?? []).Select(r => (r.ObjectType, r.ObjectId)).Append((e.ObjectType, e.ObjectId)))
    .Distinct().Select(o => new OcelSourceObject(Id(o.ObjectType + ":" + o.ObjectId), source, o.ObjectType, o.ObjectId, Id(o.ObjectType + ":" + o.ObjectId)))
    .ToArray();
// The window must hold every event; its end is exclusive.
var from = import.Events.Min(e => e.OccurredAtUtc); var to = import.Events.Max(e => e.OccurredAtUtc).AddSeconds(1);
var snapshot = new OcelSnapshot(tenant, project, [source], from, to, 1, "source_objects", objects, events, []);
var now = DateTimeOffset.UtcNow;
var scope = new OcelExportScope([source], from, to, 1, "source_objects", "Pregled izvoza iz primjera", "RESTRICTED", now.AddHours(1));
var preview = OcelExport.Preview(snapshot, scope, new OcelExportAccess("analiticar", [source], CanRequest: true), now);
Console.WriteLine(preview.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
return 0;
