/*
 * Exception carrying a machine-readable failure code, optionally with a location.
 */
namespace Ralbevia.Foundation;

public sealed class ContractException : Exception
{
    public ContractException(string code) : base(code) { Code = code; }
    public string Code { get; }
    public string? Location { get; }
    public ContractException(string code, string location) : this(code) { Location = location; }
}
