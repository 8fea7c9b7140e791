using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace RalvoLin;

/// <summary>Shows Windows toast notifications and reports their clicks. A
/// failed toast changes nothing; the caller can fall back to its own balloon.</summary>
internal static class ToastNotifier
{
    static bool _ready;

    /// <summary>Wires the click back and registers this process with the
    /// notification manager.</summary>
    public static void Initialize(Action<string?> clicked)
    {
        try
        {
            var manager = AppNotificationManager.Default;
            // The handler is attached before Register, so activations delivered during
            // registration reach it.
            manager.NotificationInvoked += (_, args) =>
            {
                string? feature = null;
                try
                {
                    if (args.Arguments.TryGetValue("feature", out string? f))
                        feature = f;
                }
                catch { /* an unreadable argument still counts as a click */ }
                // clicked always runs, with null when the feature argument is absent or
                // unreadable.
                clicked(feature);
            };
            manager.Register();
            // _ready becomes true only when Register returns without throwing; until then Show
            // returns false without trying.
            _ready = true;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            _ready = false;
        }
    }

    /// <summary>Shows one toast. Returns false when the Windows path failed, so
    /// the caller can show its own balloon instead.</summary>
    public static bool Show(string feature, string title, string body)
    {
        if (!_ready) return false;
        try
        {
            AppNotification toast = new AppNotificationBuilder()
                .AddArgument("feature", feature)
                .AddText(title)
                .AddText(body)
                .BuildNotification();
            AppNotificationManager.Default.Show(toast);
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return false;
        }
    }
}
