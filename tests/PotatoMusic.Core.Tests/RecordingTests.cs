/*
 * Drives a RecordingSession the way the receiver does, with PCM chunks and now-playing metadata,
 * and encodes every closed segment through SegmentEncoder into a Music directory. _elapsed is what
 * the session reads as the playback position. Play appends audio and then advances it, so metadata
 * sent after a Play is stamped with the time already played. The tests check the saved files,
 * their tags and lengths, the lyric sidecars, the emptied temp directory, and the Recorded flag
 * seen by a fresh MusicLibrary.
 */
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Lyrics;

namespace PotatoMusic.Core.Tests;

/// <summary>A session fed as the receiver feeds it, its segments encoded as the App encodes them.</summary>
public sealed class RecordingTests : IDisposable
{
    static readonly AudioFormat Cd = new(44100, 2, 16);
    readonly TestFiles _files = new();
    /// <summary>
    /// Encode's result for each closed segment, in the order the segments close.
    /// </summary>
    readonly List<string?> _saved = [];
    readonly RecordingSession _session;
    double _elapsed;

    public RecordingTests()
    {
        var output = _files.PathOf("Music");
        // The 2.0 argument is the cut delay: a segment ends 2 s after the metadata that starts the
        // next track.
        _session = new RecordingSession(_files.PathOf("temp"), 2.0, Cd) { ElapsedProvider = () => _elapsed };
        // Format is read through a lambda, so the encoder sees the session's format at the moment
        // it encodes; this matters after a format change.
        var encoder = new SegmentEncoder(new RecordingLibrary(output), () => _session.Format, new MusicLibrary(output));
        // The tests read _saved right after Stop, so they rely on every SegmentClosed having fired
        // and been encoded by then.
        _session.SegmentClosed += segment => _saved.Add(encoder.Encode(segment));
    }

    public void Dispose() => _files.Dispose();

    void Play(double seconds)
    {
        // 352-frame chunks, as the receiver delivers them.
        var chunk = TestFiles.Tone(352);
        // Sends whole chunks until the total reaches seconds, so up to one extra chunk is sent: 3
        // s is 376 chunks, or 132352 frames.
        for (var sent = 0.0; sent < seconds; sent += 352.0 / 44100)
            _session.AppendPcm(Cd, chunk);
        _elapsed += seconds;
    }

    [Fact]
    public void TwoTracksBecomeTwoTaggedFlacFilesMarkedRecorded()
    {
        _session.Start();
        _session.HandleMetadata(TestFiles.NowPlaying("First", "Singer", "Album", 3000));
        _session.HandleCoverArt([0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);
        Play(3);
        _session.HandleMetadata(TestFiles.NowPlaying("Second", "Singer", "Album", 4000));
        Play(3);
        _session.Stop();

        Assert.Equal(2, _saved.Count);
        Assert.Equal(["Singer - First.flac", "Singer - Second.flac"], _saved.Select(Path.GetFileName));
        var first = FlacMetadataReader.TryRead(_saved[0]!)!;
        Assert.Equal(("First", "Singer", "Album"), (first.Title, first.Artist, first.Album));
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 }, first.Artwork);
        // The first segment runs on past the boundary by the 2 s delay, cut on a chunk edge.
        Assert.InRange(first.TotalSamples / 44100.0, 5.0, 5.01);
        Assert.Equal("Second", FlacMetadataReader.TryRead(_saved[1]!)!.Title);
        // Nothing is left in the session's temp directory once both segments are encoded.
        Assert.Empty(Directory.GetFiles(_files.PathOf("temp")));

        var library = new MusicLibrary(_files.PathOf("Music"));
        library.Rescan();
        // A fresh library over the same directory reports both files as recorded, so the marks
        // were saved to its index.
        Assert.All(library.Songs, song => Assert.True(song.Recorded));
        Assert.Equal(["First", "Second"], library.Songs.Select(s => s.Title));
    }

    [Fact]
    public void LyricLinesPushedAsTheTitleEndUpInTheSidecar()
    {
        _session.Start();
        _session.HandleMetadata(TestFiles.NowPlaying("Song", "Singer", "", 60000));
        Play(1);
        _session.HandleMetadata(TestFiles.NowPlaying("Line one"));
        Play(1.5);
        _session.HandleMetadata(TestFiles.NowPlaying("Line two"));
        Play(1);
        _session.HandleMetadata(TestFiles.NowPlaying("Next", "Singer", "", 90000));
        Play(2.5);
        _session.Stop();

        var lyrics = LyricsStore.Load(LyricsStore.SidecarPath(_saved[0]!))!;
        Assert.True(lyrics.IsSynced);
        // The track title itself becomes the first lyric line, stamped at 0. Each title change
        // before the next track adds a line at the elapsed time of that change.
        Assert.Equal(["Song", "Line one", "Line two"], lyrics.Lines.Select(l => l.Text));
        // The times follow _elapsed: "Line one" arrives after Play(1), and "Line two" after
        // another 1.5 s.
        Assert.Equal([0.0, 1.0, 2.5], lyrics.Lines.Select(l => Math.Round(l.Time!.Value, 2)));
        // A title that never changed within a track is no lyrics.
        Assert.False(File.Exists(LyricsStore.SidecarPath(_saved[1]!)));
    }

    [Fact]
    public void AFormatChangeClosesTheOldFormatsAudioAndTimesLaterCutsInTheNewOne()
    {
        _session.Start();
        _session.HandleMetadata(TestFiles.NowPlaying("Song", "Singer", "", 60000));
        Play(1);
        var dat = new AudioFormat(48000, 2, 16);
        void PlayDat(double seconds)
        {
            for (var i = 0; i < seconds * 100; i++)
                _session.AppendPcm(dat, TestFiles.Tone(480, sampleRate: 48000));
        }
        PlayDat(1);
        _session.HandleMetadata(TestFiles.NowPlaying("Next", "Singer", "", 90000));
        PlayDat(3);
        _session.Stop();

        // The second file runs on past the boundary by the 2 s delay, counted at 48 kHz.
        var parts = _saved.Select(path => FlacMetadataReader.TryRead(path!)!)
            .Select(meta => (meta.SampleRate, Math.Round(meta.TotalSamples / (double)meta.SampleRate, 2)));
        // The first part is 1 s at 44.1 kHz, shown as 1.01 because Play sends whole 352-frame
        // chunks. The second part is 48 kHz audio from the format change until 2 s after Next, so
        // 1 + 2 = 3 s. The third part is the remaining 1 s.
        Assert.Equal([(44100, 1.01), (48000, 3.0), (48000, 1.0)], parts);
    }
}
