using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Tests;

/// <summary>The rules the recording job rests on: when a track ends, and where its segment is cut.</summary>
public sealed class CaptureRulesTests
{
    static NowPlayingInfo Info(double? duration, double? elapsed, string title = "T") =>
        new() { Title = title, Artist = "A", Duration = duration, Elapsed = elapsed };

    [Theory]
    [InlineData(200.0, 200.5, null, false)]   // duration within 0.5 s: same track
    [InlineData(200.0, 200.6, null, true)]    // duration moved by more than 0.5 s
    [InlineData(200.0, null, 118.0, false)]   // 2 s back from the highest elapsed (120)
    [InlineData(200.0, null, 116.0, true)]    // more than 3 s back
    public void BoundaryThresholds(double firstDuration, double? nextDuration, double? nextElapsed, bool boundary)
    {
        var detector = new TrackBoundaryDetector();
        var closed = new List<TrackInfo>();
        detector.Boundary += closed.Add;
        detector.Handle(Info(firstDuration, 100));
        detector.Handle(Info(null, 120));
        detector.Handle(Info(nextDuration, nextElapsed, "Next"));
        Assert.Equal(boundary ? 1 : 0, closed.Count);
    }

    [Fact]
    public void SegmentIsCutOnlyAfterTheBoundaryDelay()
    {
        using var files = new TestFiles();
        // 1 s at 100 Hz, 4 bytes a frame: the cut waits for 400 more bytes.
        var writer = new SegmentWriter(files.Dir, 1.0, new AudioFormat(100, 2, 16));
        var closed = new List<ClosedSegment>();
        writer.Closed += closed.Add;
        writer.BeginSession();
        writer.Write(new byte[100]);
        var first = new TrackInfo { Title = "first" };
        writer.RequestBoundary(first, "lrc");
        writer.RequestBoundary(new TrackInfo { Title = "dropped" }, null);
        writer.Write(new byte[300]);
        Assert.Empty(closed);
        writer.Write(new byte[150]);
        var segment = Assert.Single(closed);
        Assert.Same(first, segment.Track);
        Assert.Equal("lrc", segment.Lyrics);
        // The whole chunk that crossed the delay stays in the old segment.
        Assert.Equal(550, new FileInfo(segment.PcmPath).Length);
        writer.Write(new byte[40]);
        writer.Finish();
        Assert.Equal(40, new FileInfo(closed[1].PcmPath).Length);
    }

    [Fact]
    public void CoverArtStaysWithItsTrack()
    {
        using var files = new TestFiles();
        var format = new AudioFormat(100, 2, 16);
        var session = new RecordingSession(files.Dir, 0.01, format);
        var closed = new List<ClosedSegment>();
        session.SegmentClosed += closed.Add;
        byte[] coverA = [1], coverB = [2];

        session.Start();
        session.HandleNowPlaying(Info(100, 0, "A"));
        session.HandleCoverArt(coverA);
        // An update that starts the next track and brings its cover with it.
        session.HandleNowPlaying(new NowPlayingInfo { Title = "B", Duration = 200, Artwork = coverB });
        session.AppendPcm(format, new byte[8]);
        session.Stop();
        // A new sender: nothing of the last connection's cover is left.
        session.Start();
        session.HandleNowPlaying(Info(300, 0, "C"));
        session.Stop();

        Assert.Equal(["A", "B", "C"], closed.Select(c => c.Track!.Title));
        Assert.Equal([coverA, coverB, null], closed.Select(c => c.Track!.Artwork));
    }
}
