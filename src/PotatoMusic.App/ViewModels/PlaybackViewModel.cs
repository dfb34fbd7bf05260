/*
 * Drives music playback for the UI. It holds a queue of songs and a current index, turns user and
 * desktop-lyrics commands into calls on the playback service, and mirrors playback state into
 * bindable properties. PlaySong or PlayTemporary replace the queue and call Load, which resets the
 * shown state, resolves the file (through the NAS service for remote songs), starts playback and
 * the 250 ms timer, and reads artwork and lyrics off the UI thread. Tick then polls the service
 * for position, duration and playing state, moves the lyric highlight and feeds the desktop lyrics
 * window. When a track ends, the service's event is queued to the dispatcher and Advance picks the
 * next index from the repeat and shuffle modes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Services;
using PotatoMusic.App.Services.Nas;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Lyrics;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.ViewModels
{
	public sealed class PlaybackViewModel : ObservableObject, IDisposable
	{
		private readonly Dispatcher _dispatcher;
		private readonly PlaybackService _playback;
		private readonly DesktopLyricsService _desktopLyrics;
		private readonly SettingsService _settings;
		private readonly NasService _nas;
		private readonly DispatcherTimer _timer;

		/// <summary>
		/// The current tracklist. PlaySong and PlayTemporary replace it wholesale, and it is only
		/// extended or shortened in place while _isTemporaryQueue is true.
		/// </summary>
		private List<Song> _queue = new List<Song>();
		/// <summary>
		/// Position of the current song in _queue, or -1 before anything plays. It can also return
		/// to -1 when RemoveFromQueue drops the current song at index 0, so that Next then starts
		/// at 0.
		/// </summary>
		private int _index = -1;
		private Song _currentSong;
		private PlaybackRepeatMode _repeatMode = PlaybackRepeatMode.All;
		private bool _shuffle;
		private bool _isTemporaryQueue;
		private bool _isPlaying;
		private double _position;
		private double _duration;
		/// <summary>
		/// Set by Tick while it copies the engine position. A value written back into
		/// ProgressFraction during that update is then ignored instead of being turned into a seek.
		/// </summary>
		private bool _updatingProgress;
		private double _volume;
		private Lyrics _lyrics;
		private ImageSource _artwork;
		/// <summary>
		/// -1 means no lyric line is highlighted.
		/// </summary>
		private int _activeLyricIndex = -1;
		private bool _disposed;

		public ObservableCollection<LyricLineItem> LyricLines { get; } = new ObservableCollection<LyricLineItem>();
		/// <summary>
		/// Passes the newly active lyric index, or -1 when no line is active.
		/// </summary>
		public event Action<int> ActiveLyricChanged;
		public event Action QueueChanged;

		public PlaybackViewModel(Dispatcher dispatcher, PlaybackService playback, DesktopLyricsService desktopLyrics, SettingsService settings, NasService nas)
		{
			_dispatcher = dispatcher;
			_playback = playback;
			_desktopLyrics = desktopLyrics;
			_settings = settings;
			_nas = nas;
			// The stored volume is clamped to 0..1 before it reaches the engine.
			_volume = Math.Clamp(settings.Current.PlaybackVolume, 0.0, 1.0);
			_playback.Volume = (float)_volume;
			Localization.LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

			PlayPauseCommand = new RelayCommand(TogglePlayPause);
			NextCommand = new RelayCommand(Next);
			PreviousCommand = new RelayCommand(Previous);
			CycleRepeatModeCommand = new RelayCommand(CycleRepeatMode);
			ToggleShuffleCommand = new RelayCommand(ToggleShuffle);
			ToggleDesktopLyricsCommand = new RelayCommand(() => _desktopLyrics.Toggle());
			DisableDesktopLyricsClickThroughCommand = new RelayCommand(() => _desktopLyrics.SetClickThrough(false));

			_playback.PlaybackEnded += OnPlaybackEnded;
			_playback.Failed += OnPlaybackFailed;
			_playback.StateChanged += OnPlaybackStateChanged;
			_desktopLyrics.PreviousRequested += Previous;
			_desktopLyrics.PlayPauseRequested += TogglePlayPause;
			_desktopLyrics.NextRequested += Next;
			_desktopLyrics.PropertyChanged += OnDesktopLyricsPropertyChanged;

			// The timer is created stopped. Load and StartCurrent start it, and only Dispose stops
			// it.
			_timer = new DispatcherTimer(
				TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Tick(), dispatcher);
		}

		public RelayCommand PlayPauseCommand { get; }
		public RelayCommand NextCommand { get; }
		public RelayCommand PreviousCommand { get; }
		public RelayCommand CycleRepeatModeCommand { get; }
		public RelayCommand ToggleShuffleCommand { get; }
		public RelayCommand ToggleDesktopLyricsCommand { get; }
		public RelayCommand DisableDesktopLyricsClickThroughCommand { get; }

		public bool DesktopLyricsClickThrough => _desktopLyrics.ClickThrough;
		public string DesktopLyricsToggleLabel => IsDesktopLyricsVisible
			? Localization.Loc.T("lyrics.hide_window")
			: Localization.Loc.T("lyrics.show_window");

		public Song CurrentSong => _currentSong;

		public bool IsTemporaryQueue
		{
			get => _isTemporaryQueue;
			private set
			{
				if (SetField(ref _isTemporaryQueue, value))
				{
					QueueChanged?.Invoke();
				}
			}
		}

		public PlaybackRepeatMode RepeatMode
		{
			get => _repeatMode;
			private set
			{
				if (SetField(ref _repeatMode, value))
				{
					OnPropertyChanged(nameof(RepeatGlyph));
					OnPropertyChanged(nameof(IsRepeatActive));
					OnPropertyChanged(nameof(RepeatTooltip));
				}
			}
		}

		public bool Shuffle
		{
			get => _shuffle;
			private set
			{
				if (SetField(ref _shuffle, value))
				{
					OnPropertyChanged(nameof(ShuffleTooltip));
				}
			}
		}

		public string RepeatGlyph => _repeatMode == PlaybackRepeatMode.One
			? "\uE8ED"
			: "\uE8EE";
		public bool IsRepeatActive => _repeatMode != PlaybackRepeatMode.Off;
		public string RepeatTooltip => _repeatMode switch
		{
			PlaybackRepeatMode.Off => Localization.Loc.T("player.repeat.off"),
			PlaybackRepeatMode.One => Localization.Loc.T("player.repeat.one"),
			_ => Localization.Loc.T("player.repeat.all"),
		};
		public string ShuffleTooltip => _shuffle
			? Localization.Loc.T("player.shuffle_on")
			: Localization.Loc.T("player.shuffle_off");

		/// <summary>
		/// Matches by Id rather than by reference, so a different Song object for the same track
		/// counts as queued.
		/// </summary>
		public bool IsInQueue(Song song) => _queue.Any(s => s.Id == song.Id);

		public bool HasTrack => _currentSong != null;
		public bool IsPlaying
		{
			get => _isPlaying;
			private set
			{
				if (SetField(ref _isPlaying, value))
				{
					OnPropertyChanged(nameof(PlayGlyph));
					OnPropertyChanged(nameof(PlayPauseTooltip));
				}
			}
		}

		public string PlayGlyph => _isPlaying ? "\uE769" : "\uE768";
		public string PlayPauseTooltip => _isPlaying
			? Localization.Loc.T("common.pause")
			: Localization.Loc.T("common.play");
		public string CurrentTitle => _currentSong?.DisplayTitle ?? Localization.Loc.T("common.not_playing");
		public string CurrentArtist => _currentSong?.Artist ?? "";
		public string CurrentAlbum => _currentSong?.Album ?? "";
		public bool HasAlbum => !string.IsNullOrEmpty(_currentSong?.Album);
		public ImageSource Artwork
		{
			get => _artwork;
			private set => SetField(ref _artwork, value);
		}

		public bool HasLyrics => LyricLines.Count > 0;

		public double Position
		{
			get => _position;
			private set
			{
				if (SetField(ref _position, value))
				{
					OnPropertyChanged(nameof(ProgressFraction));
					OnPropertyChanged(nameof(TimeText));
					OnPropertyChanged(nameof(ElapsedText));
				}
			}
		}

		public double Duration
		{
			get => _duration;
			private set
			{
				if (SetField(ref _duration, value))
				{
					OnPropertyChanged(nameof(ProgressFraction));
					OnPropertyChanged(nameof(TimeText));
					OnPropertyChanged(nameof(DurationText));
				}
			}
		}

		/// <summary>
		/// The getter gives position over duration clamped to 0..1, e.g. 30 s of 120 s gives 0.25.
		/// The setter seeks, e.g. 0.5 on a 200 s track seeks to 100 s. The setter is ignored while
		/// the duration is unknown or while Tick is copying the position.
		/// </summary>
		public double ProgressFraction
		{
			get => _duration <= 0 ? 0 : Math.Clamp(_position / _duration, 0, 1);
			set
			{
				if (_updatingProgress || _duration <= 0)
				{
					return;
				}

				var target = Math.Clamp(value, 0, 1) * _duration;
				_playback.Seek(target);
				Position = target;
			}
		}

		public string TimeText => FormatTime(_position) + " / " + FormatTime(_duration);
		public string ElapsedText => FormatTime(_position);
		public string DurationText => FormatTime(_duration);

		/// <summary>
		/// Values are clamped, e.g. 1.4 becomes 1. Only an actual change reaches the engine, and
		/// each change is written to settings at once.
		/// </summary>
		public double Volume
		{
			get => _volume;
			set
			{
				var clamped = Math.Clamp(value, 0, 1);
				if (!SetField(ref _volume, clamped))
				{
					return;
				}

				_playback.Volume = (float)clamped;
				_settings.Current.PlaybackVolume = clamped;
				_settings.Save();
			}
		}

		public string ToggleLyricsTooltip => _desktopLyrics.IsVisible
			? Localization.Loc.T("lyrics.hide_window")
			: Localization.Loc.T("lyrics.show_window");

		public bool IsDesktopLyricsVisible => _desktopLyrics.IsVisible;

		/// <summary>
		/// Plays <paramref name="song"/> as part of a persistent tracklist.
		/// The tracklist becomes the current queue until replaced.
		/// </summary>
		public void PlaySong(Song song, IReadOnlyList<Song> list = null)
		{
			// A null or empty list gives a one-song queue. ToList copies the list, so later
			// changes to the caller's list do not touch the queue.
			var source = list != null && list.Count > 0 ? list.ToList() : new List<Song> { song };
			var index = source.FindIndex(s => s.Id == song.Id);
			// A song not found by Id is put at the front and becomes current.
			if (index < 0)
			{
				source.Insert(0, song);
				index = 0;
			}

			_queue = source;
			_index = index;
			IsTemporaryQueue = false;
			// The IsTemporaryQueue setter only raises QueueChanged when the flag flips, so it is
			// raised here as well because the queue was replaced; listeners may get it twice.
			QueueChanged?.Invoke();
			Load(song, autoplay: true);
		}

		/// <summary>
		/// Plays <paramref name="song"/> within <paramref name="list"/> as a
		/// temporary queue that can be extended and shortened.
		/// </summary>
		public void PlayTemporary(Song song, IReadOnlyList<Song> list)
		{
			// Unlike PlaySong, an empty list leaves the queue and playback untouched.
			if (list.Count == 0)
			{
				return;
			}

			var source = list.ToList();
			var index = source.FindIndex(s => s.Id == song.Id);
			if (index < 0)
			{
				source.Insert(0, song);
				index = 0;
			}

			_queue = source;
			_index = index;
			IsTemporaryQueue = true;
			QueueChanged?.Invoke();
			Load(song, autoplay: true);
		}

		public void AddToQueue(Song song)
		{
			// Only a temporary queue can grow. Songs already in it by Id are ignored, and new ones
			// are appended without moving the current index.
			if (!_isTemporaryQueue || IsInQueue(song))
			{
				return;
			}

			_queue.Add(song);
			QueueChanged?.Invoke();
		}

		public void RemoveFromQueue(Song song)
		{
			if (!_isTemporaryQueue)
			{
				return;
			}

			var index = _queue.FindIndex(s => s.Id == song.Id);
			if (index < 0)
			{
				return;
			}

			_queue.RemoveAt(index);
			// Removing an earlier entry shifts the current index down. Removing the current song
			// points the index at the song before it, so Next continues with the one that
			// followed. Example: A,B,C with B current, remove B, queue A,C, index 0, Next plays C.
			// The removed song keeps playing.
			if (index < _index)
			{
				_index--;
			}
			else if (index == _index)
			{
				_index = index - 1;
			}

			// Emptying the queue ends temporary mode.
			if (_queue.Count == 0)
			{
				IsTemporaryQueue = false;
			}

			QueueChanged?.Invoke();
		}

		private void CycleRepeatMode()
		{
			// Cycles Off → All → One → Off.
			RepeatMode = _repeatMode switch
			{
				PlaybackRepeatMode.Off => PlaybackRepeatMode.All,
				PlaybackRepeatMode.All => PlaybackRepeatMode.One,
				_ => PlaybackRepeatMode.Off,
			};
		}

		private void ToggleShuffle() => Shuffle = !_shuffle;

		/// <summary>
		/// Re-raises all properties so localized text such as tooltips and labels refreshes.
		/// </summary>
		private void OnLanguageChanged(object sender, EventArgs e) => NotifyAllProperties();

		/// <summary>
		/// Any property change on the desktop lyrics service re-raises the four values derived from
		/// it.
		/// </summary>
		private void OnDesktopLyricsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged(nameof(IsDesktopLyricsVisible));
			OnPropertyChanged(nameof(ToggleLyricsTooltip));
			OnPropertyChanged(nameof(DesktopLyricsClickThrough));
			OnPropertyChanged(nameof(DesktopLyricsToggleLabel));
		}

		public void Dispose()
		{
			// A second Dispose does nothing.
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			Localization.LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
			_timer.Stop();
			_playback.PlaybackEnded -= OnPlaybackEnded;
			_playback.Failed -= OnPlaybackFailed;
			_playback.StateChanged -= OnPlaybackStateChanged;
			_desktopLyrics.PreviousRequested -= Previous;
			_desktopLyrics.PlayPauseRequested -= TogglePlayPause;
			_desktopLyrics.NextRequested -= Next;
			_desktopLyrics.PropertyChanged -= OnDesktopLyricsPropertyChanged;
			_playback.Stop();
		}

		private void TogglePlayPause()
		{
			// The engine has no track loaded but a song is selected, so that song is started
			// instead of toggled.
			if (!_playback.HasTrack)
			{
				if (_currentSong != null)
				{
					StartCurrent();
				}

				return;
			}

			// A finished track restarts rather than resuming at its end. Example: duration 200 and
			// stopped at 199.6 is within 0.5 s, so StartCurrent runs.
			if (!_playback.IsPlaying && _playback.Duration > 0 && _playback.Position >= _playback.Duration - 0.5)
			{
				StartCurrent();
				return;
			}

			_playback.TogglePlayPause();
			UpdateIsPlaying();
		}

		private void StartCurrent()
		{
			if (_currentSong == null)
			{
				return;
			}

			// A remote song whose cached path is empty or gone goes through Load, which resolves
			// it again through the NAS service.
			if (_currentSong.IsRemote && (string.IsNullOrEmpty(_currentSong.AbsolutePath) || !File.Exists(_currentSong.AbsolutePath)))
			{
				Load(_currentSong, autoplay: true);
				return;
			}

			if (_playback.Play(ResolvePath(_currentSong)))
			{
				_timer.Start();
				IsPlaying = true;
			}
		}

		private void Next() => Advance(auto: false);

		private void Advance(bool auto)
		{
			if (_queue.Count == 0)
			{
				return;
			}

			// Repeat One only replays on automatic advance; pressing Next still moves on.
			if (_repeatMode == PlaybackRepeatMode.One && auto)
			{
				if (_currentSong != null)
				{
					Load(_currentSong, autoplay: true);
				}

				return;
			}

			int? next = null;
			if (_shuffle)
			{
				// With shuffle on, playback stops only for an automatic end with repeat Off and a
				// single song. Every other case draws a random index, so shuffle with repeat Off
				// and several songs never stops by itself.
				if (!auto || _repeatMode != PlaybackRepeatMode.Off || _queue.Count != 1)
				{
					next = RandomIndex();
				}
			}
			else if (_index + 1 < _queue.Count)
			{
				next = _index + 1;
			}
			else if (_repeatMode == PlaybackRepeatMode.All || !auto)
			{
				next = 0;
			}

			if (next == null)
			{
				// At the end of the queue the progress is shown as full instead of reset.
				IsPlaying = false;
				Position = Duration;
				return;
			}

			_index = next.Value;
			Load(_queue[_index], autoplay: true);
		}

		private void Previous()
		{
			if (_queue.Count == 0)
			{
				return;
			}

			// More than 3 s into a song, Previous restarts it instead of moving back.
			if (_playback.Position > 3)
			{
				_playback.Seek(0);
				Position = 0;
				return;
			}

			if (_shuffle)
			{
				_index = RandomIndex();
			}
			else
			{
				// At the first song, Previous wraps to the last one with repeat All; otherwise it
				// replays index 0.
				_index = _index - 1 >= 0 ? _index - 1 : (_repeatMode == PlaybackRepeatMode.All ? _queue.Count - 1 : 0);
			}

			Load(_queue[_index], autoplay: true);
		}

		private int RandomIndex()
		{
			// With 0 or 1 songs the result is 0. Otherwise a draw equal to the current index steps
			// forward one, e.g. count 4, index 3, draw 3 gives 0.
			if (_queue.Count <= 1)
			{
				return 0;
			}

			var next = Random.Shared.Next(_queue.Count);
			if (next == _index)
			{
				next = (next + 1) % _queue.Count;
			}

			return next;
		}

		private void Load(Song song, bool autoplay)
		{
			// The old song stops and state is reset and announced first, so even if resolving below
			// fails the old song neither plays on nor keeps its time, art and lyrics on screen.
			_playback.Stop();
			// The backing fields are written directly, so the notifications below stand in for
			// their setters. Artwork goes through its own setter.
			_currentSong = song;
			_position = 0;
			_duration = 0;
			_lyrics = null;
			Artwork = null;
			_activeLyricIndex = -1;
			LyricLines.Clear();
			OnPropertyChanged(nameof(CurrentSong));
			OnPropertyChanged(nameof(HasTrack));
			OnPropertyChanged(nameof(CurrentTitle));
			OnPropertyChanged(nameof(CurrentArtist));
			OnPropertyChanged(nameof(CurrentAlbum));
			OnPropertyChanged(nameof(HasAlbum));
			OnPropertyChanged(nameof(HasLyrics));
			OnPropertyChanged(nameof(Position));
			OnPropertyChanged(nameof(Duration));
			OnPropertyChanged(nameof(ProgressFraction));
			OnPropertyChanged(nameof(TimeText));
			OnPropertyChanged(nameof(ElapsedText));
			OnPropertyChanged(nameof(DurationText));
			ActiveLyricChanged?.Invoke(-1);

			// For a remote song the NAS path is stored on the song, so StartCurrent can reuse it
			// while the file still exists. If resolving fails, the song stays selected but does
			// not play.
			if (song.IsRemote)
			{
				try
				{
					song.AbsolutePath = _nas.ResolveAudioPath(song);
				}
				catch (Exception ex)
				{
					Log.Error("连接 NAS 歌曲失败: " + ex.Message);
					return;
				}
			}

			var path = ResolvePath(song);
			if (!File.Exists(path))
			{
				Log.Error("歌曲文件不存在: " + path);
				return;
			}

			// Not awaited: artwork and lyrics load while playback starts.
			LoadExtrasAsync(song, path);

			if (autoplay)
			{
				if (_playback.Play(path))
				{
					_timer.Start();
					IsPlaying = true;
				}
			}
			else
			{
				IsPlaying = false;
			}
		}

		private async System.Threading.Tasks.Task LoadExtrasAsync(Song song, string path)
		{
			try
			{
				// Artwork and the sidecar lyrics file are read on a pool thread.
				// ConfigureAwait(true) resumes on the captured context, where the bound properties
				// are set.
				var (art, lyrics) = await System.Threading.Tasks.Task.Run(() =>
				{
					var artwork = ArtworkCache.Load(path);
					var lr = LyricsStore.Load(LyricsStore.SidecarPath(path));
					return (artwork, lr);
				}).ConfigureAwait(true);

				// If another song was loaded meanwhile, these results belong to the old one and
				// are dropped.
				if (!ReferenceEquals(song, _currentSong))
				{
					return;
				}

				Artwork = ToImage(art);
				_lyrics = lyrics;
				RebuildLyrics();
			}
			catch (Exception ex)
			{
				Log.Warn("读取封面/歌词失败: " + ex.Message);
			}
		}

		private void Tick()
		{
			if (!_playback.HasTrack)
			{
				return;
			}

			var duration = _playback.Duration;
			// The duration is taken only when positive, so an engine still reporting 0 does not
			// replace a known value.
			if (duration > 0)
			{
				Duration = duration;
			}

			// A stopped engine reporting 0 leaves the last shown position in place.
			if (_playback.Position > 0 || _playback.IsPlaying)
			{
				_updatingProgress = true;
				try
				{
					Position = _playback.Position;
				}
				finally
				{
					_updatingProgress = false;
				}
			}

			UpdateIsPlaying();
			UpdateLyricHighlight();
			// The desktop lyrics window is fed from here only while its AirPlay source is
			// inactive.
			if (!_desktopLyrics.AirplaySourceActive)
			{
				_desktopLyrics.Update(_currentSong?.DisplayTitle ?? "",
					_currentSong?.Artist ?? "", _lyrics, _position, _duration, _isPlaying);
			}
		}

		private void UpdateIsPlaying() => IsPlaying = _playback.IsPlaying;

		private void UpdateLyricHighlight()
		{
			if (_lyrics == null || LyricLines.Count == 0)
			{
				return;
			}

			// When IndexAt gives no line, synced lyrics highlight nothing (-1) and unsynced lyrics
			// highlight the first line.
			var index = _lyrics.IndexAt(_position) ?? (_lyrics.IsSynced ? -1 : 0);
			if (index == _activeLyricIndex)
			{
				return;
			}

			// The range check covers an index left over from a list that has since been rebuilt.
			if (_activeLyricIndex >= 0 && _activeLyricIndex < LyricLines.Count)
			{
				LyricLines[_activeLyricIndex].IsActive = false;
			}

			_activeLyricIndex = index;
			if (index >= 0 && index < LyricLines.Count)
			{
				LyricLines[index].IsActive = true;
			}

			ActiveLyricChanged?.Invoke(index);
		}

		private void RebuildLyrics()
		{
			// Clearing resets the highlight, and HasLyrics is re-announced on both paths since the
			// count may have changed.
			LyricLines.Clear();
			_activeLyricIndex = -1;
			if (_lyrics == null || _lyrics.IsEmpty)
			{
				OnPropertyChanged(nameof(HasLyrics));
				ActiveLyricChanged?.Invoke(-1);
				return;
			}

			foreach (var line in _lyrics.Lines)
			{
				LyricLines.Add(new LyricLineItem(line.Text));
			}

			OnPropertyChanged(nameof(HasLyrics));
			UpdateLyricHighlight();
		}

		private void OnPlaybackStateChanged()
		{
			// StateChanged may arrive off the UI thread. The update runs at once when already on
			// the dispatcher and is queued otherwise.
			if (_dispatcher.CheckAccess())
			{
				UpdateIsPlaying();
			}
			else
			{
				_dispatcher.BeginInvoke(new Action(UpdateIsPlaying));
			}
		}

		private void OnPlaybackFailed(string message)
		{
			// Always queued to the dispatcher, since the bound properties must change there.
			_dispatcher.BeginInvoke(new Action(() =>
			{
				IsPlaying = false;
				OnPropertyChanged(nameof(ToggleLyricsTooltip));
			}));
		}

		/// <summary>
		/// Advance runs on the dispatcher because it touches the queue and the bound state.
		/// </summary>
		private void OnPlaybackEnded() => _dispatcher.BeginInvoke(new Action(() => Advance(auto: true)));

		private string ResolvePath(Song song) => song.ResolvePath(_settings.ResolveOutputDir());

		/// <summary>
		/// Empty data or an image that fails to decode yields null.
		/// </summary>
		internal static ImageSource ToImage(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				return null;
			}

			try
			{
				using var stream = new MemoryStream(data);
				var image = new BitmapImage();
				image.BeginInit();
				// OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
				// afterwards is fine. Freeze lets the image be used from other threads.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = stream;
				image.EndInit();
				image.Freeze();
				return image;
			}
			catch (Exception)
			{
				return null;
			}
		}

		internal static string FormatTime(double seconds)
		{
			// NaN, zero and negative values all show as 0:00.
			if (double.IsNaN(seconds) || seconds <= 0)
			{
				return "0:00";
			}

			// Rounds to whole seconds and does not fold into hours, e.g. 125.6 gives 2:06 and 3725
			// gives 62:05.
			var total = (int)Math.Round(seconds);
			return $"{total / 60}:{total % 60:D2}";
		}
	}
}
