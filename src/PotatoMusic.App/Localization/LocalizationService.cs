using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using PotatoMusic.App.Services;

namespace PotatoMusic.App.Localization;

/// <summary>
/// Runtime UI localization: one flat catalog per language from Localization/*.json.
/// Keys are stable identifiers. "follow" observes Windows preference changes live.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Lazy gives a thread-safe singleton; first access attaches the system watcher.
    /// </summary>
    static readonly Lazy<LocalizationService> Lazy = new(() => new LocalizationService());

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    SettingsService? _settings;
    bool _systemWatchAttached;
    /// <summary>
    /// Case-insensitive so "zh-hans" and "zh-Hans" share one entry. Entries live for the process,
    /// so edited files are not reread.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> _catalogs =
        new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, string> _currentCatalog = new();
    Dictionary<string, string> _fallbackCatalog = new();
    Dictionary<string, string> _systemCatalog = new();

    string _preferredLanguage = AppLanguage.FollowSystem;
    string _currentLanguageCode = "en";
    string _systemLanguageCode = "en";

    LocalizationService()
    {
        TryAttachSystemWatcher();
    }

    public static LocalizationService Instance => Lazy.Value;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    public IReadOnlyList<AppLanguage.Option> Languages => AppLanguage.All;

    /// <summary>Saved preference: "follow" or a culture code.</summary>
    public string PreferredLanguage => _preferredLanguage;

    /// <summary>Effective language family code driving bindings, e.g. "zh-Hans".</summary>
    public string CurrentLanguageCode => _currentLanguageCode;

    /// <summary>Language family code the OS currently resolves to (used by "follow").</summary>
    public string SystemLanguageCode => _systemLanguageCode;

    /// <summary>Indexer so XAML may bind {Binding [nav.library], Source={x:Static local:LocalizationService.Instance}}.</summary>
    public string this[string key] => Get(key);

    public void Initialize(SettingsService settings)
    {
        _settings = settings;
        var saved = settings.Current.Language;
        // Unsupported saved values reset the preference to "follow".
        _preferredLanguage = AppLanguage.IsSupported(saved) ? saved : AppLanguage.FollowSystem;
        Refresh();
    }

    /// <summary>Persist and apply immediately; safe when the language has not changed.</summary>
    public void SetLanguage(string? code)
    {
        var normalized = code is null || !AppLanguage.IsSupported(code)
            ? AppLanguage.FollowSystem
            : code;

        // Same value: no save, no refresh, no change events.
        if (normalized == _preferredLanguage)
            return;

        _preferredLanguage = normalized;
        // Before Initialize the change applies but is not persisted.
        if (_settings is not null)
        {
            _settings.Current.Language = normalized;
            _settings.Save();
        }

        Refresh();
    }

    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        if (_currentCatalog.TryGetValue(key, out var value))
            return value;
        // Lookup order is current catalog, then English, then the key itself.
        return _fallbackCatalog.TryGetValue(key, out var fallback) ? fallback : key;
    }

    public string Format(string key, params object[] args)
    {
        var template = Get(key);
        // Without args the template is returned unformatted, so literal braces survive.
        if (args.Length == 0)
            return template;
        try
        {
            // Formats numbers and dates with CurrentCulture, not the UI language.
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            // Mismatched args should never crash the UI; return the raw template.
            return template;
        }
    }

    /// <summary>
    /// Text as rendered by the OS in its own UI language, which may differ from the app's
    /// UI language - so look it up in the OS language's catalog, not ours.
    /// </summary>
    public string SystemText(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        if (_systemCatalog.TryGetValue(key, out var value))
            return value;
        return _fallbackCatalog.TryGetValue(key, out var fallback) ? fallback : key;
    }

    void Refresh()
    {
        var systemCulture = CultureInfo.CurrentUICulture;
        // Recomputed on every refresh, even with a fixed preference, so SystemText tracks the OS
        // language.
        _systemLanguageCode = AppLanguage.ResolveSystemCode(systemCulture);

        _currentLanguageCode = _preferredLanguage == AppLanguage.FollowSystem
            ? _systemLanguageCode
            : _preferredLanguage;

        _currentCatalog = LoadCatalog(_currentLanguageCode);
        _fallbackCatalog = LoadCatalog("en");
        // Reuses the current catalog when both resolve to the same code.
        _systemCatalog = _currentLanguageCode == _systemLanguageCode
            ? _currentCatalog
            : LoadCatalog(_systemLanguageCode);

        // Notify the language code first (hot bindings), then the whole.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguageCode)));
        // An empty property name tells WPF every property changed, so indexer bindings re-read
        // their keys.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // Raised after bindings are notified, for code-behind that builds its own strings.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    Dictionary<string, string> LoadCatalog(string code)
    {
        // Failed loads are cached too, as empty catalogs.
        if (_catalogs.TryGetValue(code, out var cached))
            return cached;

        var path = Path.Combine(AppContext.BaseDirectory, "Localization", code + ".json");
        try
        {
            if (File.Exists(path))
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(path), JsonOptions);
                if (parsed is not null)
                {
                    _catalogs[code] = parsed;
                    return parsed;
                }
            }
        }
        catch (Exception)
        {
            // best-effort: corrupt catalogs fall back to English by callers
        }

        // Cached so a missing or unreadable file is not retried. Get then serves English or the
        // key.
        var empty = new Dictionary<string, string>(StringComparer.Ordinal);
        _catalogs[code] = empty;
        return empty;
    }

    void TryAttachSystemWatcher()
    {
        if (_systemWatchAttached)
            return;
        try
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _systemWatchAttached = true;
        }
        catch (Exception)
        {
            // non-interactive / headless environments
        }
    }

    void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // A fixed language ignores OS changes. While following, every preference category triggers
        // a full refresh.
        if (_preferredLanguage != AppLanguage.FollowSystem)
            return;
        var dispatcher = Application.Current?.Dispatcher;
        // SystemEvents may raise on another thread. Without a WPF application there is no
        // dispatcher, so the refresh runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
            Refresh();
        else
            dispatcher.BeginInvoke(new Action(Refresh));
    }
}
