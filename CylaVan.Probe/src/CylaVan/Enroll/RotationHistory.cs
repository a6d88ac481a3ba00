/*
 * Keeps write-once history copies of a protected rotation journal beside its pending file, each
 * named by operation id and outcome. Preserve checks the bytes with a caller validator and returns
 * an existing copy if one is already there. Otherwise it writes a write-through temporary file,
 * publishes it without overwriting, and reads it back for validation. PreserveLatest feeds
 * Preserve from the pending path's outcome file, using the validator to get the operation id.
 * Reads and publishes refuse reparse points in the path or its ancestors, and content outside 1 to
 * Maximum bytes.
 */
namespace CylaVan.Enroll;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal static class RotationHistory
{
    /// <summary>
    /// Upper size bound in bytes for journals read or written here; Read and Preserve also refuse
    /// empty content.
    /// </summary>
    internal const int Maximum = 262_144;

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int Link([MarshalAs(UnmanagedType.LPUTF8Str)] string source, [MarshalAs(UnmanagedType.LPUTF8Str)] string destination);

    /// <summary>
    /// Places a flushed temporary at destination without replacing an existing file and returns
    /// false when destination was already taken. On Linux the hard link leaves the temporary in
    /// place for the caller to delete.
    /// </summary>
    internal static bool PublishFlushed(string temporary, string destination)
    {
        if (OperatingSystem.IsLinux())
        {
            int result = Link(temporary, destination);
            if (result == 0) return true;
            int error = Marshal.GetLastPInvokeError();
            // Error 17 is reported as false rather than thrown; any other error throws with its
            // number appended to the message.
            if (error == 17) return false;
            throw new IOException("rotation_history_atomic_publish_" + error.ToString());
        }
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("rotation_history_atomic_publish_platform");
        try { File.Move(temporary, destination); return true; }
        catch (IOException) when (Path.Exists(destination)) { return false; }
    }

    internal static string PathFor(string pendingPath, Guid operationId, string outcome)
    {
        if (operationId == Guid.Empty || outcome is not ("completed" or "cancelled") ||
            !Path.IsPathFullyQualified(pendingPath) || Path.GetFullPath(pendingPath) != pendingPath)
            throw new InvalidDataException("rotation_history_binding");
        // Example: /data/pending with outcome completed gives /data/pending.<32 hex
        // digits>.completed.
        return pendingPath + "." + operationId.ToString("N") + "." + outcome;
    }

    private static void Regular(string path)
    {
        // GetAttributes throws when the path or an ancestor is missing, so absence surfaces here
        // as an exception.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if (((File.GetAttributes(current)) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("rotation_history_reparse");
        if (((File.GetAttributes(path)) & FileAttributes.Directory) != 0) throw new InvalidDataException("rotation_history_nonregular");
    }

    private static byte[] Read(string path)
    {
        Regular(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > Maximum) throw new InvalidDataException("rotation_history_bound");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static void PreserveLatest(
        string pendingPath,
        string outcome,
        Func<byte[], Guid> operationAndValidate)
    {
        // Called with a throwaway id only to validate pendingPath and outcome before anything is
        // read.
        PathFor(pendingPath, Guid.NewGuid(), outcome);
        string source = pendingPath + "." + outcome;
        byte[] protectedOutcome;
        // A missing outcome file means there is nothing to preserve, so the method returns
        // quietly.
        try { _ = File.GetAttributes(source); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return; }
        protectedOutcome = Read(source);
        // Each validator call gets its own copy, so the callback cannot alter the bytes that are
        // later written.
        Guid operation = operationAndValidate(protectedOutcome.ToArray());
        Preserve(pendingPath, operation, outcome, protectedOutcome, value =>
        {
            // The re-check requires every stored or read-back copy to name the same operation as
            // the source.
            if (operationAndValidate(value) != operation) throw new InvalidDataException("rotation_history_binding");
        });
    }

    internal static byte[] Preserve(
        string pendingPath,
        Guid operationId,
        string outcome,
        byte[] protectedJournal,
        Action<byte[]> validate)
    {
        string path = PathFor(pendingPath, operationId, outcome);
        if (protectedJournal is null || protectedJournal.Length is <= 0 or > Maximum)
            throw new InvalidDataException("rotation_history_bound");
        byte[] history = protectedJournal.ToArray();
        validate(history.ToArray());
        // An existing history file wins: it is validated and returned instead of the new bytes, so
        // repeated calls are idempotent.
        if (Path.Exists(path))
        {
            byte[] existing = Read(path);
            validate(existing.ToArray());
            return existing;
        }
        for (string? current = Path.GetDirectoryName(path); current is not null; current = Path.GetDirectoryName(current))
            if (((File.GetAttributes(current)) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("rotation_history_reparse");
        // A random suffix keeps concurrent writers from colliding on the temporary name.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally deletes the temporary whether or not publishing succeeds; on Linux the
        // published hard link keeps the data.
        try
        {
            using (FileStream stream = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                stream.Write(history);
                stream.Flush(true);
            }
            // The publish result is ignored: whichever call published, the readback validates and
            // returns what now sits at path.
            PublishFlushed(temporary, path);
            byte[] observed = Read(path);
            validate(observed.ToArray());
            return observed;
        }
        finally { File.Delete(temporary); }
    }
}
