namespace RalvoLin.Activation;

/// <summary>
/// A license that did not check out offline — malformed, or signed for somebody else.
/// </summary>
public sealed class LicenseCheckException : Exception
{
    /// <summary>What was wrong with the license.</summary>
    public LicenseError Error { get; }

    public LicenseCheckException(LicenseError error) : base(error.ToString()) => Error = error;
}
