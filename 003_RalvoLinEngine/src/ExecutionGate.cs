namespace RalvoLin.Engine;

/// <summary>
/// The licence check every state-changing operation passes. Nothing is allowed until the app
/// points <see cref="IsAllowed"/> at its activation state.
/// </summary>
public static class ExecutionGate
{
    public static Func<bool> IsAllowed { get; set; } = () => false;

    /// <summary>Throws <see cref="LicenseRequiredException"/> unless the operation is allowed.</summary>
    public static void Require()
    {
        if (!IsAllowed()) throw new LicenseRequiredException();
    }
}

/// <summary>An operation was refused because this copy is not activated.</summary>
public sealed class LicenseRequiredException : Exception
{
    public LicenseRequiredException() : base(Loc.L("需要激活后才能继续使用。"))
    {
    }
}
