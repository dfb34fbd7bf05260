using System.Threading.Channels;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Services;

/// <summary>
/// 投送端连接期间驱动 RecordingSession：喂入音频、元数据、封面与进度；关闭的录音段交给后台
/// 线程编码（录音开关打开时）或删除（关闭时），绝不在音频线程上编码。
/// </summary>
public sealed class RecordingController : IAsyncDisposable
{
    private const double BoundaryDelaySeconds = 2.0;

    private readonly SettingsService _settings;
    private readonly RecordingSession _session;
    private readonly Channel<(ClosedSegment Segment, bool Encode)> _segments =
        Channel.CreateUnbounded<(ClosedSegment, bool)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _worker;
    private volatile bool _isRecording;
    // RTP timestamps of the current track (from progress) and of the newest audio chunk.
    private uint _rtpStart;
    private uint _rtpEnd;
    private uint _rtpNow;
    private bool _hasProgress;

    /// <summary>Raised on the encoding worker with the path of each saved recording.</summary>
    public event Action<string>? Saved;
    /// <summary>The following are raised on the receiver's pump thread.</summary>
    public event Action<TrackInfo?>? NowPlayingChanged;
    public event Action<Core.Lyrics.Lyrics?>? LyricsUpdated;
    public event Action<string>? Failed;

    public RecordingController(SettingsService settings)
    {
        _settings = settings;
        // One session for the app's lifetime, started per sender: the writer keeps numbering its
        // segment files, so a new connection never overwrites one still waiting to be encoded.
        _session = new RecordingSession(Path.Combine(settings.ConfigDir, "recording-temp"),
            BoundaryDelaySeconds, new AudioFormat(44100, 2, 16))
        {
            ElapsedProvider = () => Elapsed,
        };
        _session.SegmentClosed += segment => _segments.Writer.TryWrite((segment, _isRecording));
        _session.LyricsUpdated += lyrics => LyricsUpdated?.Invoke(lyrics);
        _session.Failed += message => Failed?.Invoke(message);
        _worker = Task.Run(EncodeLoopAsync);
    }

    /// <summary>The recording switch. Segments closed while it is off are deleted.</summary>
    public bool IsRecording
    {
        get => _isRecording;
        set => _isRecording = value;
    }

    public bool IsActive => _session.IsRunning;

    /// <summary>Seconds into the current track, from the newest audio timestamp; 0 before progress.</summary>
    public double Elapsed => _hasProgress ? Math.Clamp(unchecked(_rtpNow - _rtpStart) / SampleRate, 0, Duration) : 0;
    public double Duration => _hasProgress ? unchecked(_rtpEnd - _rtpStart) / SampleRate : 0;

    private double SampleRate => _session.Format?.SampleRate ?? 44100;

    /// <summary>Sender connected.</summary>
    public void Start()
    {
        _hasProgress = false;
        _session.Start();
    }

    /// <summary>Sender gone: the open segment closes and is queued like any other.</summary>
    public void Stop()
    {
        _session.Stop();
        _hasProgress = false;
    }

    public void Handle(ReceiverPacket packet)
    {
        switch (packet)
        {
            case PcmPacket pcm:
                _rtpNow = pcm.Pts;
                _session.AppendPcm(pcm.Format, pcm.Data);
                break;
            case MetadataPacket meta:
                _session.HandleMetadata(meta.Dmap);
                NowPlayingChanged?.Invoke(_session.CurrentTrack);
                break;
            case CoverArtPacket cover:
                _session.HandleCoverArt(cover.Image);
                break;
            case ProgressPacket progress:
                _rtpStart = progress.Start;
                _rtpEnd = progress.End;
                _rtpNow = progress.Current;
                _hasProgress = true;
                _session.HandleProgress(Elapsed, Duration);
                break;
        }
    }

    /// <summary>Stops the session and waits until every queued segment is encoded or deleted.</summary>
    public async ValueTask DisposeAsync()
    {
        _session.Stop();
        _segments.Writer.TryComplete();
        await _worker.ConfigureAwait(false);
    }

    private async Task EncodeLoopAsync()
    {
        await foreach (var (segment, encode) in _segments.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                if (!encode)
                {
                    File.Delete(segment.PcmPath);
                    continue;
                }
                // Built per segment: the output folder may change in settings, and the index is
                // read fresh so edits made by the library view in between are kept.
                var output = _settings.ResolveOutputDir();
                var encoder = new SegmentEncoder(new RecordingLibrary(output), () => _session.Format,
                    new MusicLibrary(output));
                if (encoder.Encode(segment) is { } path)
                    Saved?.Invoke(path);
            }
            catch (Exception ex)
            {
                Log.Error($"处理录音段失败 {Path.GetFileName(segment.PcmPath)}: {ex.Message}");
            }
        }
    }
}
