namespace Ralbevia.Foundation;

/// <summary>
/// Base64 of the canonical policy bytes and base64 of their 64-byte IEEE P1363 P-256 signature.
/// </summary>
public sealed record SignedPolicy(string Payload, string Signature);
