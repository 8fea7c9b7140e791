/*
 * Tests the activation model and FestClient against canned HTTP answers, with no network.
 * Answering records each request in _requests before returning the test's answer, so a test can
 * check both the result and which endpoints were called. Each test instance stores its activation
 * file in its own temp folder, which Dispose deletes. The tests cover rejecting bad codes before
 * any request, turning server errors into issues, reading update checks, offline restore and the
 * order of the verifier's checks.
 */
using System.Net;
using System.Text;
using RalvoLin.Activation;
using Xunit;

namespace RalvoLin.Tests;

public sealed class ActivationTests : IDisposable
{
    /// <summary>
    /// One device id, given to both the client and the model.
    /// </summary>
    private const string Device = "device-1";
    /// <summary>
    /// Never contacted; the Answering handler replies to every request.
    /// </summary>
    private static readonly Uri Server = new("http://127.0.0.1:5080");
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvolin-activation-").FullName;
    private readonly List<HttpRequestMessage> _requests = [];

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A new store over the same file on each call, so all stores in one test share what was saved.
    /// </summary>
    private FileActivationStore Store() => new(Path.Combine(_folder, "activation.json"));

    /// <summary>A model wired as ActivationModel.Live wires it, with the test's own answers.</summary>
    private ActivationModel Model(Func<HttpResponseMessage> answer, FileActivationStore store,
        Func<DateTimeOffset>? now = null)
    {
        // The request is recorded before the answer runs, so an answer that throws still counts as
        // a request made.
        var http = new HttpClient(new Answering(request => { _requests.Add(request); return answer(); }));
        return new ActivationModel(new FestClient(Server, Device, http), store, LicenseVerifier.Bundled, Device, now: now);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// A fixed envelope which, as the offline restore test shows, fails verification.
    /// </summary>
    private static StoredActivation Stored(DateTimeOffset lastSeen) =>
        new(new LicenseEnvelope(LicenseVerifier.Algorithm, "eyJ2ZXJzaW9uIjoxfQ", "c2ln"), "token", lastSeen);

    [Theory]
    [InlineData("   ")]
    [InlineData(null)]
    public async Task EmptyOrOverlongCodeIsRefusedWithoutARequest(string? code)
    {
        // The answer throws, so any request would surface; null is swapped for a 256-character
        // code, which covers the overlong case.
        var model = Model(() => throw new InvalidOperationException("no request expected"), Store());
        await model.ActivateAsync(code ?? new string('x', 256));
        Assert.Equal(ActivationIssueKind.InvalidCode, model.ActionIssue?.Kind);
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task RejectionBecomesServerIssueWithStatusAndCode()
    {
        // A 403 carrying a code becomes a Server issue with status 403 and that code, after
        // exactly one call to the activate path.
        var model = Model(() => Json(HttpStatusCode.Forbidden, """{"code":"code_used","error":"used"}"""), Store());
        await model.ActivateAsync("ABCD-1234");
        Assert.Equal(new ActivationIssue(ActivationIssueKind.Server, 403, "code_used"), model.ActionIssue);
        Assert.False(model.IsActive);
        Assert.Equal("/apps/ralvolin/app/auth/activate", _requests.Single().RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task RefusedTrialActivatesNothing()
    {
        var model = Model(() => Json(HttpStatusCode.Forbidden, """{"code":"refresh_refused","error":"no"}"""), Store());
        // A refused trial lookup gives no offer and no issue; only claiming the trial reports the
        // refusal.
        await model.LoadTrialOfferAsync();
        Assert.Null(model.TrialOffer);
        Assert.Null(model.ActionIssue);
        await model.ClaimTrialAsync();
        Assert.Equal(new ActivationIssue(ActivationIssueKind.Server, 403, "refresh_refused"), model.ActionIssue);
        Assert.False(model.IsActive);
        Assert.All(_requests, request => Assert.Equal("/apps/ralvolin/app/auth/refresh", request.RequestUri!.AbsolutePath));
    }

    [Fact]
    public async Task UpdateCheckReadsTheReleaseAndTakesOnlyJsonTrue()
    {
        // The first answer has a JSON true and an https address. The second has the string "true"
        // and an ftp address, and comes back as not available with no address.
        var answers = new Queue<string>([
            """{"data":{"latest_version":"2.1.0","update_available":true,"url":"https://example.com/r.exe"}}""",
            """{"data":{"latest_version":"2.1.0","update_available":"true","url":"ftp://example.com/r.exe"}}""",
        ]);
        var client = new FestClient(Server, Device, new HttpClient(new Answering(request =>
        {
            _requests.Add(request);
            return Json(HttpStatusCode.OK, answers.Dequeue());
        })));
        Assert.Equal(new ReleaseInfo("2.1.0", true, new Uri("https://example.com/r.exe")), await client.LatestReleaseAsync("1.0 beta", "windows"));
        Assert.Equal(new ReleaseInfo("2.1.0", false, null), await client.LatestReleaseAsync("1.0", "windows"));
        // The platform comes first in the query, and the space in "1.0 beta" is sent as %20.
        Assert.Equal("?platform=windows&version=1.0%20beta", _requests[0].RequestUri!.Query);
    }

    [Fact]
    public async Task UnreachableServerGivesUnreachable()
    {
        var model = Model(() => throw new HttpRequestException("down"), Store());
        await model.ActivateAsync("ABCD-1234");
        Assert.Equal(ActivationIssueKind.Unreachable, model.ActionIssue?.Kind);
    }

    [Fact]
    public async Task UnauthorizedRefreshClearsTheStoredActivation()
    {
        var store = Store();
        // The model is built before the save, so the refresh is what finds the stored activation.
        var model = Model(() => Json(HttpStatusCode.Unauthorized, """{"code":"revoked","error":"gone"}"""), store);
        store.Save(Stored(DateTimeOffset.UtcNow));
        await model.RefreshAsync();
        Assert.Null(store.Load());
        Assert.Equal(new ActivationIssue(ActivationIssueKind.Revoked, 401, "revoked"),
            ((ActivationState.Inactive)model.State).Issue);
    }

    [Fact]
    public void OfflineRestoreReportsRollbackAndClearsALicenceThatFailsVerification()
    {
        var store = Store();
        var now = DateTimeOffset.UtcNow;
        // A last-seen time one hour ahead of the clock counts as a clock rollback, and the stored
        // activation is kept.
        store.Save(Stored(now + TimeSpan.FromHours(1)));
        var rolledBack = Model(() => throw new InvalidOperationException(), store, () => now);
        Assert.Equal(ActivationIssueKind.ClockRollback, ((ActivationState.Inactive)rolledBack.State).Issue.Kind);
        Assert.NotNull(store.Load());

        // With the clock matching, the envelope reaches verification, fails, and the store is
        // cleared.
        store.Save(Stored(now));
        var restored = Model(() => throw new InvalidOperationException(), store, () => now);
        Assert.Equal(ActivationIssueKind.InvalidLicense, ((ActivationState.Inactive)restored.State).Issue.Kind);
        Assert.Null(store.Load());
    }

    [Theory]
    [InlineData("HS256", "c2ln", LicenseError.Malformed)]
    [InlineData(LicenseVerifier.Algorithm, "not base64url!", LicenseError.Malformed)]
    [InlineData(LicenseVerifier.Algorithm, "c2lnbmF0dXJl", LicenseError.BadSignature)]
    public void VerifierChecksFramingAndSignatureBeforeThePayload(string algorithm, string signature, LicenseError error)
    {
        // The payload is not JSON, so each expected error must come from the framing or signature
        // check made before it. A wrong algorithm or a non-base64url signature is Malformed; a
        // well-formed but wrong signature is BadSignature.
        var envelope = new LicenseEnvelope(algorithm, "bm90IGpzb24", signature);
        var thrown = Assert.Throws<LicenseCheckException>(
            () => LicenseVerifier.Bundled.Verify(envelope, Device, DateTimeOffset.UtcNow));
        Assert.Equal(error, thrown.Error);
    }

    [Theory]
    [InlineData("""{"data":{"refresh_token":"t"}}""")]
    [InlineData("""{"data":{"status":"active","trial":{"available":true,"days":7}}}""")]
    [InlineData("not json")]
    public async Task FestClientRefusesAnswersOfTheWrongShape(string body)
    {
        // Each body comes with status 200, so the InvalidResponse error comes from its shape
        // alone, for both the activate and the sync call.
        var client = new FestClient(Server, Device, new HttpClient(new Answering(_ => Json(HttpStatusCode.OK, body))));
        var grant = await Assert.ThrowsAsync<ServerException>(() => client.ActivateAsync("code"));
        var sync = await Assert.ThrowsAsync<ServerException>(() => client.SynchronizeAsync("", false));
        Assert.Equal(ServerErrorKind.InvalidResponse, grant.Kind);
        Assert.Equal(ServerErrorKind.InvalidResponse, sync.Kind);
    }

    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers at once with a completed task and ignores the cancellation token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
