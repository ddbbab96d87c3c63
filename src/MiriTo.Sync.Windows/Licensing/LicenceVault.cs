using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiriTo.Sync.Core.Licensing;

namespace MiriTo.Sync.Windows.Licensing;

/// <summary>
/// Each store's licence, sealed to the Windows account that activated it (DPAPI).
/// </summary>
/// <remarks>
/// Because DPAPI is bound to the user, a copy of this folder is useless on another machine or account.
/// </remarks>
public static class LicenceVault
{
    // Fixed app-scoped entropy for the seal.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MiriTo Sync licence v1");

    private static string FileFor(string siteId)
    {
        // The id becomes a file name inside the keys folder, so separators and other characters
        // invalid in a file name are refused rather than letting the id reach another path.
        if (string.IsNullOrWhiteSpace(siteId) || siteId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid store id.");
        return Path.Combine(AppPaths.Keys, $"{siteId}.lic");
    }

    public static LicenceRecord? Load(string siteId)
    {
        var path = FileFor(siteId);
        if (!File.Exists(path)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenceRecord>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return null;   // written by another Windows account, or damaged — the store is simply unlicensed here
        }
    }

    public static void Save(string siteId, LicenceRecord rec)
    {
        Directory.CreateDirectory(AppPaths.Keys);
        var plain = JsonSerializer.SerializeToUtf8Bytes(rec);
        var path = FileFor(siteId);
        var tmp = path + ".tmp";
        // The sealed bytes go to a temporary file and are then moved over the old one, so a failed
        // write leaves the previous licence readable instead of a truncated file that would not
        // unseal.
        File.WriteAllBytes(tmp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        File.Move(tmp, path, true);
    }

    public static void Delete(string siteId)
    {
        var path = FileFor(siteId);
        if (File.Exists(path)) File.Delete(path);
    }
}
