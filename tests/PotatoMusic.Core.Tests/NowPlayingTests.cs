/*
 * Gives NowPlayingInfo, BinaryPlist, DmapParser and FlacMetadataReader a fixed binary plist, DMAP
 * items and deliberately broken inputs. The well-formed cases check every field the parsers
 * extract. The malformed cases require a null or an empty result instead of an exception.
 */
using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Tests;

public sealed class NowPlayingTests
{
    /// <summary>
    /// plistlib (FMT_BINARY) of {type: updateMRNowPlayingInfo, params: {mergePolicy: 1, nowPlayingInfo:
    /// {kMRMediaRemoteNowPlayingInfo… Title 土豆之歌, Artist Potato, Album Fries, Duration 215.5,
    /// ElapsedTime 12.25, ArtworkData 89 'PNG'}}}.
    /// </summary>
    static readonly byte[] Plist = Convert.FromBase64String(
        "YnBsaXN0MDDSAQIDFFZwYXJhbXNUdHlwZdIEBQYHW21lcmdlUG9saWN5Xm5vd1BsYXlpbmdJbmZvEAHWCAkKCwwNDg8QERIT" +
        "XxAha01STWVkaWFSZW1vdGVOb3dQbGF5aW5nSW5mb0FsYnVtXxAia01STWVkaWFSZW1vdGVOb3dQbGF5aW5nSW5mb0FydGlz" +
        "dF8QJ2tNUk1lZGlhUmVtb3RlTm93UGxheWluZ0luZm9BcnR3b3JrRGF0YV8QJGtNUk1lZGlhUmVtb3RlTm93UGxheWluZ0lu" +
        "Zm9EdXJhdGlvbl8QJ2tNUk1lZGlhUmVtb3RlTm93UGxheWluZ0luZm9FbGFwc2VkVGltZV8QIWtNUk1lZGlhUmVtb3RlTm93" +
        "UGxheWluZ0luZm9UaXRsZVVGcmllc1ZQb3RhdG9EiVBORyNAavAAAAAAACNAKIAAAAAAAGRXH4xGTktrTF8QFnVwZGF0ZU1S" +
        "Tm93UGxheWluZ0luZm8ACAANABQAGQAeACoAOQA7AEgAbACRALsA4gEMATABNgE9AUIBSwFUAV0AAAAAAAACAQAAAAAAAAAV" +
        "AAAAAAAAAAAAAAAAAAABdg==");

    [Fact]
    public void ParsesANowPlayingPlist()
    {
        var info = NowPlayingInfo.Parse(Plist)!;
        Assert.Equal(("土豆之歌", "Potato", "Fries"), (info.Title, info.Artist, info.Album));
        Assert.Equal((215.5, 12.25), (info.Duration, info.Elapsed));
        Assert.Equal(("updateMRNowPlayingInfo", "1"), (info.Command, info.MergePolicy));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, info.Artwork);
    }

    [Fact]
    public void ReadsDmapText()
    {
        // The 215000 passed in comes back as a duration of 215.0 seconds, and the command is
        // reported as "dmap-text".
        var info = NowPlayingInfo.FromDmap(DmapParser.Parse(TestFiles.NowPlaying("Song", "Singer", "Album", 215000)))!;
        Assert.Equal(("Song", "Singer", "Album", 215.0, "dmap-text"),
                     (info.Title, info.Artist, info.Album, info.Duration, info.Command));
    }

    // Malformed input gives null or an empty list, never a throw.

    [Theory]
    [InlineData("garbage")]
    [InlineData("bad trailer")]
    [InlineData("truncated")]
    [InlineData("bad offset")]
    [InlineData("cycle")]
    [InlineData("int key")]
    public void MalformedPlistIsNull(string kind)
    {
        // Each kind breaks a different layer of the plist: the header, the trailer, the length,
        // the offset table, the object graph, or the key type.
        var bytes = kind switch
        {
            "garbage" => "not a property list, just some text"u8.ToArray(),
            "bad trailer" => [.. "bplist00"u8, .. new byte[32]],
            "truncated" => Plist[..200],
            // The first offset-table entry (2 bytes, the root's) now points past the objects.
            "bad offset" => [.. Plist[..374], 0xFF, .. Plist[375..]],
            // Trailer: 6 unused bytes, offset and ref sizes, object count, root, offset-table position.
            "cycle" => Convert.FromHexString("62706C6973743030" + "A100" + "08" // [itself]
                + "000000000000" + "0101" + "0000000000000001" + "0000000000000000" + "000000000000000A"),
            _ => Convert.FromHexString("62706C6973743030" + "D10101" + "1005" + "080B" // {5: 5}
                + "000000000000" + "0101" + "0000000000000002" + "0000000000000000" + "000000000000000D"),
        };
        // Both the low-level parser and NowPlayingInfo must reject every variant.
        Assert.Null(BinaryPlist.TryParse(bytes));
        Assert.Null(NowPlayingInfo.Parse(bytes));
    }

    [Fact]
    public void TruncatedDmapItemEndsTheList()
    {
        // A complete minm item is followed by an asar header that claims 10 bytes while only 1
        // byte is present.
        byte[] cut = [.. TestFiles.Dmap("minm", "Song"u8.ToArray()), .. "asar"u8, 0, 0, 0, 10, (byte)'x'];
        Assert.Equal("minm", Assert.Single(DmapParser.Parse(cut)).Code);
        // Five bytes cannot hold the four-byte code and four-byte length built above, so no item
        // is read.
        Assert.Empty(DmapParser.Parse([1, 2, 3, 4, 5]));
    }

    [Fact]
    public void NonFlacFileHasNoMetadata()
    {
        using var files = new TestFiles();
        File.WriteAllBytes(files.PathOf("a.flac"), Plist);
        // FlacMetadataReader judges the content, not the .flac extension, and returns null for
        // plist bytes.
        Assert.Null(FlacMetadataReader.TryRead(files.PathOf("a.flac")));
    }
}
