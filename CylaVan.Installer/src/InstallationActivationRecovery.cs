/*
 * Finishes an interrupted activation of an installation set on Windows. The input is a recovery
 * document whose SHA-256 must equal a caller-supplied pin. Encode and Decode give that document
 * one canonical JSON form, and RequireBinding ties it to the binding recorded in the set-attempt
 * journal. RecoverCoreWindows holds leases on the document, on every parent directory and on each
 * input file, and reverifies the package, release key, manifest and signature of every member. It
 * then publishes or rereads the target version and activates each member, calling Stable before
 * each mutating step. In rollback mode the mode supplies the activation and the authorization
 * checks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Ralbevia.Updates;

namespace CylaVan.Installer;
/// <summary>
/// Required constructor parameters, nullable annotations and a ban on unknown members make a
/// decoded request match the record exactly. DoesNotReturnIf(false) lets the compiler treat the
/// condition as true after Require returns.
/// </summary>
public static class InstallationActivationRecovery {static readonly JsonSerializerOptions Json=new(){RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};static void Require([DoesNotReturnIf(false)]bool ok,string code)=>InstallationProfileCatalogStore.Require(ok,code);
/// <summary>
/// The pin must be exactly 64 lowercase hex characters, the format Convert.ToHexStringLower gives
/// for a SHA-256 digest.
/// </summary>
internal static byte[] Encode(InstallationActivationRecoveryRequest request){Require(request is not null&&request.Protocol=="cylavan.activation-recovery.v1","activation_recovery_protocol");InstallationSetupCoordinator.Validate(request.Update);Require(request.SetBindingSha256 is {Length:64}&&request.SetBindingSha256.All(c=>char.IsAsciiHexDigitLower(c)),"activation_recovery_pin");
// The 1 MiB cap is the same bound that Decode and the recovery path use when reading.
var bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json);Require(bytes.Length<=1048576,"activation_recovery_bound");return bytes;}
/// <summary>
/// The hash is checked before any parsing, so unpinned bytes never reach the deserializer.
/// </summary>
internal static InstallationActivationRecoveryRequest Decode(byte[] bytes,string pin){Require(bytes is {Length:>0 and<=1048576}&&Convert.ToHexStringLower(SHA256.HashData(bytes))==pin,"activation_recovery_document");
var request=JsonSerializer.Deserialize<InstallationActivationRecoveryRequest>(bytes,Json)??throw new InvalidDataException("activation_recovery_protocol");
// Re-encoding and comparing bytes rejects any variant in whitespace, member order or escaping, so
// each pin matches one request. It also reruns every check in Encode.
Require(bytes.AsSpan().SequenceEqual(Encode(request)),"activation_recovery_encoding");return request;}
/// <summary>
/// The discarded Encode call runs its validations only. The binding must agree with the request on
/// pin, attempt, versions root, owner and member count.
/// </summary>
internal static void RequireBinding(InstallationActivationRecoveryRequest request,InstallationSetAttemptBinding binding,RollbackRecoveryMode? mode=null){var _=Encode(request);mode?.RequirePlan(request.Update,request.SetBindingSha256);InstallationSetAttemptJournal.Validate(binding);var setup=request.Update;Require(InstallationSetAttemptJournal.BindingPin(binding)==request.SetBindingSha256&&binding.AttemptId==setup.AttemptId&&binding.VersionsRoot==setup.VersionsRoot&&binding.OwnerSid==setup.OwnerSid&&binding.Members.Length==setup.Members.Length,"activation_recovery_binding");
// SingleOrDefault throws if two setup members match one path. The comparer match is then confirmed
// by exact string equality. The action must be "update", or "rollback" when a mode is given.
foreach(var member in binding.Members){var expected=setup.Members.SingleOrDefault(m=>InstallationProfileCatalogStore.Paths.Equals(m.ProfilePath,member.Profile.ProfilePath));Require(expected is not null&&expected.ProfilePath==member.Profile.ProfilePath&&expected.AttemptJournal==member.AttemptJournal&&expected.ManifestSha256==member.Attempt.ManifestSha256&&expected.ReceiptSha256==member.Attempt.ReceiptSha256&&member.Attempt.TargetPackageSha256==setup.TargetPackageSha256&&member.Attempt.Action==(mode is null?"update":"rollback"),"activation_recovery_member");}}
/// <summary>
/// Read rejects empty files and files over the maximum, then rewinds. ReadExactly throws if the
/// file yields fewer bytes than its length reported.
/// </summary>
static byte[] Read(FileStream file,int maximum){Require(file.Length>0&&file.Length<=maximum,"activation_recovery_bound");file.Position=0;var bytes=new byte[checked((int)file.Length)];file.ReadExactly(bytes);return bytes;}

/// <summary>
/// Public entry for forward updates, with no rollback mode.
/// </summary>
public static InstallationSetAttemptReceipt RecoverWindows(string documentPath,string documentSha256)=>RecoverCoreWindows(documentPath,documentSha256,null);
/// <summary>
/// Rollback entry: the mode checks the raw document and supplies the activation request.
/// </summary>
internal static InstallationSetAttemptReceipt RecoverRollbackWindows(string documentPath,string documentSha256,RollbackRecoveryMode mode)=>RecoverCoreWindows(documentPath,documentSha256,mode);
static InstallationSetAttemptReceipt RecoverCoreWindows(string documentPath,string documentSha256,RollbackRecoveryMode? mode){
// Every IDisposable acquired below goes into resources and is disposed in reverse order in the
// outer finally.
if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("activation_recovery_requires_native_windows");InstallationProfileCatalogStore.PathValue(documentPath);var resources=new List<IDisposable>();try{
T Owned<T>(T value)where T:IDisposable{resources.Add(value);return value;}
// The document's directory is leased before the document is held and read. Parents gathers each
// member's file directories, the stage path itself and the set-wide directories, removes
// duplicates with the catalog path comparer, and casts away nullability.
Owned(NativeDirectoryLease.AcquireWindows(new[]{Path.GetDirectoryName(documentPath)!}));var document=Owned(NativeCaptureResume.HoldRegular(documentPath,1048576,FileAccess.Read,FileShare.Read,false));var raw=Read(document,1048576);mode?.RequireDocument(raw,documentSha256);var recovery=mode is null?Decode(raw,documentSha256):mode.Activation();var request=recovery.Update;var parents=request.Members.SelectMany(m=>new[]{Path.GetDirectoryName(m.ProfilePath),Path.GetDirectoryName(m.StatePath),Path.GetDirectoryName(m.ConfigurationPath),Path.GetDirectoryName(m.ReleasePublicKeyPath),Path.GetDirectoryName(m.ManifestPath),Path.GetDirectoryName(m.SignaturePath),Path.GetDirectoryName(m.AttemptJournal),m.StagePath}).Append(request.VersionsRoot).Append(Path.GetDirectoryName(request.TargetPackagePath)).Append(Path.GetDirectoryName(request.SetAttemptJournal)).Append(Path.GetDirectoryName(documentPath)).Distinct(InstallationProfileCatalogStore.Paths).Cast<string>().ToArray();
// Directories are leased in batches of 256 and then each is checked to be private to OwnerSid.
foreach(var batch in parents.Chunk(256))Owned(NativeDirectoryLease.AcquireWindows(batch));foreach(var directory in parents)WindowsPrivateDirectory.Validate(directory,request.OwnerSid);
// The package budget is checked against its length before up to 1 GiB is read into memory and
// hashed.
var recorded=InstallationSetAttemptJournal.InspectRecovery(request.SetAttemptJournal,recovery.SetBindingSha256);RequireBinding(recovery,recorded.Binding,mode);var package=Owned(NativeCaptureResume.HoldRegular(request.TargetPackagePath,1073741824,FileAccess.Read,FileShare.Read,false));InstallationSetupCoordinator.RequirePackageBudget(request.Members.Length,package.Length);var packageBytes=Read(package,1073741824);Require(Convert.ToHexStringLower(SHA256.HashData(packageBytes))==request.TargetPackageSha256,"activation_recovery_package");
// Pending feeds the set lease. States keeps the snapshots that Stable compares against later.
var pending=new List<PendingProfileInstallation>();var states=new List<(InstallationSetupMember Member,ProfileVersion From,ProfileVersion To,Guid UpdateId,string AttemptSha256,ProfileUpdateConfiguration Configuration)>();
// The profile file stays held while it is loaded and for the rest of recovery.
foreach(var member in request.Members){Owned(NativeCaptureResume.HoldRegular(member.ProfilePath,32768,FileAccess.Read,FileShare.Read,false));var profile=CylaVan.Windows.CollectorProfile.Load(member.ProfilePath);
// Policy and issuer-key directories come from the loaded profile, so each is leased and validated
// here rather than in the batch above.
foreach(var owned in new[]{Path.GetDirectoryName(profile.PolicyPath)!,Path.GetDirectoryName(profile.IssuerPublicKeyPath)!}){Owned(NativeDirectoryLease.AcquireWindows(new[]{owned}));WindowsPrivateDirectory.Validate(owned,request.OwnerSid);}
// The current version must be exactly the attempt's source under VersionsRoot/<hash>; otherwise
// recovery refuses. The target copies the source with the target's hash, version, sequence and
// directory. A PREPARED_NOT_INSTALLED journal forbids an existing activation state. Recorded
// progress, found by the member's index in the binding, must equal the state with status
// ACTIVATED_CAPTURE_PAUSED.
var bound=recorded.Binding.Members.Single(m=>m.Profile.ProfilePath==member.ProfilePath);var configuration=NativeConfigurationHandoff.ReadWindows(member.ConfigurationPath,profile.Scope,profile.PolicyPath,request.OwnerSid);var from=configuration.Current;var attempt=bound.Attempt;Require(from.PackageSha256==attempt.FromPackageSha256&&from.Version==attempt.FromVersion&&from.Directory==Path.Combine(request.VersionsRoot,attempt.FromPackageSha256),"activation_recovery_handoff_requires_separate_workflow");var to=@from with{PackageSha256=attempt.TargetPackageSha256,Version=attempt.TargetVersion,Sequence=attempt.Sequence,Directory=Path.Combine(request.VersionsRoot,attempt.TargetPackageSha256)};var activationState=ProfileVersionStore.InspectRecoverableActivation(member.StatePath,from,to,attempt.UpdateId,bound.AttemptSha256);Require(recorded.Status!="PREPARED_NOT_INSTALLED"||activationState is null,"activation_recovery_publication_order");var progress=recorded.Members.Single(p=>p.Ordinal==Array.IndexOf(recorded.Binding.Members,bound));Require(progress.Activation is null||(activationState is not null&&progress.Activation==activationState with{Status="ACTIVATED_CAPTURE_PAUSED"}),"activation_recovery_progress");
// The import must consume every byte of the key file, and the key's pin must equal the configured
// ReleaseKeySha256.
var releaseKeyBytes=Read(Owned(NativeCaptureResume.HoldRegular(member.ReleasePublicKeyPath,4096,FileAccess.Read,FileShare.Read,false)),4096);var release=Owned(ECDsa.Create());release.ImportSubjectPublicKeyInfo(releaseKeyBytes,out var releaseBytesRead);Require(releaseBytesRead==releaseKeyBytes.Length&&ProfileConfigurationStore.PublicKeyPin(release)==configuration.ReleaseKeySha256,"activation_recovery_release_authority");
// The signature must be exactly 64 bytes. A rollback authorization may replace the verification
// context. The verified update's action and id must match the recorded attempt.
Owned(NativeCaptureResume.HoldRegular(profile.IssuerPublicKeyPath,16384,FileAccess.Read,FileShare.Read,false));var issuer=Owned(profile.OpenIssuer());var manifest=Read(Owned(NativeCaptureResume.HoldRegular(member.ManifestPath,65536,FileAccess.Read,FileShare.Read,false)),65536);var signature=Read(Owned(NativeCaptureResume.HoldRegular(member.SignaturePath,64,FileAccess.Read,FileShare.Read,false)),64);Require(signature.Length==64&&Convert.ToHexStringLower(SHA256.HashData(manifest))==member.ManifestSha256,"activation_recovery_manifest");var rollback=mode?.Authorize(member.ProfilePath,profile,configuration,release);var context=rollback?.AuthorizedContext??configuration.Context;var update=CollectorUpdateVerifier.Verify(manifest,signature,packageBytes,release,context,DateTimeOffset.UtcNow);rollback?.RequireUpdate(update,DateTimeOffset.UtcNow);Require(update.Action==(mode is null?"update":"rollback")&&update.UpdateId==attempt.UpdateId,"activation_recovery_update");
// Both lists follow request.Members order.
pending.Add(new(member.ProfilePath,configuration.JournalPath,update.UpdateId,member.ManifestSha256,member.ReceiptSha256,manifest,signature,packageBytes,release,issuer,context,rollback));states.Add((member,from,to,attempt.UpdateId,bound.AttemptSha256,configuration));}
// The set lease is built from pending and released when the method exits.
using var installation=InstallationSetLease.AcquireExistingWindows(request.VersionsRoot,request.OwnerSid,pending,DateTimeOffset.UtcNow);
// Stable rechecks the mode, the held document bytes, the journal, each configuration against its
// snapshot, each activation state and every directory's privacy. It runs before each mutating
// step.
void Stable(){mode?.RequireCurrent();BoundedFileReadback.RequireHeld(document,raw,1048576);InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,recovery.SetBindingSha256,installation,false);foreach(var state in states){Require(NativeConfigurationHandoff.ReadWindows(state.Member.ConfigurationPath,state.From.Scope,state.From.PolicyPath,request.OwnerSid)==state.Configuration,"activation_recovery_configuration_changed");ProfileVersionStore.InspectRecoverableActivation(state.Member.StatePath,state.From,state.To,state.UpdateId,state.AttemptSha256);}foreach(var directory in parents)WindowsPrivateDirectory.Validate(directory,request.OwnerSid);}
// The first binding member publishes. The target is treated as published if any entry in
// VersionsRoot matches the target hash pattern. If none exists, that is allowed only for a
// PREPARED_NOT_INSTALLED journal, and the package is then published from the first member's stage
// path.
Stable();var first=recorded.Binding.Members[0];var staged=request.Members.Single(m=>m.ProfilePath==first.Profile.ProfilePath);var leaf=installation.Member(first.Profile.Scope);var published=Directory.EnumerateFileSystemEntries(request.VersionsRoot,request.TargetPackageSha256).Any();Require(published||recorded.Status=="PREPARED_NOT_INSTALLED","activation_recovery_missing_published_package");var versions=published?NativeVersionPublisher.ReadPublishedWindows(leaf,first.AttemptJournal,first.AttemptSha256,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256):NativeVersionPublisher.PublishWindows(installation,request.SetAttemptJournal,recovery.SetBindingSha256,leaf,first.AttemptJournal,first.AttemptSha256,staged.StagePath,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);
// The journal record runs its callback under Stable and a currency check on the versions. Members
// are then activated in binding order, each after a fresh Stable.
try{Stable();InstallationSetAttemptJournal.RecordWindows(request.SetAttemptJournal,recovery.SetBindingSha256,installation,null,null,()=>{Stable();versions.RequireCurrent();});foreach(var bound in recorded.Binding.Members){Stable();var acknowledged=request.Members.Single(m=>m.ProfilePath==bound.Profile.ProfilePath);NativeVersionActivation.ActivateWindows(installation,request.SetAttemptJournal,recovery.SetBindingSha256,acknowledged.StatePath,installation.Member(bound.Profile.Scope),bound.AttemptJournal,bound.AttemptSha256,request.VersionsRoot,request.OwnerSid,request.PublisherCertificateSha256);}
// The final journal read passes true, and every state file must now equal its target version.
// Versions is disposed here; the held resources are released by the outer finally.
Stable();versions.RequireCurrent();var final=InstallationSetAttemptJournal.RequireWindows(request.SetAttemptJournal,recovery.SetBindingSha256,installation,true);InstallationSetupHandoff.RequireActivated(final);foreach(var state in states)Require(ProfileVersionStore.Read(state.Member.StatePath,state.To.Scope,state.To.PolicyPath)==state.To,"activation_recovery_final_state");return final;}finally{versions?.Dispose();}}finally{for(var i=resources.Count-1;i>=0;i--)resources[i].Dispose();}}
}
