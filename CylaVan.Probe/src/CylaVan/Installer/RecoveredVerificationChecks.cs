/*
 * Runs a self-contained set of verification checks over recovered control data and returns a
 * summary object listing every label that passed. Pass and Denied share one label list, so the
 * checks run in a fixed order, and the first unexpected result throws with that check's label and
 * stops the rest. Each section hands a callback to another check harness that supplies the
 * fixtures. The callbacks copy control files into numbered replicas, delete the originals, replay
 * verification through path-mapping functions, and restore the originals in finally blocks.
 * Tampered, foreign, oversized or mis-scoped inputs must be rejected with one of the expected
 * exception types.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

internal static class RecoveredVerificationChecks {
    internal static object Run() {
        List<string> checks=[];
        // Records the label only when ok holds; a false condition throws with the label as its
        // message, so no later check runs.
        void Pass(bool ok,string label){ if(!ok)throw new Exception(label); checks.Add(label); }
        // A check passes only if the action throws one of five expected exception types. If the
        // action completes normally, this throws with the label, and any other exception type
        // escapes uncaught instead of counting as a denial.
        void Denied(Action action,string label){ try{ action(); } catch(Exception ex) when(ex is InvalidDataException or JsonException or ContractException or CryptographicException or SqliteException){ checks.Add(label); return; } throw new Exception(label); }
        // Round-trips a control recovery plan through its JSON bytes and hash pin, then tries four
        // altered inputs that decoding must refuse.
        PackagePhaseControlChecks.Run((intents,observed)=>{
            ControlRecoveryPlan plan=NativeControlRecovery.PlanCore(intents,observed.Files);
            byte[] raw=JsonSerializer.SerializeToUtf8Bytes(plan);
            // Both sides are re-serialized before comparing, so the decoded plan must match the
            // planned one field for field.
            Pass(JsonSerializer.Serialize(NativeRecoveredControlInputs.DecodeCore(raw,Hash(raw),intents))==JsonSerializer.Serialize(plan),"independent control map reconstructs exact candidates and SQL dependencies from captured intentions");
            Denied(()=>NativeRecoveredControlInputs.DecodeCore(raw,new string('f',64),intents),"foreign control plan pin denied");
            // Appending one space changes the bytes without changing the JSON's meaning. Pinning
            // it with its own hash shows that decoding rejects a non-canonical encoding even when
            // the pin agrees.
            byte[] noncanonical=[.. raw,(byte)' '];
            Denied(()=>NativeRecoveredControlInputs.DecodeCore(noncanonical,Hash(noncanonical),intents),"self-pinned noncanonical control map denied");
            // Only the first copy's relative path is replaced and the result is re-pinned, so the
            // denial must come from checking against the intents rather than from the pin.
            ControlRecoveryPlan changed=plan with {Copies=[.. plan.Copies.Select((c,i)=>i==0?c with {RelativePath="foreign/document.bin"}:c)]};
            byte[] changedRaw=JsonSerializer.SerializeToUtf8Bytes(changed);
            Denied(()=>NativeRecoveredControlInputs.DecodeCore(changedRaw,Hash(changedRaw),intents),"self-pinned changed historical copy mapping denied");
            // A self-pinned plan carrying RemovalAuthorization GRANTED must fail decoding, so a
            // decoded plan cannot carry a removal grant.
            byte[] grant=JsonSerializer.SerializeToUtf8Bytes(plan with {RemovalAuthorization="GRANTED"});
            Denied(()=>NativeRecoveredControlInputs.DecodeCore(grant,Hash(grant),intents),"self-pinned control removal grant denied");
        });
        // Builds a capture plan from the encoded uninstall request and a data-intent copy sized
        // exactly at 4 MiB, testing the size limit and the scope rule at their boundaries.
        UninstallApprovalChecks.Run(false,false,false,true,false,false,false,false,false,false,(request,catalog,profiles,configs,now)=>{
            // Both copies are placed in the parent directory of the versions root.
            string versions=Path.GetDirectoryName(request.VersionsRoot)!;
            byte[] requestRaw=InstallationUninstall.Encode(request);
            string requestPin=Hash(requestRaw);
            ControlTrustCopy original=Copy(Path.Combine(versions,"bound-request.json"),"UNINSTALL_REQUEST",requestRaw.Length,requestPin,[]);
            // 4L*1024*1024 is 4,194,304 bytes, the size this section expects to be accepted.
            ControlTrustCopy data=Copy(Path.Combine(versions,"bound-data-intents.sqlite"),"RECOVERY_DATA_INTENTS",4L*1024*1024,new string('a',64),[]);
            ControlTrustCapturePlan plan=NativeControlTrustCapture.PlanCore(requestPin,new string('b',64),[original,data]);
            Pass(plan.Copies.Length==2 && plan.RemovalAuthorization=="NOT_GRANTED","4MiB recovery data intent dependency is bounded metadata without a native grant");
            // One byte more, 4,194,305, must be refused.
            Denied(()=>NativeControlTrustCapture.PlanCore(requestPin,new string('b',64),[original,data with{Original=data.Original with{Bytes=4L*1024*1024+1}}]),"recovery data intent over 4MiB denied");
            // The data-intent copy is global, with empty scopes; giving it the first profile's
            // scope must be refused.
            Denied(()=>NativeControlTrustCapture.PlanCore(requestPin,new string('b',64),[original,data with{Scopes=[profiles[0].Scope]}]),"global recovery data anchor cannot claim a member scope");
        });
        // Replays the uninstall's control files entirely from numbered copies while the originals
        // are deleted. It then checks signature verification against a later time, a corrupted
        // signature and a foreign key.
        UninstallApprovalChecks.Run(false,false,false,true,false,false,false,false,false,false,(request,catalog,profiles,configs,now)=>{
            CopiedControlFixture fixture=new CopiedControlFixture();
            fixture.request=request;fixture.now=now;
            fixture.root=Path.Combine(Path.GetDirectoryName(fixture.request.VersionsRoot)!,"independent-copied-profile-fixture");
            Directory.CreateDirectory(fixture.root);
            // The map from original path to copy uses the catalog store's path comparer, and the
            // originals dictionary and later lookups use the same comparer.
            fixture.paths=new(InstallationProfileCatalogStore.Paths);
            fixture.rows=[];
            fixture.n=0;
            // The catalog, lock and registry copies are produced by the store encoders from the
            // in-memory catalog rather than read from disk.
            fixture.Remember(InstallationProfileCatalogStore.PathFor(fixture.request.VersionsRoot),"INSTALLATION_CATALOG",[],InstallationProfileCatalogStore.Encode(catalog,fixture.request.VersionsRoot,fixture.request.OwnerSid),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            fixture.Remember(InstallationProfileCatalogStore.LockPath(fixture.request.VersionsRoot),"INSTALLATION_CATALOG_LOCK",[],InstallationProfileCatalogStore.LockBytes(catalog),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            fixture.Remember(InstallationActiveAttemptStore.RegistryPath(fixture.request.VersionsRoot),"INSTALLATION_REGISTRY",[],InstallationActiveAttemptStore.RegistryBytes(catalog),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            List<SourceIdentityRoster> rosters=[];
            // Members, profiles and configs are indexed in parallel, so the harness must supply
            // them in the same order.
            for(int i=0;i<request.Members.Length;i++){
                UninstallProfileInput m=request.Members[i];
                CollectorProfile p=profiles[i];ProfileUpdateConfiguration c=configs[i];
                SourceScope scope=p.Scope;
                fixture.Remember(m.Runtime.ProfilePath,"REGISTERED_PROFILE",[scope],File.ReadAllBytes(m.Runtime.ProfilePath),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
                fixture.Remember(p.PolicyPath,"P1_POLICY",[scope],File.ReadAllBytes(p.PolicyPath),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
                fixture.Remember(p.IssuerPublicKeyPath,"P1_ISSUER",[scope],File.ReadAllBytes(p.IssuerPublicKeyPath),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
                // The state copy comes from a freshly initialized version store at the fixture's
                // own path, seeded with the current configuration, but it is recorded under the
                // member's runtime state path.
                string original=Path.Combine(fixture.root,"state-"+i.ToString()+".sqlite");
                ProfileVersionStore.InitializeNew(original,c.Current,null);
                fixture.Remember(m.Runtime.StatePath,"PROFILE_VERSION_STATE",[scope],File.ReadAllBytes(original),"CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT");
                fixture.Remember(m.Runtime.ConfigurationPath,"PROFILE_CONFIGURATION",[scope],File.ReadAllBytes(m.Runtime.ConfigurationPath),"CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT");
                fixture.Remember(c.JournalPath,"UPDATE_ACCEPTANCE_SQLITE",[scope],File.ReadAllBytes(c.JournalPath),"SIGNED_READBACK_REQUIRED_NO_NATIVE_GRANT");
                // Trust metadata is copied so it can be read, but the TRUST_METADATA_ONLY role
                // keeps it out of the candidate list below. A file shared by several members is
                // copied once, because Remember ignores repeated paths.
                foreach(string trustMetadata in new[]{m.ReleasePublicKeyPath,m.ApprovalPath,m.SignaturePath,m.CleanupManifestPath,m.RevocationReceiptPath}) fixture.Remember(trustMetadata,"TRUST_METADATA_ONLY",[],File.ReadAllBytes(trustMetadata),"NOT_A_CONTROL_CANDIDATE");
                // Each roster's validity window runs from one minute before to twenty minutes
                // after the fixture time.
                rosters.Add(new SourceIdentityRoster("cylavan.source-identity-roster.v1",new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1",request.UninstallId,request.InstallationId,request.CatalogSha256,scope,c.Context.PolicySha256,p.SourceKeyId,p.ClientCertificateSha256),true,p.SourceKeyId,[new SourceCertificateIdentity(p.SourceKeyId,p.ClientCertificateSha256,new string('c',64))],[],fixture.now.AddMinutes(-1),fixture.now.AddMinutes(20),"REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT"));
            }
            UninstallDraftRequest draft=new("cylavan.uninstall-draft-request.v1",request.UninstallId,request.InstallationId,request.VersionsRoot,request.OwnerSid,request.CatalogSha256,[.. request.Members.Select(m=>m.Runtime)]);
            InventoryControlFile[] candidates=[.. fixture.rows.Where(r=>r.Role!="TRUST_METADATA_ONLY")];
            // Only originals that exist at this point are saved, so the finally block restores
            // exactly these and creates no file that was absent at the start.
            Dictionary<string,byte[]> originals=fixture.paths.Keys.Where(File.Exists).ToDictionary(p=>p,File.ReadAllBytes,InstallationProfileCatalogStore.Paths);
            try{
                // Deleting the originals before replay shows that the reader resolves every input
                // through fixture.Path.
                foreach(string source in originals.Keys) File.Delete(source);
                // The origin callback throws, so any fallback to an original file fails the check;
                // the last argument does nothing.
                CopiedControlProfile[] recovered=CopiedControlReplay.ReadCore(draft,candidates,fixture.Path,rosters.ToArray(),(_,_,_)=>throw new Exception("unexpected origin"),()=>{});
                InstallationProfileCatalog copiedCatalog=InstallationProfileCatalogStore.Decode(fixture.File(InstallationProfileCatalogStore.PathFor(fixture.request.VersionsRoot)),fixture.request.VersionsRoot,fixture.request.OwnerSid);
                // Passes only if two profiles are recovered and none of the deleted originals has
                // reappeared.
                Pass(recovered.Length==2 && originals.Keys.All(p=>!File.Exists(p)),"typed profiles policy signatures state configuration and journals replay with critical original files actually absent");
                for(int i=0;i<recovered.Length;i++){
                    UninstallProfileInput m=request.Members[i];
                    // Recovered profiles are matched to members by profile path, so the check does
                    // not depend on ReadCore's output order.
                    CopiedControlProfile r=recovered.Single(candidate=>candidate.ProfilePath==m.Runtime.ProfilePath);
                    RecoveredControlTrustVerification.VerifySignedProfileCore(request,m,r,copiedCatalog,fixture.File,fixture.Path,fixture.now);
                    Pass(true,"copied actual P256 original uninstall and revocation plus copied current SQL acceptance verify together "+i);
                    // The same inputs, evaluated two hours after the fixture time, must be
                    // refused.
                    Denied(()=>RecoveredControlTrustVerification.VerifySignedProfileCore(request,m,r,copiedCatalog,fixture.File,fixture.Path,fixture.now.AddHours(2)),"expired original approval cannot pass independent signature replay "+i);
                    // The copied signature is overwritten with 64 zero bytes and restored right
                    // after the denial, so later iterations and checks read the valid file.
                    byte[] saved=fixture.File(m.SignaturePath);File.WriteAllBytes(fixture.Path(m.SignaturePath),new byte[64]);
                    Denied(()=>RecoveredControlTrustVerification.VerifySignedProfileCore(request,m,r,copiedCatalog,fixture.File,fixture.Path,fixture.now),"corrupted copied uninstall signature denied "+i);
                    File.WriteAllBytes(fixture.Path(m.SignaturePath),saved);
                    using ECDsa other=ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    // A freshly generated P-256 key differs from the release key, so SQL history
                    // verification must reject its public key.
                    Denied(()=>RecoveredControlTrustVerification.VerifySqlHistoryCore(r.Configuration,r.Promotions,other.ExportSubjectPublicKeyInfo(),fixture.Path),"foreign copied SQL release key denied "+i);
                }
                Pass(originals.Keys.All(p=>!File.Exists(p)),"signature and SQL verification never recreate or read historical original paths");
            } finally { foreach(KeyValuePair<string,byte[]> entry in originals) File.WriteAllBytes(entry.Key,entry.Value); }
        });
        // Copies each distinct journal referenced by the configuration and its promotions to a
        // file named i.sqlite in a sibling directory. It then deletes the originals and verifies
        // the signed history through the path map.
        SignedProfileHistoryChecks.Run((configuration,promotions,release)=>{
            string root=Path.Combine(Path.GetDirectoryName(configuration.JournalPath)!,"independent-signed-sql-copies");
            Directory.CreateDirectory(root);
            // Previous and current journals are deduplicated with the path comparer, so a journal
            // shared by several promotions is copied and restored once. The dictionary's key order
            // also sets the copy numbers.
            Dictionary<string,byte[]> originals=promotions.Select(p=>p.Previous.JournalPath).Append(configuration.JournalPath).Distinct(InstallationProfileCatalogStore.Paths).ToDictionary(p=>p,File.ReadAllBytes,InstallationProfileCatalogStore.Paths);
            Dictionary<string,string> paths=originals.Keys.Select((p,i)=>(p,Path.Combine(root,i.ToString()+".sqlite"))).ToDictionary(p=>p.Item1,p=>p.Item2,InstallationProfileCatalogStore.Paths);
            foreach(KeyValuePair<string,byte[]> entry in originals) File.WriteAllBytes(paths[entry.Key],entry.Value);
            try{
                foreach(string source in originals.Keys) File.Delete(source);
                RecoveredControlTrustVerification.VerifySqlHistoryCore(configuration,promotions,release.ExportSubjectPublicKeyInfo(),p=>paths[p]);
                Pass(promotions.Length==3 && originals.Keys.All(p=>!File.Exists(p)),"three real P256 signed historical SQL transitions including rollback verify from copies while all four original journals absent");
                ConfigurationHandoffReceipt first=promotions[0];string path=paths[first.Previous.JournalPath];byte[] saved=File.ReadAllBytes(path);
                // With pooling off, disposing the connection releases its file handle before the
                // saved bytes are written back.
                SqliteConnectionStringBuilder builder=new() { DataSource=path,Mode=SqliteOpenMode.ReadWrite,Pooling=false };
                // Zeroing the signature blob of every row in the first promotion's
                // previous-journal copy must make verification fail.
                using(SqliteConnection connection=new(builder.ToString())){connection.Open();using SqliteCommand command=connection.CreateCommand();command.CommandText="UPDATE accepted SET signature=zeroblob(64);";command.ExecuteNonQuery();}
                Denied(()=>RecoveredControlTrustVerification.VerifySqlHistoryCore(configuration,promotions,release.ExportSubjectPublicKeyInfo(),p=>paths[p]),"changed actual copied historical SQL signature denied");
                File.WriteAllBytes(path,saved);
                // Resolving the first previous journal to the current journal's copy supplies
                // valid data from the wrong epoch, which must be refused.
                Denied(()=>RecoveredControlTrustVerification.VerifySqlHistoryCore(configuration,promotions,release.ExportSubjectPublicKeyInfo(),p=>p==first.Previous.JournalPath?paths[configuration.JournalPath]:paths[p]),"swapped copied historical journal epoch denied");
                Pass(originals.Keys.All(p=>!File.Exists(p)),"historical SQL signature denial does not touch missing originals");
            } finally { foreach(KeyValuePair<string,byte[]> entry in originals) File.WriteAllBytes(entry.Key,entry.Value); }
        });
        // Outside Windows, both native entry points must throw PlatformNotSupportedException even
        // when given null inputs. Adding the running check count makes each label unique, and any
        // other exception type escapes.
        if(!OperatingSystem.IsWindows()) foreach(Action native in new Action[]{()=>NativeRecoveredControlInputs.OpenWindows(null!,null),()=>InstallationUninstallRecoveredVerification.VerifyWindows(null!,null!,null!)}) {bool denied=false;try{native();}catch(PlatformNotSupportedException){denied=true;} Pass(denied,"independent native verifier denies Linux before input access "+checks.Count.ToString());}
        // Every field except Checks is a fixed string; only Checks reflects the checks that
        // actually ran.
        return new{Status="RECOVERED_SIGNATURE_SQL_COMPONENT_PASS",Checks=checks,Profiles="ACTUAL_P256_ORIGINAL_APPROVAL_REVOCATION_AND_THREE_SQL_HISTORY_TRANSITIONS",CriticalOriginals="ACTUALLY_ABSENT_DURING_COMPONENT_REPLAY",Deletion="NOT_RUN",Native="IMPLEMENTED_WINDOWS_NOT_RUN",TypedMap="NOT_ADMITTED",LiveDequeue="NOT_IMPLEMENTED",DependencyOrder="NOT_RUN"};
    }
    /// <summary>
    /// Delegates to the package phase's hash, so the pins computed here are comparable with those
    /// the decoders check.
    /// </summary>
    internal static string Hash(byte[] bytes) => UninstallPackagePhase.Hash(bytes);
    /// <summary>
    /// The relative name is the hash of kind, a newline and the path, plus ".bin", so the same kind
    /// and path always give the same name. Every copy built here carries NOT_GRANTED.
    /// </summary>
    internal static ControlTrustCopy Copy(string path,string kind,long bytes,string pin,SourceScope[] scopes) => new(Hash(Encoding.UTF8.GetBytes(kind+"\n"+path))+".bin",new(path,bytes,pin,"SYNTHETIC_VOLUME_NOT_NATIVE_PROOF","SYNTHETIC_ID"),kind,scopes,"NOT_GRANTED");
    /// <summary>
    /// Holds the shared state of one copy-and-replay run. The paths, root, rows and request fields
    /// must be set before Remember, Path or File is used.
    /// </summary>
    private sealed class CopiedControlFixture{
        internal Dictionary<string,string> paths=null!;
        internal string root=null!;
        internal int n;
        internal List<InventoryControlFile> rows=null!;
        internal InstallationUninstallRequest request=null!;
        internal DateTimeOffset now;
        /// <summary>
        /// Throws KeyNotFoundException for a path that was never remembered.
        /// </summary>
        internal string Path(string source)=>paths[source];
        internal byte[]File(string source)=>System.IO.File.ReadAllBytes(Path(source));
        /// <summary>
        /// The first registration of a path wins; later calls with the same source are ignored even
        /// if their bytes or role differ.
        /// </summary>
        internal void Remember(string source,string role,SourceScope[] scopes,byte[] raw,string semantics){ if(paths.ContainsKey(source))return;
            // The name uses n before it is incremented and the row ID uses it after, so the first
            // copy is named 0000 but its row ID is SYNTHETIC_ID_1.
            string copy=System.IO.Path.Combine(root,(n++).ToString("D4")); System.IO.File.WriteAllBytes(copy,raw);paths[source]=copy;
            rows.Add(new(new(source,raw.LongLength,RecoveredVerificationChecks.Hash(raw),"SYNTHETIC_NOT_NATIVE_VOLUME","SYNTHETIC_ID_"+n.ToString()),role,scopes,semantics,"NOT_GRANTED"));
        }
    }
}
