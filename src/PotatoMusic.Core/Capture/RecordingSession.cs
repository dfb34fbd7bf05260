/*
 * Coordinates one recording session: PCM arrives through AppendPcm and goes to a SegmentWriter,
 * and now-playing metadata arrives through HandleMetadata or HandleNowPlaying and goes to a
 * TrackBoundaryDetector. When the detector reports a boundary, the writer is asked to cut the
 * segment after its delay, and it carries the closed track and the lyrics consumed from the
 * LyricsRecorder. Cover art is cached in the session and copied onto any track that has none at
 * track start, at a boundary, or when the writer pulls the current track. Every input method is
 * ignored until Start runs. Stop closes the open segment, which reaches subscribers through
 * SegmentClosed.
 */
using PotatoMusic.Core.Lyrics;
using PotatoMusic.Core.Support;

namespace PotatoMusic.Core.Capture;

/// <summary>一次录音会话的协调器。</summary>
public sealed class RecordingSession
{
    readonly SegmentWriter _writer;
    readonly TrackBoundaryDetector _detector = new();
    readonly LyricsRecorder _lyrics = new();
    readonly object _audioLock = new();
    /// <summary>
    /// First valid format of the session, read and written only under _audioLock; it stays null
    /// until the first AppendPcm call.
    /// </summary>
    AudioFormat? _format;
    /// <summary>
    /// Latest cover from metadata or HandleCoverArt. It is copied onto tracks that lack artwork and
    /// is cleared at each boundary.
    /// </summary>
    byte[]? _currentArtwork;
    string? _currentArtworkId;
    bool _running;
    /// <summary>
    /// Elapsed seconds from the last HandleNowPlaying, used as the lyric timestamp when
    /// ElapsedProvider is unset.
    /// </summary>
    double? _lastElapsed;
    /// <summary>
    /// Line count of the last published lyrics snapshot, or -1 for none. Starting at -1 means
    /// nothing is published until a snapshot exists.
    /// </summary>
    int _lyricsRevision = -1;

    public event Action<ClosedSegment>? SegmentClosed;
    public event Action<TrackInfo>? TrackChanged;
    /// <summary>歌词状态发生变化时触发（UI 线程外调用）。</summary>
    public event Action<Lyrics.Lyrics?>? LyricsUpdated;
    /// <summary>每次 ANNO 元数据的原始快照（UI 显示用）。</summary>
    public event Action<NowPlayingInfo>? NowPlayingUpdated;
    public event Action<string>? Failed;

    public RecordingSession(string tempDir, double boundaryDelaySec, AudioFormat format)
    {
        _writer = new SegmentWriter(tempDir, boundaryDelaySec, format);
        // The writer pulls the track and lyrics itself when it closes a segment that has no
        // pending boundary data, which happens on a format change or at Finish.
        _writer.TrackProvider = CurrentTrackWithArtwork;
        _writer.LyricsProvider = () => _lyrics.Finish();
        _detector.Boundary += OnBoundary;
        _detector.TrackStarted += OnTrackStarted;
        // Re-raised so that subscribers only need to listen to the session.
        _writer.Closed += segment => SegmentClosed?.Invoke(segment);
    }

    public TrackInfo? CurrentTrack => _detector.CurrentTrack;
    /// <summary>UI 提供的当前播放进度（秒）；未设置时使用最近一次元数据中的进度。</summary>
    public Func<double>? ElapsedProvider { get; set; }
    public bool IsRunning => _running;
    /// <summary>当前音频格式（可能尚未确定）。线程安全的快照。</summary>
    public AudioFormat? Format { get { lock (_audioLock) return _format; } }

    public void Start()
    {
        // Detector, lyrics, byte counter and cached cover are all reset before BeginSession opens
        // a segment, so nothing from a previous session leaks into the first segment.
        _detector.Reset();
        _lyrics.Reset();
        _writer.ResetCounters();
        _currentArtwork = null;
        _currentArtworkId = null;
        _writer.BeginSession();
        _running = true;
        Log.Info("录音会话开始");
    }

    public void Stop()
    {
        // Stop can be called more than once; only the first call finishes the writer.
        if (!_running) return;
        _running = false;
        _writer.Finish();
        Log.Info($"录音会话结束（累计 {_writer.TotalBytes} 字节）");
    }

    public void AppendPcm(AudioFormat format, byte[] payload)
    {
        // Empty payloads are dropped before any format handling.
        if (!_running || payload.Length == 0) return;
        lock (_audioLock)
        {
            if (_format == null)
            {
                // An invalid first format raises Failed and drops only this payload. The session
                // keeps running, and a later valid format can still set _format.
                if (!format.IsValid) { Failed?.Invoke($"收到非法音频格式: {format}"); return; }
                _format = format;
                Log.Info($"音频格式确定: {format}");
            }
            else if (_format != format)
            {
                // Later formats are not checked with IsValid; the change is only logged, and the
                // writer cuts the segment in SetFormat.
                Log.Warn($"音频格式变化: {_format} -> {format}（按新格式继续）");
                _format = format;
            }
        }
        // Written outside _audioLock, so format bookkeeping and file writes never hold both locks.
        // A new format first closes the audio written in the old one into its own segment.
        _writer.SetFormat(format);
        _writer.Write(payload);
    }

    public void HandleMetadata(byte[] dmap)
    {
        if (!_running || dmap.Length == 0) return;
        // copl is parsed first. If it is missing, or parses to null, the loose fields are used
        // instead. FeedLyrics runs exactly once on either path.
        var items = DmapParser.Parse(dmap);

        // 优先解析 copl，失败则从零散字段拼起来
        var copl = DmapParser.Find(items, "copl");
        if (copl != null)
        {
            var info = NowPlayingInfo.Parse(copl.Data);
            if (info != null) { HandleNowPlaying(info); FeedLyrics(items); return; }
        }
        var flat = NowPlayingInfo.FromDmap(items);
        if (flat != null) HandleNowPlaying(flat);
        FeedLyrics(items);
    }

    void FeedLyrics(IReadOnlyList<DmapItem> items)
    {
        // The minm field is recorded as a lyrics line, timestamped with ElapsedProvider, else
        // _lastElapsed, which may be null.
        var title = DmapParser.Find(items, "minm");
        if (title == null) return;
        var elapsed = ElapsedProvider?.Invoke() ?? _lastElapsed;
        RecordLyricsLine(System.Text.Encoding.UTF8.GetString(title.Data), elapsed);
    }

    public void HandleNowPlaying(NowPlayingInfo info)
    {
        if (!_running) return;
        // Elapsed is cached before the detector runs, so a lyric fed right after this update has
        // the new position.
        if (info.Elapsed is { } elapsed) _lastElapsed = elapsed;
        // Raised for every update, before any boundary handling.
        NowPlayingUpdated?.Invoke(info);
        _detector.Handle(info);
        // Cached after the detector, so a track that this update closes never takes its cover.
        if (info.Artwork is { Length: > 0 })
        {
            _currentArtwork = info.Artwork;
            _currentArtworkId = info.ArtworkId;
        }
        PublishLyricsIfChanged();
    }

    public void HandleCoverArt(byte[] image, string? artworkId = null)
    {
        if (!_running || image.Length == 0) return;
        _currentArtwork = image;
        _currentArtworkId = artworkId;
    }

    public void HandleProgress(double curr, double end)
    {
        if (!_running) return;
        // The progress values are not read; a progress tick only gives changed lyrics a chance to
        // be published.
        PublishLyricsIfChanged();
    }

    public void RecordLyricsLine(string text, double? elapsed)
    {
        if (!_running) return;
        _lyrics.Record(text, elapsed);
        PublishLyricsIfChanged();
    }

    void OnBoundary(TrackInfo closed)
    {
        // The closed track takes the cached cover only if it has none. The cover is then cleared,
        // so the next track never inherits it.
        if (closed != null && closed.Artwork == null && _currentArtwork != null)
        {
            closed.Artwork = _currentArtwork;
            closed.ArtworkId ??= _currentArtworkId;
        }
        // _lyrics.Consume() hands this track's lyrics to the pending cut. Boundary fires before
        // TrackStarted, so this happens before OnTrackStarted resets the recorder.
        _writer.RequestBoundary(closed, _lyrics.Consume());
        _currentArtwork = null;
        _currentArtworkId = null;
    }

    /// <summary>
    /// Writes the cover onto the detector's current track object itself, so later merges, which
    /// clone that object, keep it.
    /// </summary>
    TrackInfo? CurrentTrackWithArtwork()
    {
        var t = _detector.CurrentTrack;
        if (t != null && t.Artwork == null && _currentArtwork != null)
        {
            t.Artwork = _currentArtwork;
            t.ArtworkId ??= _currentArtworkId;
        }
        return t;
    }

    void OnTrackStarted(TrackInfo track)
    {
        // Lyrics start fresh for each new track, including the first track of a session.
        _lyrics.Reset();
        if (track.Artwork == null && _currentArtwork != null)
        {
            track.Artwork = _currentArtwork;
            track.ArtworkId ??= _currentArtworkId;
        }
        TrackChanged?.Invoke(track);
    }

    void PublishLyricsIfChanged(bool force = false)
    {
        // For example, a snapshot of 3 lines gives rev 3 and is published only if the last
        // published count was not 3. A null snapshot gives -1.
        var snap = _lyrics.Snapshot();
        var rev = snap?.Lines.Count ?? -1;
        if (!force && rev == _lyricsRevision) return;
        _lyricsRevision = rev;
        LyricsUpdated?.Invoke(snap);
    }
}
