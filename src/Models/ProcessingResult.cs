/*
 * Records what one processing run did: the source and output, both analyses, the verdict on the
 * output and the actions taken, each with its value before and after.
 */
namespace AudioFinish.Models;

/// <summary>Key is a localization key; Before and After are display values.</summary>
public sealed class ProcessingAction
{
    public required string Key { get; init; }
    public required string Before { get; init; }
    public required string After { get; init; }
}

public sealed class ProcessingResult
{
    public required string SourcePath { get; init; }
    public required string OutputPath { get; init; }
    public required AudioAnalysisResult Before { get; init; }
    public required AudioAnalysisResult After { get; init; }
    public required ComplianceResult Compliance { get; init; }
    public int TargetChannels { get; init; }
    public bool IsVideo { get; init; }
    /// <summary>Set only for video, after the sync check passed.</summary>
    public double? AudioDurationDeltaMilliseconds { get; init; }
    public double? AvOffsetDeltaMilliseconds { get; init; }
    public required List<ProcessingAction> Actions { get; init; }
}
