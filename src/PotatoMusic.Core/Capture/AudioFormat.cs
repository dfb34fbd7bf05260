/*
 * Describes a raw PCM stream's layout and checks whether the FLAC encoder can take it.
 */
namespace PotatoMusic.Core.Capture;

/// <summary>交错的有符号小端 PCM 格式。</summary>
public sealed record AudioFormat(int SampleRate, int Channels, int BitsPerSample)
{
    /// <summary>
    /// Bytes for one sample across all channels. For example, 2 channels × 16 bits / 8 = 4.
    /// </summary>
    public int BytesPerFrame => Channels * BitsPerSample / 8;

    /// <summary>FlacEncoder 能编码的格式：1..655350 Hz、1..8 声道、8/16/24 位。</summary>
    public bool IsValid =>
        SampleRate is >= 1 and <= 655350 && Channels is >= 1 and <= 8 && BitsPerSample is 8 or 16 or 24;

    public override string ToString() => $"{SampleRate} Hz/{Channels} ch/{BitsPerSample} bit";
}
