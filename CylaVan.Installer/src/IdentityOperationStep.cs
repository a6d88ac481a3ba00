/*
 * Positional record holding one step's sequence number, kind, name and tuple hash.
 */
namespace CylaVan.Installer;

sealed record IdentityOperationStep(int Sequence, string Kind, string Name, string OriginalTupleSha256);
