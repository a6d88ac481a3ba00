/*
 * Runs four command-line verbs that either inspect an uninstall control journal or resume
 * uninstall controls, each in a plain or a "late" form. Run checks the argument count, requires
 * Windows, checks the base64 public key, calls the matching installer routine and prints its
 * result as JSON on standard output. Exit codes are 0 on success, 2 for a wrong argument count,
 * and 3 on non-Windows hosts or for any exception type listed in IsOperationalDenial; other
 * exceptions propagate.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class ControlRecoveryCommand
{
    /// <summary>
    /// Recognises exactly the four verbs that Run dispatches on.
    /// </summary>
    internal static bool IsCommand(string name) =>
        name is "--inspect-uninstall-control-journal"
            or "--resume-uninstall-controls"
            or "--inspect-uninstall-control-journal-late"
            or "--resume-uninstall-controls-late";

    /// <summary>
    /// Exception types that Run turns into exit code 3 instead of letting them propagate.
    /// </summary>
    internal static bool IsOperationalDenial(Exception ex)
        => ex is JsonException or SqliteException or ArgumentException
            or IOException or InvalidDataException or InvalidOperationException
            or ContractException or UnauthorizedAccessException
            or Win32Exception or FormatException
            or PlatformNotSupportedException or CryptographicException;

    /// <summary>
    /// Same idea as IsOperationalDenial, but without InvalidOperationException and FormatException.
    /// </summary>
    internal static bool IsLegacyOperationalDenial(Exception error)
        => error is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException
            or ContractException or CryptographicException or JsonException or SqliteException
            or Win32Exception or PlatformNotSupportedException;

    internal static int Run(string[] args)
    {
        // The "-late" suffix adds two operands, the late input path and its SHA-256. The counts
        // include the verb: 1 + 8 = 9 and 1 + 10 = 11.
        bool late = args[0].EndsWith("-late", StringComparison.Ordinal);
        if (args.Length != (late ? 11 : 9))
        {
            Console.Error.WriteLine(
                "RALBEVIA control recovery: recovery-directory publisher-directory request-sha256 trust-manifest-sha256 journal-directory signed-store-directory public-spki-base64 signer-sha256"
                    + (late ? " late-input-path late-input-sha256" : ""));
            return 2;
        }

        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("RALBEVIA control recovery requires Windows; no files or identities accessed");
            return 3;
        }

        try
        {
            var encoded = args[7];
            // 344 characters is the padded base64 length of 256 bytes (ceil(256 / 3) * 4), the
            // largest key accepted below.
            if (encoded.Length is < 1 or > 344)
            {
                throw new InvalidDataException("control_cli_public_key_bound");
            }
            // Text that is not valid base64 throws FormatException, which the catch maps to exit
            // code 3.
            var publicKey = Convert.FromBase64String(encoded);
            // Re-encoding and comparing rejects any input that decodes to the same bytes but is
            // not written in the canonical form.
            if (publicKey.Length is < 1 or > 256 || Convert.ToBase64String(publicKey) != encoded)
            {
                throw new InvalidDataException("control_cli_public_key_encoding");
            }
            object output = args[0] switch
            {
                "--inspect-uninstall-control-journal" => InstallationUninstallRecoveredControlJournal.InspectWindows(
                    args[1], args[2], args[3], args[4], args[5], args[6], publicKey, args[8]),
                "--resume-uninstall-controls" => UninstallControlOperation.ResumeSignedWindows(
                    args[1], args[2], args[3], args[4], args[5], args[6], publicKey, args[8]),
                "--inspect-uninstall-control-journal-late" => InstallationUninstallRecoveredControlJournal.InspectLateWindows(
                    args[1], args[2], args[3], args[4], args[5], args[6], publicKey, args[8], args[9], args[10]),
                "--resume-uninstall-controls-late" => UninstallControlOperation.ResumeSignedLateWindows(
                    args[1], args[2], args[3], args[4], args[5], args[6], publicKey, args[8], args[9], args[10]),
                _ => throw new InvalidDataException("control_cli_command")
            };
            Console.WriteLine(JsonSerializer.Serialize(output));
            return 0;
        }
        catch (Exception error) when (IsOperationalDenial(error))
        {
            // Prints a fixed message, not the exception's details.
            Console.Error.WriteLine("RALBEVIA control recovery nije dovršen: provjerite izvorni dnevnik, potpise i važeća odobrenja.");
            return 3;
        }
    }
}
