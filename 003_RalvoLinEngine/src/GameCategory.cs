namespace RalvoLin.Engine;

/// <summary>
/// The two panes of game cleanup: installed games (listed to look at) and platform caches.
/// </summary>
public enum GameCategory
{
    InstalledGames, PlatformCaches,
}
