/*
 * Builds every per-user path under an AudioFinish folder in local application data. EnsureCreated
 * makes the root, Profiles, Logs and Temp folders. The settings and watch-state files are only
 * named here and are never created. Calling it again is harmless, because CreateDirectory leaves
 * existing folders alone.
 */
using System;
using System.IO;

namespace AudioFinish.Services;

public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioFinish");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string ProfilesFolder => Path.Combine(Root, "Profiles");
    public static string LogsFolder => Path.Combine(Root, "Logs");
    public static string TempFolder => Path.Combine(Root, "Temp");
    public static string WatchStateFile => Path.Combine(Root, "watch-state.json");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ProfilesFolder);
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(TempFolder);
    }
}
