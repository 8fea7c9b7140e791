/*
 * Keeps the app's activation state. The constructor first restores a cached licence offline,
 * checking it against the device id and the clock. The async methods then call the service to
 * activate with a code, refresh with the stored token, or claim a trial. Every grant passes
 * through Apply, which verifies the licence, caches it and marks the model active. A revision
 * counter lets a sync drop its result if an activation started while it was waiting. Issues from
 * user actions go to ActionIssue, while background failures such as revocation are carried in
 * State.
 */
namespace RalvoLin.Activation;

public sealed class ActivationModel
{
    /// <summary>
    /// Used when the constructor is given no refreshInterval.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// How far the clock may fall behind the stored last-seen time before restore reports a
    /// rollback: with 12:00:00 stored, 11:50:00 passes and 11:49:59 fails.
    /// </summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromSeconds(600);

    /// <summary>
    /// Null when Live could not resolve a server URL or device id; every server path then reports
    /// ServerUnconfigured or does nothing.
    /// </summary>
    private readonly IActivationService? _service;
    private readonly IActivationStore _store;
    private readonly LicenseVerifier _verifier;
    /// <summary>
    /// Clock source, defaulting to UTC now; read for rollback checks, verification and last-seen
    /// stamps.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _refreshInterval;

    private DateTimeOffset? _lastRefreshAttempt;
    /// <summary>
    /// Swapped atomically so only the first StartAsync call goes on.
    /// </summary>
    private int _started;
    /// <summary>
    /// Once StartAsync has run, RefreshAsync also asks for a trial whenever nothing is stored.
    /// </summary>
    private bool _claimingTrial;
    /// <summary>
    /// Keeps SynchronizeAsync runs from overlapping; reset in its finally block.
    /// </summary>
    private bool _isSynchronizing;
    /// <summary>
    /// Bumped by each ActivateAsync; a sync captures it before awaiting and drops its result if it
    /// has changed.
    /// </summary>
    private int _activationRevision;

    public TrialOffer? TrialOffer { get; private set; }
    public bool IsBusy { get; private set; }
    public bool HasCheckedIn { get; private set; }
    public ActivationIssue? ActionIssue { get; private set; }
    public string? DeviceId { get; }
    public ActivationState State { get; private set; } = new ActivationState.Inactive(null);

    /// <summary>
    /// True only while State is the Active record.
    /// </summary>
    public bool IsActive => State.LicenseOrNull is not null;

    public ActivationModel(IActivationService? service, IActivationStore store, LicenseVerifier verifier,
        string? deviceId, TimeSpan? refreshInterval = null, Func<DateTimeOffset>? now = null)
    {
        _service = service;
        _store = store;
        _verifier = verifier;
        DeviceId = deviceId;
        _refreshInterval = refreshInterval ?? RefreshInterval;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Runs here, so State reflects the cache before any network call.
        RestoreOffline();
    }

    public static ActivationModel Live()
    {
        string? deviceId = DeviceIdentity.Current();
        Uri? url = ActivationServer.Resolve();
        // The service exists only when both a URL and a device id resolved.
        return new ActivationModel(
            url is not null && deviceId is not null ? new FestClient(url, deviceId) : null,
            FileActivationStore.Standard(),
            LicenseVerifier.Bundled,
            deviceId);
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;
        _claimingTrial = true;
        // The startup sync may claim a trial, but its failures never reach ActionIssue.
        await SynchronizeAsync(true, false, cancellationToken);
    }

    public async Task ActivateAsync(string code, CancellationToken cancellationToken = default)
    {
        code = code.Trim();
        // A code that is empty after trimming or longer than 255 characters is rejected before any
        // server call.
        if (code.Length is 0 or > 255)
        {
            ActionIssue = new ActivationIssue(ActivationIssueKind.InvalidCode);
            return;
        }
        if (_service is null)
        {
            ActionIssue = new ActivationIssue(ActivationIssueKind.ServerUnconfigured);
            return;
        }
        // A second call during a running activation returns with no effect.
        if (IsBusy)
            return;

        IsBusy = true;
        // Makes any sync already in flight discard its older result, so it cannot overwrite this
        // activation.
        Interlocked.Increment(ref _activationRevision);
        ActionIssue = null;
        try
        {
            Apply(await _service.ActivateAsync(code, cancellationToken));
        }
        catch (ServerException ex)
        {
            ActionIssue = IssueFor(ex);
        }
        catch (LicenseCheckException)
        {
            ActionIssue = new ActivationIssue(ActivationIssueKind.InvalidLicense);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// User-initiated, so issues are reported and an ongoing activation does not block it.
    /// </summary>
    public Task ClaimTrialAsync(CancellationToken cancellationToken = default)
        => SynchronizeAsync(true, true, cancellationToken);

    /// <summary>
    /// Only fetches the trial offer: no claim and no reported issue.
    /// </summary>
    public Task LoadTrialOfferAsync(CancellationToken cancellationToken = default)
        => SynchronizeAsync(false, false, cancellationToken);

    /// <summary>
    /// Claims a trial only after StartAsync has set _claimingTrial.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => SynchronizeAsync(_claimingTrial, false, cancellationToken);

    private async Task SynchronizeAsync(bool claimTrial, bool showIssue, CancellationToken cancellationToken)
    {
        // Background syncs skip while an activation is busy; user-initiated ones (showIssue) still
        // run.
        if (_isSynchronizing || (IsBusy && !showIssue))
            return;
        _isSynchronizing = true;
        try
        {
            if (_service is null)
            {
                if (showIssue)
                    ActionIssue = new ActivationIssue(ActivationIssueKind.ServerUnconfigured);
                return;
            }

            StoredActivation? stored = _store.Load();
            int revision = _activationRevision;
            _lastRefreshAttempt = _now();
            try
            {
                ActivationSync result = await _service.SynchronizeAsync(
                    stored?.RefreshToken, claimTrial && stored is null, cancellationToken);
                if (revision != _activationRevision)
                    return;
                if (result.Grant is { } grant)
                    Apply(grant);
                else if (showIssue)
                    ActionIssue = new ActivationIssue(ActivationIssueKind.Server, 409, "trial_unavailable");
                // The offer is updated whether or not a grant arrived.
                TrialOffer = result.Trial;
            }
            catch (ServerException ex) when (ex.RevokesActivation && stored is not null)
            {
                if (revision != _activationRevision)
                    return;
                _store.Clear();
                TrialOffer = null;
                State = new ActivationState.Inactive(new ActivationIssue(
                    ActivationIssueKind.Revoked, ex.Status, ex.Code));
            }
            catch (ServerException ex)
            {
                if (showIssue)
                    ActionIssue = IssueFor(ex);
            }
            catch (LicenseCheckException)
            {
                if (showIssue)
                    ActionIssue = new ActivationIssue(ActivationIssueKind.InvalidLicense);
            }
        }
        finally
        {
            _isSynchronizing = false;
            // Set after every run that got past the first guard, even on failure or a missing
            // service.
            HasCheckedIn = true;
        }
    }

    public void RestoreOffline()
    {
        if (DeviceId is null)
        {
            State = new ActivationState.Inactive(new ActivationIssue(ActivationIssueKind.DeviceUnavailable));
            return;
        }
        StoredActivation? stored = _store.Load();
        if (stored is null)
        {
            // With nothing cached, the issue is ServerUnconfigured only when there is no service
            // to activate through.
            State = new ActivationState.Inactive(
                _service is null ? new ActivationIssue(ActivationIssueKind.ServerUnconfigured) : null);
            return;
        }

        DateTimeOffset now = _now();
        if (now < stored.LastSeenAt - RollbackTolerance)
        {
            State = new ActivationState.Inactive(new ActivationIssue(ActivationIssueKind.ClockRollback));
            return;
        }
        try
        {
            License license = _verifier.Verify(stored.License, DeviceId, now);
            // Last-seen only moves forward: with 12:05 stored and 12:00 now, it stays 12:05.
            DateTimeOffset seen = stored.LastSeenAt > now ? stored.LastSeenAt : now;
            try
            {
                _store.Save(stored with { LastSeenAt = seen });
            }
            catch (IOException)
            {
                // The licence is still usable in memory when the cache cannot be updated.
            }
            State = new ActivationState.Active(license);
        }
        catch (LicenseCheckException ex) when (ex.Error == LicenseError.Expired)
        {
            State = new ActivationState.Inactive(new ActivationIssue(ActivationIssueKind.Expired));
        }
        catch (LicenseCheckException)
        {
            // Any other verification failure deletes the cache.
            _store.Clear();
            State = new ActivationState.Inactive(new ActivationIssue(ActivationIssueKind.InvalidLicense));
        }
    }

    private void Apply(ActivationGrant grant)
    {
        // Thrown as a licence error, so callers handle it like a failed verification.
        if (DeviceId is null)
            throw new LicenseCheckException(LicenseError.WrongDevice);
        DateTimeOffset seen = _now();
        License license = _verifier.Verify(grant.License, DeviceId, seen);
        // Saved only after verification succeeds, so an invalid grant is never cached.
        _store.Save(new StoredActivation(grant.License, grant.RefreshToken, seen));
        ActionIssue = null;
        State = new ActivationState.Active(license);
    }

    /// <summary>
    /// Rejected keeps the server status and code; any unlisted kind becomes InvalidLicense.
    /// </summary>
    private static ActivationIssue IssueFor(ServerException ex) => ex.Kind switch
    {
        ServerErrorKind.Rejected => new ActivationIssue(ActivationIssueKind.Server, ex.Status, ex.Code),
        ServerErrorKind.Unreachable => new ActivationIssue(ActivationIssueKind.Unreachable),
        _ => new ActivationIssue(ActivationIssueKind.InvalidLicense),
    };
}
