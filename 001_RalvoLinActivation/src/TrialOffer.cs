namespace RalvoLin.Activation;

/// <summary>
/// Days is taken as any 32-bit integer the server sends; zero or negative values are not rejected
/// here.
/// </summary>
public sealed record TrialOffer(bool Available, int Days);

/// <summary>
/// The result of one refresh request to the server. Grant is null when the server reported the device inactive
/// and no license was received.
/// </summary>
public sealed record ActivationSync(ActivationGrant? Grant, TrialOffer Trial);
