/*
 * Decides where finished and delivered files go and what they are called. The folder follows the
 * output folder mode, the name follows the file name pattern with its {name}, {profile} and {index}
 * tokens, and a path that is taken, is the source itself or is reserved gets " (2)", " (3)", ...
 * before its extension, so nothing is ever overwritten.
 */
using System.IO;
using AudioFinish.Models;

namespace AudioFinish.Services;

public sealed class FilenameService
{
    /// <summary>Windows' invalid file name characters, whatever system the program runs on.</summary>
    private static readonly char[] InvalidNameCharacters = [.. Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*")];

    public string CreateUniqueOutputPath(string source, DeliveryProfile profile, ProcessingSettings settings, OutputFormat format, int index) =>
        CreateUniqueOutputPath(source, profile, settings, index, Extension(format));

    /// <summary>Keeps the source's container extension, since the video is stream-copied.</summary>
    public string CreateUniqueVideoOutputPath(string source, DeliveryProfile profile, ProcessingSettings settings, int index) =>
        CreateUniqueOutputPath(source, profile, settings, index, Path.GetExtension(source));

    public string CreateUniqueDeliveryCopyPath(string source, string desired, ISet<string>? reserved = null) =>
        Unique(Path.GetFullPath(desired), source, reserved);

    /// <summary>The file name the pattern gives for a sample source, for the settings window.</summary>
    public string Preview(string pattern, string sourceName, DeliveryProfile profile, OutputFormat format, int index) =>
        BuildName(pattern, sourceName, profile, index) + Extension(format);

    private static string CreateUniqueOutputPath(string source, DeliveryProfile profile, ProcessingSettings settings, int index, string extension) =>
        Unique(Path.Combine(OutputFolder(source, settings), BuildName(settings.FileNamePattern, Path.GetFileName(source), profile, index) + extension), source, null);

    private static string Extension(OutputFormat format) => format == OutputFormat.Mp3 ? ".mp3" : ".wav";

    /// <summary>
    /// A Finished folder beside the source, the source's own folder, or the custom folder; a blank
    /// custom folder falls back to Finished. The folder is created when missing.
    /// </summary>
    private static string OutputFolder(string source, ProcessingSettings settings)
    {
        var sourceFolder = Path.GetDirectoryName(Path.GetFullPath(source))!;
        var folder = settings.OutputFolderMode switch
        {
            OutputFolderMode.SameAsSource => sourceFolder,
            OutputFolderMode.Custom when !string.IsNullOrWhiteSpace(settings.CustomOutputFolder) => Path.GetFullPath(settings.CustomOutputFolder),
            _ => Path.Combine(sourceFolder, "Finished")
        };
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Replaces the tokens, then every character a file name cannot hold with "_"; a pattern that
    /// leaves nothing falls back to the source name.
    /// </summary>
    private static string BuildName(string pattern, string sourceName, DeliveryProfile profile, int index)
    {
        var name = Path.GetFileNameWithoutExtension(sourceName);
        var text = (string.IsNullOrWhiteSpace(pattern) ? ProcessingSettings.DefaultFileNamePattern : pattern)
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{profile}", profile.Name, StringComparison.OrdinalIgnoreCase)
            .Replace("{index}", index.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        text = new string(text.Select(c => InvalidNameCharacters.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return text.Length > 0 ? text : name;
    }

    private static string Unique(string desired, string source, ISet<string>? reserved)
    {
        var folder = Path.GetDirectoryName(desired)!;
        var stem = Path.GetFileNameWithoutExtension(desired);
        var extension = Path.GetExtension(desired);
        var sourcePath = Path.GetFullPath(source);
        var candidate = desired;
        for (var n = 2; File.Exists(candidate) || Directory.Exists(candidate) ||
             candidate.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) || reserved?.Contains(candidate) == true; n++)
            candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
        return candidate;
    }
}
