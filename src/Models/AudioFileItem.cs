/*
 * One queued file and everything the queue shows of it: status, progress, verdict, error and the
 * results of its last analysis and processing. CurrentAnalysis is the analysis the verdict refers
 * to: the source's after analysis, the processed output's after processing.
 */
using System.IO;
using AudioFinish.ViewModels;

namespace AudioFinish.Models;

public sealed class AudioFileItem : ViewModelBase
{
    private QueueStatus _status;
    private double _progress;
    private ComplianceStatus _resultStatus;
    private string? _errorMessage;

    public required string SourcePath { get; init; }
    public string FileName => Path.GetFileName(SourcePath);

    public QueueStatus Status { get => _status; set => Set(ref _status, value); }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public ComplianceStatus ResultStatus { get => _resultStatus; set => Set(ref _resultStatus, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    /// <summary>Kept beside ErrorMessage so a language change can translate it again.</summary>
    public string? ErrorMessageKey { get; set; }

    public string? OutputPath { get; private set; }
    public AudioAnalysisResult? Analysis { get; private set; }
    public AudioAnalysisResult? CurrentAnalysis { get; private set; }
    public ComplianceResult? Compliance { get; private set; }
    public ProcessingResult? ProcessingResult { get; private set; }
    public bool ComplianceUsesProcessedOutput { get; private set; }
    public bool IsVideoSource => Analysis?.HasVideoStream == true;

    /// <summary>
    /// Clears every result of an earlier run, so a failed analysis leaves Analysis null.
    /// </summary>
    public void BeginSourceAnalysis()
    {
        Analysis = null;
        CurrentAnalysis = null;
        Compliance = null;
        ProcessingResult = null;
        OutputPath = null;
        ComplianceUsesProcessedOutput = false;
        ResultStatus = ComplianceStatus.NotChecked;
        RefreshDisplay();
    }

    public void RecordAnalysis(AudioAnalysisResult analysis)
    {
        Analysis = analysis;
        CurrentAnalysis = analysis;
        RefreshDisplay();
    }

    /// <summary>
    /// Keeps the output and the processing result, and takes the verdict on the processed output.
    /// </summary>
    public void RecordProcessing(ProcessingResult result)
    {
        ProcessingResult = result;
        OutputPath = result.OutputPath;
        CurrentAnalysis = result.After;
        RecordCompliance(result.Compliance, usesProcessedOutput: true);
    }

    public void RecordCompliance(ComplianceResult result, bool usesProcessedOutput)
    {
        Compliance = result;
        ComplianceUsesProcessedOutput = usesProcessedOutput;
        ResultStatus = result.OverallStatus;
        RefreshDisplay();
    }

    /// <summary>An empty property name tells bindings that every property may have changed.</summary>
    public void RefreshDisplay() => OnPropertyChanged(string.Empty);
}
