using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Enroll;

/// <summary>Runs CylaVan.Enroll's entry point in-process, as the runtime starts it, with the console captured.</summary>
public static class EnrollProgram
{
    /// <summary>The compiler's entry point around the async Main; Program is internal and Main private.</summary>
    static readonly MethodInfo Entry = Assembly.Load("CylaVan.Enroll").EntryPoint!;

    public const string Usage = "Usage: CylaVan.Enroll https://host:port issuer-public.pem new-profile-directory";

    public static (int Code, string Out, string Error) Run(string[] args, TextReader? input = null)
    {
        var (stdin, stdout, stderr) = (Console.In, Console.Out, Console.Error);
        using var output = new StringWriter();
        using var error = new StringWriter();
        Console.SetIn(input ?? TextReader.Null);
        Console.SetOut(output);
        Console.SetError(error);
        try { return ((int)Entry.Invoke(null, [args])!, output.ToString(), error.ToString()); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); Console.SetError(stderr); }
    }
}

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME off Windows) at a folder of the fixture while it lives, so a
/// test can lay out the per-session queue directory that UserStorage derives. Process-global like the console.
/// </summary>
public sealed class LocalDataScope : IDisposable
{
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LocalDataScope(string root)
    {
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    /// <summary>The current session's queue directory of the scope, created with placeholder queue and key files.</summary>
    public static string Session(SourceScope scope)
    {
        var session = Path.Combine(UserStorage.SourceDirectoryFor(scope),
            Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(session);
        File.WriteAllBytes(Path.Combine(session, "queue.db"), [1]);
        File.WriteAllBytes(Path.Combine(session, "queue-key.dpapi"), [1]);
        return session;
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
}
