/*
 * Covers startup, import, removal and analysis through the main view model. Tests start with no
 * settings or a small settings JSON, add files with AddPathsAsync, and read back the queue items
 * and the rows shown for the selected item. When analysis on import is left on, adding a file
 * analyses it before AddPathsAsync returns. Otherwise the items wait until the analyze command
 * runs.
 */
using AudioFinish.Models;

namespace AudioFinish.Tests;

public sealed class StartImportAnalyzeTests
{
    [Fact]
    public async Task Start_ListsBuiltInsSelectsSavedDefaultAndShowsWelcome()
    {
        using var app = await TestApp.StartAsync();
        var vm = app.ViewModel;
        Assert.Equal(["streaming-14", "podcast-16", "broadcast-24"], vm.ProfileOptions.Select(x => x.Profile.Id));
        // Without a saved default, podcast-16 is chosen.
        Assert.Equal("podcast-16", vm.SelectedProfile!.Id);
        Assert.Equal("Ready. Add audio or video files to begin.", vm.StatusMessage);
        Assert.True(vm.WelcomeVisible);

        using var unknown = await TestApp.StartAsync("""{ "DefaultProfileId": "gone", "WelcomeShown": true }""");
        // A saved default that no longer exists falls back to the first built-in.
        Assert.Equal("streaming-14", unknown.ViewModel.SelectedProfile!.Id);
        Assert.False(unknown.ViewModel.WelcomeVisible);
    }

    [Fact]
    public async Task Import_AddsSupportedFilesOnceAndAFoldersTopLevelFiles()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var first = app.Tone("a.wav", 1);
        var second = app.Tone("b.mp3", 1, codec: "libmp3lame");
        var text = Path.Combine(app.Folder, "notes.txt");
        File.WriteAllText(text, "not media");
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "more")).FullName;
        File.Copy(first, Path.Combine(folder, "c.wav"));
        Directory.CreateDirectory(Path.Combine(folder, "nested"));
        File.Copy(first, Path.Combine(folder, "nested", "d.wav"));

        // The paths include the same file again in upper case, a text file, a folder and a missing
        // path. The duplicate counts once, the text file and the missing path are skipped, and the
        // folder adds only its top-level c.wav.
        await app.ViewModel.AddPathsAsync([first, second, first.ToUpperInvariant(), text, folder, Path.Combine(app.Folder, "missing.wav")]);

        Assert.Equal(["a.wav", "b.mp3", "c.wav"], app.ViewModel.Items.Select(x => x.FileName));
        // The first added item becomes selected, and all items wait because analysis on import is
        // off.
        Assert.Same(app.ViewModel.Items[0], app.ViewModel.SelectedItem);
        Assert.All(app.ViewModel.Items, x => Assert.Equal(QueueStatus.Waiting, x.Status));
    }

    [Fact]
    public async Task Remove_KeepsThePositionOrTakesTheNewLastItem()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        var tone = app.Tone("a.wav", 1);
        await vm.AddPathsAsync([tone, app.Tone("b.wav", 1), app.Tone("c.wav", 1)]);

        // Removing the middle item selects the one that slides into its place. Removing the last
        // item selects the new last one, and removing the only item leaves nothing selected.
        vm.SelectedItem = vm.Items[1];
        vm.RemoveCommand.Execute(null);
        Assert.Equal("c.wav", vm.SelectedItem!.FileName);
        vm.RemoveCommand.Execute(null);
        Assert.Equal("a.wav", vm.SelectedItem!.FileName);
        vm.RemoveCommand.Execute(null);
        Assert.Null(vm.SelectedItem);
        Assert.Empty(vm.Items);
    }

    [Fact]
    public async Task Analyze_MeasuresAToneWithLeadingSilence()
    {
        // Default settings leave analysis on import on, so adding the file analyses it.
        using var app = await TestApp.StartAsync();
        var tone = app.Tone("tone.wav", 9, leadingSilenceMs: 1000);

        await app.ViewModel.AddPathsAsync([tone]);

        var item = Assert.Single(app.ViewModel.Items);
        Assert.Equal(QueueStatus.AnalysisComplete, item.Status);
        var a = item.Analysis!;
        Assert.Equal((48000, 16, 2), (a.SampleRate, a.BitDepth!.Value, a.Channels));
        // Nine seconds of tone after 1 s of silence.
        Assert.InRange(a.Duration.TotalSeconds, 9.95, 10.05);
        Assert.InRange(a.LeadingSilenceSeconds, 0.95, 1.05);
        Assert.InRange(a.IntegratedLufs!.Value, -13, -11);
        Assert.InRange(a.TruePeakDbtp!.Value, -12.5, -11.5);
        Assert.InRange(a.SamplePeakDbfs!.Value, -12.2, -11.8);
        Assert.InRange(a.StereoCorrelation!.Value, 0.99, 1);
        Assert.False(a.ClippingDetected || a.SilentChannelDetected || a.MostlySilent);
        // The shown rows format seconds with up to three decimals and the sample rate in kHz.
        Assert.Contains(app.ViewModel.AnalysisRows, x => x.Label == "Leading silence" && x.Value == $"{a.LeadingSilenceSeconds:0.###} s");
        Assert.Contains(app.ViewModel.AnalysisRows, x => x.Label == "Sample rate" && x.Value == "48 kHz");
    }

    [Fact]
    public async Task Analyze_EndsNoAudioForVideoOnlyAndFailedForABrokenFile()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var video = app.Make("picture.mp4", "-f lavfi -i testsrc=duration=1:size=64x48:rate=10 -c:v libx264");
        var broken = Path.Combine(app.Folder, "broken.wav");
        // The file starts with RIFF but holds no valid WAV data, so its analysis fails.
        File.WriteAllText(broken, "RIFF but not really a wave file");
        await app.ViewModel.AddPathsAsync([video, broken]);

        await app.RunAsync(app.ViewModel.AnalyzeCommand);

        var (noAudio, failed) = (app.ViewModel.Items[0], app.ViewModel.Items[1]);
        // A video with no audio stream ends as NoAudio rather than Failed.
        Assert.Equal((QueueStatus.NoAudio, "ErrorNoAudioStream"), (noAudio.Status, noAudio.ErrorMessageKey));
        Assert.Equal((QueueStatus.Failed, "ErrorAnalysis"), (failed.Status, failed.ErrorMessageKey));
        Assert.Equal("The file could not be analysed.", failed.ErrorMessage);
        // A failed analysis leaves no partial result on the item.
        Assert.Null(failed.Analysis);
    }
}
