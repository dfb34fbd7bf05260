/*
 * Display data for one desktop-lyrics row: its text, whether it is the highlighted or a
 * placeholder line, and the brush, size and weight it is drawn with. All values are fixed at
 * construction, so changing the style means building new slots.
 */
using System.Windows;
using System.Windows.Media;

namespace PotatoMusic.App.ViewModels;

/// <summary>One row of the desktop lyrics window, styled by DesktopLyricsService.</summary>
public sealed class DesktopLyricSlot
{
    public DesktopLyricSlot(string text, bool highlight, bool placeholder, Brush foreground,
        double fontSize, FontWeight fontWeight)
    {
        Text = text;
        IsHighlight = highlight;
        IsPlaceholder = placeholder;
        Foreground = foreground;
        FontSize = fontSize;
        FontWeight = fontWeight;
    }

    public string Text { get; }
    public bool IsHighlight { get; }
    public bool IsPlaceholder { get; }
    public Brush Foreground { get; }
    public double FontSize { get; }
    public FontWeight FontWeight { get; }
}
