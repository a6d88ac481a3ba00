/*
 * Self-test suites that drive the installer's setup handoff and the installed collector's argument
 * handling against real temp paths, recording one label per passed check and throwing on the first
 * failure. InstallationSetupHandoffChecks.Run builds a two-member installation set, moves its
 * SQLite journal from prepared through partial to full activation, and commits each profile's
 * configuration and successor journal. It then checks handoff request decoding, receipt encoding
 * and write-once persistence. For crash survival it relaunches the current executable with a
 * phase, target path and fixture receipt, which is the input Crash takes, and expects exit code
 * 79. InstalledRuntimeChecks.Run checks that collector context arguments round trip and that
 * malformed variants are refused.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Updates;

namespace CylaVan.Probe;

internal static class InstallationSetupHandoffChecks {
    /// <summary>
    /// Child-process side of the crash checks: it replays a receipt write and hard-exits with code
    /// 79 the moment WriteNew reports the requested phase, so the parent can inspect exactly what
    /// was durable at that point.
    /// </summary>
    public static void Crash(string phase,string path,string receiptFile){
        var item=JsonSerializer.Deserialize<InstallationSetHandoffReceipt>(File.ReadAllBytes(receiptFile))!;
        // Environment.Exit ends the process without unwinding, so nothing after the named phase
        // runs and no cleanup touches the file.
        InstallationSetupHandoff.WriteNew(path,item,()=>{},point=>{if(point==phase)Environment.Exit(79);});
        // Reached only if WriteNew never reports the phase; the resulting failure cannot produce
        // exit code 79, so the parent's check fails.
        throw new Exception("requested handoff crash did not terminate");
    }
    public static object Run(){
        // A unique directory per run keeps fixtures from colliding; the finally block deletes it
        // whether the checks pass or throw.
        string root=Path.Combine(Path.GetTempPath(),"ralbevia-handoff-set-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var checks=new List<string>();
        // Throwing with the label aborts the suite at the first failed expectation, and the label
        // is appended only on success, so checks lists the passes in order.
        void Check(bool ok,string label){
            if(!ok)throw new Exception(label);
            checks.Add(label);
        }
        // Only InvalidDataException, IOException and JsonException count as a denial; any other
        // exception propagates, and an action that succeeds throws the label as a failure.
        void Denied(Action action,string label){
            try{action();}
            catch(Exception ex)when(ex is InvalidDataException or IOException or JsonException){checks.Add(label);return;}
            throw new Exception(label);
        }
        try{
            // One P-256 key is pinned into every member attempt and also signs the successor and
            // configuration journals, so both sides refer to the same authority.
            using var key=ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var binding=InstallationSetAttemptChecks.Fixture(root);
            // Each attempt is rewritten to trust this key's pin, and AttemptSha256 is recomputed
            // from the rewritten attempt so the stored pin matches its content.
            binding=binding with{Members=binding.Members.Select(m=>{var attempt=m.Attempt with{TrustedPublicKeySha256=ProfileConfigurationStore.PublicKeyPin(key)};return m with{Attempt=attempt,AttemptSha256=InstallationAttemptJournal.BindingPin(attempt)};}).ToArray()};
            string journal=Path.Combine(root,"set.sqlite");
            // Computed after the rewrite, so the group pin covers the updated member pins.
            string groupPin=InstallationSetAttemptJournal.BindingPin(binding);
            var prepared=InstallationSetAttemptJournal.BeginCore(journal,binding,()=>{},null);
            // A freshly begun journal has no activations and must not qualify for handoff.
            Denied(()=>InstallationSetupHandoff.RequireActivated(prepared),"prepared group cannot authorize handoff");
            // A record step with no member index or activation, made before any member is
            // activated.
            InstallationSetAttemptJournal.RecordCore(journal,groupPin,binding,null,null,()=>{},null);
            // Member 0 activated while member 1 is not, giving the partial state.
            var partial=InstallationSetAttemptJournal.RecordCore(journal,groupPin,binding,0,InstallationSetAttemptChecks.Activation(binding,0),()=>{},null);
            Denied(()=>InstallationSetupHandoff.RequireActivated(partial),"one activation cannot authorize any group handoff");
            // Activating member 1 as well completes the group.
            var activated=InstallationSetAttemptJournal.RecordCore(journal,groupPin,binding,1,InstallationSetAttemptChecks.Activation(binding,1),()=>{},null);
            InstallationSetupHandoff.RequireActivated(activated);
            // Reaching this point means RequireActivated accepted the full group, so the label is
            // recorded unconditionally.
            Check(true,"actual two-profile SQLite activations qualify metadata handoff preparation");
            Denied(()=>InstallationSetupHandoff.RequireActivated(activated with{Members=[.. activated.Members.Reverse()]}),"changed group progress order denied");
            Denied(()=>InstallationSetupHandoff.RequireActivated(activated with{Members=[activated.Members[0],activated.Members[1] with{Activation=null}]}),"claimed full activation with missing receipt denied");
            var completed=new List<InstallationSetHandoffMember>();
            var setupMembers=new List<InstallationSetupMember>();
            var handoffs=new List<InstallationSetupHandoffMember>();
            // Index 0 and 1 address binding.Members and activated.Members in the same order, which
            // the receipt order checks later rely on.
            for(int index=0;index<2;index++){
                var member=binding.Members[index];
                var attempt=member.Attempt;
                var activation=activated.Members[index].Activation!;
                string oldConfiguration=Path.Combine(root,$"old{index}.sqlite");
                string successor=Path.Combine(root,$"next{index}.sqlite");
                string configurationJournal=Path.Combine(root,$"config{index}.sqlite");
                var scope=attempt.Scope;
                // The context describes the pre-update state: source package and version, with the
                // sequence taken from the activation's previous record.
                var context=new UpdateContext(scope.TenantId,scope.ProjectId,scope.CampaignId,scope.SourceId,attempt.PolicySha256,attempt.FromPackageSha256,Version.Parse(attempt.FromVersion),activation.Previous.Sequence,attempt.Ring,attempt.TrustedKeyId,null);
                // Expected state the configuration store starts from, pointing at the old journal.
                var expected=new ProfileUpdateConfiguration("cylavan.update-configuration.v1",activation.Previous,oldConfiguration,attempt.TrustedPublicKeySha256,context,"CONFIGURED_CAPTURE_PAUSED");
                // Successor state: current activation record, the new journal path, and a context
                // advanced to the target package, target version and attempt sequence.
                var configured=expected with{Current=activation.Current,JournalPath=successor,Context=context with{CurrentPackageSha256=attempt.TargetPackageSha256,CurrentVersion=Version.Parse(attempt.TargetVersion),LastSequence=attempt.Sequence}};
                // The store must hold the expected state before Commit, which swaps from expected
                // to configured.
                ProfileConfigurationStore.InitializeNew(configurationJournal,expected,()=>{});
                // The successor journal is initialized with the configured context and signing key
                // before the commit points at it.
                UpdateAcceptanceJournal.Initialize(successor,configured.Context,key,null);
                // The commit is tied to the attempt's update id and pin, and returns the receipt
                // that goes into the handoff.
                var committed=ProfileConfigurationStore.Commit(configurationJournal,expected,configured,attempt.UpdateId,member.AttemptSha256,key,()=>{},null);
                ProfileConfigurationStore.InspectRecovery(configurationJournal,committed);
                completed.Add(new(member.Profile.ProfilePath,configurationJournal,committed));
                // release.der and staged are shared by both members, while state, manifest and
                // signature paths carry the member index.
                setupMembers.Add(new(member.Profile.ProfilePath,Path.Combine(root,$"state{index}.sqlite"),configurationJournal,Path.Combine(root,"release.der"),Path.Combine(root,$"manifest{index}.json"),attempt.ManifestSha256,Path.Combine(root,$"sig{index}"),attempt.ReceiptSha256,member.AttemptJournal,Path.Combine(root,"staged")));
                handoffs.Add(new(member.Profile.ProfilePath,successor));
            }
            Check(true,"actual separate configuration CAS and initialized successor journals persist both member handoffs");
            var setup=new InstallationSetupRequest("cylavan.setup-request.v1",binding.AttemptId,binding.VersionsRoot,binding.OwnerSid,new string('a',64),Path.Combine(root,"package.zip"),binding.Members[0].Attempt.TargetPackageSha256,journal,[.. setupMembers]);
            var request=new InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1",setup,Path.Combine(root,"receipt.json"),[.. handoffs]);
            // The outer hash is taken over these exact serialized bytes, so Decode checks the
            // document byte for byte rather than after reparsing.
            var raw=JsonSerializer.SerializeToUtf8Bytes(request);
            Check(InstallationSetupHandoff.Decode(raw,Convert.ToHexStringLower(SHA256.HashData(raw))).Handoffs.SequenceEqual(request.Handoffs),"canonical explicit setup handoff request covers both profiles");
            Denied(()=>InstallationSetupHandoff.Decode(raw,new string('0',64)),"wrong outer operator document hash denied");
            Denied(()=>InstallationSetupHandoff.Validate(request with{Protocol="unknown"}),"unknown handoff request protocol denied");
            Denied(()=>InstallationSetupHandoff.Validate(request with{Handoffs=[handoffs[0]]}),"omitted handoff profile denied");
            Denied(()=>InstallationSetupHandoff.Validate(request with{Handoffs=[handoffs[0],handoffs[0]]}),"duplicate profile cannot replace another handoff");
            Denied(()=>InstallationSetupHandoff.Validate(request with{Handoffs=[handoffs[0],handoffs[1] with{NextJournalPath=handoffs[0].NextJournalPath}]}),"shared successor journal denied");
            // Points member 0's successor journal at its own state database path.
            Denied(()=>InstallationSetupHandoff.Validate(request with{Handoffs=[handoffs[0] with{NextJournalPath=setupMembers[0].StatePath},handoffs[1]]}),"successor cannot alias existing mutable state");
            // Uses the active-attempt registry path under VersionsRoot as the receipt target.
            Denied(()=>InstallationSetupHandoff.Validate(request with{ReceiptPath=InstallationActiveAttemptStore.ActivePath(binding.VersionsRoot)}),"global handoff receipt cannot replace active registry");
            // One trailing space changes the bytes, and the hash is recomputed over them, so only
            // a canonical-form check can reject the document.
            var spaced=raw.Concat(new[]{(byte)0x20}).ToArray();
            Denied(()=>InstallationSetupHandoff.Decode(spaced,Convert.ToHexStringLower(SHA256.HashData(spaced))),"hash-matching noncanonical handoff request denied");
            // Replace rewrites every occurrence, so both the outer request and the nested setup
            // request gain an Extra field before their Protocol.
            var unknown=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw).Replace("\"Protocol\":","\"Extra\":true,\"Protocol\":",StringComparison.Ordinal));
            Denied(()=>InstallationSetupHandoff.Decode(unknown,Convert.ToHexStringLower(SHA256.HashData(unknown))),"unknown nested and outer request fields denied");
            var value=new InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1",groupPin,activated,[.. completed],"HANDOFF_RECORDED_CAPTURE_PAUSED","NOT_GRANTED");
            // The pin is the SHA-256 of the canonical receipt bytes, and Inspect compares the
            // stored file against it.
            var receipt=InstallationSetupHandoff.EncodeReceipt(value);
            string pin=Convert.ToHexStringLower(SHA256.HashData(receipt));
            // Counts freshness callbacks; the check after the write expects exactly two, one
            // before reservation and one before flush.
            int fresh=0;
            InstallationSetupHandoff.WriteNew(request.ReceiptPath,value,()=>fresh++);
            var loaded=InstallationSetupHandoff.Inspect(request.ReceiptPath,pin);
            Check(fresh==2&&loaded.Members.Length==2&&loaded.InstallAuthorization=="NOT_GRANTED","durable global receipt checks freshness before reservation and flush and grants no install/resume");
            // A second write to an existing receipt path must fail rather than replace the
            // recorded evidence.
            Denied(()=>InstallationSetupHandoff.WriteNew(request.ReceiptPath,value,()=>{}),"global receipt cannot overwrite existing evidence");
            Denied(()=>InstallationSetupHandoff.Inspect(request.ReceiptPath,new string('0',64)),"wrong expected global receipt commitment denied");
            // The file still matches the original encoding, so neither denied call altered it.
            Check(File.ReadAllBytes(request.ReceiptPath).AsSpan().SequenceEqual(receipt),"denied writes and inspections preserve exact durable receipt bytes");
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{Members=[completed[0]]}),"incomplete configuration set cannot be recorded as handoff");
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{Members=[.. completed.AsEnumerable().Reverse()]}),"cross-profile configuration receipt order denied");
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{InstallAuthorization="GRANTED"}),"caller cannot grant installation permission through receipt");
            // Nested with-expressions change only member 1's current policy hash and keep
            // everything else valid, isolating that single rule.
            var wrong=completed[1] with{Receipt=completed[1].Receipt with{Current=completed[1].Receipt.Current with{Context=completed[1].Receipt.Current.Context with{PolicySha256=new string('0',64)}}}};
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{Members=[completed[0],wrong]}),"successor policy expansion/change denied");
            wrong=completed[1] with{Receipt=completed[1].Receipt with{Current=completed[1].Receipt.Current with{ReleaseKeySha256=new string('0',64)}}};
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{Members=[completed[0],wrong]}),"successor release authority substitution denied");
            wrong=completed[1] with{Receipt=completed[1].Receipt with{Current=completed[1].Receipt.Current with{JournalPath=completed[0].Receipt.Current.JournalPath}}};
            Denied(()=>InstallationSetupHandoff.EncodeReceipt(value with{Members=[completed[0],wrong]}),"cross-profile successor journal reuse denied");
            // Two altered forms of a valid receipt: a trailing space, and an Extra field inserted
            // before each Protocol key.
            byte[][] alteredReceipts=[
                [.. receipt,(byte)0x20],
                Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(receipt).Replace("\"Protocol\":","\"Extra\":true,\"Protocol\":",StringComparison.Ordinal))];
            foreach(var altered in alteredReceipts){
                // checks.Count grows by two per iteration, so each altered file gets a distinct
                // name.
                string bad=Path.Combine(root,$"altered-{checks.Count}.json");
                File.WriteAllBytes(bad,altered);
                Denied(()=>InstallationSetupHandoff.Inspect(bad,Convert.ToHexStringLower(SHA256.HashData(altered))),"hash-matching noncanonical/unknown receipt fields denied");
                // Inspection is read-only, so the rejected bytes must be left exactly as written.
                Check(File.ReadAllBytes(bad).AsSpan().SequenceEqual(altered),"denied read-only receipt inspection cannot repair altered bytes");
            }
            string failure=Path.Combine(root,"fresh-fail.json");
            int calls=0;
            // The second freshness call throws, after reservation has created the file but before
            // any receipt bytes are written.
            Denied(()=>InstallationSetupHandoff.WriteNew(failure,value,()=>{if(++calls==2)throw new InvalidDataException("expired");}),"freshness failure after reservation leaves non-authorizing empty receipt");
            // The reserved file exists with zero length, so nothing resembling a complete receipt
            // was left behind.
            Check(new FileInfo(failure).Length==0,"partial reservation remains empty after freshness denial");
            // Even the hash of empty content does not make an empty reservation acceptable.
            Denied(()=>InstallationSetupHandoff.Inspect(failure,Convert.ToHexStringLower(SHA256.HashData([]))),"empty reserved receipt cannot be inspected as complete");
            string fixture=Path.Combine(root,"crash-fixture.json");
            // The child deserializes this file in Crash; it holds the same receipt value, so the
            // parent can verify the child's output with the same pin.
            File.WriteAllBytes(fixture,receipt);
            foreach(string point in new[]{"reserved","after_flush"}){
                string path=Path.Combine(root,$"crash-{point}.json");
                // No shell, so the crash arguments reach the child as literal argument-list
                // entries.
                var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
                // When hosted by the dotnet executable, the assembly path must come first so the
                // child runs this program.
                if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
                foreach(string argument in new[]{"--setup-handoff-crash",point,path,fixture})start.ArgumentList.Add(argument);
                using var child=Process.Start(start)!;
                // Kill(true) also ends any descendants before the timeout is reported.
                if(!child.WaitForExit(20000)){child.Kill(true);throw new Exception("handoff crash timed out");}
                Check(child.ExitCode==79,"actual handoff child process exit79 at "+point);
                // A crash right after reservation leaves no completed receipt, so Inspect must
                // refuse it.
                if(point=="reserved"){Denied(()=>InstallationSetupHandoff.Inspect(path,pin),"crash before receipt bytes cannot become completed handoff");continue;}
                // After the flush the receipt is complete; it must verify against the parent's pin
                // and still grant nothing.
                Check(InstallationSetupHandoff.Inspect(path,pin).InstallAuthorization=="NOT_GRANTED","actual flushed receipt survives hard exit and still cannot authorize resume");
            }
            if(!OperatingSystem.IsWindows()){
                // Only PlatformNotSupportedException counts as the expected rejection; any other
                // exception propagates and fails the suite.
                bool unsupported=false;try{InstallationSetupCoordinator.ApplyWithHandoffWindows("missing",new string('a',64));}catch(PlatformNotSupportedException){unsupported=true;}Check(unsupported,"actual Linux handoff coordinator rejects before input IO");
            }
            // The crash count of 2 matches the two phases exercised above.
            return new{Ok="SETUP_HANDOFF_COMPONENT_PASS",Checks=checks,ActualCrashChildProcessExit79=2,Install="NOT_RUN",Run="NOT_RUN",NativeWrapper="NOT_IMPLEMENTED",CaptureState="PAUSED",ServerAccepted="NOT_RUN",ForbiddenEffects="NONE"};
        }finally{Directory.Delete(root,true);}
    }
    /// <summary>
    /// Lowercase hex SHA-256, the same digest form as the pins computed inline above.
    /// </summary>
    internal static string Digest(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
}


internal static class InstalledRuntimeChecks {
    public static object Run(){
        var checks=new List<string>();
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
        // Unlike the handoff suite, only InvalidDataException counts as a refusal here.
        void Denied(Action action,string label){try{action();}catch(InvalidDataException){checks.Add(label);return;}throw new Exception(label);}
        // The root is never created, so a later Directory.Exists check can detect any storage IO
        // by the launcher.
        string root=Path.Combine(Path.GetTempPath(),"ralbevia-runtime-"+Guid.NewGuid().ToString("N"));
        // Spaces and a literal $(...) in the profile path test that values pass through
        // unexpanded.
        var context=new InstalledCollectorContext(Path.Combine(root,"profile with spaces $(literal).json"),Path.Combine(root,"state.db"),Path.Combine(root,"versions"),Path.Combine(root,"package.zip"),"S-1-5-21-1-2-3-1001",new string('a',64),Path.Combine(root,"configuration.json"));
        Check(InstalledCollectorContext.Parse(context.Arguments())==context,"complete context round trips without consulting files or granting admission");
        var start=NativeCollectorLauncher.BuildInstalledProcess(Path.Combine(root,"versions",new string('b',64)),context);
        // Eight arguments are the --installation flag followed by the seven context values, in
        // Arguments() order.
        Check(!start.UseShellExecute&&start.ArgumentList.Count==8&&start.ArgumentList[0]=="--installation"&&start.ArgumentList.Skip(1).SequenceEqual(context.Arguments()),"launcher conveys all installation evidence locations as literal arguments without shell or auto-start");
        // Dropping the last of the seven values removes the configuration path.
        Denied(()=>InstalledCollectorContext.Parse(context.Arguments()[..6]),"configuration omission refused");
        Denied(()=>InstalledCollectorContext.Parse([.. context.Arguments(),"extra"]),"additional context arguments refused");
        Denied(()=>InstalledCollectorContext.Parse((context with{ProfilePath="relative"}).Arguments()),"relative profile refused");
        Denied(()=>InstalledCollectorContext.Parse((context with{ConfigurationPath="relative"}).Arguments()),"relative configuration refused");
        // A one-character value is not a valid 64-character pin.
        Denied(()=>InstalledCollectorContext.Parse((context with{PublisherSha256="a"}).Arguments()),"invalid publisher pin refused");
        Denied(()=>InstalledCollectorContext.Parse((context with{OwnerSid="sid"}).Arguments()),"invalid owner SID refused");
        if(!OperatingSystem.IsWindows()){
            foreach(var component in new[]{"UI","CaptureHost","Uploader"}){
                bool invoked=false;bool unsupported=false;
                try{NativeCollectorLauncher.RunComponentWindows(context,component,()=>{invoked=true;return 0;});}catch(PlatformNotSupportedException){unsupported=true;}
                // The callback must not run and the root must still not exist, showing the
                // platform check comes before any other work.
                Check(unsupported&&!invoked&&!Directory.Exists(root),component+" native admission rejects Linux before callback or storage IO");
            }
        }
        return new{Checks=checks,Ok="NOT_RUN",Implemented="IMPLEMENTED_NATIVE_NOT_RUN",ForbiddenEffects="NONE"};
    }
}
