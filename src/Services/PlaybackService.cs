/*
 * Plays the original or the processed file of an item through a single WPF MediaPlayer. When
 * loudness matching is on, it turns the louder version down to the quieter one's integrated
 * loudness so the two can be compared fairly.
 */
using System.IO;
using System.Windows.Media;
using AudioFinish.Models;

namespace AudioFinish.Services;

public sealed class PlaybackService : IDisposable
{
    private readonly MediaPlayer _player = new();
    private string? _currentPath;
    private string? _currentItemSourcePath;
    private TimeSpan _pendingPosition;

    public PlaybackService()
    {
        // Opening is asynchronous, so a position saved before Open is applied here once the media
        // has opened, and then cleared.
        _player.MediaOpened += (_, _) =>
        {
            if (_pendingPosition > TimeSpan.Zero)
                _player.Position = _pendingPosition;

            _pendingPosition = TimeSpan.Zero;
        };
    }

    public bool IsPlaying { get; private set; }
    public TimeSpan Position => _player.Position;
    public TimeSpan Duration => _player.NaturalDuration.HasTimeSpan
        ? _player.NaturalDuration.TimeSpan
        : TimeSpan.Zero;

    public void Play(AudioFileItem item, bool processed, bool matchLoudness)
    {
        var path = processed ? item.OutputPath : item.SourcePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        // Switching between the original and processed file of the same item keeps the playhead,
        // while a different item starts from zero.
        var sourceChanged = !item.SourcePath.Equals(_currentItemSourcePath, StringComparison.OrdinalIgnoreCase);
        var position = sourceChanged ? TimeSpan.Zero : _player.Position;

        // The player reopens only when the path changes; replaying the same file just resumes with
        // the volume recomputed.
        if (!path.Equals(_currentPath, StringComparison.OrdinalIgnoreCase))
        {
            _pendingPosition = position;
            _player.Open(new Uri(path));
            _currentPath = path;
            _currentItemSourcePath = item.SourcePath;
        }

        _player.Volume = ComputeComparisonVolume(item, processed, matchLoudness);
        _player.Play();
        IsPlaying = true;
    }

    public void Pause()
    {
        _player.Pause();
        IsPlaying = false;
    }

    public void Stop()
    {
        _player.Stop();
        IsPlaying = false;
    }

    public void Seek(TimeSpan position) => _player.Position = position;

    public void Dispose() => _player.Close();

    private static double ComputeComparisonVolume(AudioFileItem item, bool processed, bool match)
    {
        // Without matching, or without both loudness measurements, playback is at full volume.
        if (!match || item.ProcessingResult is null)
            return 1;

        var originalLoudness = item.ProcessingResult.Before.IntegratedLufs;
        var processedLoudness = item.ProcessingResult.After.IntegratedLufs;
        if (originalLoudness is null || processedLoudness is null)
            return 1;

        // The target is the quieter version, so the gain only ever attenuates, e.g. original -20
        // and processed -14 LUFS gives processed 10^(-6/20) ≈ 0.50 and original 1.0.
        var targetLoudness = Math.Min(originalLoudness.Value, processedLoudness.Value);
        var currentLoudness = processed ? processedLoudness.Value : originalLoudness.Value;
        return Math.Clamp(Math.Pow(10, (targetLoudness - currentLoudness) / 20.0), 0.0, 1.0);
    }
}
