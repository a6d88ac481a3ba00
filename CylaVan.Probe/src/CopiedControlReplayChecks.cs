/*
 * Runs a self-contained check suite for replaying copied installation control files. It builds a
 * synthetic profile, signed policy, catalogue, roster and SQLite stores in a fresh temp directory.
 * Each file is written to a numbered copy and mapped from a historical path under a directory that
 * is never created. Each check appends its label on success or throws with that label on failure.
 * Copies are replayed through CopiedControlReplay.ReadCore, first with tampered inputs that must
 * be rejected, then after a real promotion is committed into the copied stores and their hashes
 * re-recorded.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

static class CopiedControlReplayChecks {
    /// <summary>
    /// Returns an anonymous status object carrying every passed label in order; the first failed
    /// check throws, and the finally block still deletes the temp root.
    /// </summary>
    internal static object Run() {
        List<string> checks = [];
        // A GUID suffix keeps each run's directory unique, so parallel runs cannot share copies.
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-copied-replay-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            // Records the label only when the condition holds; otherwise throws a plain Exception
            // carrying the label, which aborts the whole run.
            void Ok(bool ok, string label) {
                if (!ok) {
                    throw new Exception(label);
                }
                checks.Add(label);
            }
            // Passes only when the action throws one of the four listed exception types. Any other
            // exception escapes the filter and propagates, and a normal return throws the label as
            // a failure.
            void Reject(Action action, string label) {
                try {
                    action();
                } catch (Exception error) when (error is InvalidDataException or ContractException or JsonException or SqliteException) {
                    checks.Add(label);
                    return;
                }
                throw new Exception(label);
            }
            // This directory is never created, so every path under it names a historical location
            // only; the check after the first replay asserts it still does not exist.
            string original = Path.Combine(root, "ORIGINAL_DOES_NOT_EXIST");
            string secureRoot = Path.Combine(original, "versions");
            string profilePath = Path.Combine(original, "profile.json");
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            using ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using ECDsa receiver = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The in-memory profile holds absolute paths under the missing original directory,
            // while the stored copy below keeps only bare file names.
            var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope, Path.Combine(original, "policy.json"), Path.Combine(original, "issuer-public.pem"), new string('a', 64), "synthetic.key", "https://localhost/v1/ingest/batches");
            var stored = profile with { PolicyPath = "policy.json", IssuerPublicKeyPath = "issuer-public.pem" };
            byte[] profileBytes = JsonSerializer.SerializeToUtf8Bytes(stored, PolicyVerifier.JsonOptions);
            // Equality with the absolute-path profile shows the relative names resolve against the
            // profile path's directory, without that directory existing.
            Ok(CopiedControlReplay.ProfileCore(profileBytes, profilePath) == profile, "copied relative profile resolves at original historical location without opening original");
            JsonObject objectJson = JsonNode.Parse(profileBytes)!.AsObject();
            objectJson["foreign"] = true;
            Reject(() => CopiedControlReplay.ProfileCore(JsonSerializer.SerializeToUtf8Bytes(objectJson), profilePath), "unknown copied profile field denied");
            string rawText = Encoding.UTF8.GetString(profileBytes);
            // Dropping the final closing brace and appending a second sourceKeyId yields JSON with
            // a repeated key, which the parser must refuse rather than let the later value win.
            Reject(() => CopiedControlReplay.ProfileCore(Encoding.UTF8.GetBytes(rawText[..^1] + ",\"sourceKeyId\":\"foreign.key\"}"), profilePath), "duplicate copied profile field denied");
            Reject(() => CopiedControlReplay.ProfileCore([], profilePath), "empty copied profile denied");
            // 32 * 1024 + 1 = 32769 zero bytes, one byte past 32 KiB, to probe the size boundary.
            Reject(() => CopiedControlReplay.ProfileCore(new byte[32 * 1024 + 1], profilePath), "oversized copied profile denied");
            var policy = new P1Policy(scope, "1.0.0", now.AddDays(-4), now.AddDays(-4), now.AddDays(-3), now.AddDays(-3), "UTC", 0, 24, Enum.GetValues<DayOfWeek>().ToImmutableArray(), "ralbevia.lab", ["order.save"], Guid.NewGuid(), new string('b', 64), "P1");
            SignedPolicy signedPolicy = PolicyVerifier.Sign(policy, signer);
            // Verifying the freshly signed policy yields the PolicySha256 pin that the roster
            // request and update context both carry.
            string policyPin = PolicyVerifier.VerifyDocument(signedPolicy, signer, scope, "0.0.0").PolicySha256;
            var ctx = new InstalledCollectorContext(profilePath, Path.Combine(original, "state.sqlite"), secureRoot, Path.Combine(original, "package.zip"), "S-1-5-21-101-102-103-1001", new string('b', 64), Path.Combine(original, "config.sqlite"));
            // The registered hash covers the stored relative-path bytes, so the copied profile
            // must match them exactly.
            var catalog = new InstallationProfileCatalog("cylavan.installation-profiles.v1", Guid.NewGuid(), secureRoot, "S-1-5-21-101-102-103-1001", [new RegisteredInstallationProfile(scope, profilePath, profile.PolicyPath, Sha256Hex(profileBytes))]);
            var request = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1", Guid.NewGuid(), catalog.InstallationId, secureRoot, "S-1-5-21-101-102-103-1001", InstallationActiveAttemptStore.CatalogPin(catalog), [ctx]);
            var rosterRequest = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", request.UninstallId, request.InstallationId, request.CatalogSha256, scope, policyPin, stored.SourceKeyId, stored.ClientCertificateSha256);
            // The roster is valid from one minute before now to twenty minutes after.
            var roster = new SourceIdentityRoster("cylavan.source-identity-roster.v1", rosterRequest, true, stored.SourceKeyId, [new SourceCertificateIdentity(stored.SourceKeyId, stored.ClientCertificateSha256, new string('c', 64))], [], now.AddMinutes(-1), now.AddMinutes(20), "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
            // Starts from the store's own path table; Dictionary.Add throws on a repeated key, so
            // each source path can be added only once.
            var paths = new Dictionary<string, string>(InstallationProfileCatalogStore.Paths);
            List<InventoryControlFile> rows = [];
            int serial = 0;
            // The path uses serial before the increment and the synthetic id after it, so the
            // first call writes copy-0 with id SYNTHETIC_ID_1. Size and SHA-256 are recorded from
            // the exact bytes written.
            InventoryControlFile Add(string source,string role,SourceScope[] scopes,byte[] bytes,string semantic){string path=Path.Combine(root,"copy-"+serial++);File.WriteAllBytes(path,bytes);paths.Add(source,path);var row=new InventoryControlFile(new InventoryDataFile(source,bytes.LongLength,Sha256Hex(bytes),"SYNTHETIC_NO_NATIVE_VOLUME","SYNTHETIC_ID_"+serial),role,scopes,semantic,"NOT_GRANTED");rows.Add(row);return row;}
            // Throws KeyNotFoundException for any source that was never added.
            string PathMap(string source)=>paths[source];
            Add(InstallationProfileCatalogStore.PathFor(secureRoot),"INSTALLATION_CATALOG",[],InstallationProfileCatalogStore.Encode(catalog,secureRoot,"S-1-5-21-101-102-103-1001"),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            Add(InstallationProfileCatalogStore.LockPath(secureRoot),"INSTALLATION_CATALOG_LOCK",[],InstallationProfileCatalogStore.LockBytes(catalog),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            Add(InstallationActiveAttemptStore.RegistryPath(secureRoot),"INSTALLATION_REGISTRY",[],InstallationActiveAttemptStore.RegistryBytes(catalog),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            Add(profilePath,"REGISTERED_PROFILE",[scope],profileBytes,"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            Add(profile.PolicyPath,"P1_POLICY",[scope],JsonSerializer.SerializeToUtf8Bytes(signedPolicy,PolicyVerifier.JsonOptions),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            Add(profile.IssuerPublicKeyPath,"P1_ISSUER",[scope],Encoding.UTF8.GetBytes(signer.ExportSubjectPublicKeyInfoPem()),"CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT");
            var active = new ProfileVersion("cylavan.profile-version.v1", scope, profile.PolicyPath, new string('d', 64), "1.0.0", 10, Path.Combine(secureRoot, "initial"));
            var origin = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, policyPin, active.PackageSha256, new Version(1, 0, 0), 10, "lab", "synthetic-release", null);
            var configuration = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", active, Path.Combine(original, "journal.sqlite"), ProfileConfigurationStore.PublicKeyPin(receiver), origin, "CONFIGURED_CAPTURE_PAUSED");
            // Stores are first created at scratch paths, then their bytes are copied in under the
            // historical state and configuration paths.
            string seedState = Path.Combine(root, "state-copy.sqlite"), seedConfiguration = Path.Combine(root, "config-copy.sqlite"), seedResume = Path.Combine(root, "resume-copy.sqlite");
            ProfileVersionStore.InitializeNew(seedState,active);
            ProfileConfigurationStore.InitializeNew(seedConfiguration,configuration,()=>{});
            CaptureResumeAuditStore.InitializeNew(seedResume,()=>{});
            Add(ctx.StatePath,"PROFILE_VERSION_STATE",[scope],File.ReadAllBytes(seedState),"CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT");
            Add(ctx.ConfigurationPath,"PROFILE_CONFIGURATION",[scope],File.ReadAllBytes(seedConfiguration),"CANONICAL_CROSS_STORE_PROFILE_HISTORY_NO_REMOVAL_GRANT");
            // Kept by reference so later steps can alter or re-record this row alone.
            InventoryControlFile resumeRow=Add(profile.PolicyPath+".resume.sqlite","PROFILE_RESUME_SQLITE",[scope],File.ReadAllBytes(seedResume),"CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT");
            var rotation = new RotationOriginJournal(profilePath, profile, Guid.NewGuid(), now.AddMinutes(5), null, null, null, true);
            // The file name embeds the operation id in N format after the policy path.
            InventoryControlFile rotationRow=Add(profile.PolicyPath+".rotation-pending."+rotation.OperationId.ToString("N")+".cancelled","HELD_ROTATION_ORIGIN",[scope],JsonSerializer.SerializeToUtf8Bytes(rotation,PolicyVerifier.JsonOptions),"VERIFIED_BY_SIBLING_ORIGIN_HOLDER");
            var enrollmentId=Guid.NewGuid();
            var enrollment = new EnrollmentOriginJournal("ralbevia.enrollment-origin.v1", enrollmentId, original, "S-1-5-21-101-102-103-1001", scope.TenantId, scope.ProjectId, "https://localhost/", signer.ExportSubjectPublicKeyInfoPem(), "RALBEVIA-"+enrollmentId.ToString("N"), now, "intent", null, null);
            Add(Path.Combine(original,"enrollment-origin.intent.dpapi"),"HELD_ENROLLMENT_ORIGIN",[scope],JsonSerializer.SerializeToUtf8Bytes(enrollment,PolicyVerifier.JsonOptions),"VERIFIED_BY_SIBLING_ORIGIN_HOLDER");
            // An empty file; removing this row later must make replay fail.
            InventoryControlFile lockRow=Add(Path.Combine(original,"enrollment-origin.lock"),"HELD_ENROLLMENT_ORIGIN",[scope],[],"VERIFIED_BY_SIBLING_ORIGIN_HOLDER");
            List<byte[]> plaintexts=[];
            byte[] Unprotect(byte[] cipher,string originalProfile,bool isEnrollment){Ok(originalProfile==profilePath,"origin replay retains original profile entropy context "+plaintexts.Count);byte[] retained=cipher.ToArray();plaintexts.Add(retained);return retained;}
            // Only null falls back to the defaults, so an explicitly empty roster array reaches
            // ReadCore unchanged.
            CopiedControlProfile[] Replay(InventoryControlFile[]? selected=null,SourceIdentityRoster[]? statements=null)=>CopiedControlReplay.ReadCore(request,selected??rows.ToArray(),PathMap,statements??[roster],Unprotect,()=>{});
            var first=Replay().Single();
            Ok(first.Profile==profile&&first.Configuration==configuration&&first.ResumeStores==1&&first.RotationOrigins==1&&first.EnrollmentOrigins==1,"actual copied catalogue profile SQLite history and plaintext origin schemas replay without original namespace");
            Ok(!Directory.Exists(original)&&plaintexts.All(p=>p.All(b=>b==0)),"replay opens no original directory and zeroes origin plaintext after use");
            // Hashes every mapped copy, including entries inherited from the store's path table,
            // before a second replay.
            var beforeReplay = paths.Values.ToDictionary(p => p, p => Sha256Hex(File.ReadAllBytes(p)));
            Replay();
            Ok(beforeReplay.All(p => Sha256Hex(File.ReadAllBytes(p.Key)) == p.Value), "typed replay preserves every copied file byte");
            Reject(()=>Replay(rows.Where(r=>r!=lockRow).ToArray()),"missing copied enrollment lock denied");
            // Records compare by value, so exactly the resume row is swapped for a copy with a
            // different semantic class.
            Reject(()=>Replay(rows.Select(r=>r==resumeRow?r with{SemanticVerification="INCOMPLETE_RESUME_RECOVERY_NO_CLEANUP_MEMBERSHIP"}:r).ToArray()),"copied resume history must match recorded semantic classification");
            Reject(()=>Replay(rows.Select(r=>r==resumeRow?r with{Scopes=[]}:r).ToArray()),"copied resume database scope mismatch denied");
            Reject(()=>Replay(rows.Select(r=>r==rotationRow?r with{SemanticVerification="CALLER_VERIFIED"}:r).ToArray()),"caller flag cannot replace copied origin semantics");
            // Appending the first row again repeats its source path.
            Reject(()=>Replay(rows.Append(rows[0]).ToArray()),"duplicate copied source path denied");
            Reject(()=>Replay(statements:[]),"omitted source roster denied");
            // The appended newline changes size and hash without re-recording the row; the
            // original bytes are restored so later replays start from a matching copy.
            byte[] beforeMutation=File.ReadAllBytes(PathMap(profilePath));File.AppendAllText(PathMap(profilePath),"\n");Reject(()=>Replay(),"modified copied document denied before parser");File.WriteAllBytes(PathMap(profilePath),beforeMutation);
            // After a legitimate change to a copied store, updates the row's size and hash from
            // the copy's current bytes and optionally its semantic class.
            void RerecordSource(string source,string? semantic=null){int at=rows.FindIndex(r=>r.File.Path==source);byte[] raw=File.ReadAllBytes(PathMap(source));rows[at]=rows[at] with{File=rows[at].File with{Bytes=raw.LongLength,Sha256=Sha256Hex(raw)},SemanticVerification=semantic??rows[at].SemanticVerification};}
            // Differs from the real roster only in SourceId.
            var foreignRoster=roster with { Request = roster.Request with { Scope = scope with { SourceId=Guid.NewGuid() } } };
            Reject(()=>Replay(statements:[foreignRoster]),"foreign source roster denied");
            // Target is 1.1.0 at sequence 11 with its own package hash and directory.
            var target=active with{Version="1.1.0",Sequence=11,PackageSha256=new string('e',64),Directory=Path.Combine(secureRoot,"target")};
            // The new journal lives under the temp root and is initialised below, before the
            // configuration commit that references it.
            var targetConfig=configuration with{Current=target,Context=configuration.Context with{CurrentVersion=new Version(1,1,0),LastSequence=11,CurrentPackageSha256=target.PackageSha256},JournalPath=Path.Combine(root,"new-journal.sqlite")};
            UpdateAcceptanceJournal.Initialize(targetConfig.JournalPath,targetConfig.Context,receiver);
            var transaction=Guid.NewGuid();string bindingPin=new string('f',64);
            // State and configuration commit the same transaction id and binding pin, so the copied
            // stores stay correlated for replay.
            ProfileVersionStore.Commit(PathMap(ctx.StatePath),active,target,transaction,bindingPin,()=>{},null);
            // The receipt from this commit feeds the pause marker and resume preparation below.
            var receipt=ProfileConfigurationStore.Commit(PathMap(ctx.ConfigurationPath),configuration,targetConfig,transaction,bindingPin,receiver,()=>{},null);
            // Completion is verified only after both stores have committed the transaction.
            ProfileVersionStore.VerifyCompletion(PathMap(ctx.StatePath),active,target,transaction,bindingPin,()=>{},null);
            var paused=UninstallResumeHistory.Pause(receipt);
            // Prepares, but does not yet verify, the resume activation, leaving that store's
            // history incomplete.
            var activation=CaptureResumeAuditStore.Prepare(PathMap(resumeRow.File.Path),paused,target,()=>{},null);
            // All three stores changed on disk; the resume row is reclassified as incomplete to
            // match its prepared-only state.
            RerecordSource(ctx.StatePath);RerecordSource(ctx.ConfigurationPath);RerecordSource(resumeRow.File.Path,"INCOMPLETE_RESUME_RECOVERY_NO_CLEANUP_MEMBERSHIP");
            InventoryControlFile pauseRow=Add(profile.PolicyPath+".update-paused","PROFILE_LIFECYCLE_MARKER",[scope],PauseMarkerStore.Encode(paused),"CURRENT_UPDATE_PAUSE_BOUND_TO_PROMOTION_NO_REMOVAL_GRANT");
            var recovered=Replay().Single();
            // Replay must report the target configuration and one pause marker while the resume
            // remains incomplete.
            Ok(recovered.Configuration==targetConfig&&recovered.PauseMarkers==1&&recovered.ResumeStores==1,"copied actual promotion pause and prepared resume stay incomplete without cleanup grant");
            // Verifying the activation completes the resume history, so the row returns to the
            // canonical class.
            CaptureResumeAuditStore.Verify(PathMap(resumeRow.File.Path),activation,()=>{},null);
            RerecordSource(resumeRow.File.Path,"CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT");
            // With the resume verified, exactly one promotion must correlate the activation and
            // pause.
            Ok(Replay().Single().Promotions.Length==1,"verified copied resume correlates with complete copied activation promotion and pause");
            // A zeroed hash in the pause row must not be accepted in place of the exact bytes on
            // disk.
            var wrongPause=pauseRow with{File=pauseRow.File with{Sha256=new string('0',64)}};Reject(()=>Replay(rows.Select(r=>r==pauseRow?wrongPause:r).ToArray()),"copied pause metadata cannot replace exact current promotion bytes");
            // On Windows this check is skipped; elsewhere only PlatformNotSupportedException
            // counts as rejection, and any other exception propagates.
            if(!OperatingSystem.IsWindows()){
                bool rejected=false;
                try{CopiedControlReplay.DecryptOriginWindows(null,null,true);}catch(PlatformNotSupportedException){rejected=true;}
                Ok(rejected,"native DPAPI replay rejects Linux before bytes paths or entropy");
            }
            // The status strings report what this fixture does not exercise alongside the passed
            // checks.
            return new{OperationClass="COPIED_CONTROL_REPLAY_COMPONENT_PASS",Checks=checks,SourceOriginStatus="ACTUALLY_ABSENT_IN_PURE_REPLAY_FIXTURE",ProducerPlaintextStatus="PRODUCER_PLAINTEXT_NOT_DPAPI_PROOF",PlatformStatus="NOT_RUN",RealActivationStatus="NOT_IMPLEMENTED",FreshHostProof="NOT_GRANTED",OperationGrantWindow="NOT_RUN"};
        } finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters, matching the hash strings recorded in rows
    /// and catalogue entries.
    /// </summary>
    internal static string Sha256Hex(byte[] raw)=>Convert.ToHexStringLower(SHA256.HashData(raw));
}
