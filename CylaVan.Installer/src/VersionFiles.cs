/*
 * Copies an inventoried set of files into a new version directory after checking each file's size
 * and SHA-256 hash. HoldVerified opens every listed file with read-only sharing, checks it, and
 * returns the open streams rewound to the start. CopyNew keeps the source streams open while
 * copying them into a randomly named pending sibling directory. It then checks the copy again,
 * runs an optional callback and moves the pending directory to the target name, and the pending
 * directory is deleted if any step fails.
 */
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Ralbevia.Updates;
namespace CylaVan.Installer;

static class VersionFiles {
 static void Require(bool ok,string code){if(!ok) throw new InvalidDataException(code);}
 /// <summary>
 /// The path must be a plain file, and neither it nor any ancestor directory may be a reparse
 /// point.
 /// </summary>
 static void Regular(string path){
  Require((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))==0,"version_file_nonregular");
  for(DirectoryInfo? directory=new(Path.GetDirectoryName(path)!);directory!=null;directory=directory.Parent)
   Require((directory.Attributes&FileAttributes.ReparsePoint)==0,"version_directory_reparse");
 }
 internal static List<FileStream> HoldVerified(string directory,IReadOnlyList<PackageInventoryFile>files){
  var streams=new List<FileStream>();
  try{
   Require(Directory.Exists(directory)&&files.Count>0&&files.Count<=256,"version_inventory");
   PackageDirectoryNamespace.Verify(directory,files.Select(entry=>entry.Path),"version_inventory","version_file_path","version_directory_reparse");
   foreach(PackageInventoryFile file in files){
    string path=Path.GetFullPath(Path.Combine(directory,file.Path.Replace('/',Path.DirectorySeparatorChar)));
    // Adding the trailing separator makes the combined path lie strictly under the directory, so a
    // root of "v1" does not accept "v10\x".
    Require(path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))+Path.DirectorySeparatorChar,StringComparison.Ordinal),"version_file_path");
    Regular(path);
    // FileShare.Read stops other processes from writing while the stream is held, so the hashed
    // bytes are the ones copied later.
    var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    streams.Add(stream);
    Require(stream.Length==file.Bytes&&Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream))==file.Sha256,"version_file_hash");
    // Hashing reads to the end, so the stream is rewound for the copy.
    stream.Position=0;
   }
   return streams;
  }catch{foreach(FileStream stream in streams)stream.Dispose();throw;}
 }
 internal static void CopyNew(string source,string target,IReadOnlyList<PackageInventoryFile>inventory,Action?beforePublish=null){
  Require(!Directory.Exists(target)&&!File.Exists(target),"version_target_exists");
  string parent=Path.GetDirectoryName(target)!;
  Require(Directory.Exists(parent),"version_parent_missing");
  for(DirectoryInfo? ancestor=new(parent);ancestor!=null;ancestor=ancestor.Parent)
   Require((ancestor.Attributes&FileAttributes.ReparsePoint)==0,"version_directory_reparse");
  var streams=HoldVerified(source,inventory);
  string pending=Path.Combine(parent,".version-pending-"+Guid.NewGuid().ToString("N"));
  try{
   Directory.CreateDirectory(pending);
   for(int i=0;i<inventory.Count;i++){
    string destination=Path.Combine(pending,inventory[i].Path.Replace('/',Path.DirectorySeparatorChar));
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
    using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    // The streams are in inventory order, so streams[i] is the source for inventory[i].
    streams[i].CopyTo(output);
    output.Flush(true);
   }
   // The pending copy is checked against the inventory before it is published, and its streams are
   // closed straight away.
   foreach(FileStream stream in HoldVerified(pending,inventory))stream.Dispose();
   beforePublish?.Invoke();
   // After the move the pending path no longer exists, so the cleanup below only removes a
   // directory that was left unpublished.
   Directory.Move(pending,target);
  }finally{
   foreach(FileStream stream in streams)stream.Dispose();
   if(Directory.Exists(pending))Directory.Delete(pending,true);
  }
 }
}
