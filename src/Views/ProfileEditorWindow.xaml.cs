/*
 * Edits one delivery profile in a modal dialog. The constructor fills the fields from the profile,
 * and Save_Click validates every field before writing any of them back. ResultProfile is the same
 * instance that was passed in, so a valid save changes the caller's object in place and closes
 * with DialogResult true, while invalid input only shows a warning.
 */
using System.Globalization;
using System.Windows;
using AudioFinish.Models;

namespace AudioFinish.Views;

public partial class ProfileEditorWindow : Window
{
    public DeliveryProfile ResultProfile { get; }

    public ProfileEditorWindow(DeliveryProfile profile)
    {
        InitializeComponent();
        ResultProfile = profile;
        var localization = ((App)Application.Current).Localization;
        FormatBox.ItemsSource = new[]
        {
            new ViewModels.DisplayOption<OutputFormat>(OutputFormat.Wav, localization.Get("Format_Wav")),
            new ViewModels.DisplayOption<OutputFormat>(OutputFormat.Mp3, localization.Get("Format_Mp3"))
        };
        FormatBox.DisplayMemberPath = "DisplayName";
        FormatBox.SelectedValuePath = "Value";
        SampleRateBox.ItemsSource = new[] { 44100, 48000, 96000 };
        BitDepthBox.ItemsSource = new[] { 16, 24 };
        NameBox.Text = profile.Name;
        FormatBox.SelectedValue = profile.PreferredFormat;
        SampleRateBox.Text = profile.SampleRate.ToString(CultureInfo.InvariantCulture);
        // Saving stores a null bit depth for MP3, so the box falls back to 24 here.
        BitDepthBox.SelectedItem = profile.BitDepth ?? 24;
        // F shows at most three decimals without trailing zeros, e.g. -23.0 appears as "-23" and
        // -1.25 as "-1.25".
        LufsBox.Text = F(profile.TargetLufs);
        ToleranceBox.Text = F(profile.LoudnessTolerance);
        PeakBox.Text = F(profile.MaxTruePeakDbtp);
        HeadBox.Text = F(profile.MaximumLeadingSilenceSeconds);
        TailBox.Text = F(profile.MaximumTrailingSilenceSeconds);
        EnforceSilenceBox.IsChecked = profile.EnforceSilenceLimits;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every check runs before any assignment, so one bad field leaves the profile untouched.
        // IsFinite is needed because TryParse accepts NaN and infinity symbols, and NaN would pass
        // the range tests because every comparison with it is false.
        if (string.IsNullOrWhiteSpace(NameBox.Text) ||
            FormatBox.SelectedValue is not OutputFormat format ||
            !TryInt(SampleRateBox.Text, out var rate) || rate is < 8000 or > 384000 ||
            BitDepthBox.SelectedItem is not int bits ||
            !Try(LufsBox.Text, out var lufs) || !double.IsFinite(lufs) || lufs is < -70 or > -5 ||
            !Try(ToleranceBox.Text, out var tolerance) || !double.IsFinite(tolerance) || tolerance is < 0 or > 20 ||
            !Try(PeakBox.Text, out var peak) || !double.IsFinite(peak) || peak is < -9 or > 0 ||
            !Try(HeadBox.Text, out var head) || !double.IsFinite(head) || head < 0 ||
            !Try(TailBox.Text, out var tail) || !double.IsFinite(tail) || tail < 0)
        {
            var localization = ((App)Application.Current).Localization;
            MessageBox.Show(localization.Get("InvalidProfile"), localization.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ResultProfile.Name = NameBox.Text.Trim();
        // Any saved edit makes the profile non-built-in with no localization key, even when a
        // built-in profile was opened.
        ResultProfile.IsBuiltIn = false;
        ResultProfile.LocalizationKey = null;
        // Only one allowed format is stored, and any format other than Mp3 is stored as WAV.
        ResultProfile.AllowedFormats = new List<AudioFileFormat> { format == OutputFormat.Mp3 ? AudioFileFormat.Mp3 : AudioFileFormat.Wav };
        ResultProfile.SampleRate = rate;
        ResultProfile.BitDepth = format == OutputFormat.Wav ? bits : null;
        ResultProfile.TargetLufs = lufs;
        ResultProfile.LoudnessTolerance = tolerance;
        ResultProfile.MaxTruePeakDbtp = peak;
        ResultProfile.MaximumLeadingSilenceSeconds = head;
        ResultProfile.MaximumTrailingSilenceSeconds = tail;
        ResultProfile.EnforceSilenceLimits = EnforceSilenceBox.IsChecked == true;
        DialogResult = true;
    }

    private static string F(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);
    /// <summary>
    /// Falls back to the invariant culture, so "1.5" still reads as 1.5 where the decimal separator
    /// is a comma: Float style allows no group separators, so the first parse fails and the second
    /// succeeds.
    /// </summary>
    private static bool Try(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    /// <summary>
    /// Current culture only, and NumberStyles.Integer rejects group separators, so "44,100" fails
    /// validation.
    /// </summary>
    private static bool TryInt(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
}
