/*
 * Checks, encodes, signs and verifies a roster that lists source certificates and key rotations
 * bound to one identity request. Encode validates the roster and serializes it. Sign signs those
 * bytes with an ECDSA issuer key. EncodeSigned rechecks the roster and the signature text, then
 * serializes the signed wrapper. Verify reverses this path: it checks the hash pin, parses,
 * requires a byte-identical re-encoding, checks the signature, matches the request and checks the
 * time window, throwing ContractException with a short code on any failure.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Ralbevia.Foundation;
public sealed record SourceRotationIdentity(Guid OperationId,string ParentSourceKeyId,string? SourceKeyId,string SpkiSha256,string? CertificateSha256,string State);
public sealed record SourceIdentityRoster(string Protocol,SourceIdentityRosterRequest Request,bool SourceRevoked,string ActiveSourceKeyId,SourceCertificateIdentity[] Certificates,SourceRotationIdentity[] Rotations,DateTimeOffset IssuedAt,DateTimeOffset ExpiresAt,string Status);
public sealed record SignedSourceIdentityRoster(string Protocol,SourceIdentityRoster Roster,string Signature);
public static class SourceIdentityRosterProof
{
 /// <summary>
 /// Size cap of 1048576 bytes, applied both to the roster encoding and to the signed encoding.
 /// </summary>
 public const int Maximum=1048576;
 public const string RequestProtocol="cylavan.source-identity-roster-request.v1",RosterProtocol="cylavan.source-identity-roster.v1",SignedProtocol="cylavan.signed-source-identity-roster.v1",Status="REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT";
 public static JsonSerializerOptions Json=>SourceRevocationProof.Json;
 static void Require(bool ok,string code){ if(!ok)throw new ContractException(code); }
 /// <summary>
 /// Accepts exactly 64 characters of digits or lowercase a-f, so each hash has a single spelling.
 /// </summary>
 static bool Pin(string? value)=>value is{ Length:64}&&value.All(c=>char.IsAsciiHexDigitLower(c)||char.IsAsciiDigit(c));
 /// <summary>
 /// Requires a letter first and at most 96 characters; \A and \z reject a trailing newline that $
 /// would allow.
 /// </summary>
 static bool Key(string? value)=>value is{ Length:>0 and<=96}&&Regex.IsMatch(value,"\\A[A-Za-z][A-Za-z0-9_.:-]{0,95}\\z");
 public static void Validate(SourceIdentityRosterRequest? request){
  // A null request fails here, so the dereferences below are never reached.
  Require(request is not null&&request.Protocol==RequestProtocol,"source_identity_request");
  // The roster request has the same identity shape as the revocation request; reuse its validator.
  SourceRevocationProof.Validate(new SourceRevocationRequest("cylavan.source-revocation-request.v1",request.UninstallId,request.InstallationId,request.CatalogSha256,request.Scope,request.PolicySha256,request.SourceKeyId,request.ClientCertificateSha256,new string('0',64)));
 }
 public static byte[] Encode(SourceIdentityRoster? value){
  Require(value is not null&&value.Protocol==RosterProtocol&&value.Status==Status,"source_identity_roster");Validate(value.Request);
  // Needs at least one certificate and at most 4096 entries in total; 4000 certificates plus 97
  // rotations fails.
  Require(Key(value.ActiveSourceKeyId)&&value.Certificates is{ Length:>0 and<=4096}&&value.Rotations is{ Length:<=4096}&&value.Certificates.Length+value.Rotations.Length<=4096,"source_identity_bound");
  string? last=null;var certificates=new Dictionary<string,SourceCertificateIdentity>(StringComparer.Ordinal);var keySpki=new Dictionary<string,string>(StringComparer.Ordinal);
  // Hashes must be strictly ascending by ordinal comparison, which rejects duplicates before
  // Dictionary.Add could throw on them.
  foreach(var c in value.Certificates){Require(c is not null&&Key(c.SourceKeyId)&&Pin(c.CertificateSha256)&&Pin(c.SpkiSha256),"source_identity_certificate");Require(last is null||string.CompareOrdinal(last,c.CertificateSha256)<0,"source_identity_order");last=c.CertificateSha256;certificates.Add(c.CertificateSha256,c);
   // Every certificate for the same key id must carry the same SPKI hash.
   if(keySpki.TryGetValue(c.SourceKeyId,out var seen))Require(seen==c.SpkiSha256,"source_identity_key_binding");else keySpki.Add(c.SourceKeyId,c.SpkiSha256);
  }
  // The active key must own a listed certificate, and the request's client certificate must be
  // listed under the request's key id.
  Require(value.Certificates.Any(c=>c.SourceKeyId==value.ActiveSourceKeyId)&&certificates.TryGetValue(value.Request.ClientCertificateSha256,out var current)&&current.SourceKeyId==value.Request.SourceKeyId,"source_identity_current");
  last=null;
  foreach(var rotation in value.Rotations){
   Require(rotation is not null&&rotation.OperationId!=Guid.Empty&&Key(rotation.ParentSourceKeyId)&&Pin(rotation.SpkiSha256),"source_identity_rotation");
   // Rotations are ordered by the 32-character "N" form of OperationId, strictly ascending.
   string id=rotation.OperationId.ToString("N");Require(last is null||string.CompareOrdinal(last,id)<0,"source_identity_order");last=id;
   Require(keySpki.ContainsKey(rotation.ParentSourceKeyId),"source_identity_parent");
   // A rotation cancelled without a certificate carries no key or certificate; every other allowed
   // state must name a listed certificate whose key id and SPKI hash both match.
   if(rotation.State=="cancelled_without_certificate")Require(rotation.SourceKeyId is null&&rotation.CertificateSha256 is null,"source_identity_rotation");
   else{Require(rotation.State is"prepared"or"activated"or"expired"or"cancelled_with_certificate","source_identity_rotation");Require(Key(rotation.SourceKeyId)&&Pin(rotation.CertificateSha256)&&certificates.TryGetValue(rotation.CertificateSha256,out var c)&&c.SourceKeyId==rotation.SourceKeyId&&c.SpkiSha256==rotation.SpkiSha256,"source_identity_rotation");}
  }
  // Both times must be UTC, and the lifetime must be positive and at most one hour: 10:00 to 11:00
  // passes, 10:00 to 11:00:01 fails.
  Require(value.IssuedAt.Offset==TimeSpan.Zero&&value.ExpiresAt.Offset==TimeSpan.Zero&&value.IssuedAt<value.ExpiresAt&&value.ExpiresAt-value.IssuedAt<=TimeSpan.FromHours(1),"source_identity_time");
  // These bytes are what Sign signs and what Verify recomputes for checking.
  var raw=JsonSerializer.SerializeToUtf8Bytes(value,Json);Require(raw.Length<=Maximum,"source_identity_bound");return raw;
 }
 public static SignedSourceIdentityRoster Sign(SourceIdentityRoster roster,ECDsa issuer){
  // The fixed-field format concatenates r and s at fixed width, and EncodeSigned requires this to
  // be 64 bytes.
  var p=issuer.ExportParameters(false);Require(p.Curve.Oid.Value=="1.2.840.10045.3.1.7","source_identity_key");var signature=issuer.SignData(Encode(roster),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);return new(SignedProtocol,roster,Convert.ToBase64String(signature));
 }
 public static byte[] EncodeSigned(SignedSourceIdentityRoster? value){
  // 88 characters is the base64 length of 64 bytes. Encode is called only to revalidate the
  // roster.
  Require(value is{ Protocol:SignedProtocol,Signature.Length:88},"source_identity_signature");Encode(value.Roster);byte[] signature;try{signature=Convert.FromBase64String(value.Signature);}catch(FormatException){throw new ContractException("source_identity_signature");}
  // The round trip rejects alternative base64 spellings of the same bytes.
  Require(signature.Length==64&&Convert.ToBase64String(signature)==value.Signature,"source_identity_signature");var raw=JsonSerializer.SerializeToUtf8Bytes(value,Json);Require(raw.Length<=Maximum,"source_identity_bound");return raw;
 }
 public static SourceIdentityRoster Verify(byte[]? raw,string? pin,ECDsa issuer,SourceIdentityRosterRequest expected,DateTimeOffset now){
  // Works on a copy, so the bytes hashed against the pin are the same ones parsed and compared.
  Require(raw is{ Length:>0 and<=Maximum},"source_identity_bound");raw=raw.ToArray();Require(Pin(pin)&&Convert.ToHexStringLower(SHA256.HashData(raw))==pin,"source_identity_pin");
  var signed=JsonSerializer.Deserialize<SignedSourceIdentityRoster>(raw,Json)??throw new ContractException("source_identity_roster");
  // Input that does not re-encode to exactly the same bytes is rejected, so one roster has one
  // accepted encoding.
  Require(raw.AsSpan().SequenceEqual(EncodeSigned(signed)),"source_identity_encoding");Validate(expected);
  // The issuer's public key is reimported into a fresh key, and the import must consume every
  // exported byte.
  var subject=issuer.ExportSubjectPublicKeyInfo();using var key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(subject,out var read);
  // The signature covers Encode(roster), the bytes Sign signed, not the wrapper.
  Require(read==subject.Length&&key.ExportParameters(false).Curve.Oid.Value=="1.2.840.10045.3.1.7"&&key.VerifyData(Encode(signed.Roster),Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation),"source_identity_signature");
  Require(JsonSerializer.SerializeToUtf8Bytes(expected,Json).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(signed.Roster.Request,Json)),"source_identity_binding");
  // now must be UTC and lie in the half-open window from IssuedAt up to ExpiresAt.
  Require(now.Offset==TimeSpan.Zero&&signed.Roster.IssuedAt<=now&&now<signed.Roster.ExpiresAt,"source_identity_expiry");
  return signed.Roster;
 }
}
