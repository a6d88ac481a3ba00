/*
 * Sets up and then checks a synthetic native-recovery data fixture on Windows. Provision builds,
 * for each collector profile, an encrypted queue, an empty capture lock and an uploader lock with
 * fixed content, and records their paths and the lock's hash. Remove takes those records with an
 * approval phase and then drives the uninstall data removal in order: prepare the intent journal,
 * apply the batch, seal the data phase. After each step it checks the outcome against the recorded
 * files, and it ends by writing the result as JSON evidence.
 */
using CylaVan.Enroll;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Ralbevia.Probe;
internal sealed record NativeRecoverySourceData(
    SourceScope Scope,string Directory,string QueuePath,string KeyPath,
    string SelectedLockPath,string PreservedLockPath,string PreservedLockSha256);
internal sealed record NativeRecoveryDataPhase(
    string IntentsPath,string OperationDirectory,int RemovedFiles,int PreservedFiles,
    string DataPhaseSha256,string[] Checks,string Status,string IdentityRecovery,string FullAT041);
internal static class NativeRecoveryDataWindowsChecks
{
    private static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Failures surface as InvalidDataException carrying the check's label as the message.
    /// </summary>
    private static void Check(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
    private static void Write(string path,byte[] bytes)
    {
        // CreateNew throws if the file already exists, so a rerun over leftover fixture files
        // fails instead of overwriting them.
        using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        // The flush to disk makes the bytes durable before later removal steps inspect the file.
        output.Write(bytes);output.Flush(flushToDisk:true);
    }
    internal static NativeRecoverySourceData[] Provision(
        IReadOnlyList<CollectorProfile> profiles,string owner)
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("native_recovery_data_fixture_requires_windows");
        List<NativeRecoverySourceData> sources=[];
        foreach(var profile in profiles)
        {
            string source=UserStorage.SourceDirectoryFor(profile.Scope);
            // The source directory must not exist yet, so the fixture never mixes with storage
            // already present.
            Check(!Path.Exists(source),"fixture_source_already_exists");
            string directory=UserStorage.DirectoryFor(profile.Scope);
            WindowsPrivateDirectory.Validate(source,owner);
            WindowsPrivateDirectory.Validate(directory,owner);
            byte[]key=UserStorage.LoadOrCreateKey(directory,profile.Scope);
            string queue=Path.Combine(directory,"queue.db");
            // The queue is opened only to create its file and is disposed at once; the finally
            // zeroes the key even if construction throws.
            try{using var synthetic=new EncryptedQueue(queue,key,profile.Scope);}
            finally{CryptographicOperations.ZeroMemory(key);}
            string capture=Path.Combine(directory,"capture.lock");Write(capture,[]);
            string uploader=Path.Combine(directory,"uploader.lock");
            // The fixed content is hashed so Remove can prove this lock was preserved byte for
            // byte.
            byte[]bytes=Encoding.ASCII.GetBytes(
                "SYNTHETIC FOREIGN LOCK CONTENT MUST REMAIN");Write(uploader,bytes);
            sources.Add(new(
                profile.Scope,directory,queue,Path.Combine(directory,"queue-key.dpapi"),
                capture,uploader,Hash(bytes)));
        }
        return [.. sources];
    }
    internal static NativeRecoveryDataPhase Remove(
        NativeRecoveryApprovalPhase approval,
        IReadOnlyList<NativeRecoverySourceData> sources)
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("native_recovery_data_fixture_requires_windows");
        List<string> checks=[];
        // A label is added only after its check passes, so Checks lists the passed checks in
        // order, and the first failure throws before anything else runs.
        void Verify(bool ok,string label){Check(ok,label);checks.Add(label);}
        string intents=Path.Combine(approval.EvidenceDirectory,"data-intents.sqlite");
        var first=UninstallRemovalIntentJournal.PrepareWindows(
            approval.RequestPath,approval.RequestSha256,approval.AttemptPath,intents);
        // Each source contributes at least the queue, the key and the capture lock; for example,
        // two sources need at least six intended files.
        Verify(first.Files>=sources.Count*3&&first.RemovalAuthorization=="NOT_GRANTED",
            "actual original data intentions include nonempty synthetic storage");
        string operation=Path.Combine(approval.EvidenceDirectory,"data-operation");
        EnrollmentOrigin.CreateWindowsDirectory(operation);
        var batch=UninstallSingleDataRemoval.ApplyBatchWindows(
            approval.RequestPath,approval.RequestSha256,approval.AttemptPath,
            intents,operation);
        Verify(batch.UninstallCompletion=="NOT_CONFIRMED"&&batch.CaptureAuthorization=="NOT_GRANTED",
            "native batch provides no uninstall completion or capture grant");
        foreach(var source in sources)
        {
            // Each of the three files must appear among the batch's removed entries and also be
            // absent from disk.
            foreach(string path in new[]{source.QueuePath,source.KeyPath,source.SelectedLockPath})
                Verify(batch.Removed.Any(r=>InstallationProfileCatalogStore.Paths
                    .Equals(r.File.Path,path))&&!File.Exists(path),
                    "original native selected file removed: "+Path.GetFileName(path)
                    +" / "+source.Scope.SourceId.ToString());
            Verify(batch.Preserved.Any(f=>InstallationProfileCatalogStore.Paths
                .Equals(f.Path,source.PreservedLockPath))
                &&Hash(File.ReadAllBytes(source.PreservedLockPath))==source.PreservedLockSha256,
                "opaque synthetic uploader lock preserved: "+source.Scope.SourceId.ToString());
        }
        var phase=UninstallSingleDataRemoval.SealDataPhaseWindows(
            approval.RequestPath,approval.RequestSha256,approval.AttemptPath,
            intents,operation);
        // Sealing must account for every batch outcome: selected and recorded counts equal the
        // removed count, and no absence needed reconciling.
        Verify(phase.SelectedFiles==batch.Removed.Length
            &&phase.PreservedFiles==batch.Preserved.Length
            &&phase.RecordedOutcomes==batch.Removed.Length
            &&phase.ReconciledAbsences==0,
            "actual fresh residual data matches complete original native outcome prefix");
        Verify(phase.UninstallCompletion=="NOT_CONFIRMED"
            &&phase.CaptureAuthorization=="NOT_GRANTED",
            "data phase remains distinct from identity and whole uninstall completion");
        // Identity recovery and the full check stay marked NOT_RUN because this phase covers data
        // only.
        NativeRecoveryDataPhase result=new(
            intents,operation,batch.Removed.Length,batch.Preserved.Length,
            phase.DataPhaseSha256,[.. checks],
            "SYNTHETIC_DATA_NATIVE_BATCH_AND_FRESH_PHASE_COMPLETE_IDENTITIES_PENDING",
            "NOT_RUN","NOT_RUN");
        // CreateNew makes a second run against the same evidence directory throw here, after the
        // removal work has already been done.
        Write(Path.Combine(approval.EvidenceDirectory,"fixture-data.json"),
            JsonSerializer.SerializeToUtf8Bytes(result));
        return result;
    }
}
/// <summary>
/// Holds what was seen after an approval's original expiry: the ordinary denial, the counts of
/// remaining keys and certificates, the journal state and the native authorization.
/// </summary>
internal sealed record NativeRecoveryExpiredObservation(
    DateTimeOffset OriginalExpiresAt,DateTimeOffset ObservedUtc,
    string OrdinaryDenial,int RemainingKeys,int RemainingCertificates,
    string JournalState,string NativeAuthorization);
