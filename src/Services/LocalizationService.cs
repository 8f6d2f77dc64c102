/*
 * Looks up interface texts by key in the current language, en-US or ja-JP. Each language's strings
 * are one embedded JSON file. A key missing in the current language falls back to English, and a
 * key missing there too is shown as the key itself.
 */
using System.Globalization;
using System.Text.Json;

namespace AudioFinish.Services;

public sealed class LocalizationService
{
    private const string DefaultLanguage = "en-US";
    private static readonly string[] Languages = [DefaultLanguage, "ja-JP"];
    private readonly Dictionary<string, Dictionary<string, string>> _strings = Languages.ToDictionary(x => x, Load);

    public string CurrentLanguage { get; private set; } = DefaultLanguage;

    /// <summary>Any language other than the two supported ones falls back to en-US.</summary>
    public void SetLanguage(string? language) =>
        CurrentLanguage = Languages.FirstOrDefault(x => x.Equals(language, StringComparison.OrdinalIgnoreCase)) ?? DefaultLanguage;

    public string Get(string key) =>
        _strings[CurrentLanguage].TryGetValue(key, out var text) || _strings[DefaultLanguage].TryGetValue(key, out text) ? text : key;

    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.GetCultureInfo(CurrentLanguage), Get(key), arguments);

    private static Dictionary<string, string> Load(string language)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"AudioFinish.Strings.{language}.json")
            ?? throw new InvalidOperationException("Missing strings for " + language);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
