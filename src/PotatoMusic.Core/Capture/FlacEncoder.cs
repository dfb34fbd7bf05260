/*
 * Converts a raw PCM file into a FLAC file in one streaming pass. EncodeFile writes the signature
 * and a zeroed STREAMINFO, then processes the PCM one block at a time. For each block it splits
 * the channels, writes a frame header, one subframe per channel and a CRC-16, and tracks frame
 * sizes, the sample count and the MD5. WriteSubframe relies on PlanResidual to choose a Rice
 * partitioning for each FIXED order it tries. After the last block the encoder seeks back and
 * fills in STREAMINFO.
 */
using System.Security.Cryptography;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// PCM → FLAC 编码器：定长 4096 帧的块（最后一块可以更短），各声道独立编码，
/// 每个子帧取 CONSTANT / FIXED（0-4 阶，Rice 残差）/ VERBATIM 中最短的一种。
/// 逐块读写，不把整个 PCM 读进内存；结束时回写 STREAMINFO（帧大小、总采样数、MD5）。
/// </summary>
public static class FlacEncoder
{
    /// <summary>
    /// Every frame except the last holds this many samples per channel. STREAMINFO advertises it as
    /// both minimum and maximum block size.
    /// </summary>
    const int BlockSize = 4096;
    const int MaxFixedOrder = 4;
    /// <summary>
    /// A residual is split into at most 2^6 = 64 Rice partitions.
    /// </summary>
    const int MaxPartitionOrder = 6;
    /// <summary>
    /// Largest Rice parameter tried, which stays within RICE2's 5-bit field.
    /// </summary>
    const int MaxRiceParam = 30;

    // 帧头采样率代码 1..11 对应的标准采样率（下标即代码）。
    static readonly int[] StandardRates = [0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000];

    /// <summary>
    /// CRC-16 lookup for polynomial 0x8005, MSB first, used for the frame footer. Entry i is the
    /// register after shifting byte i through a zero register.
    /// </summary>
    static readonly ushort[] Crc16Table = Enumerable.Range(0, 256).Select(i =>
    {
        int crc = i << 8;
        for (int bit = 0; bit < 8; bit++) crc = (crc << 1) ^ ((crc & 0x8000) != 0 ? 0x8005 : 0);
        return (ushort)crc;
    }).ToArray();

    /// <summary>编码交错的有符号小端 PCM。</summary>
    /// <returns>每声道编码的采样帧数；PCM 不足一整帧时为 0（输出文件无用，由调用方删除）。</returns>
    public static long EncodeFile(string pcmPath, string flacPath, AudioFormat format)
    {
        // frameBytes counts one interleaved frame. For example, stereo 16-bit gives 4.
        int channels = format.Channels, bps = format.BitsPerSample, frameBytes = format.BytesPerFrame;
        using var input = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(flacPath, FileMode.Create, FileAccess.Write);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

        // Layout: 4-byte signature, 4-byte metadata block header, then 34 STREAMINFO bytes, so
        // STREAMINFO starts at offset 8.
        output.Write("fLaC"u8);
        output.Write([0x80, 0, 0, 34]); // 唯一（最后）的元数据块：STREAMINFO，34 字节
        output.Write(new byte[34]);     // 占位，结束时回写

        // raw holds one block of interleaved bytes. samples, work and best are reused across
        // blocks.
        var raw = new byte[BlockSize * frameBytes];
        var samples = new int[channels][];
        for (int c = 0; c < channels; c++) samples[c] = new int[BlockSize];
        var work = new int[BlockSize];
        var best = new int[BlockSize];
        var writer = new BitWriter();
        var header = new FrameHeader(format);
        long total = 0;
        int minFrame = int.MaxValue, maxFrame = 0;

        int n;
        // ReadAtLeast fills the buffer unless the file ends. n counts whole frames, so trailing
        // bytes of a partial frame are dropped, and a read yielding no full frame ends the loop.
        while ((n = input.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false) / frameBytes) > 0)
        {
            // FLAC 的 MD5 算在小端有符号样本字节上，8 位也是有符号字节，所以正好是输入字节。
            md5.AppendData(raw, 0, n * frameBytes);
            Deinterleave(raw, n, channels, bps, samples);

            // Cleared per frame, so Buffer holds exactly this frame, which the header CRC-8 and
            // the footer CRC-16 are computed over.
            writer.Reset();
            // The frame number is the count of samples before this block divided by 4096. It is
            // exact because only the last block can be short.
            header.Write(writer, n, total / BlockSize);
            foreach (var channel in samples) WriteSubframe(writer, channel, n, bps, work, best);
            writer.AlignToByte();
            // The CRC-16 covers the whole byte-aligned frame so far, header included.
            writer.Write(Crc16(writer.Buffer.AsSpan(0, writer.Length)), 16);

            output.Write(writer.Buffer, 0, writer.Length);
            minFrame = Math.Min(minFrame, writer.Length);
            maxFrame = Math.Max(maxFrame, writer.Length);
            total += n;
        }
        // With no full frame, the placeholder STREAMINFO stays zeroed.
        if (total == 0) return 0;

        // STREAMINFO：最小/最大块长 16+16 位，最小/最大帧长 24+24 位，
        // 采样率 20、声道数-1 3、位深-1 5、总采样数 36 位，MD5 128 位。
        var info = new BitWriter();
        info.Write(BlockSize, 16);
        info.Write(BlockSize, 16);
        info.Write(minFrame, 24);
        info.Write(maxFrame, 24);
        info.Write(format.SampleRate, 20);
        info.Write(channels - 1, 3);
        info.Write(bps - 1, 5);
        // Write takes up to 56 bits, so the 36-bit count fits in one call.
        info.Write(total, 36);
        // Offset 8 skips the signature and block header to overwrite the placeholder.
        output.Position = 8;
        output.Write(info.Buffer, 0, info.Length);
        output.Write(md5.GetHashAndReset());
        return total;
    }

    /// <summary>
    /// Little-endian. For example, 16-bit bytes 0xFE, 0xFF give (short)0xFFFE = -2. For 24-bit, the
    /// top byte is cast to sbyte to sign-extend.
    /// </summary>
    static void Deinterleave(byte[] raw, int n, int channels, int bps, int[][] samples)
    {
        int pos = 0;
        for (int i = 0; i < n; i++)
        {
            for (int c = 0; c < channels; c++)
            {
                samples[c][i] = bps switch
                {
                    8 => (sbyte)raw[pos],
                    16 => (short)(raw[pos] | raw[pos + 1] << 8),
                    _ => raw[pos] | raw[pos + 1] << 8 | (sbyte)raw[pos + 2] << 16,
                };
                pos += bps / 8;
            }
        }
    }

    /// <summary>子帧头字节：1 位填充 0、6 位类型、1 位 wasted bits 标志 0。</summary>
    static void WriteSubframe(BitWriter w, int[] x, int n, int bps, int[] work, int[] best)
    {
        // If every sample equals the first, one value encodes the whole subframe. With n = 1 the
        // span is empty and IndexOfAnyExcept returns -1, so a single sample is CONSTANT too.
        if (x.AsSpan(1, n - 1).IndexOfAnyExcept(x[0]) < 0)
        {
            w.Write(0x00, 8); // CONSTANT
            // Write masks to bps bits, storing the two's-complement pattern of negative samples.
            w.Write(x[0], bps);
            return;
        }

        // 逐阶差分：第 k 次差分后 work[i]（i >= k）就是 k 阶 FIXED 预测的残差。
        long bestBits = (long)n * bps; // VERBATIM
        int bestOrder = -1;
        RicePlan? bestPlan = null;
        x.AsSpan(0, n).CopyTo(work);
        // The order stays below n. For example, a 3-sample block tries only orders 0 to 2.
        for (int order = 0; order <= Math.Min(MaxFixedOrder, n - 1); order++)
        {
            if (order > 0)
            {
                // Runs from the end so that each work[i - 1] still holds the previous order's
                // value. Entries below order keep earlier values and are never written as
                // residuals.
                for (int i = n - 1; i >= order; i--) work[i] -= work[i - 1];
            }
            var plan = PlanResidual(work, n, order);
            // Warm-up samples at bps bits each, plus the residual plan.
            long bits = (long)order * bps + plan.Bits;
            if (bits < bestBits)
            {
                (bestBits, bestOrder, bestPlan) = (bits, order, plan);
                // Snapshot taken because the next order differences work in place.
                work.AsSpan(0, n).CopyTo(best);
            }
        }

        // bestPlan stays null only when no FIXED order beat VERBATIM.
        if (bestPlan is null)
        {
            w.Write(0x02, 8); // VERBATIM
            for (int i = 0; i < n; i++) w.Write(x[i], bps);
            return;
        }
        // For example, order 2 gives (0x08 | 2) << 1 = 0x14: a zero pad bit, type 001010, then a
        // zero wasted-bits flag.
        w.Write((0x08 | bestOrder) << 1, 8); // FIXED，类型 001xxx
        // The first bestOrder raw samples are the warm-up that the decoder predicts from.
        for (int i = 0; i < bestOrder; i++) w.Write(x[i], bps);
        WriteResidual(w, best, n, bestOrder, bestPlan);
    }

    /// <summary>Rice 分区方案：分区阶数、各分区参数、总位数（含编码方式与分区阶数字段）。</summary>
    sealed record RicePlan(long Bits, int PartitionOrder, int[] Params, bool Rice2);

    /// <summary>
    /// 在可用的分区阶数里找位数最少的方案。分区 j 含 n >> p 个残差（第 0 个分区少掉 order 个预热样本）；
    /// 先算最细一级各分区折叠残差之和，再两两合并得到粗一级。
    /// </summary>
    static RicePlan PlanResidual(int[] residual, int n, int order)
    {
        // Partition order p needs n divisible by 2^p and partitions longer than order, so
        // partition 0 keeps at least one residual. For example, n = 4096 allows up to 6, while n =
        // 100 allows only 2.
        int maxOrder = 0;
        while (maxOrder < MaxPartitionOrder && n % (2 << maxOrder) == 0 && n >> (maxOrder + 1) > order) maxOrder++;

        var sums = new long[1 << maxOrder];
        int size = n >> maxOrder;
        // Sums are collected at the finest partitioning, skipping the warm-up indices.
        for (int i = order; i < n; i++) sums[i / size] += Fold(residual[i]);

        RicePlan? best = null;
        for (int p = maxOrder; p >= 0; p--)
        {
            int count = 1 << p;
            var parameters = new int[count];
            // 2 bits for the method and 4 for the partition order, matching WriteResidual.
            long bits = 2 + 4;
            for (int j = 0; j < count; j++)
            {
                (parameters[j], long cost) = RiceParam(sums[j], (n >> p) - (j == 0 ? order : 0));
                bits += cost;
            }
            // Any parameter above 14 switches the whole plan to RICE2 and its 5-bit parameter
            // fields.
            bool rice2 = parameters.Max() > 14;
            bits += count * (rice2 ? 5 : 4);
            // On a tie, the finer partitioning, tried first, is kept.
            if (best is null || bits < best.Bits) best = new RicePlan(bits, p, parameters, rice2);
            // Merging in place is sound because sums[j] is written only after sums[2j] and
            // sums[2j+1] have been read.
            for (int j = 0; j < count / 2; j++) sums[j] = sums[2 * j] + sums[2 * j + 1];
        }
        // The first pass, p = maxOrder, always sets best.
        return best!;
    }

    /// <summary>
    /// 参数 k 下 count 个折叠残差的位数是 count*(k+1) + Σ(u >> k)，用上界 sum >> k 估算，
    /// 取最小的 k（代价对 k 是凸的，变大就停）。
    /// </summary>
    static (int K, long Bits) RiceParam(long sum, int count)
    {
        int k = 0;
        // k = 0 costs one stop bit per value plus the unary quotients: count + sum.
        long bits = count + sum;
        while (k < MaxRiceParam)
        {
            // Estimated cost at k + 1. For example, count 10 and sum 100 give k0 110, k1 70, k2
            // 55, k3 52, then k4 56 stops, so k = 3 costs 52 bits.
            long next = (long)count * (k + 2) + (sum >> (k + 1));
            if (next >= bits) break;
            (k, bits) = (k + 1, next);
        }
        return (k, bits);
    }

    static void WriteResidual(BitWriter w, int[] residual, int n, int order, RicePlan plan)
    {
        w.Write(plan.Rice2 ? 1 : 0, 2); // 00 = RICE（4 位参数），01 = RICE2（5 位参数）
        w.Write(plan.PartitionOrder, 4);
        int size = n >> plan.PartitionOrder;
        for (int j = 0; j < plan.Params.Length; j++)
        {
            int k = plan.Params[j];
            w.Write(k, plan.Rice2 ? 5 : 4);
            // Partition 0 starts after the warm-up samples. Partition j otherwise covers j × size
            // up to (j + 1) × size.
            for (int i = j == 0 ? order : j * size; i < (j + 1) * size; i++) w.WriteRice(Fold(residual[i]), k);
        }
    }

    /// <summary>有符号残差折叠成无符号：0,-1,1,-2… → 0,1,2,3…</summary>
    static uint Fold(int r) => (uint)((r << 1) ^ (r >> 31));

    static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        // Table-driven form of the bitwise CRC-16, starting from zero with no final XOR.
        foreach (byte b in data) crc = (ushort)((crc << 8) ^ Crc16Table[(crc >> 8) ^ b]);
        return crc;
    }

    /// <summary>帧头：同步码、块长与采样率代码、声道分配、位深代码、UTF-8 编码的帧号、CRC-8。</summary>
    sealed class FrameHeader
    {
        /// <summary>
        /// _rateBits is how many trailing header bits carry _rateValue. 0 means none.
        /// </summary>
        readonly int _channels, _sizeCode, _rateCode, _rateBits, _rateValue;

        public FrameHeader(AudioFormat format)
        {
            int rate = format.SampleRate;
            _channels = format.Channels;
            _sizeCode = format.BitsPerSample switch { 8 => 1, 16 => 4, _ => 6 };
            // The search starts at 1 so the dummy 0 entry can't match. Examples: 44100 gives code
            // 9, 50000 gives code 12 with value 50, 37800 gives code 13, and 100010 gives code 14
            // with value 10001.
            int standard = Array.IndexOf(StandardRates, rate, 1);
            (_rateCode, _rateBits, _rateValue) =
                standard > 0 ? (standard, 0, 0)
                : rate % 1000 == 0 && rate <= 255000 ? (12, 8, rate / 1000) // 帧头尾部 8 位 kHz
                : rate <= 65535 ? (13, 16, rate)                            // 16 位 Hz
                : rate % 10 == 0 ? (14, 16, rate / 10)                      // 16 位十 Hz
                : (0, 0, 0);                                                // 取自 STREAMINFO
        }

        public void Write(BitWriter w, int blockSize, long frameNumber)
        {
            // 4096 有自己的代码 12；更短的末块用 6（尾部 8 位 n-1）或 7（尾部 16 位 n-1）。
            int blockCode = blockSize == BlockSize ? 12 : blockSize <= 256 ? 6 : 7;
            w.Write(0x3FFE, 14); // 同步码
            w.Write(0, 2);       // 保留位 + 定长块策略
            w.Write(blockCode, 4);
            w.Write(_rateCode, 4);
            w.Write(_channels - 1, 4); // 各声道独立
            w.Write(_sizeCode, 3);
            w.Write(0, 1);

            // UTF-8-style coding. Values below 0x80 take one byte. Larger values take a lead byte
            // with its top extra + 1 bits set, then extra continuation bytes of 6 bits each.
            if (frameNumber < 0x80)
            {
                w.Write(frameNumber, 8);
            }
            else
            {
                int extra = frameNumber < 0x800 ? 1 : frameNumber < 0x10000 ? 2 : frameNumber < 0x200000 ? 3
                    : frameNumber < 0x4000000 ? 4 : 5;
                // For example, frame 200 has extra = 1. The lead byte is 0xC0 | (200 >> 6) = 0xC3,
                // and the continuation byte is 0x80 | 8 = 0x88.
                w.Write(((0xFF00u >> (extra + 1)) & 0xFF) | (frameNumber >> (6 * extra)), 8);
                for (int i = extra - 1; i >= 0; i--) w.Write(0x80 | ((frameNumber >> (6 * i)) & 0x3F), 8);
            }

            // A short final block stores n - 1. For example, 1000 samples use code 7 and write 999
            // in 16 bits.
            if (blockCode != 12) w.Write(blockSize - 1, blockCode == 6 ? 8 : 16);
            if (_rateBits > 0) w.Write(_rateValue, _rateBits);

            // CRC-8 with polynomial 0x07 over every header byte. The writer was reset per frame,
            // and the header fields add up to whole bytes, so Buffer holds the complete header.
            int crc = 0;
            foreach (byte b in w.Buffer.AsSpan(0, w.Length))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = ((crc << 1) ^ ((crc & 0x80) != 0 ? 0x07 : 0)) & 0xFF;
            }
            w.Write(crc, 8);
        }
    }

    /// <summary>MSB 在前的位写入器；Buffer 的前 Length 字节是已写满的字节。</summary>
    sealed class BitWriter
    {
        /// <summary>
        /// Starts at 64 KiB and doubles when full. One frame can exceed that: 8 channels of 24-bit
        /// VERBATIM is 96 KiB.
        /// </summary>
        byte[] _buffer = new byte[1 << 16];
        /// <summary>
        /// Only the low _bits bits of _acc are still unwritten.
        /// </summary>
        ulong _acc;
        int _bits;

        public byte[] Buffer => _buffer;
        public int Length { get; private set; }

        public void Reset() => (Length, _acc, _bits) = (0, 0, 0);

        /// <summary>写 value 的低 bits 位（bits ≤ 56，负数按补码截断）。</summary>
        public void Write(long value, int bits)
        {
            // With bits at most 56 and at most 7 bits pending, the accumulator stays within 64
            // bits.
            _acc = (_acc << bits) | ((ulong)value & ((1UL << bits) - 1));
            _bits += bits;
            while (_bits >= 8)
            {
                if (Length == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
                _bits -= 8;
                _buffer[Length++] = (byte)(_acc >> _bits);
            }
        }

        /// <summary>商 u >> k 用一元码（若干 0 再一个 1），再写 u 的低 k 位。</summary>
        public void WriteRice(uint u, int k)
        {
            uint q = u >> k;
            // Long unary runs go out 31 zeros at a time. For example, q = 40 writes 31 zeros, then
            // 9 zeros and the 1.
            for (; q > 31; q -= 31) Write(0, 31);
            Write(1, (int)q + 1);
            // With k = 0 this writes no bits.
            Write(u, k);
        }

        public void AlignToByte()
        {
            // Pads with zero bits up to the next byte boundary.
            if (_bits > 0) Write(0, 8 - _bits);
        }
    }
}
