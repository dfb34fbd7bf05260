/*
 * Keeps an on-disk catalog of audio files under a root folder. The constructor loads a JSON index
 * keyed by relative path. Rescan rebuilds Songs from the files and prunes the index to them, and
 * Save writes the index back after copying each song's Recorded flag into its entry. Song objects
 * share their Categories list with their index entry, so category edits need only a Save. Recorded
 * is copied rather than shared, so MarkRecorded and Save sync it explicitly.
 */
using System.Text.Json;
using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Library;

/// <summary>
/// 本地曲库：扫描根目录下的音频文件；歌曲 Id、分类和“录制”标记按相对路径保存在根目录的索引文件里。
/// </summary>
public sealed class MusicLibrary
{
    const string IndexFileName = "potato-library.json";
    public static readonly string[] AudioExtensions = [".flac", ".mp3", ".m4a", ".wav", ".aac", ".wma"];

    sealed class Entry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public List<string> Categories { get; set; } = [];
        public bool Recorded { get; set; }
    }

    /// <summary>
    /// Case-insensitive keys. The constructor re-wraps the deserialized dictionary because
    /// JsonSerializer builds it with the default comparer.
    /// </summary>
    Dictionary<string, Entry> _index = new(StringComparer.OrdinalIgnoreCase);

    public MusicLibrary(string root)
    {
        Root = root;
        var path = IndexPath;
        if (!File.Exists(path)) return;
        // A malformed index file makes JsonSerializer throw out of the constructor.
        var saved = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
        if (saved != null) _index = new(saved, StringComparer.OrdinalIgnoreCase);
    }

    public string Root { get; }
    public IReadOnlyList<Song> Songs { get; private set; } = [];
    string IndexPath => Path.Combine(Root, IndexFileName);

    /// <summary>重新扫描根目录；已不存在的文件从索引中去掉。</summary>
    public void Rescan()
    {
        var songs = new List<Song>();
        // A fresh index, so entries for files no longer on disk drop out. Existing entries are
        // reused, so Ids and categories survive.
        var index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var files = Directory.Exists(Root)
            ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
            : Enumerable.Empty<string>();
        foreach (var file in files)
        {
            var rel = Path.GetRelativePath(Root, file);
            // A file new to the index gets a fresh Guid here, which persists only after the next
            // Save.
            var entry = _index.GetValueOrDefault(rel) ?? new Entry();
            index[rel] = entry;
            var tags = ReadTags(file);
            songs.Add(new Song
            {
                Id = entry.Id,
                RelativePath = rel,
                FileTime = File.GetLastWriteTime(file),
                Title = tags?.Title ?? "",
                Artist = tags?.Artist ?? "",
                Album = tags?.Album ?? "",
                Duration = tags is { SampleRate: > 0 } ? tags.TotalSamples / (double)tags.SampleRate : 0,
                // 与索引共用同一个列表：界面改分类后 Save 即可保存。
                Categories = entry.Categories,
                Recorded = entry.Recorded,
            });
        }
        // Entries added by MarkRecorded for files not on disk at this point are dropped too.
        _index = index;
        Songs = songs;
    }

    public void Save()
    {
        foreach (var song in Songs)
        {
            // Songs whose path isn't in the index are skipped.
            if (_index.TryGetValue(song.RelativePath, out var entry)) entry.Recorded = song.Recorded;
        }
        Directory.CreateDirectory(Root);
        // Writes the whole index, including MarkRecorded entries that have no scanned song yet.
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(_index));
    }

    /// <summary>标记为本程序录制的文件（不要求已扫描过）。</summary>
    public void MarkRecorded(string relativePath)
    {
        // Creates the entry if it is missing. A later Rescan that finds the file reuses this
        // entry, so the flag carries over.
        if (!_index.TryGetValue(relativePath, out var entry)) _index[relativePath] = entry = new Entry();
        entry.Recorded = true;
        // Case-insensitive, matching the index's comparer.
        foreach (var song in Songs.Where(s => string.Equals(s.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)))
            song.Recorded = true;
    }

    /// <summary>把所有录制的歌曲转为本地歌曲并保存；返回转了多少首。Songs 保持最新。</summary>
    public int MoveRecordingsToLocal()
    {
        // Rescan first, so recordings marked but not yet scanned become songs and are counted.
        Rescan();
        var moved = 0;
        foreach (var song in Songs.Where(s => s.Recorded))
        {
            song.Recorded = false;
            moved++;
        }
        // Saves only when something changed. Save copies the cleared flags into the index.
        if (moved > 0) Save();
        return moved;
    }

    static FlacMetadata? ReadTags(string file)
    {
        // Tags are read only from FLAC files. Other formats return null and get empty titles.
        if (!string.Equals(Path.GetExtension(file), ".flac", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return FlacMetadataReader.ReadBasic(stream);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
