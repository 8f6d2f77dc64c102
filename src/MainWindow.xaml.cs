/*
 * Forwards file drops, profile editing, settings and preview playback to the view model and to the
 * playback service held by the App. A 250 ms timer polls the playback position and duration to
 * refresh the slider and time label. The timer and playback are stopped when the window closes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AudioFinish.Models;
using AudioFinish.Services;
using AudioFinish.ViewModels;
using AudioFinish.Views;

namespace AudioFinish;

public partial class MainWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _playbackTimer;

    /// <summary>
    /// DataContext is set once in the constructor, so this cast holds for the window's lifetime.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;
    private App Services => (App)System.Windows.Application.Current;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _playbackTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _playbackTimer.Tick += (_, _) => UpdatePlaybackDisplay();
        _playbackTimer.Start();
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops are ignored while busy, which matches the None effect that DragOver shows.
        if (ViewModel.IsBusy || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            await ViewModel.AddPathsAsync(paths);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = !ViewModel.IsBusy && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void ProfileConfigure_Click(object sender, RoutedEventArgs e)
    {
        DeliveryProfile? source = ViewModel.SelectedProfile;
        // Edits always work on a copy. A built-in profile is duplicated under the localized custom
        // name and a user profile keeps its own name. With nothing selected, a blank non-built-in
        // profile is created.
        DeliveryProfile copy = source?.Duplicate(source.IsBuiltIn ? Services.Localization.Get("CustomProfileName") : source.Name)
            ?? new DeliveryProfile { Name = Services.Localization.Get("CustomProfileName"), IsBuiltIn = false };
        // Giving the copy of a user profile the source Id ties the edited result to that profile.
        // Copies of built-ins keep the Id that Duplicate returned.
        if (source?.IsBuiltIn == false)
            copy.Id = source.Id;
        ProfileEditorWindow editor = new(copy) { Owner = this };
        // Saved only when the editor returns true; cancelling discards the copy.
        if (editor.ShowDialog() == true)
            await ViewModel.SaveProfileAsync(editor.ResultProfile);
    }

    private void ProfileDelete_Click(object sender, RoutedEventArgs e) => ViewModel.DeleteSelectedProfile();

    private async void ProfileImport_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "JSON|*.json" };
        if (dialog.ShowDialog(this) != true)
            return;
        // A file that does not hold a valid profile is refused with the editor's message.
        try { await ViewModel.ImportProfileAsync(dialog.FileName); }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            MessageBox.Show(this, Services.Localization.Get("InvalidProfile"), Services.Localization.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ProfileExport_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "JSON|*.json", DefaultExt = ".json", FileName = ViewModel.SelectedProfile?.Name ?? string.Empty };
        if (dialog.ShowDialog(this) == true)
            await ViewModel.ExportSelectedProfileAsync(dialog.FileName);
    }

    /// <summary>
    /// Writes the compliance report of the queue for the selected profile, as CSV or plain text by
    /// the chosen extension.
    /// </summary>
    private async void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedProfile is null)
            return;
        Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "CSV|*.csv|Text|*.txt", DefaultExt = ".csv", FileName = "compliance-report" };
        if (dialog.ShowDialog(this) == true)
            await new ReportService().ExportAsync(ViewModel.Items, ViewModel.SelectedProfile, dialog.FileName);
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsWindow dialog = new(ViewModel) { Owner = this };
        _ = dialog.ShowDialog();
        // Saved whatever the dialog returns, because the settings dialog edits the shared view
        // model directly.
        await ViewModel.SaveSettingsAsync();
    }

    private void PlayOriginal_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedItem is not null)
        {
            Services.Playback.Play(
                ViewModel.SelectedItem,
                processed: false,
                matchLoudness: ViewModel.MatchPreviewLoudness);
        }
    }

    private void PlayProcessed_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedItem is not null)
        {
            Services.Playback.Play(
                ViewModel.SelectedItem,
                processed: true,
                matchLoudness: ViewModel.MatchPreviewLoudness);
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => Services.Playback.Pause();
    private void Stop_Click(object sender, RoutedEventArgs e) => Services.Playback.Stop();

    /// <summary>
    /// Seeks on mouse release rather than on each value change, since the timer also writes Value
    /// every tick.
    /// </summary>
    private void PlaybackSlider_MouseUp(object sender, MouseButtonEventArgs e) =>
        Services.Playback.Seek(TimeSpan.FromSeconds(PlaybackSlider.Value));

    private void UpdatePlaybackDisplay()
    {
        TimeSpan position = Services.Playback.Position;
        TimeSpan duration = Services.Playback.Duration;
        // The maximum is at least 1 so a zero-length duration still gives a valid range; e.g.
        // duration 0 s and position 0.4 s give maximum 1 and value 0.4.
        PlaybackSlider.Maximum = Math.Max(1d, duration.TotalSeconds);
        PlaybackSlider.Value = Math.Min(PlaybackSlider.Maximum, position.TotalSeconds);
        // The mm format drops hours, so a 1:05:00 file shows as 05:00.
        PlaybackTime.Text = $"{position:mm\\:ss} / {duration:mm\\:ss}";
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _playbackTimer.Stop();
        Services.Playback.Stop();
        ViewModel.Dispose();
    }
}
