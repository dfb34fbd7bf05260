/*
 * Root view model: it builds the account, playback, AirPlay and library child view models from the
 * shared services and tracks which main tab is shown. The tab is restored from settings when the
 * model is built and saved back on every change. It watches the account's IsAuthenticated: on
 * sign-in it switches to the library and reloads it, and on sign-out it stops AirPlay.
 */
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.Json;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Models;
using PotatoMusic.App.Services;
using PotatoMusic.App.Services.Nas;

namespace PotatoMusic.App.ViewModels;

public sealed class ShellViewModel : ObservableObject, IAsyncDisposable
{
    private readonly SettingsService _settings;
    private readonly PlaybackService _playbackService;
    private readonly DesktopLyricsService _desktopLyrics;
    private readonly NasService _nas;
    private MainTab _selectedTab;

    public ShellViewModel(
        Dispatcher dispatcher,
        ReceiverService receiver,
        RecordingController recording,
        PlaybackService playback,
        DesktopLyricsService desktopLyrics,
        SettingsService settings,
        UiLogService log,
        AccountService accountService,
        UpdateService updateService,
        NasService nas)
    {
        _settings = settings;
        _playbackService = playback;
        _desktopLyrics = desktopLyrics;
        _nas = nas;
        // Order matters: Account must exist before AirPlay, and Playback before Library, because
        // each is passed to a later constructor.
        Account = new AccountViewModel(accountService, updateService);
        Playback = new PlaybackViewModel(dispatcher, playback, desktopLyrics, settings, nas);
        AirPlay = new AirPlayViewModel(
            dispatcher, receiver, recording, playback, desktopLyrics, settings, log, Account);
        Library = new LibraryViewModel(dispatcher, settings, Playback, nas);

        // Any library change reported by AirPlay triggers a library reload.
        AirPlay.LibraryChanged += () => Library.RefreshAsync();

        SelectLibraryCommand = new RelayCommand(() => { SelectedTab = MainTab.Library; });
        SelectAirPlayCommand = new RelayCommand(() => { SelectedTab = MainTab.AirPlay; });
        SelectProfileCommand = new RelayCommand(() => { SelectedTab = MainTab.Profile; });

        // Case-insensitive; a null or unknown saved value falls back to Library. The field is set
        // directly, so startup does not write settings.
        _selectedTab = settings.Current.LastTab?.ToLowerInvariant() switch
        {
            "airplay" => MainTab.AirPlay,
            "profile" => MainTab.Profile,
            _ => MainTab.Library
        };

        Account.PropertyChanged += OnAccountPropertyChanged;
    }

    public AccountViewModel Account { get; }
    public AirPlayViewModel AirPlay { get; }
    public LibraryViewModel Library { get; }
    public PlaybackViewModel Playback { get; }

    public RelayCommand SelectLibraryCommand { get; }
    public RelayCommand SelectAirPlayCommand { get; }
    public RelayCommand SelectProfileCommand { get; }

    public MainTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // An unchanged value causes no save and no notifications.
            if (!SetField(ref _selectedTab, value)) return;
            _settings.Current.LastTab = value switch
            {
                MainTab.AirPlay => "airplay",
                MainTab.Profile => "profile",
                _ => "library"
            };
            _settings.Save();
            OnPropertyChanged(nameof(IsLibraryTab));
            OnPropertyChanged(nameof(IsAirPlayTab));
            OnPropertyChanged(nameof(IsProfileTab));
        }
    }

    public bool IsLibraryTab => _selectedTab == MainTab.Library;
    public bool IsAirPlayTab => _selectedTab == MainTab.AirPlay;
    public bool IsProfileTab => _selectedTab == MainTab.Profile;

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so an auth change during teardown does not reach child models that
        // are being disposed.
        Account.PropertyChanged -= OnAccountPropertyChanged;
        Playback.Dispose();
        _desktopLyrics.Dispose();
        // Because of ConfigureAwait(false), the disposals after this line may run off the UI
        // thread.
        await AirPlay.DisposeAsync().ConfigureAwait(false);
        _playbackService.Dispose();
        _nas.Dispose();
    }

    // 登出 = 切断一切：风险控制要求 —— 退出后投屏线路也要断。
    private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AccountViewModel.IsAuthenticated)) return;
        if (Account.IsAuthenticated)
        {
            // Setting SelectedTab also saves the tab to settings.
            SelectedTab = MainTab.Library;
            Library.RefreshAsync();
        }
        else
        {
            // Not awaited; the handler returns while AirPlay is still stopping.
            AirPlay.StopForLogoutAsync();
        }
    }
}
