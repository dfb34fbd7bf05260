/*
 * Reads and writes the .lrc file that sits beside an audio file. Writes use UTF-8 without a
 * byte-order mark, and a file that parses to no lines is treated like a missing one.
 */
using System.Text;

namespace PotatoMusic.Core.Lyrics;

/// <summary>歌词旁车文件（与音频同名的 .lrc）。</summary>
public static class LyricsStore
{
    public static string SidecarPath(string audioPath) => Path.ChangeExtension(audioPath, ".lrc");

    public static void Write(string text, string path) => File.WriteAllText(path, text, new UTF8Encoding(false));

    /// <summary>文件不存在或为空时返回 null。</summary>
    public static Lyrics? Load(string path)
    {
        if (!File.Exists(path)) return null;
        var lyrics = Lyrics.Parse(File.ReadAllText(path));
        return lyrics.IsEmpty ? null : lyrics;
    }
}
