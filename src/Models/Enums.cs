/*
 * Declares the enumerations shared by the queue, the profiles, the processing settings and the
 * compliance verdicts. Settings and profile files store them by name.
 */
namespace AudioFinish.Models;

public enum ComplianceStatus { NotChecked, Pass, Warning, Fail }

public enum QueueStatus
{
    Waiting,
    Analyzing,
    AnalysisComplete,
    FinalCheckRequired,
    NoAudio,
    Processing,
    FinalCheck,
    Completed,
    Warning,
    CompletedNonCompliant,
    Failed,
    Cancelled
}

/// <summary>
/// The delivery format of a file as ComplianceService.DetectFormat names it; only Wav and Mp3 can
/// be written, the others describe sources.
/// </summary>
public enum AudioFileFormat { Wav, Mp3, Flac, Aac, Other }

public enum OutputFormat { Wav, Mp3 }

public enum NoiseReductionLevel { Off, Light, Medium }

public enum CompressionLevel { Off, Light, Medium }

public enum SilenceMode { Off, TrimHeadTail, Advanced }

/// <summary>
/// MatchProfile is an older value that SettingsService migrates to Stereo on load.
/// </summary>
public enum ChannelMode { Stereo, Mono, MatchProfile }

public enum OutputFolderMode { FinishedSubfolder, SameAsSource, Custom }
