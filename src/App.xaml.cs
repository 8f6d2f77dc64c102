/*
 * Creates the services by hand in dependency order at startup, then hands them to the main view
 * model and window, and the watch folder starts with the saved settings. The converter setup prompt
 * is offered once, after the window first renders. On exit, playback, the watch folder and the view
 * model are disposed and settings saved, and any failure is ignored so shutdown still completes.
 */
using System.IO;
using System.Windows;
using AudioFinish.Services;
using AudioFinish.ViewModels;

namespace AudioFinish;

public partial class App : System.Windows.Application
{
    private MainViewModel? _mainViewModel;
    private WatchFolderService? _watchFolder;

    /// <summary>
    /// Each service is assigned once in OnStartup. Before then the property is unset despite the
    /// null! initializer, which is why OnExit guards each one with ?.
    /// </summary>
    public LogService Log { get; private set; } = null!;
    public SettingsService Settings { get; private set; } = null!;
    public LocalizationService Localization { get; private set; } = null!;
    public FilenameService Filenames { get; private set; } = null!;
    public FfmpegService Ffmpeg { get; private set; } = null!;
    public FfmpegSetupService FfmpegSetup { get; private set; } = null!;
    public PlaybackService Playback { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.EnsureCreated();
        CleanupOldTemporaryFiles();

        Log = new LogService();
        Settings = new SettingsService(Log);
        // Awaited before anything reads Settings.Current, because the log level, language and
        // converter services all take their values from it.
        await Settings.LoadAsync();
        Log.MinimumLevel = Settings.Current.LogLevel;
        Localization = new LocalizationService();
        Localization.SetLanguage(Settings.Current.Language);
        Filenames = new FilenameService();
        Ffmpeg = new FfmpegService(Settings, Log);
        FfmpegSetup = new FfmpegSetupService(Settings, Ffmpeg, Log);
        PcmAnalysisService pcm = new(Ffmpeg);
        AudioAnalysisService audio = new(Ffmpeg, pcm, Log);
        ComplianceService compliance = new();
        AudioProcessingService processor = new(Ffmpeg, Filenames, audio, compliance, Log);
        ProfileService profiles = new(Log);
        Playback = new PlaybackService();
        _mainViewModel = new MainViewModel(Settings, Localization, profiles, audio, compliance, processor, Filenames, Log);
        await _mainViewModel.InitializeAsync();
        _watchFolder = new WatchFolderService(Log);
        _watchFolder.Start(Settings.Current.WatchFolder, _mainViewModel.ProcessWatchedFileAsync);

        // Attached only after initialization, so a failure earlier in startup is not reported
        // through this handler.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        MainWindow window = new(_mainViewModel);
        MainWindow = window;
        // Deferred until the first render so the setup dialog has a visible main window as its
        // owner.
        window.ContentRendered += ShowFfmpegSetupOnFirstRunAsync;
        window.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Log.Info("Application started");
    }

    private async void ShowFfmpegSetupOnFirstRunAsync(object? sender, EventArgs e)
    {
        if (sender is not MainWindow window)
        {
            return;
        }

        // Unsubscribed at once so the prompt logic runs at most once per window.
        window.ContentRendered -= ShowFfmpegSetupOnFirstRunAsync;
        if (Settings.Current.FfmpegSetupPromptShown)
        {
            return;
        }

        // The flag is saved before the availability check. The prompt is therefore never offered
        // again, even when the converter is missing or the dialog is skipped.
        Settings.Current.FfmpegSetupPromptShown = true;
        await Settings.SaveAsync();
        // No dialog if the converter already works, or if the window was closed or hidden during
        // the awaits.
        if (await Ffmpeg.IsAvailableAsync() || !window.IsLoaded || !window.IsVisible)
        {
            return;
        }

        Views.FfmpegSetupWindow setup = new() { Owner = window };
        setup.ShowDialog();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            Playback?.Dispose();
            _watchFolder?.Dispose();
            _mainViewModel?.Dispose();
            // Blocks on the async save because OnExit cannot await.
            Settings?.SaveAsync().GetAwaiter().GetResult();
            Log?.Info("Application shutdown");
        }
        catch
        {
            // Shutdown must not stay blocked by final logging or settings errors.
        }
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled UI exception", e.Exception);
        _ = System.Windows.MessageBox.Show(Localization.Get("ErrorUnexpected"), Localization.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }

    private static void CleanupOldTemporaryFiles()
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(AppPaths.TempFolder))
            {
                // Removes files not written for over a day; e.g. one last written 30 hours ago
                // goes, while one written 20 hours ago stays.
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                        File.Delete(file);
                }
                catch
                {
                    // A stale file held by another process is skipped; the others are still removed.
                }
            }
        }
        catch
        {
            // Startup continues even if the temporary folder cannot be read.
        }
    }
}
