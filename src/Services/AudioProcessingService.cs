/*
 * Turns one analyzed source into a delivery file with FFmpeg and reports what changed. Audio-only
 * sources get a filter chain of silence trim, DC shift, noise reduction, compression and a final
 * format stage, plus optional two-pass loudnorm: the first pass only measures and the second
 * applies those measurements. The result is then encoded to WAV or MP3 with metadata stripped.
 * Video containers take a separate path that stream-copies every stream, re-encodes only the first
 * audio stream, never trims silence and rejects outputs whose timing drifts. Both paths re-analyze
 * the output, evaluate compliance, overwrite planned action results with measured ones, and delete
 * a partial output before rethrowing any failure.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using AudioFinish.Models;

namespace AudioFinish.Services;

public sealed partial class AudioProcessingService
{
    /// <summary>
    /// Subtracted from the profile's true-peak limit to get the loudnorm TP target. For example, a
    /// -1.0 dBTP limit gives -1.5.
    /// </summary>
    internal const double TruePeakSafetyMarginDb = 0.5;

    private readonly FfmpegService _ffmpeg;
    private readonly FilenameService _filenames;
    private readonly AudioAnalysisService _analysis;
    private readonly ComplianceService _compliance;
    private readonly LogService _log;

    public AudioProcessingService(FfmpegService ffmpeg, FilenameService filenames, AudioAnalysisService analysis, ComplianceService compliance, LogService log)
    {
        _ffmpeg = ffmpeg; _filenames = filenames; _analysis = analysis; _compliance = compliance; _log = log;
    }

    /// <summary>
    /// Progress is reported as fractions of 1: 0.05 once the filters are built, 0.30 after
    /// measurement, 0.58 after encoding, and the analysis fills the remaining 0.42. The index is
    /// passed to the filename service when it builds the unique output path.
    /// </summary>
    public async Task<ProcessingResult> ProcessAsync(
        AudioAnalysisResult before,
        DeliveryProfile profile,
        ProcessingSettings settings,
        int index,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The analysis in before may be older than the file on disk, so the source is checked
        // again before any work starts.
        if (!File.Exists(before.FilePath)) throw new FileNotFoundException("Audio source no longer exists.", before.FilePath);
        // Any source with a video stream is handled entirely by the video path; the rest of this
        // method is audio-only.
        if (before.HasVideoStream) return await ProcessVideoAsync(before, profile, settings, index, progress, cancellationToken);
        var format = profile.PreferredFormat;
        var output = _filenames.CreateUniqueOutputPath(before.FilePath, profile, settings, format, index);
        // Runs before FFmpeg starts. For audio it needs the larger of 128 MiB and four times the
        // source size, so a 100 MB source needs 400 MB free.
        EnsureDiskSpace(output, before.FileSize);

        // The try starts here so that a failure in measurement, encoding or re-analysis still
        // removes the output file.
        try
        {
            var targetChannels = ResolveTargetChannels(settings);
            var actions = new List<ProcessingAction>();
            // Besides returning the filter strings, this appends one action per enabled stage to
            // actions.
            var preFilters = BuildPreFilters(before, profile, settings, targetChannels, actions);
            _log.Info($"Processing started: {before.FilePath} -> {output}");
            progress?.Report(.05);

            string filterChain;
            if (settings.NormalizeLoudness)
            {
                // The measuring pass runs the same pre-filters ahead of loudnorm, so the values it
                // measures describe the signal the second pass will actually receive. The null
                // muxer means nothing is written.
                var measurementChain = JoinFilters(preFilters, LoudnormFirstPass(profile));
                var measurement = await _ffmpeg.RunAsync("ffmpeg", ["-hide_banner", "-nostats", "-i", before.FilePath, "-map", "0:a:0", "-af", measurementChain, "-f", "null", "-"], cancellationToken, true);
                // FFmpeg writes its log, including loudnorm's JSON block, to standard error, so
                // the measurement is parsed from there.
                var m = ParseLoudnormJson(measurement.StandardError);
                filterChain = JoinFilters(preFilters, LoudnormSecondPass(profile, m));
                // After holds only the target here; AddActualOutputActions later replaces it with
                // the measured output loudness.
                actions.Add(new ProcessingAction { Key = "Rule_IntegratedLoudness", Before = FormatMetric(before.IntegratedLufs, "LUFS"), After = $"{profile.TargetLufs:0.0} LUFS target" });
            }
            else
            {
                // The chain always ends with aformat, so filterChain is never empty on this branch
                // either.
                filterChain = string.Join(',', preFilters);
            }
            progress?.Report(.30);

            // -n makes FFmpeg fail rather than overwrite an existing file. Only the first audio
            // stream is mapped, and -map_metadata -1 drops the source's global metadata.
            var args = new List<string>
            {
                "-hide_banner", "-nostats", "-n", "-i", before.FilePath,
                "-map", "0:a:0", "-vn", "-sn", "-dn", "-map_metadata", "-1"
            };
            if (!string.IsNullOrWhiteSpace(filterChain)) args.AddRange(["-af", filterChain]);
            args.AddRange(["-ar", profile.SampleRate.ToString(CultureInfo.InvariantCulture), "-ac", targetChannels.ToString(CultureInfo.InvariantCulture)]);
            // Any bit depth other than 16 falls through to 24-bit PCM. A profile asking for 32
            // bits would get 24-bit output.
            if (format == OutputFormat.Wav)
                args.AddRange(["-c:a", profile.BitDepth == 16 ? "pcm_s16le" : "pcm_s24le"]);
            else
                args.AddRange(["-c:a", "libmp3lame", "-b:a", $"{settings.Mp3BitrateKbps}k"]);
            args.Add(output);

            await _ffmpeg.RunAsync("ffmpeg", args, cancellationToken, true);
            // A missing or zero-byte file counts as a failure even when FFmpeg exited normally.
            if (!File.Exists(output) || new FileInfo(output).Length <= 0) throw new IOException("FFmpeg did not produce a valid output file.");
            progress?.Report(.58);

            // Maps analysis progress from 0..1 into 0.58..1.0. For example, halfway through
            // analysis reports 0.58 + 0.5 × 0.42 = 0.79.
            var analysisProgress = new Progress<double>(p => progress?.Report(.58 + p * .42));
            var after = await _analysis.AnalyzeAsync(output, analysisProgress, cancellationToken);
            var outputProfile = profile.Duplicate(profile.Name);
            // Compliance is judged against the channel count this run produced, not the count the
            // profile originally asked for.
            outputProfile.Channels = targetChannels;
            var compliance = _compliance.Evaluate(after, outputProfile);
            AddActualOutputActions(before, after, actions);
            _log.Info($"Processing completed and rechecked: {output}; result={compliance.OverallStatus}");
            return new ProcessingResult { SourcePath = before.FilePath, OutputPath = output, Before = before, After = after, Compliance = compliance, TargetChannels = targetChannels, Actions = actions };
        }
        catch
        {
            // Errors from the delete are swallowed so that the original exception is the one
            // rethrown.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }
    }


    private async Task<ProcessingResult> ProcessVideoAsync(
        AudioAnalysisResult before,
        DeliveryProfile profile,
        ProcessingSettings settings,
        int index,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!before.HasVideoStream)
            throw new InvalidDataException("The selected video container does not contain a video stream.");

        var output = _filenames.CreateUniqueVideoOutputPath(before.FilePath, profile, settings, index);
        // Video needs the larger of 256 MiB and 1.2 times the source size, so a 1 GB file needs
        // 1.2 GB free.
        EnsureDiskSpace(output, before.FileSize, videoMode: true);

        var targetChannels = ResolveTargetChannels(settings);
        var actions = new List<ProcessingAction>
        {
            new()
            {
                Key = "VideoStreamCopy",
                Before = before.VideoCodec ?? "Video",
                After = "Copied unchanged"
            }
        };

        // Trimming audio in a video container would shift it against the picture. A silence
        // setting is therefore only recorded as disabled, and BuildPreFilters is called with
        // silence processing turned off.
        if (settings.SilenceMode != SilenceMode.Off)
        {
            actions.Add(new ProcessingAction
            {
                Key = "VideoSilenceSafety",
                Before = settings.SilenceMode.ToString(),
                After = "Disabled for video sync"
            });
        }

        var preFilters = BuildPreFilters(before, profile, settings, targetChannels, actions, allowSilenceProcessing: false);
        _log.Info($"Video processing started: {before.FilePath} -> {output}; video=stream-copy");
        progress?.Report(.05);

        string filterChain;
        if (settings.NormalizeLoudness)
        {
            // The measuring pass writes nothing to the output path, which is why the try block
            // here begins only at the encode.
            var measurementChain = JoinFilters(preFilters, LoudnormFirstPass(profile));
            var measurement = await _ffmpeg.RunAsync(
                "ffmpeg",
                ["-hide_banner", "-nostats", "-i", before.FilePath, "-map", "0:a:0", "-af", measurementChain, "-f", "null", "-"],
                cancellationToken,
                true);

            var m = ParseLoudnormJson(measurement.StandardError);
            filterChain = JoinFilters(preFilters, LoudnormSecondPass(profile, m));
            actions.Add(new ProcessingAction
            {
                Key = "Rule_IntegratedLoudness",
                Before = FormatMetric(before.IntegratedLufs, "LUFS"),
                After = $"{profile.TargetLufs:0.0} LUFS target"
            });
        }
        else
        {
            filterChain = string.Join(',', preFilters);
        }

        progress?.Report(.30);

        // -map 0 with -c copy carries every stream over unchanged. The per-stream options that
        // follow override only the first audio stream.
        var args = new List<string>
        {
            "-hide_banner", "-nostats", "-n", "-i", before.FilePath,
            "-map", "0",
            "-c", "copy"
        };

        // The filter chain applies only to the first audio stream; any further audio streams stay
        // stream-copied.
        if (!string.IsNullOrWhiteSpace(filterChain))
            args.AddRange(["-filter:a:0", filterChain]);

        args.AddRange(
        [
            "-ar:a:0", profile.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-ac:a:0", targetChannels.ToString(CultureInfo.InvariantCulture)
        ]);

        AddVideoAudioEncoder(args, Path.GetExtension(output), settings.Mp3BitrateKbps);
        // Unlike the audio-only path, the source's metadata and chapters are kept.
        args.AddRange(["-map_metadata", "0", "-map_chapters", "0"]);
        // The .m4v extension is muxed explicitly as MP4.
        if (Path.GetExtension(output).Equals(".m4v", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["-f", "mp4"]);
        args.Add(output);

        try
        {
            await _ffmpeg.RunAsync("ffmpeg", args, cancellationToken, true);
            if (!File.Exists(output) || new FileInfo(output).Length <= 0)
                throw new IOException("FFmpeg did not produce a valid video output file.");

            progress?.Report(.58);
            var analysisProgress = new Progress<double>(p => progress?.Report(.58 + p * .42));
            var after = await _analysis.AnalyzeAsync(output, analysisProgress, cancellationToken);
            // Throws VideoSyncException when timing drifts. The catch below then deletes the
            // output.
            var delta = ValidateVideoSync(before, after);
            var outputProfile = profile.Duplicate(profile.Name);
            outputProfile.Channels = targetChannels;
            // Silence was left untouched, so silence limits are not part of the compliance verdict
            // for video.
            outputProfile.EnforceSilenceLimits = false;
            var compliance = _compliance.Evaluate(after, outputProfile);
            AddActualOutputActions(before, after, actions);
            actions.Add(new ProcessingAction
            {
                Key = "VideoSync",
                Before = FormatOffset(before.AvOffsetSeconds),
                After = FormatOffset(after.AvOffsetSeconds)
            });

            _log.Info($"Video processing completed and sync-checked: {output}; audioDeltaMs={delta.audioDeltaMilliseconds:0.###}; avOffsetDeltaMs={delta.avOffsetDeltaMilliseconds:0.###}; result={compliance.OverallStatus}");
            return new ProcessingResult
            {
                SourcePath = before.FilePath,
                OutputPath = output,
                Before = before,
                After = after,
                Compliance = compliance,
                TargetChannels = targetChannels,
                IsVideo = true,
                AudioDurationDeltaMilliseconds = delta.audioDeltaMilliseconds,
                AvOffsetDeltaMilliseconds = delta.avOffsetDeltaMilliseconds,
                Actions = actions
            };
        }
        catch
        {
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Builds the filters in a fixed order: trim, DC shift, noise reduction, compression, and
    /// finally aformat. Each enabled stage also adds one action to the shared list.
    /// </summary>
    private static List<string> BuildPreFilters(
        AudioAnalysisResult before,
        DeliveryProfile profile,
        ProcessingSettings settings,
        int targetChannels,
        List<ProcessingAction> actions,
        bool allowSilenceProcessing = true)
    {
        var filters = new List<string>();
        if (allowSilenceProcessing && settings.SilenceMode != SilenceMode.Off)
        {
            var head = settings.KeepHeadSilenceMilliseconds / 1000.0;
            var tail = settings.KeepTailSilenceMilliseconds / 1000.0;
            // The kept head and tail are subtracted from the measured silence, floored at zero.
            // For example, 2.0 s of leading silence with 500 ms kept gives start 1.5. A 60 s file
            // with 3.0 s of trailing silence and 1000 ms kept gives end 58.
            var start = Math.Max(0, before.LeadingSilenceSeconds - head);
            var end = before.Duration.TotalSeconds - Math.Max(0, before.TrailingSilenceSeconds - tail);
            // Trimming happens only when at least one side moves by more than 1 ms.
            if (start > .001 || end < before.Duration.TotalSeconds - .001)
            {
                // Keeps end at least 10 ms past start, so a source that is almost all silence
                // cannot produce an empty or inverted trim range.
                end = Math.Max(start + .01, end);
                filters.Add($"atrim=start={F(start)}:end={F(end)}");
                // Rewrites timestamps from the sample count so the trimmed audio starts at zero.
                filters.Add("asetpts=N/SR/TB");
                actions.Add(new ProcessingAction { Key = "Silence", Before = $"{before.LeadingSilenceSeconds:0.###} s / {before.TrailingSilenceSeconds:0.###} s", After = $"{head:0.###} s / {tail:0.###} s" });
            }
        }
        // Correction starts at an absolute offset of 0.005. The shift is the negated offset
        // clamped to ±0.25, so an offset of 0.01 gives a shift of -0.01.
        if (settings.CorrectDcOffset && Math.Abs(before.DcOffset) >= ComplianceService.DcOffsetWarning)
        {
            filters.Add("dcshift=shift=" + F(Math.Clamp(-before.DcOffset, -.25, .25)) + ":limitergain=0.98");
            actions.Add(new ProcessingAction { Key = "Rule_DcOffset", Before = before.DcOffset.ToString("0.000000"), After = "0 target" });
        }
        // The level is an enum, so at most one of these two blocks runs; the same holds for
        // compression below.
        if (settings.NoiseReduction == NoiseReductionLevel.Light)
        {
            filters.Add("afftdn=nr=6:nf=-50:tn=1");
            actions.Add(new ProcessingAction { Key = "NoiseReduction", Before = "Off", After = "Light" });
        }
        if (settings.NoiseReduction == NoiseReductionLevel.Medium)
        {
            filters.Add("afftdn=nr=10:nf=-45:tn=1");
            actions.Add(new ProcessingAction { Key = "NoiseReduction", Before = "Off", After = "Medium" });
        }
        if (settings.Compression == CompressionLevel.Light)
        {
            filters.Add("acompressor=threshold=0.125:ratio=2:attack=20:release=200:knee=2.828:makeup=1");
            actions.Add(new ProcessingAction { Key = "Compression", Before = "Off", After = "Light" });
        }
        if (settings.Compression == CompressionLevel.Medium)
        {
            filters.Add("acompressor=threshold=0.089:ratio=3:attack=15:release=180:knee=2.828:makeup=1");
            actions.Add(new ProcessingAction { Key = "Compression", Before = "Off", After = "Medium" });
        }
        // aformat is always the last pre-filter, so the loudnorm pass and the encoder see the
        // profile's sample rate and the chosen layout. Every mode except Mono maps to stereo.
        var layout = targetChannels == 1 ? "mono" : "stereo";
        filters.Add($"aformat=sample_rates={profile.SampleRate}:channel_layouts={layout}");
        return filters;
    }

    /// <summary>
    /// Every channel mode except Mono resolves to 2.
    /// </summary>
    private static int ResolveTargetChannels(ProcessingSettings settings) => settings.ChannelMode switch
    {
        ChannelMode.Mono => 1,
        _ => 2
    };

    /// <summary>
    /// The audio encoder is chosen from the container extension: WebM gets Opus, AVI gets MP3, and
    /// everything else gets AAC. All of them use the MP3 bitrate setting.
    /// </summary>
    private static void AddVideoAudioEncoder(List<string> arguments, string extension, int bitrateKbps)
    {
        var rate = $"{bitrateKbps}k";
        switch (extension.ToLowerInvariant())
        {
            case ".webm":
                arguments.AddRange(["-c:a:0", "libopus", "-b:a:0", rate]);
                break;
            case ".avi":
                arguments.AddRange(["-c:a:0", "libmp3lame", "-b:a:0", rate]);
                break;
            default:
                arguments.AddRange(["-c:a:0", "aac", "-b:a:0", rate]);
                break;
        }
    }

    /// <summary>
    /// Compares three deltas against a 100 ms limit: audio duration, A/V offset, and video
    /// duration. An offset or video duration missing on either side counts as a zero delta. For
    /// example, audio growing from 60.000 s to 60.040 s passes, while a 150 ms change throws. The
    /// video duration delta is checked but not returned.
    /// </summary>
    private static (double audioDeltaMilliseconds, double avOffsetDeltaMilliseconds) ValidateVideoSync(
        AudioAnalysisResult before,
        AudioAnalysisResult after)
    {
        if (!after.HasVideoStream)
            throw new VideoSyncException("Processed output lost its video stream.");

        // The codec comparison ignores case, and two null codecs compare equal.
        if (!string.Equals(before.VideoCodec, after.VideoCodec, StringComparison.OrdinalIgnoreCase))
            throw new VideoSyncException($"Video codec changed unexpectedly ({before.VideoCodec} -> {after.VideoCodec}).");

        var audioDelta = (after.Duration - before.Duration).TotalMilliseconds;
        var avDelta = before.AvOffsetSeconds is not null && after.AvOffsetSeconds is not null
            ? (after.AvOffsetSeconds.Value - before.AvOffsetSeconds.Value) * 1000.0
            : 0.0;
        var videoDelta = before.VideoDuration is not null && after.VideoDuration is not null
            ? (after.VideoDuration.Value - before.VideoDuration.Value).TotalMilliseconds
            : 0.0;

        const double maximumDeltaMs = 100.0;
        if (Math.Abs(audioDelta) > maximumDeltaMs ||
            Math.Abs(avDelta) > maximumDeltaMs ||
            Math.Abs(videoDelta) > maximumDeltaMs)
        {
            throw new VideoSyncException(
                $"Video sync verification failed. " +
                $"Audio duration delta={audioDelta:0.###} ms, " +
                $"A/V offset delta={avDelta:0.###} ms, " +
                $"video duration delta={videoDelta:0.###} ms.");
        }

        return (audioDelta, avDelta);
    }

    /// <summary>
    /// Converts seconds to milliseconds for display, so 0.0125 s becomes "12.5 ms"; null becomes a
    /// dash.
    /// </summary>
    private static string FormatOffset(double? seconds) =>
        seconds is not null ? $"{seconds.Value * 1000.0:0.###} ms" : "—";

    /// <summary>
    /// loudnorm may slightly overshoot the requested true-peak value. Keep its target
    /// below the selected profile limit so the verification pass does not see a small
    /// inter-sample peak miss immediately after a successful loudness correction.
    /// </summary>
    internal static double GetProcessingTruePeakTarget(DeliveryProfile profile) =>
        Math.Max(-9.0, profile.MaxTruePeakDbtp - TruePeakSafetyMarginDb);

    /// <summary>
    /// LRA is fixed at 11. The true-peak target comes from GetProcessingTruePeakTarget, and its -9
    /// floor means a -10 dBTP limit still targets -9, not -10.5. The second-pass string feeds
    /// loudnorm's five measured values back with linear=true; the indexer throws if a key is
    /// missing, which ParseLoudnormJson rules out.
    /// </summary>
    private static string LoudnormFirstPass(DeliveryProfile p) => $"loudnorm=I={F(p.TargetLufs)}:TP={F(GetProcessingTruePeakTarget(p))}:LRA=11:print_format=json";
    private static string LoudnormSecondPass(DeliveryProfile p, IReadOnlyDictionary<string, string> m) =>
        $"loudnorm=I={F(p.TargetLufs)}:TP={F(GetProcessingTruePeakTarget(p))}:LRA=11:measured_I={m["input_i"]}:measured_TP={m["input_tp"]}:measured_LRA={m["input_lra"]}:measured_thresh={m["input_thresh"]}:offset={m["target_offset"]}:linear=true:print_format=summary";

    /// <summary>
    /// Produces a single comma-separated FFmpeg filter chain with final as its last element.
    /// </summary>
    private static string JoinFilters(IEnumerable<string> filters, string final) => string.Join(',', filters.Append(final));
    /// <summary>
    /// Formats with the invariant culture and at most six decimals, so filter arguments never
    /// contain locale decimal commas; 0.5 becomes "0.5".
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    private static string FormatMetric(double? value, string unit) => value is null ? "—" : $"{value:0.0} {unit}";


    /// <summary>
    /// Matches from a brace followed by "input_i" up to the first closing brace. That works because
    /// the loudnorm JSON block is flat.
    /// </summary>
    [GeneratedRegex("\\{\\s*\\\"input_i\\\"\\s*:[\\s\\S]*?\\}", RegexOptions.IgnoreCase)]
    private static partial Regex LoudnormJsonRegex();

    private static IReadOnlyDictionary<string, string> ParseLoudnormJson(string stderr)
    {
        // If several blocks appear, the last match is the one used.
        var matches = LoudnormJsonRegex().Matches(stderr);
        if (matches.Count == 0) throw new InvalidDataException("FFmpeg loudnorm did not return measurement JSON.");
        // Every value must be a JSON string; a bare number would make the deserializer throw.
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(matches[^1].Value) ?? throw new InvalidDataException("Invalid loudnorm measurement JSON.");
        foreach (var key in new[] { "input_i", "input_tp", "input_lra", "input_thresh", "target_offset" })
            if (!map.ContainsKey(key)) throw new InvalidDataException($"Loudnorm result did not contain {key}.");
        // Only these three values are parsed. A non-numeric or infinite reading, such as -inf from
        // near-silent input, is reported as unmeasurable loudness rather than passed to the second
        // pass.
        foreach (var key in new[] { "input_i", "input_tp", "target_offset" })
            if (!double.TryParse(map[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                throw new UnmeasurableLoudnessException("The source does not contain enough measurable signal for loudness normalization.");
        return map;
    }

    /// <summary>
    /// Replaces the planned results for loudness, DC offset and silence with the measured output
    /// values, and always adds true peak. Format, sample rate, bit depth and channel actions are
    /// added only when the value actually changed.
    /// </summary>
    private static void AddActualOutputActions(AudioAnalysisResult before, AudioAnalysisResult after, List<ProcessingAction> actions)
    {
        ReplaceAfter(actions, "Rule_IntegratedLoudness", FormatMetric(after.IntegratedLufs, "LUFS"));
        ReplaceAfter(actions, "Rule_DcOffset", after.DcOffset.ToString("0.000000", CultureInfo.InvariantCulture));
        ReplaceAfter(actions, "Silence", $"{after.LeadingSilenceSeconds:0.###} s / {after.TrailingSilenceSeconds:0.###} s");
        actions.Add(new ProcessingAction { Key = "Rule_TruePeak", Before = FormatMetric(before.TruePeakDbtp, "dBTP"), After = FormatMetric(after.TruePeakDbtp, "dBTP") });
        var oldFormat = ComplianceService.DetectFormat(before);
        var newFormat = ComplianceService.DetectFormat(after);
        if (oldFormat != newFormat) actions.Add(new ProcessingAction { Key = "Rule_Format", Before = oldFormat.ToString().ToUpperInvariant(), After = newFormat.ToString().ToUpperInvariant() });
        if (before.SampleRate != after.SampleRate) actions.Add(new ProcessingAction { Key = "Rule_SampleRate", Before = $"{before.SampleRate} Hz", After = $"{after.SampleRate} Hz" });
        if (before.BitDepth != after.BitDepth) actions.Add(new ProcessingAction { Key = "Rule_BitDepth", Before = before.BitDepth?.ToString() ?? "—", After = after.BitDepth?.ToString() ?? "—" });
        if (before.Channels != after.Channels) actions.Add(new ProcessingAction { Key = "Rule_Channels", Before = before.Channels.ToString(), After = after.Channels.ToString() });
    }

    private static void ReplaceAfter(List<ProcessingAction> actions, string key, string actual)
    {
        // Only the first action with the key is replaced, and nothing happens when the key is
        // absent, so stages that did not run get no action.
        var idx = actions.FindIndex(x => x.Key == key);
        if (idx >= 0) actions[idx] = new ProcessingAction { Key = actions[idx].Key, Before = actions[idx].Before, After = actual };
    }

    private static void EnsureDiskSpace(string outputPath, long sourceSize, bool videoMode = false)
    {
        // The drive is taken from the root of the full path, so a relative output path is checked
        // on the drive it will actually be written to.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(outputPath))!);
        var required = videoMode
            ? Math.Max(268_435_456L, sourceSize + sourceSize / 5)
            : Math.Max(134_217_728L, sourceSize * 4);

        if (drive.AvailableFreeSpace < required)
            throw new IOException("Insufficient free disk space for safe processing.");
    }
}
