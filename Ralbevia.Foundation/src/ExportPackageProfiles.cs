/*
 * Defines the two accepted export file sets and maps a requested path list to one of them. Bundle
 * generates the matching bundle and checks that it produced exactly the requested paths. Describe
 * lists both profiles with their labels and files.
 */
using System.Security.Cryptography;
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Text;using System.Text.Json.Nodes;

namespace Ralbevia.Foundation;

public static class ExportPackageProfiles{
 public const string Specification="specification";public const string Development="development-dotnet-v1";public static IReadOnlyList<string> SpecificationFiles{get;}=Array.AsReadOnly(new[]{"blueprint.json","specification.html"});
 public static IReadOnlyList<string> DevelopmentFiles{get;}=Array.AsReadOnly(new[]{"README.md","blueprint.json","generated/ActionGateway.g.cs","generated/Contract.g.cs","generated/Forms.g.cs","generated/Ralbevia.Generated.csproj","generated/Types.g.cs","generated/Validation.g.cs","generated/packages.lock.json","global.json"});
 /// <summary>
 /// The count check admits only 2 or 10 paths, the lengths of the two lists. Duplicates are
 /// rejected before the set comparison, which would otherwise ignore them. For example,
 /// blueprint.json listed twice fails even though its set equals {blueprint.json}.
 /// </summary>
 public static bool TryResolve(IReadOnlyCollection<string> files,out string profile){profile="";if(files==null||(files.Count!=2&&files.Count!=10)||files.Distinct(StringComparer.Ordinal).Count()!=files.Count)return false;var set=files.ToHashSet(StringComparer.Ordinal);if(set.SetEquals(SpecificationFiles)){profile=Specification;return true;}if(set.SetEquals(DevelopmentFiles)){profile=Development;return true;}return false;}
 /// <summary>
 /// The generator's output paths must equal the request in count and membership, or
 /// export_integrity is thrown.
 /// </summary>
 public static JsonObject Bundle(JsonObject model,JsonObject plan,IReadOnlyCollection<string> files,JsonObject parent=null){if(!TryResolve(files,out var profile))throw new ContractException("export_invalid");var b=profile==Specification?ModelBlueprint.Bundle(model,plan,parent):ModelDevelopmentPackage.Bundle(model,plan,parent);var produced=b["files"].AsArray().Select(f=>f["path"]!.GetValue<string>()).ToArray();if(produced.Length!=files.Count||!produced.ToHashSet(StringComparer.Ordinal).SetEquals(files))throw new ContractException("export_integrity");return b;}
 public static JsonArray Describe()=>new JsonArray(new JsonObject{["id"]=Specification,["label"]="Razvojna specifikacija",["files"]=new JsonArray(SpecificationFiles.Select(f=>(JsonNode)f).ToArray())},new JsonObject{["id"]=Development,["label"]="Razvojni .NET paket",["files"]=new JsonArray(DevelopmentFiles.Select(f=>(JsonNode)f).ToArray())});
}
