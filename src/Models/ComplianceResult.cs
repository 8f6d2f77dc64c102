/*
 * The verdict on one analysis against one profile: a rule per check and the overall status.
 */
namespace AudioFinish.Models;

public sealed class ComplianceResult
{
    public ComplianceStatus OverallStatus { get; init; }
    public List<ComplianceRuleResult> Rules { get; init; } = [];
}

/// <summary>
/// RuleKey and MessageKey are localization keys; the measured and target values are display text.
/// </summary>
public sealed class ComplianceRuleResult
{
    public required string RuleKey { get; init; }
    public required string MeasuredValue { get; init; }
    public required string TargetValue { get; init; }
    public string Tolerance { get; init; } = string.Empty;
    public ComplianceStatus Status { get; init; }
    public required string MessageKey { get; init; }
}
