namespace PotatoMusic.App.ViewModels;

/// <summary>
/// Key is the filter key ("all", "recorded", "local", "nas:{id}", "category:…", "artist:…",
/// "album:…"); header rows are not selectable.
/// </summary>
public sealed record LibrarySidebarItem(
    string Key,
    string Label,
    string Icon,
    bool IsHeader = false,
    Guid? SiteId = null,
    bool IsNasSection = false);
