/*
 * Mutable metadata for one track, with a display-name helper, a shallow clone and value equality.
 */
namespace PotatoMusic.Core.Capture;

/// <summary>一首曲目的元数据。</summary>
public sealed class TrackInfo : IEquatable<TrackInfo>
{
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Album { get; set; } = "";
    public double? Duration { get; set; }
    public string? ArtworkId { get; set; }
    public byte[]? Artwork { get; set; }

    /// <summary>
    /// Duration and artwork are ignored.
    /// </summary>
    public bool IsEmpty => Artist.Length == 0 && Title.Length == 0 && Album.Length == 0;
    public string DisplayName => DisplayNameOf(Artist, Title);

    /// <summary>
    /// For example, ("", "Song") gives "Song", and two empty strings give "".
    /// </summary>
    public static string DisplayNameOf(string artist, string title)
    {
        if (artist.Length > 0 && title.Length > 0) return artist + " - " + title;
        if (artist.Length > 0) return artist;
        if (title.Length > 0) return title;
        return "";
    }

    /// <summary>
    /// Shallow: the clone shares the same Artwork array.
    /// </summary>
    public TrackInfo Clone() => new()
    {
        Artist = Artist, Title = Title, Album = Album,
        Duration = Duration, ArtworkId = ArtworkId, Artwork = Artwork,
    };

    /// <summary>
    /// Artwork is compared by reference, so equal bytes in separate arrays make the tracks unequal.
    /// </summary>
    public bool Equals(TrackInfo? other) =>
        other != null && Artist == other.Artist && Title == other.Title &&
        Album == other.Album && Duration == other.Duration &&
        ArtworkId == other.ArtworkId && Artwork == other.Artwork;

    public override bool Equals(object? obj) => Equals(obj as TrackInfo);
    /// <summary>
    /// Artwork is left out of the hash; tracks that are equal still hash alike, because equality
    /// covers every hashed field.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Artist, Title, Album, Duration, ArtworkId);
}
