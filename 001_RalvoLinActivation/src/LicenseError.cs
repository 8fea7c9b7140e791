namespace RalvoLin.Activation;

/// <summary>Why a license did not check out offline.</summary>
public enum LicenseError
{
    /// <summary>The envelope's framing or a signature field is not what a license looks like.</summary>
    Malformed,

    /// <summary>The signature does not verify under the public key this build was compiled with.</summary>
    BadSignature,

    /// <summary>Signed for a different audience, or in a license format this build does not
    /// understand.</summary>
    WrongAudience,

    /// <summary>Signed for another device's hardware identifier.</summary>
    WrongDevice,

    /// <summary>Signed further ahead than the clock on this machine allows.</summary>
    NotYetValid,

    /// <summary>The license ran out, or was signed as inactive.</summary>
    Expired,
}
