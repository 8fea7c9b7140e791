/*
 * Update-check result; DownloadUrl stays null without a usable link.
 */
namespace RalvoLin.Activation;

public sealed record ReleaseInfo(string LatestVersion, bool UpdateAvailable, Uri? DownloadUrl);
