/*
 * The file types the queue accepts: the audio types the watch folder takes, and the video
 * containers whose audio the processing path can finish.
 */
using System.IO;

namespace AudioFinish.Models;

public static class SupportedMediaTypes
{
    private static readonly string[] Extensions = [".wav", ".mp3", ".flac", ".aac", ".m4a", ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi"];

    /// <summary>The open-file dialog's filter pattern, e.g. "*.wav;*.mp3;...".</summary>
    public static string PickerPattern { get; } = string.Join(';', Extensions.Select(x => "*" + x));

    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
