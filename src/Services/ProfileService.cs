/*
 * Manages delivery profiles: three fixed ones built in code, plus user profiles stored as one
 * indented JSON file each, with enums written as strings. Loading merges both lists and logs and
 * skips any file that fails to parse, fails validation or clashes on ID. Saving and importing
 * apply the same IsValid rules. The profile ID, reduced to letters and digits, both names the file
 * and decides uniqueness.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AudioFinish.Models;

namespace AudioFinish.Services;

public sealed class ProfileService
{
    private readonly LogService _log;
    private readonly string _profilesFolder;

    /// <summary>
    /// profilesFolder overrides the default AppPaths location.
    /// </summary>
    public ProfileService(LogService log, string? profilesFolder = null)
    {
        _log = log;
        _profilesFolder = profilesFolder ?? AppPaths.ProfilesFolder;
    }

    public IReadOnlyList<DeliveryProfile> LoadAll()
    {
        AppPaths.EnsureCreated();
        Directory.CreateDirectory(_profilesFolder);

        var result = BuiltIns().ToList();
        var userProfiles = new List<DeliveryProfile>();
        // IDs are compared after sanitizing and ignoring case, so a user file with ID Streaming14
        // clashes with built-in streaming-14 and is skipped, as is the later-enumerated of two
        // user files with equal IDs.
        var identifiers = result.Select(x => SanitizeId(x.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(_profilesFolder, "*.json"))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<DeliveryProfile>(File.ReadAllText(path), JsonOptions);
                if (profile is null || !IsValid(profile))
                    throw new InvalidDataException("The profile contains invalid delivery values.");

                if (!identifiers.Add(SanitizeId(profile.Id)))
                    throw new InvalidDataException("The profile ID is empty or duplicates another profile.");

                // Flags read from the file are overridden, so a user file never loads as built-in
                // or with a localization key.
                profile.IsBuiltIn = false;
                profile.LocalizationKey = null;
                userProfiles.Add(profile);
            }
            catch (Exception ex)
            {
                _log.Error("Malformed profile ignored: " + path, ex);
            }
        }

        // Built-ins always come first in their fixed order, then user profiles sorted by name in
        // the current culture, ignoring case.
        result.AddRange(userProfiles.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase));
        return result;
    }

    public async Task SaveAsync(DeliveryProfile profile)
    {
        if (profile.IsBuiltIn)
            throw new InvalidOperationException("Built-in profiles cannot be saved.");

        if (!IsValid(profile))
            throw new InvalidDataException("The profile contains invalid delivery values.");

        AppPaths.EnsureCreated();
        Directory.CreateDirectory(_profilesFolder);

        var id = SanitizeId(profile.Id);
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidDataException("The profile ID is invalid.");

        // The file name drops punctuation from the ID, so IDs a-b and ab write to the same file.
        var path = Path.Combine(_profilesFolder, id + ".json");
        var temp = path + ".tmp";
        // Writes to a .tmp file and then moves it over the target, so an existing profile is
        // replaced only once the new text is fully written.
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(profile, JsonOptions));
        File.Move(temp, path, true);
        _log.Info("Profile saved: " + profile.Id);
    }

    public void Delete(DeliveryProfile profile)
    {
        if (profile.IsBuiltIn)
            throw new InvalidOperationException("Built-in profiles cannot be deleted.");

        // The path is built the same way as in SaveAsync, and a missing file is not an error.
        var path = Path.Combine(_profilesFolder, SanitizeId(profile.Id) + ".json");
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Serializes the result of Duplicate rather than the profile itself, without validation, to
    /// any path the caller gives.
    /// </summary>
    public Task ExportAsync(DeliveryProfile profile, string path) =>
        File.WriteAllTextAsync(path, JsonSerializer.Serialize(profile.Duplicate(profile.Name), JsonOptions));

    public async Task<DeliveryProfile> ImportAsync(string path)
    {
        var json = await File.ReadAllTextAsync(path);
        var profile = JsonSerializer.Deserialize<DeliveryProfile>(json, JsonOptions)
                      ?? throw new InvalidDataException("Invalid profile JSON.");
        // A fresh 32-hex-digit GUID replaces the file's ID, so an import never overwrites an
        // existing profile and sanitizing leaves the ID intact; IsBuiltIn is cleared before
        // SaveAsync, which would otherwise refuse it.
        profile.Id = Guid.NewGuid().ToString("N");
        profile.IsBuiltIn = false;
        profile.LocalizationKey = null;
        if (!IsValid(profile))
            throw new InvalidDataException("The profile contains invalid delivery values.");

        await SaveAsync(profile);
        return profile;
    }

    /// <summary>
    /// Keeps letters and digits only, e.g. podcast-16 becomes podcast16; a null ID throws here,
    /// which is why IsValid tests for null first.
    /// </summary>
    private static string SanitizeId(string id) => new(id.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Requires an ID that is non-blank before and after sanitizing, a non-blank name, target -70
    /// to -5 LUFS, tolerance 0 to 20, and true peak -9 to 0 dBTP. Sample rate must be 8000 to
    /// 384000 and channels 1 to 32. Formats must be defined, with at least one WAV or MP3, and bit
    /// depth must be 16 or 24 whenever WAV is allowed. Durations must be non-negative, with the
    /// minimum not above the maximum, and silence limits finite and non-negative.
    /// </summary>
    internal static bool IsValid(DeliveryProfile profile) =>
        !string.IsNullOrWhiteSpace(profile.Id) &&
        !string.IsNullOrWhiteSpace(SanitizeId(profile.Id)) &&
        !string.IsNullOrWhiteSpace(profile.Name) &&
        double.IsFinite(profile.TargetLufs) &&
        profile.TargetLufs >= -70 &&
        profile.TargetLufs <= -5 &&
        double.IsFinite(profile.LoudnessTolerance) &&
        profile.LoudnessTolerance >= 0 &&
        profile.LoudnessTolerance <= 20 &&
        double.IsFinite(profile.MaxTruePeakDbtp) &&
        profile.MaxTruePeakDbtp >= -9 &&
        profile.MaxTruePeakDbtp <= 0 &&
        profile.SampleRate is >= 8000 and <= 384000 &&
        profile.Channels is >= 1 and <= 32 &&
        profile.AllowedFormats is { Count: > 0 } &&
        profile.AllowedFormats.All(x => Enum.IsDefined(x)) &&
        profile.AllowedFormats.Any(x => x is AudioFileFormat.Wav or AudioFileFormat.Mp3) &&
        !(profile.AllowedFormats.Contains(AudioFileFormat.Wav) &&
          profile.BitDepth is not (16 or 24)) &&
        FiniteNonNegative(profile.MinimumDurationSeconds) &&
        FiniteNonNegative(profile.MaximumDurationSeconds) &&
        (!profile.MinimumDurationSeconds.HasValue ||
         !profile.MaximumDurationSeconds.HasValue ||
         profile.MinimumDurationSeconds <= profile.MaximumDurationSeconds) &&
        double.IsFinite(profile.MaximumLeadingSilenceSeconds) &&
        profile.MaximumLeadingSilenceSeconds >= 0 &&
        double.IsFinite(profile.MaximumTrailingSilenceSeconds) &&
        profile.MaximumTrailingSilenceSeconds >= 0 &&
        double.IsFinite(profile.InternalSilenceWarningSeconds) &&
        profile.InternalSilenceWarningSeconds >= 0;

    /// <summary>
    /// An absent value passes, and a present one must be finite and at least zero.
    /// </summary>
    private static bool FiniteNonNegative(double? value) =>
        !value.HasValue || double.IsFinite(value.Value) && value.Value >= 0;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// New objects are yielded on every call, so edits to one loaded built-in never carry into a
    /// later load; all three are stereo, 48000 Hz, 24-bit, with silence limits off, and each passes
    /// IsValid.
    /// </summary>
    private static IEnumerable<DeliveryProfile> BuiltIns()
    {
        yield return new DeliveryProfile
        {
            Id = "streaming-14",
            Name = "YouTube / Spotify -14 LUFS",
            LocalizationKey = "BuiltInStreaming14",
            IsBuiltIn = true,
            TargetLufs = -14,
            LoudnessTolerance = 1,
            MaxTruePeakDbtp = -1,
            AllowedFormats = [AudioFileFormat.Wav, AudioFileFormat.Mp3],
            SampleRate = 48000,
            BitDepth = 24,
            Channels = 2,
            EnforceSilenceLimits = false
        };

        yield return new DeliveryProfile
        {
            Id = "podcast-16",
            Name = "Apple Music -16 LUFS",
            LocalizationKey = "BuiltInPodcast16",
            IsBuiltIn = true,
            TargetLufs = -16,
            LoudnessTolerance = 1,
            MaxTruePeakDbtp = -1,
            AllowedFormats = [AudioFileFormat.Wav, AudioFileFormat.Mp3],
            SampleRate = 48000,
            BitDepth = 24,
            Channels = 2,
            EnforceSilenceLimits = false
        };

        yield return new DeliveryProfile
        {
            Id = "broadcast-24",
            Name = "Terrestrial Broadcast -24 LUFS",
            LocalizationKey = "BuiltInBroadcast24",
            IsBuiltIn = true,
            TargetLufs = -24,
            LoudnessTolerance = 1,
            MaxTruePeakDbtp = -2,
            AllowedFormats = [AudioFileFormat.Wav],
            SampleRate = 48000,
            BitDepth = 24,
            Channels = 2,
            EnforceSilenceLimits = false
        };
    }
}
