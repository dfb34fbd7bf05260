/*
 * Holds stream properties and basic tags read from a FLAC file. MusicLibrary takes titles from it
 * and a duration of TotalSamples / SampleRate seconds.
 */
namespace PotatoMusic.Core.Capture;

/// <summary>FlacMetadataReader 读出的流信息与标签。</summary>
public sealed class FlacMetadata
{
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public int BitsPerSample { get; init; }
    public long TotalSamples { get; init; }
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public byte[]? Artwork { get; init; }
}
