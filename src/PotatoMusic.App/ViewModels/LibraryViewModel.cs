/*
 * Keeps the scanned song list in _all and projects it into the bound Songs collection. The
 * projection applies a sidebar filter key, a trimmed search keyword and a sort field and direction
 * that are saved in settings. RefreshAsync scans the output folder on a worker thread, then
 * rebuilds the sidebar and reapplies the filter. Category edits, deletions and moving recordings
 * follow the same path: update _all, then RebuildSidebar, then ApplyFilter. A filter key starting
 * with "nas:" hands the view to NasViewModel instead of filtering local songs. SongItem rows are
 * cached per song id, and playback events update the IsCurrent and IsQueued flags on every cached
 * row.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

using Microsoft.VisualBasic.FileIO;

using System.IO;

using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Services;
using PotatoMusic.App.Services.Nas;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.ViewModels;

/// <summary>本地与 NAS 音乐库视图模型；侧边栏过滤与排序写入设置</summary>
public sealed class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Used by ApplyFilter to queue ReplaceSongs on the UI thread when the filter runs from another
    /// thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly SettingsService _settings;
    private readonly NasService _nasService;
    /// <summary>
    /// Row cache keyed by song id, filled by GetRow so the same SongItem comes back across
    /// refilters. It also holds rows that are filtered out of Songs at the moment. It is cleared
    /// whenever _all is replaced, and DeleteSongs removes entries one by one.
    /// </summary>
    private readonly Dictionary<Guid, SongItem> _rows = new();

    /// <summary>
    /// Null until the first successful scan or move, so PersistLibrary saves nothing before then.
    /// </summary>
    private MusicLibrary? _library;
    /// <summary>
    /// Folder that _all was scanned from, passed to each new SongItem and used when deleting files;
    /// it can differ from a later ResolveOutputDir result.
    /// </summary>
    private string _libraryRoot;
    private bool _isBusy;
    /// <summary>
    /// Holds only "name" or "time"; both the constructor and SetSortField map any other value to
    /// "name".
    /// </summary>
    private string _sortField;
    private bool _sortAscending;
    private LibrarySidebarItem? _selectedSidebarItem;
    private SongItem? _selectedSong;
    private readonly List<SongItem> _selectedItems = new();
    /// <summary>
    /// True while SidebarItems is being cleared and refilled, so any ApplyFilter call in that
    /// window returns at once.
    /// </summary>
    private bool _rebuildingSidebar;
    /// <summary>
    /// Unfiltered songs from the last scan, the source for both the sidebar sections and the
    /// filter.
    /// </summary>
    private List<Song> _all = new();
    private string _search = "";
    /// <summary>
    /// One of "all", "recorded", "local", "category:&lt;name&gt;", "artist:&lt;name&gt;",
    /// "album:&lt;name&gt;" or "nas:&lt;site id&gt;".
    /// </summary>
    private string _filterKey = "all";

    public ObservableCollection<SongItem> Songs { get; } = new();

    public ObservableCollection<LibrarySidebarItem> SidebarItems { get; } = new();

    public LibraryViewModel(Dispatcher dispatcher, SettingsService settings, PlaybackViewModel playback,
        NasService nasService)
    {
        _dispatcher = dispatcher;
        _settings = settings;
        _nasService = nasService;
        _libraryRoot = settings.ResolveOutputDir();
        _sortField = settings.Current.LibrarySortField == "time" ? "time" : "name";
        _sortAscending = settings.Current.LibrarySortAscending;
        Playback = playback;
        Nas = new NasViewModel(dispatcher, nasService, settings, playback);
        // A finished NAS download triggers a rescan so the new file appears; the task is discarded
        // because RefreshAsync logs its own errors.
        Nas.DownloadCompleted += () => _ = RefreshAsync();

        // These can-execute checks are re-raised only by SetSelection and DeleteSongs (delete) and
        // by UpdateMoveAvailability (move).
        DeleteSelectedCommand = new RelayCommand(DeleteSelected, () => HasSelection);
        MoveRecordingsToLocalCommand = new RelayCommand(MoveRecordingsToLocal, () => CanMoveRecordings);
        SetSortFieldCommand = new RelayCommand<string>(SetSortField);
        SetSortOrderCommand = new RelayCommand<string>(SetSortOrder);
        OpenDesktopLyricsCommand = new RelayCommand(() => Playback.ToggleDesktopLyricsCommand.Execute(null));

        Playback.PropertyChanged += (_, e) =>
        {
            // Only a change of current song or play state refreshes the row flags; queue changes
            // come through QueueChanged below.
            if (e.PropertyName is nameof(PlaybackViewModel.CurrentSong) or nameof(PlaybackViewModel.IsPlaying))
                UpdatePlaybackState();
        };
        Playback.QueueChanged += UpdateQueueState;
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
    }

    public PlaybackViewModel Playback { get; }

    public NasViewModel Nas { get; }

    public NasService NasService => _nasService;

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Sidebar rows store translated text when they are built, so a language change recreates
        // them; NotifyAllProperties then refreshes computed texts such as FilterTitle and
        // CountText.
        RebuildSidebar();
        NotifyAllProperties();
    }

    public RelayCommand DeleteSelectedCommand { get; }

    public RelayCommand MoveRecordingsToLocalCommand { get; }

    public RelayCommand<string> SetSortFieldCommand { get; }

    public RelayCommand<string> SetSortOrderCommand { get; }

    /// <summary>桌面歌词 / 备用歌词窗按钮</summary>
    public RelayCommand OpenDesktopLyricsCommand { get; }

    public string OutputDirectory => _settings.ResolveOutputDir();

    public LibrarySidebarItem? SelectedSidebarItem
    {
        get => _selectedSidebarItem;
        set
        {
            // Null and header rows are rejected. The change notification is still raised with the
            // old field value, so a bound list can fall back to the current selection.
            if (value is null || value.IsHeader)
            {
                OnPropertyChanged();
                return;
            }

            // Choosing the row that is already selected does nothing, so no NAS reload or refilter
            // happens.
            if (!SetField(ref _selectedSidebarItem, value))
                return;
            _filterKey = value.Key;
            OnPropertyChanged(nameof(IsNasMode));
            OnPropertyChanged(nameof(IsLibraryVisible));
            OnPropertyChanged(nameof(FilterTitle));
            // Only NAS site rows carry a SiteId. Selecting one loads that site; any other row
            // clears the NAS state and refilters the local songs.
            if (value.SiteId is { } siteId)
                _ = Nas.SelectSiteByIdAsync(siteId);
            else
            {
                Nas.Clear();
                ApplyFilter();
            }
        }
    }

    public bool IsNasMode => _filterKey.StartsWith("nas:", StringComparison.Ordinal);

    public bool IsLibraryVisible => !IsNasMode;

    public SongItem? SelectedSong => _selectedSong;

    public IReadOnlyList<SongItem> SelectedItems => _selectedItems;

    public int SelectionCount => _selectedItems.Count;

    public bool HasSelection => _selectedItems.Count > 0;

    /// <summary>
    /// True only on the "recorded" view, and only while _all still has at least one recorded song.
    /// </summary>
    public bool CanMoveRecordings => _filterKey == "recorded" && _all.Any(s => s.Recorded);

    public void SetSelection(IEnumerable<SongItem> items)
    {
        _selectedItems.Clear();
        _selectedItems.AddRange(items);
        // The first item becomes SelectedSong, and an empty selection sets it to null.
        // SelectedSong is notified only when this anchor changes by reference.
        var anchor = _selectedItems.FirstOrDefault();
        if (!ReferenceEquals(anchor, _selectedSong))
        {
            _selectedSong = anchor;
            OnPropertyChanged(nameof(SelectedSong));
        }

        OnPropertyChanged(nameof(SelectionCount));
        OnPropertyChanged(nameof(HasSelection));
        DeleteSelectedCommand.RaiseCanExecuteChanged();
    }

    public string FilterTitle
    {
        get
        {
            if (IsNasMode)
                return Nas.Title;
            if (_filterKey == "all")
                return Loc.T("library.filter_all");
            // Split with a count of 2 keeps colons inside the value: "album:Live: 1999" gives
            // "Live: 1999". Keys without a prefix fall to the switch below, and unknown ones use
            // the "all" label.
            var parts = _filterKey.Split(':', 2);
            if (parts.Length == 2)
                return parts[1];
            return _filterKey switch
            {
                "local" => Loc.T("library.filter_local"),
                "recorded" => Loc.T("library.filter_recorded"),
                _ => Loc.T("library.filter_all")
            };
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            // Every change of the text reruns the full filter and sort.
            if (SetField(ref _search, value))
            {
                ApplyFilter();
                OnPropertyChanged(nameof(HasSearch));
            }
        }
    }

    /// <summary>
    /// Whitespace-only input counts as no search, which matches the trimmed keyword that
    /// ApplyFilter uses.
    /// </summary>
    public bool HasSearch => _search.Trim().Length > 0;

    public bool IsSortByName => _sortField == "name";

    public bool IsSortByTime => _sortField == "time";

    public bool IsSortAscending => _sortAscending;

    public bool IsSortDescending => !_sortAscending;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
                OnPropertyChanged(nameof(BusyText));
        }
    }

    public string BusyText => _isBusy ? Loc.T("library.scanning") : CountText;

    public string CountText => Loc.T("library.song_count", Songs.Count);

    public bool IsEmpty => Songs.Count == 0;

    public string EmptyText => HasSearch ? Loc.T("library.no_match") : Loc.T("library.empty_library_record");

    public async Task RefreshAsync()
    {
        // A call made while a scan is running returns at once and does not queue a second scan.
        if (_isBusy)
            return;
        IsBusy = true;
        // The folder is read once before the scan and becomes _libraryRoot only if the scan
        // succeeds.
        var directory = _settings.ResolveOutputDir();
        try
        {
            var library = await Task.Run(() =>
            {
                var lib = new MusicLibrary(directory);
                lib.Rescan();
                return lib;
            });
            _library = library;
            _all = library.Songs.ToList();
            // Rows built for the previous scan are dropped. _libraryRoot is updated before
            // ApplyFilter, so rows created for the new list use the new folder.
            _rows.Clear();
            _libraryRoot = directory;
            RebuildSidebar();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // On failure the previous _all, rows and sidebar stay as they were; the finally block
            // still clears IsBusy.
            Log.Error("扫描音乐库失败: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void OnNasSiteSaved(NasSite site)
    {
        // Sites are reloaded first so RebuildSidebar finds a row for the new key and selects it.
        // The site load starts here because the setter's side effects are bypassed.
        Nas.ReloadSites();
        _filterKey = $"nas:{site.Id}";
        RebuildSidebar();
        _ = Nas.SelectSiteAsync(site);
        OnPropertyChanged(nameof(IsNasMode));
        OnPropertyChanged(nameof(IsLibraryVisible));
        OnPropertyChanged(nameof(FilterTitle));
    }

    public void OnNasSiteRemoved(Guid siteId)
    {
        Nas.ReloadSites();
        // If the removed site was the active view, the key falls back to "all"; the ApplyFilter
        // below then refills the local list.
        if (_filterKey == $"nas:{siteId}")
        {
            _filterKey = "all";
            Nas.Clear();
        }

        RebuildSidebar();
        ApplyFilter();
        OnPropertyChanged(nameof(IsNasMode));
        OnPropertyChanged(nameof(IsLibraryVisible));
    }

    public void PlaySong(SongItem item)
    {
        // The visible list, in its current filter and sort order, is passed as the playback
        // context.
        Playback.PlaySong(item.Song, Songs.Select(s => s.Song).ToList());
    }

    /// <summary>右键操作对象：右键项属于选中项时包含全部选中项，否则仅右键项</summary>
    public IReadOnlyList<SongItem> GetContextTargets(SongItem anchor)
    {
        if (!_selectedItems.Contains(anchor))
            return new List<SongItem> { anchor };
        // A copy is returned, so later selection changes do not alter the targets.
        return _selectedItems.ToList();
    }

    public void PlayTargets(SongItem anchor, IReadOnlyList<SongItem> targets)
    {
        // Several targets play as a temporary list; a single target plays against the whole
        // visible list through PlaySong.
        if (targets.Count > 1)
            Playback.PlayTemporary(anchor.Song, targets.Select(t => t.Song).ToList());
        else
            PlaySong(anchor);
    }

    public void ToggleQueueTargets(IReadOnlyList<SongItem> targets)
    {
        // If every target is already queued, all of them are removed. Otherwise AddToQueue is
        // called for every target, queued or not. An empty list makes All true and the loop does
        // nothing.
        var allQueued = targets.All(t => Playback.IsInQueue(t.Song));
        foreach (var item in targets)
        {
            if (allQueued)
                Playback.RemoveFromQueue(item.Song);
            else
                Playback.AddToQueue(item.Song);
        }
    }

    /// <summary>
    /// Case-insensitive distinct keeps the spelling seen first in _all: "Rock" then "rock" yields
    /// only "Rock".
    /// </summary>
    public IReadOnlyList<string> Categories =>
        _all.SelectMany(s => s.Categories)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// Matches ignoring case, so a song tagged "rock" has the category "Rock".
    /// </summary>
    public static bool HasCategory(Song song, string category) =>
        song.Categories.Contains(category, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Each song flips on its own, not as a group. If A has "Rock" and B does not, A loses it
    /// (every spelling, ignoring case) and B gains it. An empty target list or empty category name
    /// does nothing.
    /// </summary>
    public void ToggleCategory(IReadOnlyList<SongItem> targets, string category)
    {
        if (targets.Count == 0 || category.Length == 0)
            return;
        foreach (var item in targets)
        {
            var list = item.Song.Categories;
            if (HasCategory(item.Song, category))
                list.RemoveAll(c => string.Equals(c, category, StringComparison.CurrentCultureIgnoreCase));
            else
                list.Add(category);
            item.NotifyCategoriesChanged();
        }

        OnCategoriesChanged();
    }

    public void AddCategoryToTargets(IReadOnlyList<SongItem> targets, string category)
    {
        if (targets.Count == 0 || category.Length == 0)
            return;
        foreach (var item in targets)
        {
            // Songs that already have the category in any casing are left as they are, but every
            // row is still notified.
            if (!HasCategory(item.Song, category))
                item.Song.Categories.Add(category);
            item.NotifyCategoriesChanged();
        }

        OnCategoriesChanged();
    }

    private void OnCategoriesChanged()
    {
        // The index is saved first, then the sidebar is rebuilt because categories may have
        // appeared or vanished. Only a category view needs refiltering; if its category is gone,
        // RebuildSidebar falls back to "all" and filters itself.
        PersistLibrary();
        RebuildSidebar();
        if (_filterKey.StartsWith("category:", StringComparison.CurrentCultureIgnoreCase))
            ApplyFilter();
    }

    private void PersistLibrary()
    {
        // A save failure is only logged, and the in-memory category changes stay in place.
        try
        {
            _library?.Save();
        }
        catch (Exception ex)
        {
            Log.Warn("保存音乐库索引失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Rows are built in a fixed order: library header and fixed views, the NAS section, then
    /// categories, artists and albums. Each named row uses the prefix that ApplyFilter parses.
    /// </summary>
    private void RebuildSidebar()
    {
        _rebuildingSidebar = true;
        try
        {
            SidebarItems.Clear();
            var categories = _all.SelectMany(s => s.Categories)
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCulture)
                .ToList();
            var artists = _all.Select(s => s.Artist)
                .Where(a => a.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(a => a, StringComparer.CurrentCulture)
                .ToList();
            var albums = _all.Select(s => s.Album)
                .Where(a => a.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(a => a, StringComparer.CurrentCulture)
                .ToList();

            SidebarItems.Add(new LibrarySidebarItem("header:library", Loc.T("library.sidebar_title"), "", true));
            SidebarItems.Add(new LibrarySidebarItem("all", Loc.T("library.filter_all"), "\uE8D6"));
            SidebarItems.Add(new LibrarySidebarItem("recorded", Loc.T("library.filter_recorded"), "\uE720"));
            SidebarItems.Add(new LibrarySidebarItem("local", Loc.T("library.filter_local"), "\uE8F1"));

            // The NAS header is added in both branches. With no sites it is followed by a
            // placeholder row flagged as a header, so it cannot be selected.
            if (Nas.Sites.Count > 0)
            {
                SidebarItems.Add(new LibrarySidebarItem(
                    "header:nas",
                    Loc.T("library.section_nas"),
                    "",
                    true,
                    IsNasSection: true));
                foreach (var site in Nas.Sites)
                    SidebarItems.Add(new LibrarySidebarItem(
                        $"nas:{site.Id}",
                        site.DisplayName,
                        "\uEDA2",
                        false,
                        site.Id));
            }
            else
            {
                SidebarItems.Add(new LibrarySidebarItem(
                    "header:nas",
                    Loc.T("library.section_nas"),
                    "",
                    true,
                    IsNasSection: true));
                SidebarItems.Add(new LibrarySidebarItem(
                    "nas-empty",
                    Loc.T("library.nas_not_configured"),
                    "",
                    true));
            }

            // Category, artist and album sections are left out entirely when they have no entries.
            if (categories.Count > 0)
            {
                SidebarItems.Add(new LibrarySidebarItem("header:category", Loc.T("library.section_categories"), "", true));
                foreach (var category in categories)
                    SidebarItems.Add(new LibrarySidebarItem("category:" + category, category, "\uE8EC"));
            }

            if (artists.Count > 0)
            {
                SidebarItems.Add(new LibrarySidebarItem("header:artist", Loc.T("library.section_artists"), "", true));
                foreach (var artist in artists)
                    SidebarItems.Add(new LibrarySidebarItem("artist:" + artist, artist, "\uE77B"));
            }

            if (albums.Count > 0)
            {
                SidebarItems.Add(new LibrarySidebarItem("header:album", Loc.T("library.section_albums"), "", true));
                foreach (var album in albums)
                    SidebarItems.Add(new LibrarySidebarItem("album:" + album, album, "\uE8D6"));
            }
        }
        finally
        {
            _rebuildingSidebar = false;
        }

        var selected = SidebarItems.FirstOrDefault(i => !i.IsHeader && i.Key == _filterKey)
                       ?? SidebarItems.FirstOrDefault(i => !i.IsHeader && i.Key == "all");
        // The backing field is assigned directly, so the setter's NAS and filter side effects
        // don't run. If the current key no longer has a row, the "all" row is shown and the list
        // is filtered by it.
        _selectedSidebarItem = selected;
        if (selected is not null && selected.Key != _filterKey)
        {
            _filterKey = selected.Key;
            ApplyFilter();
        }
        // The selection and title are announced last, after the field and key have been settled
        // without going through the setter.
        OnPropertyChanged(nameof(SelectedSidebarItem));
        OnPropertyChanged(nameof(FilterTitle));
    }

    /// <summary>
    /// Filters _all by the section key, then by keyword, then sorts, and replaces Songs with the
    /// cached rows.
    /// </summary>
    private void ApplyFilter()
    {
        if (_rebuildingSidebar)
            return;
        // In NAS mode the local Songs are left untouched and only the title is refreshed.
        if (IsNasMode)
        {
            OnPropertyChanged(nameof(FilterTitle));
            return;
        }
        var keyword = _search.Trim();
        IEnumerable<Song> result = _all;

        // For example "artist:Adele" splits into "artist" and "Adele" and keeps songs whose Artist
        // equals Adele, ignoring case. An unknown prefix passes every song through.
        var parts = _filterKey.Split(':', 2);
        if (parts.Length == 2)
        {
            var value = parts[1];
            result = parts[0] switch
            {
                "category" => result.Where(s => s.Categories.Contains(value, StringComparer.CurrentCultureIgnoreCase)),
                "artist" => result.Where(s => string.Equals(s.Artist, value, StringComparison.CurrentCultureIgnoreCase)),
                "album" => result.Where(s => string.Equals(s.Album, value, StringComparison.CurrentCultureIgnoreCase)),
                _ => result
            };
        }
        else
        {
            // "recorded" and "local" split songs by the Recorded flag; "all" and any other plain
            // key keep everything.
            result = _filterKey switch
            {
                "recorded" => result.Where(s => s.Recorded),
                "local" => result.Where(s => !s.Recorded),
                _ => result
            };
        }

        if (keyword.Length > 0)
        {
            // The keyword is matched as a case-insensitive substring of title, artist, album or
            // file name.
            result = result.Where(s =>
                s.DisplayTitle.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                s.Artist.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                s.Album.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                s.FileName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase));
        }

        // "name" sorts by FileName, not by DisplayTitle. Because OrderBy is stable, ties keep
        // their order from _all.
        result = _sortField == "time"
            ? _sortAscending
                ? result.OrderBy(s => s.FileTime)
                : result.OrderByDescending(s => s.FileTime)
            : _sortAscending
                ? result.OrderBy(s => s.FileName, StringComparer.CurrentCulture)
                : result.OrderByDescending(s => s.FileName, StringComparer.CurrentCulture);

        // The query runs here, so the rows and their order are fixed before any hand-off to the UI
        // thread.
        var list = result.Select(GetRow).ToList();
        // Off the UI thread the replacement is only queued, so the FilterTitle notice below can
        // come before the list changes.
        if (_dispatcher.CheckAccess())
            ReplaceSongs(list);
        else
            _dispatcher.BeginInvoke(() => ReplaceSongs(list));

        OnPropertyChanged(nameof(FilterTitle));
    }

    private SongItem GetRow(Song song)
    {
        if (!_rows.TryGetValue(song.Id, out var item))
        {
            // A row is created once per song id and reused until _rows is cleared or the song is
            // deleted.
            item = new SongItem(song, _libraryRoot);
            _rows[song.Id] = item;
        }

        return item;
    }

    private void ReplaceSongs(List<SongItem> list)
    {
        // Songs is cleared and refilled item by item. The row flags and the count, empty and busy
        // texts are then refreshed to match.
        Songs.Clear();
        foreach (var item in list)
            Songs.Add(item);
        UpdatePlaybackState();
        UpdateQueueState();
        UpdateMoveAvailability();
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(BusyText));
    }

    private void UpdateMoveAvailability()
    {
        OnPropertyChanged(nameof(CanMoveRecordings));
        MoveRecordingsToLocalCommand.RaiseCanExecuteChanged();
    }

    private void UpdatePlaybackState()
    {
        var currentId = Playback.CurrentSong?.Id;
        // With no current song every cached row is marked not current.
        foreach (var item in _rows.Values)
            item.IsCurrent = currentId.HasValue && item.Song.Id == currentId.Value;
    }

    private void UpdateQueueState()
    {
        foreach (var item in _rows.Values)
            item.IsQueued = Playback.IsTemporaryQueue && Playback.IsInQueue(item.Song);
    }

    private void SetSortField(string? field)
    {
        // Any value other than "time", including null, means "name". Settings are saved only on a
        // real change, but both flags are always re-announced so the bound options re-sync.
        var next = field == "time" ? "time" : "name";
        if (next != _sortField)
        {
            _sortField = next;
            _settings.Current.LibrarySortField = next;
            _settings.Save();
            ApplyFilter();
        }

        OnPropertyChanged(nameof(IsSortByName));
        OnPropertyChanged(nameof(IsSortByTime));
    }

    private void SetSortOrder(string? order)
    {
        // Only "desc" selects descending; null or any other value means ascending.
        var next = order != "desc";
        if (next != _sortAscending)
        {
            _sortAscending = next;
            _settings.Current.LibrarySortAscending = next;
            _settings.Save();
            ApplyFilter();
        }

        OnPropertyChanged(nameof(IsSortAscending));
        OnPropertyChanged(nameof(IsSortDescending));
    }

    private void MoveRecordingsToLocal()
    {
        var root = _settings.ResolveOutputDir();
        IReadOnlyList<Song> songs;
        try
        {
            // A fresh library is built on the current output folder rather than reusing _library.
            // A result of 0 moved songs returns without touching any state.
            var library = new MusicLibrary(root);
            var moved = library.MoveRecordingsToLocal();
            if (moved == 0)
                return;
            _library = library;
            songs = library.Songs;
        }
        catch (Exception ex)
        {
            Log.Error("移到本地音乐失败: " + ex.Message);
            // Failures are logged and shown in an error box, and the current list stays unchanged.
            System.Windows.MessageBox.Show(Loc.T("library.move_failed", ex.Message), Loc.T("app.name"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _all = songs.ToList();
        _rows.Clear();
        _libraryRoot = root;
        // After a successful move the view switches to "local", where the moved songs now appear.
        _filterKey = "local";
        RebuildSidebar();
        ApplyFilter();
    }

    private void DeleteSelected()
    {
        // The live selection list is passed in; DeleteSongs copies the songs out of it before
        // clearing it.
        DeleteSongs(_selectedItems);
    }

    public void DeleteSongs(IReadOnlyList<SongItem> targets)
    {
        if (targets.Count == 0)
            return;

        var items = targets.Select(t => t.Song).ToList();
        // One song shows its title in the confirmation; more than one shows the count.
        var title = items.Count == 1
            ? Loc.T("library.delete_confirm_title", items[0].DisplayTitle)
            : Loc.T("library.delete_confirm_title_multiple", items.Count);
        var result = System.Windows.MessageBox.Show(
            Loc.T("library.delete_confirm_message"),
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        // The songs were scanned under _libraryRoot, which the output folder setting may have
        // left since.
        var root = _libraryRoot;
        foreach (var song in items)
            RemoveSongFiles(root, song);

        var ids = items.Select(s => s.Id).ToHashSet();
        // Songs leave _all and the row cache even if removing their files failed.
        _all = _all.Where(s => !ids.Contains(s.Id)).ToList();
        foreach (var id in ids)
            _rows.Remove(id);
        // The selection is cleared because it may hold rows that were just deleted.
        _selectedItems.Clear();
        _selectedSong = null;
        OnPropertyChanged(nameof(SelectedSong));
        OnPropertyChanged(nameof(SelectionCount));
        OnPropertyChanged(nameof(HasSelection));
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        RebuildSidebar();
        ApplyFilter();
        Log.Info($"已删除 {items.Count} 首歌曲");
    }

    private static void RemoveSongFiles(string root, Song song)
    {
        try
        {
            // The audio and lyrics files are resolved under the scan folder and sent to the
            // recycle bin, showing only error dialogs. The cached artwork for the audio path is
            // invalidated even when the file was already gone.
            var path = song.ResolvePath(root);
            if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            var lyrics = Path.Combine(root, song.LyricsRelativePath);
            if (File.Exists(lyrics))
                FileSystem.DeleteFile(lyrics, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            ArtworkCache.Invalidate(path);
        }
        catch (Exception ex)
        {
            // Any failure is logged with the relative path and swallowed.
            Log.Warn("删除歌曲失败 " + song.RelativePath + ": " + ex.Message);
        }
    }
}
