using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;

/// <summary>
/// Starts an installed collector through NativeCollectorLauncher.RunWindows, or resumes capture after
/// an update when the expected handoff is given.
/// </summary>
internal class Program
{
    /// <summary>
    /// Exit codes: 2 means a wrong argument count or an unknown flag, 3 means the launch was refused.
    /// Otherwise the UI's exit code, or 0 after the resume result was printed.
    /// </summary>
    static int Main(string[] args)
    {
        // The seven installation fields, then the expected handoff, then one resume flag; each of the
        // last two may be left out.
        string? flag = args.Length > 7 && args[^1].StartsWith("--", StringComparison.Ordinal) ? args[^1] : null;
        int fields = args.Length - (flag is null ? 0 : 1);
        if (fields is not (7 or 8) || flag is not (null or "--inspect-resume" or "--recover-empty-audit"))
        {
            Console.Error.WriteLine("RALBEVIA Collector Launcher: profile state versions-root package owner-sid publisher-sha256 configuration [expected-handoff] [--inspect-resume | --recover-empty-audit]");
            return 2;
        }
        try
        {
            return NativeCollectorLauncher.RunWindows(args[0], args[1], args[2], args[3], args[4], args[5], args[6],
                fields == 8 ? args[7] : null, flag == "--inspect-resume", flag == "--recover-empty-audit");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException
            or ContractException or CryptographicException or JsonException or SqliteException
            or Win32Exception or PlatformNotSupportedException)
        {
            Console.Error.WriteLine("RALBEVIA Collector nije pokrenut: provjerite instalaciju, profil i konfiguraciju.");
            return 3;
        }
    }
}
