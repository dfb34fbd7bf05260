/*
 * Embeds title, artist, album and a cover image into an existing FLAC file by rebuilding its
 * metadata block chain and copying the audio bytes after it unchanged. Write collects the
 * non-empty fields, drops art too long for a 24-bit block length, and returns early when nothing
 * is left. Rewrite parses the current blocks, keeping the first STREAMINFO and the entries of the
 * last VORBIS_COMMENT. It then writes the signature, STREAMINFO, a merged comment block and an
 * optional picture block to a temp file beside the original, and swaps that file in with
 * File.Move. Every other block type is discarded, and failures are thrown after the temp file is
 * removed.
 */
using System.Buffers.Binary;
using System.Text;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// 把标签（标题/艺术家/专辑）和封面嵌进已合成的 FLAC。
///
/// 只重写元数据块链，音频帧一字节不动拷过去。
///
/// 处理方式：保留 STREAMINFO，已有的 VorbisComment 与写入的标签合并，
/// 其余块（含旧封面）不保留；有新封面时写入新的 Picture 块。没写成功的原因照常抛出，
/// 由调用方决定记日志。
/// </summary>
public static class FlacTagger
{
    private const byte BlockStreamInfo = 0;
    private const byte BlockVorbisComment = 4;
    private const byte BlockPicture = 6;

    private const uint FrontCover = 3; // PictureType.FrontCover
    /// <summary>
    /// 0xFFFFFF is 16,777,215 bytes, the largest value the 3-byte length in a block header can
    /// hold.
    /// </summary>
    private const int MaxBlockBytes = 0xFFFFFF; // 元数据块长度字段只有 24 位

    /// <summary>按 track 里已有的（非空）字段写标签；封面为 null 时不写封面块。</summary>
    public static void Write(TrackInfo track, string flacPath)
    {
        var comments = new List<(string Key, string Value)>();
        // A null track adds no comments and no artwork, so Write returns early below without
        // opening the file.
        if (track is not null)
        {
            if (track.Artist.Length > 0) comments.Add(("ARTIST", track.Artist));
            if (track.Title.Length > 0) comments.Add(("TITLE", track.Title));
            if (track.Album.Length > 0) comments.Add(("ALBUM", track.Album));
        }

        byte[]? artwork = track?.Artwork;
        if (artwork is not null && artwork.Length > MaxBlockBytes)
        {
            artwork = null; // 放不进一个元数据块：不写封面而非整文件失败
        }
        if (comments.Count == 0 && artwork is null)
        {
            return; // 没有任何可写内容：省一次全量重写
        }

        Rewrite(flacPath, comments, artwork);
    }

    private static void Rewrite(string flacPath, List<(string, string)> comments, byte[]? artwork)
    {
        // 先解析元数据块，再写临时文件替换原文件；读句柄保持到临时文件写完。
        using var read = new FileStream(flacPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

        Span<byte> signature = stackalloc byte[4];
        if (read.ReadAtLeast(signature, 4, throwOnEndOfStream: false) != 4
            || !signature.SequenceEqual("fLaC"u8))
        {
            throw new InvalidDataException("不是 FLAC 文件: " + flacPath);
        }

        byte[]? streamInfo = null;
        var existingComments = new List<(string Key, string Value)>();
        // Each block adds its 4-byte header plus its payload, so after the loop this is the offset
        // of the first audio frame. Example: STREAMINFO (34) and a 100-byte comment give 4 + 38 +
        // 104 = 146.
        long audioStart = 4; // "fLaC"

        Span<byte> blockHeader = stackalloc byte[4];
        bool last;
        do
        {
            if (read.ReadAtLeast(blockHeader, 4, throwOnEndOfStream: false) != 4)
            {
                throw new InvalidDataException("FLAC 元数据块头不完整");
            }
            last = (blockHeader[0] & 0x80) != 0;
            int blockType = blockHeader[0] & 0x7F;
            int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];

            // Every block is read into memory, pictures included, even when its content is then
            // thrown away.
            var payload = new byte[length];
            if (read.ReadAtLeast(payload, length, throwOnEndOfStream: false) != length)
            {
                throw new InvalidDataException($"FLAC 块 {blockType} 声明长度 {length}，实际不足");
            }
            audioStart += 4 + length;

            switch (blockType)
            {
                case BlockStreamInfo:
                    // ??= keeps the first STREAMINFO if the file has more than one.
                    streamInfo ??= payload;
                    break;
                case BlockVorbisComment:
                    // Assignment, not append: if several comment blocks exist, only the last one's
                    // entries are merged.
                    existingComments = ParseVorbisComment(payload);
                    break;
                // 其余块（含旧封面）不保留。
            }
        } while (!last);

        if (streamInfo is null)
        {
            throw new InvalidDataException("FLAC 缺少 STREAMINFO 块");
        }

        // 合并：写入的注释在前，已有注释中键未被写入、且不完全相同的追加在后。
        var merged = new List<(string Key, string Value)>(comments);
        // Example: written ARTIST=A against existing artist=B, GENRE=Rock, GENRE=Rock gives
        // ARTIST=A, GENRE=Rock. Contains compares tuples with exact, case-sensitive string
        // equality.
        foreach (var existing in existingComments)
        {
            // A written key replaces every old value under it (keys ignore case). Of the rest,
            // only exact duplicates are dropped.
            if (!comments.Exists(c => string.Equals(c.Item1, existing.Key, StringComparison.OrdinalIgnoreCase))
                && !merged.Contains(existing))
            {
                merged.Add(existing);
            }
        }

        // STREAMINFO goes first, as the FLAC format requires of the first metadata block. A
        // comment block is always written, even when merged is empty.
        var blocks = new List<(byte Type, byte[] Payload)>
        {
            (BlockStreamInfo, streamInfo),
            (BlockVorbisComment, MakeVorbisComment(merged)),
        };
        // Empty arrays are skipped as well as null, so no zero-length picture block is written.
        if (artwork is { Length: > 0 })
        {
            blocks.Add((BlockPicture, MakePicture(artwork)));
        }

        // 临时文件须与原文件同目录，File.Move overwrite 才能原子替换。
        string tempPath = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(flacPath)) ?? ".",
            $".{Path.GetFileName(flacPath)}.tag-{Guid.NewGuid():N}");
        try
        {
            using (var temp = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temp.Write("fLaC"u8);
                Span<byte> header = stackalloc byte[4];
                for (int i = 0; i < blocks.Count; i++)
                {
                    var (type, payload) = blocks[i];
                    bool isLast = i == blocks.Count - 1;
                    // Only the final block gets the 0x80 last flag. The three length bytes are
                    // written big-endian.
                    header[0] = (byte)((isLast ? 0x80 : 0x00) | type);
                    header[1] = (byte)((payload.Length >> 16) & 0xFF);
                    header[2] = (byte)((payload.Length >> 8) & 0xFF);
                    header[3] = (byte)(payload.Length & 0xFF);
                    temp.Write(header);
                    temp.Write(payload);
                }
                // Puts the read handle at the first audio frame, the offset summed during the
                // parse, and copies everything from there to the end in 1 MB chunks.
                read.Seek(audioStart, SeekOrigin.Begin);
                read.CopyTo(temp, 1024 * 1024);
                // Flush(true) forces the data to disk before the move, so the file that replaces
                // the original already has its contents stored.
                temp.Flush(flushToDisk: true);
            }
        }
        catch
        {
            // The original file is still untouched at this point. The temp file is removed, and
            // the original exception is rethrown.
            TryDelete(tempPath);
            throw;
        }

        // The using declaration disposes the handle again at method exit, which a FileStream
        // tolerates.
        read.Dispose(); // 替换前释放读句柄

        // File.Move(overwrite) 是同卷原子替换：失败则原文件毫发未损。
        try
        {
            File.Move(tempPath, flacPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // On failure the temp file is removed, and the cause is wrapped in an IOException that
            // keeps the inner exception.
            TryDelete(tempPath);
            throw new IOException("替换原文件失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Lengths are UTF-8 byte counts, not character counts. Example: "TITLE=Été" is 6 + 5 = 11
    /// bytes, because É and é take two bytes each. The vendor string is fixed.
    /// </summary>
    private static byte[] MakeVorbisComment(List<(string, string)> comments)
    {
        using var payload = new MemoryStream();
        byte[] vendor = Encoding.UTF8.GetBytes("Potato Music");
        WriteUInt32LE(payload, (uint)vendor.Length);
        payload.Write(vendor);
        WriteUInt32LE(payload, (uint)comments.Count);
        foreach (var (key, value) in comments)
        {
            byte[] item = Encoding.UTF8.GetBytes(key + "=" + value);
            WriteUInt32LE(payload, (uint)item.Length);
            payload.Write(item);
        }
        return payload.ToArray();
    }

    /// <summary>METADATA_BLOCK_PICTURE：picture-type + MIME + description + WxH/depth/colors + 图片字节。</summary>
    private static byte[] MakePicture(byte[] image)
    {
        using var payload = new MemoryStream();
        WriteUInt32BE(payload, FrontCover);
        byte[] mime = Encoding.ASCII.GetBytes(MimeTypeOf(image));
        WriteUInt32BE(payload, (uint)mime.Length);
        payload.Write(mime);
        WriteUInt32BE(payload, 0); // desc length
        WriteUInt32BE(payload, 0); // width
        WriteUInt32BE(payload, 0); // height
        WriteUInt32BE(payload, 0); // bits per pixel
        WriteUInt32BE(payload, 0); // color count
        WriteUInt32BE(payload, (uint)image.Length);
        payload.Write(image);
        return payload.ToArray();
    }

    /// <summary>
    /// Same parse as the reader's: little-endian lengths, stop at the first overrun, split at the
    /// first '=', and drop entries without '='.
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

    /// <summary>按文件头判 MIME（jpeg/png）；识别不了就 octet-stream。</summary>
    public static string MimeTypeOf(ReadOnlySpan<byte> image)
    {
        if (image.Length >= 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF) return "image/jpeg";
        if (image.Length >= 8
            && image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47
            && image[4] == 0x0D && image[5] == 0x0A && image[6] == 0x1A && image[7] == 0x0A) return "image/png";
        return "application/octet-stream";
    }

    private static void WriteUInt32LE(Stream stream, uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteUInt32BE(Stream stream, uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Swallows every error, so cleanup never replaces the exception the caller sees.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // 清理失败不影响主流程
        }
    }
}
