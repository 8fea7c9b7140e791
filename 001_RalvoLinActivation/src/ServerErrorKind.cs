namespace RalvoLin.Activation;

/// <summary>Why activation failed without reaching a server conclusion.</summary>
public enum ServerErrorKind
{
    /// <summary>The server answered with an error status.</summary>
    Rejected,

    /// <summary>The request never got an answer.</summary>
    Unreachable,

    /// <summary>The answer was not a usable activation response.</summary>
    InvalidResponse,
}
