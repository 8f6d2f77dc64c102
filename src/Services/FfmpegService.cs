/*
 * Starts FFmpeg's tools as child processes: from the folder chosen in settings when one is set,
 * else by name from PATH. Output and error are captured in full, a cancelled run kills the process
 * tree, and a non-zero exit can be turned into an FfmpegException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace AudioFinish.Services;

public sealed class FfmpegException : Exception
{
    public FfmpegException(string message, int exitCode, string standardError) : base(message)
    {
        ExitCode = exitCode;
        StandardError = standardError;
    }

    public int ExitCode { get; }
    public string StandardError { get; }
}

public sealed record FfmpegRunResult(int ExitCode, string StandardOutput, string StandardError);

public sealed class FfmpegService
{
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public FfmpegService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// tool is "ffmpeg" or "ffprobe"; the .exe suffix is added only on Windows.
    /// </summary>
    public ProcessStartInfo CreateStartInfo(string tool, IEnumerable<string> arguments)
    {
        var file = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        var folder = _settings.Current.FfmpegPath;
        return CreateStartInfoFor(string.IsNullOrWhiteSpace(folder) ? file : Path.Combine(folder, file), arguments);
    }

    /// <summary>Captured output and error, no shell and no window.</summary>
    internal static ProcessStartInfo CreateStartInfoFor(string fileName, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    public async Task<FfmpegRunResult> RunAsync(string tool, IEnumerable<string> arguments, CancellationToken cancellationToken = default, bool throwOnError = false)
    {
        var result = await RunProcessAsync(CreateStartInfo(tool, arguments), cancellationToken);
        if (throwOnError && result.ExitCode != 0)
        {
            var exception = new FfmpegException($"{tool} exited with code {result.ExitCode}.", result.ExitCode, result.StandardError);
            _log.Error(exception.Message, new Exception(result.StandardError));
            throw exception;
        }
        return result;
    }

    /// <summary>
    /// Both tools must answer -version; a tool that cannot be started counts as unavailable.
    /// </summary>
    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            foreach (var tool in new[] { "ffmpeg", "ffprobe" })
                if ((await RunAsync(tool, ["-version"])).ExitCode != 0) return false;
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            _log.Info("FFmpeg is not available: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs a prepared process to its end, reading output and error together so neither pipe can
    /// fill up. Cancellation kills the process tree and then throws OperationCanceledException.
    /// </summary>
    internal static async Task<FfmpegRunResult> RunProcessAsync(ProcessStartInfo info, CancellationToken cancellationToken)
    {
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + info.FileName);
        using var registration = cancellationToken.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        });
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.WaitForExitAsync(CancellationToken.None);
        var result = new FfmpegRunResult(process.ExitCode, await output, await error);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }
}
