/*
 * Plays local audio files and, separately, plays a live PCM stream for monitoring, each through
 * its own NAudio WaveOut. Play replaces the file-playback pair (_reader, _output) as a whole, and
 * Close tears it down. The monitor chain of buffer, gain and output is guarded by _monitorLock,
 * because PCM arrives on the receiver's thread while its volume may be set from other threads.
 * Changes reach callers through StateChanged, PlaybackEnded and Failed.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Services;

/// <summary>
/// 本地文件播放与 AirPlay 监听输出。两路各用一个 WaveOut，音量分别作用在各自的数据流上，
/// 互不影响。
/// </summary>
public sealed class PlaybackService : IDisposable
{
    private readonly object _monitorLock = new();
    private AudioFileReader? _reader;
    private WaveOut? _output;
    private float _volume = 1f;

    private WaveOut? _monitorOutput;
    private BufferedWaveProvider? _monitorBuffer;
    private VolumeSampleProvider? _monitorGain;
    private AudioFormat? _monitorFormat;
    private float _monitorVolume = 1f;

    /// <summary>Raised only when a track plays to its end, never by Stop or by a new Play.</summary>
    public event Action? PlaybackEnded;
    public event Action<string>? Failed;
    public event Action? StateChanged;

    public bool HasTrack => _reader is not null;
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public double Position => _reader?.CurrentTime.TotalSeconds ?? 0;
    public double Duration => _reader?.TotalTime.TotalSeconds ?? 0;

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = value;
            // The volume lives on the reader, so it is also kept in _volume and reapplied to the
            // next reader that Play creates.
            if (_reader is not null) _reader.Volume = value;
        }
    }

    public bool Play(string path)
    {
        // Closing first ensures only one reader and one output exist at a time, and the track
        // being replaced raises no end event.
        Close();
        try
        {
            _reader = new AudioFileReader(path) { Volume = _volume };
            _output = new WaveOut();
            _output.PlaybackStopped += OnPlaybackStopped;
            _output.Init(_reader);
            _output.Play();
            StateChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Closing again drops a reader or output that was half built by the failed attempt.
            Close();
            Log.Error($"播放失败 {Path.GetFileName(path)}: {ex.Message}");
            Failed?.Invoke(ex.Message);
            return false;
        }
    }

    public void TogglePlayPause()
    {
        if (_output is null) return;
        if (_output.PlaybackState == PlaybackState.Playing) _output.Pause();
        else _output.Play();
        StateChanged?.Invoke();
    }

    public void Stop()
    {
        Close();
        StateChanged?.Invoke();
    }

    public void Seek(double seconds)
    {
        if (_reader is null) return;
        // The position is clamped to the track length: for a 200-second file, Seek(-5) goes to 0
        // and Seek(250) goes to 200.
        _reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _reader.TotalTime.TotalSeconds));
    }

    public float MonitorVolume
    {
        get => _monitorVolume;
        set
        {
            lock (_monitorLock)
            {
                _monitorVolume = value;
                // The gain node exists only while a monitor output is open; otherwise the value
                // waits in _monitorVolume until the next build.
                if (_monitorGain is not null) _monitorGain.Volume = value;
            }
        }
    }

    /// <summary>
    /// Called on the receiver's pump thread. The output is rebuilt when the format changes; after a
    /// failed open it is retried only on the next format change or after StopMonitor.
    /// </summary>
    public void MonitorPcm(AudioFormat format, byte[] data)
    {
        lock (_monitorLock)
        {
            // The first packet (previous format null) and any format change rebuild the chain.
            // After a failed open the new format is still stored, so later packets in that format
            // reach AddSamples on a null buffer and are dropped.
            if (format != _monitorFormat)
            {
                StopMonitorLocked();
                _monitorFormat = format;
                try
                {
                    // The buffer holds two seconds; with overflow discarding on, data that arrives
                    // faster than it plays is dropped instead of throwing.
                    _monitorBuffer = new BufferedWaveProvider(
                        new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels),
                        TimeSpan.FromSeconds(2))
                    {
                        DiscardOnBufferOverflow = true,
                    };
                    _monitorGain = new VolumeSampleProvider(_monitorBuffer.ToSampleProvider()) { Volume = _monitorVolume };
                    _monitorOutput = new WaveOut();
                    _monitorOutput.Init(_monitorGain);
                    _monitorOutput.Play();
                }
                catch (Exception ex)
                {
                    Log.Error($"监听输出打开失败（{format}）: {ex.Message}");
                    StopMonitorLocked();
                    return;
                }
            }
            _monitorBuffer?.AddSamples(data, 0, data.Length);
        }
    }

    public void StopMonitor()
    {
        lock (_monitorLock)
        {
            StopMonitorLocked();
            // Clearing the format makes the next MonitorPcm rebuild the output even when the
            // format is unchanged.
            _monitorFormat = null;
        }
    }

    public void Dispose()
    {
        Close();
        StopMonitor();
    }

    private void StopMonitorLocked()
    {
        _monitorOutput?.Dispose();
        _monitorOutput = null;
        // Nulling the buffer and the gain makes MonitorPcm and MonitorVolume see that no monitor
        // is open.
        _monitorBuffer = null;
        _monitorGain = null;
    }

    /// <summary>The handler is detached first, so stopping here never looks like a natural end.</summary>
    private void Close()
    {
        if (_output is not null)
        {
            _output.PlaybackStopped -= OnPlaybackStopped;
            _output.Dispose();
            _output = null;
        }
        _reader?.Dispose();
        _reader = null;
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // A stop already queued for a player that has since been replaced is ignored.
        if (!ReferenceEquals(sender, _output)) return;
        // An exception in the stop arguments is reported through Failed; otherwise the track has
        // run out and PlaybackEnded fires. Either way the reader and output stay open until the
        // next Play or Stop.
        if (e.Exception is { } ex)
        {
            Log.Error("播放中断: " + ex.Message);
            Failed?.Invoke(ex.Message);
        }
        else
        {
            PlaybackEnded?.Invoke();
        }
        StateChanged?.Invoke();
    }
}
