/*
 * Exercises the empty-audit recovery path of CaptureResumeAuditStore in a throwaway fixture
 * directory and records the label of each check that passes. Run writes a pause marker and a
 * resume guard, creates a zero-byte audit database held open by a read handle, and drives
 * RecoverEmptyReservation through refusals, a rolled-back cancel, a successful commit, a corrupt
 * file, an injected concurrent schema and a lost response. When crashMode is set, Run instead acts
 * as a child process that exits from inside a recovery callback. The parent starts one such child
 * per mode and reopens its fixture to check the result. A failed check throws with its label, so a
 * returned result means every check passed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
internal static class CaptureResumeInitializationChecks
{
    /// <summary>
    /// With crashMode null, Run performs the full sequence and returns a summary; with "before" or
    /// "after" it exits with code 71 or 72 from inside recovery, so its finally never runs and the
    /// fixture survives for the parent to inspect.
    /// </summary>
    internal static object Run(string? crashMode = null, string? fixtureRoot = null)
    {
        var checks = new List<string>(); string path = fixtureRoot ?? Path.Combine(Path.GetTempPath(),"ralbevia-resume-init-"+Guid.NewGuid().ToString("N"));
        // A caller-supplied fixture root must be a fresh, fully qualified directory directly under
        // the temp path with the "ralbevia-resume-init-" prefix, because the finally block deletes
        // it recursively; an existing or arbitrary path is refused before anything is created.
        if (fixtureRoot is not null && (!Path.IsPathFullyQualified(path) || Path.Exists(path) || Path.GetDirectoryName(path)!=Path.TrimEndingDirectorySeparator(Path.GetTempPath()) || !Path.GetFileName(path).StartsWith("ralbevia-resume-init-",StringComparison.Ordinal))) throw new Exception("new owned recovery fixture required"); Directory.CreateDirectory(path); var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
        // The pause copies current.PackageSha256, so both records carry the same package hash;
        // later calls pass this pair unchanged unless a check alters it deliberately.
        var current=new ProfileVersion("cylavan.profile-version.v1",scope,Path.Combine(path,"policy.json"),new string('a',64),"1.1.0",11,Path.Combine(path,"version")); var pause=new CompletedUpdatePause("cylavan.completed-update-pause.v1",Guid.NewGuid(),scope,new string('b',64),current.PackageSha256,new string('c',64),new string('d',64),"CAPTURE_PAUSED_AFTER_UPDATE"); string db=Path.Combine(path,"audit.sqlite");
        string marker=current.PolicyPath+".update-paused",guard=current.PolicyPath+".update-resume-pending";
        try
        {
            // Both markers are hashed right after they are written, so later checks can show that
            // recovery left their bytes unchanged. Because seed is a using local inside the try,
            // its handle is closed before the finally deletes the directory.
            PauseMarkerStore.Prepare(marker,pause,()=>{}); PauseMarkerStore.PrepareBytes(guard,new CaptureResumeGuard("cylavan.capture-resume-guard.v1",pause,current).Encode(),()=>{}); string markerPin=Pin(marker),guardPin=Pin(guard); using var seed=Seed(db);
            if(crashMode is not null)
            {
                File.WriteAllText(Path.Combine(path,"recovery.json"),JsonSerializer.Serialize(new{pause,current,pausePin=markerPin,guardPin=guardPin})); int callbacks=0;
                // In these checks, before runs twice on a successful recovery, so "before" mode
                // exits on the second call. The recovery.json written above holds everything the
                // parent needs to rebuild pause and current.
                CaptureResumeAuditStore.RecoverEmptyReservation(db,seed,pause,current,before:()=>{if(++callbacks==2&&crashMode=="before")Environment.Exit(71);},after:()=>{if(crashMode=="after")Environment.Exit(72);});
                throw new Exception("owned initialization crash child did not terminate");
            }
            // Only SourceId is changed; seed.Length staying 0 shows the refusal wrote nothing to
            // the empty file.
            Refused(()=>CaptureResumeAuditStore.RecoverEmptyReservation(db,seed,pause with{Scope=scope with{SourceId=Guid.NewGuid()}},current,before:()=>{},after:null),"resume_audit_state","foreign binding refuses initialization before database mutation"); Check(seed.Length==0,"invalid binding leaves original empty reservation intact");
            string other=Path.Combine(path,"other.sqlite"); Refused(()=>CaptureResumeAuditStore.RecoverEmptyReservation(other,seed,pause,current,before:()=>{},after:null),"resume_audit_expected_empty_reservation","another pathname cannot consume held reservation"); Check(!File.Exists(other),"recovery cannot create another audit pathname");
            // Throwing from the second before call must abort recovery and leave the file at zero
            // bytes, so neither part was committed on its own.
            int calls=0; bool rejected=false; try{CaptureResumeAuditStore.RecoverEmptyReservation(db,seed,pause,current,before:()=>{if(++calls==2)throw new OperationCanceledException();},after:null);}catch(OperationCanceledException){rejected=true;} Check(rejected&&calls==2&&seed.Length==0,"refusal immediately before COMMIT rolls back schema and receipt together");
            // The same db and seed, still empty after the rollback, now recover. The hash taken
            // after commit must survive the refused repeat unchanged.
            calls=0; var prepared=CaptureResumeAuditStore.RecoverEmptyReservation(db,seed,pause,current,before:()=>calls++,after:null); Check(calls==2&&prepared.Status=="RESUME_PREPARED_CAPTURE_BLOCKED"&&prepared.ActionId!=Guid.Empty&&prepared.CaptureStart=="NONE","explicit empty recovery atomically commits schema and prepared receipt"); Check(CaptureResumeAuditStore.Read(db,pause,current)==prepared,"read-only recovery returns actual committed action ID"); string committed=Pin(db); Refused(()=>CaptureResumeAuditStore.RecoverEmptyReservation(db,seed,pause,current,before:()=>{},after:null),"resume_audit_expected_empty_reservation","repeat initialization cannot reset committed audit history"); Check(Pin(db)==committed&&Pin(marker)==markerPin&&Pin(guard)==guardPin,"committed recovery preserves both blocking markers and audit bytes");
            // A nonempty file that is not a database is refused with the same code as a wrong
            // pathname, and its hash must not change.
            string corrupt=Path.Combine(path,"corrupt.sqlite"); File.WriteAllText(corrupt,"UNKNOWN AUDIT"); string corruptPin=Pin(corrupt); using(var held=new FileStream(corrupt,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) Refused(()=>CaptureResumeAuditStore.RecoverEmptyReservation(corrupt,held,pause,current,before:()=>{},after:null),"resume_audit_expected_empty_reservation","nonempty corrupt audit cannot be reset"); Check(Pin(corrupt)==corruptPin,"foreign nonempty audit bytes preserved");
            // The first before call opens a separate unpooled connection and creates a filled
            // foreign_history table; the injected flag keeps the second call from repeating this.
            // The refusal code differs from the nonempty case, and a read-only query then confirms
            // the row survived.
            string race=Path.Combine(path,"race.sqlite"); using(var held=Seed(race)){bool injected=false;Refused(()=>CaptureResumeAuditStore.RecoverEmptyReservation(race,held,pause,current,before:()=>{if(injected)return;injected=true;using var conn=new SqliteConnection("Data Source="+race+";Pooling=False");conn.Open();using var command=conn.CreateCommand();command.CommandText="CREATE TABLE foreign_history(value TEXT);INSERT INTO foreign_history VALUES('KEEP');";command.ExecuteNonQuery();},after:null),"resume_audit_expected_empty_schema","foreign schema appearing before transaction is refused without reset");} using(var conn=new SqliteConnection("Data Source="+race+";Mode=ReadOnly;Pooling=False")){conn.Open();using var command=conn.CreateCommand();command.CommandText="SELECT value FROM foreign_history;";Check((string?)command.ExecuteScalar()=="KEEP","concurrent foreign schema and history remain intact");}
            // Throwing from after simulates a caller that loses the reply; Read must still report
            // the prepared status.
            string lostPath=Path.Combine(path,"lost.sqlite"); using(var seedLoss=Seed(lostPath)){bool lostThrown=false;try{CaptureResumeAuditStore.RecoverEmptyReservation(lostPath,seedLoss,pause,current,before:()=>{},after:()=>{throw new IOException("SYNTHETIC LOST RESPONSE");});}catch(IOException){lostThrown=true;} Check(lostThrown&&CaptureResumeAuditStore.Read(lostPath,pause,current).Status=="RESUME_PREPARED_CAPTURE_BLOCKED","lost response after recovery COMMIT retains prepared audit");}
            // Null arguments and missing paths are passed on purpose: the check passes only if
            // PlatformNotSupportedException arrives before the callback can throw its own
            // exception.
            if(!OperatingSystem.IsWindows()){bool caught=false;try{NativeCaptureResume.ClearWindows(null!,null!,"missing","missing",()=>throw new Exception("callback ran"),null,false,true);}catch(PlatformNotSupportedException){caught=true;}Check(caught,"native empty recovery denies Linux before IO or validation callback");}
            // Each child gets a fresh, not-yet-existing path under the temp folder, which
            // satisfies the fixture-root validation above. Under the dotnet host, the assembly
            // path is added first so the child runs this program. Both pipes are read
            // asynchronously before waiting, so a full pipe cannot stall the child. After 10000 ms
            // the child's whole process tree is killed.
            foreach(string mode in new[]{"before","after"}){string fixture=Path.Combine(Path.GetTempPath(),"ralbevia-resume-init-"+Guid.NewGuid().ToString("N")); try{var psi=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true}; if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")psi.ArgumentList.Add(Assembly.GetExecutingAssembly().Location); psi.ArgumentList.Add("--resume-empty-audit-crash");psi.ArgumentList.Add(fixture);psi.ArgumentList.Add(mode);using var process=Process.Start(psi)!;var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(10000)){process.Kill(true);process.WaitForExit();throw new Exception("owned initialization child timeout");} Check(process.ExitCode==(mode=="before"?71:72)&&output.Result.Length==0&&error.Result.Length==0,$"actual initialization child terminates {mode} COMMIT");
                using var info=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(fixture,"recovery.json"))); var recoveredPause=info.RootElement.GetProperty("pause").Deserialize<CompletedUpdatePause>(); var recoveredCurrent=info.RootElement.GetProperty("current").Deserialize<ProfileVersion>(); string recoveredDb=Path.Combine(fixture,"audit.sqlite");
                // A "before" child died before COMMIT, so the file can still be recovered as
                // empty. An "after" child must already have readable prepared history.
                if(mode=="before"){using var held=new FileStream(recoveredDb,FileMode.Open,FileAccess.Read,FileShare.ReadWrite); var recovered=CaptureResumeAuditStore.RecoverEmptyReservation(recoveredDb,held,recoveredPause,recoveredCurrent,before:()=>{},after:null); Check(CaptureResumeAuditStore.Read(recoveredDb,recoveredPause,recoveredCurrent)==recovered,"actual pre-COMMIT crash remains explicitly recoverable");} else Check(CaptureResumeAuditStore.Read(recoveredDb,recoveredPause,recoveredCurrent).Status=="RESUME_PREPARED_CAPTURE_BLOCKED","actual post-COMMIT crash has durable prepared history");
                // The hashes the child stored in recovery.json are compared with fresh hashes of
                // the same marker files.
                Check(Pin(recoveredCurrent.PolicyPath+".update-paused")==info.RootElement.GetProperty("pausePin").GetString()&&Pin(recoveredCurrent.PolicyPath+".update-resume-pending")==info.RootElement.GetProperty("guardPin").GetString(),$"both blocking markers preserved across {mode} crash");
            } finally {if(Directory.Exists(fixture))Directory.Delete(fixture,true);}}
            return new{checks,child="ACTUAL_CHILD_PASS",nativeMarker="NOT_RUN",subprocess="NOT_RUN",scm="NOT_IMPLEMENTED",git="NONE",windowsValidation="NOT_RUN"};
        }
        finally {Directory.Delete(path,true);}
        // On failure, Check throws with the label; otherwise the label is appended, so checks
        // lists passed labels in run order.
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
        // Refused passes only for an InvalidDataException whose message equals code exactly.
        // Normal completion throws the label, and any other exception propagates.
        void Refused(Action action,string code,string label){try{action();}catch(InvalidDataException refusal)when(refusal.Message==code){checks.Add(label);return;}throw new Exception(label);}
    }
    /// <summary>
    /// Pin returns the lowercase hex SHA-256 of the whole file, compared with == to detect any byte
    /// change.
    /// </summary>
    static string Pin(string p)=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p)));
    /// <summary>
    /// CreateNew throws if the file already exists, and Flush(true) forces the empty file to disk.
    /// The returned read handle shares ReadWrite, so recovery can still open the file for writing.
    /// </summary>
    static FileStream Seed(string p){using(var created=new FileStream(p,FileMode.CreateNew))created.Flush(true);return new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);}
}
