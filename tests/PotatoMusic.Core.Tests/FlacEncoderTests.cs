/*
 * Round-trips PCM through FlacEncoder and checks the result with the external flac decoder, which
 * must be installed. Each case writes little-endian 16-bit stereo PCM to a temporary file, encodes
 * it and compares the STREAMINFO fields. It then decodes back to raw bytes, requires them to be
 * identical to the input, and bounds the encoded file size.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Tests;

/// <summary>The encoder's output is checked by a reference decoder: Debian's `flac`.</summary>
public sealed class FlacEncoderTests
{
    static readonly AudioFormat Stereo16 = new(44100, 2, 16);

    [Theory]
    [InlineData(false, 3 * 4096 + 1001)] // tone plus noise: odd length, short last block
    [InlineData(true, 2 * 4096 + 5)]     // silence: CONSTANT subframes
    public void DecodesToTheInputSamples(bool silent, int frames)
    {
        using var files = new TestFiles();
        // Four bytes per frame, two channels of 16-bit samples; an all-zero buffer is silence.
        var pcm = silent ? new byte[frames * 4] : WithNoise(TestFiles.Tone(frames));
        File.WriteAllBytes(files.PathOf("in.pcm"), pcm);
        var flac = files.PathOf("out.flac");

        // EncodeFile returns the number of frames it encoded, which must match the input exactly,
        // including the short final block.
        Assert.Equal(frames, FlacEncoder.EncodeFile(files.PathOf("in.pcm"), flac, Stereo16));

        var meta = FlacMetadataReader.TryRead(flac)!;
        Assert.Equal((44100, 2, 16, (long)frames), (meta.SampleRate, meta.Channels, meta.BitsPerSample, meta.TotalSamples));
        // flac -d also checks the frame CRCs and the STREAMINFO MD5.
        using var decoder = Process.Start(new ProcessStartInfo("flac",
            ["-d", "-s", "-f", "--force-raw-format", "--endian=little", "--sign=signed", "-o", files.PathOf("out.raw"), flac])
            { RedirectStandardError = true })!;
        var errors = decoder.StandardError.ReadToEnd();
        decoder.WaitForExit();
        Assert.True(decoder.ExitCode == 0, errors);
        Assert.Equal(pcm, File.ReadAllBytes(files.PathOf("out.raw")));
        // Silence must stay under 128 bytes, and the noisy tone must compress to at most three
        // quarters of the PCM size.
        Assert.InRange(new FileInfo(flac).Length, 42, silent ? 128 : pcm.Length * 3 / 4);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(3)] // less than one 4-byte frame
    public void NoWholeFrameEncodesNothing(int bytes)
    {
        using var files = new TestFiles();
        File.WriteAllBytes(files.PathOf("in.pcm"), new byte[bytes]);
        // Only whole 4-byte frames count, so 0 or 3 bytes both encode zero frames.
        Assert.Equal(0, FlacEncoder.EncodeFile(files.PathOf("in.pcm"), files.PathOf("out.flac"), Stereo16));
    }

    static byte[] WithNoise(byte[] pcm)
    {
        var noise = new Random(7);
        for (var i = 0; i < pcm.Length; i += 2)
        {
            var sample = pcm.AsSpan(i);
            // Adds a random offset in [-200, 200) to every sample; the fixed seed 7 makes the
            // input identical on every run, and the short cast wraps any overflow.
            BinaryPrimitives.WriteInt16LittleEndian(sample, (short)(BinaryPrimitives.ReadInt16LittleEndian(sample) + noise.Next(-200, 200)));
        }
        return pcm;
    }
}
