/*
 * Splits a DMAP buffer into a flat list of code/data items and looks items up by code. Parse walks
 * the buffer once and flattens mlit containers recursively into the same list. Find returns the
 * first item with a matching code, or null.
 */
using System.Buffers.Binary;

namespace PotatoMusic.Core.Capture;

/// <summary>一个 DMAP 条目：4 字节代码 + 数据。</summary>
public sealed record DmapItem(string Code, byte[] Data);

/// <summary>
/// DMAP 解析：4 字节代码 + 4 字节大端长度 + 数据。mlit 容器的子项就地展开，
/// 所以 minm/asar/asal/astm 在顶层就能找到；截断的条目结束列表。
/// </summary>
public static class DmapParser
{
    public static IReadOnlyList<DmapItem> Parse(byte[] data)
    {
        var items = new List<DmapItem>();
        ParseInto(data, 0, data.Length, items);
        return items;
    }

    public static DmapItem? Find(IReadOnlyList<DmapItem> items, string code)
    {
        foreach (var item in items)
        {
            if (item.Code == code) return item;
        }
        return null;
    }

    static void ParseInto(byte[] data, int offset, int end, List<DmapItem> items)
    {
        // Each item needs a full 8-byte header. Fewer leftover bytes are ignored.
        while (end - offset >= 8)
        {
            var code = System.Text.Encoding.ASCII.GetString(data, offset, 4);
            var length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 4));
            offset += 8;
            // A length past the current end stops this level, for example a 10-byte payload
            // claimed with 6 bytes left. Inside an mlit, only that container's parsing ends, and
            // the outer loop resumes after it.
            if (length > (uint)(end - offset)) return;
            if (code == "mlit") ParseInto(data, offset, offset + (int)length, items);
            else items.Add(new DmapItem(code, data[offset..(offset + (int)length)]));
            offset += (int)length;
        }
    }
}
