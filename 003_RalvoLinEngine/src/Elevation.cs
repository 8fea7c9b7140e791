using System.Security.Principal;

namespace RalvoLin.Engine;

internal static class Elevation
{
    /// <summary>
    /// This checks for membership of the Administrators role through the current token.
    /// </summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}

/// <summary>Runs the helper with administrator rights.</summary>
internal static class Elevated
{
    /// <summary>The exit code Windows gives when the user declines the elevation prompt.</summary>
    public const int Declined = 1223;

    /// <summary>
    /// Starts RalvoLin.Helper.exe from the app's folder through the elevation prompt, waits for it
    /// and returns its exit code: <see cref="Declined"/> when the prompt is refused, 1 when the
    /// helper cannot start.
    /// </summary>
    public static int Run(string arguments)
    {
        string helper = Path.Combine(AppContext.BaseDirectory, "RalvoLin.Helper.exe");
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, arguments)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            if (process is null) return 1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return ex.NativeErrorCode == Declined ? Declined : 1;
        }
    }
}
