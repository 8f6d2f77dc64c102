/*
 * Unit-checks the rules the jobs depend on, mostly by calling services directly without the view
 * model. These cover compliance verdicts, profile validity and loading, output naming, analysis
 * parsing, the processing filter chain, localization fallback and log filtering. GoodWav supplies
 * a measurement that passes a default profile, and each test changes a few fields to push single
 * rules into warning or failure. Private methods of AudioProcessingService are reached by
 * reflection through CallPrivate.
 */
using System.Reflection;
using AudioFinish.Models;
using AudioFinish.Services;

namespace AudioFinish.Tests;

/// <summary>The rules the jobs rest on: verdicts, profiles, names, parsers, filters, texts and logs.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// A 60-second, 48 kHz, 24-bit stereo WAV measuring −16.4 LUFS and −1.5 dBTP, with 0.2 s of
    /// leading silence; a default DeliveryProfile passes it.
    /// </summary>
    private static AudioAnalysisResult GoodWav() => new()
    {
        FilePath = "voice.wav", ContainerFormat = "wav", Codec = "pcm_s24le", SampleRate = 48000, BitDepth = 24, Channels = 2,
        Duration = TimeSpan.FromSeconds(60), IntegratedLufs = -16.4, TruePeakDbtp = -1.5, LeadingSilenceSeconds = 0.2
    };

    /// <summary>
    /// Throws unless exactly one rule with this key is in the result.
    /// </summary>
    private static ComplianceStatus StatusOf(ComplianceResult result, string rule) => result.Rules.Single(x => x.RuleKey == rule).Status;

    [Fact]
    public void Compliance_PassesWarnsAndFailsByRule()
    {
        var compliance = new ComplianceService();
        var profile = new DeliveryProfile { Name = "Test" };
        Assert.Equal(ComplianceStatus.Pass, compliance.Evaluate(GoodWav(), profile).OverallStatus);

        var warn = GoodWav();
        (warn.LongestInternalSilenceSeconds, warn.DcOffset, warn.ChannelImbalanceDetected, warn.ClippingSuspected) = (6, -0.005, true, true);
        var warned = compliance.Evaluate(warn, profile);
        Assert.Equal(ComplianceStatus.Warning, warned.OverallStatus);
        Assert.All(["Rule_InternalSilence", "Rule_DcOffset", "Rule_ChannelBalance", "Rule_Clipping"], x => Assert.Equal(ComplianceStatus.Warning, StatusOf(warned, x)));
        Assert.Equal("Imbalanced", warned.Rules.Single(x => x.RuleKey == "Rule_ChannelBalance").MeasuredValue);

        var fail = GoodWav();
        (fail.IntegratedLufs, fail.TruePeakDbtp, fail.BitDepth, fail.SampleRate, fail.Channels, fail.ClippingDetected) = (-17.1, -0.9, 16, 44100, 1, true);
        var failed = compliance.Evaluate(fail, profile);
        Assert.Equal(ComplianceStatus.Fail, failed.OverallStatus);
        Assert.All(["Rule_IntegratedLoudness", "Rule_TruePeak", "Rule_BitDepth", "Rule_SampleRate", "Rule_Channels", "Rule_Clipping"],
            x => Assert.Equal(ComplianceStatus.Fail, StatusOf(failed, x)));

        // With loudness unmeasured, the loudness rule still appears and carries the NotMeasured
        // message key.
        fail.IntegratedLufs = null;
        Assert.Equal("Message_NotMeasured", compliance.Evaluate(fail, profile).Rules.Single(x => x.RuleKey == "Rule_IntegratedLoudness").MessageKey);
    }

    [Fact]
    public void Compliance_HoldsFormatDurationAndSilenceOnlyWhereTheyApply()
    {
        var compliance = new ComplianceService();
        var mp3Only = new DeliveryProfile { Name = "MP3", AllowedFormats = [AudioFileFormat.Mp3], BitDepth = null };
        Assert.Equal(ComplianceStatus.Fail, StatusOf(compliance.Evaluate(GoodWav(), mp3Only), "Rule_Format"));

        var video = GoodWav();
        (video.ContainerFormat, video.Codec, video.HasVideoStream) = ("mov,mp4,m4a,3gp,3g2,mj2", "aac", true);
        Assert.Equal(AudioFileFormat.Aac, ComplianceService.DetectFormat(video));
        Assert.DoesNotContain(compliance.Evaluate(video, mp3Only).Rules, x => x.RuleKey is "Rule_Format" or "Rule_BitDepth");

        // 60 s is under the 90 s minimum, and 0.2 s of leading silence is over the 0.1 s limit;
        // trailing silence is 0, so that rule passes.
        var limited = new DeliveryProfile { Name = "Limited", MinimumDurationSeconds = 90, EnforceSilenceLimits = true, MaximumLeadingSilenceSeconds = 0.1 };
        var result = compliance.Evaluate(GoodWav(), limited);
        Assert.Equal(ComplianceStatus.Fail, StatusOf(result, "Rule_Duration"));
        Assert.Equal(ComplianceStatus.Fail, StatusOf(result, "Rule_LeadingSilence"));
        Assert.Equal(ComplianceStatus.Pass, StatusOf(result, "Rule_TrailingSilence"));
        // Duration and leading-silence rules appear only when the profile sets them.
        Assert.DoesNotContain(compliance.Evaluate(GoodWav(), new DeliveryProfile { Name = "Open" }).Rules, x => x.RuleKey is "Rule_Duration" or "Rule_LeadingSilence");
    }

    [Fact]
    public void ProfileValidity_FollowsTheDeliveryRanges()
    {
        Assert.True(ProfileService.IsValid(new DeliveryProfile { Name = "Blank" }));
        Assert.True(ProfileService.IsValid(new DeliveryProfile { Name = "MP3", AllowedFormats = [AudioFileFormat.Mp3], BitDepth = null }));
        // From here each profile breaks one range: bit depth, a FLAC-only format list, a minimum
        // duration above the maximum, an Id of only dashes, and a true-peak ceiling above 0 dBTP.
        Assert.False(ProfileService.IsValid(new DeliveryProfile { Name = "32 bit", BitDepth = 32 }));
        Assert.False(ProfileService.IsValid(new DeliveryProfile { Name = "FLAC", AllowedFormats = [AudioFileFormat.Flac] }));
        Assert.False(ProfileService.IsValid(new DeliveryProfile { Name = "Durations", MinimumDurationSeconds = 10, MaximumDurationSeconds = 5 }));
        Assert.False(ProfileService.IsValid(new DeliveryProfile { Name = "Id", Id = "--" }));
        Assert.False(ProfileService.IsValid(new DeliveryProfile { Name = "Peak", MaxTruePeakDbtp = 0.5 }));
    }

    [Fact]
    public async Task ProfileLoad_SkipsMalformedInvalidAndClashingFiles()
    {
        using var app = await TestApp.StartAsync();
        var folder = app.ProfilesFolder;
        await app.Profiles.SaveAsync(new DeliveryProfile { Id = "zeta", Name = "Zeta" });
        await app.Profiles.SaveAsync(new DeliveryProfile { Id = "alpha", Name = "Alpha" });
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ not json");
        File.WriteAllText(Path.Combine(folder, "loud.json"), """{ "Id": "loud", "Name": "Loud", "TargetLufs": 3 }""");
        // A file that is not JSON, one with a +3 LUFS target, and one claiming to be built in are
        // all expected to be skipped.
        File.WriteAllText(Path.Combine(folder, "clash.json"), """{ "Id": "Podcast16", "Name": "Clash", "IsBuiltIn": true }""");

        var profiles = app.Profiles.LoadAll();

        // Built-ins come first in their fixed order, then user profiles alphabetically: alpha
        // comes before zeta although zeta was saved first.
        Assert.Equal(["streaming-14", "podcast-16", "broadcast-24", "alpha", "zeta"], profiles.Select(x => x.Id));
        Assert.All(profiles.Skip(3), x => Assert.False(x.IsBuiltIn));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Profiles.SaveAsync(profiles[0]));
    }

    [Fact]
    public void FileNames_FollowTheFolderModePatternAndNeverReuseAPath()
    {
        var folder = Directory.CreateTempSubdirectory("audiofinish-names-").FullName;
        var source = Path.Combine(folder, "take 1.wav");
        File.WriteAllText(source, "source");
        var names = new FilenameService();
        var profile = new DeliveryProfile { Name = "Radio: A/B" };
        var settings = new ProcessingSettings { FileNamePattern = "{name}-{profile}-{index}" };

        // The colon and slash in the profile name become underscores, and the default folder mode
        // writes into a Finished subfolder beside the source.
        Assert.Equal(Path.Combine(folder, "Finished", "take 1-Radio_ A_B-3.wav"), names.CreateUniqueOutputPath(source, profile, settings, OutputFormat.Wav, 3));
        Assert.Equal("voice001-Radio_ A_B-1.mp3", names.Preview(settings.FileNamePattern, "voice001.wav", profile, OutputFormat.Mp3, 1));

        settings.OutputFolderMode = OutputFolderMode.Custom;
        settings.CustomOutputFolder = Path.Combine(folder, "custom");
        // A video output keeps the source's .mov extension, and building the path creates the
        // custom folder.
        Assert.Equal(Path.Combine(folder, "custom", "take 1-Radio_ A_B-1.mov"), names.CreateUniqueVideoOutputPath(Path.Combine(folder, "take 1.mov"), profile, settings, 1));
        Assert.True(Directory.Exists(settings.CustomOutputFolder));

        (settings.OutputFolderMode, settings.FileNamePattern) = (OutputFolderMode.SameAsSource, "{name}");
        // The source itself already occupies take 1.wav, so the first free name is take 1 (2).wav.
        Assert.Equal(Path.Combine(folder, "take 1 (2).wav"), names.CreateUniqueOutputPath(source, profile, settings, OutputFormat.Wav, 1));
        File.WriteAllText(Path.Combine(folder, "take 1 (2).wav"), "taken");
        Assert.Equal(Path.Combine(folder, "take 1 (3).wav"), names.CreateUniqueOutputPath(source, profile, settings, OutputFormat.Wav, 1));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AnalysisParsers_ReadSilenceSpansInfinitePeaksAndSkipAttachedPictures()
    {
        using var app = await TestApp.StartAsync();
        // One second of tone plus 2 s of padding, then one second of tone plus 0.5 s of padding,
        // joined: a 2 s gap inside, 0.5 s at the end and none at the start.
        var gap = app.Make("gap.wav",
            "-f lavfi -i \"sine=f=500:r=48000:d=1,volume=2,apad=pad_dur=2\" -f lavfi -i \"sine=f=500:r=48000:d=1,volume=2,apad=pad_dur=0.5\" -filter_complex concat=n=2:v=0:a=1");
        var analysis = await app.Analysis.AnalyzeAsync(gap);
        Assert.InRange(analysis.LongestInternalSilenceSeconds, 1.9, 2.1);
        Assert.InRange(analysis.TrailingSilenceSeconds, 0.4, 0.6);
        Assert.InRange(analysis.LeadingSilenceSeconds, 0, 0.05);

        var silent = await app.Analysis.AnalyzeAsync(app.Make("silent.wav", "-f lavfi -i anullsrc=r=48000:cl=mono -t 1"));
        // Silence has an infinite peak, which the analysis reports as no value.
        Assert.Null(silent.TruePeakDbtp);
        Assert.True(silent.MostlySilent);

        var cover = app.Make("cover.png", "-f lavfi -i color=c=red:s=32x32 -frames:v 1");
        // An MP3 with a PNG cover marked as an attached picture; the cover must not count as a
        // video stream.
        var song = app.Make("song.mp3", $"-f lavfi -i sine=d=1 -i \"{cover}\" -map 0 -map 1 -c:a libmp3lame -c:v png -disposition:v attached_pic");
        var withCover = await app.Analysis.AnalyzeAsync(song);
        Assert.False(withCover.HasVideoStream);
        Assert.Equal(AudioFileFormat.Mp3, ComplianceService.DetectFormat(withCover));
    }

    private static T CallPrivate<T>(string name, params object?[] arguments)
    {
        // Unwrapping TargetInvocationException lets Assert.Throws see the method's own exception
        // type.
        try { return (T)typeof(AudioProcessingService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!; }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    [Fact]
    public void ProcessingFilters_RunInOrderAndLoudnormMeasurementsAreChecked()
    {
        var before = GoodWav();
        (before.LeadingSilenceSeconds, before.TrailingSilenceSeconds, before.DcOffset) = (2, 3, 0.01);
        var settings = new ProcessingSettings
        {
            SilenceMode = SilenceMode.TrimHeadTail, KeepTailSilenceMilliseconds = 1000, NoiseReduction = NoiseReductionLevel.Light, Compression = CompressionLevel.Medium
        };
        var actions = new List<ProcessingAction>();
        // With 2 s leading, 3 s trailing and 1000 ms of tail kept, the trim starts at 1.5 s,
        // keeping half a second of head, and ends at 60 − 3 + 1 = 58 s.
        var filters = CallPrivate<List<string>>("BuildPreFilters", before, new DeliveryProfile { SampleRate = 44100 }, settings, 1, actions, true);

        Assert.Equal("atrim=start=1.5:end=58", filters[0]);
        // The DC shift is the measured 0.01 offset negated.
        Assert.Equal("dcshift=shift=-0.01:limitergain=0.98", filters[2]);
        Assert.StartsWith("afftdn=nr=6", filters[3]);
        Assert.StartsWith("acompressor=threshold=0.089", filters[4]);
        // The last filter converts to the profile's 44100 Hz and a mono layout.
        Assert.Equal("aformat=sample_rates=44100:channel_layouts=mono", filters[^1]);
        Assert.Equal(["Silence", "Rule_DcOffset", "NoiseReduction", "Compression"], actions.Select(x => x.Key));
        // Here the true-peak target for processing equals the profile's −9 ceiling.
        Assert.Equal(-9, AudioProcessingService.GetProcessingTruePeakTarget(new DeliveryProfile { MaxTruePeakDbtp = -9 }));

        // A measurement line as the loudnorm filter prints it: a tag, then JSON with numeric
        // values quoted as strings.
        const string measured = """[Parsed_loudnorm_0] { "input_i" : "-30.1", "input_tp" : "-20.0", "input_lra" : "0.0", "input_thresh" : "-40.1", "target_offset" : "0.1" }""";
        Assert.Equal("-30.1", CallPrivate<IReadOnlyDictionary<string, string>>("ParseLoudnormJson", measured)["input_i"]);
        // An −inf input loudness means nothing could be measured; a missing target_offset field or
        // no JSON at all counts as malformed input.
        Assert.Throws<UnmeasurableLoudnessException>(() => CallPrivate<object>("ParseLoudnormJson", measured.Replace("\"-30.1\"", "\"-inf\"")));
        Assert.Throws<InvalidDataException>(() => CallPrivate<object>("ParseLoudnormJson", measured.Replace("\"target_offset\" : \"0.1\"", "\"other\" : \"0\"")));
        Assert.Throws<InvalidDataException>(() => CallPrivate<object>("ParseLoudnormJson", "no measurement"));
    }

    [Fact]
    public void Localization_FallsBackToEnglishAndToTheKey()
    {
        var texts = new LocalizationService();
        texts.SetLanguage("fr-FR");
        // An unsupported language falls back to English.
        Assert.Equal("en-US", texts.CurrentLanguage);
        Assert.Equal("Finished 3 of 10", texts.Format("BatchProgress", 3, 10));
        Assert.Equal("No_Such_Key", texts.Get("No_Such_Key"));
        texts.SetLanguage("ja-jp");
        // The language code is matched without regard to case and stored in its canonical form.
        Assert.Equal(("ja-JP", "10 件中 3 件完了"), (texts.CurrentLanguage, texts.Format("BatchProgress", 3, 10)));
    }

    [Fact]
    public void Log_DropsLinesBelowTheMinimumLevel()
    {
        var log = new LogService { MinimumLevel = "Error" };
        // The unique marker separates this run's lines from any others in the shared logs folder.
        var marker = Guid.NewGuid().ToString("N");
        log.Info("info " + marker);
        log.Error("error " + marker, new InvalidOperationException("boom"));
        log.MinimumLevel = "Debug";
        log.Info("debug-level info " + marker);

        var lines = Directory.GetFiles(AppPaths.LogsFolder).SelectMany(File.ReadAllLines).Where(x => x.Contains(marker)).ToList();
        // Exactly two lines match. The Info line written at level Error was dropped, and the
        // exception text follows a line break, so its lines lack the marker.
        Assert.Equal(2, lines.Count);
        Assert.Contains("[Error] error " + marker, lines[0]);
        Assert.Contains("[Information] debug-level info " + marker, lines[1]);
    }
}
