/*
 * Plain data for one item of a NAS directory listing; NasPath.Sort orders these with folders
 * first, then by Modified or Name.
 */
namespace PotatoMusic.Core.Library;

/// <summary>NAS 目录中的一项。RelativePath 相对共享根，以 / 分隔。</summary>
public sealed class NasEntry
{
    public string Name { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
}
