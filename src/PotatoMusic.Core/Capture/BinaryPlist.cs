/*
 * Parses binary property lists into plain .NET objects, returning null instead of throwing on
 * malformed input. TryParse builds a Reader, which validates the 32-byte trailer and then resolves
 * objects by number through the offset table. It recurses into containers while counting depth.
 * Each object number is parsed at most once and cached, and a placeholder marks objects still
 * being parsed so that a reference back to one is rejected. Every failure surfaces as one of a few
 * exception types, which TryParse maps to null.
 */
using System.Buffers.Binary;
using System.Text;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// bplist00 读取器。dict → Dictionary&lt;string, object&gt;，array/set → object[]，
/// ASCII/UTF-16BE 字符串 → string，整数 → long（超出 long 的 16 字节整数 → ulong），
/// real → double，bool，data → byte[]，date → DateTime（UTC），uid → ulong；
/// null 对象在数组和字典里跳过。
/// </summary>
public static class BinaryPlist
{
    /// <summary>
    /// Limit on container nesting. ReadObject rejects deeper references, which keeps recursion
    /// bounded.
    /// </summary>
    const int MaxDepth = 256;
    /// <summary>
    /// Dates are stored as seconds relative to this UTC instant.
    /// </summary>
    static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>任何格式错误（魔数、尾部、越界偏移、循环引用、嵌套过深、非字符串键）都返回 null，不抛异常。</summary>
    public static object? TryParse(byte[] data)
    {
        // Slicing a span past the buffer throws ArgumentOutOfRangeException, which is an
        // ArgumentException, so bad offsets and lengths are caught here too.
        try
        {
            return new Reader(data).ReadRoot();
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException
                                       or OverflowException)
        {
            return null;
        }
    }

    sealed class Reader
    {
        /// <summary>
        /// Sentinel stored in the cache while an object is being parsed. Reference identity tells
        /// it apart from real values.
        /// </summary>
        static readonly object InProgress = new();

        readonly byte[] _data;
        /// <summary>
        /// Widths in bytes of each offset-table entry and each object reference, both 1 to 8 after
        /// validation.
        /// </summary>
        int _offsetSize, _refSize;
        /// <summary>
        /// Start of the offset table. Every object offset must lie below it.
        /// </summary>
        long _table;
        /// <summary>按对象编号缓存已解析的对象：共享引用只解析一次，InProgress 表示正在解析（再遇到即循环）。</summary>
        object?[] _objects = [];

        public Reader(byte[] data) => _data = data;

        public object? ReadRoot()
        {
            // 尾部 32 字节：6 字节未用、偏移宽度、引用宽度、对象数、根对象编号、偏移表位置。
            if (_data.Length < 8 + 32 || !_data.AsSpan(0, 8).SequenceEqual("bplist00"u8)) throw Bad();
            var trailer = _data.AsSpan(_data.Length - 32);
            _offsetSize = trailer[6];
            _refSize = trailer[7];
            ulong count = BinaryPrimitives.ReadUInt64BigEndian(trailer[8..]);
            ulong top = BinaryPrimitives.ReadUInt64BigEndian(trailer[16..]);
            ulong table = BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);
            long tableEnd = _data.Length - 32;
            // The table must lie between header and trailer and hold count entries. For example,
            // in a 100-byte file with the table at 60 and 1-byte offsets, tableEnd is 68, so at
            // most 8 objects fit. The root number must also be below count.
            if (_offsetSize is < 1 or > 8 || _refSize is < 1 or > 8 || table < 8 || table > (ulong)tableEnd
                || count > (ulong)(tableEnd - (long)table) / (ulong)_offsetSize || top >= count)
            {
                throw Bad();
            }
            _table = (long)table;
            // count is bounded by the table size just checked, so the cache has at most one slot
            // per table byte.
            _objects = new object?[count];
            return ReadObject(top, 0);
        }

        object? ReadObject(ulong index, int depth)
        {
            // An index outside the object count, or nesting more than MaxDepth levels deep, is
            // malformed.
            if (index >= (ulong)_objects.Length || depth > MaxDepth) throw Bad();
            // Cached values are reused for shared references. Meeting InProgress means the object
            // refers back to itself through some chain. Null results leave the slot null, so a
            // null object is simply read again.
            if (_objects[index] is { } known) return known != InProgress ? known : throw Bad();

            // 对象只能位于头部之后、偏移表之前。
            ulong offset = ReadUInt(_data.AsSpan(checked((int)(_table + (long)index * _offsetSize)), _offsetSize));
            if (offset < 8 || offset >= (ulong)_table) throw Bad();
            // Marked before descending, so a cycle back to this number is detected.
            _objects[index] = InProgress;
            var value = ReadValue((int)offset, depth);
            _objects[index] = value;
            return value;
        }

        object? ReadValue(int pos, int depth)
        {
            byte marker = _data[pos];
            // The high nibble selects the type. The low nibble carries a size or a length.
            int info = marker & 0xF;
            switch (marker >> 4)
            {
                case 0x0:
                    // 0x00 is null, 0x08 is false and 0x09 is true. Other fill bytes are rejected.
                    return info switch { 0x0 => null, 0x8 => false, 0x9 => true, _ => throw Bad() };
                case 0x1:
                    return ReadInt(pos + 1, info);
                // Info 2 is a 4-byte float widened to double. Info 3 is an 8-byte double.
                case 0x2 when info is 2 or 3:
                    return info == 2
                        ? (double)BinaryPrimitives.ReadSingleBigEndian(_data.AsSpan(pos + 1, 4))
                        : BinaryPrimitives.ReadDoubleBigEndian(_data.AsSpan(pos + 1, 8));
                case 0x3 when info == 3:
                    // AddSeconds throws for results outside DateTime's range, and TryParse catches
                    // that.
                    return Epoch.AddSeconds(BinaryPrimitives.ReadDoubleBigEndian(_data.AsSpan(pos + 1, 8)));
                case 0x4:
                {
                    var (start, length) = Length(pos, info);
                    return _data.AsSpan(start, length).ToArray();
                }
                case 0x5:
                {
                    var (start, length) = Length(pos, info);
                    return Encoding.ASCII.GetString(_data.AsSpan(start, length));
                }
                case 0x6:
                {
                    var (start, length) = Length(pos, info);
                    // The length counts UTF-16 code units, so the byte span is twice as long.
                    // checked guards the doubling.
                    return Encoding.BigEndianUnicode.GetString(_data.AsSpan(start, checked(length * 2)));
                }
                case 0x8 when info < 8:
                    // A UID is info + 1 big-endian bytes (1 to 8), returned as ulong.
                    return ReadUInt(_data.AsSpan(pos + 1, info + 1));
                case 0xA or 0xB or 0xC: // array、ordset、set
                {
                    var (start, length) = Length(pos, info);
                    var refs = _data.AsSpan(start, checked(length * _refSize));
                    // Null elements are dropped, so the array can be shorter than length. Sets and
                    // ordered sets become arrays too.
                    var items = new List<object>(length);
                    for (int i = 0; i < length; i++)
                    {
                        if (ReadObject(ReadUInt(refs.Slice(i * _refSize, _refSize)), depth + 1) is { } item)
                            items.Add(item);
                    }
                    return items.ToArray();
                }
                case 0xD:
                {
                    // 先 length 个键引用，再 length 个值引用。
                    var (start, length) = Length(pos, info);
                    var refs = _data.AsSpan(start, checked(length * 2 * _refSize));
                    var dict = new Dictionary<string, object>(length);
                    for (int i = 0; i < length; i++)
                    {
                        // Keys must parse to strings. Any other key, including null, makes the
                        // whole plist malformed.
                        var key = ReadObject(ReadUInt(refs.Slice(i * _refSize, _refSize)), depth + 1) as string
                            ?? throw Bad();
                        var value = ReadObject(ReadUInt(refs.Slice((length + i) * _refSize, _refSize)), depth + 1);
                        // A null value drops its key. A repeated key keeps the last value.
                        if (value is not null) dict[key] = value;
                    }
                    return dict;
                }
                default:
                    throw Bad();
            }
        }

        /// <summary>整数：2^info 字节大端；1/2/4 字节无符号，8 字节有符号，16 字节取能放进 long/ulong 的值。</summary>
        object ReadInt(int pos, int info)
        {
            // Integers are 1, 2, 4, 8 or 16 bytes, so info above 4 is rejected.
            if (info > 4) throw Bad();
            var bytes = _data.AsSpan(pos, 1 << info);
            // Widths below 8 bytes are read unsigned. For example, a 1-byte 0xFF gives 255, not
            // -1.
            if (info < 3) return (long)ReadUInt(bytes);
            if (info == 3) return BinaryPrimitives.ReadInt64BigEndian(bytes);
            long high = BinaryPrimitives.ReadInt64BigEndian(bytes);
            ulong low = BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
            // A 16-byte value with a zero high half is its low half: a long up to long.MaxValue, a
            // ulong above that.
            if (high == 0) return low <= long.MaxValue ? (long)low : (object)low;
            // When the high half is all ones, only a low half with its sign bit set is a valid
            // negative long. Everything else is rejected.
            return high == -1 && (long)low < 0 ? (long)low : throw Bad();
        }

        /// <summary>长度在低 4 位；为 0xF 时后跟一个整数对象给出长度。返回内容起点和长度。</summary>
        (int Start, int Length) Length(int pos, int info)
        {
            // Lengths 0 to 14 sit in the marker, and the content starts right after it.
            if (info < 0xF) return (pos + 1, info);
            int intInfo = _data[pos + 1] & 0xF;
            // The extended length must be an integer object that reads as a non-negative long. A
            // ulong result from a 16-byte integer fails the is long test.
            if (_data[pos + 1] >> 4 != 0x1 || ReadInt(pos + 2, intInfo) is not long length || length < 0)
                throw Bad();
            // The content follows the marker, the integer marker and its 2^intInfo bytes. For
            // example, intInfo 1 means a 2-byte length, so the content starts at pos + 4.
            return (pos + 2 + (1 << intInfo), checked((int)length));
        }

        static ulong ReadUInt(ReadOnlySpan<byte> bytes)
        {
            ulong value = 0;
            // Big-endian accumulation. With at most 8 bytes the value fits a ulong exactly.
            foreach (byte b in bytes) value = value << 8 | b;
            return value;
        }

        static InvalidDataException Bad() => new("bplist 格式错误");
    }
}
