/*
 * Holds the certificates that are trusted to have issued enrollment certificates: one active
 * authority with no end date and up to three retiring authorities, each trusted only until its own
 * cutoff. Load reads the retiring list from a small JSON file of certificate paths and cutoff
 * times. The constructor checks each certificate and keeps its own copy. FindAuthority and
 * TrustedScope then try the roots in the order they were added, active first. The set owns those
 * copies and releases them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
namespace Ralbevia.Foundation;
public sealed class EnrollmentAuthoritySet : IDisposable
{
 public sealed record RetiringAuthority(string CertificatePath,DateTimeOffset TrustUntil);
 /// <summary>
 /// Until is null only for the active authority; a retiring entry stops being used once the clock
 /// reaches its Until.
 /// </summary>
 readonly TimeProvider clock; readonly List<(X509Certificate2 Certificate,DateTimeOffset? Until)> roots=new();
 /// <summary>
 /// Each retiring cutoff must use a zero UTC offset and fall no more than 90 days from now and no
 /// later than its certificate's NotAfter. The count is checked before each add, so the set holds
 /// at most four roots. Any failure disposes the copies already added and then rethrows.
 /// </summary>
 public EnrollmentAuthoritySet(X509Certificate2 active,IEnumerable<(X509Certificate2 Certificate,DateTimeOffset TrustUntil)> retiring,TimeProvider?clock=null){this.clock=clock??TimeProvider.System;try{Add(active,null);foreach(var a in retiring){if(roots.Count>=4||a.TrustUntil.Offset!=TimeSpan.Zero||a.TrustUntil>this.clock.GetUtcNow().AddDays(90)||a.TrustUntil>a.Certificate.NotAfter.ToUniversalTime())throw new ContractException("authority_overlap_invalid");Add(a.Certificate,a.TrustUntil);}}catch{Dispose();throw;}}
 /// <summary>
 /// The certificate must be a CA allowed to sign certificates, and it is refused if its SHA-256
 /// thumbprint or public key matches an existing root. The entry stored is a new certificate built
 /// from the PEM export, so the caller keeps ownership of the object it passed in.
 /// </summary>
 void Add(X509Certificate2 certificate,DateTimeOffset?until){if(!certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(x=>x.CertificateAuthority)||!certificate.Extensions.OfType<X509KeyUsageExtension>().Any(x=>x.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign))||roots.Any(x=>x.Certificate.GetCertHashString(HashAlgorithmName.SHA256)==certificate.GetCertHashString(HashAlgorithmName.SHA256)||x.Certificate.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(certificate.PublicKey.ExportSubjectPublicKeyInfo())))throw new ContractException("authority_invalid");roots.Add((X509Certificate2.CreateFromPem(certificate.ExportCertificatePem().AsSpan()),until));}
 /// <summary>
 /// A retiring root is skipped from the instant the clock equals its cutoff, and the first root
 /// that chains the certificate is returned.
 /// </summary>
 public X509Certificate2?FindAuthority(X509Certificate2 certificate){foreach(var a in roots){if(a.Until is{} until&&clock.GetUtcNow()>=until)continue;if(EnrollmentCertificates.TrustedScope(certificate,a.Certificate)is not null)return a.Certificate;}return null;}
 public SourceScope?TrustedScope(X509Certificate2 certificate){var a=FindAuthority(certificate);return a is null?null:EnrollmentCertificates.TrustedScope(certificate,a);}
 public static EnrollmentAuthoritySet Load(X509Certificate2 active,string? path){if(path is null)return new(active,Array.Empty<(X509Certificate2,DateTimeOffset)>());
  // The configuration is limited to 16 KiB and three entries, which fits the constructor's limit
  // of four roots including the active one.
  const int MaxBytes=16*1024;if(new FileInfo(path).Length>MaxBytes)throw new ContractException("authority_configuration_size");var source=File.ReadAllText(path);CanonicalJson.Encode(source);var values=JsonSerializer.Deserialize<RetiringAuthority[]>(source,PolicyVerifier.JsonOptions)??throw new ContractException("authority_configuration_invalid");if(values.Length>3)throw new ContractException("authority_configuration_size");
  // Relative certificate paths resolve against the configuration file's directory. A file is
  // refused if it contains the text PRIVATE KEY or does not hold exactly one certificate block.
  // The finally disposes these temporary objects because the constructor keeps its own copies.
  var items=new List<(X509Certificate2 Certificate,DateTimeOffset TrustUntil)>();try{foreach(var value in values){var pemPath=Path.GetFullPath(value.CertificatePath,Path.GetDirectoryName(Path.GetFullPath(path))!);if(new FileInfo(pemPath).Length>MaxBytes)throw new ContractException("authority_certificate_size");var pem=File.ReadAllText(pemPath);if(pem.Contains("PRIVATE KEY",StringComparison.Ordinal)||pem.Split("-----BEGIN CERTIFICATE-----").Length!=2)throw new ContractException("authority_public_only");items.Add((X509Certificate2.CreateFromPem(pem.AsSpan()),value.TrustUntil));}return new(active,items);}finally{foreach(var item in items)item.Certificate.Dispose();}
 }
 public void Dispose(){foreach(var item in roots)item.Certificate.Dispose();roots.Clear();}
}
