/*
 * Shows lyrics from a DesktopLyricsService in a borderless window, with a host class that keeps at
 * most one such window and creates, shows, hides and closes it. The window adds Win32 extended
 * styles once its handle exists. It places itself in the screen work area on load and again after
 * menu changes that affect size. It saves its position 300 ms after the last move. Context-menu
 * items carry Tag strings that are parsed both to apply a choice and to set the check marks when
 * the menu opens.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PotatoMusic.App.Services;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Views;

/// <summary>无边框透明置顶歌词窗口：可拖动，右键弹出设置菜单。</summary>
public partial class DesktopLyricsWindow : Window
{
    /// <summary>
    /// Win32 values for the extended-style index, the transparent, tool-window and no-activate
    /// style bits, the non-client left-button-down message and the caption hit-test code.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020L;
    private const long WsExToolWindow = 0x00000080L;
    private const long WsExNoActivate = 0x08000000L;
    private const int WmNcLButtonDown = 0x00A1;
    private const int HtCaption = 0x2;

    /// <summary>
    /// The Ptr entry points read and write the full pointer-sized style value, so the long casts
    /// below keep every bit.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private readonly DesktopLyricsService _service;
    private readonly DispatcherTimer _positionSaveTimer;
    /// <summary>
    /// True while PlaceInitial sets Left and Top, so those moves are not saved as if the user had
    /// dragged the window.
    /// </summary>
    private bool _placing;

    public DesktopLyricsWindow(DesktopLyricsService service)
    {
        _service = service;
        InitializeComponent();
        DataContext = service;
        // This constructor form does not start the timer: only a move does.
        _positionSaveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(300) };
        _positionSaveTimer.Tick += (_, _) => FlushPosition();
        // The handle exists from SourceInitialized on; before that ApplyWindowFlags returns
        // without doing anything.
        SourceInitialized += (_, _) => ApplyWindowFlags();
        Loaded += (_, _) => PlaceInitial();
        LocationChanged += OnLocationChanged;
    }

    /// <summary>根据服务状态调整扩展样式：工具窗口 + 不抢焦点，可选鼠标穿透。</summary>
    public void ApplyWindowFlags()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var style = (long)GetWindowLongPtr(hwnd, GwlExStyle);
        style |= WsExToolWindow | WsExNoActivate;
        // Clearing the transparent bit when click-through is off lets the window receive mouse
        // input again.
        style = _service.ClickThrough ? style | WsExTransparent : style & ~WsExTransparent;
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(style));
    }

    /// <summary>根据设置放到工作区底部居中（保存过位置则用保存位置）。</summary>
    public void PlaceInitial()
    {
        var screen = SystemParameters.WorkArea;
        // Enforces a 420-pixel minimum, e.g. a saved width of 300 on a 1920-wide work area becomes
        // 420.
        var width = Math.Clamp(_service.Settings.Width, 420, screen.Width);
        Width = width;
        var left = _service.Settings.Left;
        var top = _service.Settings.Top;
        // NaN in either coordinate means no position has been saved.
        var hasSaved = !double.IsNaN(left) && !double.IsNaN(top);
        _placing = true;
        try
        {
            if (hasSaved)
            {
                // Math.Max keeps the upper bound at or above the lower one; e.g. with a work area
                // from 0 to 1920, width 600 and a saved left of 1800, the window lands at 1320.
                Left = Math.Clamp(left, screen.Left, Math.Max(screen.Left, screen.Right - width));
                // ActualHeight is 0 before the first layout, so 80 is used as a minimum height.
                Top = Math.Clamp(top, screen.Top, Math.Max(screen.Top, screen.Bottom - Math.Max(ActualHeight, 80)));
            }
            else
            {
                // Centres horizontally; e.g. a 1920 work area and width 600 give a left of 660.
                Left = screen.Left + (screen.Width - width) / 2;
                Top = screen.Bottom - Math.Max(ActualHeight, 80) - 24;
            }
        }
        finally
        {
            // Resets the flag even if a setter throws, so later drags are still saved.
            _placing = false;
        }
        // Stores the clamped width, not the raw setting.
        _service.SaveWidth(width);
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        // Restarting the timer on each move debounces a drag, so only the final position is
        // written after 300 ms of stillness.
        if (_placing || !IsVisible) return;
        _positionSaveTimer.Stop();
        _positionSaveTimer.Start();
    }

    private void FlushPosition()
    {
        // Stopping first makes each burst of moves produce exactly one save.
        _positionSaveTimer.Stop();
        if (IsVisible) _service.SavePosition(Left, Top);
    }

    private void OnRootMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_service.PositionLocked || e.ButtonState != MouseButtonState.Pressed) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        try
        {
            // Releasing capture and then sending a caption click hands the drag to Windows' own
            // move loop, which raises LocationChanged as the window moves.
            ReleaseCapture();
            SendMessage(hwnd, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
        }
        catch (Exception ex)
        {
            // A failed drag is only logged; the window stays where it was.
            Log.Warn($"拖动桌面歌词失败: {ex.Message}");
        }
    }

    private void OnRootMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The menu is opened here, on button release, and marking the event handled stops further
        // handling of the click.
        if (Root.ContextMenu is { } menu)
        {
            menu.PlacementTarget = Root;
            menu.IsOpen = true;
            e.Handled = true;
        }
    }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // 根据当前状态刷新菜单勾选
        foreach (var item in LyricsMenu.Items.OfType<MenuItem>())
        {
            // Only the second level is examined: children of top-level menu items, matched by Tag
            // prefix "line:", "opacity:" or '#'.
            foreach (var child in item.Items.OfType<MenuItem>())
            {
                if (child.Tag is not string tag) continue;
                if (tag.StartsWith("line:", StringComparison.Ordinal))
                {
                    child.IsChecked = int.TryParse(tag["line:".Length..],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)
                        && n == _service.LineCount;
                }
                else if (tag.StartsWith("opacity:", StringComparison.Ordinal))
                {
                    // Compares with a 0.001 tolerance; e.g. tag "opacity:0.8" is checked when the
                    // setting is 0.8 or within 0.001 of it.
                    child.IsChecked = double.TryParse(tag["opacity:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)
                        && Math.Abs(v - _service.Settings.Opacity) < 0.001;
                }
                else if (tag.StartsWith('#'))
                {
                    // Colour tags are compared without regard to case, so "#ffcc00" matches
                    // "#FFCC00".
                    child.IsChecked = string.Equals(tag, _service.Settings.ColorHex, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _service.Hide();

    // 右键菜单处理
    private void OnHideClick(object sender, RoutedEventArgs e) => _service.Hide();

    private void OnLineCountClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.Tag is string tag
            && tag.StartsWith("line:", StringComparison.Ordinal)
            && int.TryParse(tag["line:".Length..],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            _service.SetLineCount(n);
            // Re-running placement fits the window back into the work area using its current
            // height.
            PlaceInitial();
        }
    }

    /// <summary>
    /// Each font change is followed by re-placement, as for line count.
    /// </summary>
    private void OnFontIncreaseClick(object sender, RoutedEventArgs e) { _service.IncreaseFontSize(); PlaceInitial(); }
    private void OnFontDecreaseClick(object sender, RoutedEventArgs e) { _service.DecreaseFontSize(); PlaceInitial(); }
    private void OnFontResetClick(object sender, RoutedEventArgs e) { _service.ResetFontSize(); PlaceInitial(); }

    private void OnColorClick(object sender, RoutedEventArgs e)
    {
        // The Tag string is passed as the colour with no parsing or checking here.
        if (sender is FrameworkElement { Tag: string hex })
        {
            _service.SetColor(hex);
        }
    }

    private void OnOpacityClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag }
            && tag.StartsWith("opacity:", StringComparison.Ordinal)
            && double.TryParse(tag["opacity:".Length..],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            _service.SetOpacity(v);
        }
    }

    /// <summary>
    /// Each toggle reads the current service value and sets its opposite.
    /// </summary>
    private void OnToggleSongInfoClick(object sender, RoutedEventArgs e) => _service.SetShowSongInfo(!_service.ShowSongInfo);
    private void OnToggleBackgroundClick(object sender, RoutedEventArgs e) => _service.SetShowBackground(!_service.ShowBackground);
    private void OnToggleLockedClick(object sender, RoutedEventArgs e) => _service.SetPositionLocked(!_service.PositionLocked);
    private void OnToggleClickThroughClick(object sender, RoutedEventArgs e) => _service.SetClickThrough(!_service.ClickThrough);

    /// <summary>上一首。</summary>
    private void OnPreviousClick(object sender, RoutedEventArgs e) => _service.RequestPrevious();

    /// <summary>播放/暂停。</summary>
    private void OnPlayPauseClick(object sender, RoutedEventArgs e) => _service.RequestPlayPause();

    /// <summary>下一首。</summary>
    private void OnNextClick(object sender, RoutedEventArgs e) => _service.RequestNext();
}

/// <summary>桌面歌词窗口宿主：持有单个窗口实例与显隐命令。</summary>
public sealed class DesktopLyricsWindowHost
{
    private readonly DesktopLyricsService _service;
    /// <summary>
    /// Null until the first Show and again after the window closes.
    /// </summary>
    private DesktopLyricsWindow? _window;

    public DesktopLyricsWindowHost(DesktopLyricsService service)
    {
        _service = service;
    }

    public bool IsVisible => _window?.IsVisible ?? false;

    public void Show()
    {
        if (_window is null)
        {
            _window = new DesktopLyricsWindow(_service);
            // When the window closes by any route, the reference is cleared, so the next Show
            // builds a fresh window.
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        // Runs on every Show, so a re-shown window returns to its saved or default spot; the flags
        // are applied after Show because the handle exists by then.
        _window.PlaceInitial();
        _window.ApplyWindowFlags();
    }

    public void Hide() => _window?.Hide();

    public void Close()
    {
        _window?.Close();
        // Cleared here as well, in case the Closed handler did not run.
        _window = null;
    }

    /// <summary>
    /// Does nothing when no window exists.
    /// </summary>
    public void ApplyWindowFlags() => _window?.ApplyWindowFlags();
}
