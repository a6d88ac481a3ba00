/*
 * Builds synthetic enrollment-origin producer records in memory and checks how
 * EnrollmentOriginInventory accepts, refuses and chains them. It makes a scope, two P-256 keys, an
 * already-expired initial certificate and an active rotated one, and a P1 policy signed by a
 * throwaway issuer. It also builds a source identity roster that is signed and then verified. Each
 * phase record goes through Bytes and into EnrollmentOriginInventory.Inspect by way of the local
 * Inspect helper, which fills default path, profile member, owner SID, profile, issuer and roster
 * so each case changes one input. The decoded phases then feed RequireSet and MatchKey. Passing
 * labels are collected, and any failed expectation throws with its label.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Enroll;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
internal static class EnrollmentOriginInventoryChecks
{
/// <summary>
/// Returns an anonymous summary that reports how many checks passed rather than their labels.
/// Nothing here writes files, so the paths under root are only strings handed to inspection as
/// bindings.
/// </summary>
internal static object Run()
{
 var checks=new List<string>();
 string root=Path.Combine(Path.GetTempPath(),"ralbevia-enrollment-origin-inventory");
 string profilePath=Path.Combine(root,"profile.json");
 string owner="S-1-5-21-101-102-103-1001";
 using var issuer=ECDsa.Create(ECCurve.NamedCurves.nistP256);
 // sourceKey backs the CSR and the initial certificate, and remoteKey backs the active rotated
 // certificate, so the two identities have different SPKI digests.
 using(var sourceKey=ECDsa.Create(ECCurve.NamedCurves.nistP256))using(var remoteKey=ECDsa.Create(ECCurve.NamedCurves.nistP256)){
  SourceScope scope=new(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
  DateTimeOffset now=DateTimeOffset.UtcNow;
  Guid operation=Guid.NewGuid();
  Guid transition=Guid.NewGuid();
  // The common name carries all four scope GUIDs in "N" form, which is 32 hex digits with no
  // hyphens, in tenant, project, campaign, source order. The check on badNameCert later expects a
  // certificate without this name to be refused.
  string certificateName="ralbevia."+scope.TenantId.ToString("N")+"."+scope.ProjectId.ToString("N")+"."+scope.CampaignId.ToString("N")+"."+scope.SourceId.ToString("N");
  // This certificate was valid from four days ago until three days ago, so it is expired when the
  // checks run. The issued-phase check still expects it to reconcile through the signed roster.
  using var initialCertificate=new CertificateRequest("CN="+certificateName,sourceKey,HashAlgorithmName.SHA256).CreateSelfSigned(now.AddDays(-4),now.AddDays(-3));
  using var activeCertificate=new CertificateRequest("CN="+certificateName,remoteKey,HashAlgorithmName.SHA256).CreateSelfSigned(now.AddMinutes(-1),now.AddHours(1));
  // Certificate fingerprints are lower-case SHA-256 hex of the certificate. Key identities are
  // SHA-256 hex of the DER SubjectPublicKeyInfo.
  string initialCert=initialCertificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
  string activeCert=activeCertificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
  string initialKey=Convert.ToHexStringLower(SHA256.HashData(sourceKey.ExportSubjectPublicKeyInfo()));
  string activeSpki=Convert.ToHexStringLower(SHA256.HashData(remoteKey.ExportSubjectPublicKeyInfo()));
  string initialId="device."+scope.SourceId.ToString("N");
  // The rotated key id is the initial id plus ".r." and the transition GUID, which matches the
  // rotation entry placed in the roster.
  string activeId=initialId+".r."+transition.ToString("N");
  // The policy's dates all lie three or four days in the past. It is signed with issuer, the same
  // key Inspect receives as the trusted issuer by default.
  SignedPolicy policy=PolicyVerifier.Sign(new P1Policy(scope,"1.0.0",now.AddDays(-4),now.AddDays(-4),now.AddDays(-3),now.AddDays(-3),"UTC",0,24,Enum.GetValues<DayOfWeek>().ToImmutableArray(),"ralbevia.lab",new[]{"order.save"}.ToImmutableArray(),Guid.NewGuid(),new string('a',64),"P1"),issuer);
  string csr=new CertificateRequest("CN=RALBEVIA enrollment request",sourceKey,HashAlgorithmName.SHA256).CreateSigningRequestPem();
  // The intent phase has no CSR and no result. The key name is "RALBEVIA-" plus the operation
  // GUID. The later phases are derived with `with`, so all four share operation, directory, owner,
  // tenant, project, origin and issuer.
  EnrollmentOriginRecord intent=new EnrollmentOriginRecord("ralbevia.enrollment-origin.v1",operation,root,owner,scope.TenantId,scope.ProjectId,"https://ralbevia.example/",issuer.ExportSubjectPublicKeyInfoPem(),"RALBEVIA-"+operation.ToString("N"),now.AddDays(-4),"intent",null,null);
  EnrollmentOriginRecord requestRecord=intent with{Phase="csr",CsrPem=csr};
  EnrollmentOriginResult response=new(scope,initialCertificate.ExportCertificatePem(),initialId,policy);
  EnrollmentOriginRecord issued=requestRecord with{Phase="issued",Result=response};
  EnrollmentOriginRecord completed=issued with{Phase="completed"};
  // The profile names the active rotated certificate and key id, not the initial ones, which lets
  // the checks show that historical enrollment is not limited to the current identity.
  CollectorProfile profile=new("ralbevia.synthetic-lab.v1",scope,Path.Combine(root,"policy.json"),Path.Combine(root,"issuer-public.pem"),activeCert,activeId,"https://ralbevia.example/v1/ingest/batches");
  SourceIdentityRosterRequest request=new("cylavan.source-identity-roster-request.v1",Guid.NewGuid(),Guid.NewGuid(),new string('b',64),scope,new string('c',64),activeId,activeCert);
  // Certificates are sorted by fingerprint with ordinal comparison. The single rotation records
  // the move from the initial id to the active id as "activated".
  SourceIdentityRoster roster=new("cylavan.source-identity-roster.v1",request,false,activeId,new[]{new SourceCertificateIdentity(initialId,initialCert,initialKey),new SourceCertificateIdentity(activeId,activeCert,activeSpki)}.OrderBy(c=>c.CertificateSha256,StringComparer.Ordinal).ToArray(),new[]{new SourceRotationIdentity(transition,initialId,activeId,activeSpki,activeCert,"activated")},now.AddMinutes(-1),now.AddMinutes(20),"REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
  var signed=SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(roster,issuer));
  // The roster is replaced by what Verify returns for the signed bytes and their SHA-256 hex, so
  // inspection always receives a verified value.
  roster=SourceIdentityRosterProof.Verify(signed,Convert.ToHexStringLower(SHA256.HashData(signed)),issuer,request,now);
  var a=Inspect(intent);
  var b=Inspect(requestRecord);
  var c=Inspect(issued);
  var d=Inspect(completed);
  // a through d are the decoded intent, csr, issued and completed phases, reused by the chain and
  // key checks below.
  Check(a.Value.SpkiSha256==null&&a.Value.Status.Contains("UNPROVEN",StringComparison.Ordinal),"intent alone never proves key presence or remote completion");
  Check(b.Value.SpkiSha256==initialKey&&b.Value.SourceKeyId==null,"CSR observes actual public identity without invented remote key id");
  Check(c.Value.CertificateSha256==initialCert&&c.Value.SourceKeyId==initialId&&c.Value.SpkiSha256==initialKey,"expired initial P1 and certificate reconcile with live signed remote roster after rotation");
  Check(d.Value.Scope==scope&&d.Value.Status.EndsWith("NO_REMOVAL_GRANT",StringComparison.Ordinal),"completed record validates whole scope without removal grant");
  Check(c.Value.CertificateSha256!=profile.ClientCertificateSha256&&c.Value.SourceKeyId!=profile.SourceKeyId,"historical enrollment is not restricted to active rotated identity");
  Check(EnrollmentOriginInventory.RequireSet(new[]{a,b,c,d})=="COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT","four consistent producer checkpoints form completed chain");
  Check(EnrollmentOriginInventory.RequireSet(new[]{d,c,b,a})=="COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT","chain validation does not depend on filesystem filename ordering");
  Check(EnrollmentOriginInventory.RequireSet(new[]{a,b,c})=="ISSUED_RECORD_CHAIN_LOCAL_COMPLETION_UNPROVEN","issued without completion preserves uncertainty");
  Check(EnrollmentOriginInventory.RequireSet(new[]{a,b}).Contains("UNPROVEN",StringComparison.Ordinal),"CSR without response does not infer completion");
  Check(EnrollmentOriginInventory.RequireSet(new[]{a}).Contains("UNPROVEN",StringComparison.Ordinal),"intent only remains incomplete");
  Check(EnrollmentOriginInventory.RequireSet(Array.Empty<EnrollmentOriginDecoded>())=="NO_ENROLLMENT_RECORD_NO_KEY_OR_REMOTE_ASSERTION","old profiles without journal do not receive invented history");
  // This roster is re-signed with only the active certificate and no rotations. A CSR should still
  // be observed under it, while the issued certificate must be refused.
  SourceIdentityRoster withoutInitial=VerifiedRoster(roster with{Certificates=new[]{new SourceCertificateIdentity(activeId,activeCert,activeSpki)},Rotations=Array.Empty<SourceRotationIdentity>()});
  Check(Inspect(requestRecord,withoutInitial).Value.Status.StartsWith("CSR_WITHOUT_SIGNED_REMOTE_IDENTITY",StringComparison.Ordinal),"unknown CSR remains observed without adopting remote identity");
  Check(Refuses(()=>Inspect(issued,withoutInitial)),"issued certificate missing from signed roster denied");
  // Each entry breaks a single rule. These include a wrong protocol, an empty operation, a foreign
  // directory, owner, tenant, project or key name, a default or non-UTC timestamp, and an origin
  // that is plain HTTP or has userinfo, a query, a fragment or a path. Others put a private-key
  // PEM in the issuer slot, or give a phase a field it must not have or lack one it needs.
  EnrollmentOriginRecord[] bad={intent with{Protocol="other"},intent with{OperationId=Guid.Empty},intent with{Directory=Path.Combine(root,"foreign")},intent with{OwnerSid="S-1-5-21-9"},intent with{TenantId=Guid.NewGuid()},intent with{ProjectId=Guid.NewGuid()},intent with{KeyName="RALBEVIA-other"},intent with{CreatedUtc=default},intent with{CreatedUtc=now.ToOffset(TimeSpan.FromHours(1))},intent with{Origin="http://ralbevia.example/"},intent with{Origin="https://user@ralbevia.example/"},intent with{Origin="https://ralbevia.example/?x=1"},intent with{Origin="https://ralbevia.example/#x"},intent with{Origin="https://ralbevia.example/other"},intent with{IssuerPem=issuer.ExportECPrivateKeyPem()},intent with{CsrPem=csr},intent with{Result=response},requestRecord with{CsrPem=null},requestRecord with{Result=response},issued with{Result=null}};
  foreach(EnrollmentOriginRecord wrong in bad)Check(Refuses(()=>Inspect(wrong)),"malformed producer binding or phase refused");
  // Rejected journal paths are a temporary suffix, a lock file, an unknown phase, a hyphen in
  // place of the dot, and a correct name inside a subdirectory.
  string[] paths={Path.Combine(root,PhasePath("issued")+".tmp"),Path.Combine(root,"enrollment-origin.lock"),Path.Combine(root,"enrollment-origin.unknown.dpapi"),Path.Combine(root,"enrollment-origin-issued.dpapi"),Path.Combine(root,"elsewhere","enrollment-origin.intent.dpapi")};
  foreach(string path in paths)Check(Refuses(()=>Inspect(intent,path:path)),"unknown temporary lock alias or foreign path cannot become journal");
  Check(Refuses(()=>Inspect(intent,member:Path.Combine(root,"renamed.json"))),"producer profile filename binding retained");
  Check(Refuses(()=>Inspect(intent,current:profile with{PolicyPath=Path.Combine(root,"other.json")})),"policy path must match producer directory");
  Check(Refuses(()=>Inspect(intent,current:profile with{IssuerPublicKeyPath=Path.Combine(root,"other.pem")})),"issuer path must match producer directory");
  Check(Refuses(()=>Inspect(intent,current:profile with{IngestUrl="https://other.example/v1/ingest/batches"})),"HTTPS ingest origin mismatch denied");
  Check(Refuses(()=>Inspect(intent,current:profile with{Scope=scope with{CampaignId=Guid.NewGuid()}})),"signed roster full scope mismatch denied");
  using var foreign=ECDsa.Create(ECCurve.NamedCurves.nistP256);
  using var foreignCert=new CertificateRequest("CN="+certificateName,foreign,HashAlgorithmName.SHA256).CreateSelfSigned(now.AddMinutes(-1),now.AddHours(1));
  Check(Refuses(()=>Inspect(intent with{IssuerPem=foreign.ExportSubjectPublicKeyInfoPem()})),"embedded issuer cannot replace actual held P1 issuer");
  Check(Refuses(()=>Inspect(issued with{Result=response with{CertificatePem=foreignCert.ExportCertificatePem()}})),"different actual certificate public key denied");
  using var badNameCert=new CertificateRequest("CN=foreign",sourceKey,HashAlgorithmName.SHA256).CreateSelfSigned(now.AddMinutes(-1),now.AddHours(1));
  string badThumb=badNameCert.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
  // The certificate uses the real source key but has CN=foreign. Its fingerprint is added to a
  // re-signed roster, so only the name rule is left to refuse it.
  SourceIdentityRoster badNameRoster=VerifiedRoster(roster with{Certificates=roster.Certificates.Append(new(initialId,badThumb,initialKey)).OrderBy(x=>x.CertificateSha256,StringComparer.Ordinal).ToArray()});
  Check(Refuses(()=>Inspect(issued with{Result=response with{CertificatePem=badNameCert.ExportCertificatePem()}},badNameRoster)),"certificate name must carry full actual scope even when signed roster contains its fingerprint");
  Check(Refuses(()=>Inspect(issued with{Result=response with{Scope=scope with{SourceId=Guid.NewGuid()}}})),"response source scope mismatch denied");
  Check(Refuses(()=>Inspect(issued with{Result=response with{KeyId=activeId}})),"remote certificate cannot be relabeled as active key");
  // The issuer is substituted in both the record and the trusted key. It still has to fail,
  // because the P1 policy was signed by the original issuer.
  Check(Refuses(()=>Inspect(issued with{IssuerPem=foreign.ExportSubjectPublicKeyInfoPem()},trusted:foreign)),"matching substituted issuer still fails original P1 signature");
  using var p384=ECDsa.Create(ECCurve.NamedCurves.nistP384);
  Check(Refuses(()=>Inspect(requestRecord with{CsrPem=new CertificateRequest("CN=x",p384,HashAlgorithmName.SHA384).CreateSigningRequestPem()})),"non-P256 CSR denied");
  Check(Refuses(()=>Inspect(requestRecord with{CsrPem="invalid"})),"invalid CSR encoding denied");
  var brokenCsr=new CertificateRequest("CN=RALBEVIA enrollment request",sourceKey,HashAlgorithmName.SHA256).CreateSigningRequest();
  // Flipping the low bit of the last DER byte changes the final byte of the signature bit string.
  // The CSR still parses, but its signature no longer verifies.
  brokenCsr[^1]^=1;
  Check(Refuses(()=>Inspect(requestRecord with{CsrPem=PemEncoding.WriteString("CERTIFICATE REQUEST".AsSpan(),brokenCsr)})),"well formed CSR with altered actual signature denied");
  // RequireSet needs intent, then csr, then issued, then completed without gaps or repeats. The
  // earlier passing cases show that input order does not matter.
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{b})),"missing intent denied");
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,c})),"issued requires CSR checkpoint");
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,b,d})),"completed requires issued checkpoint");
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,b,c,c})),"duplicate phase denied");
  Guid other=Guid.NewGuid();
  // The key name is kept consistent with the new operation, so the record is valid alone and only
  // joining it with a's intent is refused.
  var otherInspection=Inspect(requestRecord with{OperationId=other,KeyName="RALBEVIA-"+other.ToString("N")});
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,otherInspection})),"different operation cannot join earlier intent");
  string differentCsr=new CertificateRequest("CN=RALBEVIA enrollment request",foreign,HashAlgorithmName.SHA256).CreateSigningRequestPem();
  var differentCsrInspection=Inspect(requestRecord with{CsrPem=differentCsr});
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,differentCsrInspection,c})),"issued CSR must equal earlier public binding");
  // This certificate uses the same key and full scope name and is added to a re-signed roster, so
  // it inspects cleanly alone. It is refused only when it follows c's different certificate.
  using var differentResultCert=new CertificateRequest("CN="+certificateName,sourceKey,HashAlgorithmName.SHA256).CreateSelfSigned(now.AddDays(-2),now.AddDays(-1));
  string differentResultThumb=differentResultCert.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
  var resultRoster=roster with{Certificates=roster.Certificates.Append(new(initialId,differentResultThumb,initialKey)).OrderBy(x=>x.CertificateSha256,StringComparer.Ordinal).ToArray()};
  var resultSigned=SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(resultRoster,issuer));
  resultRoster=SourceIdentityRosterProof.Verify(resultSigned,Convert.ToHexStringLower(SHA256.HashData(resultSigned)),issuer,request,now);
  var differentResult=Inspect(completed with{Result=response with{CertificatePem=differentResultCert.ExportCertificatePem()}},resultRoster);
  Check(Refuses(()=>EnrollmentOriginInventory.RequireSet(new[]{a,b,c,differentResult})),"completed cannot silently replace issued certificate with another remote recorded certificate");
  // The synthetic native key carries the intent key name and the initial SPKI digest, so the CSR
  // binding in c matches it.
  var native=new NativeKeyIdentity(new(intent.KeyName,"ECDSA_P256",0,0),"unique",initialKey,2,0,"SYNTHETIC_NATIVE_METADATA",null);
  Check(EnrollmentOriginInventory.MatchKey(c.Value,new[]{native})=="NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT","CSR matched to synthetic native named public key only");
  Check(EnrollmentOriginInventory.MatchKey(c.Value,Array.Empty<NativeKeyIdentity>())=="KEY_NOT_OBSERVED_NO_REMOVAL_ASSERTION","missing retired key never asserts removal");
  Check(EnrollmentOriginInventory.MatchKey(a.Value,new[]{native})=="NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN","intent name alone does not prove public identity");
  Check(Refuses(()=>EnrollmentOriginInventory.MatchKey(c.Value,new[]{native with{SpkiSha256=activeSpki}})),"same native name with different public identity denied");
  byte[] extra=Bytes(completed);
  // An extra "verified" property is added to otherwise valid completed-record JSON, and the
  // inspection must refuse it.
  var node=JsonNode.Parse(extra)!.AsObject();
  node["verified"]=true;
  Check(Refuses(()=>EnrollmentOriginInventory.Inspect(JsonSerializer.SerializeToUtf8Bytes(node,PolicyVerifier.JsonOptions),PhasePath("completed"),profilePath,owner,profile,issuer,roster)),"caller verified flag cannot replace actual native holder");
  // A trailing newline keeps the same JSON values but differs from the producer's exact serialized
  // bytes.
  Check(Refuses(()=>EnrollmentOriginInventory.Inspect(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(extra)+"\n"),PhasePath("completed"),profilePath,owner,profile,issuer,roster)),"non producer plaintext encoding denied");
  // The input is 262145 bytes, which is 256 KiB plus one, all zero, and it must be refused.
  Check(Refuses(()=>EnrollmentOriginInventory.Inspect(new byte[262145],PhasePath("completed"),profilePath,owner,profile,issuer,roster)),"plaintext bound enforced before parsing");
  Check(Refuses(()=>EnrollmentOriginInventory.Name("relative","relative/enrollment-origin.intent.dpapi")),"relative producer directory denied");
  // Null inputs are passed on purpose. If OpenWindows returned, the "guard" exception would escape
  // Refuses-free code and fail Run. On Windows this check is skipped.
  if(!OperatingSystem.IsWindows())
  { try{using(NativeEnrollmentOriginInventory.OpenWindows(null,Array.Empty<CollectorProfile>(),Array.Empty<SourceIdentityRoster>())){throw new Exception("guard");}}catch(PlatformNotSupportedException){checks.Add("private native factory denies Linux before input access and I/O");} }
  return new{test="ENROLLMENT_ORIGIN_INVENTORY_COMPONENT_PASS",checks=checks.Count,hint="ACTUAL_PRODUCER_SCHEMA_P256_CSR_EXPIRED_X509_P1_LIVE_SIGNED_ROSTER",nativeVerification="NOT_RUN",batches="NOT_RUN",removal="NOT_GRANTED",approval="NOT_IMPLEMENTED"};

  void Check(bool ok,string name){if(!ok)throw new Exception(name);checks.Add(name);}
  // Returns true only for the listed exception types. Success returns false, and any other
  // exception propagates out of Run.
  bool Refuses(Action action){try{action();return false;}catch(Exception exception)when(exception is InvalidDataException or ContractException or JsonException or CryptographicException or ArgumentException){return true;}}
  string PhasePath(string phase)=>Path.Combine(root,"enrollment-origin."+phase+".dpapi");
  // Defaults the path to the record's own phase file name and fills every other input from the
  // shared fixtures, so each call overrides just what it tests.
  EnrollmentOriginDecoded Inspect(EnrollmentOriginRecord record,SourceIdentityRoster? remote=null,CollectorProfile? current=null,string? path=null,string? member=null,string? sid=null,ECDsa? trusted=null)=>EnrollmentOriginInventory.Inspect(Bytes(record),path??PhasePath(record.Phase),member??profilePath,sid??owner,current??profile,trusted??issuer,remote??roster);
  // Signs and verifies a changed roster with the same issuer, request and clock, so the changed
  // roster passes as genuinely signed.
  SourceIdentityRoster VerifiedRoster(SourceIdentityRoster value)
  {
   var signed=SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(value,issuer));
   return SourceIdentityRosterProof.Verify(signed,Convert.ToHexStringLower(SHA256.HashData(signed)),issuer,request,now);
  }
 }
}
/// <summary>
/// Serializes with PolicyVerifier.JsonOptions. The Inspect helper and the raw-byte checks both rely
/// on this producer encoding.
/// </summary>
internal static byte[] Bytes(EnrollmentOriginRecord record)=>JsonSerializer.SerializeToUtf8Bytes(record,PolicyVerifier.JsonOptions);
}
