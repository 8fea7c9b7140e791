/*
 * Closed pair of states: Inactive holds an issue or null, Active holds the verified licence, which
 * LicenseOrNull exposes.
 */
namespace RalvoLin.Activation;

public abstract record ActivationState
{
    public sealed record Inactive(ActivationIssue Issue) : ActivationState;

    public sealed record Active(License License) : ActivationState;

    public License? LicenseOrNull => (this as Active)?.License;
}

public sealed record ActivationIssue(
    ActivationIssueKind Kind,
    int Status = 0,
    string Code = "");
