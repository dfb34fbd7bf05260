/*
 * Holds lyric lines and finds the line that is current at a playback position. Parse turns LRC
 * text into lines sorted by time, or into untimed lines when no time tag appears anywhere. IndexAt
 * only answers when every line carries a time.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PotatoMusic.Core.Lyrics;

/// <summary>一行歌词；Time 为 null 表示不带时间。</summary>
public sealed record LyricLine(double? Time, string Text);

/// <summary>一首歌的歌词：带时间（LRC）或纯文本。</summary>
public sealed partial class Lyrics
{
    public Lyrics(IReadOnlyList<LyricLine> lines) => Lines = lines;

    public IReadOnlyList<LyricLine> Lines { get; }
    public bool IsSynced => Lines.Count > 0 && Lines.All(l => l.Time.HasValue);
    public bool IsEmpty => Lines.Count == 0;

    /// <summary>时间不晚于 seconds 的最后一行；在第一行之前或不带时间时为 null。</summary>
    public int? IndexAt(double seconds)
    {
        if (!IsSynced) return null;
        int? index = null;
        // A linear scan that stops at the first later line, so it relies on Lines being sorted as
        // Parse leaves them: with times 1, 12.5 and 60 s, a position of 59.9 gives index 1.
        for (int i = 0; i < Lines.Count && Lines[i].Time <= seconds; i++) index = i;
        return index;
    }

    /// <summary>
    /// 解析 [mm:ss.xx]歌词 行；一行可有多个时间标签，结果按时间排序。
    /// 没有任何时间标签时按纯文本歌词处理。
    /// </summary>
    public static Lyrics Parse(string lrc)
    {
        var timed = new List<LyricLine>();
        var plain = new List<LyricLine>();
        foreach (var raw in lrc.Split('\n'))
        {
            var line = raw.Trim();
            var tags = TimeTag().Matches(line);
            // All tags are stripped, so "[00:01.00][01:00.00]First" yields one text that is shared
            // by two timed lines.
            var text = TimeTag().Replace(line, "").Trim();
            if (tags.Count == 0)
            {
                // Header tags such as [ti:...] are dropped; any other untagged text is kept as an
                // untimed line.
                if (line.Length > 0 && !MetaTag().IsMatch(line)) plain.Add(new LyricLine(null, line));
                continue;
            }
            foreach (Match tag in tags)
            {
                // "[01:02.5]" gives 62.5 s; the invariant culture makes the decimal point parse
                // the same on every locale.
                var seconds = int.Parse(tag.Groups[1].Value) * 60 +
                              double.Parse(tag.Groups[2].Value, CultureInfo.InvariantCulture);
                timed.Add(new LyricLine(seconds, text));
            }
        }
        // Once any tag is found, untimed lines are discarded; OrderBy is stable, so lines with
        // equal times keep their order in the file.
        return new Lyrics(timed.Count > 0 ? timed.OrderBy(l => l.Time).ToList() : plain);
    }

    [GeneratedRegex(@"\[(\d+):(\d+(?:\.\d+)?)\]")]
    private static partial Regex TimeTag();

    /// <summary>[ar:...]、[ti:...] 之类的头部标签。</summary>
    [GeneratedRegex(@"^\[[a-zA-Z]+:.*\]$")]
    private static partial Regex MetaTag();
}
