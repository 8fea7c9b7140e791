/*
 * Derives a device id from the Windows machine GUID and the current user's SID, joined by a colon
 * and hashed with SHA-256 under a fixed prefix into lowercase hex.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace RalvoLin.Activation;

public static class DeviceIdentity
{
    public static string? Current()
    {
        string? guid = MachineGuid();
        string? sid = WindowsIdentity.GetCurrent().User?.Value;
        // If either part is missing or blank, no id is produced.
        if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(sid))
            return null;
        return Hashed(guid + ':' + sid);
    }

    /// <summary>
    /// Always 64 lowercase hex characters.
    /// </summary>
    public static string Hashed(string material)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("ralvolin:" + material))).ToLowerInvariant();

#pragma warning disable CA1416
    private static string? MachineGuid()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // The value is trimmed, and a blank value counts as missing.
        return key?.GetValue("MachineGuid") is string guid && guid.Trim() is { Length: > 0 } value ? value : null;
    }
#pragma warning restore CA1416
}
