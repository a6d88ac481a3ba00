/*
 * Drives an SQLite-backed removal-intent journal and a historical identity-roster check through
 * passing and refused cases, each labelled and recorded only if it behaves as required. Both
 * probes share the same shape: a local Check helper throws with its label on the first false
 * condition, and a Refused helper requires one of a narrow set of exception types. The journal
 * probe keeps every artefact under a fresh temp directory and snapshots the committed database, so
 * each tampering case starts from identical bytes. Each Run returns an anonymous object listing
 * the passed labels and flags for what was not exercised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class RemovalIntentChecks
{
    internal static object Run()
    {
        // Exercise the actual SQLite durable-intent authority: begin-to-COMMIT
        // revalidation and rollback, lost responses, read-only recovery, exact
        // schema/Append-only adversarial rows, and the native entry points' platform refusal.
        List<string> checks = new(); string root = Path.Combine(Path.GetTempPath(), "ralbevia-removal-intents-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        // Check stops the run with the failing label as the exception message. Refused counts only
        // InvalidDataException or SqliteException; any other exception escapes unrecorded, and an
        // action that returns normally also fails with its label.
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);} void Refused(Action action,string label){try{action();}catch(Exception ex)when(ex is InvalidDataException||ex is SqliteException){checks.Add(label);return;}throw new Exception(label);}
        // The finally block deletes the whole temp tree recursively, whether the checks pass or
        // throw.
        try
        {
            const string issuer="cylavan.uninstall-cleanup-attempt-binding.v1"; UninstallCleanupAttemptBinding binding=new(issuer,Guid.NewGuid(),Guid.NewGuid(),new string('a',64),new string('b',64),new string('c',64),new string('d',64),"S-1-5-21-101-102-103-1001",2);
            // Three synthetic files share the declared size, hash and volume strings and differ
            // only in path and FileId. For example, i=1 yields the 32-digit hex ID ending in 1,
            // which makes their order strictly ascending.
            var files=Enumerable.Range(1,3).Select(i=>new InventoryDataFile(Path.Combine(root,"original"+i+".bin"),10,new('a',64),new('0',16),i.ToString("x32"))).ToArray();
            foreach(InventoryDataFile f in files) File.WriteAllBytes(f.Path,System.Text.Encoding.UTF8.GetBytes("OWN SYNTHETIC SOURCE"));
            string path=Path.Combine(root,"intent.sqlite");
            // Counts how many times BeginCore invokes its authority callback, so the test can
            // assert the exact number of checks.
            int calls=0;
            UninstallRemovalIntentReceipt r=UninstallRemovalIntentJournal.BeginCore(path,binding,files,()=>calls++);
            string before=Hash(path); Check(calls==4&&r.Files==3&&r.Status=="INTENT_PENDING_NOT_REMOVED"&&r.RemovalAuthorization=="NOT_GRANTED","three actual SQLite per-file intents committed under four current checks without removal grant"); Check(UninstallRemovalIntentJournal.ReadCore(path,binding,files)==r&&Hash(path)==before,"readonly complete-plan recovery preserves database bytes and exact three file IDs");
            // A second BeginCore on an existing journal must fail with IOException and leave the
            // hash unchanged. Recovery must also reject a binding that differs only in inventory
            // hash or uninstall ID.
            bool retried=false; try{UninstallRemovalIntentJournal.BeginCore(path,binding,files,()=>{});}catch(IOException){retried=true;} Check(retried&&Hash(path)==before,"retry cannot overwrite or reset original intents"); Refused(()=>UninstallRemovalIntentJournal.ReadCore(path,binding with{InventorySha256=new('9',64)},files),"foreign approved inventory cannot recover plan"); Refused(()=>UninstallRemovalIntentJournal.ReadCore(path,binding with{UninstallId=Guid.NewGuid()},files),"foreign uninstall operation cannot recover plan");
            // Native set membership is individually bound; changing any of the four native identity predicates is a different file and cannot match.
            foreach(InventoryDataFile changed in new[] {files[0] with{FileId=new('9',32)},files[0] with{Sha256=new('9',64)},files[0] with{Bytes=11},files[0] with{Volume=new('9',16)}}) Refused(()=>UninstallRemovalIntentJournal.ReadCore(path,binding,new[] {changed,files[1],files[2]}),"changed individual native identity/content refuses recovery");
            // Each array breaks a single plan rule: reversed order, a repeated entry, a repeated
            // FileId, negative size, a zero-filled ID, a malformed hash, or 8193 entries. The
            // encoder is called directly, so no database is involved.
            foreach(InventoryDataFile[] invalid in new[] {new[] {files[1],files[0]},new[] {files[0],files[0]},new[] {files[0],files[1] with{FileId=files[0].FileId}},new InventoryDataFile[]{files[0] with{Bytes=-1}},new InventoryDataFile[]{files[0] with{FileId=new('0',32)}},new InventoryDataFile[]{files[0] with{Sha256="bad"}},Enumerable.Repeat(files[0],8193).ToArray()}) Refused(()=>UninstallRemovalIntentJournal.EncodeFiles(invalid),"unordered/duplicate/oversized/invalid file plan rejected before writing");
            // The callback throws on its first call, and the assertion requires that no database
            // file exists afterwards.
            string refused=Path.Combine(root,"refused.sqlite"); bool refusedBegin=false; try{UninstallRemovalIntentJournal.BeginCore(refused,binding,files,()=>throw new OperationCanceledException());}catch(OperationCanceledException){refusedBegin=true;} Check(refusedBegin&&!File.Exists(refused),"pre-reservation authority refusal creates no plan");
            // Failing on the second callback call lets the reservation reach disk, so the file
            // must exist. ReadCore must still refuse it, because no complete plan was committed.
            string interrupted=Path.Combine(root,"interrupted.sqlite"); calls=0; refusedBegin=false; try{UninstallRemovalIntentJournal.BeginCore(interrupted,binding,files,()=>{if(++calls==2)throw new OperationCanceledException();});}catch(OperationCanceledException){refusedBegin=true;} Check(refusedBegin&&File.Exists(interrupted),"pre-COMMIT refusal leaves explicit incomplete reservation"); Refused(()=>UninstallRemovalIntentJournal.ReadCore(interrupted,binding,files),"rolled-back partial plan cannot claim per-file intents");
            // Crash after actual COMMIT but before receiving a response: recovery still requires the exact complete plan and all three rows.
            string lost=Path.Combine(root,"lost.sqlite"); bool lostFailed=false; try{UninstallRemovalIntentJournal.BeginCore(lost,binding,files,()=>{},()=>throw new IOException("SYNTHETIC LOST COMMIT RESPONSE"));}catch(IOException){lostFailed=true;} Check(lostFailed&&UninstallRemovalIntentJournal.ReadCore(lost,binding,files)==r,"lost response after actual COMMIT recovers all three pending intents");
            // An empty file list still yields a pending receipt with zero files, and that receipt
            // must round-trip through ReadCore.
            string empty=Path.Combine(root,"empty.sqlite"); UninstallRemovalIntentReceipt e=UninstallRemovalIntentJournal.BeginCore(empty,binding,Array.Empty<InventoryDataFile>(),()=>{}); Check(e.Files==0&&e.Status=="INTENT_PENDING_NOT_REMOVED"&&UninstallRemovalIntentJournal.ReadCore(empty,binding,Array.Empty<InventoryDataFile>())==e,"zero-file plan remains pending rather than inventing uninstall completion");
            // Snapshot of the committed journal, written back after every mutation so later cases
            // and the final hash check see original bytes.
            byte[] saved=File.ReadAllBytes(path);
            // The inner block disposes the connection, and pooling is off, so the file handle is
            // closed before ReadCore opens the tampered database. The finally block restores the
            // snapshot even when the refusal check throws.
            void Mutate(string sql,string label){ try{ {using SqliteConnection c=new(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());c.Open();using SqliteCommand m=c.CreateCommand();m.CommandText=sql;m.ExecuteNonQuery();} Refused(()=>UninstallRemovalIntentJournal.ReadCore(path,binding,files),label);}finally{File.WriteAllBytes(path,saved);} }
            // Each statement tampers with one aspect: rows, sequence, JSON form or type, size,
            // hashes, header, schema, or journal mode. The first one sets
            // ignore_check_constraints, so a CHECK constraint cannot block the write and only the
            // reader's own validation is tested. printf('%.*c',1048577,'x') builds a
            // 1048577-character value.
            foreach((string sql,string label) in new (string,string)[] {
                ("PRAGMA ignore_check_constraints=ON;UPDATE removal_intent SET status='REMOVED';","caller removal claim denied"),
                ("DELETE FROM removal_intent WHERE sequence=2;","missing middle intent denied"),("UPDATE removal_intent SET sequence=9 WHERE sequence=3;","noncontiguous sequence denied"),
                ("UPDATE removal_intent SET file_json=file_json||' ';","noncanonical JSON denied"),("UPDATE removal_intent SET file_json=CAST(file_json AS BLOB);","BLOB file JSON denied"),("UPDATE removal_intent SET file_json=printf('%.*c',1048577,'x') WHERE sequence=1;","oversized aggregate denied before content read"),
                ("UPDATE removal_intent SET file_sha256='bad';","per-file hash mismatch denied"),("UPDATE removal_plan SET file_count=2;","header count disagreement denied"),("UPDATE removal_plan SET binding_json=binding_json||' ';","noncanonical binding denied"),
                ("UPDATE removal_plan SET plan_sha256='bad';","plan commitment mismatch denied"),("ALTER TABLE removal_intent ADD COLUMN extra TEXT;","changed intent schema denied"),("CREATE VIEW extra AS SELECT * FROM removal_intent;","extra schema object denied before querying rows"),("PRAGMA journal_mode=WAL;","WAL recovery denied")})Mutate(sql,label);
            // Deleting one source file must not change the recovered receipt.
            File.Delete(files[0].Path); Check(UninstallRemovalIntentJournal.ReadCore(path,binding,files)==r,"missing original source does not upgrade durable intent to removal outcome");
            // Skipped on Windows. Both native entry points must throw
            // PlatformNotSupportedException without creating native.sqlite.
            if(!OperatingSystem.IsWindows())foreach(bool prepare in new[]{true,false}){bool nativeRefused=false;try{if(prepare)UninstallRemovalIntentJournal.PrepareWindows("absent","pin","attempt",Path.Combine(root,"native.sqlite"));else UninstallRemovalIntentJournal.InspectWindows("absent","pin","attempt",Path.Combine(root,"native.sqlite"));}catch(PlatformNotSupportedException){nativeRefused=true;}Check(nativeRefused&&!File.Exists(Path.Combine(root,"native.sqlite")),"native intent prepare/inspect refuses Linux before access or write");}
            Check(Hash(path)==before&&File.Exists(files[1].Path)&&File.Exists(files[2].Path),"negative corpus preserves journal and remaining synthetic originals");
            return new{pass="REMOVAL_INTENT_SQLITE_COMPONENT_PASS",checks,authority="ACTUAL_COMMIT_ROLLBACK_LOST_RESPONSE_READONLY_RECOVERY",removal="NOT_RUN",cleanup="NOT_IMPLEMENTED",native="NOT_RUN",authorization="NOT_GRANTED"};
        }
        finally{Directory.Delete(root,true);} }
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, so any byte change anywhere is detected.
    /// </summary>
    internal static string Hash(string p)=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p)));
}

internal static class RenewedIdentityResumeChecks
{
    internal static object Run()
    {
        // A later tenant/member cannot be fed to the historical parser.
        List<string> checks=new();
        // Same pattern as the journal probe, but ContractException replaces SqliteException as the
        // accepted refusal type.
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);} void Refused(Action run,string label){try{run();}catch(Exception ex)when(ex is InvalidDataException||ex is ContractException){checks.Add(label);return;}throw new Exception(label);}
        using ECDsa issuer=ECDsa.Create(ECCurve.NamedCurves.nistP256),other=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The roster is issued two hours in the past and is valid for twenty minutes from t. It
        // therefore verifies at t but is expired at the current time.
        DateTimeOffset t=DateTimeOffset.UtcNow.AddHours(-2); SourceScope scope=new(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
        SourceIdentityRosterRequest request=new("cylavan.source-identity-roster-request.v1",Guid.NewGuid(),Guid.NewGuid(),new('a',64),scope,new('b',64),"source-key",new('c',64));
        SourceIdentityRoster roster=new("cylavan.source-identity-roster.v1",request,false,"source-key",new[]{new SourceCertificateIdentity("source-key",request.ClientCertificateSha256,new('d',64))},Array.Empty<SourceRotationIdentity>(),t,t.AddMinutes(20),"REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
        // The pin is the SHA-256 of the exact signed encoding, so altering any byte breaks it.
        byte[] bytes=SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster,issuer));string pin=Convert.ToHexStringLower(SHA256.HashData(bytes));
        UninstallIdentityRosterInput input=new(scope,Path.Combine(Path.GetTempPath(),"ralbevia-renewed-original-roster.json"),pin);
        // Null arguments fall back to the original input, bytes and request, so each refusal below
        // changes one component. The bare Resolve() call must succeed, and Check(true) then
        // records it.
        void Resolve(UninstallIdentityRosterInput supplied=null,byte[] raw=null,SourceIdentityRosterRequest expected=null){UninstallEvidenceLease.RequireOriginalRosterCore(input,bytes,supplied??input,raw??bytes,expected??request);} Resolve();Check(true,"actual-original roster tuple and bytes remain bound for historical projection");
        SourceIdentityRoster historical=SourceIdentityRosterProof.Verify(bytes,pin,issuer,request,t);Check(historical.Status=="REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT"&&!historical.SourceRevoked,"historical original signed metadata stays original with no local removal grant");
        Refused(()=>SourceIdentityRosterProof.Verify(bytes,pin,issuer,request,DateTimeOffset.UtcNow),"ordinary original roster remains expired at current time");
        // Every actual-original binding component is independently required.
        Refused(()=>Resolve(input with{Scope=scope with{SourceId=Guid.NewGuid()}}),"same path and pin with foreign supplied scope rejected");
        // Only the expected request's TenantId differs; the supplied tuple and bytes are the
        // originals.
        Refused(()=>Resolve(null,null,request with{Scope=scope with{TenantId=Guid.NewGuid()}}),"expected foreign member rejected before historical decoding");
        Refused(()=>Resolve(input with{Path=input.Path+".replacement"}),"same metadata with another path rejected");
        Refused(()=>Resolve(input with{Sha256=new('e',64)}),"same path with another original pin rejected");
        // ToArray copies the bytes, so the original buffer stays intact. XOR with 1 flips the
        // lowest bit of the last byte.
        byte[] altered=bytes.ToArray();altered[^1]^=1;Refused(()=>Resolve(null,altered),"changed original byte cannot enter historical projection");
        // One zero-filled buffer is 1 MiB plus one byte, just over that size.
        Refused(()=>Resolve(null,Array.Empty<byte>()),"empty original roster rejected");Refused(()=>Resolve(null,new byte[1024*1024+1]),"oversized historical metadata rejected");
        // Matching unsigned metadata, or a matching forged pin, cannot replace
        // the privately retained current raw bytes, and a signature is still
        // necessary.
        Refused(()=>UninstallEvidenceLease.RequireOriginalRosterCore(input,altered,input,bytes,request),"supplied bytes cannot override the privately retained original bytes");
        // The supplied and retained inputs carry the same forged pin, so they agree with each
        // other but not with the SHA of the raw bytes.
        Refused(()=>UninstallEvidenceLease.RequireOriginalRosterCore(input with{Sha256=new('e',64)},bytes,input with{Sha256=new('e',64)},bytes,request),"matching forged pins still require actual original raw SHA");
        Refused(()=>SourceIdentityRosterProof.Verify(bytes,pin,other,request,t),"historical signature still requires original issuer trust");
        // Each request variant changes one field. Appending checks.Count keeps the four labels
        // distinct.
        foreach(SourceIdentityRosterRequest expected in new[]{request with{UninstallId=Guid.NewGuid()},request with{InstallationId=Guid.NewGuid()},request with{CatalogSha256=new('e',64)},request with{PolicySha256=new('e',64)}})Refused(()=>SourceIdentityRosterProof.Verify(bytes,pin,issuer,expected,t),"historical signature cannot replace full original request binding "+checks.Count);
        // If the native call returns, the thrown "missing native guard" exception is not a
        // PlatformNotSupportedException, so it escapes and fails the run.
        if(!OperatingSystem.IsWindows())try{UninstallIdentityResume.ResumeRenewedWindows("","","","","");throw new Exception("missing native guard");}catch(PlatformNotSupportedException){checks.Add("renewed native resume rejects non Windows before arbitrary path access");}
        // The flags report the build, native resume and atomicity paths as not run.
        return new{pass="RENEWED_IDENTITY_RESUME_COMPONENT_PASS",checks,buildAndInstall="NOT_RUN",nativeResume="NOT_RUN",externalAtomicity="NOT_RUN"};
    }
}
