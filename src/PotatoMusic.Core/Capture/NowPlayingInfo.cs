/*
 * Gathers now-playing track text from two sources, a binary plist message and a list of DMAP
 * items, into one NowPlayingInfo. That result can then build a new TrackInfo or update an existing
 * one. Parse decodes the plist, ignores messages whose type is present but is not
 * updateMRNowPlayingInfo, and finds each key anywhere in the tree with DeepGet. FromDmap reads
 * three text codes and a millisecond duration. ExtractName cleans artist and title before
 * MakeTrack creates a track or Merge overwrites only the fields that carry a value.
 */
using System.Buffers.Binary;
using System.Text;
using PotatoMusic.Core.Support;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// 正在播放的曲目文本元数据。把 now_playing plist 和 DMAP 内容帧两种来源
/// 折叠成同一个形状，再转成 / 合并进 TrackInfo。
/// </summary>
public sealed class NowPlayingInfo
{
    /// <summary>
    /// Plist keys are this prefix plus a field name, e.g. Prefix + "Title".
    /// </summary>
    const string Prefix = "kMRMediaRemoteNowPlayingInfo";

    /// <summary>内容项 id（ContentItemIdentifier）。</summary>
    public string? Id { get; init; }
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    /// <summary>plist 的 type 字段；DMAP 来源为 "dmap-text"。</summary>
    public string Command { get; init; } = "";
    /// <summary>params.type。</summary>
    public string ParamType { get; init; } = "";
    /// <summary>params.mergePolicy。</summary>
    public string MergePolicy { get; init; } = "";
    public double? Duration { get; init; }
    /// <summary>播放进度；缺席时为 null。</summary>
    public double? Elapsed { get; init; }
    /// <summary>封面 id。</summary>
    public string? ArtworkId { get; init; }
    public byte[]? Artwork { get; init; }

    public static NowPlayingInfo? Parse(byte[] raw)
    {
        object? root = BinaryPlist.TryParse(raw);
        if (root is null)
        {
            Log.Warn($"[copl] plist 解析失败（{raw.Length} 字节）");
            return null;
        }

        string? type = Text(DeepGet(root, "type"));
        // A plist with no type field is accepted, and Command then becomes "".
        if (type != null && type != "updateMRNowPlayingInfo")
        {
            return null; // 其他类型的消息与曲目状态无关
        }

        // DeepGet returns the first match of a depth-first search, so a key nested at any depth
        // counts.
        string? id = Text(DeepGet(root, Prefix + "ContentItemIdentifier"));
        string? title = Text(DeepGet(root, Prefix + "Title"));
        string? artist = Text(DeepGet(root, Prefix + "Artist"));
        string? album = Text(DeepGet(root, Prefix + "Album"));
        double? duration = Number(DeepGet(root, Prefix + "Duration"));
        double? elapsed = Number(DeepGet(root, Prefix + "ElapsedTime"));
        string? artworkId = Text(DeepGet(root, Prefix + "ArtworkIdentifier"));
        // Artwork is taken only when the value is raw bytes; any other type leaves it null.
        byte[]? artwork = DeepGet(root, Prefix + "ArtworkData") as byte[];
        object? parameters = DeepGet(root, "params");
        // These lookups search only inside the params value, so a top-level "type" is not picked
        // up here.
        string paramType = parameters is null ? "" : Text(DeepGet(parameters, "type")) ?? "";
        string mergePolicy = parameters is null ? "" : Text(DeepGet(parameters, "mergePolicy")) ?? "";

        // 标题或 id 至少要有一个。
        if (id is null && title is null)
        {
            return null;
        }

        return new NowPlayingInfo
        {
            Id = id,
            Title = title ?? "",
            Artist = artist ?? "",
            Album = album ?? "",
            Command = type ?? "",
            ParamType = paramType,
            MergePolicy = mergePolicy,
            Duration = duration,
            Elapsed = elapsed,
            ArtworkId = artworkId,
            Artwork = artwork,
        };
    }

    /// <summary>
    /// 从 DMAP 内容帧提取标题/艺术家/专辑（minm/asar/asal）和时长（astm，毫秒）。
    /// 三个文本字段都没有时返回 null。
    /// </summary>
    public static NowPlayingInfo? FromDmap(IReadOnlyList<DmapItem> items)
    {
        // A missing code gives null, but a present empty item gives "", which counts as present in
        // the check below.
        string? Str(string code)
            => DmapParser.Find(items, code) is { } item ? Encoding.UTF8.GetString(item.Data) : null;

        string? title = Str("minm");
        string? artist = Str("asar");
        string? album = Str("asal");
        if (title == null && artist == null && album == null)
        {
            return null;
        }

        double? duration = null;
        if (DmapParser.Find(items, "astm") is { } astm && astm.Data.Length >= 4)
        {
            // astm is a big-endian uint32 in milliseconds, and bytes past the first four are
            // ignored. Example: 215000 becomes 215.0 seconds.
            duration = BinaryPrimitives.ReadUInt32BigEndian(astm.Data) / 1000.0;
        }
        return new NowPlayingInfo
        {
            Title = title ?? "",
            Artist = artist ?? "",
            Album = album ?? "",
            Duration = duration,
            Command = "dmap-text",
        };
    }

    /// <summary>递归按键名找值：先查本层字典，再深入字典值和数组元素。</summary>
    public static object? DeepGet(object? obj, string key)
    {
        // Checks the current dictionary first, then recurses into its values in enumeration order,
        // then into array elements. Any other type ends that branch. Example: {"a": {"Title":
        // "x"}} with key "Title" gives "x".
        switch (obj)
        {
            case Dictionary<string, object> dict:
                if (dict.TryGetValue(key, out object? value))
                {
                    return value;
                }
                foreach (object candidate in dict.Values)
                {
                    if (DeepGet(candidate, key) is { } found) return found;
                }
                return null;
            case object[] list:
                foreach (object candidate in list)
                {
                    if (DeepGet(candidate, key) is { } found) return found;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>plist 值转文本；字节一律按 UTF-8 解。</summary>
    public static string? Text(object? value) => value switch
    {
        string text => text,
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        bool flag => flag ? "1" : "0",
        long number => number.ToString(),
        ulong number => number.ToString(),
        double number => number.ToString("R"),
        { } other => other.ToString(),
        null => null,
    };

    /// <summary>
    /// Only numeric types convert. A string holding digits gives null.
    /// </summary>
    public static double? Number(object? value) => value switch
    {
        long number => number,
        int number => number,
        double number => number,
        float number => number,
        ulong number => number,
        _ => null,
    };

    /// <summary>
    /// 播放器给的 metadata → (艺术家, 标题)。艺术家字段含 " — " 时按它拆开；
    /// 艺术家非空且标题含 "：" / " - " / "—" 时，标题置空。
    /// </summary>
    public static (string Artist, string Title) ExtractName(string? artist, string? title)
    {
        // Example: artist "Song — Singer" gives ("Singer", "Song"). The text after the first " — "
        // becomes the artist, the text before it becomes the title, and the title argument is
        // ignored. sep + 3 skips the three-character separator.
        string a = (artist ?? "").Trim();
        string t = (title ?? "").Trim();
        int sep = a.IndexOf(" — ", StringComparison.Ordinal);
        if (sep >= 0)
        {
            return (a[(sep + 3)..].Trim(), a[..sep].Trim());
        }
        // Example: artist "X" with title "A - B" gives ("X", ""). With an empty artist, the title
        // is kept as is.
        if (a.Length > 0 && t.Length > 0 && (t.Contains('：') || t.Contains(" - ") || t.Contains('—')))
        {
            return (a, ""); // 标题含分隔符：不当作曲名
        }
        return (a, t);
    }

    public TrackInfo MakeTrack()
    {
        // Fields may be empty or null. Elapsed, Command and the params fields are not carried into
        // the track.
        var (artist, title) = ExtractName(Artist, Title);
        return new TrackInfo
        {
            Artist = artist,
            Title = title,
            Album = Album,
            Duration = Duration,
            ArtworkId = ArtworkId,
            Artwork = Artwork,
        };
    }

    public void Merge(TrackInfo track)
    {
        // Only non-empty strings and non-null values overwrite, so a partial update leaves the
        // track's other fields as they were.
        var (artist, title) = ExtractName(Artist, Title);
        if (artist.Length > 0) track.Artist = artist;
        if (title.Length > 0) track.Title = title;
        if (Album.Length > 0) track.Album = Album;
        if (Duration is { } duration) track.Duration = duration;
        if (ArtworkId is not null) track.ArtworkId = ArtworkId;
        if (Artwork is not null) track.Artwork = Artwork;
    }
}
