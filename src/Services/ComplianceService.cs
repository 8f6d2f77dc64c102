/*
 * Judges one analysis against one delivery profile, one rule per check. Loudness, peak, format,
 * rate, channels, duration and silence limits fail when missed; long internal silence, DC offset,
 * channel balance and content only warn. The overall status is Fail when any rule fails, else
 * Warning when any warns, else Pass. Rule keys and message keys are localization keys, and the
 * rule keys the processing actions share are the same strings.
 */
using System.Globalization;
using AudioFinish.Models;

namespace AudioFinish.Services;

/// <summary>
/// Holds no state, so one instance can judge any number of analyses; DetectFormat is static and can
/// classify a file without an instance.
/// </summary>
public sealed class ComplianceService
{
    /// <summary>The absolute DC offset from which processing starts correcting.</summary>
    internal const double DcOffsetWarning = 0.005;

    /// <summary>
    /// Rules are added in a fixed order. Nine always appear: loudness, peak, rate, channels,
    /// internal silence, clipping, DC offset, balance and content. Five depend on input: format and
    /// bit depth need a file without video, bit depth also needs WAV and a profile bit depth,
    /// duration needs a limit, and the two silence limits need EnforceSilenceLimits. That gives
    /// between 9 and 14 rules.
    /// </summary>
    public ComplianceResult Evaluate(AudioAnalysisResult analysis, DeliveryProfile profile)
    {
        var rules = new List<ComplianceRuleResult>();
        // Add closes over the rules list, so each call appends one rule in order.
        void Add(string key, string measured, string target, string tolerance, ComplianceStatus status, string messageKey) =>
            rules.Add(new ComplianceRuleResult { RuleKey = key, MeasuredValue = measured, TargetValue = target, Tolerance = tolerance, Status = status, MessageKey = messageKey });
        // Used only by rules that can fail; the warning-only rules set Pass or Warning directly.
        ComplianceStatus FailUnless(bool ok) => ok ? ComplianceStatus.Pass : ComplianceStatus.Fail;
        string Message(bool ok, string problemKey) => ok ? "Message_Ok" : problemKey;

        var lufs = analysis.IntegratedLufs;
        // A missing measurement fails. With a target of -16 and a tolerance of 1, -16.8 passes
        // (0.8 off) and -17.2 fails (1.2 off); exactly 1 LU off passes.
        var loudnessOk = lufs is not null && Math.Abs(lufs.Value - profile.TargetLufs) <= profile.LoudnessTolerance;
        // Metric rounds to one decimal for display, so a passing -16.96 shows as -17.0 LUFS.
        Add("Rule_IntegratedLoudness", Metric(lufs, "LUFS"), Metric(profile.TargetLufs, "LUFS"), $"±{N(profile.LoudnessTolerance)} LU",
            FailUnless(loudnessOk), lufs is null ? "Message_NotMeasured" : Message(loudnessOk, "Message_LoudnessOutOfRange"));

        var peak = analysis.TruePeakDbtp;
        // The limit is inclusive: -1.0 against a -1 dBTP maximum passes. A missing peak fails.
        var peakOk = peak is not null && peak.Value <= profile.MaxTruePeakDbtp;
        Add("Rule_TruePeak", Metric(peak, "dBTP"), "≤ " + Metric(profile.MaxTruePeakDbtp, "dBTP"), string.Empty,
            FailUnless(peakOk), peak is null ? "Message_NotMeasured" : Message(peakOk, "Message_TruePeakOver"));

        // A video keeps its container by design, so only audio-only files are held to the
        // profile's formats and WAV bit depth.
        var format = DetectFormat(analysis);
        if (!analysis.HasVideoStream)
        {
            var formatOk = profile.AllowedFormats.Contains(format);
            // Formats are shown as upper-case enum names, e.g. "WAV / MP3".
            Add("Rule_Format", format.ToString().ToUpperInvariant(), string.Join(" / ", profile.AllowedFormats.Select(x => x.ToString().ToUpperInvariant())), string.Empty,
                FailUnless(formatOk), Message(formatOk, "Message_FormatNotAllowed"));
            if (format == AudioFileFormat.Wav && profile.BitDepth is not null)
            {
                // A WAV whose bit depth was not measured compares null with the profile value, so
                // it fails and shows "—".
                var depthOk = analysis.BitDepth == profile.BitDepth;
                Add("Rule_BitDepth", analysis.BitDepth?.ToString(CultureInfo.InvariantCulture) ?? "—", $"{profile.BitDepth} bit", string.Empty,
                    FailUnless(depthOk), Message(depthOk, "Message_Mismatch"));
            }
        }

        // Sample rate needs an exact match, with no tolerance: 44100 Hz against 48000 Hz fails.
        var rateOk = analysis.SampleRate == profile.SampleRate;
        Add("Rule_SampleRate", $"{analysis.SampleRate} Hz", $"{profile.SampleRate} Hz", string.Empty, FailUnless(rateOk), Message(rateOk, "Message_Mismatch"));
        var channelsOk = analysis.Channels == profile.Channels;
        Add("Rule_Channels", analysis.Channels.ToString(CultureInfo.InvariantCulture), profile.Channels.ToString(CultureInfo.InvariantCulture), string.Empty,
            FailUnless(channelsOk), Message(channelsOk, "Message_Mismatch"));

        if (profile.MinimumDurationSeconds is not null || profile.MaximumDurationSeconds is not null)
        {
            var seconds = analysis.Duration.TotalSeconds;
            // A missing minimum counts as 0 and a missing maximum as double.MaxValue, and both
            // bounds are inclusive. With only a 30 s minimum, 29.5 s fails and the target reads
            // "30 – ∞ s".
            var durationOk = seconds >= (profile.MinimumDurationSeconds ?? 0) && seconds <= (profile.MaximumDurationSeconds ?? double.MaxValue);
            Add("Rule_Duration", $"{N(seconds)} s", $"{N(profile.MinimumDurationSeconds ?? 0)} – {(profile.MaximumDurationSeconds is null ? "∞" : N(profile.MaximumDurationSeconds.Value))} s",
                string.Empty, FailUnless(durationOk), Message(durationOk, "Message_DurationOutOfRange"));
        }

        if (profile.EnforceSilenceLimits)
        {
            // Both silence limits are inclusive; a 1 s lead passes a 1 s maximum.
            var leadingOk = analysis.LeadingSilenceSeconds <= profile.MaximumLeadingSilenceSeconds;
            Add("Rule_LeadingSilence", $"{N(analysis.LeadingSilenceSeconds)} s", $"≤ {N(profile.MaximumLeadingSilenceSeconds)} s", string.Empty,
                FailUnless(leadingOk), Message(leadingOk, "Message_SilenceTooLong"));
            var trailingOk = analysis.TrailingSilenceSeconds <= profile.MaximumTrailingSilenceSeconds;
            Add("Rule_TrailingSilence", $"{N(analysis.TrailingSilenceSeconds)} s", $"≤ {N(profile.MaximumTrailingSilenceSeconds)} s", string.Empty,
                FailUnless(trailingOk), Message(trailingOk, "Message_SilenceTooLong"));
        }

        // Always evaluated but never fails; with the default 5 s, a 6 s gap only warns.
        var internalOk = analysis.LongestInternalSilenceSeconds <= profile.InternalSilenceWarningSeconds;
        Add("Rule_InternalSilence", $"{N(analysis.LongestInternalSilenceSeconds)} s", $"≤ {N(profile.InternalSilenceWarningSeconds)} s", string.Empty,
            internalOk ? ComplianceStatus.Pass : ComplianceStatus.Warning, Message(internalOk, "Message_InternalSilence"));

        // A detected clip fails and outranks a suspected one, which only warns. When not Pass, the
        // measured value is the full-scale sample count.
        var clipping = analysis.ClippingDetected ? ComplianceStatus.Fail : analysis.ClippingSuspected ? ComplianceStatus.Warning : ComplianceStatus.Pass;
        Add("Rule_Clipping", clipping == ComplianceStatus.Pass ? "None" : analysis.FullScaleSampleCount.ToString(CultureInfo.InvariantCulture), "None", string.Empty, clipping,
            clipping switch { ComplianceStatus.Fail => "Message_ClippingDetected", ComplianceStatus.Warning => "Message_ClippingSuspected", _ => "Message_Ok" });

        // The bound is strict, so an offset of exactly 0.005 in either direction warns.
        var dcOk = Math.Abs(analysis.DcOffset) < DcOffsetWarning;
        Add("Rule_DcOffset", analysis.DcOffset.ToString("0.000000", CultureInfo.InvariantCulture), "0.000000", $"< {DcOffsetWarning.ToString(CultureInfo.InvariantCulture)}",
            dcOk ? ComplianceStatus.Pass : ComplianceStatus.Warning, Message(dcOk, "Message_DcOffset"));

        // A silent channel outranks an imbalance. Pass is decided by comparing the display text
        // with "Normal".
        var balance = analysis.SilentChannelDetected ? "Silent channel" : analysis.ChannelImbalanceDetected ? "Imbalanced" : "Normal";
        Add("Rule_ChannelBalance", balance, "Normal", string.Empty, balance == "Normal" ? ComplianceStatus.Pass : ComplianceStatus.Warning,
            Message(balance == "Normal", "Message_ChannelBalance"));

        // Mostly silent outranks a suspicious transient; like balance, the status follows the
        // text.
        var content = analysis.MostlySilent ? "Mostly silent" : analysis.SuspiciousTransient ? "Suspicious transient" : "Normal";
        Add("Rule_Content", content, "Normal", string.Empty, content == "Normal" ? ComplianceStatus.Pass : ComplianceStatus.Warning,
            Message(content == "Normal", "Message_Content"));

        // The worst status wins: one Fail makes the verdict Fail, whatever passes or warns.
        var overall = rules.Any(x => x.Status == ComplianceStatus.Fail) ? ComplianceStatus.Fail
            : rules.Any(x => x.Status == ComplianceStatus.Warning) ? ComplianceStatus.Warning
            : ComplianceStatus.Pass;
        return new ComplianceResult { OverallStatus = overall, Rules = rules };
    }

    /// <summary>
    /// A WAV container is WAV whatever its codec; otherwise the audio codec names the format.
    /// </summary>
    public static AudioFileFormat DetectFormat(AudioAnalysisResult analysis)
    {
        // The container text is split on commas and matched name by name. If "wav" is any one of
        // the names, the file counts as WAV whatever its codec.
        if (analysis.ContainerFormat.Split(',').Contains("wav", StringComparer.OrdinalIgnoreCase)) return AudioFileFormat.Wav;
        // The codec is lower-cased before matching. Any codec other than these three, in a
        // container without "wav", gives Other.
        return analysis.Codec.ToLowerInvariant() switch
        {
            "mp3" => AudioFileFormat.Mp3,
            "flac" => AudioFileFormat.Flac,
            "aac" => AudioFileFormat.Aac,
            _ => AudioFileFormat.Other
        };
    }

    /// <summary>
    /// A null value shows as "—"; others use one decimal and the invariant culture, e.g. "-14.0
    /// LUFS".
    /// </summary>
    private static string Metric(double? value, string unit) => value is null ? "—" : $"{value.Value.ToString("0.0", CultureInfo.InvariantCulture)} {unit}";
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 1 gives "1", 0.5 gives "0.5", 2.34567
    /// gives "2.346".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
