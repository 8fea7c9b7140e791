namespace RalvoLin.Activation;

/// <summary>Why an activation attempt has not produced a usable receipt.</summary>
public enum ActivationIssueKind
{
    /// <summary>Server returned an error status.</summary>
    Server,

    /// <summary>A local activation key was wrong.</summary>
    InvalidCode,

    /// <summary>No server answer was received.</summary>
    Unreachable,

    /// <summary>The local key has already been used on another install.</summary>
    Revoked,

    /// <summary>The local key has expired.</summary>
    Expired,

    /// <summary>The local clock contradicts a newer date stored on this install.</summary>
    ClockRollback,

    /// <summary>A trusted local activation result was malformed.</summary>
    InvalidLicense,

    /// <summary>No stable device identifier could be obtained.</summary>
    DeviceUnavailable,

    /// <summary>No server request was made because no server is configured.</summary>
    ServerUnconfigured,
}
