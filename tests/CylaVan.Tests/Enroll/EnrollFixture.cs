using System.Diagnostics;
using System.Globalization;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Enroll;

/// <summary>Runs CylaVan.Enroll through ProgramRunner.</summary>
public static class EnrollProgram
{
    public const string Usage = "Usage: CylaVan.Enroll https://host:port issuer-public.pem new-profile-directory";

    public static (int Code, string Out, string Error) Run(string[] args, TextReader? input = null) =>
        ProgramRunner.Run("CylaVan.Enroll", args, input);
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
