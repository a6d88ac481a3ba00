/*
 * Exercises the RotationHistory archive store against a scratch directory and reports every
 * assertion that passed. Run walks one pending journal through first publication, replay, legacy
 * migration, conflicts, input rejection, encrypted semantic replay, a two-task race, symbolic-link
 * aliases and a real child-process crash. Crash is the child's side of that crash test. Most steps
 * reuse files left by earlier steps, so their order matters. Any failed Check aborts the run with
 * that check's name, and the scratch directory is deleted either way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CylaVan.Enroll;

internal static class RotationHistoryChecks {
  /// <summary>
  /// Child-process entry for the crash test: it archives the current pending bytes under the given
  /// operation, accepting only byte-identical content, then exits with code 79 right after
  /// publication so the parent can inspect what survived.
  /// </summary>
  internal static void Crash(string pending,string operation,string outcome) {
    var expected=File.ReadAllBytes(pending);
    RotationHistory.Preserve(pending,Guid.ParseExact(operation,"N"),outcome,expected,value=>{if(!value.AsSpan().SequenceEqual(expected)){throw new InvalidDataException("fixture_conflict");}});
    Environment.Exit(79);
  }

  /// <summary>
  /// Returns an anonymous result listing the passed check names in order. The first failing
  /// assertion throws instead, so a returned result means every check ran and passed.
  /// </summary>
  internal static object Run() {
    // Check records the name only on success, so the checks list doubles as a trace of progress.
    var checks=new List<string>(); void Check(bool value,string name){if(!value){throw new Exception(name);}checks.Add(name);}
    // Deny passes only when the action throws one of the three refusal types; any other exception
    // propagates, and a silent success throws with the name.
    void Deny(Action action,string name){try{action();}catch(Exception error)when(error is InvalidDataException||error is IOException||error is CryptographicException){checks.Add(name);return;}throw new Exception(name);}
    // A fresh GUID suffix keeps parallel or repeated runs from sharing archives.
    var directory=Path.Combine(Path.GetTempPath(),"ralbevia-rotation-history-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
    try{
      var pending=Path.Combine(directory,"policy.json.rotation-pending");var a=Guid.NewGuid();var b=Guid.NewGuid();var one="synthetic protected journal A"u8.ToArray();var two="synthetic protected journal B"u8.ToArray();
      Action<byte[]> exactA=value=>{if(!value.AsSpan().SequenceEqual(one)){throw new InvalidDataException("fixture_conflict");}};
      Action<byte[]> exactB=value=>{if(!value.AsSpan().SequenceEqual(two)){throw new InvalidDataException("fixture_conflict");}};
      // Pins the archive naming scheme: the pending path, a dot, the operation as 32 hex digits, a
      // dot, then the outcome.
      File.WriteAllBytes(pending,one);var archive=RotationHistory.PathFor(pending,a,"completed");Check(archive==pending+"."+a.ToString("N")+".completed","archive filename contains exact operation and outcome");
      // Preserve must copy the archive without consuming the pending file or writing the
      // outcome-only latest name.
      Check(RotationHistory.Preserve(pending,a,"completed",one,exactA).AsSpan().SequenceEqual(one),"first flushed publication returns archived bytes");Check(File.ReadAllBytes(pending).AsSpan().SequenceEqual(one),"publication leaves pending journal intact");Check(!File.Exists(pending+".completed"),"storage helper does not publish legacy latest pointer or clear barrier");
      RotationHistory.Preserve(pending,b,"completed",two,exactB);Check(File.ReadAllBytes(archive).AsSpan().SequenceEqual(one),"second operation preserves earlier completed history");Check(File.ReadAllBytes(RotationHistory.PathFor(pending,b,"completed")).AsSpan().SequenceEqual(two),"second operation has its own completed history");
      // PreserveLatest hands the bytes at pending+".completed" to the callback, which both
      // validates them and supplies the operation ID to archive them under.
      var legacy=Guid.NewGuid();File.WriteAllBytes(pending+".completed",two);RotationHistory.PreserveLatest(pending,"completed",value=>{exactB(value);return legacy;});Check(File.ReadAllBytes(RotationHistory.PathFor(pending,legacy,"completed")).AsSpan().SequenceEqual(two),"legacy final record migrated into its own operation archive");Check(File.ReadAllBytes(pending+".completed").AsSpan().SequenceEqual(two),"migration leaves legacy latest bytes untouched");
      RotationHistory.PreserveLatest(pending,"completed",value=>{exactB(value);return legacy;});Check(File.ReadAllBytes(archive).AsSpan().SequenceEqual(one),"legacy migration replay preserves all earlier history");
      // exactA rejects journal B's bytes, so the callback throws and the migration must fail.
      Deny(()=>RotationHistory.PreserveLatest(pending,"completed",value=>{exactA(value);return legacy;}),"invalid legacy proof denied before new latest record publication");
      // Planting journal A under the legacy ID makes the archive disagree with the latest bytes
      // (B).
      File.WriteAllBytes(RotationHistory.PathFor(pending,legacy,"completed"),one);Deny(()=>RotationHistory.PreserveLatest(pending,"completed",value=>{exactB(value);return legacy;}),"conflicting legacy archive refused without replacing it");Check(File.ReadAllBytes(pending+".completed").AsSpan().SequenceEqual(two),"legacy conflict leaves latest and pending journals intact");
      // Restores the matching legacy archive so later steps start from a consistent state.
      File.WriteAllBytes(RotationHistory.PathFor(pending,legacy,"completed"),two);
      // A later cancellation legitimately remains latest. An absent outcome has no durable operation record, therefore we may not invent a completed archive or drop any earlier one.
      var inspected=false;RotationHistory.PreserveLatest(pending,"cancelled",value=>{inspected=true;return legacy;});Check(!inspected,"absent legacy outcome requires no invented archive");
      var cancelled=Guid.NewGuid();RotationHistory.Preserve(pending,cancelled,"cancelled",two,exactB);Check(File.Exists(RotationHistory.PathFor(pending,cancelled,"cancelled")),"cancellation is retained per operation");
      // Replaying operation a with identical bytes returns the stored record; replaying it with
      // different bytes must throw rather than overwrite.
      Check(RotationHistory.Preserve(pending,a,"completed",one,exactA).AsSpan().SequenceEqual(one),"exact replay retains existing bytes");Deny(()=>RotationHistory.Preserve(pending,a,"completed",two,exactB),"conflicting replay fails instead of overwriting earlier record");Check(File.ReadAllBytes(archive).AsSpan().SequenceEqual(one),"conflict preserves original history and pending barrier");
      // Guid.Empty and an outcome containing path separators are both refused.
      Deny(()=>RotationHistory.Preserve(pending,Guid.Empty,"completed",one,exactA),"empty operation denied");Deny(()=>RotationHistory.Preserve(pending,a,"../completed",one,exactA),"invalid outcome denied");
      Deny(()=>RotationHistory.Preserve("relative",a,"completed",one,exactA),"relative journal path denied");
      // Rejection cases are zero bytes, one byte over RotationHistory.Maximum, and a validator
      // that throws. The last must leave no archive behind.
      Deny(()=>RotationHistory.Preserve(pending,Guid.NewGuid(),"completed",Array.Empty<byte>(),exactA),"empty protected journal denied");Deny(()=>RotationHistory.Preserve(pending,Guid.NewGuid(),"completed",new byte[RotationHistory.Maximum+1],exactA),"oversize protected journal denied");var rejected=Guid.NewGuid();Deny(()=>RotationHistory.Preserve(pending,rejected,"completed",two,exactA),"invalid incoming journal denied before publication");Check(!File.Exists(RotationHistory.PathFor(pending,rejected,"completed")),"invalid input leaves no archive");
      // A directory already sitting at the archive path must cause a refusal, not be treated as an
      // existing record.
      var directoryError=Guid.NewGuid();Directory.CreateDirectory(RotationHistory.PathFor(pending,directoryError,"completed"));Deny(()=>RotationHistory.Preserve(pending,directoryError,"completed",one,exactA),"directory cannot stand in for protected archive");
      // A random 256-bit key, zeroed in the finally once the encrypted cases finish.
      var key=RandomNumberGenerator.GetBytes(32);try{
      // Output layout is 12-byte nonce, 16-byte tag, then ciphertext. A fresh random nonce per
      // call makes two encryptions of the same plaintext differ.
      byte[] Protect(){var nonce=RandomNumberGenerator.GetBytes(12);var ciphertext=new byte[one.Length];var tag=new byte[16];using(var aes=new AesGcm(key,16)){aes.Encrypt(nonce,one,ciphertext,tag);return nonce.Concat(tag).Concat(ciphertext).ToArray();}}
      // Splits the input at offsets 0, 12 and 28 to recover nonce, tag and ciphertext. A wrong tag
      // throws CryptographicException, and the plaintext buffer is wiped either way.
      void AssertOnlyOne(byte[] value){var plaintext=new byte[one.Length];try{using(var aes=new AesGcm(key,16)){aes.Decrypt(value.AsSpan(0,12),value.AsSpan(28),value.AsSpan(12,16),plaintext);exactA(plaintext);}}finally{CryptographicOperations.ZeroMemory(plaintext);}}
      // The second ciphertext differs byte-wise but decrypts to the same plaintext. Preserve must
      // accept it and still return the first stored bytes.
      var randomized=Guid.NewGuid();var first=Protect();var second=Protect();Check(!first.AsSpan().SequenceEqual(second),"fixture protection produces distinct ciphertext for same plaintext");RotationHistory.Preserve(pending,randomized,"completed",first,AssertOnlyOne);Check(RotationHistory.Preserve(pending,randomized,"completed",second,AssertOnlyOne).AsSpan().SequenceEqual(first),"semantic replay retains first ciphertext without replacing it");
      // Two tasks publish different ciphertexts for one operation at once. Both results must be
      // the same bytes, so one record wins.
      var race=Guid.NewGuid();var contenders=new Task<byte[]>[]{Task.Run(()=>RotationHistory.Preserve(pending,race,"completed",first,AssertOnlyOne)),Task.Run(()=>RotationHistory.Preserve(pending,race,"completed",second,AssertOnlyOne))};var archives=Task.WhenAll(contenders).GetAwaiter().GetResult();Check(archives[0].AsSpan().SequenceEqual(archives[1]),"racing semantically equal publications converge on one immutable record");
      }finally{CryptographicOperations.ZeroMemory(key);}
      // Symbolic-link cases are skipped on Windows. A linked archive file and a linked ancestor
      // directory must each be refused, and both links are removed afterwards.
      if(!OperatingSystem.IsWindows()){var symlink=Guid.NewGuid();var linkPath=RotationHistory.PathFor(pending,symlink,"completed");File.CreateSymbolicLink(linkPath,archive);Deny(()=>RotationHistory.Preserve(pending,symlink,"completed",one,exactA),"symbolic archive alias denied");var alias=Path.Combine(directory,"alias");Directory.CreateSymbolicLink(alias,directory);Deny(()=>RotationHistory.Preserve(Path.Combine(alias,"pending"),Guid.NewGuid(),"completed",one,exactA),"symbolic ancestor denied before publication");Directory.Delete(alias);File.Delete(linkPath);}
      // When the host is the dotnet launcher, the assembly path goes first so the remaining
      // arguments reach this program. They match Crash's parameters. The wait is capped at 30
      // seconds, and a timeout throws rather than hanging.
      var crash=Guid.NewGuid();var process=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet"){process.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);}foreach(var argument in new[]{"--rotation-history-crash",pending,crash.ToString("N"),"completed"}){process.ArgumentList.Add(argument);}using(var child=Process.Start(process)!){child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();Check(child.ExitCode==79&&child.StandardOutput.ReadToEnd().Length==0&&child.StandardError.ReadToEnd().Length==0,"actual child exits 79 after archive publication before barrier release");}
      // After the crash, both pending and archive must hold journal A, and replay must accept the
      // surviving archive.
      Check(File.ReadAllBytes(pending).AsSpan().SequenceEqual(one)&&File.ReadAllBytes(RotationHistory.PathFor(pending,crash,"completed")).AsSpan().SequenceEqual(one),"crash preserves pending barrier and flushed operation history");Check(RotationHistory.Preserve(pending,crash,"completed",one,exactA).AsSpan().SequenceEqual(one),"post-crash replay accepts existing exact operation history");
      // Scans only the top of the scratch directory for leftover temporary files.
      Check(!Directory.EnumerateFiles(directory,"*.tmp").Any(),"normal publication/conflict/race paths clean their temporary files");
      // Fields other than checks are fixed status labels and are not computed here.
      return new{schema="ROTATION_HISTORY_STORAGE_COMPONENT_PASS",checks,rollback="NOT_RUN",privilege="NOT_RUN",native="NOT_IMPLEMENTED",maintenance="NOT_GRANTED",domain="NOT_RUN"};
    }finally{Directory.Delete(directory,true);}
  }
}
