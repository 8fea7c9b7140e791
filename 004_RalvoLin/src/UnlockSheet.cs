/*
 * Builds and runs a modal unlock overlay as a popup over a window's XamlRoot, with a features
 * column on the left and an activation column on the right. Show keeps at most one sheet alive
 * through the static _open field; Open wires input, sizes the card, opens the popup, animates it
 * in and starts loading the trial offer. Typing a code and submitting, or claiming the trial, both
 * call into the shared ActivationModel and end in Finish, which either shows the problem or, on
 * success, notifies the app and closes. Close fades the layer out and, after a short timer,
 * detaches the window handler, closes the popup and clears _open so the sheet can be shown again.
 */
namespace RalvoLin;

using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using RalvoLin.Activation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

/// <summary>
/// Modal unlock sheet with two columns: the left one presents the product's
/// features, the right one holds activation, purchase and the trial offer.
/// </summary>
internal sealed class UnlockSheet
{
    /// <summary>
    /// Upper bounds for the card; Size clamps the card between these and a 520×420 minimum based on
    /// the window size.
    /// </summary>
    private const double SheetWidth = 880;
    private const double SheetHeight = 580;

    /// <summary>
    /// The sheet currently on screen; while it is non-null, Show does nothing, and it is cleared
    /// only when Close's timer fires.
    /// </summary>
    private static UnlockSheet? _open;

    private readonly XamlRoot _root;
    /// <summary>
    /// Taken from AppServices.Current when the sheet is constructed; every activation, trial and
    /// state query below goes through this one model.
    /// </summary>
    private readonly ActivationModel _model = AppServices.Current.Activation;
    private readonly Popup _popup = new();
    private readonly Grid _layer;
    private readonly Border _card;
    private readonly TextBox _code;
    private readonly TextBlock _issue;
    private readonly Button _activate;
    /// <summary>
    /// Empty slot that LoadTrialAsync fills with the trial button only when an offer qualifies.
    /// </summary>
    private readonly ContentControl _trial;
    /// <summary>
    /// Set once by Close; it makes Close run only once and stops LoadTrialAsync from filling the
    /// trial slot after closing has begun.
    /// </summary>
    private bool _closing;

    private UnlockSheet(XamlRoot root)
    {
        _root = root;
        // The scrim spans the whole window; IsTabStop lets the layer itself hold keyboard focus so
        // its Escape handler can run.
        _layer = new Grid { Background = Ui.Br(Ui.Rgb(2, 8, 30), 0.52), IsTabStop = true };
        _card = new Border();
        _code = new TextBox { Height = 40, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        _issue = Ui.Text("", 12, 1, Microsoft.UI.Text.FontWeights.Medium, wrap: true);
        _activate = Ui.FlowButton(Loc.L("激活"), null, Ui.FlowKind.Primary);
        _trial = new ContentControl { HorizontalAlignment = HorizontalAlignment.Center, IsTabStop = false };
    }

    public static void Show(XamlRoot root)
    {
        // A second Show while a sheet is open is ignored, even if it passes a different XamlRoot.
        if (_open is not null) return;
        _open = new UnlockSheet(root);
        _open.Open();
    }

    private void Open()
    {
        FeaturePages.Style(_code);
        _code.PlaceholderText = Loc.L("输入激活码");
        // Handled stops the TextBox from acting on Enter itself; Submit checks the button's
        // enabled state, so Enter on an empty code does nothing.
        _code.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; _ = Submit(); } };
        _code.TextChanged += (_, _) => UpdateEnabled();
        _activate.Click += (_, _) => _ = Submit();

        _issue.Visibility = Visibility.Collapsed;
        // The code box starts empty, so this leaves the activate button disabled.
        UpdateEnabled();

        _card.CornerRadius = new CornerRadius(20);
        _card.HorizontalAlignment = HorizontalAlignment.Center;
        _card.VerticalAlignment = VerticalAlignment.Center;
        _card.BorderBrush = Ui.White(0.16);
        _card.BorderThickness = new Thickness(1);
        _card.Background = WindowGradient();
        _card.Child = Content();
        // Sized from the current window before the popup opens; later resizes come through Resize.
        Size();

        // A soft halo behind the sheet that follows its size.
        var halo = new Border
        {
            CornerRadius = new CornerRadius(28),
            Background = Ui.Br(Ui.Rgb(0, 6, 26), 0.16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The halo stays 12 px larger than the card on every side, e.g. an 880×580 card gives a
        // 904×604 halo.
        _card.SizeChanged += (_, e) =>
        {
            halo.Width = e.NewSize.Width + 24;
            halo.Height = e.NewSize.Height + 24;
        };
        // Added before the card so the halo draws beneath it.
        _layer.Children.Add(halo);
        _layer.Children.Add(_card);

        _layer.PointerPressed += (_, e) => { e.Handled = true; }; // Clicks do not fall through scrim.
        _layer.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; Close(); } };

        _popup.XamlRoot = _root;
        _popup.Child = _layer;
        // The dimming comes from the layer's own background instead of the system overlay.
        _popup.LightDismissOverlayMode = LightDismissOverlayMode.Off;
        // Removed again in Close's timer tick; without that the closed sheet would keep resizing
        // on window changes.
        _root.Changed += OnRootChanged; // Keep the overlay aligned with the moving, resizing window.
        // Run before IsOpen so the layer already covers the window on its first frame.
        Resize();
        _popup.IsOpen = true;

        // The layer fades from 0 to 1 over 160 ms while the card scales from 96% to full size over
        // 220 ms with a slight BackEase overshoot.
        _layer.Opacity = 0;
        var landing = Ui.Transform(_card, 0.5, 0.5);
        landing.ScaleX = 0.96;
        landing.ScaleY = 0.96;
        Ui.Animate(_layer, "Opacity", 0, 1.0, 160);
        Ui.Animate(landing, "ScaleX", 0.96, 1.0, 220, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }, true);
        Ui.Animate(landing, "ScaleY", 0.96, 1.0, 220, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }, true);

        _layer.Loaded += (_, _) => _code.Focus(FocusState.Programmatic);
        // The task is not awaited; the sheet is usable while the trial offer loads.
        _ = LoadTrialAsync();
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Resize();

    private void Resize()
    {
        _layer.Width = _root.Size.Width;
        _layer.Height = _root.Size.Height;
        Size();
    }

    private void Size()
    {
        // Example: a 1000×700 window gives min(880, max(520, 960)) = 880 by min(580, max(420,
        // 660)) = 580; a 500 px wide window gives max(520, 460) = 520, so the card can be wider
        // than the window.
        _card.Width = Math.Min(SheetWidth, Math.Max(520, _root.Size.Width - 40));
        _card.Height = Math.Min(SheetHeight, Math.Max(420, _root.Size.Height - 40));
    }

    /// <summary>Vertical blue gradient used as the sheet's background.</summary>
    private static LinearGradientBrush WindowGradient() => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(0, 1),
        GradientStops =
        {
            new GradientStop { Color = Ui.Rgb(112, 134, 180), Offset = 0 },
            new GradientStop { Color = Ui.Rgb(84, 113, 177), Offset = 0.22 },
            new GradientStop { Color = Ui.Rgb(57, 91, 172), Offset = 0.48 },
            new GradientStop { Color = Ui.Rgb(8, 37, 140), Offset = 0.74 },
            new GradientStop { Color = Ui.Rgb(6, 26, 89), Offset = 1 },
        },
    };

    private UIElement Content()
    {
        var grid = new Grid();
        // Star widths 2:3 split an 880 px card into about 352 px for features and 528 px for the
        // form.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

        grid.Children.Add(Left());

        var right = Right();
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // Close sits in the top-left corner of the sheet.
        var close = Ui.PlainButton(
            Ui.Icon("xmark.circle", 22, Ui.White(0.55), 1.8),
            new CornerRadius(16), Ui.Br(Ui.Rgb(0, 0, 0, 0)));
        close.Width = 32; close.Height = 32; close.Padding = new Thickness(0);
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Margin = new Thickness(12);
        ToolTipService.SetToolTip(close, Loc.L("关闭"));
        close.Click += (_, _) => Close();
        // Added last so it draws above the left column it overlaps.
        grid.Children.Add(close);
        Grid.SetColumnSpan(close, 1);
        return grid;
    }

    private FrameworkElement Left()
    {
        // Only the left corners are rounded to match the card, and the right edge carries a 1 px
        // divider from the form column.
        var panel = new Border
        {
            Background = Ui.White(0.06),
            CornerRadius = new CornerRadius(20, 0, 0, 20),
            BorderBrush = Ui.White(0.10),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(34, 0, 34, 0),
        };

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 14 };

        var art = Ui.IllustrationView("clean", 150);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(art);

        var title = Ui.Text(Loc.L("解锁完整版本"), 24, 1, Microsoft.UI.Text.FontWeights.Bold, wrap: true);
        title.FontFamily = Ui.Display;
        stack.Children.Add(title);
        stack.Children.Add(Ui.Text(Subtitle(), 13, 0.65, wrap: true));

        var features = new StackPanel { Spacing = 12, Margin = new Thickness(0, 6, 0, 0) };
        features.Children.Add(Check("chart.pie", Loc.L("分析整个磁盘的空间占用")));
        features.Children.Add(Check("doc.badge.clock", Loc.L("清理大型和旧文件")));
        features.Children.Add(Check("doc.on.doc", Loc.L("删除重复文件")));
        features.Children.Add(Check("xmark.bin", Loc.L("安全粉碎敏感文件")));
        stack.Children.Add(features);

        panel.Child = stack;
        return panel;
    }

    /// <summary>
    /// Checks run in order: a trial licence shows days left; any other licence shows its plan name,
    /// plus remaining days unless lifetime; no licence with an Expired issue shows the expiry text;
    /// anything else gets the default text. Remaining days use the current UTC time.
    /// </summary>
    private string Subtitle()
    {
        var license = _model.State.LicenseOrNull;
        if (license is { Plan: LicensePlan.Trial })
            return Loc.L("试用剩余 {0} 天。输入激活码后可在试用结束后继续使用全部功能。", license.RemainingDays(DateTimeOffset.UtcNow));
        if (license is not null)
            return Loc.L("已激活 · {0}", license.IsLifetime
                ? ActivationCopy.PlanName(license.Plan)
                : Loc.L("{0} · 剩余 {1} 天", ActivationCopy.PlanName(license.Plan), license.RemainingDays(DateTimeOffset.UtcNow)));
        if (_model.State is ActivationState.Inactive { Issue.Kind: ActivationIssueKind.Expired })
            return Loc.L("授权已到期。智能清理仍可扫描，清理需要激活后才能继续。");
        return Loc.L("智能清理可以免费扫描。清理和其他功能需要激活后才能继续。");
    }

    /// <summary>
    /// Builds one feature row: a fixed 20 px icon column and a label that wraps in the remaining
    /// width.
    /// </summary>
    private static UIElement Check(string icon, string text)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var mark = Ui.Icon(icon, 14, Ui.Br(Ui.Cyan));
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(mark);

        var label = Ui.Text(text, 13, 0.85, Microsoft.UI.Text.FontWeights.Medium, wrap: true);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    private FrameworkElement Right()
    {
        // No bottom margin here; the device line in the outer grid supplies the bottom spacing.
        var stack = new StackPanel { Margin = new Thickness(34, 34, 34, 0), Spacing = 14 };

        // The brand block: the app icon beside the wordmark in the display face.
        var brand = new Grid { ColumnSpacing = 14 };
        brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        brand.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        brand.Children.Add(AppLogo(54));

        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var name = Ui.Text("RalvoLin", 20, 1, Microsoft.UI.Text.FontWeights.Bold);
        name.FontFamily = Ui.Display;
        words.Children.Add(name);
        words.Children.Add(Ui.Text(Loc.L("Windows 磁盘清理工具"), 12, 0.6));
        Grid.SetColumn(words, 1);
        brand.Children.Add(words);
        stack.Children.Add(brand);

        var codeLabel = Ui.Text(Loc.L("激活码"), 13, 0.85, Microsoft.UI.Text.FontWeights.SemiBold);
        codeLabel.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(codeLabel);

        // Text field and button at the same 40 height.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_code);
        _activate.Height = 40; // Match the text box so the pair reads as one control.
        _activate.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(20);
        Grid.SetColumn(_activate, 1);
        row.Children.Add(_activate);
        stack.Children.Add(row);

        stack.Children.Add(_issue);

        // Getting a code sits right below the form it belongs to.
        var orRow = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 4, 0, 0) };
        orRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        orRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        orRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        orRow.Children.Add(new Border { Height = 1, Background = Ui.White(0.14), VerticalAlignment = VerticalAlignment.Center });
        var orLabel = Ui.Text(Loc.L("或"), 12, 0.5);
        Grid.SetColumn(orLabel, 1);
        orRow.Children.Add(orLabel);
        var orLine = new Border { Height = 1, Background = Ui.White(0.14), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(orLine, 2);
        orRow.Children.Add(orLine);
        stack.Children.Add(orRow);

        stack.Children.Add(BuyButton());
        var buyNote = Ui.Text(Loc.L("将在浏览器中打开官网。付款后会收到激活码，回到这里输入即可。"),
            11, 0.55, wrap: true);
        buyNote.LineHeight = 16;
        stack.Children.Add(buyNote);

        stack.Children.Add(_trial);

        // The form fills the star row and the device line sits in the auto row pinned to the
        // bottom.
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.Children.Add(stack);

        var id = _model.DeviceId;
        // The identifier is skipped when null or empty; it is selectable so it can be copied.
        if (id is { Length: > 0 })
        {
            // Only the first 12 characters of the device identifier are shown.
            var device = Ui.Text(Loc.L("本机标识：{0}", id.Length > 12 ? id[..12] : id), 11, 0.4);
            device.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            device.IsTextSelectionEnabled = true;
            device.Margin = new Thickness(34, 0, 34, 18);
            Grid.SetRow(device, 1);
            outer.Children.Add(device);
        }
        return outer;
    }

    /// <summary>
    /// The app's own icon file; the illustration is a fallback if the asset is missing.
    /// </summary>
    private static UIElement AppLogo(double size)
    {
        // Resolved from the application's base directory at each call.
        var path = Path.Combine(AppContext.BaseDirectory, "Icons", "AppIcon.png");
        return File.Exists(path)
            ? new Image
            {
                Width = size,
                Height = size,
                Source = new BitmapImage(new Uri(path)),
                Stretch = Stretch.Uniform,
            }
            : Ui.IllustrationImage("clean", size);
    }

    /// <summary>Opens the purchase site in the default browser.</summary>
    private Button BuyButton()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
        };
        content.Children.Add(Ui.Text(Loc.L("购买激活码"), 15, 1, Microsoft.UI.Text.FontWeights.Bold));
        content.Children.Add(Ui.Icon("arrow.up.right", 14, Ui.White(1), 2.4));

        var button = Ui.PlainButton(content, new CornerRadius(10), BuyUp(),
            padding: new Thickness(16, 0, 16, 0));
        button.Height = 44;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Hover swaps between the two gradients; each call builds a new brush.
        button.PointerEntered += (_, _) => button.Background = BuyOver();
        button.PointerExited += (_, _) => button.Background = BuyUp();
        button.Click += (_, _) => AppServices.OpenPurchase();
        return button;
    }

    /// <summary>
    /// Enabled only when the model is idle and the code has non-blank text, so "   " leaves it
    /// disabled; the text is trimmed only for this check and Submit sends it unchanged.
    /// </summary>
    private void UpdateEnabled() => _activate.IsEnabled = !_model.IsBusy && _code.Text.Trim().Length > 0;

    /// <summary>Shows the free-trial button when an offer is available; otherwise
    /// the slot stays empty.</summary>
    private async Task LoadTrialAsync()
    {
        // An already active model shows no trial; the offer is fetched only if none is cached.
        if (_model.IsActive) return;
        if (_model.TrialOffer is null) await _model.LoadTrialOfferAsync();
        // Rechecked after the await because the sheet may have started closing, or activation may
        // have succeeded, while the offer loaded.
        if (_closing || _model.IsActive) return;
        // Only an offer marked available with at least one day produces a button.
        if (_model.TrialOffer is not { Available: true, Days: > 0 } offer) return;

        var link = Ui.FlowButton(Loc.L("免费试用 {0} 天", offer.Days), null, Ui.FlowKind.Secondary);
        link.HorizontalAlignment = HorizontalAlignment.Center;
        // Disabling the link blocks repeated claims while one runs; Finish re-enables it only if
        // the claim did not activate.
        link.Click += async (_, _) =>
        {
            link.IsEnabled = false;
            await _model.ClaimTrialAsync();
            await Finish(link);
        };
        _trial.Content = link;
    }

    private async Task Submit()
    {
        // Covers the Enter path, which calls Submit even while the button is disabled or the model
        // is busy.
        if (!_activate.IsEnabled) return;
        _activate.IsEnabled = false;
        _code.IsEnabled = false;
        // The button stays disabled after the await; Finish decides its state from the outcome.
        await _model.ActivateAsync(_code.Text);
        _code.IsEnabled = true;
        await Finish(null);
    }

    /// <summary>
    /// The model's ActionIssue is checked before IsActive, so a reported problem always wins; a
    /// neither-issue-nor-active result just restores the controls.
    /// </summary>
    private async Task Finish(Button? trial)
    {
        var problem = _model.ActionIssue;
        if (problem is not null)
        {
            // Re-enables the trial button, when there is one, so the claim can be retried.
            trial?.SetValue(Control.IsEnabledProperty, true);
            _issue.Text = ActivationCopy.Text(problem);
            _issue.Foreground = Ui.Br(Ui.Rgb(255, 150, 140));
            _issue.Visibility = Visibility.Visible;
            UpdateEnabled();
        }
        else if (_model.IsActive)
        {
            // On success the button is not re-enabled; the green message stays for 700 ms and then
            // the sheet closes.
            AppServices.NotifyChanged();
            _issue.Text = Loc.L("已激活");
            _issue.Foreground = Ui.Br(Ui.Green);
            _issue.Visibility = Visibility.Visible;
            await Task.Delay(700);
            Close();
        }
        else
        {
            trial?.SetValue(Control.IsEnabledProperty, true);
            UpdateEnabled();
        }
    }

    /// <summary>
    /// The fade runs 120 ms and the timer fires at 130 ms, so teardown happens after the layer is
    /// fully transparent; clearing _open at the end lets Show open a new sheet.
    /// </summary>
    private void Close()
    {
        if (_closing) return;
        _closing = true;
        Ui.Animate(_layer, "Opacity", null, 0, 120);
        var timer = _layer.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(130);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            _root.Changed -= OnRootChanged;
            _popup.IsOpen = false;
            _open = null;
        };
        timer.Start();
    }

    /// <summary>
    /// Diagonal gradients for the buy button, BuyUp at rest and the slightly lighter BuyOver under
    /// the pointer.
    /// </summary>
    internal static Brush BuyUp() => Ui.Gradient(Ui.Rgb(79, 163, 255), Ui.Rgb(56, 122, 235), 0, 0, 1, 1);
    internal static Brush BuyOver() => Ui.Gradient(Ui.Rgb(98, 176, 255), Ui.Rgb(72, 136, 247), 0, 0, 1, 1);
}
