/*
 * Drives the auto-finish command end to end on generated media, then checks the queue item, its
 * measured output, and the view model's rows and status text. Each test starts a TestApp with
 * analysis on import turned off, so the command does the analysing itself. Most tests add paths
 * and await the command to completion. The cancel test instead fires the command and polls the
 * item status, so it can cancel while the job is running.
 */
using AudioFinish.Models;
using AudioFinish.Services;

namespace AudioFinish.Tests;

public sealed class AutoFinishTests
{
    [Fact]
    public async Task AutoFinish_WavProfileWritesA48kHz24BitWavAtTargetThatPasses()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        // A 9-second tone after 1 s of silence; the analysis test shows this adds up to about 10 s
        // of audio.
        await vm.AddPathsAsync([app.Tone("voice.wav", 9, leadingSilenceMs: 1000)]);

        await app.RunAsync(vm.AutoFinishCommand);

        var item = vm.Items[0];
        Assert.Equal((QueueStatus.Completed, ComplianceStatus.Pass), (item.Status, item.ResultStatus));
        // The output lands in a Finished folder beside the source, named from the source name plus
        // the selected profile's name.
        Assert.Equal(Path.Combine(app.Folder, "Finished", "voice_Apple Music -16 LUFS.wav"), item.OutputPath);
        var output = item.CurrentAnalysis!;
        Assert.Equal(item.OutputPath, output.FilePath);
        Assert.Equal((48000, 24, AudioFileFormat.Wav), (output.SampleRate, output.BitDepth!.Value, ComplianceService.DetectFormat(output)));
        // The written file must measure within one unit of −16 LUFS.
        Assert.InRange(output.IntegratedLufs!.Value, -17, -15);
        // The verdict comes from the processed file, not the source.
        Assert.True(item.ComplianceUsesProcessedOutput);
        Assert.Contains(vm.ActionRows, x => x.Action == "Integrated loudness" && x.After == $"{output.IntegratedLufs:0.0} LUFS");
        Assert.Contains(vm.RuleRows, x => x.Rule == "True peak" && x.Status == "Pass");
        Assert.Equal("Auto finish complete.", vm.StatusMessage);
    }

    [Fact]
    public async Task AutoFinish_Mp3ProfileWritesAnMp3()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        var mp3 = vm.SelectedProfile!.Duplicate("MP3 delivery");
        // An MP3-only copy of the selected profile with no bit depth; saving it also selects it,
        // so the run below uses it.
        mp3.AllowedFormats = [AudioFileFormat.Mp3];
        mp3.BitDepth = null;
        await vm.SaveProfileAsync(mp3);
        await vm.AddPathsAsync([app.Tone("voice.wav")]);

        await app.RunAsync(vm.AutoFinishCommand);

        var item = vm.Items[0];
        Assert.EndsWith(".mp3", item.OutputPath);
        Assert.Equal(AudioFileFormat.Mp3, ComplianceService.DetectFormat(item.CurrentAnalysis!));
        Assert.Equal(ComplianceStatus.Pass, item.ResultStatus);
    }

    [Fact]
    public async Task AutoFinish_VideoKeepsItsStreamCopiedAndPassesTheSyncCheck()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        // Three seconds of 160x120 test picture at 25 fps in H.264, with a 44.1 kHz sine encoded
        // as AAC.
        var video = app.Make("clip.mp4",
            "-f lavfi -i testsrc=duration=3:size=160x120:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100:duration=3 -c:v libx264 -c:a aac -shortest");
        await vm.AddPathsAsync([video]);

        await app.RunAsync(vm.AutoFinishCommand);

        var item = vm.Items[0];
        Assert.Equal(ComplianceStatus.Pass, item.ResultStatus);
        Assert.EndsWith(".mp4", item.OutputPath);
        var result = item.ProcessingResult!;
        Assert.True(result.IsVideo);
        Assert.Equal("h264", result.After.VideoCodec);
        // The audio is resampled from 44.1 kHz to 48 kHz while the video stream is copied
        // untouched, and the audio length may drift by at most 100 ms.
        Assert.Equal(48000, result.After.SampleRate);
        Assert.InRange(Math.Abs(result.AudioDurationDeltaMilliseconds!.Value), 0, 100);
        Assert.Contains(result.Actions, x => x.Key == "VideoStreamCopy" && x.After == "Copied unchanged");
        Assert.Contains(result.Actions, x => x.Key == "VideoSync");
    }

    [Fact]
    public async Task AutoFinish_RefusesSilenceAsUnmeasurableAndLeavesNoOutput()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        // Three seconds of digital silence has no measurable loudness.
        await vm.AddPathsAsync([app.Make("silence.wav", "-f lavfi -i anullsrc=r=48000:cl=stereo -t 3")]);

        await app.RunAsync(vm.AutoFinishCommand);

        var item = vm.Items[0];
        Assert.Equal((QueueStatus.Failed, "ErrorLoudnessUnmeasurable"), (item.Status, item.ErrorMessageKey));
        // Passes when the Finished folder is absent or empty.
        Assert.False(Directory.Exists(Path.Combine(app.Folder, "Finished")) && Directory.EnumerateFiles(Path.Combine(app.Folder, "Finished")).Any());
    }

    [Fact]
    public async Task Cancel_StopsTheBatchAndMarksTheCurrentItem()
    {
        using var app = await TestApp.StartAsync("""{ "AutoAnalyzeOnImport": false }""");
        var vm = app.ViewModel;
        // A 120-second tone keeps the job busy long enough to cancel it during analysis.
        await vm.AddPathsAsync([app.Tone("long.wav", 120)]);

        // Execute returns at once instead of being awaited, so the test can cancel while the job
        // runs.
        vm.AutoFinishCommand.Execute(null);
        await TestApp.WaitUntilAsync(() => vm.Items[0].Status == QueueStatus.Analyzing);
        vm.CancelCommand.Execute(null);
        await TestApp.WaitUntilAsync(() => !vm.IsBusy);

        Assert.Equal(QueueStatus.Cancelled, vm.Items[0].Status);
        Assert.Equal("The operation was cancelled.", vm.StatusMessage);
    }
}
