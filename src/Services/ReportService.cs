/*
 * Writes a compliance report for every item that has an analysis. When the target path ends in
 * .csv, in any case, the report is quoted CSV. Otherwise it is a plain-text block per file, each
 * block closed by a 72-dash rule. Both builders read the same fields and prefer CurrentAnalysis
 * over Analysis. The output filename and the processing actions appear only when the item says
 * compliance was measured on the processed output.
 */
using AudioFinish.Models;
using System.IO;
using System.Text;
namespace AudioFinish.Services;

public sealed class ReportService
{
    /// <summary>
    /// Items without an Analysis are dropped first, which is what lets both builders fall back to
    /// Analysis with the null-forgiving operator. The whole report is built in memory and written
    /// in one call as UTF-8 with a byte-order mark.
    /// </summary>
    public async Task ExportAsync(IEnumerable<AudioFileItem> items, DeliveryProfile profile, string path)
    {
        var analyzed = items.Where(x => x.Analysis != null).ToList();
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)) await File.WriteAllTextAsync(path, BuildCsv(analyzed, profile), new UTF8Encoding(true));
        else await File.WriteAllTextAsync(path, BuildText(analyzed, profile), new UTF8Encoding(true));
    }
    private static string BuildText(IEnumerable<AudioFileItem> items, DeliveryProfile profile)
    {
        var b = new StringBuilder();
        // The header date is the local time of the export, in round-trip "O" format, not the time
        // the files were measured.
        b.AppendLine("Audio Finish Compliance Report").AppendLine($"Analysis date: {DateTimeOffset.Now:O}").AppendLine($"Delivery profile: {profile.Name}").AppendLine();
        foreach (var item in items)
        {
            // CurrentAnalysis wins when it is set; otherwise the Analysis kept by the filter in
            // ExportAsync is used.
            var a = item.CurrentAnalysis ?? item.Analysis!;
            // Stays null unless compliance used the processed output, so the output filename line
            // is blank for source measurements.
            string? output = item.ComplianceUsesProcessedOutput ? item.OutputPath : null;
            // Values passed through N use the invariant culture, while the DC offset and silence
            // lines format with the current culture. Detected outranks Suspected, so a file
            // flagged both ways shows only Detected. The channel warning prints True or False and
            // merges the silent-channel and imbalance flags. The A/V offset is scaled from seconds
            // to milliseconds: audio at 0.5 s and video at 0.2 s prints 300.
            b.AppendLine($"Source filename: {Path.GetFileName(item.SourcePath)}")
             .AppendLine($"Measurement basis: {(item.ComplianceUsesProcessedOutput?"Processed output":"Source")}")
             .AppendLine($"Output filename: {(output == null ? "" : Path.GetFileName(output))}")
             .AppendLine($"Media mode: {(a.HasVideoStream ? "Video" : "Audio")}")
             .AppendLine($"Video codec: {a.VideoCodec ?? ""}")
             .AppendLine($"Video duration: {a.VideoDuration?.ToString("c") ?? ""}")
             .AppendLine($"A/V start offset ms: {N(a.AvOffsetSeconds.HasValue ? a.AvOffsetSeconds.Value * 1000.0 : null)}")
             .AppendLine($"Verified audio-duration delta ms: {N(item.ProcessingResult?.AudioDurationDeltaMilliseconds)}")
             .AppendLine($"Verified A/V-offset delta ms: {N(item.ProcessingResult?.AvOffsetDeltaMilliseconds)}")
             .AppendLine($"Format / codec: {a.ContainerFormat} / {a.Codec}")
             .AppendLine($"Sample rate: {a.SampleRate} Hz")
             .AppendLine($"Bit depth: {(a.BitDepth?.ToString() ?? "N/A")}")
             .AppendLine($"Channels: {a.Channels}")
             .AppendLine($"Duration: {a.Duration:c}")
             .AppendLine($"Integrated LUFS: {N(a.IntegratedLufs)}")
             .AppendLine($"True peak dBTP: {N(a.TruePeakDbtp)}")
             .AppendLine($"Clipping: {(a.ClippingDetected?"Detected":a.ClippingSuspected?"Suspected":"None detected")}")
             .AppendLine($"DC offset: {a.DcOffset:0.000000}")
             .AppendLine($"Silence (head / tail / internal): {a.LeadingSilenceSeconds:0.###} / {a.TrailingSilenceSeconds:0.###} / {a.LongestInternalSilenceSeconds:0.###} s")
             .AppendLine($"Channel warning: {a.SilentChannelDetected || a.ChannelImbalanceDetected}")
             .AppendLine($"Stereo correlation: {N(a.StereoCorrelation)}")
             .AppendLine($"Final result: {item.ResultStatus}")
             .AppendLine($"Processing actions: {ActionsForCheckedResult(item)}")
             .AppendLine(new string('-', 72));
        }
        return b.ToString();
    }
    private static string BuildCsv(IEnumerable<AudioFileItem> items, DeliveryProfile profile)
    {
        var b = new StringBuilder();
        // This column order must match the values array below one to one, so adding a column means
        // adding it in both places. "Phase correlation" carries the same StereoCorrelation value
        // that the text report labels stereo correlation.
        b.AppendLine("Source filename,Measurement basis,Output filename,Delivery profile,Analysis date,Media mode,Video codec,Video duration,A/V start offset ms,Verified audio-duration delta ms,Verified A/V-offset delta ms,Format,Codec,Sample rate,Bit depth,Channels,Duration,Integrated LUFS,True peak dBTP,Clipping,DC offset,Head silence,Tail silence,Internal silence,Channel warning,Phase correlation,Final result,Processing actions");
        foreach (var item in items)
        {
            var a = item.CurrentAnalysis ?? item.Analysis!;
            // Unlike the text report, a missing bit depth becomes an empty cell rather than N/A,
            // and clipping reads "None" instead of "None detected".
            var values = new[] {
                Path.GetFileName(item.SourcePath), item.ComplianceUsesProcessedOutput ? "Processed output" : "Source",
                item.ComplianceUsesProcessedOutput && item.OutputPath != null ? Path.GetFileName(item.OutputPath) : "", profile.Name,
                DateTimeOffset.Now.ToString("O"), a.HasVideoStream ? "Video" : "Audio", a.VideoCodec ?? "", a.VideoDuration?.ToString("c") ?? "",
                N(a.AvOffsetSeconds.HasValue ? a.AvOffsetSeconds.Value * 1000.0 : null),
                N(item.ProcessingResult?.AudioDurationDeltaMilliseconds), N(item.ProcessingResult?.AvOffsetDeltaMilliseconds),
                a.ContainerFormat, a.Codec, a.SampleRate.ToString(),
                a.BitDepth?.ToString() ?? "", a.Channels.ToString(), a.Duration.ToString("c"), N(a.IntegratedLufs), N(a.TruePeakDbtp),
                a.ClippingDetected?"Detected":a.ClippingSuspected?"Suspected":"None", a.DcOffset.ToString("0.000000",System.Globalization.CultureInfo.InvariantCulture),
                N(a.LeadingSilenceSeconds), N(a.TrailingSilenceSeconds), N(a.LongestInternalSilenceSeconds), (a.SilentChannelDetected || a.ChannelImbalanceDetected).ToString(), N(a.StereoCorrelation),
                item.ResultStatus.ToString(), ActionsForCheckedResult(item)
            };
            // Every field is quoted through Csv, including empty ones, so commas in filenames or
            // in action text do not split columns.
            b.AppendLine(string.Join(',', values.Select(Csv)));
        }
        return b.ToString();
    }
    /// <summary>
    /// Wraps the value in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value)=>"\""+value.Replace("\"","\"\"")+"\"";
    /// <summary>
    /// Returns an empty string when the source was measured or when there is no ProcessingResult.
    /// Otherwise each action is rendered as "Key: Before -&gt; After" and the actions are joined
    /// with "; ".
    /// </summary>
    private static string ActionsForCheckedResult(AudioFileItem item)
    {
        if (!item.ComplianceUsesProcessedOutput)
            return string.Empty;
        const string separator = "; ";
        return string.Join(separator, item.ProcessingResult?.Actions.Select(x => $"{x.Key}: {x.Before} -> {x.After}") ?? Array.Empty<string>());
    }
    /// <summary>
    /// Gives up to three decimals with trailing zeros dropped, in the invariant culture: 1.23456
    /// becomes 1.235, -23.04 stays -23.04, and null becomes an empty string.
    /// </summary>
    private static string N(double? value)=>value.HasValue?value.Value.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture):"";
    /// <summary>
    /// Uses the same format for non-nullable values such as the silence lengths in the CSV.
    /// </summary>
    private static string N(double value)=>value.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
}
