/*
 * Keeps a set of processed-file signatures in a JSON file, which is read once at construction and
 * rewritten on every mark.
 */
using AudioFinish.Models;
using System.IO;
using System.Text.Json;
namespace AudioFinish.Services;
public sealed class WatchProcessingState
{
    private readonly string _stateFile;private readonly HashSet<string> _processed;
    /// <summary>
    /// An unreadable or corrupt state file starts an empty set, and entries compare without regard
    /// to case.
    /// </summary>
    public WatchProcessingState(string? stateFile=null){_stateFile=stateFile??AppPaths.WatchStateFile;try{_processed=File.Exists(_stateFile)?(JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(_stateFile))??new()).ToHashSet(StringComparer.OrdinalIgnoreCase):new(StringComparer.OrdinalIgnoreCase);}catch{_processed=new(StringComparer.OrdinalIgnoreCase);}}
    public bool Contains(string path)=>_processed.Contains(CreateSignature(path));
    /// <summary>
    /// Adds the signature, then writes the whole set to a temporary file and moves it over the
    /// state file.
    /// </summary>
    public async Task MarkProcessedAsync(string path,CancellationToken token=default){_processed.Add(CreateSignature(path));Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);var temp=_stateFile+".tmp";await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(_processed),token);File.Move(temp,_stateFile,true);}
    /// <summary>
    /// Joins the upper-cased full path, the length and the UTC write ticks, so an edited file with
    /// a new size or time counts as unprocessed.
    /// </summary>
    public static string CreateSignature(string path){var info=new FileInfo(path);return $"{Path.GetFullPath(path).ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";}
}
