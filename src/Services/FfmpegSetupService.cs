/*
 * Installs FFmpeg with Windows Package Manager (winget) for the setup window. Nothing is installed
 * when FFmpeg already works. After winget installs the Gyan.FFmpeg package, the folder where winget
 * links its commands is stored as the FFmpeg folder, and the install counts only when FFmpeg then
 * answers from there.
 */
using System.ComponentModel;
using System.IO;

namespace AudioFinish.Services;

/// <summary>
/// Installed is returned only when FFmpeg answers after the install. Failed covers a winget error,
/// a later check that fails and any unexpected exception.
/// </summary>
public enum FfmpegSetupStatus { Installed, AlreadyAvailable, WingetUnavailable, Cancelled, Failed }

public sealed record FfmpegSetupResult(FfmpegSetupStatus Status);

public sealed class FfmpegSetupService
{
    /// <summary>
    /// Passed with --exact, so winget matches this id and nothing similar.
    /// </summary>
    private const string PackageId = "Gyan.FFmpeg";
    private readonly SettingsService _settings;
    private readonly FfmpegService _ffmpeg;
    private readonly LogService _log;

    public FfmpegSetupService(SettingsService settings, FfmpegService ffmpeg, LogService log)
    {
        _settings = settings;
        _ffmpeg = ffmpeg;
        _log = log;
    }

    /// <summary>Where winget links the commands of the packages it installs.</summary>
    private static string WingetLinksFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links");

    /// <summary>
    /// Progress rises through 0.05, 0.1, 0.9 and 1 as the steps finish. The method never throws:
    /// cancellation becomes Cancelled, and any other exception is logged and becomes Failed.
    /// </summary>
    public async Task<FfmpegSetupResult> InstallAsync(IProgress<double>? progress, CancellationToken cancellationToken)
    {
        try
        {
            if (await _ffmpeg.IsAvailableAsync()) return new(FfmpegSetupStatus.AlreadyAvailable);
            progress?.Report(0.05);
            try
            {
                // A non-zero exit of the version probe means winget cannot be used. A
                // Win32Exception means it could not be started at all.
                if ((await RunWingetAsync(["--version"], cancellationToken)).ExitCode != 0)
                    return new(FfmpegSetupStatus.WingetUnavailable);
            }
            catch (Win32Exception ex)
            {
                _log.Info("winget is not available: " + ex.Message);
                return new(FfmpegSetupStatus.WingetUnavailable);
            }

            progress?.Report(0.1);
            var install = await RunWingetAsync(
                ["install", "--id", PackageId, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements"],
                cancellationToken);
            if (install.ExitCode != 0)
            {
                // Output and error are joined into the logged exception, so winget's own report is
                // kept.
                _log.Error($"winget install failed with code {install.ExitCode}", new Exception(install.StandardOutput + install.StandardError));
                return new(FfmpegSetupStatus.Failed);
            }

            progress?.Report(0.9);
            // The folder is stored and saved before the check. It is kept even when FFmpeg then
            // fails to answer from there.
            _settings.Current.FfmpegPath = WingetLinksFolder;
            await _settings.SaveAsync();
            var available = await _ffmpeg.IsAvailableAsync();
            progress?.Report(1);
            _log.Info("FFmpeg installed with winget; available=" + available);
            return new(available ? FfmpegSetupStatus.Installed : FfmpegSetupStatus.Failed);
        }
        catch (OperationCanceledException)
        {
            return new(FfmpegSetupStatus.Cancelled);
        }
        catch (Exception ex)
        {
            _log.Error("FFmpeg setup failed", ex);
            return new(FfmpegSetupStatus.Failed);
        }
    }

    /// <summary>
    /// Starts winget by name from PATH, not from the FFmpeg folder chosen in settings.
    /// </summary>
    private static Task<FfmpegRunResult> RunWingetAsync(string[] arguments, CancellationToken cancellationToken) =>
        FfmpegService.RunProcessAsync(FfmpegService.CreateStartInfoFor("winget", arguments), cancellationToken);
}
