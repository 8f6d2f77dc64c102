/*
 * Decodes the first audio stream of result.FilePath with an FFmpeg child process into raw 32-bit
 * float PCM on standard output, then computes level statistics in one streaming pass. Interleaved
 * samples are assigned to channels round-robin. Per-channel sums feed DC offset, RMS and balance,
 * and left/right running products feed stereo correlation. Channels, SampleRate and Duration are
 * read from the same result object that receives the figures. Figures are written only after the
 * decoder has exited with code zero.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using AudioFinish.Models;

namespace AudioFinish.Services;

public sealed class PcmAnalysisService
{
    private readonly FfmpegService _ffmpeg;

    public PcmAnalysisService(FfmpegService ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }

    public async Task AnalyzeAsync(
        AudioAnalysisResult result,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = _ffmpeg.CreateStartInfo(
                "ffmpeg",
                [
                    "-v", "error",
                    "-i", result.FilePath,
                    "-map", "0:a:0",
                    "-vn",
                    "-sn",
                    "-dn",
                    "-f", "f32le",
                    "-acodec", "pcm_f32le",
                    "pipe:1"
                ])
        };

        if (!process.Start())
            throw new InvalidOperationException("Could not start FFmpeg PCM decoder.");

        // Cancellation kills the decoder tree so a pending pipe read ends; exceptions from a
        // process that exits in the meantime are swallowed.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        });

        // Standard error is drained alongside the output so the decoder cannot stall on a full
        // error pipe; its text only appears in the failure exception.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        // A missing or zero channel count is treated as mono, so the modulo below never divides by
        // zero.
        var channels = Math.Max(1, result.Channels);
        var sum = new double[channels];
        var squared = new double[channels];
        var count = new long[channels];
        var run = new int[channels];
        var previousSample = new float[channels];
        var peak = 0.0;
        var left = 0.0;
        var right = 0.0;
        var left2 = 0.0;
        var right2 = 0.0;
        var lr = 0.0;
        var stereoPairs = 0L;
        var samples = 0L;
        var lowSamples = 0L;
        var fullScaleSamples = 0L;
        var repeatedTransients = 0L;
        var longestRun = 0;
        var remainder = 0;
        // Holds one 64 KiB read plus up to three bytes of a float split across reads; each read
        // appends after those carried bytes, so the split float is rebuilt at the buffer start.
        var pending = ArrayPool<byte>.Shared.Rent(64 * 1024 + 4);

        try
        {
            while (true)
            {
                var read = await process.StandardOutput.BaseStream.ReadAsync(
                    pending.AsMemory(remainder, pending.Length - remainder),
                    cancellationToken);

                if (read == 0)
                    break;

                var available = remainder + read;
                // Only whole 4-byte floats are consumed, e.g. 3 carried plus 10 read gives 13
                // available, 12 usable and 1 carried onward.
                var usable = available - available % sizeof(float);
                for (var offset = 0; offset < usable; offset += sizeof(float))
                {
                    var sample = BitConverter.ToSingle(pending, offset);
                    // NaN and infinity count as zero so they cannot poison the sums or the peak.
                    if (!float.IsFinite(sample))
                        sample = 0f;

                    // samples advances once per sample, so with 2 channels the channel index
                    // alternates 0,1,0,1 and the totals divided by samples later are per-sample
                    // averages.
                    var channel = (int)(samples % channels);
                    var abs = Math.Abs((double)sample);
                    sum[channel] += sample;
                    squared[channel] += sample * sample;
                    count[channel]++;

                    if (abs < 0.001)
                        lowSamples++;

                    if (abs > peak)
                        peak = abs;

                    // Consecutive samples on one channel at or above 0.999969 extend that
                    // channel's run, and any lower sample resets it.
                    if (abs >= 0.999969)
                    {
                        fullScaleSamples++;
                        run[channel]++;
                        longestRun = Math.Max(longestRun, run[channel]);
                    }
                    else
                    {
                        run[channel] = 0;
                    }

                    // Counts jumps larger than 0.75 between consecutive samples of a channel; the
                    // first sample of a channel has nothing to compare with.
                    if (count[channel] > 1 && Math.Abs(sample - previousSample[channel]) > 0.75)
                        repeatedTransients++;

                    previousSample[channel] = sample;

                    // When channel 1 arrives, previousSample[0] already holds channel 0 of the
                    // same frame, giving one left/right pair; channels above 1 never enter the
                    // correlation.
                    if (channels >= 2 && channel == 1)
                    {
                        var l = previousSample[0];
                        var r = sample;
                        left += l;
                        right += r;
                        left2 += l * l;
                        right2 += r * r;
                        lr += l * r;
                        stereoPairs++;
                    }

                    samples++;
                }

                remainder = available - usable;
                if (remainder > 0)
                    Buffer.BlockCopy(pending, usable, pending, 0, remainder);

                // Expected sample count from the reported duration; progress is capped at 0.98 so
                // 1.0 is reported only after results are written.
                var total = result.Duration.TotalSeconds * Math.Max(1, result.SampleRate) * channels;
                if (total > 0)
                    progress?.Report(Math.Min(0.98, samples / total));
            }

            await process.WaitForExitAsync(cancellationToken);
            var stderr = await errorTask;
            if (process.ExitCode != 0)
                throw new FfmpegException("PCM decoding failed.", process.ExitCode, stderr);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pending);
        }

        // If nothing was decoded, result is left untouched and no final progress is reported.
        if (samples == 0)
            return;

        var totalSum = sum.Sum();
        var totalSquared = squared.Sum();
        result.DcOffset = totalSum / samples;
        result.SamplePeakDbfs = ToDb(peak);
        result.RmsDbfs = ToDb(Math.Sqrt(totalSquared / samples));
        result.FullScaleSampleCount = fullScaleSamples;
        result.LongestFullScaleRun = longestRun;
        // Three or more full-scale samples in a row on one channel mean clipping is detected;
        // three or more scattered ones only mean it is suspected.
        result.ClippingDetected = longestRun >= 3;
        result.ClippingSuspected = !result.ClippingDetected && fullScaleSamples >= 3;
        result.MostlySilent = (double)lowSamples / samples >= 0.95;
        // Between 1 and 20 large jumps in a file that is not mostly silent, with peak at least 0.8
        // and overall RMS below -35 dBFS, flag a suspicious transient.
        result.SuspiciousTransient =
            !result.MostlySilent &&
            repeatedTransients > 0 &&
            repeatedTransients <= 20 &&
            peak >= 0.8 &&
            result.RmsDbfs is < -35;

        if (channels >= 2)
        {
            result.LeftRmsDbfs = ToDb(Math.Sqrt(squared[0] / Math.Max(1, count[0])));
            result.RightRmsDbfs = ToDb(Math.Sqrt(squared[1] / Math.Max(1, count[1])));
            // One side below -60 dBFS while the other is above -45 dBFS counts as a silent
            // channel; && binds tighter than ||, so each line is one case.
            result.SilentChannelDetected =
                result.LeftRmsDbfs is < -60 && result.RightRmsDbfs is > -45 ||
                result.RightRmsDbfs is < -60 && result.LeftRmsDbfs is > -45;
            result.ChannelImbalanceDetected = Math.Abs(result.LeftRmsDbfs.Value - result.RightRmsDbfs.Value) > 6;

            // Pearson correlation from running sums, n·Σlr − Σl·Σr over the root of the two
            // variance terms, with negative rounding clamped to zero; identical channels give 1,
            // inverted ones -1, and a constant channel leaves it null.
            var numerator = stereoPairs * lr - left * right;
            var denominator = Math.Sqrt(Math.Max(0, stereoPairs * left2 - left * left) *
                                        Math.Max(0, stereoPairs * right2 - right * right));
            result.StereoCorrelation = denominator > 1e-12 ? Math.Clamp(numerator / denominator, -1, 1) : null;
        }

        progress?.Report(1.0);
    }

    /// <summary>
    /// Converts linear amplitude to decibels, e.g. 0.5 gives about -6.02; zero or near-zero maps to
    /// a -120 floor instead of negative infinity.
    /// </summary>
    private static double ToDb(double linear) => linear <= 1e-12 ? -120.0 : 20.0 * Math.Log10(linear);
}
