/*
 * Edits application settings in a dialog whose bindings write straight into the view model's live
 * settings object as the user types. SaveSettingsAsync persists them, and every FFmpeg button and
 * Close saves before acting. The FFmpeg status is checked once the window has loaded and after
 * each FFmpeg action, and the file-name preview is recomputed on every pattern change.
 */
using System.Diagnostics;
using System.Windows;
using AudioFinish.Models;
using AudioFinish.ViewModels;

namespace AudioFinish.Views;

public partial class SettingsWindow : Window
{
    private readonly MainViewModel _viewModel;
    public ApplicationSettings Settings => _viewModel.AppSettings;
    public IReadOnlyList<int> Mp3Bitrates => ProcessingSettings.Mp3Bitrates;
    public IReadOnlyList<DisplayOption<OutputFolderMode>> OutputOptions { get; }
    public IReadOnlyList<DisplayOption<string>> LogLevels { get; }

    public SettingsWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        var localization = ((App)Application.Current).Localization;
        // The option lists are filled before DataContext is set, because these properties raise no
        // change notification and a later assignment would not reach the bindings.
        OutputOptions = new[]
        {
            new DisplayOption<OutputFolderMode>(OutputFolderMode.FinishedSubfolder, localization.Get("Output_FinishedSubfolder")),
            new DisplayOption<OutputFolderMode>(OutputFolderMode.SameAsSource, localization.Get("Output_SameAsSource")),
            new DisplayOption<OutputFolderMode>(OutputFolderMode.Custom, localization.Get("Output_Custom"))
        };
        // The values are fixed level names, and only their labels are localized.
        LogLevels = new[]
        {
            new DisplayOption<string>("Error", localization.Get("Log_Error")),
            new DisplayOption<string>("Information", localization.Get("Log_Information")),
            new DisplayOption<string>("Debug", localization.Get("Log_Debug"))
        };
        InitializeComponent();
        DataContext = this;
        UpdatePreview();
        Loaded += async (_, _) => await CheckFfmpegAsync();
    }

    private void Pattern_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // The handler may fire while the window is still being built, before the named controls
        // exist. Without a selected profile there is nothing to preview.
        if (PreviewText is null || PatternBox is null || _viewModel.SelectedProfile is null) return;
        // The preview uses a sample source name, the selected profile's preferred format and index
        // 1.
        PreviewText.Text = ((App)Application.Current).Filenames.Preview(PatternBox.Text, "voice001.wav", _viewModel.SelectedProfile, _viewModel.SelectedProfile.PreferredFormat, 1);
    }

    private async void CheckFfmpeg_Click(object sender, RoutedEventArgs e)
    {
        // Saves first, so the stored settings match the typed path before the check runs.
        await _viewModel.SaveSettingsAsync();
        await CheckFfmpegAsync();
    }

    private async Task CheckFfmpegAsync()
    {
        var app = (App)Application.Current;
        var available = await app.Ffmpeg.IsAvailableAsync();
        FfmpegStatus.Text = app.Localization.Get(available ? "FfmpegAvailable" : "FfmpegUnavailable");
        FfmpegStatus.Foreground = available ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
    }

    private async void FfmpegSetup_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveSettingsAsync();
        var window = new FfmpegSetupWindow { Owner = this };
        window.ShowDialog();
        // Reloads the box from settings after the setup dialog closes, so it shows whatever path
        // settings now hold.
        FfmpegPathBox.Text = Settings.FfmpegPath ?? string.Empty;
        await CheckFfmpegAsync();
    }

    private async void FfmpegBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = ((App)Application.Current).Localization.Get("ChooseFfmpegFolder"), Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        var app = (App)Application.Current;
        var previous = Settings.FfmpegPath;
        // Setting Text pushes the folder into Settings.FfmpegPath through the binding, and the
        // path is then saved and tested.
        FfmpegPathBox.Text = dialog.FolderName;
        await _viewModel.SaveSettingsAsync();
        if (await app.Ffmpeg.IsAvailableAsync()) { await CheckFfmpegAsync(); return; }
        // If FFmpeg isn't found in the chosen folder, the previous path is restored and saved
        // again, so the unusable folder doesn't stay in settings.
        FfmpegPathBox.Text = previous ?? string.Empty;
        await _viewModel.SaveSettingsAsync();
        FfmpegStatus.Text = app.Localization.Get("FfmpegFolderInvalid");
        FfmpegStatus.Foreground = System.Windows.Media.Brushes.Firebrick;
    }

    private void OutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog() != true) return;
        Settings.Processing.CustomOutputFolder = dialog.FolderName;
        // Choosing a folder also switches the mode to Custom. The controls are set as well, so
        // they show the choice at once. Nothing is saved until another save-triggering action or
        // Close.
        Settings.Processing.OutputFolderMode = OutputFolderMode.Custom;
        OutputFolderBox.Text = dialog.FolderName;
        OutputModeBox.SelectedValue = OutputFolderMode.Custom;
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        // Persists all edits before the dialog closes.
        await _viewModel.SaveSettingsAsync();
        DialogResult = true;
    }
}
