/*
 * Records that a run of sequence numbers in one session was purged, and checks that record. A gap
 * is validated, serialized with shared JSON options, canonicalized, then signed or verified with
 * an ECDSA key on one fixed curve. Sign validates against the gap's own scope; Verify checks
 * against a caller-supplied scope and also checks the key id, the signature size and the purge
 * time.
 */
using System;
using System.Linq;
using System.Text.Json;
namespace Ralbevia.Foundation;

public sealed record RetentionGap(
 SourceScope Scope,
 Guid GapId,
 Guid SessionId,
 long FirstSequence,
 long LastSequence,
 string? PreviousHash,
 string LastHash,
 long LastMonotonicMs,
 DateTimeOffset PurgedAt,
 string Reason = "retention_expired")
{
 /// <summary>
 /// The range is inclusive, so first 5 and last 9 gives 5.
 /// </summary>
 public long Count() => LastSequence - FirstSequence + 1;
 public void Validate(SourceScope expected)
 {
  Scope.Validate();
  if (Scope != expected) throw new ContractException("scope_denied");
  // The PreviousHash rule depends on where the range starts: a gap starting at sequence 1 must
  // have no PreviousHash, and any later start must carry one. PurgedAt must have a zero offset.
  if (GapId == Guid.Empty||SessionId == Guid.Empty||FirstSequence < 1||LastSequence < FirstSequence||LastSequence > 9007199254740991L||Count() > 10000000||LastMonotonicMs < 0||LastMonotonicMs > 9007199254740991L||(FirstSequence == 1?PreviousHash != null:!IsHash(PreviousHash))||!IsHash(LastHash)||PurgedAt.Offset != TimeSpan.Zero||Reason != "retention_expired") throw new ContractException("gap_invalid");
 }
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters, so uppercase input fails.
 /// </summary>
 internal static bool IsHash(string? x) => x is { Length:64 } && x.All(char.IsAsciiHexDigitLower);
}
public sealed record SignedRetentionGap(RetentionGap Gap, string KeyId, string Signature)
{
 public static SignedRetentionGap Sign(RetentionGap gap, string keyId, System.Security.Cryptography.ECDsa key)
 {gap.Validate(gap.Scope); var p=key.ExportParameters(false); if(p.Curve.Oid.Value!="1.2.840.10045.3.1.7") throw new ContractException("source_key"); var bytes=CanonicalJson.Encode(JsonSerializer.Serialize(gap,PolicyVerifier.JsonOptions)); return new(gap,keyId,Convert.ToBase64String(key.SignData(bytes,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));}
 /// <summary>
 /// Signatures longer than 128 characters are refused before base64 decoding, and the decoded bytes
 /// must be exactly 64 in fixed-field format. PurgedAt may lead now by at most five seconds.
 /// </summary>
 public RetentionGap Verify(SourceScope scope, string keyId, System.Security.Cryptography.ECDsa key, DateTimeOffset now)
 {Gap.Validate(scope); var p=key.ExportParameters(false); if(p.Curve.Oid.Value!="1.2.840.10045.3.1.7") throw new ContractException("source_key"); if(KeyId!=keyId||Signature.Length>128||Gap.PurgedAt>now.AddSeconds(5)) throw new ContractException("gap_invalid"); byte[] sig=Convert.FromBase64String(Signature); if(sig.Length!=64||!key.VerifyData(CanonicalJson.Encode(JsonSerializer.Serialize(Gap,PolicyVerifier.JsonOptions)),sig,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new ContractException("gap_signature"); return Gap;}
}
public sealed record GapReceipt(Guid GapId, Guid ReceiptId, bool Durable, long MissingCount, long KnownCount);
public sealed record RetentionImpactNode(string Key, string Table, string RowHash, Guid[] SourceIds, string[] Dependencies, string[] Owners, bool VerifiedSnapshotDependencies = false);
