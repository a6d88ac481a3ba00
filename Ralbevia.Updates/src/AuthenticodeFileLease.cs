/*
 * Checks a local package file's Windows Authenticode signature through wintrust.dll and returns a
 * lease object only when every check passes. Verify opens the file itself with read sharing, while
 * VerifyBorrowedWindows takes a caller's read-only stream. Both run the same path and
 * reparse-point checks, then hand off to VerifyHeldWindows. That method hashes the bytes, builds
 * unmanaged trust structures, calls WinVerifyTrust, pins the first signer certificate by SHA-256
 * and hashes again. It then closes any native state and frees its buffers, and each failed check
 * throws with a short reason code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ralbevia.Updates;

/// <summary>
/// Sole public entry point for Windows Authenticode package trust. The constructor
/// is private, so no caller can fabricate a trusted instance.
/// </summary>
public sealed class AuthenticodeFileLease : IDisposable
{
    /// <summary>
    /// Stream kept open for the lease's lifetime, set to null by Dispose.
    /// </summary>
    private FileStream? held;
    /// <summary>
    /// True only when Verify opened the stream itself; a borrowed stream is never disposed by this
    /// class.
    /// </summary>
    private readonly bool ownsFile;

    /// <summary>
    /// Native imports are resolved only from the System32 directory.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperProvDataFromStateData(nint state);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint provider, uint signer,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counter);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificate);

    /// <summary>
    /// Managed mirrors of native structures; each Size field is filled from Marshal.SizeOf so
    /// native code receives the marshalled layout size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile
    {
        public uint Size;
        public nint Path;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StrongSign
    {
        public uint Size;
        public uint Choice;
        public nint Info;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SignatureSettings
    {
        public uint Size;
        public uint Index;
        public uint Flags;
        public uint SecondaryCount;
        public uint VerifiedIndex;
        public nint CryptoPolicy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallback;
        public nint SipClient;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint Url;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Reads only the leading Size and certificate pointer of the native record; the Size check
    /// later requires the record to be at least this long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertPrefix
    {
        public uint Size;
        public nint Certificate;
    }

    /// <summary>
    /// Encoded and Bytes locate the DER certificate bytes that are hashed for the signer pin.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext
    {
        public uint Encoding;
        public nint Encoded;
        public uint Bytes;
        public nint Info;
        public nint Store;
    }

    public string FilePath { get; }
    public string FileSha256 { get; }
    public string SignerCertificateSha256 { get; }
    /// <summary>
    /// Fixed text returned for every lease; nothing in verification changes it.
    /// </summary>
    public string InstallAuthorization => "NOT_GRANTED";

    /// <summary>
    /// Reached only from VerifyHeldWindows after every check has passed.
    /// </summary>
    private AuthenticodeFileLease(FileStream file, string path, string sha, string signer, bool ownsFile)
    {
        held = file;
        this.ownsFile = ownsFile;
        FilePath = path;
        FileSha256 = sha;
        SignerCertificateSha256 = signer;
    }

    public void Dispose()
    {
        // A borrowed stream stays open for its owner; clearing held makes IsDisposed true in both
        // cases.
        if (ownsFile) held?.Dispose();
        held = null;
    }

    /// <summary>
    /// Also reports disposed when the stream was closed elsewhere, because a closed FileStream
    /// cannot read.
    /// </summary>
    public bool IsDisposed => held == null || !held.CanRead;

    private static void Require(bool condition, string reason)
    {
        if (!condition) throw new InvalidDataException(reason);
    }

    /// <summary>
    /// Example: 64 lowercase hex digits pass; an uppercase digit or only 63 digits fail, and \A and
    /// \z also reject a trailing newline.
    /// </summary>
    private static bool Pin(string value) => Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z");

    private static string Hash(Stream file)
    {
        // Rewinds before and after hashing, so the whole file is hashed and the stream ends at
        // position 0 whatever its position on entry.
        file.Position = 0;
        string hex = Convert.ToHexStringLower(SHA256.HashData(file));
        file.Position = 0;
        return hex;
    }

    /// <summary>
    /// Verifies a local regular package under a read-only-share handle and requires both
    /// the exact byte SHA-256 and the exact Authenticode signer certificate pin.
    /// A failed security observation never returns a success value.
    /// </summary>
    public static AuthenticodeFileLease Verify(
        string path, string packageFileSha256, string trustedSignerCertificateSha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("authenticode_requires_native_windows");
        Require(Pin(packageFileSha256) && Pin(trustedSignerCertificateSha256), "authenticode_expected_pins");
        // Example: C:\pkg\app.msi passes, \\host\share\app.msi fails the UNC test, and a relative
        // path fails full qualification.
        Require(Path.IsPathFullyQualified(path) && !path.StartsWith("\\\\", StringComparison.Ordinal)
            && path.Length <= 240 && !path.Contains('\0'), "authenticode_local_path");
        string full = Path.GetFullPath(path);
        // After normalization the path must start with a drive letter and colon and contain no
        // other colon, so C:\pkg\app.msi:extra is refused, and C:\ alone fails the length test.
        Require(full.Length > 3 && full[1] == ':' && !full[2..].Contains(':'), "authenticode_path_stream");
        Require((File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0, "authenticode_reparse_file");
        // Walks every ancestor directory up to the drive root, where Parent returns null and the
        // loop ends.
        for (DirectoryInfo? directory = new(Path.GetDirectoryName(full)!); directory != null; directory = directory.Parent)
            Require((directory.Attributes & FileAttributes.ReparsePoint) == 0, "authenticode_reparse_directory");
        // FileShare.Read lets others read but not write while the lease holds this stream.
        return VerifyHeldWindows(new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read), full,
            packageFileSha256, trustedSignerCertificateSha256, true);
    }

    /// <summary>Verifies a still-open staged handle without releasing it.</summary>
    internal static AuthenticodeFileLease VerifyBorrowedWindows(
        FileStream file, string path, string packageFileSha256, string trustedSignerCertificateSha256)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("authenticode_requires_native_windows");
        // Seeking is required because Hash rewinds the stream, and a writable stream is refused.
        Require(file != null && file.CanRead && file.CanSeek && !file.CanWrite, "authenticode_borrowed_stream");
        Require(Pin(packageFileSha256) && Pin(trustedSignerCertificateSha256), "authenticode_expected_pins");
        Require(Path.IsPathFullyQualified(path) && !path.StartsWith("\\\\", StringComparison.Ordinal)
            && path.Length <= 240 && !path.Contains('\0'), "authenticode_local_path");
        string full = Path.GetFullPath(path);
        Require(full.Length > 3 && full[1] == ':' && !full[2..].Contains(':'), "authenticode_path_stream");
        Require((File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0, "authenticode_reparse_file");
        for (DirectoryInfo? directory = new(Path.GetDirectoryName(full)!); directory != null; directory = directory.Parent)
            Require((directory.Attributes & FileAttributes.ReparsePoint) == 0, "authenticode_reparse_directory");
        return VerifyHeldWindows(file!, full, packageFileSha256, trustedSignerCertificateSha256, false);
    }

    private static AuthenticodeFileLease VerifyHeldWindows(
        FileStream file, string full,
        string packageFileSha256, string trustedSignerCertificateSha256, bool ownsFile)
    {
        var handle = file.SafeFileHandle;
        bool refed = false;
        // Saved so a borrowed stream's position can be restored in the finally block.
        long originalPosition = file.Position;
        // Zero means not allocated; the finally block frees only non-zero pointers.
        nint pathPointer = nint.Zero, fileInfo = nint.Zero, sign = nint.Zero, settings = nint.Zero, policy = nint.Zero;
        var data = new TrustData();
        bool stateNeedsClose = false;
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        try
        {
            // Keeps the OS handle from being released while its raw value sits in TrustFile during
            // the native calls; refed records whether a release is due.
            handle.DangerousAddRef(ref refed);
            long initialLength = file.Length;
            // Empty files are refused, and the upper bound is 1,073,741,824 bytes.
            Require(initialLength > 0 && initialLength <= 1024L * 1024 * 1024, "authenticode_file_size");
            Require(Hash(file) == packageFileSha256, "authenticode_file_hash");
            pathPointer = Marshal.StringToHGlobalUni(full);
            var trustFile = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = pathPointer,
                File = handle.DangerousGetHandle() };
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
            Marshal.StructureToPtr(trustFile, fileInfo, false);
            // ANSI buffer referenced by StrongSign.Info; it must stay allocated until the finally
            // block.
            policy = Marshal.StringToHGlobalAnsi("1.3.6.1.4.1.311.72.1.1");
            var strongSign = new StrongSign { Size = (uint)Marshal.SizeOf<StrongSign>(), Choice = 2, Info = policy };
            sign = Marshal.AllocHGlobal(Marshal.SizeOf<StrongSign>());
            Marshal.StructureToPtr(strongSign, sign, false);
            var configSettings = new SignatureSettings { Size = (uint)Marshal.SizeOf<SignatureSettings>(),
                Index = 0, Flags = 1, CryptoPolicy = sign };
            settings = Marshal.AllocHGlobal(Marshal.SizeOf<SignatureSettings>());
            Marshal.StructureToPtr(configSettings, settings, false);
            // File and SignatureSettings point at the unmanaged copies built above, which must
            // outlive both WinVerifyTrust calls.
            data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1,
                UnionChoice = 1, File = fileInfo, StateAction = 1, ProviderFlags = 8320, UiContext = 1, SignatureSettings = settings };
            // Set before the call so the finally block closes any state it returns even if a later
            // check throws.
            stateNeedsClose = true;
            int result = WinVerifyTrust(new nint(-1), ref action, ref data);
            // The result is shown as eight hex digits, so -1 gives authenticode_trust_ffffffff.
            Require(result == 0, "authenticode_trust_" + ((uint)result).ToString("x8"));
            // VerifiedIndex is read back from unmanaged memory because native code writes it
            // there, not into the managed configSettings copy.
            Require(Marshal.PtrToStructure<SignatureSettings>(settings).VerifiedIndex == 0 && data.StateData != nint.Zero,
                "authenticode_verified_state");
            nint provider = WTHelperProvDataFromStateData(data.StateData);
            Require(provider != nint.Zero, "authenticode_provider");
            // Asks for signer 0 with no countersigner, then certificate 0 of that signer.
            nint signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            Require(signer != nint.Zero, "authenticode_signer");
            nint certificatePointer = WTHelperGetProvCertFromChain(signer, 0);
            Require(certificatePointer != nint.Zero, "authenticode_certificate");
            var providerCert = Marshal.PtrToStructure<ProviderCertPrefix>(certificatePointer);
            Require(providerCert.Size >= (uint)Marshal.SizeOf<ProviderCertPrefix>()
                && providerCert.Certificate != nint.Zero, "authenticode_certificate_state");
            var certificate = Marshal.PtrToStructure<CertificateContext>(providerCert.Certificate);
            // The 65536-byte cap bounds the managed copy taken from the native pointer.
            Require(certificate.Encoded != nint.Zero && certificate.Bytes > 0
                && certificate.Bytes <= 65536, "authenticode_certificate_size");
            byte[] der = new byte[certificate.Bytes];
            Marshal.Copy(certificate.Encoded, der, 0, der.Length);
            string signerHash = Convert.ToHexStringLower(SHA256.HashData(der));
            Require(signerHash == trustedSignerCertificateSha256, "authenticode_signer_pin");
            // Rehashing after the native call requires the bytes to still match the expected hash,
            // even when the signature was accepted.
            Require(Hash(file) == packageFileSha256, "authenticode_postverification_hash");
            return new AuthenticodeFileLease(file, full, packageFileSha256, signerHash, ownsFile);
        }
        catch
        {
            // Only an owned stream is disposed on failure; a borrowed one stays with its caller.
            if (ownsFile) file.Dispose();
            throw;
        }
        finally
        {
            try
            {
                if (stateNeedsClose && data.StateData != nint.Zero)
                {
                    // Reuses the same TrustData with StateAction 2, and a nonzero result throws
                    // authenticode_state_close.
                    data.StateAction = 2;
                    Require(WinVerifyTrust(new nint(-1), ref action, ref data) == 0,
                        "authenticode_state_close");
                }
            }
            catch
            {
                if (ownsFile) file.Dispose();
                throw;
            }
            finally
            {
                // Freed only after the close call, since TrustData and the settings structures
                // point into these buffers.
                foreach (nint pointer in new[] { settings, sign, policy, fileInfo, pathPointer })
                    if (pointer != nint.Zero) Marshal.FreeHGlobal(pointer);
                // The nested finally releases the handle reference even if restoring a borrowed
                // stream's position throws.
                try { if (!ownsFile && file.CanSeek) file.Position = originalPosition; }
                finally { if (refed) handle.DangerousRelease(); }
            }
        }
    }
}
