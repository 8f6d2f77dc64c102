/*
 * Coordinates the main window. It imports media paths into a queue of AudioFileItem entries, runs
 * analysis and the auto-finish batch through the analysis, processing and compliance services, and
 * copies deliverables to a chosen location. Long-running work goes through RunOperationAsync,
 * which owns the single busy flag and cancellation source that every command's enabled state
 * reads. Profile, language and processing choices live in the shared settings object and are saved
 * as they change. A profile or channel change re-evaluates items that were already checked,
 * without analyzing them again. Status and error text are kept as localization keys so a language
 * switch can re-render them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using AudioFinish.Models;
using AudioFinish.Services;

namespace AudioFinish.ViewModels;

public sealed class MainViewModel : ViewModelBase, IDisposable
{
    private readonly SettingsService _settings;
    private readonly ProfileService _profiles;
    private readonly AudioAnalysisService _analysis;
    private readonly ComplianceService _compliance;
    private readonly AudioProcessingService _processing;
    private readonly FilenameService _filenames;
    private readonly LogService _log;
    /// <summary>
    /// Non-null only while RunOperationAsync is running; CancelCommand and Dispose cancel through
    /// it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// The key and arguments of the last status message are kept so RebuildLocalizedOptions can
    /// format the same message again in a new language.
    /// </summary>
    private string _statusMessageKey = "ReadyMessage";
    private object[] _statusMessageArguments = Array.Empty<object>();
    private AudioFileItem? _selectedItem;
    private ProfileOption? _selectedProfileOption;
    private bool _isBusy;
    private bool _welcomeVisible;
    private string _languageCode = "en-US";

    public LocalizationService Localization { get; }
    public ObservableCollection<AudioFileItem> Items { get; } = new();
    public ObservableCollection<ProfileOption> ProfileOptions { get; } = new();
    public ObservableCollection<LanguageOption> LanguageOptions { get; } = new();
    public ObservableCollection<DisplayOption<NoiseReductionLevel>> NoiseOptions { get; } = new();
    public ObservableCollection<DisplayOption<CompressionLevel>> CompressionOptions { get; } = new();
    public ObservableCollection<DisplayOption<SilenceMode>> SilenceOptions { get; } = new();
    public ObservableCollection<DisplayOption<ChannelMode>> ChannelOptions { get; } = new();
    public ObservableCollection<DetailRow> AnalysisRows { get; } = new();
    public ObservableCollection<RuleRow> RuleRows { get; } = new();
    public ObservableCollection<ActionRow> ActionRows { get; } = new();

    public AudioFileItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Only a real change of selection rebuilds the detail rows and re-checks
            // RemoveCommand, whose enabled state depends on SelectedItem.
            if (Set(ref _selectedItem, value))
            {
                RefreshDetails();
                RaiseCommandStates();
            }
        }
    }

    public ProfileOption? SelectedProfileOption
    {
        get => _selectedProfileOption;
        set
        {
            // A null selection, such as while ReloadProfiles clears the list, skips saving and
            // re-evaluation. Otherwise the choice becomes the saved default and every evaluated
            // item is re-checked against it. The save is started without being awaited.
            if (!Set(ref _selectedProfileOption, value) || value is null) return;
            _settings.Current.DefaultProfileId = value.Profile.Id;
            ReevaluateAll();
            _ = _settings.SaveAsync();
        }
    }

    public DeliveryProfile? SelectedProfile => SelectedProfileOption?.Profile;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanWork));
            }
        }
    }

    public bool CanWork => !IsBusy;

    public bool WelcomeVisible
    {
        get => _welcomeVisible;
        private set => Set(ref _welcomeVisible, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public string LanguageCode
    {
        get => _languageCode;
        set
        {
            // Stores the language that Localization reports after SetLanguage, not the raw value.
            // It then relabels all option lists and re-evaluates, so rule and status text appear
            // in the new language. A null, such as the language box hands back while
            // RebuildLocalizedOptions clears its list, is ignored; the rebuilt lists' boxes are
            // then told their choices again.
            if (value is null || !Set(ref _languageCode, value)) return;
            Localization.SetLanguage(value);
            _settings.Current.Language = Localization.CurrentLanguage;
            RebuildLocalizedOptions();
            OnPropertyChanged(nameof(LanguageCode));
            OnPropertyChanged(nameof(NoiseReduction));
            OnPropertyChanged(nameof(Compression));
            OnPropertyChanged(nameof(SilenceMode));
            OnPropertyChanged(nameof(ChannelMode));
            ReevaluateAll();
            _ = _settings.SaveAsync();
        }
    }

    public NoiseReductionLevel NoiseReduction
    {
        get => _settings.Current.Processing.NoiseReduction;
        set { _settings.Current.Processing.NoiseReduction = value; OnPropertyChanged(); _ = _settings.SaveAsync(); }
    }

    public CompressionLevel Compression
    {
        get => _settings.Current.Processing.Compression;
        set { _settings.Current.Processing.Compression = value; OnPropertyChanged(); _ = _settings.SaveAsync(); }
    }

    public SilenceMode SilenceMode
    {
        get => _settings.Current.Processing.SilenceMode;
        set { _settings.Current.Processing.SilenceMode = value; OnPropertyChanged(); _ = _settings.SaveAsync(); }
    }

    public ChannelMode ChannelMode
    {
        get => _settings.Current.Processing.ChannelMode;
        set
        {
            // Unlike the other processing setters, this one guards against an unchanged value and
            // re-evaluates compliance, because EvaluationProfileFor derives the expected channel
            // count from ChannelMode.
            if (_settings.Current.Processing.ChannelMode == value) return;
            _settings.Current.Processing.ChannelMode = value;
            OnPropertyChanged();
            ReevaluateAll();
            _ = _settings.SaveAsync();
        }
    }

    public bool CorrectDcOffset
    {
        get => _settings.Current.Processing.CorrectDcOffset;
        set { _settings.Current.Processing.CorrectDcOffset = value; OnPropertyChanged(); _ = _settings.SaveAsync(); }
    }

    public bool MatchPreviewLoudness
    {
        get => _settings.Current.MatchPreviewLoudness;
        set { _settings.Current.MatchPreviewLoudness = value; OnPropertyChanged(); _ = _settings.SaveAsync(); }
    }

    public ApplicationSettings AppSettings => _settings.Current;

    public AsyncRelayCommand AddFilesCommand { get; }
    public AsyncRelayCommand AddFolderCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand AutoFinishCommand { get; }
    public AsyncRelayCommand ExportDeliveryCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand DismissWelcomeCommand { get; }

    public MainViewModel(
        SettingsService settings,
        LocalizationService localization,
        ProfileService profiles,
        AudioAnalysisService analysis,
        ComplianceService compliance,
        AudioProcessingService processing,
        FilenameService filenames,
        LogService log)
    {
        _settings = settings;
        Localization = localization;
        _profiles = profiles;
        _analysis = analysis;
        _compliance = compliance;
        _processing = processing;
        _filenames = filenames;
        _log = log;

        // Each command's CanExecute reads IsBusy, so RaiseCommandStates must run whenever IsBusy
        // or Items changes.
        AddFilesCommand = new AsyncRelayCommand(async _ => await PickFilesAsync(), _ => !IsBusy);
        AddFolderCommand = new AsyncRelayCommand(async _ => await PickFolderAsync(), _ => !IsBusy);
        RemoveCommand = new RelayCommand(_ => RemoveSelected(), _ => !IsBusy && SelectedItem is not null);
        AnalyzeCommand = new AsyncRelayCommand(async _ => await AnalyzeAllAsync(), _ => !IsBusy && Items.Count > 0);
        AutoFinishCommand = new AsyncRelayCommand(async _ => await AutoFinishAllAsync(), _ => !IsBusy && Items.Count > 0);
        // The command parameter is the current selection and is passed through to
        // ExportDeliveryAsync inside RunOperationAsync, so exporting also sets the busy state.
        ExportDeliveryCommand = new AsyncRelayCommand(
            async selection => await RunOperationAsync(_ => ExportDeliveryAsync(selection)),
            selection => !IsBusy && CanExportDelivery(selection));
        CancelCommand = new RelayCommand(_ => _operationCts?.Cancel(), _ => IsBusy);
        // Hides the welcome panel first, then records that it was shown and saves the setting, so
        // it stays hidden on the next start.
        DismissWelcomeCommand = new AsyncRelayCommand(async _ =>
        {
            WelcomeVisible = false;
            _settings.Current.WelcomeShown = true;
            await _settings.SaveAsync();
        });
    }

    public Task InitializeAsync()
    {
        // Writes the backing field directly and raises the change by hand, which avoids the
        // setter's SetLanguage call, option rebuild and settings save during startup.
        _languageCode = Localization.CurrentLanguage;
        OnPropertyChanged(nameof(LanguageCode));
        WelcomeVisible = !_settings.Current.WelcomeShown;
        RebuildLocalizedOptions();
        // Selects the saved default profile. If that id no longer exists, ReloadProfiles falls
        // back to the first profile.
        ReloadProfiles(_settings.Current.DefaultProfileId);
        SetStatusMessage("ReadyMessage");
        return Task.CompletedTask;
    }

    public async Task AddPathsAsync(IEnumerable<string> droppedPaths)
    {
        // Dropped files are kept only if they exist and have a supported type. A dropped folder
        // contributes only its top-level files, because EnumerateFiles is called without a
        // recursive search option. A folder that cannot be read is logged and skipped, and the
        // rest of the drop is still imported.
        var paths = new List<string>();
        foreach (var path in droppedPaths)
        {
            if (File.Exists(path) && SupportedMediaTypes.IsSupported(path)) paths.Add(Path.GetFullPath(path));
            else if (Directory.Exists(path))
            {
                try { paths.AddRange(Directory.EnumerateFiles(path).Where(SupportedMediaTypes.IsSupported).Select(Path.GetFullPath)); }
                catch (Exception ex) { _log.Error("Could not enumerate dropped folder: " + path, ex); }
            }
        }

        var added = new List<AudioFileItem>();
        // Paths are compared case-insensitively, both within this drop and against items already
        // queued. Dropping the same file twice therefore adds it only once.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Items.Any(x => x.SourcePath.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new AudioFileItem { SourcePath = path };
            Items.Add(item);
            added.Add(item);
            _log.Info("File imported: " + path);
        }
        // The first newly added item is selected only when nothing was selected before. An
        // existing selection is kept.
        if (SelectedItem is null) SelectedItem = added.FirstOrDefault();
        RaiseCommandStates();
        // Only the newly added items are analyzed automatically, and only when the setting allows
        // it and no other operation is running.
        if (added.Count > 0 && _settings.Current.AutoAnalyzeOnImport && !IsBusy)
        {
            await RunOperationAsync(ct => AnalyzeItemsAsync(added, ct));
        }
    }

    public void ReloadProfiles(string? selectId = null)
    {
        // With no id given, the current selection is kept across the reload. If no profile has
        // that id, the first profile is chosen, or none when the list is empty.
        selectId ??= SelectedProfile?.Id;
        ProfileOptions.Clear();
        foreach (var profile in _profiles.LoadAll()) ProfileOptions.Add(new ProfileOption(profile, ProfileDisplay(profile)));
        SelectedProfileOption = ProfileOptions.FirstOrDefault(x => x.Profile.Id == selectId) ?? ProfileOptions.FirstOrDefault();
    }

    public async Task SaveProfileAsync(DeliveryProfile profile)
    {
        await _profiles.SaveAsync(profile);
        ReloadProfiles(profile.Id);
    }

    public void DeleteSelectedProfile()
    {
        // Built-in profiles cannot be deleted. After a deletion the selection falls back to the
        // first profile.
        if (SelectedProfile is null || SelectedProfile.IsBuiltIn) return;
        _profiles.Delete(SelectedProfile);
        ReloadProfiles();
    }

    public Task ExportSelectedProfileAsync(string path) => SelectedProfile is null ? Task.CompletedTask : _profiles.ExportAsync(SelectedProfile, path);

    public async Task ImportProfileAsync(string path)
    {
        var profile = await _profiles.ImportAsync(path);
        ReloadProfiles(profile.Id);
    }

    /// <summary>
    /// The watch folder's processor: analyses a new file and finishes it with the watch folder's
    /// profile into its output folder, the other processing settings as saved. True only when the
    /// finished file was written; a missing profile answers false and a failure throws.
    /// </summary>
    public async Task<bool> ProcessWatchedFileAsync(string path)
    {
        var watch = _settings.Current.WatchFolder;
        var profile = _profiles.LoadAll().FirstOrDefault(x => x.Id == watch.ProfileId);
        if (profile is null) return false;
        var processingSettings = _settings.Current.Processing.Copy();
        if (!string.IsNullOrWhiteSpace(watch.OutputFolder))
        {
            processingSettings.OutputFolderMode = OutputFolderMode.Custom;
            processingSettings.CustomOutputFolder = watch.OutputFolder;
        }
        var analysis = await _analysis.AnalyzeAsync(path);
        var result = await _processing.ProcessAsync(analysis, profile, processingSettings, 1, null, CancellationToken.None);
        return File.Exists(result.OutputPath);
    }

    /// <summary>
    /// Normalize runs before saving, and the change notifications for these four properties make
    /// bound controls show the normalized values. The logger's minimum level takes the saved
    /// setting right away.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        _settings.Current.Processing.Normalize();
        _log.MinimumLevel = _settings.Current.LogLevel;
        OnPropertyChanged(nameof(NoiseReduction));
        OnPropertyChanged(nameof(Compression));
        OnPropertyChanged(nameof(SilenceMode));
        OnPropertyChanged(nameof(MatchPreviewLoudness));
        return _settings.SaveAsync();
    }

    private async Task PickFilesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = $"{Localization.Get("SupportedMediaFiles")}|{SupportedMediaTypes.PickerPattern}|{Localization.Get("AllFiles")}|*.*"
        };
        if (dialog.ShowDialog() == true) await AddPathsAsync(dialog.FileNames);
    }

    private async Task PickFolderAsync()
    {
        var dialog = new OpenFolderDialog { Multiselect = false };
        if (dialog.ShowDialog() == true) await AddPathsAsync(new[] { dialog.FolderName });
    }

    private void RemoveSelected()
    {
        if (SelectedItem is null) return;
        // Keeps the selection at the same position, or the new last item. With three items,
        // removing index 2 selects index 1. Removing the only item gives Math.Min(0, -1) = -1, and
        // ElementAtOrDefault returns null for that.
        var index = Items.IndexOf(SelectedItem);
        Items.Remove(SelectedItem);
        SelectedItem = Items.ElementAtOrDefault(Math.Min(index, Items.Count - 1));
    }

    private Task AnalyzeAllAsync() => RunOperationAsync(ct => AnalyzeItemsAsync(Items.ToList(), ct));

    /// <summary>
    /// Items are analyzed one after another. A failure on one item is recorded on that item and the
    /// loop continues. Cancellation marks the current item Cancelled and rethrows, so the remaining
    /// items are left as they were.
    /// </summary>
    private async Task AnalyzeItemsAsync(IEnumerable<AudioFileItem> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Per-item state is reset before the call, so an earlier error message does not
                // remain on a retry.
                item.BeginSourceAnalysis();
                item.Status = QueueStatus.Analyzing;
                item.Progress = 0;
                ClearItemError(item);
                // The service reports progress as a fraction, which is turned into a percentage:
                // 0.42 becomes 42.
                var progress = new Progress<double>(value => item.Progress = value * 100.0);
                var analysis = await _analysis.AnalyzeAsync(item.SourcePath, progress, ct);
                item.RecordAnalysis(analysis);
                // Sources that contain video end in FinalCheckRequired rather than
                // AnalysisComplete.
                item.Status = item.IsVideoSource ? QueueStatus.FinalCheckRequired : QueueStatus.AnalysisComplete;
                item.Progress = 100;
            }
            catch (OperationCanceledException)
            {
                item.Status = QueueStatus.Cancelled;
                throw;
            }
            catch (NoAudioStreamException)
            {
                item.Status = QueueStatus.NoAudio;
                item.ResultStatus = ComplianceStatus.NotChecked;
                item.Progress = 100;
                SetItemError(item, "ErrorNoAudioStream");
                _log.Info("No audio stream found: " + item.SourcePath);
            }
            catch (Exception ex)
            {
                item.Status = QueueStatus.Failed;
                item.ResultStatus = ComplianceStatus.NotChecked;
                SetItemError(item, "ErrorAnalysis");
                _log.Error("Analysis failed: " + item.SourcePath, ex);
            }
            // Detail rows are rebuilt only when the item just finished is the one on screen.
            if (ReferenceEquals(item, SelectedItem)) RefreshDetails();
        }
    }

    /// <summary>
    /// Analyzes and then processes each queued item in turn. Later items are still handled after
    /// one fails. Cancellation stops the whole batch and is turned into a status message by
    /// RunOperationAsync.
    /// </summary>
    private Task AutoFinishAllAsync() => RunOperationAsync(async ct =>
    {
        if (SelectedProfile is null) return;
        // The batch uses the values returned by Duplicate and Copy, taken once before the loop,
        // rather than SelectedProfile and the live settings object.
        var profile = SelectedProfile.Duplicate(SelectedProfile.Name);
        var processingSettings = _settings.Current.Processing.Copy();
        // The queue is a list taken at the start, so files imported during the batch are not
        // processed by it.
        var queue = Items.ToList();
        var completed = 0;

        foreach (var item in queue)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Analysis errors other than cancellation are caught inside AnalyzeItemsAsync and
                // never reach the handlers below. Processing runs only if item.Analysis is set
                // after this call.
                await AnalyzeItemsAsync(new[] { item }, ct);
                if (item.Analysis is not null)
                {
                    item.Status = QueueStatus.Processing;
                    item.Progress = 0;
                    ClearItemError(item);
                    var progress = new Progress<double>(value =>
                    {
                        item.Progress = value * 100.0;
                        // Once reported progress reaches 0.58, a processing item switches to
                        // FinalCheck. Reports can arrive after the item has completed, so only
                        // Processing is switched.
                        if (value >= 0.58 && item.Status == QueueStatus.Processing) item.Status = QueueStatus.FinalCheck;
                    });
                    // completed + 1 is the 1-based position of this item in the batch, because
                    // completed counts the items already handled.
                    var result = await _processing.ProcessAsync(item.Analysis, profile, processingSettings, completed + 1, progress, ct);
                    item.RecordProcessing(result);
                    // Maps the ResultStatus present after RecordProcessing to a queue status
                    // through CompletionStatus.
                    item.Status = CompletionStatus(item.ResultStatus);
                    item.Progress = 100;
                }
            }
            catch (OperationCanceledException)
            {
                item.Status = QueueStatus.Cancelled;
                throw;
            }
            catch (VideoSyncException ex)
            {
                item.Status = QueueStatus.Failed;
                item.ResultStatus = ComplianceStatus.NotChecked;
                SetItemError(item, "ErrorVideoSync");
                _log.Error("Video sync verification failed: " + item.SourcePath, ex);
            }
            catch (UnmeasurableLoudnessException ex)
            {
                item.Status = QueueStatus.Failed;
                item.ResultStatus = ComplianceStatus.NotChecked;
                SetItemError(item, "ErrorLoudnessUnmeasurable");
                _log.Error("Loudness normalization was unavailable: " + item.SourcePath, ex);
            }
            catch (Exception ex)
            {
                item.Status = QueueStatus.Failed;
                item.ResultStatus = ComplianceStatus.NotChecked;
                SetItemError(item, "ErrorProcessing");
                _log.Error("Processing failed: " + item.SourcePath, ex);
            }
            // Failed items also count, so the status shows "completed of total" even after errors:
            // after the third of ten items it shows 3 and 10.
            completed++;
            SetStatusMessage("BatchProgress", completed, queue.Count);
            if (ReferenceEquals(item, SelectedItem)) RefreshDetails();
        }
        SetStatusMessage("ProcessingComplete");
    });

    /// <summary>
    /// A call that arrives while another operation is running returns at once and does nothing.
    /// Cancellation ends in a status message. Other exceptions reach the caller only after the
    /// finally block has cleared the busy state and the cancellation source.
    /// </summary>
    private async Task RunOperationAsync(Func<CancellationToken, Task> operation)
    {
        if (IsBusy) return;
        IsBusy = true;
        _operationCts = new CancellationTokenSource();
        RaiseCommandStates();
        try { await operation(_operationCts.Token); }
        catch (OperationCanceledException) { SetStatusMessage("CancelledMessage"); }
        finally
        {
            _operationCts.Dispose();
            _operationCts = null;
            IsBusy = false;
            RaiseCommandStates();
        }
    }

    private void ReevaluateAll()
    {
        if (SelectedProfile is null) return;
        // Only items that already have a compliance result and an analysis are re-checked, so
        // items that were never evaluated remain unevaluated.
        foreach (var item in Items.Where(x => x.Compliance is not null && x.CurrentAnalysis is not null))
        {
            var evaluationProfile = EvaluationProfileFor(item, SelectedProfile);
            item.RecordCompliance(_compliance.Evaluate(item.CurrentAnalysis!, evaluationProfile), item.ComplianceUsesProcessedOutput);
            // The queue status is recomputed only for items whose compliance refers to processed
            // output. Items checked on their source keep their analysis status.
            if (item.ComplianceUsesProcessedOutput)
            {
                item.Status = CompletionStatus(item.ResultStatus);
            }
            item.RefreshDisplay();
        }
        RefreshDetails();
    }

    private void RefreshDetails()
    {
        // All three detail tables are cleared first, so with no selection, or with no analysis,
        // they appear empty.
        AnalysisRows.Clear();
        RuleRows.Clear();
        ActionRows.Clear();
        var a = SelectedItem?.CurrentAnalysis;
        if (a is not null)
        {
            void AddAnalysisRow(string key, string value) =>
                AnalysisRows.Add(new DetailRow(Localization.Get("Analysis_" + key), value, Localization.Get("Analysis_" + key + "_Desc")));

            AddAnalysisRow("Format", a.ContainerFormat + " / " + a.Codec);
            // Shows the sample rate in kHz with up to three decimals: 48000 gives "48 kHz" and
            // 44100 gives "44.1 kHz".
            AddAnalysisRow("SampleRate", $"{a.SampleRate / 1000.0:0.###} kHz");
            AddAnalysisRow("BitDepth", a.BitDepth is null ? "—" : $"{a.BitDepth} bit");
            AddAnalysisRow("Channels", $"{a.Channels} {a.ChannelLayout}");
            AddAnalysisRow("Duration", a.Duration.ToString(@"hh\:mm\:ss\.fff"));
            if (a.HasVideoStream)
            {
                AddAnalysisRow("VideoDuration", a.VideoDuration?.ToString(@"hh\:mm\:ss\.fff") ?? "—");
                // Converts the offset from seconds to milliseconds: 0.0125 s is shown as "12.5
                // ms".
                AddAnalysisRow("AvOffset", a.AvOffsetSeconds is null ? "—" : $"{a.AvOffsetSeconds.Value * 1000:0.###} ms");
            }
            // Shown in binary megabytes: 5,242,880 bytes gives "5.00 MB".
            AddAnalysisRow("Size", $"{a.FileSize / (1024.0 * 1024.0):0.00} MB");
            AddAnalysisRow("Lufs", Metric(a.IntegratedLufs, "LUFS"));
            AddAnalysisRow("TruePeak", Metric(a.TruePeakDbtp, "dBTP"));
            AddAnalysisRow("SamplePeak", Metric(a.SamplePeakDbfs, "dBFS"));
            AddAnalysisRow("Rms", Metric(a.RmsDbfs, "dBFS"));
            AddAnalysisRow("LeadingSilence", $"{a.LeadingSilenceSeconds:0.###} s");
            AddAnalysisRow("TrailingSilence", $"{a.TrailingSilenceSeconds:0.###} s");
            AddAnalysisRow("InternalSilence", $"{a.LongestInternalSilenceSeconds:0.###} s");
            AddAnalysisRow("Dc", a.DcOffset.ToString("0.000000"));
            // The correlation row appears only when the analysis has a correlation value.
            if (a.StereoCorrelation is not null) AddAnalysisRow("Correlation", a.StereoCorrelation.Value.ToString("0.000"));
        }
        if (SelectedItem?.Compliance is not null)
        {
            // Rule names, statuses and messages are stored as localization keys and looked up
            // here. Measured and target values go through LocalizeValue.
            foreach (var rule in SelectedItem.Compliance.Rules)
                RuleRows.Add(new RuleRow(
                    Localization.Get(rule.RuleKey),
                    LocalizeValue(rule.MeasuredValue),
                    LocalizeValue(rule.TargetValue),
                    rule.Tolerance,
                    Localization.Get("Enum_" + rule.Status),
                    Localization.Get(rule.MessageKey),
                    rule.Status));
        }
        if (SelectedItem?.ProcessingResult is not null)
            foreach (var action in SelectedItem.ProcessingResult.Actions)
                ActionRows.Add(new ActionRow(Localization.Get(action.Key), LocalizeValue(action.Before), LocalizeValue(action.After)));
    }

    /// <summary>
    /// With no selection passed, every item that can be delivered is exported. A selection with no
    /// deliverable items ends with the "unavailable" message. One item gets a save-file dialog, and
    /// several items get a folder dialog. Any failure during planning or copying sets the failure
    /// status. Files copied before the failure are kept.
    /// </summary>
    private async Task ExportDeliveryAsync(object? selectionParameter)
    {
        var selectedItems = SelectedItemsFrom(selectionParameter);
        // Items in the selection that cannot be delivered are dropped, and Distinct removes items
        // listed more than once in the selection.
        var items = selectedItems.Where(IsDeliveryCandidate).Distinct().ToList();
        if (selectedItems.Count == 0) items = Items.Where(IsDeliveryCandidate).ToList();
        if (items.Count == 0)
        {
            SetStatusMessage("ExportDeliveryUnavailable");
            return;
        }

        try
        {
            var copies = new List<(string Source, string Destination)>();
            // The name typed in the dialog goes through CreateUniqueDeliveryCopyPath before use,
            // and CopyFileAsync never overwrites, so the dialog's overwrite prompt is turned off.
            if (items.Count == 1)
            {
                var source = DeliverySource(items[0]);
                var extension = Path.GetExtension(source);
                var dialog = new SaveFileDialog
                {
                    Filter = $"{extension.TrimStart('.').ToUpperInvariant()}|*{extension}|{Localization.Get("AllFiles")}|*.*",
                    FileName = Path.GetFileName(source),
                    AddExtension = true,
                    DefaultExt = extension,
                    OverwritePrompt = false
                };
                // Closing the dialog without choosing a target returns without a status change.
                // RunOperationAsync still clears the busy state.
                if (dialog.ShowDialog() != true) return;
                copies.Add((source, _filenames.CreateUniqueDeliveryCopyPath(source, dialog.FileName)));
            }
            else
            {
                var dialog = new OpenFolderDialog { Title = Localization.Get("ExportDeliveryFile"), Multiselect = false };
                if (dialog.ShowDialog() != true) return;
                // Holds the destinations already chosen in this batch. Each is added after its
                // call, and the set is passed to the next call so the service can take them into
                // account.
                var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    var source = DeliverySource(item);
                    var destination = _filenames.CreateUniqueDeliveryCopyPath(source, Path.Combine(dialog.FolderName, Path.GetFileName(source)), reserved);
                    reserved.Add(destination);
                    copies.Add((source, destination));
                }
            }

            // All destinations are decided before any copying starts. The copies then run one
            // after another.
            foreach (var (source, destination) in copies)
            {
                await CopyFileAsync(source, destination);
                _log.Info($"Delivery file exported: {source} -> {destination}");
            }
            SetStatusMessage("ExportDeliveryComplete", copies.Count);
        }
        catch (Exception ex)
        {
            SetStatusMessage("ExportDeliveryFailed");
            _log.Error("Delivery file export failed", ex);
        }
    }

    /// <summary>
    /// Streams the file through a 1 MiB buffer into a file that must not yet exist
    /// (FileMode.CreateNew). If anything fails after it created the destination, it attempts to
    /// delete that partial file, ignores any error from that delete, and rethrows the original
    /// exception; a file that already stood there is left alone.
    /// </summary>
    internal static async Task CopyFileAsync(string source, string destination)
    {
        const int bufferSize = 1024 * 1024;
        var created = false;
        try
        {
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true);
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);
            created = true;
            await input.CopyToAsync(output, bufferSize);
        }
        catch
        {
            try { if (created && File.Exists(destination)) File.Delete(destination); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Enabled whenever any queued item can be delivered, whatever is selected. ExportDeliveryAsync
    /// then narrows the list to the selection.
    /// </summary>
    private bool CanExportDelivery(object? selectionParameter) => Items.Any(IsDeliveryCandidate);

    /// <summary>
    /// Accepts any enumerable and keeps only its AudioFileItem elements. A parameter that is null
    /// or not enumerable gives an empty list, which means "export all".
    /// </summary>
    private static List<AudioFileItem> SelectedItemsFrom(object? parameter) =>
        parameter is System.Collections.IEnumerable enumerable
            ? enumerable.OfType<AudioFileItem>().ToList()
            : new List<AudioFileItem>();

    /// <summary>
    /// An item can be delivered only once it has been checked for compliance and the file that
    /// would be delivered still exists on disk.
    /// </summary>
    private static bool IsDeliveryCandidate(AudioFileItem item) =>
        item.Compliance is not null && File.Exists(DeliverySource(item));

    /// <summary>
    /// Delivers the processed output only when compliance was measured on it and the file is still
    /// present. Otherwise it delivers the untouched source.
    /// </summary>
    internal static string DeliverySource(AudioFileItem item)
    {
        return item.ComplianceUsesProcessedOutput && item.OutputPath is not null &&
            File.Exists(item.OutputPath)
                ? item.OutputPath
                : item.SourcePath;
    }

    /// <summary>
    /// Rebuilds every option list with labels in the current language and reselects the same
    /// profile. Item errors and the status line are rendered again from their stored keys, which is
    /// why SetItemError and SetStatusMessage keep the keys.
    /// </summary>
    private void RebuildLocalizedOptions()
    {
        LanguageOptions.Clear();
        LanguageOptions.Add(new LanguageOption("en-US", Localization.Get("English")));
        LanguageOptions.Add(new LanguageOption("ja-JP", Localization.Get("Japanese")));
        NoiseOptions.Clear();
        NoiseOptions.Add(new DisplayOption<NoiseReductionLevel>(NoiseReductionLevel.Off, Localization.Get("Noise_Off")));
        NoiseOptions.Add(new DisplayOption<NoiseReductionLevel>(NoiseReductionLevel.Light, Localization.Get("Noise_Light")));
        NoiseOptions.Add(new DisplayOption<NoiseReductionLevel>(NoiseReductionLevel.Medium, Localization.Get("Noise_Medium")));
        CompressionOptions.Clear();
        CompressionOptions.Add(new DisplayOption<CompressionLevel>(CompressionLevel.Off, Localization.Get("Compression_Off")));
        CompressionOptions.Add(new DisplayOption<CompressionLevel>(CompressionLevel.Light, Localization.Get("Compression_Light")));
        CompressionOptions.Add(new DisplayOption<CompressionLevel>(CompressionLevel.Medium, Localization.Get("Compression_Medium")));
        SilenceOptions.Clear();
        SilenceOptions.Add(new DisplayOption<SilenceMode>(SilenceMode.Off, Localization.Get("Silence_Off")));
        SilenceOptions.Add(new DisplayOption<SilenceMode>(SilenceMode.TrimHeadTail, Localization.Get("Silence_TrimHeadTail")));
        SilenceOptions.Add(new DisplayOption<SilenceMode>(SilenceMode.Advanced, Localization.Get("Silence_Advanced")));
        ChannelOptions.Clear();
        ChannelOptions.Add(new DisplayOption<ChannelMode>(ChannelMode.Stereo, Localization.Get("Channel_Stereo")));
        ChannelOptions.Add(new DisplayOption<ChannelMode>(ChannelMode.Mono, Localization.Get("Channel_Mono")));
        ReloadProfiles(SelectedProfile?.Id ?? _settings.Current.DefaultProfileId);
        foreach (var item in Items)
        {
            if (item.ErrorMessageKey is not null) item.ErrorMessage = Localization.Get(item.ErrorMessageKey);
            item.RefreshDisplay();
        }
        StatusMessage = Localization.Format(_statusMessageKey, _statusMessageArguments);
        RefreshDetails();
    }

    /// <summary>
    /// Built-in profiles with a localization key show translated names. User profiles show their
    /// own Name.
    /// </summary>
    private string ProfileDisplay(DeliveryProfile p) => p.LocalizationKey is null ? p.Name : Localization.Get(p.LocalizationKey);

    /// <summary>
    /// Maps the fixed English values that rules and actions report to localized labels. Any other
    /// text, such as a number, is shown unchanged.
    /// </summary>
    private string LocalizeValue(string value) => value switch
    {
        "None" => Localization.Get("Value_None"),
        "Normal" => Localization.Get("Value_Normal"),
        "Silent channel" => Localization.Get("Value_SilentChannel"),
        "Imbalanced" => Localization.Get("Value_Imbalanced"),
        "Mostly silent" => Localization.Get("Value_MostlySilent"),
        "Suspicious transient" => Localization.Get("Value_SuspiciousTransient"),
        "Off" => Localization.Get("Noise_Off"),
        "Light" => Localization.Get("Noise_Light"),
        "Medium" => Localization.Get("Noise_Medium"),
        "TrimHeadTail" => Localization.Get("Silence_TrimHeadTail"),
        "Advanced" => Localization.Get("Silence_Advanced"),
        "Copied unchanged" => Localization.Get("Value_CopiedUnchanged"),
        "Disabled for video sync" => Localization.Get("Value_DisabledForVideoSync"),
        _ => value
    };

    /// <summary>
    /// One decimal place with the unit, and a dash when there is no value: -23.04 gives "-23.0
    /// LUFS".
    /// </summary>
    private static string Metric(double? value, string unit) => value is null ? "—" : $"{value:0.0} {unit}";

    private void SetStatusMessage(string key, params object[] arguments)
    {
        _statusMessageKey = key;
        _statusMessageArguments = arguments;
        StatusMessage = Localization.Format(key, arguments);
    }

    /// <summary>
    /// The key is stored next to the text so a later language change can translate the message
    /// again.
    /// </summary>
    private void SetItemError(AudioFileItem item, string key)
    {
        item.ErrorMessageKey = key;
        item.ErrorMessage = Localization.Get(key);
    }

    private static void ClearItemError(AudioFileItem item)
    {
        item.ErrorMessageKey = null;
        item.ErrorMessage = null;
    }

    /// <summary>
    /// Called after any change to IsBusy, the selection or the item list, so buttons enable and
    /// disable to match.
    /// </summary>
    private void RaiseCommandStates()
    {
        AddFilesCommand.RaiseCanExecuteChanged();
        AddFolderCommand.RaiseCanExecuteChanged();
        RemoveCommand.RaiseCanExecuteChanged();
        AnalyzeCommand.RaiseCanExecuteChanged();
        AutoFinishCommand.RaiseCanExecuteChanged();
        ExportDeliveryCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Pass maps to Completed, Warning to Warning and Fail to CompletedNonCompliant. Any other
    /// status, including NotChecked, maps to Failed.
    /// </summary>
    private static QueueStatus CompletionStatus(ComplianceStatus status) => status switch
    {
        ComplianceStatus.Pass => QueueStatus.Completed,
        ComplianceStatus.Warning => QueueStatus.Warning,
        ComplianceStatus.Fail => QueueStatus.CompletedNonCompliant,
        _ => QueueStatus.Failed
    };

    /// <summary>
    /// Builds the profile used for re-evaluation from the one returned by Duplicate. It expects one
    /// channel in Mono mode and two otherwise. Silence limits are turned off only for processed
    /// output whose result is marked as video.
    /// </summary>
    private DeliveryProfile EvaluationProfileFor(AudioFileItem item, DeliveryProfile selected)
    {
        var profile = selected.Duplicate(selected.Name);
        profile.Channels = ChannelMode == ChannelMode.Mono ? 1 : 2;
        if (item.ComplianceUsesProcessedOutput)
        {
            if (item.ProcessingResult?.IsVideo == true)
            {
                profile.EnforceSilenceLimits = false;
            }
        }
        return profile;
    }

    /// <summary>
    /// Cancels any running operation before releasing its cancellation source.
    /// </summary>
    public void Dispose()
    {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
    }

}
