/*
 * Keeps one shell notification icon for a window. The constructor picks an icon matching the
 * taskbar theme and adds it. The owner forwards its window messages to Handle, which routes clicks
 * to the supplied callbacks, re-adds the icon after a taskbar restart and reloads it when the
 * theme flips. Notify shows a balloon through the same icon, and every shell call builds its data
 * through Create.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RalvoLin;

/// <summary>The notification area icon: an icon that follows the taskbar theme,
/// a right-click menu to open or exit, and balloon messages.</summary>
internal sealed class TrayIcon : IDisposable
{
    const uint Add = 0;
    const uint Modify = 1;
    const uint Delete = 2;
    const uint IconTip = 7; // NIF_MESSAGE | NIF_ICON | NIF_TIP
    /// <summary>
    /// Message id the shell posts to _hwnd for icon events; Handle treats only messages with this
    /// id as clicks or balloon events.
    /// </summary>
    const uint Callback = 0x8001;
    const int BalloonUserClick = 0x405; // NIN_BALLOONUSERCLICK (WM_USER + 5)

    readonly nint _hwnd;
    readonly Action _open;
    readonly Action _exit;
    readonly Action _balloonClicked;
    nint _icon;
    /// <summary>
    /// _light caches the last theme seen so RefreshTheme reloads only on a change; _added records
    /// whether the last Add succeeded, guarding Notify and Dispose.
    /// </summary>
    bool _light;
    bool _added;

    /// <summary>
    /// Mirrors the shell's notify-icon data layout field by field; the ByValTStr sizes fix the
    /// buffer limits that Notify clips to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyData
    {
        public int Size;
        public nint Hwnd;
        public uint Id;
        public uint Flags;
        public uint Callback;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    /// <summary>
    /// Explorer broadcasts this registered message when the taskbar restarts; its icons are gone
    /// then, so Handle adds this one again.
    /// </summary>
    readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    public TrayIcon(nint hwnd, Action open, Action exit, Action balloonClicked)
    {
        _hwnd = hwnd; _open = open; _exit = exit; _balloonClicked = balloonClicked;
        _light = UsesLightTaskbar();
        _icon = LoadTrayIcon(_light);
        AddIcon();
    }

    private void AddIcon()
    {
        NotifyData data = Create(IconTip);
        _added = Shell_NotifyIcon(Add, ref data);
    }

    public void Handle(uint msg, nint wParam, nint lParam)
    {
        if (msg == _taskbarCreated) { AddIcon(); return; }
        if (msg == 0x1A) { RefreshTheme(); return; }
        if (msg != Callback) return;
        // The low word of lParam carries the mouse or balloon event for the icon.
        int ev = lParam.ToInt32() & 0xFFFF;
        if (ev is 0x202 or 0x203)        // left click or double-click opens
            _open();
        else if (ev == 0x205)            // right click
            ShowMenu();
        else if (ev == BalloonUserClick) // the balloon was clicked
            _balloonClicked();
    }

    /// <summary>Balloon fallback; a click on it is reported through NIN_BALLOONUSERCLICK.</summary>
    public void Notify(string title, string text)
    {
        // A balloon needs a present icon, so restore it first.
        if (!_added) AddIcon();
        NotifyData data = Create(23); // NIF_INFO | NIF_TIP | NIF_ICON | NIF_MESSAGE
        // NOTIFYICONDATA holds fixed-size buffers: clip the texts to fit.
        data.Info = Clip(text, 255);
        data.InfoTitle = Clip(title, 63);
        data.InfoFlags = 0;
        // A Modify on a removed icon fails, so a failed Modify re-adds the icon
        // and tries once more.
        if (!Shell_NotifyIcon(Modify, ref data))
        {
            AddIcon();
            Shell_NotifyIcon(Modify, ref data);
        }
    }

    /// <summary>
    /// Longer text keeps length - 1 characters plus an ellipsis: with length 255, a 300-character
    /// body becomes 254 + 1 = 255 characters, one under the 256-char buffer. Text at or under the
    /// length passes unchanged.
    /// </summary>
    private static string Clip(string text, int length) =>
        text.Length > length ? text[..(length - 1)] + "…" : text;

    private void RefreshTheme()
    {
        bool light = UsesLightTaskbar();
        if (light == _light) return;
        _light = light;
        nint old = _icon;
        _icon = LoadTrayIcon(light);
        NotifyData data = Create(IconTip);
        Shell_NotifyIcon(Modify, ref data);
        // The old handle is destroyed only after Modify has handed the shell the new one, so the
        // icon never refers to a freed handle.
        if (old != nint.Zero) DestroyIcon(old);
    }
    private void ShowMenu()
    {
        nint menu = CreatePopupMenu();
        AppendMenu(menu, 0, 1, Loc.L("打开 RalvoLin"));
        AppendMenu(menu, 0, 2, Loc.L("退出"));
        // The window is brought to the foreground so the menu closes when the
        // user clicks elsewhere.
        GetCursorPos(out Point at);
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the picked id (1 or 2 as appended, 0 when dismissed)
        // instead of posting a command message; the menu is destroyed before either action runs.
        int picked = TrackPopupMenu(menu, 0x0100 /*TPM_RETURNCMD*/, at.X, at.Y, 0, _hwnd, nint.Zero);
        DestroyMenu(menu);
        if (picked == 1) _open();
        else if (picked == 2) _exit();
    }

    public void Dispose()
    {
        // Without a successful Add there is no icon to delete, so the method returns at once; a
        // second call also returns here.
        if (!_added) return;
        NotifyData data = Create(0);
        Shell_NotifyIcon(Delete, ref data);
        _added = false;
        if (_icon != nint.Zero) DestroyIcon(_icon);
        _icon = nint.Zero;
    }
    /// <summary>
    /// Every call uses Id 1 with _hwnd, so Add, Modify and Delete all address the same icon; the
    /// balloon texts start empty and only Notify sets them.
    /// </summary>
    private NotifyData Create(uint flags) => new()
    {
        Size = Marshal.SizeOf<NotifyData>(),
        Hwnd = _hwnd,
        Id = 1,
        Flags = flags,
        Callback = Callback,
        Icon = _icon,
        Tip = "RalvoLin",
        Info = "",
        InfoTitle = "",
    };

    private static nint LoadTrayIcon(bool lightTaskbar)
    {
        int size = GetSystemMetrics(49); // SM_CXSMICON
        nint icon = LoadIconFile(lightTaskbar ? "TrayDark.ico" : "TrayLight.ico", size);
        // A missing or unloadable themed file falls back to AppIcon.ico; if that fails too the
        // handle is zero.
        return icon == 0 ? LoadIconFile("AppIcon.ico", size) : icon;
    }

    private static nint LoadIconFile(string name, int size)
    {
        const int LR_LOADFROMFILE = 0x00000010;
        string path = Path.Combine(AppContext.BaseDirectory, "Icons", name);
        return File.Exists(path) ? LoadImage(nint.Zero, path, 1, size, size, LR_LOADFROMFILE) : nint.Zero;
    }

    private static bool UsesLightTaskbar()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, missing value or non-integer value counts as dark, as do access
            // errors below; only a nonzero integer means light.
            return key?.GetValue("SystemUsesLightTheme") is int light && light != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
