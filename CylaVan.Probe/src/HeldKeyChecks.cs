/*
 * Feeds UserStorage.LoadExistingKey boundary inputs: zero-length and 16385-byte streams, a stream
 * whose Length overstates its bytes, an empty source id, and, off Windows, an ordinary stream.
 * Each call must fail with a specific exception while leaving the stream's position unchanged and
 * the stream still readable. Ensure throws on the first failed condition and otherwise records the
 * label. The labels are returned with a pass status and three fields marked NOT_RUN.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class HeldKeyChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The position is placed at the end so that any seek or read is visible afterwards. For
        // length 0 the start and the end coincide.
        foreach (int length in new[] { 0, 16385 })
        {
            using var stream = new MemoryStream(new byte[length]);
            stream.Position = length;
            bool rejected = false;
            try
            {
                // If a key is ever returned it is zeroed at once, and rejected stays false, so
                // Ensure throws.
                CryptographicOperations.ZeroMemory(
                    UserStorage.LoadExistingKey(stream, scope));
            }
            catch (ContractException exception) when (
                exception.Code == "key_file_invalid")
            {
                rejected = true;
            }
            // A disposed MemoryStream reports CanRead as false, so this condition also detects the
            // loader closing the borrowed stream.
            Ensure(rejected && stream.Position == length && stream.CanRead,
                "empty or oversized wrapped key rejected before DPAPI without " +
                "consuming or closing stream", checks);
        }
        using (var stream = new ShortStream())
        {
            // Length reports 4 with 2 bytes behind it, so from position 1 only one byte can be
            // read where three are claimed.
            stream.Position = 1;
            bool rejected = false;
            try
            {
                UserStorage.LoadExistingKey(stream, scope);
            }
            catch (EndOfStreamException)
            {
                rejected = true;
            }
            Ensure(rejected && stream.Position == 1 && stream.CanRead,
                "short actual stream read fails before DPAPI and restores caller position", checks);
        }
        /* The invalid source identity must be rejected without consuming the
           borrowed length. The later actual Linux branch owns and preserves its
           own scoped stream explicitly. */
        using (var stream = new MemoryStream(new byte[10]))
        {
            stream.Position = 2;
            bool rejected = false;
            try
            {
                // Only the source id is emptied, while the other three scope ids stay valid.
                UserStorage.LoadExistingKey(stream, scope with { SourceId = Guid.Empty });
            }
            catch (ContractException)
            {
                rejected = true;
            }
            Ensure(rejected && stream.Position == 2 && stream.CanRead,
                "invalid source scope rejected before reading borrowed bytes", checks);
        }
        if (!OperatingSystem.IsWindows())
        {
            using (var stream = new MemoryStream(new byte[10]))
            {
                stream.Position = 2;
                bool unsupported = false;
                try
                {
                    // With a valid scope and eight bytes after position 2, the refusal has to come
                    // from the platform check.
                    UserStorage.LoadExistingKey(stream, scope);
                }
                catch (PlatformNotSupportedException)
                {
                    unsupported = true;
                }
                Ensure(unsupported && stream.Position == 2 && stream.CanRead,
                    "actual Linux DPAPI refusal restores position and preserves borrowed stream ownership", checks);
            }
        }
        return new
        {
            status = "HELD_KEY_PORTABLE_BOUNDARY_PASS",
            checks,
            ntfsFinalAndTypedStaleRevokeHelperJoin = "NOT_RUN",
            directFilesystemFinalEvidence = "NOT_RUN",
            roleSeparatedPowerShellHelperChainEvidence = "NOT_RUN"
        };
    }
    /// <summary>
    /// Overstates Length so that a read sized from Length runs out of data.
    /// </summary>
    private sealed class ShortStream : MemoryStream
    {
        internal ShortStream() : base(new byte[2]) { }
        public override long Length => 4;
    }
    /// <summary>
    /// Records the label only after the condition holds, so the returned list names the checks that
    /// passed.
    /// </summary>
    private static void Ensure(bool value, string label, List<string> checks)
    {
        if (!value) throw new Exception(label);
        checks.Add(label);
    }
}
