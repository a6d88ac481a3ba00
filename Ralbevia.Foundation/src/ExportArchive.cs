/*
 * Turns an approved export request into a reproducible ZIP. It first cross-checks the bundle, the
 * request, the request's embedded preview and the approval against each other by canonical hashes.
 * It then writes a manifest plus every bundle file, uncompressed and in ordinal path order. Any
 * mismatch throws export_package_integrity, and passing the byte limit throws export_package_size.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Text;using System.Text.Json.Nodes;using System.Security.Cryptography;

namespace Ralbevia.Foundation;

/// <summary>Render byte-exact sadržaja u deterministički ZIP.</summary>
public static class ExportArchive
{
 public const string Version="ralbevia.export.archive.v1";
 static void Require(bool value){if(!value)throw new ContractException("export_package_integrity");}
 static string S(JsonNode n,string key)=>n[key]!.GetValue<string>();
 public static ExportArchiveData Create(JsonObject bundle,JsonObject request,JsonObject approval,Guid jobId,long maximumBytes)
 {
  // maximumBytes must lie between 1,024 and 33,554,432 bytes. The variable a is the preview the
  // requester saw, and every later check compares against it.
  Require(jobId!=Guid.Empty && maximumBytes>=1024 && maximumBytes<=33_554_432);var a=request["preview"]!.AsObject();
  // The bundle hash is recomputed over a clone with bundle_hash removed, so the stated hash must
  // match the content it covers as well as the preview's value.
  var withoutHash=bundle.DeepClone().AsObject();var h=S(withoutHash,"bundle_hash");withoutHash.Remove("bundle_hash");Require(CanonicalJson.Hash(withoutHash)==h && h==S(a,"bundle_hash") && S(bundle,"blueprint_hash")==S(a,"blueprint_hash"));
  // The approval binds to this exact request because request_receipt_hash must equal the canonical
  // hash of the whole request object.
  Require(S(approval,"decision")=="approve" && S(approval,"export_id")==S(request,"export_id") && S(approval,"request_receipt_hash")==CanonicalJson.Hash(request) && S(approval,"preview_hash")==S(a,"preview_hash"));
  Require(CanonicalJson.Hash(request["scope"]!)==CanonicalJson.Hash(a["scope"]!) && S(request,"actor")==S(a,"requested_by"));
  var files=bundle["files"]!.AsArray();
  Require(ExportPackageProfiles.TryResolve(files.Select(f=>S(f,"path")).ToArray(),out var profile));
  // Bundle files, preview files and requested scope must each form a complete profile file set,
  // and all three must be the same profile.
  var previewPaths=a["files"]!.AsArray().Select(f=>S(f,"path")).ToArray();var scopePaths=request["scope"]!["files"]!.AsArray().Select(f=>f!.GetValue<string>()).ToArray();Require(ExportPackageProfiles.TryResolve(previewPaths,out var previewProfile)&&ExportPackageProfiles.TryResolve(scopePaths,out var scopeProfile)&&profile==previewProfile&&profile==scopeProfile);
  Require(S(bundle,"generator_version")==S(a,"generator_version")&&S(bundle,"generator_version")==(profile==ExportPackageProfiles.Specification?"ralbevia.blueprint.generator.v1":"ralbevia.development.dotnet.v1")&&S(bundle,"protocol")==(profile==ExportPackageProfiles.Specification?"ralbevia.blueprint.bundle.v1":"ralbevia.development.bundle.v1"));
  var manifest=CanonicalJson.Encode(new JsonObject{["protocol"]="ralbevia.export.manifest.v1",["archive_version"]=Version,["job_id"]=jobId.ToString(),["export_id"]=request["export_id"]!.DeepClone(),["request_receipt_hash"]=CanonicalJson.Hash(request),["approval_decision_id"]=approval["decision_id"]!.DeepClone(),["approval_receipt_hash"]=CanonicalJson.Hash(approval),["approved_at"]=approval["recorded_at"]!.DeepClone(),["approved_preview"]=a.DeepClone(),["authorization"]="APPROVED_SNAPSHOT_REQUIRES_LIVE_DOWNLOAD_CHECK",["runtime_execution"]="NOT_RUN",["migration_execution"]="NOT_RUN"});
  // Ordinal sorting fixes the ZIP entry order whatever order the bundle lists. manifest.json is
  // added first, so Add throws on any bundle file with that path.
  var manifestHash=Convert.ToHexStringLower(SHA256.HashData(manifest));var entries=new SortedDictionary<string,byte[]>(StringComparer.Ordinal){["manifest.json"]=manifest};
  try{
   long byteCount=manifest.Length;
   // The limit counts uncompressed bytes, manifest included, and is checked after each file. For
   // example, with a limit of 1024 and a 600-byte manifest, files of 300 and 200 bytes fail on the
   // second file at 1100. Single throws unless the preview lists the path exactly once.
   foreach(var node in files){var path=S(node,"path");var content=Encoding.UTF8.GetBytes(S(node,"content"));entries.Add(path,content);byteCount+=content.Length;var previewFile=a["files"]!.AsArray().Single(f=>S(f,"path")==path);Require(content.Length==node["bytes"]!.GetValue<int>() && content.Length==previewFile["bytes"]!.GetValue<int>() && Convert.ToHexStringLower(SHA256.HashData(content))==S(node,"sha256") && S(node,"sha256")==S(previewFile,"sha256"));if(byteCount>maximumBytes)throw new ContractException("export_package_size");}
   using var ms=new MemoryStream();
   // leaveOpen keeps the stream readable after disposal writes the central directory. The fixed
   // 1980 timestamp and zero attributes make identical input yield identical bytes. ToArray copies
   // before the finally wipes the buffer.
   try{using(var zip=new ZipArchive(ms,ZipArchiveMode.Create,true,Encoding.UTF8))foreach(var (path,content) in entries){var entry=zip.CreateEntry(path,CompressionLevel.NoCompression);entry.LastWriteTime=new DateTimeOffset(1980,1,1,0,0,0,TimeSpan.Zero);entry.ExternalAttributes=0; using var file=entry.Open();file.Write(content);}if(ms.Length>maximumBytes)throw new ContractException("export_package_size");var archive=ms.ToArray();return new ExportArchiveData(archive,Convert.ToHexStringLower(SHA256.HashData(archive)),manifestHash);}finally{CryptographicOperations.ZeroMemory(ms.GetBuffer().AsSpan(0,checked((int)ms.Length)));}
  }finally{foreach(var content in entries.Values)CryptographicOperations.ZeroMemory(content);}
 }
}
