/*
 * Binds the AirPlay screen. It starts the receiver once the account is signed in and turns
 * receiver packets into connection, now-playing and progress state. It also drives the monitor
 * output, the recording switch and the desktop lyrics. OnPacket runs on the pump thread: it hands
 * audio and connection events straight to the recorder and the player, and posts everything the
 * view reads to the dispatcher; recorder events are posted the same way. While a sender is
 * connected, a 250 ms timer polls the recorder for progress. Phase mirrors the receiver and gates
 * the Start and Stop commands.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Services;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.ViewModels;

/// <summary>
/// AirPlay 页：接收器启停（仅登录后）、投送端与正在播放、监听输出、录音开关和桌面歌词。
/// Packets arrive on the receiver's pump thread: audio goes to the recorder and the monitor right
/// there, everything bound is posted to the dispatcher.
/// </summary>
public sealed class AirPlayViewModel : ObservableObject, IAsyncDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly ReceiverService _receiver;
    private readonly RecordingController _recording;
    private readonly PlaybackService _playback;
    private readonly DesktopLyricsService _desktopLyrics;
    private readonly SettingsService _settings;
    private readonly UiLogService _log;
    private readonly DispatcherTimer _timer;

    private ReceiverPhase _phase;
    private bool _isAdvertising = true;
    private bool _isConnected;
    private string _senderName = "";
    private string _title = "";
    private string _artist = "";
    private string _album = "";
    private ImageSource? _cover;
    private double _position;
    private double _duration;
    private string _errorText = "";
    private bool _isRecording;
    private Core.Lyrics.Lyrics? _lyrics;
    // Read on the pump thread.
    private volatile bool _monitorEnabled;
    /// <summary>
    /// The sender's volume as a linear factor, 1 until a VolumePacket arrives; ApplyMonitorVolume
    /// multiplies it into the monitor volume.
    /// </summary>
    private float _senderGain = 1f;

    /// <summary>Raised on the UI thread after each saved recording.</summary>
    public event Action? LibraryChanged;

    public AirPlayViewModel(Dispatcher dispatcher, ReceiverService receiver, RecordingController recording,
        PlaybackService playback, DesktopLyricsService desktopLyrics, SettingsService settings, UiLogService log,
        AccountViewModel account)
    {
        _dispatcher = dispatcher;
        _receiver = receiver;
        _recording = recording;
        _playback = playback;
        _desktopLyrics = desktopLyrics;
        _settings = settings;
        _log = log;
        Account = account;
        // Seeded from settings, so the pump thread sees the saved choice before the switch is ever
        // touched.
        _monitorEnabled = settings.Current.MonitorPlayback;
        // Pushes the saved monitor volume to the player at once, with the sender gain still at 1.
        ApplyMonitorVolume();

        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _timer.Tick += (_, _) => UpdateProgress();

        // The command discards the task. CanExecute is re-read only after RaiseCanExecuteChanged,
        // which the Phase setter and the account handler call.
        StartCommand = new RelayCommand(() => _ = StartAsync(),
            () => Account.IsAuthenticated && _phase == ReceiverPhase.Idle);
        StopCommand = new RelayCommand(() => _ = StopAsync(), () => _phase == ReceiverPhase.Running);
        // Enabled only while a sender is attached; the IsConnected setter refreshes this command.
        DisconnectCommand = new RelayCommand(_receiver.Disconnect, () => _isConnected);

        _receiver.PacketReceived += OnPacket;
        _recording.Saved += OnSaved;
        _recording.NowPlayingChanged += OnNowPlayingChanged;
        _recording.LyricsUpdated += OnLyricsUpdated;
        _recording.Failed += OnRecordingFailed;
        Account.PropertyChanged += OnAccountPropertyChanged;
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

        // An account that is already signed in starts the receiver at once; otherwise the account
        // handler starts it on sign-in.
        if (Account.IsAuthenticated)
            _ = StartAsync();
    }

    public AccountViewModel Account { get; }
    /// <summary>Recent log lines, newest last.</summary>
    public ObservableCollection<string> LogLines => _log.Lines;

    public RelayCommand StartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand DisconnectCommand { get; }

    public ReceiverPhase Phase
    {
        get => _phase;
        private set
        {
            // Only a real change gets past this point, so the dependent properties and both
            // commands are refreshed once per transition.
            if (!SetField(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(StatusText));
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsRunning => _phase == ReceiverPhase.Running;

    /// <summary>The name senders see: the setting, else the machine name.</summary>
    public string ReceiverName => string.IsNullOrWhiteSpace(_settings.Current.ReceiverName)
        ? Environment.MachineName
        : _settings.Current.ReceiverName.Trim();

    /// <summary>
    /// Running is split by connection: with a sender attached it shows the sender's name, otherwise
    /// the receiver name to look for. Every other phase, including Idle, shows either stopped or
    /// sign-in required.
    /// </summary>
    public string StatusText => _phase switch
    {
        ReceiverPhase.Starting => Loc.T("airplay.status.starting"),
        ReceiverPhase.Stopping => Loc.T("airplay.status.stopping"),
        ReceiverPhase.Running when _isConnected => Loc.T("airplay.status.connected", _senderName),
        ReceiverPhase.Running => Loc.T("airplay.status.waiting", ReceiverName),
        _ => Account.IsAuthenticated ? Loc.T("airplay.status.stopped") : Loc.T("airplay.status.sign_in_required"),
    };

    /// <summary>Whether the receiver is listed on senders' AirPlay menus while it runs.</summary>
    public bool IsAdvertising
    {
        get => _isAdvertising;
        set
        {
            // The value is stored at any time but reaches the receiver only while it runs;
            // StartAsync applies a stored false after the next start.
            if (SetField(ref _isAdvertising, value) && IsRunning)
                _receiver.SetAdvertising(value);
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (!SetField(ref _isConnected, value)) return;
            OnPropertyChanged(nameof(StatusText));
            DisconnectCommand.RaiseCanExecuteChanged();
        }
    }

    public string SenderName
    {
        get => _senderName;
        private set => SetField(ref _senderName, value);
    }

    public string Title => _title.Length > 0 ? _title : Loc.T("common.not_playing");
    public string Artist => _artist;
    public string Album => _album;
    public bool HasAlbum => _album.Length > 0;

    public ImageSource? Cover
    {
        get => _cover;
        private set
        {
            if (SetField(ref _cover, value))
                OnPropertyChanged(nameof(HasCover));
        }
    }

    public bool HasCover => _cover is not null;

    public double Position => _position;
    public double Duration => _duration;
    /// <summary>
    /// A zero duration gives 0 instead of dividing. For example, 30 s of 240 s gives 0.125, and a
    /// position past the end clamps to 1.
    /// </summary>
    public double ProgressFraction => _duration <= 0 ? 0 : Math.Clamp(_position / _duration, 0, 1);
    public string TimeText => PlaybackViewModel.FormatTime(_position) + " / " + PlaybackViewModel.FormatTime(_duration);

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetField(ref _errorText, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => _errorText.Length > 0;

    public bool IsMonitorEnabled
    {
        get => _settings.Current.MonitorPlayback;
        set
        {
            if (_settings.Current.MonitorPlayback == value) return;
            _settings.Current.MonitorPlayback = value;
            _settings.Save();
            // Mirrored into the volatile field that the pump thread reads; turning the switch off
            // closes the monitor at once instead of waiting for the next packet.
            _monitorEnabled = value;
            if (!value) _playback.StopMonitor();
            OnPropertyChanged();
        }
    }

    /// <summary>0..1, stored apart from the player's volume.</summary>
    public double MonitorVolume
    {
        get => _settings.Current.MonitorVolume;
        set
        {
            // Values outside 0..1 are clamped before the equality check, so setting 1.5 twice
            // saves only once.
            var clamped = Math.Clamp(value, 0, 1);
            if (_settings.Current.MonitorVolume == clamped) return;
            _settings.Current.MonitorVolume = clamped;
            _settings.Save();
            ApplyMonitorVolume();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The recording switch. Turning it on is refused while the account may not record; the reason
    /// is shown in BlockReasonText.
    /// </summary>
    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            if (value && !Account.IsRecordingAllowed)
            {
                // Raised anyway so a toggle bound to this flips back.
                OnPropertyChanged();
                return;
            }
            SetRecording(value);
        }
    }

    public bool CanRecord => Account.IsRecordingAllowed;
    public string BlockReasonText => Account.BlockReasonText ?? "";
    public bool HasBlockReason => !Account.IsRecordingAllowed;

    public async Task StopForLogoutAsync()
    {
        // Recording is turned off before the receiver stops, so the switch reads off afterwards.
        SetRecording(false);
        await StopAsync();
    }

    /// <summary>Stops the receiver, then waits for the last recording to be encoded.</summary>
    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first so that late events post no work to a view model being torn
        // down. PacketReceived stays attached until the receiver has been disposed.
        Account.PropertyChanged -= OnAccountPropertyChanged;
        LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        _recording.Saved -= OnSaved;
        _recording.NowPlayingChanged -= OnNowPlayingChanged;
        _recording.LyricsUpdated -= OnLyricsUpdated;
        _recording.Failed -= OnRecordingFailed;
        await StopAsync();
        // StopAsync skips a receiver that is still starting; this waits for the start and stops it.
        await _receiver.DisposeAsync();
        _receiver.PacketReceived -= OnPacket;
        // Disposed after the receiver, so no more packets reach the recorder while it finishes its
        // last file.
        await _recording.DisposeAsync();
        _playback.StopMonitor();
    }

    private async Task StartAsync()
    {
        // Guards against a second start and against starting while signed out, since the
        // constructor, the command and the account handler all call this.
        if (!Account.IsAuthenticated || _phase != ReceiverPhase.Idle) return;
        Phase = ReceiverPhase.Starting;
        ErrorText = "";
        // Settings are read on the UI thread before the blocking Start call moves to the thread
        // pool.
        var name = ReceiverName;
        var raop = _settings.Current.RaopPort;
        var airplay = _settings.Current.AirplayPort;
        var (started, error) = await Task.Run(() =>
        {
            var ok = _receiver.Start(name, raop, airplay, autoApprove: true, out var message);
            return (ok, message);
        });
        // Phase is read back from the receiver instead of being assumed to be Running, so a failed
        // start settles on whatever state the receiver reports.
        Phase = _receiver.Phase;
        if (!started)
        {
            ErrorText = error ?? "";
            return;
        }
        if (!_isAdvertising) _receiver.SetAdvertising(false);
        // Signed out while the engine was starting.
        if (!Account.IsAuthenticated) await StopAsync();
    }

    private async Task StopAsync()
    {
        // Skipped in every phase except Running, so a second call during Stopping returns at once.
        if (_phase != ReceiverPhase.Running) return;
        Phase = ReceiverPhase.Stopping;
        // Waits up to five seconds. On failure the receiver's last error is shown, and the cleanup
        // below runs anyway.
        var stopped = await _receiver.StopAsync(TimeSpan.FromSeconds(5));
        if (!stopped) ErrorText = _receiver.LastError ?? "";
        // The engine may stop without reporting the sender's disconnect.
        if (_isConnected || _recording.IsActive)
        {
            _recording.Stop();
            _playback.StopMonitor();
            OnDisconnected();
        }
        Phase = _receiver.Phase;
    }

    private void SetRecording(bool value)
    {
        // The recorder is told only when the value really changes, so it hears once per switch.
        if (!SetField(ref _isRecording, value, nameof(IsRecording))) return;
        _recording.IsRecording = value;
    }

    // ---- pump thread ------------------------------------------------------

    private void OnPacket(ReceiverPacket packet)
    {
        // Every packet reaches the recorder first, on this thread, before the view model reacts to
        // it.
        _recording.Handle(packet);
        switch (packet)
        {
            case PcmPacket pcm:
                // Stopping here as well catches a packet that raced the switch being turned off.
                if (_monitorEnabled) _playback.MonitorPcm(pcm.Format, pcm.Data);
                else _playback.StopMonitor();
                break;
            // _recording.Start runs here, ahead of any later packet, while the UI part waits its
            // turn on the dispatcher.
            case ConnectionPacket { Connected: true } connected:
                _recording.Start();
                _dispatcher.BeginInvoke(() => OnConnected(connected.Name));
                break;
            // Any other connection packet is a disconnect. OnDisconnected then clears the view
            // state on the UI thread, and does nothing if the view is already disconnected.
            case ConnectionPacket:
                _recording.Stop();
                _playback.StopMonitor();
                _dispatcher.BeginInvoke(OnDisconnected);
                break;
            case CoverArtPacket cover:
                // The image is converted on the pump thread; a null result leaves the current
                // cover in place.
                var image = PlaybackViewModel.ToImage(cover.Image);
                if (image is not null) _dispatcher.BeginInvoke(() => Cover = image);
                break;
            case VolumePacket volume:
                // AirPlay sends -144 dB for mute and -30..0 dB otherwise.
                _senderGain = volume.Db <= -144 ? 0f : MathF.Pow(10, volume.Db / 20);
                // Example: -6 dB gives 10^(-0.3), about 0.5, so the monitor plays at roughly half
                // the saved volume.
                ApplyMonitorVolume();
                break;
            case LogPacket log:
                Log.Info($"[AirPlay {log.Level}] {log.Message}");
                break;
        }
    }

    private void OnNowPlayingChanged(TrackInfo? track) => _dispatcher.BeginInvoke(() =>
    {
        // A null track clears all three fields, and Title then falls back to the not-playing text.
        _title = track?.Title ?? "";
        _artist = track?.Artist ?? "";
        _album = track?.Album ?? "";
        NotifyNowPlaying();
        UpdateProgress();
    });

    private void OnLyricsUpdated(Core.Lyrics.Lyrics? lyrics) => _dispatcher.BeginInvoke(() =>
    {
        _lyrics = lyrics;
        UpdateProgress();
    });

    private void OnRecordingFailed(string message) => _dispatcher.BeginInvoke(() => ErrorText = message);

    // ---- encoding worker --------------------------------------------------

    private void OnSaved(string path) => _dispatcher.BeginInvoke(() => LibraryChanged?.Invoke());

    // ---- UI thread --------------------------------------------------------

    private void OnConnected(string name)
    {
        SenderName = name;
        IsConnected = true;
        ErrorText = "";
        // The sender takes over the speakers, so local playback pauses while it is heard.
        if (_monitorEnabled && _playback.IsPlaying) _playback.TogglePlayPause();
        // Desktop lyrics switch to this source, and the timer starts feeding them position
        // updates.
        _desktopLyrics.AirplaySourceActive = true;
        _timer.Start();
    }

    private void OnDisconnected()
    {
        // Both the packet path and StopAsync can post this; a second call finds nothing connected
        // and returns.
        if (!_isConnected) return;
        _timer.Stop();
        IsConnected = false;
        SenderName = "";
        // Everything shown for the sender is reset, and the desktop lyrics are released and
        // cleared.
        _title = _artist = _album = "";
        _lyrics = null;
        Cover = null;
        _position = _duration = 0;
        NotifyNowPlaying();
        NotifyProgress();
        _desktopLyrics.AirplaySourceActive = false;
        _desktopLyrics.Clear();
    }

    private void UpdateProgress()
    {
        // Timer ticks or recorder events that land after a disconnect do nothing.
        if (!_isConnected) return;
        _position = _recording.Elapsed;
        _duration = _recording.Duration;
        NotifyProgress();
        // isPlaying is always true here, because progress is pushed only while a sender is
        // connected.
        _desktopLyrics.Update(_title, _artist, _lyrics, _position, _duration, isPlaying: true);
    }

    private void NotifyNowPlaying()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Artist));
        OnPropertyChanged(nameof(Album));
        OnPropertyChanged(nameof(HasAlbum));
    }

    private void NotifyProgress()
    {
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(ProgressFraction));
        OnPropertyChanged(nameof(TimeText));
    }

    private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccountViewModel.IsAuthenticated):
                OnPropertyChanged(nameof(StatusText));
                StartCommand.RaiseCanExecuteChanged();
                // Signing out is handled by the shell through StopForLogoutAsync.
                if (Account.IsAuthenticated) _ = StartAsync();
                break;
            case nameof(AccountViewModel.IsRecordingAllowed):
                // Losing permission turns an active recording off at once; getting it back leaves
                // the switch off.
                if (!Account.IsRecordingAllowed) SetRecording(false);
                OnPropertyChanged(nameof(CanRecord));
                OnPropertyChanged(nameof(BlockReasonText));
                OnPropertyChanged(nameof(HasBlockReason));
                break;
        }
    }

    /// <summary>
    /// Localized texts such as Title and StatusText depend on the language, so every binding is
    /// refreshed.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => NotifyAllProperties();

    /// <summary>
    /// The saved volume times the sender gain: 0.8 with the sender at -6 dB gives about 0.4, and
    /// mute gives 0.
    /// </summary>
    private void ApplyMonitorVolume() => _playback.MonitorVolume = (float)_settings.Current.MonitorVolume * _senderGain;
}
