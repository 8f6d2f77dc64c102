/*
 * Test helpers: a temp folder a test, media made there with ffmpeg, and the services joined as
 * App.OnStartup joins them, with settings and profiles kept in that folder.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AudioFinish.Models;
using AudioFinish.Services;
using AudioFinish.ViewModels;

namespace AudioFinish.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points local application data (AppPaths, logs, winget's links) at a temp folder before any
    /// test touches it, so no run writes into the user's own folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("audiofinish-data-").FullName);
}

internal sealed class TestApp : IDisposable
{
    private readonly UiThread _uiThread = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("audiofinish-").FullName;
    public LogService Log { get; } = new();
    public SettingsService Settings { get; }
    public LocalizationService Localization { get; } = new();
    public FilenameService Filenames { get; } = new();
    public FfmpegService Ffmpeg { get; }
    public AudioAnalysisService Analysis { get; }
    public ProfileService Profiles { get; }
    public MainViewModel ViewModel { get; }
    public string SettingsFile => Path.Combine(Folder, "settings.json");
    public string ProfilesFolder => Path.Combine(Folder, "Profiles");

    private TestApp(string? settingsJson)
    {
        if (settingsJson is not null) File.WriteAllText(SettingsFile, settingsJson);
        Settings = new SettingsService(Log, SettingsFile);
        Ffmpeg = new FfmpegService(Settings, Log);
        Analysis = new AudioAnalysisService(Ffmpeg, new PcmAnalysisService(Ffmpeg), Log);
        var compliance = new ComplianceService();
        Profiles = new ProfileService(Log, ProfilesFolder);
        ViewModel = new MainViewModel(Settings, Localization, Profiles, Analysis, compliance,
            new AudioProcessingService(Ffmpeg, Filenames, Analysis, compliance, Log), Filenames, Log);
    }

    /// <summary>Loads settings, sets the language and initializes the view model as App does.</summary>
    public static async Task<TestApp> StartAsync(string? settingsJson = null)
    {
        var app = new TestApp(settingsJson);
        await app.Settings.LoadAsync();
        app.Log.MinimumLevel = app.Settings.Current.LogLevel;
        app.Localization.SetLanguage(app.Settings.Current.Language);
        await app.ViewModel.InitializeAsync();
        return app;
    }

    /// <summary>Writes a file with ffmpeg from the given input and output arguments.</summary>
    public string Make(string name, string arguments)
    {
        var path = Path.Combine(Folder, name);
        var info = new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -y {arguments} \"{path}\"") { RedirectStandardError = true };
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>A stereo 1 kHz tone at amplitude 0.25 (sine makes 1/8, doubled) after the given silence.</summary>
    public string Tone(string name, double seconds = 3, int leadingSilenceMs = 0, string codec = "pcm_s16le") =>
        Make(name, $"-f lavfi -i \"sine=frequency=1000:sample_rate=48000:duration={seconds},volume=2,pan=stereo|c0=c0|c1=c0,adelay={leadingSilenceMs}|{leadingSilenceMs}\" -c:a {codec}");

    /// <summary>
    /// Runs a command on a UI-like thread, as the window would, and waits until the operation ends.
    /// </summary>
    public async Task RunAsync(System.Windows.Input.ICommand command, object? parameter = null)
    {
        var started = new TaskCompletionSource();
        _uiThread.Post(_ => { command.Execute(parameter); started.SetResult(); }, null);
        await started.Task;
        await WaitUntilAsync(() => !ViewModel.IsBusy);
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 60)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > seconds * 1000) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        ViewModel.Dispose();
        try { Directory.Delete(Folder, true); } catch { }
    }
}

/// <summary>
/// One thread that runs posted work in order, like WPF's dispatcher, so progress reports and
/// continuations reach the view model in the order the window would see them.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

    public UiThread() => new Thread(() =>
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
    }) { IsBackground = true }.Start();

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
    public override SynchronizationContext CreateCopy() => this;
}
