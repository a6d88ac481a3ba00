/*
 * Immutable record pairing archive bytes with Sha256 and ManifestHash strings.
 */
namespace Ralbevia.Foundation;
public sealed record ExportArchiveData(byte[]Bytes,string Sha256,string ManifestHash);
