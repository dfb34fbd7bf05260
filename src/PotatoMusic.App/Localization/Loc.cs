/*
 * Static shortcuts onto the LocalizationService singleton: T reads the app-language catalog,
 * formatting any args, while System reads the OS-language catalog.
 */
namespace PotatoMusic.App.Localization;

/// <summary>Short-hand access to the localization service.</summary>
public static class Loc
{
    public static string T(string key) => LocalizationService.Instance.Get(key);

    public static string T(string key, params object[] args) => LocalizationService.Instance.Format(key, args);

    public static string System(string key) => LocalizationService.Instance.SystemText(key);
}
