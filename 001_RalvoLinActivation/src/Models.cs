/*
 * The grant returned by the server, and its cached form, which adds the last-seen time.
 */
namespace RalvoLin.Activation;

public sealed record ActivationGrant(
    LicenseEnvelope License,
    string RefreshToken);

public sealed record StoredActivation(
    LicenseEnvelope License,
    string RefreshToken,
    DateTimeOffset LastSeenAt);
