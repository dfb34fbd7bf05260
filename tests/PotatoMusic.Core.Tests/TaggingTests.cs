/*
 * Tags one FLAC file twice and checks the result. The second write must keep the fields it leaves
 * unset, replace the picture, and leave the audio frame count unchanged.
 */
using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Tests;

public sealed class TaggingTests
{
    [Fact]
    public void RetaggingMergesCommentsAndReplacesTheCover()
    {
        using var files = new TestFiles();
        var pcm = files.PathOf("a.pcm");
        var flac = files.PathOf("a.flac");
        File.WriteAllBytes(pcm, TestFiles.Tone(5000));
        var frames = FlacEncoder.EncodeFile(pcm, flac, new AudioFormat(44100, 2, 16));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 9];
        FlacTagger.Write(new TrackInfo { Title = "Old", Artist = "Singer", Album = "LP", Artwork = [0xFF, 0xD8, 0xFF, 1] }, flac);
        FlacTagger.Write(new TrackInfo { Title = "New", Artwork = png }, flac);

        var meta = FlacMetadataReader.TryRead(flac)!;
        // Artist and Album come from the first write, since the second supplied only Title and
        // Artwork.
        Assert.Equal(("Singer", "LP"), (meta.Artist, meta.Album));
        Assert.Equal(png, meta.Artwork);
        Assert.Equal(frames, meta.TotalSamples);
        using (var stream = File.OpenRead(flac))
            Assert.Null(FlacMetadataReader.ReadBasic(stream)!.Artwork);
        // A target that is not a FLAC file throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FlacTagger.Write(new TrackInfo { Title = "x" }, pcm));
    }
}
