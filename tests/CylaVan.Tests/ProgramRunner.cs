using System.Reflection;

namespace CylaVan.Tests;

/// <summary>Runs a program's entry point in-process, as the runtime starts it, with the console captured.</summary>
public static class ProgramRunner
{
    /// <summary>The compiler's entry point is called, since Program is internal and Main private.</summary>
    public static (int Code, string Out, string Error) Run(string assembly, string[] args, TextReader? input = null)
    {
        var entry = Assembly.Load(assembly).EntryPoint!;
        var (stdin, stdout, stderr) = (Console.In, Console.Out, Console.Error);
        using var output = new StringWriter();
        using var error = new StringWriter();
        Console.SetIn(input ?? TextReader.Null);
        Console.SetOut(output);
        Console.SetError(error);
        try { return ((int)entry.Invoke(null, [args])!, output.ToString(), error.ToString()); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); Console.SetError(stderr); }
    }
}
