using Microsoft.UI.Xaml;
using RalvoLin.Engine;
using Windows.UI;

namespace RalvoLin;

/// <summary>
/// What one scan-select-clean page runs: its feature id and header, the scan and the cleanup, and
/// for a category page the texts and rules of <see cref="CategoryOptions"/>. Authorize is the
/// per-machine scan that needs administrator rights; Extra adds a piece to the welcome view.
/// </summary>
internal sealed record CleanSpec(
    string Id,
    string Title,
    string Subtitle,
    string Icon,
    Color From,
    Color To,
    Func<IProgress<ScanProgress>, CancellationToken, Task<ScanReport>> Scan,
    Func<ScanReport, IProgress<ScanProgress>, CancellationToken, Task<CleanResult>> Clean,
    CategoryOptions? Category = null,
    Func<CancellationToken, Task<List<AdminItem>?>>? Authorize = null,
    Func<Action<string>, UIElement>? Extra = null)
{
    /// <summary>The smart-clean page opens the app, so it greets with the large welcome.</summary>
    public bool BigWelcome => Id == "clean";
}

/// <summary>
/// A category page opened from an overview: the way back, its texts, and how its results are
/// treated. A view-only category shows its title in place of a cleanup; media categories move
/// to the recycle bin.
/// </summary>
internal sealed record CategoryOptions(
    string BackTitle,
    Action OnBack,
    string Note,
    string? ScanningTitle,
    string EmptyHint,
    Func<int, string>? ConfirmText = null,
    string? ViewOnlyTitle = null,
    string? ResultsWarning = null,
    bool MovesToRecycleBin = false);
