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
