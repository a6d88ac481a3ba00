/*
 * Checks that UninstallDataContent.ClassifySmall labels real queue sidecar files, and altered
 * copies of them, as intended. It creates an EncryptedQueue in a fresh temp directory and reads
 * the budget manifest and lock files it writes. Those bytes then go through ClassifySmall under
 * matching and non-matching names and contents, with each expected label checked by Pass. Pass
 * stops the run at the first wrong result, so the returned list only ever holds checks that
 * passed. The key is zeroed and the directory removed whether the run ends normally or throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class DataContentChecks
{
  internal static object Run()
  {
    var checks=new List<string>();
    // The random GUID suffix gives each run its own directory, which the finally block deletes
    // recursively.
    var root=Path.Combine(Path.GetTempPath(),"ralbevia-data-content-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
    var key=RandomNumberGenerator.GetBytes(32);
    var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
    var database=Path.Combine(root,"queue.db");
    try
    {
      // The queue is created and disposed at once so that it writes its budget, init and lock
      // sidecar files. Every read below needs those files to exist. The budget passed is
      // 2147483648 bytes, which is 2 GiB.
      using(new EncryptedQueue(database,key,scope,2147483648L,null,false)){}
      var manifest=File.ReadAllBytes(database+".ralbevia-quota-budget");
      Pass(UninstallDataContent.ClassifySmall("queue.db.ralbevia-quota-budget",manifest)==
        "CURRENT_COLLECTOR_DEFAULT_BUDGET_BYTES_MATCHED_NO_GRANT",
        "actual current Collector default queue producer budget bytes match without removal grant",ref checks);
      // The init and lock sidecars the queue wrote are expected to classify as empty producer
      // locks.
      foreach(var suffix in new[]{".ralbevia-quota-init",".ralbevia-quota-lock"})
        Pass(UninstallDataContent.ClassifySmall("queue.db"+suffix,File.ReadAllBytes(database+suffix))==
          "EMPTY_PRODUCER_LOCK_NO_GRANT","actual quota producer empty lock bytes match without removal grant",ref checks);
      // Each variant changes the real manifest in one way: a trailing space, a serialized budget
      // of 1048576/65536, a UTF-8 byte-order mark in front, a hand-written object with an added
      // "extra" property, or 1025 zero bytes. All of them must fall back to preservation.
      var semanticVariants=new[]{
        Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest)+" "),
        JsonSerializer.SerializeToUtf8Bytes(new QueueStorageBudget(1048576L,65536L)),
        new byte[]{0xEF,0xBB,0xBF}.Concat(manifest).ToArray(),
        Encoding.UTF8.GetBytes("{\"MaxBytes\":2147483648,\"RecoveryReserveBytes\":16777216,\"extra\":true}"),
        new byte[1025]
      };
      foreach(var variant in semanticVariants)
        Pass(UninstallDataContent.ClassifySmall("queue.db.ralbevia-quota-budget",variant)==
          "UNPROVEN_AUXILIARY_CONTENT_PRESERVE","foreign/noncanonical/oversized budget content remains preserved",ref checks);
      // A budget name followed by a 32-character hex GUID, holding the exact manifest bytes, is
      // treated like the manifest itself.
      Pass(UninstallDataContent.ClassifySmall("queue.db.ralbevia-quota-budget."+Guid.NewGuid().ToString("N"),manifest)==
        "CURRENT_COLLECTOR_DEFAULT_BUDGET_BYTES_MATCHED_NO_GRANT",
        "canonical interrupted budget publication bytes match in producer temporary filename",ref checks);
      // These names carry the exact manifest bytes but must still be preserved. They are a suffix
      // of 32 zeros, a suffix that is not hex, and a different base name, so the name's shape
      // matters and not only the content.
      foreach(var name in new[]{"queue.db.ralbevia-quota-budget."+new string('0',32),"queue.db.ralbevia-quota-budget.bad","foreign.ralbevia-quota-budget"})
        Pass(UninstallDataContent.ClassifySmall(name,manifest)==
          "UNPROVEN_AUXILIARY_CONTENT_PRESERVE","wrong budget temporary namespace cannot acquire content membership",ref checks);
      // Producer lock names holding non-empty bytes must not be treated as producer locks.
      foreach(var name in new[]{"capture.lock","uploader.lock",
        "queue.db.ralbevia-quota-init","queue.db.ralbevia-quota-lock"})
        Pass(UninstallDataContent.ClassifySmall(name,Encoding.ASCII.GetBytes("FOREIGN LOCK"))==
          "UNPROVEN_AUXILIARY_CONTENT_PRESERVE","producer filename with foreign nonempty lock bytes remains preserved",ref checks);
      foreach(var name in new[]{"capture.lock","uploader.lock"})
        Pass(UninstallDataContent.ClassifySmall(name,ReadOnlySpan<byte>.Empty)==
          "EMPTY_PRODUCER_LOCK_NO_GRANT","empty cooperating Collector lock has content observation only",ref checks);
      // Empty content alone is not enough here. Shared-memory, temp, owner and GUID-named .tmp
      // files stay preserved even when empty.
      foreach(var name in new[]{"queue.db-shm",
        "queue.db.ralbevia-tmp-"+Guid.NewGuid().ToString("N"),
        "queue.db.ralbevia-tmp-"+Guid.NewGuid().ToString("N")+".owner",
        Guid.NewGuid().ToString("D")+".tmp"})
        Pass(UninstallDataContent.ClassifySmall(name,ReadOnlySpan<byte>.Empty)==
          "UNPROVEN_AUXILIARY_CONTENT_PRESERVE","unproven SHM/VFS temp/owner/DPAPI-shaped bytes cannot become cleanup membership from name alone",ref checks);
      // This check only runs on non-Windows hosts, where the call must throw
      // PlatformNotSupportedException. On Windows it is skipped and its label never reaches the
      // list.
      if(!OperatingSystem.IsWindows())
      {
        var refused=false;
        try
        {
          InstallationUninstallCurrentInventory.InspectDataContentWindows("absent","pin");
        }
        catch(PlatformNotSupportedException)
        {
          refused=true;
        }
        Pass(refused,"native whole graph data-content path refuses Linux before request access",ref checks);
      }
      // The manifest is read again to confirm that none of the classification calls changed the
      // file on disk.
      Pass(File.ReadAllBytes(database+".ralbevia-quota-budget").AsSpan()
        .SequenceEqual(manifest),"content inspection preserves actual producer manifest bytes",ref checks);
      // The summary's fields record which authorities this probe did not exercise.
      return new{Status="DATA_CONTENT_PRODUCER_COMPONENT_PASS",Module=checks,
        Runtime="ACTUAL_ENCRYPTED_QUEUE_DEFAULT_BUDGET_AND_LOCKS",ValidationAuthority="NOT_RUN",
        NativeWindows="NOT_RUN",RemovalAuthority="NOT_GRANTED"};
    }
    finally
    {
      // The key is zeroed before the directory is deleted, so it is cleared even if the delete
      // throws.
      CryptographicOperations.ZeroMemory(key);
      Directory.Delete(root,true);
    }
  }
  /// <summary>
  /// Throws with the label as the message, so a failure names the check that failed. Otherwise the
  /// label is added to the list.
  /// </summary>
  static void Pass(bool value,string label,ref List<string> checks)
  {
    if(!value)
      throw new Exception(label);
    checks.Add(label);
  }
}
