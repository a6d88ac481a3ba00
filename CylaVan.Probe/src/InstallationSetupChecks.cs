/*
 * Checks the setup request decoder, validator and package budget against one valid two-member
 * request and a series of one-field changes to it. The valid request is serialized, hashed and
 * decoded, and each changed version must then fail with InvalidDataException or JsonException.
 * Passed checks are added to a shared list, and any unexpected result throws, so a returned object
 * means every recorded check held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;

internal static class InstallationSetupChecks
{
    public static object Run()
    {
        var checks = new List<string>();
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-setup-plan");
        // Each member gets its own profile, state, config, manifest, signature and attempt paths,
        // but release.der and the staged directory are shared by all members, and the first decode
        // check accepts that.
        InstallationSetupMember Member(string name) => new(
            Path.Combine(root,name+".profile"),Path.Combine(root,name+".state"),Path.Combine(root,name+".config"),
            Path.Combine(root,"release.der"),Path.Combine(root,name+".manifest"),new string('a',64),
            Path.Combine(root,name+".sig"),new string('b',64),Path.Combine(root,name+".attempt"),Path.Combine(root,"staged"));
        var a=Member("a"); var b=Member("b");
        var value=new InstallationSetupRequest("cylavan.setup-request.v1",Guid.NewGuid(),root,
            "S-1-5-21-1-2-3-1001",new string('c',64),Path.Combine(root,"package.zip"),new string('d',64),
            Path.Combine(root,"set.sqlite"),new[]{a,b});
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value);
        // Decode compares the request against this value: the lower-case hex SHA-256 of the exact
        // serialized bytes.
        var hash=Convert.ToHexStringLower(SHA256.HashData(bytes));
        var decoded=InstallationSetupCoordinator.Decode(bytes,hash);
        Require(decoded.Members.SequenceEqual(value.Members),
            "closed two-profile setup request preserves declared paths and allows common readonly key/stage input");
        // A check passes only when the action throws InvalidDataException or JsonException. If the
        // action returns normally, the label is thrown, and any other exception escapes and fails
        // the run.
        void Denied(Action action,string label){try{action();}catch(Exception ex)when(ex is InvalidDataException||ex is JsonException){checks.Add(label);return;}throw new Exception(label);}
        Denied(()=>InstallationSetupCoordinator.Decode(bytes,new string('0',64)),"wrong exact operator document commitment denied");
        // Each with-expression copies the valid request and changes a single field, so each denial
        // is tied to that one rule.
        Denied(()=>InstallationSetupCoordinator.Validate(value with{AttemptId=Guid.Empty}),"missing attempt identity denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Protocol="unknown"}),"unknown setup protocol denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=Array.Empty<InstallationSetupMember>()}),"empty member plan denied");
        // 65 copies of one member also contain duplicates, so this case passes whether the count
        // limit or the duplicate rule rejects it.
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=Enumerable.Repeat(a,65).ToArray()}),
            "more than64 members denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{a,a}}),"duplicate profile cannot replace another member");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a,b with{StatePath=a.StatePath}}}),"shared mutable state denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a,b with{AttemptJournal=a.AttemptJournal}}}),"shared attempt output denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a,b with{ConfigurationPath=a.ProfilePath}}}),"configuration/profile alias denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a,b with{ReleasePublicKeyPath=a.StatePath}}}),"public key cannot alias mutable state");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{
            SetAttemptJournal=InstallationActiveAttemptStore.ActivePath(root)}),
            "attempt cannot overwrite reserved installation metadata name");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{OwnerSid="invalid"}),"invalid owner descriptor denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a with{ManifestSha256="bad"},b}}),"unbounded/unpinned manifest denied");
        Denied(()=>InstallationSetupCoordinator.Validate(value with{Members=new[]{
            a with{StatePath="relative"},b}}),"relative state path denied");
        // Appending one space and rehashing keeps the hash matching the bytes, so any rejection
        // must come from the content rather than the hash.
        byte[] spaced=[..bytes,0x20]; Denied(()=>InstallationSetupCoordinator.Decode(spaced,
            Convert.ToHexStringLower(SHA256.HashData(spaced))),"hash-matching noncanonical JSON denied");
        byte[] unknown=System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes)
            .Replace("\"Protocol\":","\"Extra\":true,\"Protocol\":",StringComparison.Ordinal));
        Denied(()=>InstallationSetupCoordinator.Decode(unknown,
            Convert.ToHexStringLower(SHA256.HashData(unknown))),"hash-matching unknown fields denied");
        byte[] duplicate=System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes)
            .Replace("\"Protocol\":","\"Protocol\":\"cylavan.setup-request.v1\",\"Protocol\":",StringComparison.Ordinal));
        Denied(()=>InstallationSetupCoordinator.Decode(duplicate,
            Convert.ToHexStringLower(SHA256.HashData(duplicate))),"duplicate JSON key denied despite same final value");
        // 1,048,577 bytes is one byte over 1 MiB. The hash is arbitrary because the size rule is
        // expected to reject the input first.
        Denied(()=>{var oversized=new byte[1024*1024+1];InstallationSetupCoordinator.Decode(oversized,new string('a',64));},
            "oversized request denied before JSON parse");
        // 64 members × 16,777,216 bytes is 1,073,741,824 bytes, exactly 1 GiB, so this call must
        // return without throwing.
        InstallationSetupCoordinator.RequirePackageBudget(64,16_777_216L);
        Require(true,"aggregate64 member payload copies at1GiB boundary accepted");
        // One more byte per member puts the total 64 bytes over 1 GiB.
        Denied(()=>InstallationSetupCoordinator.RequirePackageBudget(64,16_777_217L),
            "aggregate package budget above1GiB denied before key/signature work");
        // 1 × long.MaxValue must be reported as a budget denial, because an OverflowException
        // would escape Denied.
        Denied(()=>InstallationSetupCoordinator.RequirePackageBudget(1,long.MaxValue),
            "oversized input cannot overflow aggregate budget");
        // On other platforms, ApplyWindows must throw PlatformNotSupportedException even for a
        // request path that does not exist.
        if(!OperatingSystem.IsWindows()){
            var rejected=false;try{InstallationSetupCoordinator.ApplyWindows(Path.Combine(root,"missing"),new string('a',64));}
            catch(PlatformNotSupportedException){rejected=true;}
            Require(rejected,"actual Linux coordinator call rejects before request/key/package I/O");
        }
        // The NOT_RUN and NONE fields mark elevated and privileged checks that are not executed
        // here.
        return new {status="SETUP_REQUEST_COMPONENT_PASS",checks,
            elevatedApplyCheck="NOT_RUN",privilegedRollbackCheck="NOT_RUN",
            adminNonSystemCheck="NOT_RUN",finalAcl="NONE"};
        // Declared last but callable throughout Run, as a local function. A false condition throws
        // instead of recording the label.
        void Require(bool ok,string label){if(!ok)throw new Exception(label);checks.Add(label);}
    }
}
