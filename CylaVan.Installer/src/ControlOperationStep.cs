/*
 * Pairs an ordering number with one observed control-file row.
 */
namespace CylaVan.Installer;

internal sealed record ControlOperationStep(int Sequence, InventoryControlFile Control);
