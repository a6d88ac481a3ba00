/*
 * Validates, encodes, writes and re-reads a small JSON marker recording that capture was paused
 * after a completed update. PrepareBytes creates the marker exclusively, or accepts an existing
 * marker only if its bytes match, and checks the held content both before and after the afterFlush
 * hook. ReceiptPin gives the lowercase hex SHA-256 of a handoff receipt's JSON.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Ralbevia.Foundation;
using Ralbevia.Updates;
namespace CylaVan.Installer;

public sealed record CompletedUpdatePause(string Protocol,Guid UpdateId,SourceScope Scope,string PolicySha256,string PackageSha256,string BindingSha256,string ConfigurationReceiptSha256,string Status);
internal static class PauseMarkerStore
{
 static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
 /// <summary>
 /// Each of the four hashes must be exactly 64 lowercase hex characters, so an uppercase "A" fails.
 /// The encoded JSON is capped at 4096 bytes.
 /// </summary>
 internal static byte[] Encode(CompletedUpdatePause value){value.Scope.Validate();Require(value.Protocol=="cylavan.completed-update-pause.v1"&&value.UpdateId!=Guid.Empty&&value.Status=="CAPTURE_PAUSED_AFTER_UPDATE"&&new[]{value.PolicySha256,value.PackageSha256,value.BindingSha256,value.ConfigurationReceiptSha256}.All(s=>s is not null&&s.Length==64&&s.All(c=>c is>='0' and<='9'or>='a' and<='f')),"update_pause_state");var bytes=JsonSerializer.SerializeToUtf8Bytes(value);Require(bytes.Length<=4096,"update_pause_bound");return bytes;}
 /// <summary>
 /// The path must already be normalized, so "C:\a\..\b" fails. Every ancestor directory up to the
 /// root must exist and must not be a reparse point.
 /// </summary>
 static void LocalPath(string path){Require(Path.IsPathFullyQualified(path)&&Path.GetFullPath(path)==path,"update_pause_path");for(var d=new DirectoryInfo(Path.GetDirectoryName(path)!);d is not null;d=d.Parent)Require(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)==0,"update_pause_reparse");}
 /// <summary>
 /// Reads the file from offset 0 and requires equal length, so trailing bytes after matching
 /// content are rejected.
 /// </summary>
 internal static void RequireHeld(FileStream file,byte[] expected){Require(file.CanRead&&!file.SafeFileHandle.IsClosed&&!file.SafeFileHandle.IsInvalid,"update_pause_released");var length=expected.Length;Require(length>0&&length<=4096&&file.Length==expected.Length,"update_pause_bound");file.Position=0;var actual=new byte[expected.Length];file.ReadExactly(actual);Require(actual.AsSpan().SequenceEqual(expected),"update_pause_binding");}
 /// <summary>
 /// FileShare.None keeps other openers out for as long as the stream is held.
 /// </summary>
 internal static FileStream HoldExisting(string path,byte[] expected){LocalPath(path);Require((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))==0,"update_pause_nonregular");var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None);try{RequireHeld(file,expected);return file;}catch{file.Dispose();throw;}}
 internal static void Prepare(string path,CompletedUpdatePause pause,Action beforeWrite,Action? afterFlush=null)
 {PrepareBytes(path,Encode(pause),beforeWrite,afterFlush);}
 /// <summary>
 /// The bytes are copied so that later changes by the caller cannot alter what is written. The path
 /// is checked again after beforeWrite. If CreateNew fails because the file exists, the existing
 /// content must match exactly. On non-Windows the new file is restricted to owner read/write.
 /// </summary>
 internal static void PrepareBytes(string path,byte[] bytes,Action beforeWrite,Action? afterFlush=null){var length=bytes.Length;Require(length>0&&length<=4096,"update_pause_bound");bytes=bytes.ToArray();LocalPath(path);beforeWrite();LocalPath(path);FileStream file;try{file=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);}catch(IOException)when(Path.Exists(path)){using var existing=HoldExisting(path,bytes);afterFlush?.Invoke();RequireHeld(existing,bytes);return;}using(file){if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);file.Write(bytes);file.Flush(flushToDisk:true);RequireHeld(file,bytes);afterFlush?.Invoke();RequireHeld(file,bytes);}}
 internal static string ReceiptPin(ConfigurationHandoffReceipt receipt)=>Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(receipt)));
}
