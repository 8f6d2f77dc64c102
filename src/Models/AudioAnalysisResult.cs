/*
 * Holds the measurements for one media file: format, streams, loudness, peaks, silence, clipping
 * and channel results, which the report reads. Nullable values mean a measurement is absent, and
 * the report prints most of them as blanks. AvOffsetSeconds is the only computed property; the
 * others are set by whoever fills the record.
 */
namespace AudioFinish.Models;

public sealed class AudioAnalysisResult
{
    public required string FilePath { get; init; }
    public string ContainerFormat { get; set; } = "unknown";
    public string Codec { get; set; } = "unknown";
    public int SampleRate { get; set; }
    public int? BitDepth { get; set; }
    public long? BitRate { get; set; }
    public int Channels { get; set; }
    public string ChannelLayout { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public bool HasVideoStream { get; set; }
    public string? VideoCodec { get; set; }
    public TimeSpan? VideoDuration { get; set; }
    public double AudioStartSeconds { get; set; }
    public double? VideoStartSeconds { get; set; }
    /// <summary>Positive when audio starts after video.</summary>
    public double? AvOffsetSeconds => VideoStartSeconds.HasValue ? AudioStartSeconds - VideoStartSeconds.Value : null;
    public long FileSize { get; set; }
    public double? IntegratedLufs { get; set; }
    public double? TruePeakDbtp { get; set; }
    public double? SamplePeakDbfs { get; set; }
    public double? RmsDbfs { get; set; }
    public double LeadingSilenceSeconds { get; set; }
    public double TrailingSilenceSeconds { get; set; }
    public double LongestInternalSilenceSeconds { get; set; }
    /// <summary>
    /// The report prints this value with six decimals.
    /// </summary>
    public double DcOffset { get; set; }
    /// <summary>
    /// The report prefers this flag over ClippingSuspected when both are set.
    /// </summary>
    public bool ClippingDetected { get; set; }
    public bool ClippingSuspected { get; set; }
    public long FullScaleSampleCount { get; set; }
    public int LongestFullScaleRun { get; set; }
    public double? LeftRmsDbfs { get; set; }
    public double? RightRmsDbfs { get; set; }
    public double? StereoCorrelation { get; set; }
    public bool SilentChannelDetected { get; set; }
    public bool ChannelImbalanceDetected { get; set; }
    public bool MostlySilent { get; set; }
    public bool SuspiciousTransient { get; set; }
    /// <summary>
    /// This list is get-only and starts empty, so callers add keys to it rather than replacing it.
    /// </summary>
    public List<string> DiagnosticKeys { get; } = [];
}
