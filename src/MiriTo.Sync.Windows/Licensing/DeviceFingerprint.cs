using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MiriTo.Sync.Windows.Licensing;

/// <summary>This PC's identity for licensing: the Windows MachineGuid and the firmware
/// UUID where available, plus the machine name, hashed together. Nothing here is
/// secret - a determined user can change any of it - so it binds a licence sensibly
/// rather than pretending to be hardware fraud protection (spec §8.2).</summary>
public static class DeviceFingerprint
{
    /// <summary>
    /// Computed once per process. Registry or hardware changes show only after a restart.
    /// </summary>
    private static readonly Lazy<string> Value = new(Compute);

    public static string Current => Value.Value;

    private static string Compute()
    {
        var parts = new List<string>();
        try
        {
            // Registry64 reads the 64-bit registry view even from a 32-bit process.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing or empty value is skipped rather than failing.
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) parts.Add(guid);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { }
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (System.Management.ManagementObject o in searcher.Get())
            {
                using (o)
                {
                // Empty UUIDs and those beginning with FFFFFFFF are not used.
                if (o["UUID"] is string uuid && uuid.Length > 0
                    && !uuid.StartsWith("FFFFFFFF", StringComparison.OrdinalIgnoreCase))
                    parts.Add(uuid);
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
            or System.Runtime.InteropServices.COMException or UnauthorizedAccessException
            or PlatformNotSupportedException) { }
        // The machine name is always included, so renaming the PC changes the result.
        parts.Add(Environment.MachineName);
        // Changing the prefix or the order of the parts changes every device's hash.
        var text = "mirito-sync-v1|" + string.Join('|', parts);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
