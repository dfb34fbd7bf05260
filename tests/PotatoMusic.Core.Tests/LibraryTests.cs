/*
 * Exercises MusicLibrary persistence, RecordingLibrary naming and the NasPath helpers against
 * files in a per-test temporary directory that Dispose removes. The MusicLibrary tests follow a
 * fixed sequence: construct, Rescan, change categories or recorded marks, and Save. They then
 * build a new instance over the same directory and check what survived the reload.
 */
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Library;

namespace PotatoMusic.Core.Tests;

public sealed class LibraryTests : IDisposable
{
    readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Creates an empty file, along with its parent directories, and returns the relative path that
    /// the MusicLibrary calls take.
    /// </summary>
    string AddFile(string relative)
    {
        var path = _files.PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return relative;
    }

    [Fact]
    public void CategoriesAndRecordedFlagSurviveSaveAndReload()
    {
        AddFile("a.mp3");
        var recorded = AddFile(Path.Combine("sub", "b.wav"));
        AddFile("notes.txt");
        var library = new MusicLibrary(_files.Dir);
        library.Rescan();
        // Only a.mp3 and sub/b.wav count as songs; notes.txt is not picked up.
        Assert.Equal(2, library.Songs.Count);
        var a = library.Songs.Single(s => s.FileName == "a.mp3");
        a.Categories.Add("Jazz");
        library.MarkRecorded(recorded);
        library.Save();

        var reloaded = new MusicLibrary(_files.Dir);
        reloaded.Rescan();
        var again = reloaded.Songs.Single(s => s.FileName == "a.mp3");
        // The same Id after the reload shows that ids come from the saved index, not from the
        // rescan.
        Assert.Equal(a.Id, again.Id);
        Assert.Equal(["Jazz"], again.Categories);
        // a.mp3 was never marked, so only b.wav carries the recorded flag after the reload.
        Assert.False(again.Recorded);
        Assert.True(reloaded.Songs.Single(s => s.FileName == "b.wav").Recorded);
    }

    [Fact]
    public void RescanReadsFlacTagsAndDuration()
    {
        var pcm = _files.PathOf("x.pcm");
        File.WriteAllBytes(pcm, TestFiles.Tone(44100 * 3 / 2));
        var flac = _files.PathOf("x.flac");
        FlacEncoder.EncodeFile(pcm, flac, new AudioFormat(44100, 2, 16));
        FlacTagger.Write(new TrackInfo { Title = "Tune", Artist = "Band", Album = "LP" }, flac);
        File.Delete(pcm);

        var library = new MusicLibrary(_files.Dir);
        library.Rescan();
        var song = Assert.Single(library.Songs);
        Assert.Equal(("Tune", "Band · LP", "0:01"), (song.DisplayTitle, song.SubtitleText, song.DurationText));
        Assert.Equal(1.5, song.Duration, 3);
    }

    [Fact]
    public void MoveRecordingsToLocalClearsEveryRecordedFlag()
    {
        var library = new MusicLibrary(_files.Dir);
        // Marked before any scan, as the encoder does with a fresh library.
        library.MarkRecorded(AddFile("r1.mp3"));
        library.MarkRecorded(AddFile("r2.mp3"));
        library.Save();
        AddFile("local.mp3");

        var fresh = new MusicLibrary(_files.Dir);
        // The two marked files are moved, and the return value counts them. The fresh library then
        // lists all three songs, with every mark cleared.
        Assert.Equal(2, fresh.MoveRecordingsToLocal());
        Assert.Equal(3, fresh.Songs.Count);
        Assert.DoesNotContain(fresh.Songs, s => s.Recorded);
        // A second reload shows that the cleared flags were saved, and a repeat move then finds
        // nothing to move.
        var reloaded = new MusicLibrary(_files.Dir);
        reloaded.Rescan();
        Assert.DoesNotContain(reloaded.Songs, s => s.Recorded);
        Assert.Equal(0, reloaded.MoveRecordingsToLocal());
    }

    [Fact]
    public void DestinationPathNamesAfterTheTrackAndNeverOverwrites()
    {
        var recordings = new RecordingLibrary(_files.Dir);
        var track = new TrackInfo { Artist = "AC/DC", Title = "T.N.T?" };
        var first = recordings.DestinationPath(track, "segment.pcm");
        // The slash and the question mark each become an underscore in the "Artist - Title" name.
        Assert.Equal("AC_DC - T.N.T_.flac", Path.GetFileName(first));
        File.WriteAllBytes(first, []);
        // With the first path now existing on disk, the next call picks the " (2)" variant.
        Assert.Equal("AC_DC - T.N.T_ (2).flac", Path.GetFileName(recordings.DestinationPath(track, "segment.pcm")));
    }

    [Fact]
    public void NasPathNormalizesCombinesAndSortsFoldersFirst()
    {
        Assert.Equal("music/pop", NasPath.NormalizeRelative(@"\music//pop/"));
        Assert.Equal("", NasPath.NormalizeRelative("/"));
        Assert.Equal("music/pop/a.flac", NasPath.Combine("music/", "/pop/a.flac"));

        var now = DateTime.Now;
        NasEntry[] entries =
        [
            new() { Name = "b.flac", Modified = now },
            new() { Name = "A.flac", Modified = now.AddDays(1) },
            new() { Name = "zeta", IsDirectory = true, Modified = now.AddDays(-1) },
        ];
        // zeta is a folder, so it leads in both orders. By name, A.flac precedes b.flac because
        // case is ignored. By descending time, A.flac, one day later, precedes b.flac.
        Assert.Equal(["zeta", "A.flac", "b.flac"], NasPath.Sort(entries, "name", true).Select(e => e.Name));
        Assert.Equal(["zeta", "A.flac", "b.flac"], NasPath.Sort(entries, "time", false).Select(e => e.Name));
    }
}
