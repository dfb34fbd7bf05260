using System.Buffers.Binary;
using System.Text;

namespace PotatoMusic.Core.Tests;

/// <summary>A temp folder per test, removed on dispose, and small builders for test input.</summary>
public sealed class TestFiles : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("potato-test-").FullName;

    public string PathOf(string name) => Path.Combine(Dir, name);

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    /// <summary>A DMAP item: 4-byte code, 4-byte big-endian length, data.</summary>
    public static byte[] Dmap(string code, byte[] data)
    {
        var item = new byte[8 + data.Length];
        Encoding.ASCII.GetBytes(code, item);
        BinaryPrimitives.WriteInt32BigEndian(item.AsSpan(4), data.Length);
        data.CopyTo(item, 8);
        return item;
    }

    /// <summary>An mlit container with minm/asar/asal and, when given, astm in milliseconds.</summary>
    public static byte[] NowPlaying(string title, string artist = "", string album = "", uint? durationMs = null)
    {
        var astm = new byte[4];
        if (durationMs is uint ms) BinaryPrimitives.WriteUInt32BigEndian(astm, ms);
        byte[] body = [.. Dmap("minm", Encoding.UTF8.GetBytes(title)),
                       .. artist.Length > 0 ? Dmap("asar", Encoding.UTF8.GetBytes(artist)) : [],
                       .. album.Length > 0 ? Dmap("asal", Encoding.UTF8.GetBytes(album)) : [],
                       .. durationMs.HasValue ? Dmap("astm", astm) : []];
        return Dmap("mlit", body);
    }

    /// <summary>16-bit stereo PCM: a tone that differs per channel.</summary>
    public static byte[] Tone(int frames, double hz = 440, int sampleRate = 44100)
    {
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            var v = Math.Sin(2 * Math.PI * hz * i / sampleRate);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), (short)(v * 12000));
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), (short)(v * -7000));
        }
        return pcm;
    }
}
