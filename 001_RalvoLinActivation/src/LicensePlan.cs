namespace RalvoLin.Activation;

/// <summary>
/// How long a bought entitlement lasts. Offline the client treats every plan the same: what the
/// signed <c>expires_at</c> says, and nothing else — a future plan changes what the server signs,
/// not how this binary reads it. <see cref="Standard"/> is a license that arrived without one,
/// which means the server's original plan until it states another.
/// </summary>
public enum LicensePlan
{
    /// <summary>A trial allowance.</summary>
    Trial,

    /// <summary>About a month of access.</summary>
    Monthly,

    /// <summary>About a year of access.</summary>
    Yearly,

    /// <summary>Access that never runs out.</summary>
    Lifetime,

    /// <summary>A license with no plan named — the original plan.</summary>
    Standard,
}
