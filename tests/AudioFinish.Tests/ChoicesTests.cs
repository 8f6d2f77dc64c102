/*
 * Checks that choices made through the main view model take effect at once and are written to the
 * settings file. Profile and channel choices re-judge finished items, processing options shape the
 * next batch, and the language switches every shown text. Settings are normalized on save, and the
 * welcome panel stays dismissed. Saving runs in the background, so tests poll the settings file
 * for the expected JSON fragment instead of reading it right after the change.
 */
using System.Collections.Specialized;
using System.Text.Json;
using AudioFinish.Models;
using AudioFinish.Services;

namespace AudioFinish.Tests;

/// <summary>Profile, channel, processing, language, settings and welcome choices.</summary>
public sealed class ChoicesTests
{
    /// <summary>
    /// Returns an app with one finished 2-second tone behind 1 s of silence; analysis on import is
    /// off unless other settings JSON is passed.
    /// </summary>
    private static async Task<TestApp> FinishedToneAsync(string? settingsJson = null)
    {
        var app = await TestApp.StartAsync(settingsJson ?? """{ "AutoAnalyzeOnImport": false }""");
        await app.ViewModel.AddPathsAsync([app.Tone("voice.wav", 2, leadingSilenceMs: 1000)]);
        await app.RunAsync(app.ViewModel.AutoFinishCommand);
        return app;
    }

    /// <summary>
    /// Polls until the settings file exists and contains the given text.
    /// </summary>
    private static Task WaitForSavedAsync(TestApp app, string text) =>
        TestApp.WaitUntilAsync(() => File.Exists(app.SettingsFile) && File.ReadAllText(app.SettingsFile).Contains(text), 10);

    [Fact]
    public async Task ChooseProfileAndChannels_SavesTheChoiceAndJudgesCheckedItemsAgain()
    {
        using var app = await FinishedToneAsync();
        var vm = app.ViewModel;
        var item = vm.Items[0];
        var analysis = item.CurrentAnalysis;
        Assert.Equal(ComplianceStatus.Pass, item.ResultStatus);

        // Choosing another profile re-judges the finished item without measuring again, as the
        // unchanged analysis object shows, and the loudness rule now fails.
        vm.SelectedProfileOption = vm.ProfileOptions.Single(x => x.Profile.Id == "broadcast-24");

        Assert.Equal((QueueStatus.CompletedNonCompliant, ComplianceStatus.Fail), (item.Status, item.ResultStatus));
        Assert.Same(analysis, item.CurrentAnalysis);
        Assert.Contains(vm.RuleRows, x => x.Rule == "Integrated loudness" && x.StatusValue == ComplianceStatus.Fail);
        await WaitForSavedAsync(app, "\"DefaultProfileId\": \"broadcast-24\"");

        vm.SelectedProfileOption = vm.ProfileOptions.Single(x => x.Profile.Id == "podcast-16");
        // Choosing Mono makes the channel rule fail for the output that was made before the
        // change.
        vm.ChannelMode = ChannelMode.Mono;
        Assert.Contains(item.Compliance!.Rules, x => x.RuleKey == "Rule_Channels" && x.Status == ComplianceStatus.Fail);
        await WaitForSavedAsync(app, "\"ChannelMode\": \"Mono\"");
    }

    [Fact]
    public async Task ProcessingOptions_AreSavedAndUsedByTheNextBatch()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        vm.SilenceMode = SilenceMode.TrimHeadTail;
        vm.NoiseReduction = NoiseReductionLevel.Light;
        vm.Compression = CompressionLevel.Medium;
        vm.ChannelMode = ChannelMode.Mono;
        vm.CorrectDcOffset = false;
        await WaitForSavedAsync(app, "\"Compression\": \"Medium\"");
        // A fresh SettingsService reading the same file proves the choices reached disk, not just
        // memory.
        var saved = new SettingsService(app.Log, app.SettingsFile);
        await saved.LoadAsync();
        var p = saved.Current.Processing;
        Assert.Equal((SilenceMode.TrimHeadTail, NoiseReductionLevel.Light, CompressionLevel.Medium, ChannelMode.Mono, false),
            (p.SilenceMode, p.NoiseReduction, p.Compression, p.ChannelMode, p.CorrectDcOffset));

        await vm.AddPathsAsync([app.Tone("voice.wav", 2, leadingSilenceMs: 1000)]);
        await app.RunAsync(vm.AutoFinishCommand);

        var result = vm.Items[0].ProcessingResult!;
        Assert.Equal(1, result.After.Channels);
        // Head-and-tail trimming cuts the 1 s of leading silence down to about half a second.
        Assert.InRange(result.After.LeadingSilenceSeconds, 0.4, 0.6);
        // Intersect keeps the order of the actions list, so this also checks that silence, noise
        // reduction and compression ran in that order.
        Assert.Equal(["Silence", "NoiseReduction", "Compression"], result.Actions.Select(x => x.Key).Intersect(["Silence", "NoiseReduction", "Compression"]));
    }

    [Fact]
    public async Task Language_ChosenInTheBoxShowsRuleErrorAndStatusTextsInJapaneseAndSavesIt()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        var broken = Path.Combine(app.Folder, "broken.wav");
        File.WriteAllText(broken, "not audio");
        await vm.AddPathsAsync([app.Tone("voice.wav", 2), broken]);
        await app.RunAsync(vm.AutoFinishCommand);

        // As the window's language box does: a reset of its list hands the binding a null.
        vm.LanguageOptions.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) vm.LanguageCode = null!; };
        // After the switch below, the reset handler sets LanguageCode to null; the assertions
        // expect ja-JP to survive it.
        var announced = new List<string?>();
        vm.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        vm.LanguageCode = "ja-JP";

        Assert.Equal(("ja-JP", "ja-JP"), (vm.LanguageCode, app.Localization.CurrentLanguage));
        // Every listed property must have been announced, so option lists bound to them refresh
        // their texts.
        Assert.Subset(announced.ToHashSet(), new HashSet<string?> { "LanguageCode", "NoiseReduction", "Compression", "SilenceMode", "ChannelMode" });
        Assert.Equal("オフ", vm.NoiseOptions[0].DisplayName);
        Assert.Equal("地上波放送 -24 LUFS", vm.ProfileOptions[2].DisplayName);
        Assert.Contains(vm.RuleRows, x => x.Rule == "統合ラウドネス" && x.Status == "合格");
        // The broken file's error is kept as a key, so it too is shown in the new language.
        Assert.Equal("ファイルを解析できませんでした。", vm.Items[1].ErrorMessage);
        Assert.Equal("自動仕上げが完了しました。", vm.StatusMessage);
        await WaitForSavedAsync(app, "\"Language\": \"ja-JP\"");
    }

    [Fact]
    public async Task Settings_AreNormalizedAndSavedAndAMatchProfileFileIsMigrated()
    {
        // The older ChannelMode value MatchProfile is read as Stereo, and the file is rewritten at
        // start.
        using var app = await TestApp.StartAsync("""{ "Processing": { "ChannelMode": "MatchProfile" } }""");
        Assert.Equal(ChannelMode.Stereo, app.Settings.Current.Processing.ChannelMode);
        Assert.Contains("\"ChannelMode\": \"Stereo\"", File.ReadAllText(app.SettingsFile));

        var settings = app.ViewModel.AppSettings;
        // The 100 kbps bitrate and the blank name pattern are expected to be replaced by defaults
        // on save, while the Custom folder mode is kept.
        settings.Processing.Mp3BitrateKbps = 100;
        settings.Processing.FileNamePattern = " ";
        settings.Processing.OutputFolderMode = OutputFolderMode.Custom;
        settings.Processing.CustomOutputFolder = app.Folder;
        settings.LogLevel = "Error";
        await app.ViewModel.SaveSettingsAsync();

        // Saving also applies the log level to the running logger.
        Assert.Equal("Error", app.Log.MinimumLevel);
        var saved = JsonDocument.Parse(File.ReadAllText(app.SettingsFile)).RootElement.GetProperty("Processing");
        Assert.Equal(ProcessingSettings.DefaultMp3BitrateKbps, saved.GetProperty("Mp3BitrateKbps").GetInt32());
        Assert.Equal(ProcessingSettings.DefaultFileNamePattern, saved.GetProperty("FileNamePattern").GetString());
        Assert.Equal("Custom", saved.GetProperty("OutputFolderMode").GetString());
    }

    [Fact]
    public async Task DismissWelcome_HidesItAndRemembersIt()
    {
        // No settings JSON is passed, so the welcome panel has not been shown yet.
        using var app = await TestApp.StartAsync();
        Assert.True(app.ViewModel.WelcomeVisible);

        app.ViewModel.DismissWelcomeCommand.Execute(null);

        Assert.False(app.ViewModel.WelcomeVisible);
        await WaitForSavedAsync(app, "\"WelcomeShown\": true");
    }
}
