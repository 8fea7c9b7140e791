/*
 * Shows one line of text that, when it is too wide, keeps a head and a tail joined by "…". Every
 * size change and every text change goes through Fit. Fit measures the full text once and caches
 * that width. If the text does not fit, it tries up to four shrinking head-plus-tail cuts and
 * measures each one until a cut fits.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.Text;

namespace RalvoLin;

/// <summary>
/// 文本的中部省略：放不下时保留首尾两段，中间以“…”代替（如盘符与文件名后缀都能看到）。
/// 用实际测量而非估算字符宽度。
/// </summary>
internal sealed class MiddleText : Grid
{
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    private readonly TextBlock _block;
    /// <summary>
    /// Set while FitCore runs, so a nested Fit call during that time returns at once instead of
    /// measuring recursively.
    /// </summary>
    private bool _fitting;
    private string _full = "";
    /// <summary>
    /// Measured width of the full text; -1 means it has not been measured yet, and the Text setter
    /// resets it to -1.
    /// </summary>
    private double _fullWidth = -1;

    public MiddleText(string text, double size, Brush foreground, bool mono = false,
        FontWeight? weight = null)
    {
        _block = new TextBlock
        {
            FontSize = size,
            Foreground = foreground,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextSelectionEnabled = false
        };
        if (mono) _block.FontFamily = Mono;
        Children.Add(_block);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Layout drives fitting: each new width re-runs Fit against that width.
        SizeChanged += (_, e) => Fit(e.NewSize.Width);
        Text = text;
    }

    public string Text
    {
        get => _full;
        set
        {
            if (value == _full) return;
            _full = value;
            _fullWidth = -1;
            _block.Text = value;
            // Before the first layout ActualWidth is 0, so fitting waits for SizeChanged instead.
            if (ActualWidth > 0) Fit(ActualWidth);
        }
    }

    public Brush Foreground
    {
        set => _block.Foreground = value;
    }

    private void Fit(double width)
    {
        // Widths of 1 or less and empty text skip fitting, which leaves whatever text the block
        // already holds.
        if (width <= 1 || _full.Length == 0 || _fitting) return;
        _fitting = true;
        try
        {
            FitCore(width);
        }
        finally
        {
            _fitting = false;
        }
    }

    private void FitCore(double width)
    {
        var size = new Size(double.PositiveInfinity, double.PositiveInfinity);
        if (_fullWidth < 0)
        {
            _block.Text = _full;
            _block.Measure(size);
            _fullWidth = _block.DesiredSize.Width;
        }

        // 整段放得下时显示全文。
        if (_fullWidth <= width)
        {
            if (_block.Text != _full) _block.Text = _full;
            return;
        }

        // Starts from a proportional guess of how many characters fit, one below it to leave room
        // for the ellipsis, never fewer than 5 nor more than the text holds. Example: 200
        // characters measuring 800 wide in a 300-wide box gives 200*300/800-1 = 74.
        var keep = Math.Min(_full.Length, Math.Max(5, (int)(_full.Length * width / _fullWidth) - 1));
        // At most four attempts. If all of them are still too wide, the last cut stays shown.
        for (var i = 0; i < 4; i++)
        {
            // An odd count gives the extra character to the tail: a keep of 7 shows 3 leading and
            // 4 trailing characters.
            var head = keep / 2;
            var tail = keep - head;
            _block.Text = _full[..head] + "…" + _full[^tail..];
            _block.Measure(size);
            if (_block.DesiredSize.Width <= width || keep <= 5) return;
            // Each miss drops about a twelfth of the kept characters, at least one: 74 becomes 68,
            // then 63, then 58.
            keep = Math.Max(5, keep - Math.Max(1, keep / 12));
        }
    }
}
