using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalvoLin.Activation;

/// <summary>
/// Checks a license signature with the public key compiled into every build. It holds no secret:
/// neither repacking this source nor reading this binary helps produce another valid license — only
/// the server's private key signs one. Check the signature first, then trust the
/// payload, and decide the entitlement from the clock on this machine.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// The only key this verifier checks against; set once by the constructor and never replaced.
    /// </summary>
    private readonly RSA _key;

    /// <summary>The only value a license's <c>audience</c> may carry.</summary>
    public const string Audience = "ralvolin-client";

    /// <summary>The license format this build understands.</summary>
    public const int Version = 1;

    /// <summary>How a signature is made — both sides fix this choice.</summary>
    public const string Algorithm = "RSA-SHA256";

    /// <summary>A license signed further ahead than this is rejected — client clocks drift a little.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>The expiry of a lifetime license: so far away the access is permanent. A real date
    /// rather than "none", because an entitlement measured against a date has no gaps for a clock
    /// trick to widen.</summary>
    public static readonly DateTimeOffset LifetimeExpiry = DateTimeOffset.MaxValue;

    private LicenseVerifier(RSA key) => _key = key;

    /// <summary>The key compiled into this build — a constant baked in so no key file has to be
    /// shipped beside the executable and no user-writable path can change what is trusted.</summary>
    public static LicenseVerifier Bundled { get; } = FromPem(LicensePublicKey.Pem);

    /// <param name="pem">A PEM-encoded SubjectPublicKeyInfo RSA public key.</param>
    public static LicenseVerifier FromPem(string pem)
    {
        // Any import failure here propagates as a non-licence exception, so a broken bundled key
        // is never mistaken for a bad licence.
        var key = RSA.Create();
        key.ImportFromPem(pem);
        return new LicenseVerifier(key);
    }

    /// <summary>
    /// Checks one license envelope for <paramref name="deviceId"/> at the moment <paramref
    /// name="now"/>. Any failure throws <see cref="LicenseCheckException"/> with what was wrong; an
    /// exception that is not one (a malformed public key here) must propagate, not be read as a bad
    /// license.
    /// </summary>
    public License Verify(LicenseEnvelope envelope, string deviceId, DateTimeOffset now)
    {
        // Both decodes must succeed before anything else; a wrong algorithm name fails the same
        // way as undecodable base64url, as Malformed.
        byte[] signature;
        byte[] payloadBytes;
        if (!string.Equals(envelope.Algorithm, Algorithm, StringComparison.Ordinal) ||
            !Base64Url.TryDecode(envelope.Signature, out signature) ||
            !Base64Url.TryDecode(envelope.Payload, out payloadBytes))
            throw new LicenseCheckException(LicenseError.Malformed);

        // The signature is made over the encoded payload text, which is kept verbatim exactly
        // because it cannot be re-serialised for checking.
        var signed = Encoding.UTF8.GetBytes(envelope.Payload);
        // Verified before parsing, so no unsigned JSON is ever read. PKCS#1 v1.5 with SHA-256 is
        // the scheme the Algorithm constant names.
        if (!_key.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new LicenseCheckException(LicenseError.BadSignature);

        // Only now that the signature holds: this is the server's own text.
        JsonDocument document;
        try
        {
            // Parses the decoded bytes, while the signature covered the encoded text; both come
            // from the same Payload string.
            document = JsonDocument.Parse(payloadBytes);
        }
        catch (JsonException)
        {
            // Only a JSON syntax error becomes Malformed; other exceptions keep propagating.
            throw new LicenseCheckException(LicenseError.Malformed);
        }

        using (document)
        {
            var root = document.RootElement;
            // Checks presence and JSON kind only; value checks follow, so a wrong type is
            // Malformed rather than a mismatch.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var versionNode)
                || versionNode.ValueKind != JsonValueKind.Number
                || !root.TryGetProperty("audience", out var audienceNode)
                || audienceNode.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("device_id", out var deviceNode)
                || deviceNode.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("entitlement", out var entitlement)
                || entitlement.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("issued_at", out var issuedNode)
                || issuedNode.ValueKind != JsonValueKind.String)
                throw new LicenseCheckException(LicenseError.Malformed);

            // Runs before the active flag is read, so an unknown plan name is Malformed even on an
            // inactive licence.
            var plan = PlanOf(root);
            // A non-integer version such as 1.5 or one beyond Int32 fails TryGetInt32 and counts
            // as Malformed, not WrongAudience.
            if (!versionNode.TryGetInt32(out var version)
                || !TryDate(issuedNode, out var issuedAt)
                || !entitlement.TryGetProperty("active", out var activeNode)
                || activeNode.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new LicenseCheckException(LicenseError.Malformed);

            // A format version other than 1 is reported as WrongAudience, alongside a foreign
            // audience.
            if (version != Version
                || !string.Equals(audienceNode.GetString(), Audience, StringComparison.Ordinal))
                throw new LicenseCheckException(LicenseError.WrongAudience);

            // Ordinal match, so device ids differing only in case are different devices.
            if (!string.Equals(deviceNode.GetString(), deviceId, StringComparison.Ordinal))
                throw new LicenseCheckException(LicenseError.WrongDevice);

            // A license signed as inactive grants nothing.
            if (!activeNode.GetBoolean())
                throw new LicenseCheckException(LicenseError.Expired);

            // Up to five minutes ahead is tolerated: issued 12:04 passes at 12:00, while 12:06 is
            // NotYetValid.
            if (issuedAt > now.Add(ClockSkew))
                throw new LicenseCheckException(LicenseError.NotYetValid);

            // Expiry throws Expired when the earlier date is at or before now, so a returned
            // licence is always still running.
            var expiry = Expiry(root, entitlement, plan, now);
            return new License(deviceId, AccountOf(root), plan, issuedAt, expiry);
        }
    }

    /// <summary>How long the bought entitlement lasts — absent or null is the original standard
    /// plan, which predates the field.</summary>
    private static LicensePlan PlanOf(JsonElement root)
    {
        // Absent and JSON null both mean Standard, and so does an empty string below.
        if (!root.TryGetProperty("plan", out var node) || node.ValueKind == JsonValueKind.Null)
            return LicensePlan.Standard;
        if (node.ValueKind != JsonValueKind.String)
            throw new LicenseCheckException(LicenseError.Malformed);
        return node.GetString() switch
        {
            "" or "standard" => LicensePlan.Standard,
            "trial" => LicensePlan.Trial,
            "monthly" => LicensePlan.Monthly,
            "yearly" => LicensePlan.Yearly,
            "lifetime" => LicensePlan.Lifetime,
            _ => throw new LicenseCheckException(LicenseError.Malformed),
        };
    }

    /// <summary>The date the access ends — earlier of the license token's own date and the
    /// entitlement block's, so a license can only expire the access early, never extend it.</summary>
    private static DateTimeOffset Expiry(
        JsonElement root, JsonElement entitlement, LicensePlan plan, DateTimeOffset now)
    {
        // A lifetime license carries no dates; one with a date would be an authorisation that
        // expires by itself — the thing the plan exists to avoid.
        var outerPresent = TryReadExpiry(root, out var outer, out var outerMalformed);
        // Both reads run before any check, so an unreadable date fails as Malformed even when the
        // other date is missing.
        var entitlementPresent =
            TryReadExpiry(entitlement, out var inner, out var innerMalformed);
        if (!outerPresent || !entitlementPresent || outerMalformed || innerMalformed)
            throw new LicenseCheckException(LicenseError.Malformed);

        // Lifetime must carry no date at either level; its expiry is DateTimeOffset.MaxValue, so
        // RemainingDays stays very large.
        if (plan == LicensePlan.Lifetime)
        {
            if (outer is not null || inner is not null)
                throw new LicenseCheckException(LicenseError.Malformed);
            return LifetimeExpiry;
        }

        // A paid plan arriving with either date missing is a broken envelope.
        if (outer is null || inner is null)
            throw new LicenseCheckException(LicenseError.Malformed);

        // The earlier date wins: outer 1 June and inner 1 May give 1 May.
        var expiry = outer.Value < inner.Value ? outer.Value : inner.Value;
        // Expiring exactly at now already counts as expired.
        if (expiry <= now)
            throw new LicenseCheckException(LicenseError.Expired);
        return expiry;
    }

    /// <summary>An expiry that is present, absent, or present but unreadable — the last case is a
    /// broken envelope, not an absent date. A present <c>null</c> reads as absent, matching the
    /// server's nullable encoding.</summary>
    private static bool TryReadExpiry(
        JsonElement parent, out DateTimeOffset? value, out bool malformed)
    {
        value = null;
        malformed = false;
        // Returns true for both absent and null, leaving value null, so callers tell them apart
        // only by malformed.
        if (!parent.TryGetProperty("expires_at", out var node) || node.ValueKind == JsonValueKind.Null)
            return true;
        if (!TryDate(node, out var parsed))
        {
            // A present but unparsable date returns false with malformed set; both signals are
            // checked by the caller.
            malformed = true;
            return false;
        }
        value = parsed;
        return true;
    }

    /// <summary>The buyer's login name — generic display text only, defaulting to empty.</summary>
    private static string AccountOf(JsonElement root)
    {
        // Absent or null gives an empty account; a non-string value is Malformed rather than
        // ignored.
        if (!root.TryGetProperty("login_name", out var node) || node.ValueKind == JsonValueKind.Null)
            return "";
        if (node.ValueKind != JsonValueKind.String)
            throw new LicenseCheckException(LicenseError.Malformed);
        return node.GetString() ?? "";
    }

    /// <summary>Reads an RFC3339 timestamp node; <see cref="DateTimeStyles.RoundtripKind"/> keeps
    /// the offset the server wrote rather than converting it to local time.</summary>
    private static bool TryDate(JsonElement node, out DateTimeOffset value)
    {
        value = default;
        if (node.ValueKind != JsonValueKind.String)
            return false;
        var text = node.GetString();
        // An empty string fails before parsing, so an empty date is treated as malformed, not
        // absent.
        return !string.IsNullOrEmpty(text)
               && DateTimeOffset.TryParse(
                   text,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind,
                   out value);
    }
}
