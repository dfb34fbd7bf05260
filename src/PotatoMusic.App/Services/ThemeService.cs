using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PotatoMusic.App.Services;

/// <summary>
/// Sets the application-wide brushes that the windows use as DynamicResource, so a new theme
/// applies to open windows at once.
/// </summary>
public sealed class ThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    {
        ("WindowBackgroundBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x1F, 0x1F, 0x1F)),
        ("PanelBackgroundBrush", Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x2B, 0x2B, 0x2B)),
        ("ForegroundBrush", Color.FromRgb(0x1A, 0x1A, 0x1A), Color.FromRgb(0xF2, 0xF2, 0xF2)),
        ("SecondaryForegroundBrush", Color.FromRgb(0x6E, 0x6E, 0x73), Color.FromRgb(0xA1, 0xA1, 0xA6)),
        ("BorderBrush", Color.FromRgb(0xD9, 0xD9, 0xD9), Color.FromRgb(0x3D, 0x3D, 0x3D)),
    };

    /// <summary>"light", "dark", or anything else for the Windows app theme.</summary>
    public void Apply(string theme)
    {
        var dark = theme switch
        {
            "dark" => true,
            "light" => false,
            _ => !SystemUsesLightTheme()
        };
        var resources = Application.Current.Resources;
        foreach (var (key, light, darkColor) in Palette)
        {
            var brush = new SolidColorBrush(dark ? darkColor : light);
            brush.Freeze();
            resources[key] = brush;
        }
    }

    /// <summary>AppsUseLightTheme is 0 for dark; a missing value means light.</summary>
    private static bool SystemUsesLightTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }
}
