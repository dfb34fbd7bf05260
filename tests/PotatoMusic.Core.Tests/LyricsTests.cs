/*
 * Checks LRC parsing, the current-line lookup, and the LyricsRecorder rule that fewer than two
 * distinct lines are not lyrics.
 */
using PotatoMusic.Core.Lyrics;

namespace PotatoMusic.Core.Tests;

public sealed class LyricsTests
{
    [Fact]
    public void ParsesTimedLinesAndFindsTheCurrentOne()
    {
        var lyrics = Lyrics.Lyrics.Parse("[ti:Song]\r\n[00:12.50]Second\n[00:01.00][01:00.00]First and last\n");
        Assert.True(lyrics.IsSynced);
        // The two-tag line appears twice, at 1 s and 60 s, with Second at 12.5 s in between. The
        // [ti:] header is dropped and the \r is trimmed away.
        Assert.Equal(["First and last", "Second", "First and last"], lyrics.Lines.Select(l => l.Text));
        Assert.Null(lyrics.IndexAt(0.5));
        Assert.Equal(0, lyrics.IndexAt(1.0));
        Assert.Equal(1, lyrics.IndexAt(59.9));
        // Past the last time, the last line stays current.
        Assert.Equal(2, lyrics.IndexAt(3600));
    }

    [Fact]
    public void UntaggedTextIsUnsyncedLyrics()
    {
        var lyrics = Lyrics.Lyrics.Parse("one\ntwo\n");
        Assert.False(lyrics.IsSynced);
        Assert.Equal(2, lyrics.Lines.Count);
        Assert.Null(lyrics.IndexAt(10));
    }

    [Fact]
    public void RecorderNeedsTwoDistinctLinesAndConsumeClears()
    {
        var recorder = new LyricsRecorder();
        recorder.Record("Title", 0);
        recorder.Record(" Title ", 1);
        Assert.Null(recorder.Snapshot());
        Assert.Null(recorder.Consume());

        recorder.Record("a", 61.257);
        recorder.Record("b", 62);
        Assert.Equal(2, recorder.Snapshot()!.Lines.Count);
        // 61.257 s rounds to 01:01.26. After Consume the list is empty, so Finish has nothing to
        // return.
        Assert.Equal("[01:01.26]a\n[01:02.00]b\n", recorder.Consume());
        Assert.Null(recorder.Finish());
    }
}
