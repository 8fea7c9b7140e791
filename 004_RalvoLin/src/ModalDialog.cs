/*
 * Builds a modal dialog inside a Popup: a dimming Grid sized to the XamlRoot holds a halo and a
 * card. The caller fills Body, for example with Message, and then calls ShowAsync. ShowAsync opens
 * the popup, plays an entrance animation and returns a task. The cancel button, the confirm
 * button, Esc and Enter all lead to Close. Close fades the layer out and then, on a one-shot
 * timer, unhooks the resize handler, closes the popup and completes the task with true for confirm
 * or false for cancel.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace RalvoLin;

/// <summary>
/// 自绘遮罩对话框。
/// </summary>
/// <remarks>
/// 用普通 Popup 承载遮罩层：指针按下的事件全部吞到遮罩层，点到对话框外只吞不关，
/// 关闭统一走取消按钮 / Esc，确认可用时 Enter 等同确认。
/// </remarks>
internal sealed class ModalDialog
{
    private const double CardWidth = 420.0;
    private readonly Popup popup;
    private readonly Grid layer;
    private readonly Border card;
    private readonly Button confirm;
    private readonly XamlRoot root;
    /// <summary>
    /// This is completed exactly once, from the close timer, so awaiting callers resume only after
    /// the popup is gone.
    /// </summary>
    private readonly TaskCompletionSource<bool> result = new();
    /// <summary>
    /// Set by the first Close call. Later clicks or keys during the fade are ignored, so only one
    /// timer runs and the first choice wins.
    /// </summary>
    private bool closing;

    public ModalDialog(
        XamlRoot root,
        string title,
        string confirmText,
        Ui.FlowKind kind = Ui.FlowKind.Primary,
        string? cancelText = null)
    {
        this.root = root;
        Title = title;

        var heading = Ui.Text(title, 17, 1.0, Microsoft.UI.Text.FontWeights.SemiBold);
        heading.FontFamily = Ui.Display;
        Body = new StackPanel { Spacing = 12 };
        Body.Children.Add(heading);

        // A null cancelText falls back to the localized default label.
        var cancel = Ui.FlowButton(cancelText ?? Loc.L("取消"), null, Ui.FlowKind.Secondary);
        confirm = Ui.FlowButton(confirmText, null, kind);
        cancel.Click += (_, _) => Close(false);
        confirm.Click += (_, _) => Close(true);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        actions.Children.Add(cancel);
        actions.Children.Add(confirm);

        var content = new StackPanel();
        content.Children.Add(Body);
        content.Children.Add(actions);

        card = new Border
        {
            Width = CardWidth,
            MaxWidth = CardWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(26, 24, 26, 22),
            Background = Ui.Gradient(
                Ui.Rgb(61, 82, 136), Ui.Rgb(38, 54, 108),
                0, 0, 0, 1),
            BorderBrush = Ui.White(0.16),
            BorderThickness = new Thickness(1),
            Child = content,
        };

        // 卡片背后的光晕比卡片四周各宽出 12，高度随卡片尺寸变化
        var halo = new Border
        {
            Width = CardWidth + 24,
            CornerRadius = new CornerRadius(28),
            Background = Ui.Br(Ui.Rgb(0, 6, 26), 0.16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // For example, a card 200 high gives a halo 224 high.
        card.SizeChanged += (_, e) => halo.Height = e.NewSize.Height + 24;

        // IsTabStop lets the layer itself take keyboard focus, so Esc and Enter reach OnKey even
        // when no button is focused.
        layer = new Grid { Background = Ui.Br(Ui.Rgb(2, 8, 30), 0.52), IsTabStop = true };
        layer.Children.Add(halo);
        layer.Children.Add(card);
        layer.PointerPressed += static (_, e) => e.Handled = true;
        layer.KeyDown += OnKey;

        // The layer supplies its own dimming, so the popup's light-dismiss overlay is switched
        // off. The popup stays open until Close sets IsOpen to false.
        popup = new Popup
        {
            XamlRoot = root,
            Child = layer,
            LightDismissOverlayMode = LightDismissOverlayMode.Off,
        };
    }

    public string Title { get; }

    public StackPanel Body { get; }

    /// <summary>
    /// This gates both the confirm button and the Enter shortcut, because OnKey checks
    /// confirm.IsEnabled.
    /// </summary>
    public bool ConfirmEnabled
    {
        get => confirm.IsEnabled;
        set => confirm.IsEnabled = value;
    }

    public ModalDialog Message(string text)
    {
        var block = Ui.Text(text, 13, 0.74);
        block.LineHeight = 20;
        Body.Children.Add(block);
        return this;
    }

    /// <summary>
    /// The returned task does not complete at the click. It completes about 130 ms later, when the
    /// close timer fires.
    /// </summary>
    public Task<bool> ShowAsync()
    {
        // Sizing before opening makes the layer cover the whole root from the first frame.
        // OnRootChanged keeps it covering the root when the window is resized.
        Resize();
        root.Changed += OnRootChanged;
        popup.IsOpen = true;

        // The start values are set before the animations run, so the first visible frame is
        // already faded and slightly shrunk instead of flashing at full size.
        layer.Opacity = 0;
        var landing = Ui.Transform(card, 0.5, 0.5);
        landing.ScaleX = landing.ScaleY = 0.94;
        Ui.Animate(layer, "Opacity", 0, 1, 160);
        Ui.Animate(landing, "ScaleX", 0.94, 1, 220, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }, true);
        Ui.Animate(landing, "ScaleY", 0.94, 1, 220, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }, true);

        // Focus is requested now and again on Loaded, because the layer may not be in the visual
        // tree yet right after the popup opens.
        layer.Loaded += (_, _) => layer.Focus(FocusState.Programmatic);
        layer.Focus(FocusState.Programmatic);
        return result.Task;
    }

    /// <summary>
    /// Keys other than Esc and Enter are left unhandled. Enter while confirm is disabled is also
    /// left unhandled.
    /// </summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            Close(false);
        }
        else if (e.Key == Windows.System.VirtualKey.Enter && confirm.IsEnabled)
        {
            e.Handled = true;
            Close(true);
        }
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        Resize();
    }

    private void Resize()
    {
        layer.Width = root.Size.Width;
        layer.Height = root.Size.Height;
    }

    private void Close(bool accepted)
    {
        if (closing)
        {
            return;
        }

        closing = true;
        Ui.Animate(layer, "Opacity", null, 0, 120);

        // The 130 ms delay outlasts the 120 ms fade, so the popup closes only once the layer is
        // already transparent.
        var timer = layer.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(130);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            root.Changed -= OnRootChanged;
            popup.IsOpen = false;
            result.TrySetResult(accepted);
        };
        timer.Start();
    }
}
