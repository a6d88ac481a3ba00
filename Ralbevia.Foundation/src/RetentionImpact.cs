/*
 * Holds the node limit and a helper that throws ContractException with a code when a check fails.
 */
using System.Collections.Immutable;using System.Text.Json.Nodes;
namespace Ralbevia.Foundation;
public static class RetentionImpact{public const int MaxNodes=10000;
internal static void Require(bool ok,string code="retention_impact_invalid"){if(!ok)throw new ContractException(code);}}
