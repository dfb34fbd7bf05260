/*
 * Keeps NAS-relative paths in one canonical form and orders directory listings. The canonical form
 * is slash-separated, with no leading, trailing or doubled slashes, and the root is the empty
 * string. Combine builds on NormalizeRelative, so any mix of separators in either part comes out
 * in that form.
 */
namespace PotatoMusic.Core.Library;

/// <summary>NAS 相对路径（/ 分隔，根为空串）的规整、拼接与排序。</summary>
public static class NasPath
{
    /// <summary>反斜杠转 /，去掉首尾和重复的 /；根为 ""。</summary>
    public static string NormalizeRelative(string? path) =>
        string.Join('/', (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The extra slash is harmless because normalization drops empty segments: "music/" and
    /// "/pop/a.flac" give "music/pop/a.flac".
    /// </summary>
    public static string Combine(string a, string b) => NormalizeRelative(a + "/" + b);

    /// <summary>文件夹在前；field 为 "time" 时按修改时间，否则按名称（忽略大小写）。</summary>
    public static IEnumerable<NasEntry> Sort(IEnumerable<NasEntry> entries, string field, bool ascending)
    {
        // Descending on a bool puts true first, so folders lead; the ThenBy keys then order
        // entries within each group.
        var folders = entries.OrderByDescending(e => e.IsDirectory);
        return field == "time"
            ? ascending ? folders.ThenBy(e => e.Modified) : folders.ThenByDescending(e => e.Modified)
            : ascending ? folders.ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                        : folders.ThenByDescending(e => e.Name, StringComparer.OrdinalIgnoreCase);
    }
}
