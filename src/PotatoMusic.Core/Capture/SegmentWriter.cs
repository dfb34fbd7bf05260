/*
 * Writes PCM bytes into numbered temporary files and closes them as segments in three cases: once
 * a requested boundary's delay bytes have been written, at once on a format change when the file
 * already holds data, and at Finish. Each closed file goes out through Closed with its track and
 * lyrics, taken from the boundary request or else pulled from the providers, and with its format.
 * All state sits behind _lock. RotateLocked raises Closed while holding the lock, and Finish
 * raises it after releasing it. Write does nothing until BeginSession has opened a segment.
 */
using PotatoMusic.Core.Support;

namespace PotatoMusic.Core.Capture;

/// <summary>关闭并等待编码的录音段；Format 为段内 PCM 的格式，未知时为 null。</summary>
public sealed record ClosedSegment(string PcmPath, TrackInfo? Track, string? Lyrics, AudioFormat? Format);

/// <summary>
/// 把音频字节写进当前段，切曲时关闭当前段并通过 Closed 事件交出。
/// 收到切曲信号后先继续写入边界延迟对应的字节数，再切段。
/// </summary>
public sealed class SegmentWriter
{
    readonly string _dir;
    readonly object _lock = new();
    readonly double _boundaryDelaySec;
    int _boundaryDelayBytes;
    FileStream? _handle;
    string? _currentPath;
    /// <summary>
    /// Never reset, so file names keep counting up across sessions on the same writer.
    /// </summary>
    int _index;
    /// <summary>
    /// Bytes still to write before the pending cut; null means no boundary is pending.
    /// </summary>
    long? _pendingRotateBytes;
    TrackInfo? _pendingClosedTrack;
    string? _pendingLyrics;
    long _bytesWritten;
    /// <summary>
    /// Set only by SetFormat and null until then. The constructor's format only sizes the first
    /// delay.
    /// </summary>
    AudioFormat? _format;

    public event Action<ClosedSegment>? Closed;
    public Func<TrackInfo?>? TrackProvider { get; set; }
    public Func<string?>? LyricsProvider { get; set; }

    public SegmentWriter(string dir, double boundaryDelaySec, AudioFormat format)
    {
        _dir = dir;
        _boundaryDelaySec = boundaryDelaySec;
        // Truncated to whole frames so the cut falls on a frame edge, e.g. 2.0 s at 44100 Hz with
        // 4 bytes per frame gives 352800 bytes. SetFormat works it out again for a new format.
        _boundaryDelayBytes = DelayBytes(boundaryDelaySec, format);
    }

    static int DelayBytes(double seconds, AudioFormat format) => (int)(seconds * format.SampleRate) * format.BytesPerFrame;

    public bool HasOpenSegment { get { lock (_lock) return _handle != null; } }

    public void ResetCounters()
    {
        lock (_lock) { _bytesWritten = 0; }
    }
    public long TotalBytes { get { lock (_lock) return _bytesWritten; } }

    public void BeginSession()
    {
        lock (_lock)
        {
            if (_handle == null) OpenSegmentLocked();
        }
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        lock (_lock)
        {
            // Writes are dropped before BeginSession and after Finish.
            if (_handle == null) return;
            _handle.Write(data);
            _bytesWritten += data.Length;
            if (_pendingRotateBytes is long remaining)
            {
                // The chunk that crosses zero goes whole into the old segment. For example, with
                // 1000 bytes left, a 4096-byte write lands entirely before the cut.
                var left = remaining - data.Length;
                if (left <= 0)
                {
                    // 边界延迟已写满：关闭当前段，开启下一段
                    _pendingRotateBytes = null;
                    // RotateLocked raises Closed inside _lock, so Closed handlers run while the
                    // writer is locked.
                    RotateLocked();
                    return;
                }
                _pendingRotateBytes = left;
            }
        }
    }

    /// <summary>格式变化时，已写进当前段的音频按旧格式收尾成一段，之后的写入进新段。</summary>
    public void SetFormat(AudioFormat format)
    {
        lock (_lock)
        {
            if (format == _format) return;
            // Only a file with data is closed, so no empty segment is emitted. A pending
            // boundary's countdown is dropped, but its track and lyrics label the segment closed
            // here.
            if (_handle is { Position: > 0 })
            {
                _pendingRotateBytes = null;
                RotateLocked();
            }
            _format = format;
            // Only affects boundaries requested after this point.
            _boundaryDelayBytes = DelayBytes(_boundaryDelaySec, format);
        }
    }

    /// <summary>收到信号时不立即切段；等边界延迟数据写完再切。</summary>
    public void RequestBoundary(TrackInfo? closedTrack, string? lyrics)
    {
        lock (_lock)
        {
            // A second request while one is pending is ignored, keeping the first request's track
            // and lyrics.
            if (_pendingRotateBytes != null) return; // 已有切曲等待中
            _pendingRotateBytes = _boundaryDelayBytes;
            _pendingClosedTrack = closedTrack;
            _pendingLyrics = lyrics;
        }
    }

    /// <summary>会话结束：收尾当前段。</summary>
    public void Finish()
    {
        string? path;
        TrackInfo? track;
        string? lyrics;
        AudioFormat? format;
        lock (_lock)
        {
            if (_handle == null) return;
            path = _currentPath;
            format = _format;
            // Pending boundary data wins over the providers, as in RotateLocked.
            track = _pendingClosedTrack ?? TrackProvider?.Invoke();
            lyrics = _pendingLyrics ?? LyricsProvider?.Invoke();
            // Flushes to disk; flush errors are ignored so the handle is still disposed.
            try { _handle.Flush(true); } catch { /* 忽略 */ }
            _handle.Dispose();
            _handle = null;
            _currentPath = null;
            _pendingClosedTrack = null;
            _pendingLyrics = null;
            _pendingRotateBytes = null;
        }
        // Raised after the lock is released, unlike a rotation.
        if (path != null) Closed?.Invoke(new ClosedSegment(path, track, lyrics, format));
    }

    void RotateLocked()
    {
        var track = _pendingClosedTrack ?? TrackProvider?.Invoke();
        var lyrics = _pendingLyrics ?? LyricsProvider?.Invoke();
        _pendingClosedTrack = null;
        _pendingLyrics = null;
        if (_handle != null)
        {
            try { _handle.Flush(true); } catch { /* 忽略 */ }
            _handle.Dispose();
        }
        var path = _currentPath;
        _handle = null;
        _currentPath = null;
        if (path != null) Closed?.Invoke(new ClosedSegment(path, track, lyrics, _format));
        // The next segment opens at once, so later writes are never dropped between segments.
        OpenSegmentLocked();
    }

    void OpenSegmentLocked()
    {
        _index++;
        // For example, index 7 gives segment-0007.pcm. FileMode.Create overwrites a file with the
        // same name.
        var path = Path.Combine(_dir, $"segment-{_index:D4}.pcm");
        Directory.CreateDirectory(_dir);
        _handle = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _currentPath = path;
        Log.Info("开始录音段 " + Path.GetFileName(path));
    }
}
