/*
 * Issues short-lived client certificates for enrollment sources and maps a presented certificate
 * back to its source scope. Issue signs a certificate whose subject name carries the four scope
 * GUIDs. TrustedScope accepts only a certificate issued directly by the given authority and parses
 * that name back into a validated SourceScope.
 */
using System;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;
namespace Ralbevia.Foundation;
public static class EnrollmentCertificates
{
 public static X509Certificate2 Issue(string csrPem,SourceScope scope,X509Certificate2 authority,DateTimeOffset now)
 {
  scope.Validate();
  if(string.IsNullOrEmpty(csrPem)||csrPem.Length>16*1024)throw new ContractException("csr_size");
  var request=CertificateRequest.LoadSigningRequestPem(csrPem,HashAlgorithmName.SHA256,CertificateRequestLoadOptions.Default,null);
  using var key=request.PublicKey.GetECDsaPublicKey();
  // Only a 256-bit ECDSA key on the curve named by this OID is accepted; any other key is refused
  // as source_key.
  if(key is null||key.KeySize!=256||key.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7")throw new ContractException("source_key");
  // The N format writes each GUID as 32 hex digits without dashes, which is the form TrustedScope
  // parses back.
  var certificateRequest=new CertificateRequest($"CN=ralbevia.{scope.TenantId:N}.{scope.ProjectId:N}.{scope.CampaignId:N}.{scope.SourceId:N}",key,HashAlgorithmName.SHA256)
  {CertificateExtensions={new X509BasicConstraintsExtension(false,false,0,true),new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature,true),new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.2")},true)}};
  // The start time is set 30 seconds in the past to allow for small clock differences. The
  // certificate lasts 30 days and gets a random 16-byte serial number.
  return certificateRequest.Create(authority,now.AddSeconds(-30),now.AddDays(30),RandomNumberGenerator.GetBytes(16));
 }
 public static SourceScope?TrustedScope(X509Certificate2 certificate,X509Certificate2 authority)
 {
  using var chain=new X509Chain();chain.ChainPolicy.TrustMode=X509ChainTrustMode.CustomRootTrust;chain.ChainPolicy.CustomTrustStore.Add(authority);
  chain.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;chain.ChainPolicy.DisableCertificateDownloads=true;
  chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.2"));
  // Only the given authority is trusted, with no revocation check and no downloads. The chain must
  // be exactly the leaf plus that authority, matched byte for byte, so a chain through an
  // intermediate is refused.
  if(!chain.Build(certificate)||chain.ChainElements.Count!=2||!chain.ChainElements[1].Certificate.RawData.AsSpan().SequenceEqual(authority.RawData))return null;
  var parts=certificate.GetNameInfo(X509NameType.SimpleName,false).Split('.');
  // Any name not of the form ralbevia followed by four 32-digit N-format GUIDs yields null rather than
  // an exception.
  if(parts.Length!=5||parts[0]!="ralbevia"||!Guid.TryParseExact(parts[1],"N",out var tenant)||!Guid.TryParseExact(parts[2],"N",out var project)||!Guid.TryParseExact(parts[3],"N",out var campaign)||!Guid.TryParseExact(parts[4],"N",out var source))return null;
  var scope=new SourceScope(tenant,project,campaign,source);scope.Validate();return scope;
 }
}
