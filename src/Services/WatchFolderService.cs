/*
 * Watches one input folder, not its subfolders, for created or renamed files with supported
 * extensions, and skips anything under the output folder. Each event starts its own task, but a
 * one-slot gate makes the tasks run one at a time. Each task waits until the file is stable and
 * skips it if its signature is already recorded. It then calls the processor and records the file
 * only when the processor returns true. Start always stops any earlier watch first, and Stop
 * cancels pending waits through the token source.
 */
using AudioFinish.Models;
using System.IO;
namespace AudioFinish.Services;
public sealed class WatchFolderService:IDisposable
{
    private readonly LogService _log; private readonly WatchProcessingState _state; private System.IO.FileSystemWatcher? _watcher;
    /// <summary>
    /// Only these extensions are accepted, compared case-insensitively; any other file is ignored.
    /// </summary>
    private static readonly HashSet<string> Extensions=new(StringComparer.OrdinalIgnoreCase){".wav",".mp3",".flac",".aac",".m4a"};
    private CancellationTokenSource? _cts; private string? _outputFolder; private Func<string,Task<bool>>? _processor;
    private readonly SemaphoreSlim _gate=new(1,1);
    public WatchFolderService(LogService log,string? stateFile=null){_log=log;AppPaths.EnsureCreated();_state=new(stateFile);}
    public void Start(WatchFolderSettings settings,Func<string,Task<bool>> processor)
    {
        // A disabled setting, a blank path or a missing folder leaves the service stopped after
        // the Stop call.
        Stop(); if(!settings.Enabled||string.IsNullOrWhiteSpace(settings.InputFolder)||!Directory.Exists(settings.InputFolder))return;
        // Stored as a full path so that IsInsideOutput compares absolute paths.
        _outputFolder=string.IsNullOrWhiteSpace(settings.OutputFolder)?null:Path.GetFullPath(settings.OutputFolder);
        _processor=processor;_cts=new();
        // Only Created and Renamed are subscribed, so writes to a file that already exists do not
        // start processing.
        _watcher=new(Path.GetFullPath(settings.InputFolder)){IncludeSubdirectories=false,NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite};
        _watcher.Created+=OnCandidate;
        _watcher.Renamed+=OnRenamed;
        _watcher.EnableRaisingEvents=true;
        _log.Info("Watch Folder started: "+settings.InputFolder);
    }
    public void Stop(){_cts?.Cancel();_cts?.Dispose();_cts=null;if(_watcher is not null){_watcher.EnableRaisingEvents=false;_watcher.Created-=OnCandidate;_watcher.Renamed-=OnRenamed;_watcher.Dispose();_watcher=null;_log.Info("Watch Folder stopped");}}
    private void OnCandidate(object sender,FileSystemEventArgs e)=>HandleCandidateAsync(e.FullPath,_cts?.Token??System.Threading.CancellationToken.None);
    private void OnRenamed(object sender,RenamedEventArgs e)=>HandleCandidateAsync(e.FullPath,_cts?.Token??System.Threading.CancellationToken.None);
    private async Task HandleCandidateAsync(string path,CancellationToken token)
    {
        // Only user-supported media files may enter the processing pipeline.  Files already inside
        // the configured output folder are ignored so processed output is never fed back into the
        // watcher as a new candidate.
        if(!Extensions.Contains(Path.GetExtension(path))||IsInsideOutput(path))return;
        // Records whether the gate was taken, so a cancellation during WaitAsync does not release
        // a slot it never acquired.
        var entered=false;
        try
        {
            await _gate.WaitAsync(token);
            entered=true;
            if(!await WaitForStableFileAsync(path,token)){_log.Info("Watch file never became stable: "+path);return;}
            // Checked after the file is stable, so the signature uses the final size and write
            // time. A file with the same path, size and time is skipped, while a changed file is
            // processed again.
            if(_state.Contains(path))return;
            _log.Info("Watch file stable: "+path);
            // When the processor returns false, the file stays unrecorded and a later event for it
            // can retry. A finished file is recorded even if the watch stops meanwhile.
            if(_processor is not null&&await _processor(path))await _state.MarkProcessedAsync(path);
        }catch(OperationCanceledException)
        {
            // WatchFolderService can be stopped/disposed while a stable-file wait is in progress.
            // Treat that expected shutdown as a normal cancellation, not as a processing failure.
            return;
        }
        catch(Exception exception)
        {
            _log.Error("Watch Folder processing failed: "+path,exception);
        }finally
        {
            // A task still running the processor when the service is disposed finds the gate gone.
            if(entered)try{_gate.Release();}catch(ObjectDisposedException){}
        }
    }
    /// <summary>
    /// Polls every delayMilliseconds for up to 30 attempts. A check counts when the file opens for
    /// reading and its size and last-write time match the previous check. With the defaults,
    /// success needs one reading plus three matching ones, about three seconds at least. It gives
    /// up after about thirty seconds. A missing file waits without resetting the count, while an
    /// open failure resets it to zero. An empty file never succeeds.
    /// </summary>
    public static async Task<bool> WaitForStableFileAsync(string path,CancellationToken token,int stableChecks=3,int delayMilliseconds=1000)
    {
        long? priorSize=null;DateTime? priorWrite=null;int stable=0;
        for(int attempt=0;attempt<30;attempt++)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var info=new FileInfo(path);if(!info.Exists){await Task.Delay(delayMilliseconds,token);continue;}
                using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
                stable=priorSize==info.Length&&priorWrite==info.LastWriteTimeUtc?stable+1:0;
                priorSize=info.Length;priorWrite=info.LastWriteTimeUtc;
                if(info.Length>0&&stable>=stableChecks)return true;
            }catch(IOException){stable=0;}catch(UnauthorizedAccessException){stable=0;}
            await Task.Delay(delayMilliseconds,token);
        }
        return false;
    }
    /// <summary>
    /// A separator is appended so that a sibling folder such as "Out2" is not taken as inside
    /// "Out"; case is ignored.
    /// </summary>
    private bool IsInsideOutput(string path)=>_outputFolder is not null&&Path.GetFullPath(path).StartsWith(_outputFolder.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    public void Dispose()
    {
        Stop();
        // The gate is disposed only after Stop has cancelled pending waits; a processor already
        // running is not waited for.
        _gate.Dispose();
    }
}
