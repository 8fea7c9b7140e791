namespace RalvoLin.Activation;

/// <summary>A device's paid entitlement, decided offline from one signed token.</summary>
/// <param name="DeviceId">The device this entitlement belongs to — one license per computer.</param>
/// <param name="Account">Who bought the license; empty when the server sent none.</param>
/// <param name="Plan">How long the access lasts.</param>
/// <param name="IssuedAt">When the license was signed.</param>
/// <param name="ExpiresAt">When the access ends. A lifetime license carries a date so far away the
/// access is effectively permanent.</param>
public sealed record License(
    string DeviceId,
    string Account,
    LicensePlan Plan,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>Whether the access never runs out.</summary>
    public bool IsLifetime => Plan == LicensePlan.Lifetime;

    /// <summary>Days left at <paramref name="now"/>, rounded up and never negative.</summary>
    public int RemainingDays(DateTimeOffset now)
        => Math.Max(0, (int)Math.Ceiling((ExpiresAt - now).TotalDays));
}
