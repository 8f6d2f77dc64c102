/*
 * Holds plain settings models that SettingsService serializes to JSON; the initializers supply
 * defaults for any property absent from the file.
 */
namespace AudioFinish.Models;

public sealed class ApplicationSettings
{
    public string? FfmpegPath { get; set; }
    public bool WelcomeShown { get; set; }
    public bool FfmpegSetupPromptShown { get; set; }
    public string? TemporaryFolder { get; set; }
    public string Language { get; set; } = "en-US";
    public string DefaultProfileId { get; set; } = "podcast-16";
    public bool AutoAnalyzeOnImport { get; set; } = true;
    public bool MatchPreviewLoudness { get; set; } = true;
    public string LogLevel { get; set; } = "Information";
    /// <summary>
    /// This and WatchFolder can still be null after reading an explicit JSON null; SettingsService
    /// restores both on load.
    /// </summary>
    public ProcessingSettings Processing { get; set; } = new();
    public WatchFolderSettings WatchFolder { get; set; } = new();
}

public sealed class WatchFolderSettings
{
    public bool Enabled { get; set; }
    public string? InputFolder { get; set; }
    public string? OutputFolder { get; set; }
    /// <summary>
    /// The watch folder keeps its own profile id, separate from DefaultProfileId.
    /// </summary>
    public string ProfileId { get; set; } = "podcast-16";
}
