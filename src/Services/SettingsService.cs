/*
 * Loads and saves ApplicationSettings as indented JSON with enums written as names, at a given
 * path or the default AppPaths location. Loading replaces Current, restores missing sections and
 * normalizes the processing settings. It saves once more when the MatchProfile channel mode was
 * read. Saves are serialized by a gate and written through a temporary file.
 */
using AudioFinish.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AudioFinish.Services;

public sealed class SettingsService
{
    private readonly LogService _log;
    private readonly string _settingsFile;
    /// <summary>
    /// Load and save share these options, so the enum names that are written are read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    public ApplicationSettings Current { get; private set; } = new();

    public SettingsService(LogService log, string? settingsFile = null)
    {
        _log = log;
        _settingsFile = settingsFile ?? AppPaths.SettingsFile;
    }

    public async Task LoadAsync()
    {
        EnsureSettingsDirectory();
        // A missing file leaves Current at its defaults and writes nothing.
        if (!File.Exists(_settingsFile)) return;
        bool migrated = false;
        try
        {
            var json = await File.ReadAllTextAsync(_settingsFile).ConfigureAwait(false);
            Current = JsonSerializer.Deserialize<ApplicationSettings>(json, JsonOptions) ?? new();
            // A JSON null for a section overrides the property initializer, so both sections are
            // restored here before Normalize runs.
            Current.Processing ??= new(); Current.WatchFolder ??= new();
            // The check comes before Normalize, so the value read from the file decides whether a
            // save follows.
            if (Current.Processing.ChannelMode == ChannelMode.MatchProfile) migrated = true;
            Current.Processing.Normalize();
        }
        catch (Exception ex)
        {
            _log.Error("Settings load failed; defaults are in use", ex);
            // Any read or parse error falls back to defaults, and the file on disk is left as it
            // was.
            Current = new();
        }
        if (!migrated) return;
        // Failing to save the migrated settings must not discard the settings already loaded in memory.
        try { await SaveAsync(); }
        catch (Exception ex) { _log.Error("Migrated settings could not be saved", ex); }
    }

    public async Task SaveAsync()
    {
        // The settings are serialized before waiting on the gate, so the snapshot reflects Current
        // as it was when the call began.
        var json = JsonSerializer.Serialize(Current, JsonOptions);
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureSettingsDirectory();
            // The JSON is written to a side file and then moved over the target, so a half-written
            // file never replaces the existing settings.
            var temp = _settingsFile + ".tmp";
            await File.WriteAllTextAsync(temp, json).ConfigureAwait(false);
            File.Move(temp, _settingsFile, true);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private void EnsureSettingsDirectory()
    {
        // The default path goes through AppPaths.EnsureCreated; any other path has its parent
        // directory created directly.
        if (_settingsFile.Equals(AppPaths.SettingsFile, StringComparison.OrdinalIgnoreCase)) AppPaths.EnsureCreated();
        else Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsFile))!);
    }
}
