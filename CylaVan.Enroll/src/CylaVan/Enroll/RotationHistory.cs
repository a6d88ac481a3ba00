/*
 * Copies a bounded journal file into a history file named from the pending path, an operation id
 * and an outcome, and never overwrites an existing copy. PreserveLatest reads the journal
 * "<pending>.<outcome>", gets its operation id from the caller's delegate, and passes it to
 * Preserve. Preserve writes the bytes to a uniquely named temporary file and flushes it to disk.
 * It then publishes that file by hard link on Linux or by move on Windows, and rereads and
 * revalidates whatever the destination holds. A publisher that loses a race therefore returns the
 * winner's bytes, and each file read rejects reparse points, directories and empty or oversized
 * contents.
 */
using System;
using System.IO;
using System.Linq;


namespace CylaVan.Enroll;

internal static class RotationHistory
{
    /// <summary>
    /// Reads and writes both reject lengths of 0 or above this 256 KiB bound: 262144 bytes pass,
    /// 262145 throw.
    /// </summary>
    internal const int Maximum = 256 * 1024;
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int link(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string source,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string destination);

    /// <summary>
    /// Returns true when this call created the destination and false when the destination already
    /// existed; the temporary file is left for the caller to delete.
    /// </summary>
    internal static bool PublishFlushed(string temporary, string destination)
    {
        if (OperatingSystem.IsLinux())
        {
            if (link(temporary, destination) == 0)
                return true;
            var errno = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            // Error 17 returns false, like the Windows existing-destination case; any other error
            // throws with its number in the message.
            if (errno == 17)
                return false;
            throw new IOException(
                "rotation_history_atomic_publish_" + errno.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("rotation_history_atomic_publish_platform");
        try
        {
            // Without the overwrite flag, Move fails rather than replacing an existing
            // destination.
            File.Move(temporary, destination);
            return true;
        }
        // NTFS also preserves an existing destination for the losing publisher.
        catch (IOException) when (Path.Exists(destination))
        {
            return false;
        }
    }

    /// <summary>
    /// Requires an already normalized, fully qualified path. For example, "/d/pending", an id and
    /// "completed" give "/d/pending.&lt;32 hex digits&gt;.completed".
    /// </summary>
    internal static string PathFor(string pendingPath, Guid operationId, string outcome)
    {
        if (operationId == Guid.Empty ||
            (outcome != "completed" && outcome != "cancelled") ||
            !Path.IsPathFullyQualified(pendingPath) ||
            Path.GetFullPath(pendingPath) != pendingPath)
            throw new InvalidDataException("rotation_history_binding");
        return pendingPath + "." + operationId.ToString("N") + "." + outcome;
    }

    private static void Regular(string path)
    {
        // Walks from the path itself up to the root; GetAttributes throws if any component is
        // missing.
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("rotation_history_reparse");
        if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
            throw new InvalidDataException("rotation_history_nonregular");
    }

    private static byte[] Read(string path)
    {
        Regular(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > Maximum)
            throw new InvalidDataException("rotation_history_bound");
        // The bound check above keeps this cast from overflowing.
        var value = new byte[checked((int)stream.Length)];
        stream.ReadExactly(value);
        return value;
    }

    internal static void PreserveLatest(
        string pendingPath, string outcome, Func<byte[], Guid> operationAndValidate)
    {
        // The throwaway GUID only makes PathFor validate the path and outcome before any disk
        // access.
        _ = PathFor(pendingPath, Guid.NewGuid(), outcome);
        var source = pendingPath + "." + outcome;
        byte[] protectedJournal;
        // Only a missing file or directory means nothing to preserve; other errors propagate.
        try { _ = File.GetAttributes(source); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // Several abandon routes are reachable before any current
            // journal is established. They have no predecessor to copy.
            return;
        }
        protectedJournal = Read(source);
        // A copy is passed so the delegate cannot alter the bytes that are written later.
        var operation = operationAndValidate(protectedJournal.ToArray());
        Preserve(
            pendingPath,
            operation,
            outcome,
            protectedJournal,
            value =>
            {
                // The published file must carry the same operation as the source journal.
                if (operationAndValidate(value) != operation)
                    throw new InvalidDataException("rotation_history_binding");
            });
    }

    internal static byte[] Preserve(
        string pendingPath, Guid operationId, string outcome, byte[] protectedJournal,
        Action<byte[]> validate)
    {
        var destination = PathFor(pendingPath, operationId, outcome);
        if (protectedJournal is null || protectedJournal.Length is <= 0 or > Maximum)
            throw new InvalidDataException("rotation_history_bound");
        byte[] exact = protectedJournal.ToArray();
        validate(exact.ToArray());

        // An existing history file is validated and returned without a rewrite, so repeated calls
        // return the same bytes.
        if (Path.Exists(destination))
        {
            var existing = Read(destination);
            validate(existing.ToArray());
            return existing;
        }
        // Only parent directories are checked, because the destination does not exist yet.
        for (string? item = Path.GetDirectoryName(destination); item is not null; item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("rotation_history_reparse");

        // A random name together with CreateNew keeps concurrent writers from sharing a temporary
        // file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                writer.Write(exact);
                writer.Flush(flushToDisk: true);
            }
            // The result is ignored because the destination is reread and validated either way.
            PublishFlushed(temporary, destination);
            var current = Read(destination);
            validate(current.ToArray());
            return current;
        }
        finally { File.Delete(temporary); }
    }
}
