/*
 * Collects pushed lyric lines with their elapsed times, dropping immediate repeats, and turns them
 * into LRC text. Every access to the list happens under one lock, so Record can run on one thread
 * while Snapshot or Consume run on another. Consume and Finish return the text and empty the list;
 * Reset only empties it.
 */
using System.Globalization;
using System.Text;

namespace PotatoMusic.Core.Lyrics;

/// <summary>
/// 推送歌词的投送端把当前歌词行放在标题（minm）里：记下每次变化的行和当时的进度。
/// 一首歌里标题从不变化时那只是标题，所以不足两行不同的文本不算歌词。
/// </summary>
public sealed class LyricsRecorder
{
    readonly object _lock = new();
    readonly List<LyricLine> _lines = [];

    public void Record(string text, double? elapsed)
    {
        var line = text.Trim();
        lock (_lock)
        {
            // The comparison uses trimmed text, so " Title " after "Title" counts as a repeat and
            // the first elapsed time is kept.
            if (_lines.Count > 0 && _lines[^1].Text == line) return;
            _lines.Add(new LyricLine(elapsed, line));
        }
    }

    public Lyrics? Snapshot()
    {
        lock (_lock) return _lines.Count < 2 ? null : new Lyrics(_lines.ToList());
    }

    /// <summary>取出当前的 LRC 文本并清空；不足两行时为 null。</summary>
    public string? Consume()
    {
        lock (_lock)
        {
            var text = _lines.Count < 2 ? null : ToLrc(_lines);
            // The list is cleared even when fewer than two lines were held, so the next song
            // starts with an empty list.
            _lines.Clear();
            return text;
        }
    }

    /// <summary>会话结束时取出剩下的歌词。</summary>
    public string? Finish() => Consume();

    public void Reset()
    {
        lock (_lock) _lines.Clear();
    }

    static string ToLrc(List<LyricLine> lines)
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            if (line.Time is double t)
            {
                // Works in rounded centiseconds: 61.257 s becomes 6126, which is written as
                // [01:01.26]; negative times are clamped to zero.
                var cs = (long)Math.Round(Math.Max(t, 0) * 100);
                sb.Append(CultureInfo.InvariantCulture, $"[{cs / 6000:00}:{cs / 100 % 60:00}.{cs % 100:00}]");
            }
            sb.Append(line.Text).Append('\n');
        }
        return sb.ToString();
    }
}
