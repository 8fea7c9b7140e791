using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalvoLin;

/// <summary>A system backdrop through which the app's own transparent surface
/// lets the desktop show, instead of the window painting a colour of its
/// own.</summary>
internal sealed class ClearBackdrop : SystemBackdrop
{
    private Windows.UI.Composition.Compositor? _compositor;
    private Windows.UI.Composition.CompositionColorBrush? _brush;

    // Creating a Windows.UI.Composition compositor needs a system dispatcher
    // queue on the calling thread.
    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        public int Size;
        public int ThreadType;
        public int ApartmentType;
    }

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        DispatcherQueueOptions options, out IntPtr controller);

    private static void EnsureSystemDispatcher()
    {
        if (Windows.System.DispatcherQueue.GetForCurrentThread() is not null)
        {
            return;
        }

        // The queue controller is not kept; a failure here surfaces as a throw from the Compositor
        // constructor below.
        CreateDispatcherQueueController(new DispatcherQueueOptions
        {
            Size = Marshal.SizeOf<DispatcherQueueOptions>(),
            ThreadType = 2,
            ApartmentType = 2,
        }, out _);
    }

    protected override void OnTargetConnected(
        ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot)
    {
        EnsureSystemDispatcher();
        // The backdrop needs the system Windows.UI.Composition compositor, not the Microsoft.UI
        // one from the using list.
        _compositor = new Windows.UI.Composition.Compositor();
        // Alpha 0 makes the brush fully transparent, so nothing is painted behind the XAML
        // content.
        _brush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        target.SystemBackdrop = _brush;
    }

    protected override void OnTargetDisconnected(
        ICompositionSupportsSystemBackdrop target)
    {
        // Detach before disposing so the target never holds a disposed brush.
        target.SystemBackdrop = null;
        _brush?.Dispose();
        _brush = null;
        _compositor?.Dispose();
        _compositor = null;
    }
}
