/*
 * Wraps the activation server's JSON HTTP API for three operations: activating with a code,
 * refreshing a device's activation (which also returns a trial offer), and checking for updates.
 * The two POST operations go through PostAsync, which adds device and client fields and headers,
 * and then through SendAsync. SendAsync turns transport failures, non-2xx statuses and unparseable
 * bodies into ServerException. Data then pulls out the response's "data" object, and each field is
 * checked for presence and JSON kind. A missing or mistyped required field throws InvalidResponse
 * instead of yielding a partial result.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RalvoLin.Activation;

public sealed class FestClient : IActivationService
{
    /// <summary>
    /// Endpoint resolves paths that start with "/" against this, so any path segment in the base
    /// URI is replaced rather than extended.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly string _deviceId;
    private readonly HttpClient _http;

    public FestClient(Uri baseUri, string deviceId, HttpClient? http = null)
    {
        _baseUri = baseUri;
        _deviceId = deviceId;
        // Without an injected client, requests time out after 15 seconds. The resulting
        // TaskCanceledException reaches SendAsync and becomes Unreachable.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public Task<ActivationGrant> ActivateAsync(string code, CancellationToken cancellationToken = default) =>
        GrantAsync(
            "/apps/ralvolin/app/auth/activate",
            new Dictionary<string, object?> { ["activation_code"] = code },
            cancellationToken);

    public async Task<ActivationSync> SynchronizeAsync(
        string refreshToken,
        bool claimTrial,
        CancellationToken cancellationToken = default)
    {
        // claim_trial is always sent, but refresh_token is added only when non-empty. That lets a
        // device with no stored token ask for its status and trial offer.
        var fields = new Dictionary<string, object?> { ["claim_trial"] = claimTrial };
        if (!string.IsNullOrEmpty(refreshToken))
        {
            fields["refresh_token"] = refreshToken;
        }
        using var document = await PostAsync("/apps/ralvolin/app/auth/refresh", fields, cancellationToken);
        var data = Data(document);
        // ParseTrial runs before the status is examined, so a malformed trial block rejects even
        // an otherwise valid "active" reply.
        var trial = ParseTrial(data);
        var status = data.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString()
            : null;
        var rotatedToken = data.TryGetProperty("refresh_token", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString()
            : null;
        var hasLicense = data.TryGetProperty("license", out var license) && license.ValueKind == JsonValueKind.Object;

        // Anything but the two known statuses, or a status whose shape doesn't match, is rejected
        // as an invalid response rather than read as a revocation.
        switch (status)
        {
            case "active":
                // The rotated token must be 1 to 4096 characters, the same bounds GrantAsync
                // enforces, and a license object must be present.
                if (!hasLicense || string.IsNullOrEmpty(rotatedToken) || rotatedToken.Length > 4096)
                {
                    throw ServerException.InvalidResponse();
                }
                return new ActivationSync(new ActivationGrant(ParseEnvelope(license), rotatedToken), trial);
            case "inactive":
                // "inactive" is accepted only when the request carried no refresh token and the
                // reply has neither a license nor a token. For example, sending a token and
                // getting "inactive" back throws instead of returning a null grant.
                if (hasLicense || !string.IsNullOrEmpty(refreshToken) || rotatedToken is not null)
                {
                    throw ServerException.InvalidResponse();
                }
                return new ActivationSync(null, trial);
            default:
                throw ServerException.InvalidResponse();
        }
    }

    public async Task<ReleaseInfo> LatestReleaseAsync(
        string currentVersion,
        string platform,
        CancellationToken cancellationToken = default)
    {
        // Both query values are escaped, so a version of "1.2 beta" is sent as "1.2%20beta".
        var path = "/apps/ralvolin/app/settings/check_for_updates?platform=" + Uri.EscapeDataString(platform)
                                                                              + "&version=" + Uri.EscapeDataString(currentVersion);
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint(path));
        request.Headers.Accept.ParseAdd("application/json");
        using var document = await SendAsync(request, cancellationToken);
        var data = Data(document);
        // latest_version falls back to "" when it is absent or not a string.
        var latestVersion = data.TryGetProperty("latest_version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
        // Only a JSON true counts, so a string "true" or a missing field gives false.
        var updateAvailable = data.TryGetProperty("update_available", out var u)
                              && u.ValueKind == JsonValueKind.True;
        Uri? downloadUrl = null;
        // The link is kept only as an absolute http or https URI; anything else leaves DownloadUrl
        // null without touching updateAvailable.
        if (data.TryGetProperty("url", out var url)
            && url.ValueKind == JsonValueKind.String
            && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var parsed)
            && parsed.Scheme is "https" or "http")
        {
            downloadUrl = parsed;
        }
        return new ReleaseInfo(latestVersion, updateAvailable, downloadUrl);
    }

    private async Task<ActivationGrant> GrantAsync(
        string path,
        Dictionary<string, object?> fields,
        CancellationToken cancellationToken)
    {
        using var document = await PostAsync(path, fields, cancellationToken);
        var data = Data(document);
        // Unlike SynchronizeAsync, activation has no status branch: a token and a license are both
        // mandatory.
        if (!data.TryGetProperty("refresh_token", out var token) || token.ValueKind != JsonValueKind.String)
        {
            throw ServerException.InvalidResponse();
        }
        var refreshToken = token.GetString() ?? "";
        if (refreshToken.Length == 0 || refreshToken.Length > 4096)
        {
            throw ServerException.InvalidResponse();
        }
        if (!data.TryGetProperty("license", out var license) || license.ValueKind != JsonValueKind.Object)
        {
            throw ServerException.InvalidResponse();
        }
        return new ActivationGrant(ParseEnvelope(license), refreshToken);
    }

    private static string ClientVersion()
    {
        try
        {
            // VERSION is read from the application's base directory on every POST and trimmed. An
            // empty file or an IO or access error gives "unknown", while other exceptions
            // propagate.
            var version = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "VERSION")).Trim();
            return version.Length == 0 ? "unknown" : version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }

    private async Task<JsonDocument> PostAsync(
        string path,
        Dictionary<string, object?> fields,
        CancellationToken cancellationToken)
    {
        // These keys are written into the caller's own dictionary and overwrite any same-named
        // entries it already holds.
        fields["device_id"] = _deviceId;
        fields["client"] = "ralvolin";
        fields["platform"] = "windows";
        fields["version"] = ClientVersion();
        // The enum name is lowercased, so X64 is sent as "x64".
        fields["arch"] = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        fields["channel"] = "cdn";

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(path));
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.TryAddWithoutValidation("X-Device-ID", _deviceId);
        // Values are serialized by their runtime type, so claim_trial becomes a JSON boolean and
        // the token a JSON string.
        request.Content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
        return await SendAsync(request, cancellationToken);
    }

    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // Both network errors and cancellation, whether from the timeout or the caller's
            // token, end up as Unreachable with Status 0.
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw ServerException.Unreachable();
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // For a non-2xx status, "code" and "error" are read from the body when it is JSON and
            // stay "" otherwise. The status is passed on so that RevokesActivation can recognise a
            // 401.
            if ((int)response.StatusCode is < 200 or >= 300)
            {
                string code = "", error = "";
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("error", out var e)) error = e.GetString() ?? "";
                }
                catch (JsonException) { }
                throw ServerException.Rejected((int)response.StatusCode, code, error);
            }
            try
            {
                // The caller owns and disposes this document. Elements obtained from it, including
                // the one Data returns, are only usable inside the caller's using scope.
                return JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                throw ServerException.InvalidResponse();
            }
        }
    }

    private Uri Endpoint(string path) => new(_baseUri, path);

    private static JsonElement Data(JsonDocument document)
    {
        // Every response must wrap its payload in a "data" object, so a bare top-level payload is
        // treated as invalid.
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            throw ServerException.InvalidResponse();
        }
        return data;
    }

    private static TrialOffer ParseTrial(JsonElement data)
    {
        // available must be a JSON boolean and days an integer that fits in Int32, so a value of
        // 7.5 fails TryGetInt32 and throws.
        if (!data.TryGetProperty("trial", out var trial)
            || trial.ValueKind != JsonValueKind.Object
            || !trial.TryGetProperty("available", out var available)
            || available.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !trial.TryGetProperty("days", out var days)
            || days.ValueKind != JsonValueKind.Number
            || !days.TryGetInt32(out var dayCount))
        {
            throw ServerException.InvalidResponse();
        }
        return new TrialOffer(available.GetBoolean(), dayCount);
    }

    private static LicenseEnvelope ParseEnvelope(JsonElement node)
    {
        if (!node.TryGetProperty("algorithm", out var algorithm) || algorithm.ValueKind != JsonValueKind.String
            || !node.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.String
            || !node.TryGetProperty("signature", out var signature) || signature.ValueKind != JsonValueKind.String)
        {
            throw ServerException.InvalidResponse();
        }
        // kid is optional and becomes null when it is absent or not a string, whereas algorithm,
        // payload and signature are required strings.
        string? kid = node.TryGetProperty("kid", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString()
            : null;
        return new LicenseEnvelope(algorithm.GetString() ?? "", payload.GetString() ?? "", signature.GetString() ?? "", kid);
    }
}
