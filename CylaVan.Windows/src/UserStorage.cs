using System.Diagnostics;
using System.Security.Cryptography;
using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>Windows queue storage obtained from LocalApplicationData, never from process-supplied paths.</summary>
public static class UserStorage
{
    /// <summary>Private user-only source parent path; creates nothing.</summary>
    public static string SourceDirectoryFor(SourceScope scope)
    {
        // The path is built only from LocalApplicationData and the SourceId; no caller-supplied
        // path is part of it.
        scope.Validate();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RALBEVIA", "Collector", scope.SourceId.ToString());
    }

    /// <summary>Private source directory plus one private directory for the current session.</summary>
    public static string DirectoryFor(SourceScope scope)
    {
        scope.Validate();
        var source = SourceDirectoryFor(scope);
        // The source parent is secured first, so the session directory is never created under an
        // unchecked parent.
        UserPrivateDirectory.CreateWindows(source);
        // A separate directory per Windows session ID keeps concurrent logon sessions of the same
        // user apart.
        var session = Path.Combine(source,
            Process.GetCurrentProcess().SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        UserPrivateDirectory.CreateWindows(session);
        return session;
    }

    /// <summary>Unwraps or creates the 32-byte key; peer processes cannot decrypt the wrapped blob.</summary>
    public static byte[] LoadOrCreateKey(string directory, SourceScope scope)
    {
        var path = Path.Combine(directory, "queue-key.dpapi");
        // Entropy is the SHA-256 of the scope's JSON, so a blob wrapped for one scope will not
        // unwrap under a different scope.
        var entropy = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(scope)));
        if (!File.Exists(path))
        {
            var key = RandomNumberGenerator.GetBytes(32);
            // The key is written under a unique temporary name first, so a partly written file is
            // never visible as queue-key.dpapi.
            var temporary = Path.Combine(directory, Guid.NewGuid() + ".tmp");
            try
            {
                var wrapped = ProtectedData.Protect(key, entropy, DataProtectionScope.CurrentUser);
                using (var creation = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    creation.Write(wrapped);
                    creation.Flush(flushToDisk: true);
                }
                try
                {
                    // Never replace an existing key through an ordinary overwrite-move; another DPAPI key
                    // could otherwise make earlier queue metadata/ciphertext silently unreadable. Losing the
                    // race is equivalent to finding the completed non-replaceable key below.
                    File.Move(temporary, path, overwrite: false);
                }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                // Also runs after a successful move, when the temporary no longer exists; it only
                // removes a leftover.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        return LoadExistingKey(directory, scope);
    }

    /// <summary>Opens and unwraps the existing key file of the directory.</summary>
    public static byte[] LoadExistingKey(string directory, SourceScope scope)
    {
        scope.Validate();
        using var file = new FileStream(
            Path.Combine(directory, "queue-key.dpapi"),
            FileMode.Open, FileAccess.Read, FileShare.Read);
        return LoadExistingKey(file, scope);
    }

    /// <summary>Unwraps a DPAPI-wrapped 32-byte key from a seekable stream and restores its position.</summary>
    public static byte[] LoadExistingKey(Stream wrappedKey, SourceScope scope)
    {
        scope.Validate();
        // The 16 KiB cap bounds the buffer before allocation; empty, unreadable or unseekable
        // streams are refused.
        if (!wrappedKey.CanRead || !wrappedKey.CanSeek || wrappedKey.Length is <= 0 or > 16 * 1024)
            throw new ContractException("key_file_invalid");
        var originalPosition = wrappedKey.Position;
        var wrapped = new byte[checked((int)wrappedKey.Length)];
        var entropy = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(scope)));
        try
        {
            wrappedKey.Position = 0;
            wrappedKey.ReadExactly(wrapped);
            if (wrappedKey.Length != wrapped.Length) throw new ContractException("key_file_invalid");
            var key = ProtectedData.Unprotect(wrapped, entropy, DataProtectionScope.CurrentUser);
            // An unwrapped value of the wrong length is zeroed before throwing so it does not stay
            // in memory.
            if (key.Length != 32) CryptographicOperations.ZeroMemory(key);
            return key.Length == 32 ? key : throw new ContractException("key_file_invalid");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapped);
            CryptographicOperations.ZeroMemory(entropy);
            // Put back even on failure, so the caller's stream position is never changed.
            wrappedKey.Position = originalPosition;
        }
    }
}
