/*
 * Registers or removes a per-user Run value that launches the current executable at sign-in, and
 * reports whether such a value exists.
 */
using Microsoft.Win32;

namespace RalvoLin;

/// <summary>Starts RalvoLin with Windows through the current user's Run key.
/// The command carries --tray.</summary>
internal static class StartupRegistration
{
    const string Name = "RalvoLin";
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run);
            // Any string value under the name counts as enabled, even one naming another path; a
            // missing key yields false.
            return key?.GetValue(Name) is string;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run, true);
        if (key is null) return;
        if (enabled)
        {
            string? executable = Environment.ProcessPath;
            if (executable is not null)
                key.SetValue(Name, $"\"{executable}\" --tray");
        }
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }
}
