/*
 * Reads a FLAC file's metadata without touching the audio frames. It checks the fLaC signature,
 * then walks the chain of metadata blocks from the stream's current position. Audio parameters
 * come from STREAMINFO, title, artist and album from VORBIS_COMMENT, and the image bytes from
 * PICTURE, all gathered into one FlacMetadata. A bad signature returns null, but a block cut short
 * only stops the walk, and whatever was gathered up to that point is still returned. Fields that
 * were never seen stay 0 or null.
 */
using System.Buffers.Binary;
using System.Text;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// 读 FLAC 元数据块结构（与 FlacTagger 对应的读取端）：
///   - fLaC 签名 + 元数据块链
///   - STREAMINFO（0）：采样率/声道/位深/总采样数
///   - VORBIS_COMMENT（4）：标题/艺术家/专辑
///   - PICTURE（6）：封面字节
/// 全流程只读，不加载音频帧。
/// </summary>
public static class FlacMetadataReader
{
    /// <summary>读失败返回 null（签名不是 fLaC、文件被锁住等）。</summary>
    public static FlacMetadata? TryRead(string path)
    {
        try
        {
            // FileShare.ReadWrite lets this open succeed while another handle already has the file
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Read(fs);
        }
        catch (Exception)
        {
            // Every exception collapses to null, including a missing file, denied access and
            // anything thrown while parsing.
            return null;
        }
    }

    public static FlacMetadata? Read(Stream stream) => ReadCore(stream, includeArtwork: true);

    /// <summary>不读封面字节。</summary>
    public static FlacMetadata? ReadBasic(Stream stream) => ReadCore(stream, includeArtwork: false);

    /// <summary>
    /// The stream must sit at the signature. Reading is strictly sequential, and the only forward
    /// jump is Skip.
    /// </summary>
    private static FlacMetadata? ReadCore(Stream stream, bool includeArtwork)
    {
        Span<byte> signature = stackalloc byte[4];
        // With throwOnEndOfStream false, a short stream returns fewer bytes instead of throwing,
        // so input under 4 bytes gives null here.
        if (stream.ReadAtLeast(signature, 4, throwOnEndOfStream: false) != 4
            || !signature.SequenceEqual("fLaC"u8))
        {
            return null;
        }

        int sampleRate = 0;
        int channels = 0;
        int bitsPerSample = 0;
        long totalSamples = 0;
        string? title = null;
        string? artist = null;
        string? album = null;
        byte[]? artwork = null;

        Span<byte> blockHeader = stackalloc byte[4];
        bool last;
        do
        {
            // A header cut off by end of stream ends the walk. The values parsed so far are still
            // returned.
            if (stream.ReadAtLeast(blockHeader, 4, throwOnEndOfStream: false) != 4)
            {
                break;
            }
            // Byte 0 holds the last-block flag in its top bit and the type in its low 7 bits.
            // Bytes 1–3 are a big-endian 24-bit length, so length is 0..16,777,215 and never
            // negative. Example: 0x84 0x00 0x01 0x00 gives a last block of type 4 with 256 bytes.
            last = (blockHeader[0] & 0x80) != 0;
            int blockType = blockHeader[0] & 0x7F;
            int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];

            // 封面块可能很大（几 MB）：不要封面时整块跳过。
            byte[]? payload = null;
            // Every non-picture block is read into memory. A picture is only read when artwork is
            // wanted; otherwise payload stays null and no case below matches.
            if (includeArtwork || blockType != 6)
            {
                payload = new byte[length];
                if (stream.ReadAtLeast(payload, length, throwOnEndOfStream: false) != length)
                {
                    break;
                }
            }
            else if (!Skip(stream, length))
            {
                break;
            }

            switch (blockType)
            {
                // The 34-byte guard covers the 8-byte read at offset 10. If several STREAMINFO
                // blocks appear, the last one's values stand.
                case 0 when payload is not null && payload.Length >= 34: // STREAMINFO
                    // STREAMINFO 第 10~17 字节：sample rate(20) + channels-1(3) + bits-1(5) + total samples(36)
                    ulong streamInfo = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(10));
                    // Of the 64 bits: the top 20 are the sample rate, the next 3 are channels−1,
                    // the next 5 are bits−1, and the low 36 are total samples. Example: a channel
                    // field of 1 gives 2 channels, and a bits field of 15 gives 16 bits.
                    sampleRate = (int)((streamInfo >> 44) & 0xFFFFF);
                    channels = (int)((streamInfo >> 41) & 0x7) + 1;
                    bitsPerSample = (int)((streamInfo >> 36) & 0x1F) + 1;
                    totalSamples = (long)(streamInfo & 0xFFFFFFFFFL);
                    break;
                case 4 when payload is not null: // VORBIS_COMMENT
                    foreach (var (key, value) in ParseVorbisComment(payload))
                    {
                        // Keys match case-insensitively. A later TITLE, ARTIST or ALBUM entry
                        // overwrites an earlier one.
                        switch (key.ToUpperInvariant())
                        {
                            case "TITLE": title = value; break;
                            case "ARTIST": artist = value; break;
                            case "ALBUM": album = value; break;
                        }
                    }
                    break;
                case 6 when payload is not null: // PICTURE
                    // The last PICTURE block decides Artwork, even when its parse returns null.
                    artwork = ParsePicture(payload);
                    break;
            }
        } while (!last);

        return new FlacMetadata
        {
            SampleRate = sampleRate,
            Channels = channels,
            BitsPerSample = bitsPerSample,
            TotalSamples = totalSamples,
            Title = title,
            Artist = artist,
            Album = album,
            Artwork = artwork,
        };
    }

    /// <summary>
    /// Seekable streams jump ahead and report success without checking the new position. Other
    /// streams read and discard in 4 KB chunks and return false on a short read. Example: 10,000
    /// bytes are read as 4096, 4096 and 1808.
    /// </summary>
    private static bool Skip(Stream stream, int length)
    {
        if (stream.CanSeek)
        {
            stream.Seek(length, SeekOrigin.Current);
            return true;
        }
        Span<byte> sink = stackalloc byte[4096];
        int remaining = length;
        while (remaining > 0)
        {
            int n = Math.Min(remaining, sink.Length);
            if (stream.ReadAtLeast(sink[..n], n, throwOnEndOfStream: false) != n)
            {
                return false;
            }
            remaining -= n;
        }
        return true;
    }

    /// <summary>
    /// Layout: a little-endian 32-bit vendor length and vendor bytes, a 32-bit entry count, then
    /// length-prefixed UTF-8 "KEY=value" entries. Parsing stops at the first overrun and keeps the
    /// entries read so far. Entries without '=' are dropped, and the split happens at the first
    /// '=', so a value may itself contain '='.
    /// </summary>
    private static List<(string Key, string Value)> ParseVorbisComment(byte[] payload)
    {
        var comments = new List<(string, string)>();
        int offset = 0;
        int? ReadU32LE()
        {
            if (offset + 4 > payload.Length)
            {
                return null;
            }
            // Shifting the fourth byte by 24 can make v negative. The unsigned checks below treat
            // such values as oversized.
            int v = payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16) | (payload[offset + 3] << 24);
            offset += 4;
            return v;
        }
        // Lengths compare as unsigned, so a length field of 2^31 or more is too long, not negative.
        int? vendorLength = ReadU32LE();
        if (vendorLength is null || (uint)vendorLength.Value > (uint)(payload.Length - offset))
        {
            return comments;
        }
        offset += vendorLength.Value;

        int? count = ReadU32LE();
        if (count is null)
        {
            return comments;
        }
        // A count whose top bit is set is negative as an int, so the loop does not run. A huge
        // count is cut short by the length check once the data runs out.
        for (int i = 0; i < count.Value; i++)
        {
            int? len = ReadU32LE();
            if (len is null || (uint)len.Value > (uint)(payload.Length - offset))
            {
                break;
            }
            string entry = Encoding.UTF8.GetString(payload, offset, len.Value);
            offset += len.Value;
            int eq = entry.IndexOf('=');
            if (eq >= 0)
            {
                comments.Add((entry[..eq], entry[(eq + 1)..]));
            }
        }
        return comments;
    }

    /// <summary>METADATA_BLOCK_PICTURE（字段为 32 位大端）：picture-type/MIME/description/WxH/depth/colors/data。</summary>
    private static byte[]? ParsePicture(byte[] payload)
    {
        // Returns only the image bytes, stepping over the type, MIME, description and four
        // dimension fields. Any field running past the payload gives null.
        int offset = 0;
        if (!TryReadU32BE(payload, ref offset, out _)) return null;                     // picture type
        if (!TryReadU32BE(payload, ref offset, out uint mimeLength)) return null;       // MIME 长度
        // An int plus a uint is computed as a long, so a huge length cannot wrap around and pass
        // this check.
        if (offset + mimeLength > payload.Length) return null;
        offset += (int)mimeLength;
        if (!TryReadU32BE(payload, ref offset, out uint descLength)) return null;       // description 长度
        if (offset + descLength > payload.Length) return null;
        offset += (int)descLength;
        for (int i = 0; i < 4; i++)                                                     // WxH / depth / colors
        {
            if (!TryReadU32BE(payload, ref offset, out _)) return null;
        }
        if (!TryReadU32BE(payload, ref offset, out uint dataLength)) return null;       // 图片字节长度
        if (offset + dataLength > payload.Length) return null;
        // Slicing an array with a range makes a new array, so the result does not share memory
        // with payload.
        return payload[offset..(offset + (int)dataLength)];
    }

    /// <summary>
    /// Reads one big-endian uint and advances offset only when 4 bytes remain.
    /// </summary>
    private static bool TryReadU32BE(byte[] data, ref int offset, out uint value)
    {
        value = 0;
        if (offset + 4 > data.Length)
        {
            return false;
        }
        value = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        offset += 4;
        return true;
    }
}
