/*
 * Analyses one audio file in two stages. First, ffprobe's JSON output is parsed into a new
 * AudioAnalysisResult with stream, container and video details. Then PCM analysis of that result
 * runs at the same time as an ffmpeg pass with loudness and silence filters. The ffmpeg pass
 * writes its measurements to standard error, and regexes scan that text to fill in loudness, true
 * peak and silence figures. Progress reaches 0.10 after probing, up to 0.82 during the PCM stage,
 * and 1 at the end.
 */
using AudioFinish.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AudioFinish.Services;

/// <summary>
/// Thrown by ParseProbe when no stream has codec_type audio; FilePath holds the full path that was
/// probed.
/// </summary>
public sealed class NoAudioStreamException : Exception
{
    public NoAudioStreamException(string path) 
        : base("No audio stream was found.") => FilePath = path;
        
    public string FilePath { get; }
}

public sealed partial class AudioAnalysisService
{
    private readonly FfmpegService _ffmpeg;
    private readonly PcmAnalysisService _pcm;
    private readonly LogService _log;

    public AudioAnalysisService(FfmpegService ffmpeg, PcmAnalysisService pcm, LogService log)
    {
        _ffmpeg = ffmpeg;
        _pcm = pcm;
        _log = log;
    }

    public async Task<AudioAnalysisResult> AnalyzeAsync(string path, IProgress<double> progress = null, CancellationToken cancellationToken = default)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("Audio source no longer exists.", path);
        _log.Info("Analysis started: " + path);

        var probe = await _ffmpeg.RunAsync("ffprobe", new[] { "-v", "error", "-show_streams", "-show_format", "-of", "json", path }, cancellationToken, true);
        var result = ParseProbe(path, probe.StandardOutput);
        progress?.Report(0.10);

        // PCM progress p from 0 to 1 maps into 0.10 to 0.82, so p = 0.5 reports 0.46. Both tasks
        // must finish before the stderr parse adds its values to the same result object.
        var pcmTask = _pcm.AnalyzeAsync(result, new Progress<double>(p => progress?.Report(0.10 + p * 0.72)), cancellationToken);
        // Only the first audio stream is measured. ebur128 with peak=true prints integrated
        // loudness and true peak, and silencedetect logs spans below -50 dB that last at least
        // 0.05 s. Decoded output is discarded by the null muxer.
        var measurementTask = _ffmpeg.RunAsync("ffmpeg", new[]
        {
            "-hide_banner", "-nostats", "-i", path, "-map", "0:a:0",
            "-af", "ebur128=peak=true:framelog=verbose,silencedetect=noise=-50dB:d=0.05",
            "-f", "null", "-"
        }, cancellationToken, true);

        await Task.WhenAll(pcmTask, measurementTask);
        ParseEbuAndSilence(result, measurementTask.Result.StandardError);
        progress?.Report(1);
        _log.Info($"Analysis completed: {path}; LUFS={result.IntegratedLufs:0.0}; TP={result.TruePeakDbtp:0.0}");
        return result;
    }

    /// <summary>
    /// A default JsonElement, whose ValueKind is Undefined, marks a stream that was not found.
    /// Video streams flagged as attached pictures are skipped.
    /// </summary>
    private static AudioAnalysisResult ParseProbe(string path, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var streams = root.GetProperty("streams").EnumerateArray().ToList();
        var audio = streams.FirstOrDefault(x => GetString(x, "codec_type") == "audio");
        if (audio.ValueKind == JsonValueKind.Undefined) throw new NoAudioStreamException(path);
        var video = streams.FirstOrDefault(x => GetString(x, "codec_type") == "video" && !IsAttachedPicture(x));
        var format = root.GetProperty("format");

        int sampleRate = ParseInt(GetString(audio, "sample_rate"));
        // Duration falls back from the audio stream to the container and then to 0, so a file with
        // no duration at all gets TimeSpan.Zero.
        double duration = ParseDouble(GetString(audio, "duration")) ?? ParseDouble(GetString(format, "duration")) ?? 0;
        double? videoDuration = video.ValueKind == JsonValueKind.Undefined ? null : (ParseDouble(GetString(video, "duration")) ?? ParseDouble(GetString(format, "duration")));
        // A reported 0 parses as 0, not null, so it stops the fallback chain; it is turned into
        // null when the result is built.
        int? bitDepth = ParseIntNullable(GetString(audio, "bits_per_raw_sample")) ?? ParseIntNullable(GetString(audio, "bits_per_sample")) ?? InferBitDepth(GetString(audio, "sample_fmt"), GetString(audio, "codec_name"));

        return new AudioAnalysisResult
        {
            FilePath = path,
            ContainerFormat = GetString(format, "format_name") ?? "unknown",
            Codec = GetString(audio, "codec_name") ?? "unknown",
            SampleRate = sampleRate,
            BitDepth = bitDepth is > 0 ? bitDepth : null,
            BitRate = ParseLong(GetString(audio, "bit_rate")) ?? ParseLong(GetString(format, "bit_rate")),
            Channels = GetInt(audio, "channels"),
            ChannelLayout = GetString(audio, "channel_layout") ?? string.Empty,
            Duration = TimeSpan.FromSeconds(Math.Max(0, duration)),
            HasVideoStream = video.ValueKind != JsonValueKind.Undefined,
            VideoCodec = video.ValueKind == JsonValueKind.Undefined ? null : GetString(video, "codec_name"),
            VideoDuration = videoDuration is null ? null : TimeSpan.FromSeconds(Math.Max(0, videoDuration.Value)),
            AudioStartSeconds = ParseDouble(GetString(audio, "start_time")) ?? 0,
            VideoStartSeconds = video.ValueKind == JsonValueKind.Undefined ? null : ParseDouble(GetString(video, "start_time")) ?? 0,
            FileSize = ParseLong(GetString(format, "size")) ?? new FileInfo(path).Length
        };
    }

    private static void ParseEbuAndSilence(AudioAnalysisResult result, string stderr)
    {
        // Only the last matching line that is not -inf counts. Both values stay null when no such
        // line was printed.
        result.IntegratedLufs = IntegratedRegex().Matches(stderr).Select(m => ParseMetric(m.Groups[1].Value)).LastOrDefault(v => v.HasValue);
        result.TruePeakDbtp = TruePeakRegex().Matches(stderr).Select(m => ParseMetric(m.Groups[1].Value)).LastOrDefault(v => v.HasValue);

        var spans = new List<(double Start, double End)>();
        double? start = null;
        // Events pair up in order. A start opens a span, and the next end closes it, clamped to
        // the duration. An end with no open start is ignored, and a second start replaces an open
        // one. A start still open when the log ends runs to the end of the file.
        foreach (Match m in SilenceEventRegex().Matches(stderr))
        {
            var value = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (m.Groups[1].Value == "start") start = Math.Max(0, value);
            else if (start.HasValue)
            {
                spans.Add((start.Value, Math.Min(result.Duration.TotalSeconds, value)));
                start = null;
            }
        }
        if (start.HasValue) spans.Add((start.Value, result.Duration.TotalSeconds));

        foreach (var span in spans)
        {
            double d = Math.Max(0, span.End - span.Start);
            // Spans within 0.05 s of an edge count as leading or trailing. For example, in a 10 s
            // file, 0–1.2 gives 1.2 s of leading silence, 9.5–10 gives 0.5 s of trailing silence,
            // and 4–6 is a 2 s internal silence. A span touching both edges counts as both.
            bool leading = span.Start <= 0.05;
            bool trailing = span.End >= result.Duration.TotalSeconds - 0.05;
            if (leading) result.LeadingSilenceSeconds = Math.Max(result.LeadingSilenceSeconds, span.End);
            if (trailing) result.TrailingSilenceSeconds = Math.Max(result.TrailingSilenceSeconds, result.Duration.TotalSeconds - span.Start);
            if (!leading && !trailing) result.LongestInternalSilenceSeconds = Math.Max(result.LongestInternalSilenceSeconds, d);
        }
    }

    /// <summary>
    /// Non-string values such as numbers come back as their raw JSON text; a missing property gives
    /// null.
    /// </summary>
    private static string GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString() : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else, including a missing property,
    /// gives 0.
    /// </summary>
    private static int GetInt(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.TryGetInt32(out var i) ? i : ParseInt(GetString(element, property));

    private static bool IsAttachedPicture(JsonElement stream) =>
        stream.TryGetProperty("disposition", out var d) && GetInt(d, "attached_pic") == 1;

    /// <summary>
    /// Invariant culture keeps the dot as the decimal separator whatever the user's locale.
    /// ParseInt gives 0 on failure, while the other parsers give null.
    /// </summary>
    private static int ParseInt(string value) => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static int? ParseIntNullable(string value) => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    private static long? ParseLong(string value) => long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    private static double? ParseDouble(string value) => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    private static double? ParseMetric(string value) => value.Equals("-inf", StringComparison.OrdinalIgnoreCase) ? null : ParseDouble(value);

    /// <summary>
    /// Codec names decide first. Otherwise, sample formats starting with s16 or s32 give 16 or 32,
    /// and any other format gives null.
    /// </summary>
    private static int? InferBitDepth(string sampleFormat, string codec)
    {
        return codec switch
        {
            "pcm_s16le" or "pcm_s16be" => 16,
            "pcm_s24le" or "pcm_s24be" => 24,
            "pcm_s32le" or "pcm_s32be" => 32,
            _ when sampleFormat?.StartsWith("s16", StringComparison.OrdinalIgnoreCase) == true => 16,
            _ when sampleFormat?.StartsWith("s32", StringComparison.OrdinalIgnoreCase) == true => 32,
            _ => null
        };
    }

    /// <summary>
    /// Anchored to whole lines, so a value only matches on a line that holds just the label, number
    /// and unit.
    /// </summary>
    [GeneratedRegex(@"(?m)^\s*I:\s*(-?inf|[-+]?\d+(?:\.\d+)?)\s+LUFS\s*$", RegexOptions.IgnoreCase)] private static partial Regex IntegratedRegex();
    [GeneratedRegex(@"(?m)^\s*Peak:\s*(-?inf|[-+]?\d+(?:\.\d+)?)\s+dBFS\s*$", RegexOptions.IgnoreCase)] private static partial Regex TruePeakRegex();
    [GeneratedRegex(@"silence_(start|end):\s*([-+]?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)] private static partial Regex SilenceEventRegex();
}
