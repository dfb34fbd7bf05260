/*
 * Drives the floating lyric window: holds its appearance settings, persists every change through
 * SettingsService and exposes bindable values plus an observable list of lyric rows. The shell
 * pushes the track, lyrics, time and play state in through Update; each push and each relevant
 * setting change rebuilds Slots, centring the line that is current at the pushed time. Window
 * buttons call back in through the Request methods, which only raise events for the owner to act
 * on, and window moves come back through SavePosition and SaveWidth. Dispose detaches from the
 * language service and closes the window.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Models;
using PotatoMusic.App.ViewModels;
using PotatoMusic.App.Views;
using PotatoMusic.Core.Lyrics;

namespace PotatoMusic.App.Services;

/// <summary>
/// Owns the floating lyric window and every setting that belongs to it. The window itself never
/// touches playback: it observes this service, which in turn reads point-in-time audio from the
/// player through the values the shell pushes in.
/// </summary>
public sealed class DesktopLyricsService : ObservableObject, IDisposable
{
    /// <summary>
    /// Preset choices for the text colour; SetColor accepts any hex string, and one that
    /// CreateBrush can't read falls back to white.
    /// </summary>
    public static readonly IReadOnlyList<PaletteEntry> Palette = new[]
    {
        new PaletteEntry("白色", "#FFFFFF"), new PaletteEntry("黄色", "#FFD84D"), new PaletteEntry("绿色", "#4DE38A"),
        new PaletteEntry("蓝色", "#4DB4FF"), new PaletteEntry("粉色", "#FF7EB6"), new PaletteEntry("橙色", "#FFA24D"),
        new PaletteEntry("红色", "#FF5C5C")
    };

    /// <summary>
    /// Every option lies inside the 0.3–1.0 range that SetOpacity and WindowOpacity clamp to, so
    /// none is altered when applied.
    /// </summary>
    public static readonly double[] OpacityOptions = { 1.0, 0.85, 0.7, 0.5 };

    private readonly SettingsService _settings;
    private readonly DesktopLyricsWindowHost _host;

    private Lyrics? _lyrics;
    private double _time;
    private double _duration;
    private bool _isPlaying;
    private string _title = "";
    private string _artist = "";

    public ObservableCollection<DesktopLyricSlot> Slots { get; } = new();

    public DesktopLyricsService(SettingsService settings)
    {
        _settings = settings;
        // The host receives this instance before the migration and first rebuild below run, so
        // Slots is still empty at that point.
        _host = new DesktopLyricsWindowHost(this);
        MigrateBackgroundDefault();
        // With no lyrics yet this produces the placeholder rows, so the window has content from
        // the start.
        RebuildSlots();
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Rebuilt because the "no lyrics" placeholder text is localized; NotifyAllProperties
        // refreshes InfoTitle's "not playing" text as well.
        RebuildSlots();
        NotifyAllProperties();
    }

    /// <summary>
    /// One-time migration that turns the background on. The flag makes it run only once, so a
    /// later choice of `Show background` survives every upgrade.
    /// </summary>
    private void MigrateBackgroundDefault()
    {
        var settings = _settings.Current.DesktopLyrics;
        // Once the flag is set this returns at once and never touches ShowBackground again.
        if (settings.ShowBackgroundMigrated) return;
        settings.ShowBackground = true;
        settings.ShowBackgroundMigrated = true;
        _settings.Save();
    }

    /// <summary>
    /// Raised after the new position has been saved, with the left and top values.
    /// </summary>
    public event Action<double, double>? PositionChanged;
    public event Action? PreviousRequested;
    public event Action? PlayPauseRequested;
    public event Action? NextRequested;

    /// <summary>
    /// True while the lyrics belong to the AirPlay external audio source rather than live local
    /// playback.
    /// </summary>
    public bool AirplaySourceActive { get; set; }

    public DesktopLyricsSettings Settings => _settings.Current.DesktopLyrics;
    public bool IsVisible => _host.IsVisible;

    public string InfoTitle
    {
        get
        {
            // An empty title means nothing is playing; with an artist but no title the artist is
            // not shown.
            if (_title.Length == 0) return Loc.T("common.not_playing");
            return _artist.Length == 0 ? _title : $"{_title} — {_artist}";
        }
    }

    /// <summary>
    /// A zero or negative duration hides the progress text entirely instead of showing "0:00 /
    /// 0:00".
    /// </summary>
    public string ProgressText => _duration <= 0 ? "" : $"{FormatTime(_time)} / {FormatTime(_duration)}";
    public string PlayGlyph => _isPlaying ? "\uE769" : "\uE768"; // pause : play
    /// <summary>
    /// Transport controls depend on a title only; Clear empties it and so disables them.
    /// </summary>
    public bool CanControl => _title.Length > 0;

    /// <summary>
    /// Clamped on read as well, so an out-of-range value already in the settings file still yields
    /// a visible window.
    /// </summary>
    public double WindowOpacity => Math.Clamp(Settings.Opacity, 0.3, 1.0);

    public Brush TextBrush => CreateBrush(Settings.ColorHex);

    /// <summary>
    /// Each read creates a new unfrozen brush; only the transparent case returns a shared instance.
    /// </summary>
    public Brush SurfaceBrush => Settings.ShowBackground
        ? new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0))
        : Brushes.Transparent;

    public Brush SurfaceBorderBrush => Settings.ShowBackground
        ? new SolidColorBrush(Color.FromArgb(0x2D, 255, 255, 255))
        : Brushes.Transparent;

    public bool ShowSongInfo => Settings.ShowSongInfo;
    public bool ShowBackground => Settings.ShowBackground;
    public bool PositionLocked => Settings.PositionLocked;
    public bool ClickThrough => Settings.ClickThrough;
    /// <summary>
    /// Clamped on read so a hand-edited setting can't give zero rows or an oversized list.
    /// </summary>
    public int LineCount => Math.Clamp(Settings.LineCount, 1, 10);
    public double FontSize => Math.Clamp(Settings.FontSize, 20, 72);
    public double InfoFontSize => FontSize * 0.5;
    /// <summary>
    /// The floor of 12 only applies at the smallest size: at 20 the secondary size is 12.4, at the
    /// default 34 it is 21.08.
    /// </summary>
    public double SecondaryFontSize => Math.Max(12, FontSize * 0.62);

    /// <summary>
    /// Null title or artist become empty strings, so InfoTitle and CanControl see "not playing";
    /// every call clears and refills Slots.
    /// </summary>
    public void Update(string? title, string? artist, Lyrics? lyrics, double time, double duration, bool isPlaying)
    {
        _title = title ?? "";
        _artist = artist ?? "";
        _lyrics = lyrics;
        _time = time;
        _duration = duration;
        _isPlaying = isPlaying;
        OnPropertyChanged(nameof(InfoTitle));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PlayGlyph));
        OnPropertyChanged(nameof(CanControl));
        RebuildSlots();
    }

    public void Clear()
    {
        Update("", "", null, 0, 0, false);
    }

    public void Show()
    {
        // A window that is both hidden and click-through can never be found again, so the
        // shortcut always brings the lyrics back fully interactive.
        if (Settings.ClickThrough) SetClickThrough(false);
        _host.Show();
        OnPropertyChanged(nameof(IsVisible));
    }

    public void Hide()
    {
        _host.Hide();
        OnPropertyChanged(nameof(IsVisible));
    }

    public void Toggle()
    {
        if (IsVisible) Hide(); else Show();
    }

    public void RequestPrevious() => PreviousRequested?.Invoke();
    public void RequestPlayPause() => PlayPauseRequested?.Invoke();
    public void RequestNext() => NextRequested?.Invoke();

    public void SetLineCount(int count)
    {
        // Clamped before storing, so the saved value always matches what LineCount reports.
        Settings.LineCount = Math.Clamp(count, 1, 10);
        Save();
        OnPropertyChanged(nameof(LineCount));
        RebuildSlots();
    }

    /// <summary>
    /// Steps from the clamped size, so at 72 an increase stays at 72 and at 20 a decrease stays at
    /// 20.
    /// </summary>
    public void IncreaseFontSize() => SetFontSize(FontSize + 4);
    public void DecreaseFontSize() => SetFontSize(FontSize - 4);
    public void ResetFontSize() => SetFontSize(34);

    private void SetFontSize(double value)
    {
        Settings.FontSize = Math.Clamp(value, 20, 72);
        Save();
        OnPropertyChanged(nameof(FontSize));
        OnPropertyChanged(nameof(InfoFontSize));
        OnPropertyChanged(nameof(SecondaryFontSize));
        RebuildSlots();
    }

    public void SetColor(string hex)
    {
        // Stored without validation; an unreadable hex shows as white through CreateBrush but is
        // still saved as given.
        Settings.ColorHex = hex;
        Save();
        OnPropertyChanged(nameof(TextBrush));
        RebuildSlots();
    }

    public void SetOpacity(double value)
    {
        Settings.Opacity = Math.Clamp(value, 0.3, 1.0);
        Save();
        OnPropertyChanged(nameof(WindowOpacity));
    }

    public void SetShowSongInfo(bool value)
    {
        Settings.ShowSongInfo = value;
        Save();
        OnPropertyChanged(nameof(ShowSongInfo));
    }

    public void SetShowBackground(bool value)
    {
        Settings.ShowBackground = value;
        Save();
        OnPropertyChanged(nameof(ShowBackground));
        OnPropertyChanged(nameof(SurfaceBrush));
        OnPropertyChanged(nameof(SurfaceBorderBrush));
    }

    public void SetPositionLocked(bool value)
    {
        Settings.PositionLocked = value;
        Save();
        OnPropertyChanged(nameof(PositionLocked));
    }

    public void SetClickThrough(bool value)
    {
        Settings.ClickThrough = value;
        Save();
        OnPropertyChanged(nameof(ClickThrough));
        // Called after saving so the host reads the new ClickThrough value when it reapplies its
        // window flags.
        _host.ApplyWindowFlags();
    }

    internal void SavePosition(double left, double top)
    {
        Settings.Left = left;
        Settings.Top = top;
        Save();
        PositionChanged?.Invoke(left, top);
    }

    internal void SaveWidth(double width)
    {
        // Changes under one unit are ignored, so repeated tiny width reports don't each rewrite
        // the settings.
        if (Math.Abs(Settings.Width - width) < 1) return;
        Settings.Width = width;
        Save();
    }

    public void Dispose()
    {
        // The localization service is a long-lived singleton; without this the handler would keep
        // this service reachable and rebuilding after disposal.
        LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        _host.Close();
    }

    private void Save() => _settings.Save();

    private void RebuildSlots()
    {
        var count = LineCount;
        var lines = _lyrics?.Lines;
        var bright = TextBrush;
        var dim = CreateBrush(Settings.ColorHex, alpha: 0x8C);
        var size = FontSize;
        var idleSize = SecondaryFontSize;
        // Cleared and refilled rather than patched, so every rebuild yields exactly LineCount
        // rows.
        Slots.Clear();

        if (lines is null || lines.Count == 0)
        {
            // The first row carries the message in full colour; the rest are blank dimmed rows
            // that keep the window height steady.
            Slots.Add(new DesktopLyricSlot(Loc.T("common.no_lyrics"), highlight: false, placeholder: true,
                bright, idleSize, fontWeight: System.Windows.FontWeights.Normal));
            for (var i = 1; i < count; i++)
                Slots.Add(new DesktopLyricSlot(" ", highlight: false, placeholder: true, dim, idleSize, fontWeight: System.Windows.FontWeights.Normal));
            return;
        }

        // Unsynced lyrics pin the first line as current; synced lyrics before their first timed
        // line give -1, so nothing is highlighted and the view starts at the top.
        var current = _lyrics!.IsSynced ? (_lyrics.IndexAt(_time) ?? -1) : 0;

        // The current line sits in the middle slot, (count - 1) / 2 rows from the top,
        // unless the start or end of the lyrics is reached.
        int top;
        if (current < 0)
        {
            top = 0;
        }
        else
        {
            var offset = (count - 1) / 2;
            top = Math.Clamp(current - offset, 0, Math.Max(0, lines.Count - count));
        }

        for (var slot = 0; slot < count; slot++)
        {
            var index = top + slot;
            // Reached when the lyrics have fewer lines than rows; the remaining rows are padded
            // with blank placeholders.
            if (index >= lines.Count)
            {
                Slots.Add(new DesktopLyricSlot(" ", highlight: false, placeholder: true, dim, idleSize, fontWeight: System.Windows.FontWeights.Normal));
                continue;
            }
            var isCurrent = index == current;
            Slots.Add(new DesktopLyricSlot(lines[index].Text, highlight: isCurrent, placeholder: false,
                isCurrent ? bright : dim, isCurrent ? size : idleSize,
                isCurrent ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal));
        }
    }

    /// <summary>
    /// Frozen so the same instance can be shared across every slot.
    /// </summary>
    private static Brush CreateBrush(string hex, byte alpha = 0xFF)
    {
        try
        {
            // Only exactly six hex digits are accepted after trimming spaces and a leading '#';
            // three- or eight-digit forms fall through to white.
            var value = hex.Trim().TrimStart('#');
            if (value.Length == 6 && uint.TryParse(value,
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            {
                // For "#4DB4FF", shifting by 16 gives 0x4D for red, the byte cast of a shift by 8
                // keeps 0xB4 for green, and the low byte 0xFF is blue.
                var brush = new SolidColorBrush(
                    Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
                brush.Freeze();
                return brush;
            }
        }
        catch (Exception ex)
        {
            // A null hex, for example, throws on Trim and lands here; the warning is logged and
            // white is returned.
            Core.Support.Log.Warn("桌面歌词颜色无效: " + ex.Message);
        }
        return Brushes.White;
    }

    private static string FormatTime(double seconds)
    {
        // NaN, zero and negative times all show as "0:00".
        if (double.IsNaN(seconds) || seconds <= 0) return "0:00";
        var total = (int)Math.Round(seconds);
        // Rounds to whole seconds first: 125.6 becomes 126, shown as "2:06".
        return $"{total / 60}:{total % 60:D2}";
    }

    public sealed record PaletteEntry(string Name, string Hex);
}
