/*
 * Builds square icon views for a path: a fallback tile drawn at once, with an Image layered above
 * it that receives the shell thumbnail later. View starts Load without awaiting it; Load checks a
 * shared path cache, then reads thumbnail bytes through the storage APIs under a four-slot gate,
 * decodes them on the image's dispatcher queue, caches the result and applies it at low priority.
 * Exceptions of the kinds Benign accepts end a load quietly, leaving the fallback visible. Clear
 * empties the cache, so views built afterwards read their thumbnails again.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace RalvoLin;

/// <summary>
/// Native shell artwork with safe fallbacks. Actual icons load lazily; one icon
/// failing (permissions, removed media) leaves the fallback in place.
/// </summary>
internal static class ShellIcon
{
    /// <summary>
    /// Keyed by path, ignoring case; it is read and written only under CacheLock because loads for
    /// many views run at once.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CacheLock = new();
    /// <summary>
    /// Allows at most four loads past the cache check to read and decode at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(4);
    private static readonly Windows.UI.Color[] Palette = { Ui.Blue, Ui.Purple, Ui.Teal, Ui.Orange, Ui.Red };

    public static FrameworkElement View(string path, string name, double size, string? glyph = null)
    {
        // The hash depends only on the name's characters, so a name always gets the same colour;
        // for "A", h = 17*31+65 = 592 and 592 % 5 = 2 picks Teal.
        Windows.UI.Color accent = Palette[Math.Abs(StableHash(name)) % Palette.Length];
        var root = new Grid { Width = size, Height = size };
        var fallback = new Grid { Width = size, Height = size };

        // A glyph gives a dimmed symbol tile; without one, the tile is the accent gradient with
        // the name's first letter, or "?" for an empty name.
        if (glyph is not null)
        {
            fallback.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(size * 0.26),
                Background = Ui.White(0.08),
            });
            var symbol = Ui.Icon(glyph, size * 0.50, Ui.White(0.66), 1.7);
            symbol.HorizontalAlignment = HorizontalAlignment.Center;
            symbol.VerticalAlignment = VerticalAlignment.Center;
            fallback.Children.Add(symbol);
        }
        else
        {
            fallback.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(size * 0.26),
                Background = Ui.Gradient(accent, Ui.Shade(accent, 0.7), 0, 0, 1, 1),
                BorderBrush = Ui.White(0.18),
                BorderThickness = new Thickness(1),
            });
            var initial = Ui.Text(name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
                                   size * 0.42, 0.95, Microsoft.UI.Text.FontWeights.Bold);
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            initial.VerticalAlignment = VerticalAlignment.Center;
            fallback.Children.Add(initial);
        }
        root.Children.Add(fallback);

        // With no path there is nothing to load, so only the fallback is returned.
        if (string.IsNullOrEmpty(path)) return root;

        var image = new Microsoft.UI.Xaml.Controls.Image
        { Width = size, Height = size, Stretch = Stretch.Uniform };
        // Added after the fallback so it draws on top; while it has no Source, the fallback shows
        // through.
        root.Children.Add(image);
        // Not awaited; Load swallows the exception kinds Benign accepts, so the view returns
        // immediately.
        _ = Load(image, path);
        return root;
    }

    private static int StableHash(string text)
    {
        unchecked
        {
            int h = 17;
            foreach (char c in text) h = h * 31 + c;
            // Maps int.MinValue to 0 because Math.Abs(int.MinValue) throws OverflowException.
            return h == int.MinValue ? 0 : h;
        }
    }

    private static bool TryCached(string path, out ImageSource? source)
    {
        lock (CacheLock)
            return Cache.TryGetValue(path, out source);
    }

    private static void Remember(string path, ImageSource source)
    {
        lock (CacheLock) Cache[path] = source;
    }

    public static void Clear()
    {
        lock (CacheLock) Cache.Clear();
    }

    private static async Task Load(Microsoft.UI.Xaml.Controls.Image image, string path)
    {
        var queue = image.DispatcherQueue;
        try
        {
            if (!TryCached(path, out var source))
            {
                await Gate.WaitAsync();
                try
                {
                    // Checks the cache again after the wait, so a load that queued behind another
                    // load of the same path reuses its result instead of reading again.
                    if (!TryCached(path, out source))
                    {
                        var bytes = await ReadBytes(path);
                        // A missing thumbnail or failed decode returns before caching; the finally
                        // still releases the gate, and a later view of the same path tries again.
                        if (bytes is null) return;
                        source = await Decode(queue, bytes);
                        if (source is null) return;
                        Remember(path, source);
                    }
                }
                finally { Gate.Release(); }
            }
            Show(queue, image, source!);
        }
        catch (Exception ex) when (Benign(ex)) { }
    }

    private static async Task<byte[]?> ReadBytes(string path)
    {
        StorageItemThumbnail? thumb = null;
        // Folders and files need different storage calls; both request a 96-pixel single-item
        // thumbnail.
        if (Directory.Exists(path))
        {
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path);
            thumb = await folder.GetThumbnailAsync(ThumbnailMode.SingleItem, 96);
        }
        else
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 96);
        }
        using (thumb)
        {
            if (thumb is null || thumb.Size == 0) return null;
            using var reader = new DataReader(thumb);                    // borrow: thumb still disposed by the using above
            await reader.LoadAsync((uint)thumb.Size);
            // Sized from what LoadAsync actually buffered rather than from thumb.Size.
            var data = new byte[reader.UnconsumedBufferLength];
            if (data.Length == 0) return null;
            reader.ReadBytes(data);
            reader.DetachStream();                                       // leave thumb's lifetime to the using above
            return data;
        }
    }

    private static Task<ImageSource?> Decode(Microsoft.UI.Dispatching.DispatcherQueue queue, byte[] bytes)
    {
        // RunContinuationsAsynchronously keeps the awaiting Load from resuming inside the UI
        // callback that completes this task.
        var done = new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The BitmapImage is created and fed inside the queued callback because XAML objects must
        // be created on their UI thread.
        if (!queue.TryEnqueue(() => { _ = DecodeOnUi(bytes, done); }))
            done.TrySetResult(null);             // shutting down; fallback stays
        return done.Task;
    }

    private static async Task DecodeOnUi(byte[] bytes, TaskCompletionSource<ImageSource?> done)
    {
        // Only the first TrySetResult takes effect, so the null set in the finally matters only
        // when neither the bitmap nor the catch set a result.
        try
        {
            var bitmap = new BitmapImage();
            using var ms = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(ms))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                // Detaching keeps the writer's disposal from closing ms, which the bitmap still
                // reads.
                writer.DetachStream();
            }
            // Rewinds past the written bytes so SetSourceAsync reads from the start.
            ms.Seek(0);
            await bitmap.SetSourceAsync(ms);
            done.TrySetResult(bitmap);
        }
        catch (Exception ex) when (Benign(ex)) { done.TrySetResult(null); }
        finally { done.TrySetResult(null); }    // any other failure still releases the waiter
    }

    private static void Show(Microsoft.UI.Dispatching.DispatcherQueue queue,
        Microsoft.UI.Xaml.Controls.Image image, ImageSource source)
    {
        Microsoft.UI.Dispatching.DispatcherQueueHandler apply = () =>
        {
            // A view removed from its parent before the thumbnail arrived is skipped.
            if (image.Parent is null) return;
            try { image.Source = source; }
            catch (Exception ex) when (Benign(ex)) { }
        };
        // An image not yet loaded gets its source from the Loaded handler.
        if (image.IsLoaded)
            queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, apply);
        else
            image.Loaded += (_, _) => queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, apply);
    }

    /// <summary>
    /// Failures of these kinds end the current step with the fallback left visible.
    /// </summary>
    private static bool Benign(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException
              or ArgumentException or InvalidOperationException;
}
