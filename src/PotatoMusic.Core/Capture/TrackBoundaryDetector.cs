/*
 * Decides from successive now-playing snapshots whether a new track has begun. It keeps the
 * current track and the highest elapsed time seen for it. A cut is declared when the known
 * duration changes by more than 0.5 s, or when elapsed drops more than 3 s below that maximum.
 * Otherwise the update is merged into a copy of the current track. Events are raised after the
 * lock is released, Boundary before TrackStarted.
 */
using PotatoMusic.Core.Support;

namespace PotatoMusic.Core.Capture;

/// <summary>
/// 切曲检测器：时长变化或播放进度明显倒退时视为切曲。
/// </summary>
public sealed class TrackBoundaryDetector
{
    readonly object _lock = new();
    TrackInfo? _current;
    /// <summary>
    /// Highest elapsed seen for the current track; it resets to the new track's first elapsed at a
    /// cut.
    /// </summary>
    double? _maxElapsed;

    public event Action<TrackInfo>? Boundary;
    public event Action<TrackInfo>? TrackStarted;
    public TrackInfo? CurrentTrack { get { lock (_lock) return _current; } }

    public void Reset()
    {
        lock (_lock) { _current = null; _maxElapsed = null; }
    }

    public void Handle(NowPlayingInfo info)
    {
        var duration = info.Duration;
        var elapsed = info.Elapsed;
        TrackInfo? closedTrack = null;
        TrackInfo? startedTrack = null;
        var isBoundary = false;
        var isStart = false;
        lock (_lock)
        {
            var prev = _current;
            // For example, with a maximum of 200, elapsed 196.5 is below 197 and counts as new.
            // Durations of 240 and 240.3 do not count as new. Both conditions need the values on
            // both sides.
            var timingLooksNew =
                (prev?.Duration.HasValue == true && duration.HasValue &&
                 Math.Abs(duration.Value - prev!.Duration!.Value) > 0.5) ||
                (elapsed.HasValue && _maxElapsed is double mx && elapsed.Value < mx - 3.0);
            if (prev != null && timingLooksNew)
            {
                closedTrack = prev;
                var next = info.MakeTrack();
                var prevMaxElapsed = _maxElapsed;
                _current = next;
                _maxElapsed = elapsed;
                startedTrack = next;
                isBoundary = true;
                isStart = true;
                Log.Info($"★ 切曲: 「{prev.DisplayName}」 -> 「{next.DisplayName}」" +
                         $" | 进度 {Fmt(prevMaxElapsed)}->{Fmt(elapsed)} 时长 {Fmt(prev.Duration)}->{Fmt(duration)}");
            }
            else if (prev == null)
            {
                var first = info.MakeTrack();
                _current = first;
                _maxElapsed = elapsed;
                startedTrack = first;
                isStart = true;
                Log.Info($"曲目开始: {first.Artist} - {first.Title} | 专辑={first.Album} 时长={Fmt(first.Duration)}");
            }
            else
            {
                // A clone is merged so that the track object already handed to TrackStarted
                // subscribers is not changed.
                var merged = prev.Clone();
                info.Merge(merged);
                _current = merged;
                // With no earlier maximum, 0 is the baseline.
                if (elapsed is double e) _maxElapsed = Math.Max(_maxElapsed ?? 0, e);
            }
        }
        if (isBoundary) Boundary?.Invoke(closedTrack!);
        if (isStart && startedTrack != null) TrackStarted?.Invoke(startedTrack);
    }

    /// <summary>
    /// For example, 12.34567 gives "12.346" and null gives "nil".
    /// </summary>
    static string Fmt(double? value) => value?.ToString("0.###") ?? "nil";
}
