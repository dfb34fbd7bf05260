using PotatoMusic.Core.Capture;

namespace PotatoMusic.App.Services;

/// <summary>
/// Invalidation is centralised here so that deleting a track or replacing its artwork can never
/// leave a stale cover behind. Cache hits return the identical array reference on every call, so a
/// renderer can use referential equality to skip redundant work.
/// </summary>
public static class ArtworkCache
{
    private static readonly Dictionary<string, byte[]?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, System.Windows.Media.ImageSource> Thumbnails = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    /// <summary>Raised by every Invalidate; a read that started before it is not cached.</summary>
    private static int _generation;

    /// <summary>
    /// A failed read or a file without artwork is cached as null, so the file is not reopened on
    /// later calls until Invalidate. The file is read outside the lock, so two threads that miss at
    /// once may both read it, and the last write wins.
    /// </summary>
    public static byte[]? Load(string path)
    {
        int generation;
        lock (Gate)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            generation = _generation;
        }
        byte[]? value = null;
        try { value = FlacMetadataReader.TryRead(path)?.Artwork; }
        catch (Exception) { }
        lock (Gate) if (generation == _generation) Cache[path] = value;
        return value;
    }

    /// <summary>Decodes a small, frozen bitmap for list rows, reusing it across sidebar rebuilds.</summary>
    public static System.Windows.Media.ImageSource? LoadThumbnail(string path, int decodeWidth)
    {
        // Each decode width gets its own entry, for example "a.flac|64". Invalidate finds every
        // width of a path through this "|" suffix.
        var key = path + "|" + decodeWidth;
        int generation;
        lock (Gate)
        {
            if (Thumbnails.TryGetValue(key, out var cached)) return cached;
            generation = _generation;
        }
        var bytes = Load(path);
        System.Windows.Media.ImageSource? result = null;
        if (bytes is { Length: > 0 })
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, which is why the MemoryStream
                // can be disposed when this block ends.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decodeWidth;
                image.StreamSource = stream;
                image.EndInit();
                // A frozen bitmap can be used from threads other than the one that decoded it.
                image.Freeze();
                result = image;
            }
            catch (Exception) { }
        }
        // A failed decode is cached as null too, so bad bytes are not decoded again on every
        // sidebar rebuild.
        lock (Gate) if (generation == _generation) Thumbnails[key] = result;
        return result;
    }

    public static void Invalidate(string path)
    {
        lock (Gate)
        {
            _generation++;
            Cache.Remove(path);
            // The keys are copied with ToList because removing entries while enumerating Keys
            // would throw.
            foreach (var key in Thumbnails.Keys.Where(k => k.StartsWith(path + "|", StringComparison.OrdinalIgnoreCase)).ToList())
                Thumbnails.Remove(key);
        }
    }
}
