/*
 * Describes one delivery target: loudness, peak, format, rate, channels, duration and silence
 * limits. The defaults form a valid WAV profile under a fresh id, so a blank profile can be edited
 * and saved as it is.
 */
using System.Text.Json.Serialization;

namespace AudioFinish.Models;

public sealed class DeliveryProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? LocalizationKey { get; set; }
    public bool IsBuiltIn { get; set; }
    public double TargetLufs { get; set; } = -16;
    public double LoudnessTolerance { get; set; } = 1;
    public double MaxTruePeakDbtp { get; set; } = -1;
    public List<AudioFileFormat> AllowedFormats { get; set; } = [AudioFileFormat.Wav];
    public int SampleRate { get; set; } = 48000;
    public int? BitDepth { get; set; } = 24;
    public int Channels { get; set; } = 2;
    public bool EnforceSilenceLimits { get; set; }
    public double? MinimumDurationSeconds { get; set; }
    public double? MaximumDurationSeconds { get; set; }
    public double MaximumLeadingSilenceSeconds { get; set; } = 1;
    public double MaximumTrailingSilenceSeconds { get; set; } = 2;
    public double InternalSilenceWarningSeconds { get; set; } = 5;

    /// <summary>
    /// The format a finished file is written in: WAV whenever the profile allows it, else MP3.
    /// </summary>
    [JsonIgnore]
    public OutputFormat PreferredFormat => AllowedFormats.Contains(AudioFileFormat.Wav) ? OutputFormat.Wav : OutputFormat.Mp3;

    /// <summary>
    /// A deep copy under a new id and the given name, never built-in and without a localization key.
    /// </summary>
    public DeliveryProfile Duplicate(string name)
    {
        var copy = (DeliveryProfile)MemberwiseClone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = name;
        copy.IsBuiltIn = false;
        copy.LocalizationKey = null;
        copy.AllowedFormats = [.. AllowedFormats];
        return copy;
    }
}
