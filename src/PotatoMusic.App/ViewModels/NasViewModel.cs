/*
 * Browses one remote NAS site's folders as a sorted list for the WPF view, and lets the user play,
 * download and re-sort what is listed. Selecting a site or navigating stores a normalized current
 * path and calls ReloadAsync. ReloadAsync lists the folder through NasService, rebuilds the item
 * map, the Items collection and the breadcrumbs, and then starts background tag and cover reads
 * for the new items. A generation counter and one cancellation source, shared by ReloadAsync and
 * Clear, keep superseded loads from touching the UI. Sort choices are saved to settings, and
 * playback events keep each item's current and queued flags in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Services;
using PotatoMusic.App.Services.Nas;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.ViewModels;

public sealed class NasViewModel : ObservableObject
{
    private readonly Dispatcher _dispatcher;
    private readonly NasService _nas;
    private readonly SettingsService _settings;
    private readonly PlaybackViewModel _playback;
    /// <summary>
    /// Keyed by relative path, ignoring case, so two entries that differ only by case collapse into
    /// one and the later one wins. ApplySort uses this map to turn sorted entries back into their
    /// items.
    /// </summary>
    private readonly Dictionary<string, NasBrowserItem> _itemMap = new(StringComparer.OrdinalIgnoreCase);

    private NasSite? _site;
    private string _currentPath = "";
    private bool _isLoading;
    private string _errorText = "";
    private string _sortField;
    private bool _sortAscending;
    /// <summary>
    /// Token source of the newest listing, which its background tag and cover reads share as well.
    /// CancelLoad cancels and drops it before a new load starts and on Clear.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Bumped by every ReloadAsync and every Clear. A load whose captured number no longer matches
    /// returns without touching Items, ErrorText or IsLoading.
    /// </summary>
    private int _generation;

    /// <summary>网盘歌曲下载完成后触发，用于刷新本地素材库。</summary>
    public event Action? DownloadCompleted;

    public ObservableCollection<NasBrowserItem> Items { get; } = new();
    public ObservableCollection<NasCrumb> Breadcrumbs { get; } = new();

    public NasViewModel(Dispatcher dispatcher, NasService nas, SettingsService settings, PlaybackViewModel playback)
    {
        _dispatcher = dispatcher;
        _nas = nas;
        _settings = settings;
        _playback = playback;
        // Any stored value other than "time" falls back to "name", so sorting is by one of these
        // two fields.
        _sortField = settings.Current.NasSortField == "time" ? "time" : "name";
        _sortAscending = settings.Current.NasSortAscending;

        SetSortFieldCommand = new RelayCommand<string>(field => SetSortField(field));
        SetSortOrderCommand = new RelayCommand<string>(order => SetSortOrder(order));
        // The returned task is discarded; ReloadAsync catches listing failures itself and shows
        // them in ErrorText.
        NavigateCrumbCommand = new RelayCommand<NasCrumb>(crumb => _ = NavigateAsync(crumb.Path));
        // Enabled only while HasParent holds; UpdatePlaybackState does not touch it, but
        // UpdateBreadcrumbs raises CanExecuteChanged after each listing.
        GoUpCommand = new RelayCommand(() => _ = NavigateAsync(ParentPath()), () => HasParent);
        RefreshCommand = new RelayCommand(() => _ = ReloadAsync(), () => _site is not null);

        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        // A change of song or play state, and any queue change, re-evaluate the IsCurrent and
        // IsQueued flags of the listed items.
        _playback.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PlaybackViewModel.CurrentSong) or nameof(PlaybackViewModel.IsPlaying))
                UpdatePlaybackState();
        };
        _playback.QueueChanged += UpdatePlaybackState;
    }

    /// <summary>
    /// Raises change for every property, so localized text such as EmptyText is read again through
    /// Loc.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => NotifyAllProperties();

    public RelayCommand<string> SetSortFieldCommand { get; }
    public RelayCommand<string> SetSortOrderCommand { get; }
    public RelayCommand GoUpCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand<NasCrumb> NavigateCrumbCommand { get; }

    public IReadOnlyList<NasSite> Sites => _nas.Sites;

    public NasSite? ActiveSite => _site;

    public bool HasSite => _site is not null;

    public string Title => _site?.DisplayName ?? "NAS";

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // IsEmpty depends on this flag as well as on the item count, so it is raised along
            // with it.
            if (SetField(ref _isLoading, value))
                OnPropertyChanged(nameof(IsEmpty));
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetField(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(EmptyText));
            }
        }
    }

    public bool HasError => _errorText.Length > 0;

    public bool IsEmpty => !_isLoading && Items.Count == 0;

    /// <summary>
    /// While an error is set, the message takes the place of the localized empty text; the
    /// ErrorText setter raises both properties.
    /// </summary>
    public string EmptyText => HasError ? _errorText : Loc.T("library.nas_empty");

    public bool HasParent
    {
        get
        {
            // At the site's normalized root, compared ignoring case, there is no parent, and going
            // up is disabled.
            return _site is not null &&
                   !string.Equals(_currentPath, RootPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool IsSortByName => _sortField == "name";
    public bool IsSortByTime => _sortField == "time";
    public bool IsSortAscending => _sortAscending;
    public bool IsSortDescending => !_sortAscending;

    /// <summary>
    /// The site's RootDir, normalized; with no site this normalizes an empty string.
    /// </summary>
    private string RootPath => NasPath.NormalizeRelative(_site?.RootDir ?? "");

    /// <summary>站点配置变化后重新获取当前站点并刷新列表。</summary>
    public void ReloadSites()
    {
        if (_site is not null)
        {
            // Re-fetches by id so changed site settings take effect. If the site no longer exists,
            // the whole view is cleared.
            _site = _nas.FindSite(_site.Id);
            if (_site is null)
                Clear();
        }

        OnPropertyChanged(nameof(Sites));
        OnPropertyChanged(nameof(Title));
    }

    public NasSite? FindSite(Guid id) => _nas.FindSite(id);

    public async Task SelectSiteByIdAsync(Guid id)
    {
        var site = _nas.FindSite(id);
        if (site is null)
        {
            Clear();
            return;
        }

        await SelectSiteAsync(site);
    }

    public async Task SelectSiteAsync(NasSite site)
    {
        // Reselecting the same site keeps the current path and items and only reloads; a different
        // site starts at its root with empty lists.
        var sameSite = _site?.Id == site.Id;
        _site = site;
        if (!sameSite)
        {
            _currentPath = NasPath.NormalizeRelative(site.RootDir);
            Items.Clear();
            _itemMap.Clear();
            Breadcrumbs.Clear();
        }

        OnPropertyChanged(nameof(ActiveSite));
        OnPropertyChanged(nameof(HasSite));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(HasParent));
        RefreshCommand.RaiseCanExecuteChanged();
        await ReloadAsync();
    }

    public void Clear()
    {
        // A listing that already finished and waits on the UI thread is dropped by its generation.
        Interlocked.Increment(ref _generation);
        // Stops the running listing and its background tag and cover reads through their shared
        // token.
        CancelLoad();
        _site = null;
        RefreshCommand.RaiseCanExecuteChanged();
        _currentPath = "";
        _itemMap.Clear();
        Items.Clear();
        Breadcrumbs.Clear();
        ErrorText = "";
        IsLoading = false;
        OnPropertyChanged(nameof(ActiveSite));
        OnPropertyChanged(nameof(HasSite));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(HasParent));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    public async Task NavigateAsync(string relativePath)
    {
        if (_site is null)
            return;
        // HasParent is raised at once, while the breadcrumbs follow only after the listing
        // succeeds.
        _currentPath = NasPath.NormalizeRelative(relativePath);
        OnPropertyChanged(nameof(HasParent));
        await ReloadAsync();
    }

    public void OpenItem(NasBrowserItem item)
    {
        if (item.IsDirectory)
            _ = NavigateAsync(item.Entry.RelativePath);
        else
            Play(item);
    }

    public void Play(NasBrowserItem item)
    {
        if (item.Song is null)
            return;
        // The queue is every playable item in the current display order, so next and previous
        // follow the chosen sort.
        var songs = Items.Where(i => i.Song is not null).Select(i => i.Song!).ToList();
        _playback.PlaySong(item.Song, songs);
    }

    public void PlayFolder()
    {
        var songs = Items.Where(i => i.Song is not null).Select(i => i.Song!).ToList();
        // An empty folder or one with no playable items does nothing.
        if (songs.Count > 0)
            _playback.PlaySong(songs[0], songs);
    }

    public Task DownloadAsync(NasBrowserItem item) => DownloadAsync(new[] { item });

    /// <summary>下载一组条目；目录和正在下载的条目会跳过。</summary>
    public async Task DownloadAsync(IReadOnlyList<NasBrowserItem> items)
    {
        // Skips folders, items with no remote site id and items already downloading; Distinct
        // drops repeats in the input by the item's equality.
        var pending = items
            .Where(i => !i.IsDirectory && i.Song?.RemoteSiteId is not null && !i.IsDownloading)
            .Distinct()
            .ToList();
        if (pending.Count == 0)
            return;

        var libraryRoot = _settings.ResolveOutputDir();
        var completed = 0;
        // Downloads run one after another, and a failure marks only that item before the loop goes
        // on.
        foreach (var item in pending)
        {
            item.SetDownloadProgress(0);
            // Progress<T> posts reports to the synchronization context present when it is built,
            // so progress updates run on the thread that started the download.
            var progress = new Progress<double>(item.SetDownloadProgress);
            try
            {
                // CancellationToken.None means navigation and Clear do not stop a download already
                // running.
                var local = await _nas.DownloadAsync(item.Song!.RemoteSiteId!.Value, item.Entry, libraryRoot,
                    progress, CancellationToken.None);
                item.SetDownloaded();
                completed++;
                Log.Info("NAS 歌曲已下载到本地: " + local);
            }
            catch (Exception ex)
            {
                item.SetDownloadFailed();
                Log.Error("下载 NAS 歌曲失败 " + item.Name + ": " + ex.Message);
            }
        }

        // Raised once per batch, and only when at least one file arrived.
        if (completed > 0)
            DownloadCompleted?.Invoke();
    }

    public async Task ReloadAsync()
    {
        if (_site is null)
            return;
        // Captured so the site id used below stays the same even if _site changes during the
        // await.
        var site = _site;
        // Example: load A takes generation 5, the user navigates, load B takes 6 and cancels A's
        // token. If A's listing had already completed, 5 != 6 and A returns without touching the
        // list.
        var generation = Interlocked.Increment(ref _generation);
        CancelLoad();
        var cts = new CancellationTokenSource();
        _loadCts = cts;

        IsLoading = true;
        ErrorText = "";
        try
        {
            // Resumes on the captured context so the bound collections are changed on the UI
            // thread.
            var entries = await _nas.ListDirectoryAsync(site.Id, _currentPath, cts.Token).ConfigureAwait(true);
            if (generation != _generation)
                return;
            BuildItems(site.Id, entries);
            UpdateBreadcrumbs();
            // Each background load gets its own snapshot of Items and this listing's token, so the
            // next reload or Clear cancels them.
            _ = LoadMetadataAsync(site.Id, Items.ToList(), cts.Token);
            _ = LoadArtworkAsync(site.Id, Items.ToList(), cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (generation != _generation)
                return;
            Log.Warn("浏览 NAS 失败: " + ex.Message);
            ErrorText = ex.Message;
            // The list is emptied so old entries are not shown next to the error.
            ReplaceItems(Array.Empty<NasBrowserItem>());
        }
        finally
        {
            // Only the newest load clears the flag; a superseded load leaves it to the load that
            // replaced it.
            if (generation == _generation)
                IsLoading = false;
        }
    }

    private void BuildItems(Guid siteId, List<NasEntry> entries)
    {
        // Rebuilt for every listing; the site id lets each item build its song.
        _itemMap.Clear();
        foreach (var entry in entries)
            _itemMap[entry.RelativePath] = new NasBrowserItem(entry, siteId);
        ApplySort();
    }

    private void ApplySort()
    {
        // NasPath.Sort orders the entries, each entry is mapped back to its item by path, and any
        // entry with no match is dropped.
        var sorted = NasPath.Sort(_itemMap.Values.Select(i => i.Entry), _sortField, _sortAscending)
            .Select(e => _itemMap.TryGetValue(e.RelativePath, out var item) ? item : null)
            .Where(i => i is not null)
            .Cast<NasBrowserItem>()
            .ToList();
        ReplaceItems(sorted);
    }

    private void ReplaceItems(IReadOnlyList<NasBrowserItem> list)
    {
        // Items is a get-only bound collection, so it is refilled in place. IsEmpty and EmptyText
        // are raised by hand because collection changes do not raise them, and the playback flags
        // are then set on the new items.
        Items.Clear();
        foreach (var item in list)
            Items.Add(item);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        UpdatePlaybackState();
    }

    private async Task LoadMetadataAsync(Guid siteId, IReadOnlyList<NasBrowserItem> items,
        CancellationToken cancellationToken)
    {
        // 只有 FLAC 文件需要读取标签。
        var pending = items
            .Where(i => i.Song is not null && string.Equals(Path.GetExtension(i.Name), ".flac",
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (pending.Count == 0)
            return;

        // At most two tag reads run at once.
        using var gate = new SemaphoreSlim(2);
        var tasks = pending.Select(async item =>
        {
            try
            {
                // A wait cancelled here returns before a slot is taken, so the finally below never
                // releases a slot this task does not hold.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                var metadata = await _nas.ReadMetadataAsync(siteId, item.Entry, cancellationToken)
                    .ConfigureAwait(false);
                // A result that arrives after cancellation is dropped.
                if (metadata is null || cancellationToken.IsCancellationRequested)
                    return;
                // ConfigureAwait(false) left this code on a pool thread, so the item is updated
                // through the dispatcher.
                _dispatcher.BeginInvoke(() => item.ApplyMetadata(metadata));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Warn("读取 NAS 标签失败 " + item.Name + ": " + ex.Message);
            }
            finally
            {
                gate.Release();
            }
        }).ToList();
        try
        {
            // Awaited so the semaphore, disposed at the end of this method, is not disposed while
            // reads still use it.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>读取远端歌曲的内嵌封面并生成缩略图。</summary>
    private async Task LoadArtworkAsync(Guid siteId, IReadOnlyList<NasBrowserItem> items,
        CancellationToken cancellationToken)
    {
        // Up to four cover reads run at once, for every item that is not a folder.
        using var gate = new SemaphoreSlim(4);
        var tasks = items.Where(i => !i.IsDirectory).Select(async item =>
        {
            // Unlike the tag loader, cancellation while waiting throws before the try. No Release
            // runs for the slot never taken, and the catch around WhenAll absorbs the exception.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var artwork = await _nas.ReadArtworkAsync(siteId, item.Entry, cancellationToken)
                    .ConfigureAwait(false);
                if (artwork is null || cancellationToken.IsCancellationRequested)
                    return;
                // Decoding happens off the UI thread; only the finished, frozen image is posted to
                // it.
                var thumbnail = DecodeThumbnail(artwork);
                if (thumbnail is not null)
                    _dispatcher.BeginInvoke(() => item.SetThumbnail(thumbnail));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Warn("读取 NAS 封面失败 " + item.Name + ": " + ex.Message);
            }
            finally
            {
                gate.Release();
            }
        }).ToList();
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static ImageSource? DecodeThumbnail(byte[] data)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // after this method.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes straight to 72 pixels wide, keeping the aspect ratio, instead of decoding
            // full size and scaling.
            bitmap.DecodePixelWidth = 72;
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.EndInit();
            // Freezing lets an image built on a pool thread be used on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            // Data that cannot be decoded yields null, and the item keeps no thumbnail.
            Log.Warn("解析 NAS 封面失败: " + ex.Message);
            return null;
        }
    }

    private void UpdateBreadcrumbs()
    {
        Breadcrumbs.Clear();
        if (_site is null)
            return;

        var root = RootPath;
        // The first crumb always carries the site name and points at the root.
        Breadcrumbs.Add(new NasCrumb(_site.DisplayName, root));

        var accumulated = root;
        // Only paths under the root get more crumbs. Example: root "music" and current
        // "music/pop/2000" leave rest "pop/2000", giving crumbs "pop" and "2000" whose paths are
        // built up with NasPath.Combine.
        if (_currentPath.Length > root.Length &&
            _currentPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            var rest = _currentPath[root.Length..].Trim('/');
            foreach (var part in rest.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                accumulated = NasPath.Combine(accumulated, part);
                Breadcrumbs.Add(new NasCrumb(part, accumulated));
            }
        }

        OnPropertyChanged(nameof(HasParent));
        GoUpCommand.RaiseCanExecuteChanged();
    }

    private string ParentPath()
    {
        var root = RootPath;
        // Example: root "music" and current "music/pop/2000" give "music/pop", and "music/pop"
        // gives "music". A path with no slash past position 0, or a parent shorter than the root,
        // goes to the root.
        if (_currentPath.Length <= root.Length)
            return root;
        var index = _currentPath.LastIndexOf('/');
        if (index <= 0)
            return root;
        var parent = _currentPath[..index];
        return parent.Length < root.Length ? root : parent;
    }

    private void SetSortField(string field)
    {
        // Any value other than "time" means name; with no change there is no save and no re-sort.
        var value = field == "time" ? "time" : "name";
        if (value == _sortField)
            return;
        _sortField = value;
        // Saved at once, so the choice is kept for the next session.
        _settings.Current.NasSortField = value;
        _settings.Save();
        ApplySort();
        OnPropertyChanged(nameof(IsSortByName));
        OnPropertyChanged(nameof(IsSortByTime));
    }

    private void SetSortOrder(string order)
    {
        // Only "desc" sorts descending; any other string, null included, sorts ascending.
        var ascending = order != "desc";
        if (ascending == _sortAscending)
            return;
        _sortAscending = ascending;
        _settings.Current.NasSortAscending = ascending;
        _settings.Save();
        ApplySort();
        OnPropertyChanged(nameof(IsSortAscending));
        OnPropertyChanged(nameof(IsSortDescending));
    }

    private void UpdatePlaybackState()
    {
        // Items without a song, such as folders, keep their flags unchanged.
        var currentId = _playback.CurrentSong?.Id;
        foreach (var item in Items)
        {
            if (item.Song is null)
                continue;
            item.IsCurrent = currentId is not null && currentId.Value == item.Song.Id;
            // The queued mark shows only while playback uses a temporary queue.
            item.IsQueued = _playback.IsTemporaryQueue && _playback.IsInQueue(item.Song);
        }
    }

    private void CancelLoad()
    {
        // Cancels before disposing, so background loads holding the token see the cancellation.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }
}
