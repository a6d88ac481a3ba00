/*
 * Assertion snapshots move through a versioned review workflow: each Change checks the caller's
 * expected version, a reason, and the role, owner and state allowed for the action, then returns a
 * new snapshot one version higher instead of mutating this one. Backup abandonment approvals are
 * validated, encoded as canonical JSON, and signed or verified with a P-256 ECDSA key using
 * fixed-width signatures. Verification accepts a signed approval only if its encoding matches the
 * one the caller expects byte for byte, it comes from the trusted key and approver, and it is
 * inside its validity window.
 */
using System.Text.Json;

namespace Ralbevia.Foundation;

public sealed record AssertionSnapshot(long Version, string State, AssertionDefinition Definition, string AuthoredBy, string Actor, string Role, DateTimeOffset RecordedAt, string? Reason = null, AssertionReplacement? Replacement = null)
{
	/// <summary>
	/// The window is half-open: ValidFrom counts as in force, ValidUntil does not, and only an
	/// APPROVED snapshot can qualify.
	/// </summary>
	public bool InForce(DateTimeOffset at) => State == "APPROVED" && Definition.ValidFrom <= at && at < Definition.ValidUntil;
	public AssertionSnapshot Change(AssertionChange change, string actor, string role, DateTimeOffset now)
	{
		// The version check runs before anything else, so a caller holding a stale snapshot is
		// refused whatever action it asks for.
		if (change.ExpectedVersion != Version) throw new ContractException("assertion_version_conflict");
		if (!QuestionDefinition.Text(change.Reason, 4000)) throw new ContractException("assertion_reason_required");
		string next;
		if (change.Action == "revise")
		{
			// Revise records the reviser as AuthoredBy, so the later approve rule (actor !=
			// AuthoredBy) stops that reviser from approving their own text.
			if (role != "analyst" || State is not ("DRAFT" or "PROPOSED" or "IN_REVIEW" or "REJECTED") || change.Definition is null || change.Replacement is not null) throw new ContractException("scope_denied");
			change.Definition.Validate();
			return new(checked(Version + 1), "DRAFT", change.Definition, actor, actor, role, now, change.Reason);
		}
		// Every action except revise keeps the current definition, so sending a new one is an
		// error rather than being ignored.
		if (change.Definition is not null) throw new ContractException("assertion_invalid");
		next = change.Action switch
		{
			"propose" when role == "analyst" && State == "DRAFT" => "PROPOSED",
			"begin_review" when role == "process_owner" && actor == Definition.Owner && State == "PROPOSED" => "IN_REVIEW",
			"approve" when role == "process_owner" && actor == Definition.Owner && actor != AuthoredBy && State == "IN_REVIEW" && Definition.ValidUntil > now => "APPROVED",
			"reject" when role == "process_owner" && actor == Definition.Owner && State == "IN_REVIEW" => "REJECTED",
			"withdraw" when role == "process_owner" && actor == Definition.Owner && State is "APPROVED" or "PROPOSED" or "IN_REVIEW" => "WITHDRAWN",
			"supersede" when role == "process_owner" && actor == Definition.Owner && State == "APPROVED" => "SUPERSEDED",
			_ => throw new ContractException("scope_denied")
		};
		// A replacement must be present exactly when the result is SUPERSEDED, and it needs a
		// non-empty id and a version of at least 1.
		if ((next == "SUPERSEDED") != (change.Replacement is not null) || change.Replacement is { AssertionId: var old, Version: var value } && (old == Guid.Empty || value < 1)) throw new ContractException("assertion_invalid");
		return new(checked(Version + 1), next, Definition, AuthoredBy, actor, role, now, change.Reason, change.Replacement);
	}
}
public sealed record BackupAbandonmentApproval(string Protocol, Guid CatalogId, Guid OperationId, string PolicySha256, string InventoryHead, string PreviewSha256, Guid BackupId, string ReservationHash, bool AllowBeforeRetainUntil, string ApproverId, string KeyId, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt)
{
	public const string Purpose = "ralbevia.backup.capture-abandonment-approval.v1";
	/// <summary>
	/// Accepts exactly 64 lowercase hex characters, the length of a SHA-256 hex digest; uppercase
	/// is rejected.
	/// </summary>
	internal static bool Digest(string value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);
	/// <summary>
	/// Accepts 1 to 128 characters drawn from ASCII letters, digits and - . : @ _.
	/// </summary>
	internal static bool Subject(string value) => value is { Length: > 0 and <= 128 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '@' or '_');
	public void Validate()
	{
		// Both timestamps must have a zero offset, and expiry must be strictly after issue.
		if (Protocol != Purpose || CatalogId == Guid.Empty || OperationId == Guid.Empty ||
			!Digest(PolicySha256) || !Digest(InventoryHead) || !Digest(PreviewSha256) || !Subject(ApproverId) || !Subject(KeyId) ||
			BackupId == Guid.Empty || !Digest(ReservationHash) || IssuedAt.Offset != TimeSpan.Zero || ExpiresAt.Offset != TimeSpan.Zero || ExpiresAt <= IssuedAt)
			throw new ContractException("backup_abandonment_approval_invalid");
	}
	/// <summary>
	/// Validating first means an invalid approval can never be signed or compared.
	/// </summary>
	internal byte[] Encode() { Validate(); return CanonicalJson.Encode(JsonSerializer.Serialize(this, PolicyVerifier.JsonOptions)); }
}
public sealed record SignedBackupAbandonmentApproval(BackupAbandonmentApproval Approval, string Signature)
{
	public static SignedBackupAbandonmentApproval Parse(string json)
	{
		// Input longer than 512,000 characters is refused before any parsing.
		if (json is null || json.Length > 512_000) throw new ContractException("backup_abandonment_approval_invalid");
		// The result of CanonicalJson.Encode is discarded; the call only has to succeed on the
		// input before deserialization runs.
		try { CanonicalJson.Encode(json); SignedBackupAbandonmentApproval? signed = JsonSerializer.Deserialize<SignedBackupAbandonmentApproval>(json, PolicyVerifier.JsonOptions); if (signed is null || signed.Approval is null) throw new ContractException("backup_abandonment_approval_invalid"); signed.Approval.Validate(); return signed; }
		catch (JsonException) { throw new ContractException("backup_abandonment_approval_invalid"); }
	}
	/// <summary>
	/// The curve is checked by OID, so any key that is not on P-256 is refused.
	/// </summary>
	private static void CheckKey(System.Security.Cryptography.ECDsa key) { System.Security.Cryptography.ECParameters parameters = key.ExportParameters(false); if (parameters.Curve.Oid.Value != System.Security.Cryptography.ECCurve.NamedCurves.nistP256.Oid.Value) throw new ContractException("backup_abandonment_approval_key"); }
	public static SignedBackupAbandonmentApproval Sign(BackupAbandonmentApproval approval, System.Security.Cryptography.ECDsa key) { CheckKey(key); return new(approval, Convert.ToBase64String(key.SignData(approval.Encode(), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))); }
	public BackupAbandonmentApproval Verify(BackupAbandonmentApproval expected, string trustedKeyId, string trustedApproverId, System.Security.Cryptography.ECDsa key, DateTimeOffset now)
	{
		CheckKey(key);
		// A 64-byte signature in base64 is always 88 characters: 22 groups of 3 bytes, each
		// written as 4 characters.
		if (Approval is null || Signature is null || Signature.Length != 88) throw new ContractException("backup_abandonment_approval_invalid");
		byte[] bytes = Approval.Encode();
		// Because the encodings must match, every field has to equal the expected approval. The
		// time check allows now == IssuedAt but not now == ExpiresAt.
		if (Approval.KeyId != trustedKeyId || Approval.ApproverId != trustedApproverId || now < Approval.IssuedAt || now >= Approval.ExpiresAt || !bytes.AsSpan().SequenceEqual(expected.Encode())) throw new ContractException("backup_abandonment_approval_context");
		// In IEEE P1363 form, a P-256 signature is r and s at 32 bytes each, 64 bytes in all.
		Span<byte> signature = stackalloc byte[64];
		if (!Convert.TryFromBase64String(Signature, signature, out int count) || count != 64 || !key.VerifyData(bytes, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new ContractException("backup_abandonment_approval_signature");
		return Approval;
	}
}
