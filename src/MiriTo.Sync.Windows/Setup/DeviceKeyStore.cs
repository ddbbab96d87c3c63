using System.Security.Cryptography;
using System.Text;

namespace MiriTo.Sync.Windows;

/// <summary>The device key, protected with DPAPI so only this Windows account can read
/// it back. It is this machine's proof of identity to every store it is paired with,
/// so on a shared PC it goes no further than that one account.</summary>
public static class DeviceKeyStore
{
    /// <summary>
    /// These bytes must never change. Different entropy makes every saved key unreadable, and Load
    /// then returns null for all stores.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MiriTo Sync device key v1");

    private static string FileFor(string siteId)
    {
        // The site id becomes a file name, so path separators and other invalid file-name
        // characters are refused.
        if (string.IsNullOrWhiteSpace(siteId) || siteId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid store id.");
        return Path.Combine(AppPaths.Keys, siteId + ".key");
    }

    public static void Save(string siteId, byte[] seed)
    {
        Directory.CreateDirectory(AppPaths.Keys);
        var blob = ProtectedData.Protect(seed, Entropy, DataProtectionScope.CurrentUser);
        // DPAPI ciphertext means nothing in another account; the file itself
        // inherits the profile's ACL.
        File.WriteAllBytes(FileFor(siteId), blob);
    }

    /// <summary>Null when there is no key for the store or it cannot be read back on
    /// this account (copied across, or from another account) - the caller should
    /// offer to pair again rather than throwing.</summary>
    public static byte[]? Load(string siteId)
    {
        var file = FileFor(siteId);
        if (!File.Exists(file)) return null;
        // Only decryption failures map to null. File read errors still throw.
        try { return ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }
    }

    public static void Delete(string siteId)
    {
        var file = FileFor(siteId);
        // A missing key is not an error, so unpairing a half-set-up store still finishes.
        if (File.Exists(file)) File.Delete(file);
    }
}
