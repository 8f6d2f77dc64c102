/*
 * Holds the processing choices that every batch copies at its start: loudness normalization,
 * silence handling, DC correction, noise reduction, compression, channels, MP3 bitrate and where
 * and under which name finished files are written.
 */
namespace AudioFinish.Models;

public sealed class ProcessingSettings
{
    public const int DefaultMp3BitrateKbps = 192;
    public const string DefaultFileNamePattern = "{name}_{profile}";
    /// <summary>The bitrates the settings window offers.</summary>
    public static IReadOnlyList<int> Mp3Bitrates { get; } = [128, 192, 256, 320];

    public bool NormalizeLoudness { get; set; } = true;
    public SilenceMode SilenceMode { get; set; } = SilenceMode.Off;
    public int KeepHeadSilenceMilliseconds { get; set; } = 500;
    public int KeepTailSilenceMilliseconds { get; set; } = 500;
    public bool CorrectDcOffset { get; set; } = true;
    public NoiseReductionLevel NoiseReduction { get; set; } = NoiseReductionLevel.Off;
    public CompressionLevel Compression { get; set; } = CompressionLevel.Off;
    public ChannelMode ChannelMode { get; set; } = ChannelMode.Stereo;
    public int Mp3BitrateKbps { get; set; } = DefaultMp3BitrateKbps;
    public OutputFolderMode OutputFolderMode { get; set; } = OutputFolderMode.FinishedSubfolder;
    public string? CustomOutputFolder { get; set; }
    public string FileNamePattern { get; set; } = DefaultFileNamePattern;

    public ProcessingSettings Copy() => (ProcessingSettings)MemberwiseClone();

    /// <summary>
    /// Puts read or typed values back in range: MatchProfile becomes Stereo, undefined enum values,
    /// a bitrate the settings window does not offer and a blank pattern take their defaults, and
    /// negative kept silence becomes zero.
    /// </summary>
    public void Normalize()
    {
        if (ChannelMode == ChannelMode.MatchProfile || !Enum.IsDefined(ChannelMode)) ChannelMode = ChannelMode.Stereo;
        if (!Enum.IsDefined(SilenceMode)) SilenceMode = SilenceMode.Off;
        if (!Enum.IsDefined(NoiseReduction)) NoiseReduction = NoiseReductionLevel.Off;
        if (!Enum.IsDefined(Compression)) Compression = CompressionLevel.Off;
        if (!Enum.IsDefined(OutputFolderMode)) OutputFolderMode = OutputFolderMode.FinishedSubfolder;
        if (!Mp3Bitrates.Contains(Mp3BitrateKbps)) Mp3BitrateKbps = DefaultMp3BitrateKbps;
        if (string.IsNullOrWhiteSpace(FileNamePattern)) FileNamePattern = DefaultFileNamePattern;
        KeepHeadSilenceMilliseconds = Math.Max(0, KeepHeadSilenceMilliseconds);
        KeepTailSilenceMilliseconds = Math.Max(0, KeepTailSilenceMilliseconds);
    }
}
