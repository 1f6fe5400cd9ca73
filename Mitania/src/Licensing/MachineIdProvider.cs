/*
 * Derives a machine identifier by hashing the Windows MachineGuid together with the machine name
 * and the OS version string. It keeps the first 32 hex characters of the SHA-256 hash behind a
 * VF-MID- prefix.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Mitania.Licensing;

public sealed class MachineIdProvider
{
    public string GetMachineName() => Environment.MachineName;

    public string GetWindowsUser() => Environment.UserName;

    /// <summary>
    /// Because the machine name and OS version string are both hashed, renaming the machine or any
    /// change in that version string yields a different id.
    /// </summary>
    public string GetMachineId()
    {
        var machineGuid = ReadMachineGuid();
        var raw = string.Join("|",
            "Vectorforge",
            machineGuid,
            Environment.MachineName,
            Environment.OSVersion.VersionString);

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return "VF-MID-" + Convert.ToHexString(bytes)[..32];
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string value && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
            // Fallback below keeps the app usable even if registry access is unavailable.
        }

        return Environment.MachineName;
    }
}
