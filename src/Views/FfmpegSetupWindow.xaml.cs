/*
 * Installs the audio converter through the setup service or points the settings at an existing
 * folder. Installing needs the consent box and runs with a cancellation source and progress
 * reporting; each result status is mapped to a localized message. While busy, Later acts as
 * Cancel, and closing the window cancels the install instead of closing. The dialog result reports
 * whether setup succeeded.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using AudioFinish.Services;

namespace AudioFinish.Views;

public partial class FfmpegSetupWindow : Window
{
    private readonly App _app;
    /// <summary>
    /// Exists only while an install runs; Later and Window_Closing cancel through it.
    /// </summary>
    private CancellationTokenSource? _setupCancellation;
    private bool _isBusy;
    /// <summary>
    /// Once true, Install stays disabled and Later closes the dialog with a true result.
    /// </summary>
    private bool _setupSucceeded;

    public FfmpegSetupWindow()
    {
        _app = (App)System.Windows.Application.Current;
        InitializeComponent();
    }

    private void Consent_Changed(object sender, RoutedEventArgs e) => UpdateButtonStates();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (ConsentBox.IsChecked != true || _isBusy)
            return;

        SetBusy(true);
        SetupStatus.Text = _app.Localization.Get("FfmpegInstalling");
        SetupStatus.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
        _setupCancellation = new CancellationTokenSource();
        // Reported values are multiplied by 100 for the bar; e.g. 0.42 shows as 42. The bar stays
        // indeterminate only until the first report.
        Progress<double> progress = new(value =>
        {
            SetupProgress.IsIndeterminate = false;
            SetupProgress.Value = value * 100;
        });
        FfmpegSetupResult result = await _app.FfmpegSetup.InstallAsync(progress, _setupCancellation.Token);
        _setupCancellation.Dispose();
        // Cleared so a later Cancel or close finds no source once the install has ended.
        _setupCancellation = null;
        SetBusy(false);

        switch (result.Status)
        {
            case FfmpegSetupStatus.Installed:
            // A converter that already works counts as success, just like a fresh install.
            case FfmpegSetupStatus.AlreadyAvailable:
                MarkSuccess();
                break;
            case FfmpegSetupStatus.WingetUnavailable:
                ShowFailure("FfmpegWingetUnavailable");
                break;
            case FfmpegSetupStatus.Cancelled:
                ShowFailure("FfmpegSetupCancelled");
                break;
            // Any other status falls back to the general failure message.
            default:
                ShowFailure("FfmpegSetupFailed");
                break;
        }
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        OpenFolderDialog dialog = new() { Multiselect = false, Title = _app.Localization.Get("ChooseFfmpegFolder") };
        if (dialog.ShowDialog() != true)
            return;

        // Kept so the old path can be restored if the chosen folder fails the availability check.
        string previous = _app.Settings.Current.FfmpegPath;
        _app.Settings.Current.FfmpegPath = dialog.FolderName;
        await _app.Settings.SaveAsync();
        if (await _app.Ffmpeg.IsAvailableAsync())
        {
            MarkSuccess();
            return;
        }

        // On failure the old path is restored and saved again, so the stored setting ends up as it
        // was.
        _app.Settings.Current.FfmpegPath = previous;
        await _app.Settings.SaveAsync();
        ShowFailure("FfmpegFolderInvalid");
    }

    private void MarkSuccess()
    {
        _setupSucceeded = true;
        // Forced to full and made visible, since SetBusy(false) has just collapsed the bar.
        SetupProgress.Value = 100;
        SetupProgress.Visibility = Visibility.Visible;
        SetupStatus.Text = _app.Localization.Get("FfmpegSetupComplete");
        SetupStatus.Foreground = System.Windows.Media.Brushes.SeaGreen;
        ConsentBox.IsEnabled = false;
        ChooseFolderButton.IsEnabled = false;
        // Install is hidden and Later becomes Close, leaving closing as the only step left.
        InstallButton.Visibility = Visibility.Collapsed;
        LaterButton.Content = _app.Localization.Get("Close");
    }

    private void ShowFailure(string key)
    {
        SetupStatus.Text = _app.Localization.Get(key);
        SetupStatus.Foreground = System.Windows.Media.Brushes.Firebrick;
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        SetupProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SetupProgress.IsIndeterminate = busy;
        ConsentBox.IsEnabled = !busy;
        ChooseFolderButton.IsEnabled = !busy;
        // Stays enabled while busy because it serves as the cancel button.
        LaterButton.IsEnabled = true;
        LaterButton.Content = _app.Localization.Get(busy ? "Cancel" : "Later");
        UpdateButtonStates();
    }

    private void UpdateButtonStates() =>
        InstallButton.IsEnabled = !_isBusy && !_setupSucceeded && ConsentBox.IsChecked == true;

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            _setupCancellation?.Cancel();
            return;
        }

        // Closes the dialog; the result is true only after a successful install or a valid folder
        // choice.
        DialogResult = _setupSucceeded;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_isBusy)
            return;

        _setupCancellation?.Cancel();
        // Closing is refused while busy. The cancelled install then returns and clears the busy
        // state, after which the window can close.
        e.Cancel = true;
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link with the system's default handler through shell execution.
        _ = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
