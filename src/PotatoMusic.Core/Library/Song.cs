/*
 * Describes one library song, local or on a NAS site, and derives its display strings and file
 * location from stored fields. A local song resolves from RelativePath under the library root. A
 * remote song uses AbsolutePath, which is filled in after resolution and can still be null.
 */
namespace PotatoMusic.Core.Library;

/// <summary>曲库中的一首歌：本地文件（相对曲库根目录）或 NAS 上的远程文件。</summary>
public sealed class Song
{
    /// <summary>保存在曲库索引里，重新扫描后不变。</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string RelativePath { get; init; } = "";
    public string FileName => Path.GetFileName(RelativePath);
    public DateTime FileTime { get; init; }
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    /// <summary>秒；0 表示未知。</summary>
    public double Duration { get; init; }
    public List<string> Categories { get; init; } = [];
    public bool Recorded { get; set; }
    public Guid? RemoteSiteId { get; init; }
    /// <summary>远程歌曲解析出的完整路径（NAS 的 UNC 路径或下载后的本地路径）。</summary>
    public string? AbsolutePath { get; set; }

    public bool IsRemote => RemoteSiteId.HasValue;
    public string DisplayTitle => Title.Length > 0 ? Title : Path.GetFileNameWithoutExtension(FileName);
    public string SubtitleText => string.Join(" · ", new[] { Artist, Album }.Where(s => s.Length > 0));
    /// <summary>
    /// Seconds are truncated and split into minutes and zero-padded seconds: 215.5 gives "3:35",
    /// 1.5 gives "0:01", and 0 gives an empty string.
    /// </summary>
    public string DurationText => Duration > 0 ? $"{(int)Duration / 60}:{(int)Duration % 60:00}" : "";
    public string LyricsRelativePath => Path.ChangeExtension(RelativePath, ".lrc");

    /// <summary>
    /// A remote song with no AbsolutePath yet gives an empty string, never a path under root.
    /// </summary>
    public string ResolvePath(string root) => IsRemote ? AbsolutePath ?? "" : Path.Combine(root, RelativePath);
}
