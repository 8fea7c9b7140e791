namespace RalvoLin.Activation;

/// <summary>What the activation screen needs from the activation server.</summary>
public interface IActivationService
{
    /// <summary>Redeem an activation key for this device and return its server decision.</summary>
    Task<ActivationGrant> ActivateAsync(
        string code,
        CancellationToken cancellationToken = default);

    /// <summary>Exchange a refresh token for this installation's current activation and its
    /// device-bound access and refresh token pair.</summary>
    Task<ActivationSync> SynchronizeAsync(
        string refreshToken,
        bool claimTrial,
        CancellationToken cancellationToken = default);

    /// <summary>Ask the server for the current stable release of this product. No release (nothing
    /// published yet) is not a failure and yields <c>null</c>. Any other problem (unreachable
    /// server, an error status, an answer that is not the release document) throws
    /// <see cref="ServerException"/>.</summary>
    /// <param name="currentVersion">This build's application version, sent as the installed version.</param>
    /// <param name="platform">This client's updater identity, such as <c>windows</c>.</param>
    Task<ReleaseInfo?> LatestReleaseAsync(
        string currentVersion,
        string platform,
        CancellationToken cancellationToken = default);
}
