/*
 * Runs the program end to end. The watch-folder test starts the watcher with the view model's
 * handler, drops a tone and a text file, and checks that a single finished file appears and that
 * the processed path is recorded. The setup tests edit PATH so that the winget script under the
 * stubs folder is either found or not. They then hide the machine's FFmpeg by pointing the FFmpeg
 * path at an empty folder before calling InstallAsync. Each TestApp is disposed, which deletes its
 * temp folder.
 */
using AudioFinish.Services;

namespace AudioFinish.Tests;

public sealed class WatchFolderTests
{
    [Fact]
    public async Task WatchFolder_FinishesANewFileOnceIntoTheOutputFolderAndIgnoresOthers()
    {
        using var app = await TestApp.StartAsync();
        var input = Directory.CreateDirectory(Path.Combine(app.Folder, "in")).FullName;
        var output = Path.Combine(app.Folder, "out");
        var watch = app.Settings.Current.WatchFolder;
        (watch.Enabled, watch.InputFolder, watch.OutputFolder, watch.ProfileId) = (true, input, output, "streaming-14");
        using var service = new WatchFolderService(app.Log, Path.Combine(app.Folder, "watch-state.json"));
        // As App.OnStartup starts it.
        service.Start(app.Settings.Current.WatchFolder, app.ViewModel.ProcessWatchedFileAsync);
        var tone = app.Tone("voice.wav", 2);

        File.Copy(tone, Path.Combine(input, "voice.wav"));
        File.WriteAllText(Path.Combine(input, "notes.txt"), "not media");
        await TestApp.WaitUntilAsync(() => Directory.Exists(output) && Directory.GetFiles(output).Length > 0, 90);
        // After the first output appears, the five-second wait gives any second run of voice.wav,
        // or any run on notes.txt, time to write a file before Assert.Single counts them.
        await Task.Delay(5000);

        var finished = Assert.Single(Directory.GetFiles(output));
        Assert.Equal("voice_YouTube _ Spotify -14 LUFS.wav", Path.GetFileName(finished));
        // A new WatchProcessingState reads the state file from disk, so this shows the processed
        // path was written out and not only held in memory.
        Assert.True(new WatchProcessingState(Path.Combine(app.Folder, "watch-state.json")).Contains(Path.Combine(input, "voice.wav")));
    }
}

/// <summary>
/// FFmpeg setup through the winget stand-in. These tests change PATH, so they stay in one class
/// and run one after another.
/// </summary>
public sealed class FfmpegSetupTests
{
    private static readonly string Stubs = FindStubs();

    private static string FindStubs()
    {
        // Walks up from the test binaries' folder to the first ancestor holding stubs/winget, and
        // throws once past the root.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "winget"))) return Path.Combine(folder.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/winget");
    }

    private static async Task<(TestApp App, FfmpegSetupService Setup)> StartHiddenAsync(bool wingetOnPath)
    {
        // Drops any stubs entry left by an earlier call so it never stacks, then prepends it only
        // when asked.
        var path = string.Join(':', (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Where(x => x != Stubs));
        Environment.SetEnvironmentVariable("PATH", wingetOnPath ? Stubs + ":" + path : path);
        var app = await TestApp.StartAsync();
        // A chosen folder that holds no FFmpeg hides the machine's FFmpeg from the program.
        app.Settings.Current.FfmpegPath = Directory.CreateDirectory(Path.Combine(app.Folder, "empty")).FullName;
        Assert.False(await app.Ffmpeg.IsAvailableAsync());
        return (app, new FfmpegSetupService(app.Settings, app.Ffmpeg, app.Log));
    }

    [Fact]
    public async Task Install_LinksFfmpegThroughWingetAndSavesTheFolder()
    {
        var (app, setup) = await StartHiddenAsync(wingetOnPath: true);
        using var _ = app;

        var result = await setup.InstallAsync(null, CancellationToken.None);

        Assert.Equal(FfmpegSetupStatus.Installed, result.Status);
        // LocalApplicationData follows XDG_DATA_HOME, which the module initializer set, so this
        // folder lies under the temp data folder.
        var links = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links");
        Assert.Equal(links, app.Settings.Current.FfmpegPath);
        Assert.True(await app.Ffmpeg.IsAvailableAsync());
        Assert.Contains("WinGet", File.ReadAllText(app.SettingsFile));
    }

    [Fact]
    public async Task Install_AnswersAlreadyAvailableWingetUnavailableAndCancelled()
    {
        // Without the empty-folder step, the machine's FFmpeg is found, so no install is tried.
        using var available = await TestApp.StartAsync();
        Assert.Equal(FfmpegSetupStatus.AlreadyAvailable,
            (await new FfmpegSetupService(available.Settings, available.Ffmpeg, available.Log).InstallAsync(null, CancellationToken.None)).Status);

        var (noWinget, setup) = await StartHiddenAsync(wingetOnPath: false);
        using (noWinget)
            Assert.Equal(FfmpegSetupStatus.WingetUnavailable, (await setup.InstallAsync(null, CancellationToken.None)).Status);

        var (cancelled, cancelledSetup) = await StartHiddenAsync(wingetOnPath: true);
        using (cancelled)
            Assert.Equal(FfmpegSetupStatus.Cancelled, (await cancelledSetup.InstallAsync(null, new CancellationToken(true))).Status);
    }
}
