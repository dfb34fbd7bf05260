namespace PotatoMusic.App.Models;

/// <summary>
/// Property initializers are the defaults for new installs and for keys absent from the stored
/// JSON.
/// </summary>
public sealed class AppSettings
{
    public string ReceiverName { get; set; } = "";
    public int RaopPort { get; set; } = 5001;
    public int AirplayPort { get; set; } = 7001;
    public string OutputDir { get; set; } = ""; // empty → default under LocalApplicationData
    public bool MonitorPlayback { get; set; } = true;

    // Volume is decoupled per sink so the in-app player and the AirPlay
    // monitor can sit at different levels.
    public double MonitorVolume { get; set; } = 1.0;
    public double PlaybackVolume { get; set; } = 0.8;

    // "system" | "dark" | "light"
    public string Theme { get; set; } = "system";

    // "follow" → system language | culture code like "en" / "zh-Hans"
    public string Language { get; set; } = "follow";

    // UI state
    public string LastTab { get; set; } = "library"; // library | nas | airplay | apikeys
    public string LibrarySortField { get; set; } = "name";
    public bool LibrarySortAscending { get; set; } = true;
    public string NasSortField { get; set; } = "name";
    public bool NasSortAscending { get; set; } = true;

    /// <summary>
    /// Initialized so fresh settings always carry a lyrics section.
    /// </summary>
    public DesktopLyricsSettings DesktopLyrics { get; set; } = new();
}

public sealed class DesktopLyricsSettings
{
    public bool ShowBackgroundMigrated { get; set; }
    public int LineCount { get; set; } = 2;            // 1 | 2 | 3
    public double FontSize { get; set; } = 34;
    public string ColorHex { get; set; } = "#FFFFFF";
    public double Opacity { get; set; } = 0.85;
    public bool ShowSongInfo { get; set; } = true;
    public bool ShowBackground { get; set; } = true;
    public bool PositionLocked { get; set; }
    public bool ClickThrough { get; set; }              // when locked: mouse passes through
    public double Left { get; set; } = double.NaN;       // NaN → default placement
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 720;
}
