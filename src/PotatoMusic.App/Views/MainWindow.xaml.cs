/*
 * Turns list selections, double-clicks and context-menu clicks into calls on the shell's library
 * and playback view models. The constructor binds the settings panel to its own view model, and
 * the shell arrives later through DataContext. Once the shell is set, the window caches it and
 * subscribes to the active-lyric event so the current line stays in view. The song context menu is
 * rebuilt each time it opens, from the targets the library picks. The NAS handlers forward the
 * selected browser items, or the clicked site row, to the library's NAS view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PotatoMusic.App.Localization;
using PotatoMusic.App.ViewModels;

namespace PotatoMusic.App.Views;

/// <summary>
/// The one main window. Code here covers only what bindings cannot: list selections,
/// double-clicks, context-menu targets, the NAS site dialog and scrolling the lyrics.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Bound directly to the settings panel, separate from the shell DataContext, and used again
    /// when saving.
    /// </summary>
    private readonly SettingsViewModel _settings;
    /// <summary>
    /// Null until DataContext is set. Library and the lyric handler dereference it with !, so they
    /// run only after the shell has arrived.
    /// </summary>
    private ShellViewModel? _shell;

    public MainWindow(SettingsViewModel settings)
    {
        _settings = settings;
        InitializeComponent();
        SettingsPanel.DataContext = settings;
        // The shell is not a constructor argument, so the event subscription has to wait for the
        // DataContext handler.
        DataContextChanged += OnDataContextChanged;
    }

    private LibraryViewModel Library => _shell!.Library;

    /// <summary>App sets the shell once, right after construction.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The cast throws if DataContext is anything other than a ShellViewModel, including null.
        _shell = (ShellViewModel)DataContext;
        _shell.Playback.ActiveLyricChanged += OnActiveLyricChanged;
    }

    private void OnActiveLyricChanged(int index)
    {
        var lines = _shell!.Playback.LyricLines;
        // Out-of-range indices such as -1 are ignored rather than scrolled to.
        if (index >= 0 && index < lines.Count)
            LyricsList.ScrollIntoView(lines[index]);
    }

    // ---- songs ------------------------------------------------------------

    private void OnSongSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Library.SetSelection(SongList.SelectedItems.Cast<SongItem>());

    /// <summary>
    /// The handler is attached per row, so sender is the row and its DataContext is the song under
    /// the mouse.
    /// </summary>
    private void OnSongDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: SongItem item })
            Library.PlaySong(item);
    }

    /// <summary>The menu acts on the whole selection when the clicked row is part of it.</summary>
    private void OnSongContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Rows without a ContextMenu or without a SongItem context keep their menu untouched.
        if (sender is not ListViewItem { DataContext: SongItem anchor, ContextMenu: { } menu })
            return;
        var library = Library;
        // targets is computed once and captured by every action below, so selection changes made
        // while the menu is open don't change what the items act on.
        var targets = library.GetContextTargets(anchor);
        // Rebuilt from scratch on every opening, so headers, check marks and enabled states match
        // the current targets and queue.
        menu.Items.Clear();

        menu.Items.Add(MenuItem(Loc.T("library.menu.play"), () => library.PlayTargets(anchor, targets)));
        // Offers dequeue only when every target is already queued. A mix of queued and unqueued
        // songs offers enqueue.
        var allQueued = targets.All(t => library.Playback.IsInQueue(t.Song));
        var queue = MenuItem(Loc.T(allQueued ? "library.menu.dequeue" : "library.menu.enqueue"),
            () => library.ToggleQueueTargets(targets));
        // Only a temporary queue can grow or shrink.
        queue.IsEnabled = library.Playback.IsTemporaryQueue;
        menu.Items.Add(queue);

        var categories = new MenuItem { Header = Loc.T("library.menu.categories") };
        foreach (var category in library.Categories)
        {
            var item = MenuItem(category, () =>
            {
                library.ToggleCategory(targets, category);
                RefreshCategories(targets);
            });
            // Checked only when every target has the category. With one target it mirrors that
            // song alone.
            item.IsChecked = targets.All(t => LibraryViewModel.HasCategory(t.Song, category));
            categories.Items.Add(item);
        }
        // The separator appears only when at least one existing category sits above the
        // new-category box.
        if (categories.Items.Count > 0)
            categories.Items.Add(new Separator());
        var box = new TextBox { MinWidth = 140 };
        // Only Enter commits the typed name, trimmed. Other keys just edit the box.
        box.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
                return;
            library.AddCategoryToTargets(targets, box.Text.Trim());
            RefreshCategories(targets);
            menu.IsOpen = false;
        };
        var label = new TextBlock { Text = Loc.T("library.menu.new_category"), Margin = new Thickness(0, 0, 6, 0) };
        // StaysOpenOnClick keeps the menu open when this row is clicked, so the text box can take
        // focus and input.
        categories.Items.Add(new MenuItem
        {
            Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { label, box } },
            StaysOpenOnClick = true,
        });
        menu.Items.Add(categories);

        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Loc.T("library.menu.delete"), () => library.DeleteSongs(targets)));
    }

    /// <summary>
    /// Shares its name with the WPF type, so inside this class MenuItem(...) calls this helper
    /// while new MenuItem { } creates the control.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Categories is the song's own list, so its rows only re-read it through the view.</summary>
    private static void RefreshCategories(IEnumerable<SongItem> targets)
    {
        // GetDefaultView returns the view WPF binds through for that collection, so refreshing it
        // makes bound rows re-enumerate the list that was changed in place.
        foreach (var target in targets)
            CollectionViewSource.GetDefaultView(target.Categories).Refresh();
    }

    // ---- NAS --------------------------------------------------------------

    private void OnAddSiteClick(object sender, RoutedEventArgs e) => ShowSiteDialog(null);

    /// <summary>
    /// Clicks that don't come from a site row's context menu, and rows without a SiteId, are
    /// ignored.
    /// </summary>
    private void OnEditSiteClick(object sender, RoutedEventArgs e)
    {
        // The menu is shared by the site rows, so the row comes from where it opened.
        if (sender is MenuItem
            { Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: LibrarySidebarItem { SiteId: { } id } } } })
            ShowSiteDialog(Library.Nas.FindSite(id));
    }

    /// <summary>
    /// Modal and owned by this window. The dialog writes the site through the library itself, so
    /// its result is not inspected here.
    /// </summary>
    private void ShowSiteDialog(Core.Library.NasSite? site) =>
        new NasSiteDialog(Library, site) { Owner = this }.ShowDialog();

    private void OnNasItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: NasBrowserItem item })
            Library.Nas.OpenItem(item);
    }

    private void OnNasPlayClick(object sender, RoutedEventArgs e)
    {
        // Acts on the primary selected item only. Nothing happens when no row is selected.
        if (NasList.SelectedItem is NasBrowserItem item)
            Library.Nas.Play(item);
    }

    private void OnNasPlayFolderClick(object sender, RoutedEventArgs e) => Library.Nas.PlayFolder();

    /// <summary>
    /// The selection is copied into a list before the download starts, so later selection changes
    /// don't affect it. The task is discarded rather than awaited.
    /// </summary>
    private void OnNasDownloadClick(object sender, RoutedEventArgs e) =>
        _ = Library.Nas.DownloadAsync(NasList.SelectedItems.Cast<NasBrowserItem>().ToList());

    // ---- profile ----------------------------------------------------------

    /// <summary>A new output folder changes what the library lists.</summary>
    private void OnSaveSettingsClick(object sender, RoutedEventArgs e)
    {
        // The refresh runs only when Save reports success and is not awaited. The ?. skips it if
        // no shell has been set yet.
        if (_settings.Save())
            _ = _shell?.Library.RefreshAsync();
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedValue must be a string language code. Any other value, including null, is
        // ignored.
        if (LanguageBox.SelectedValue is string code)
            LocalizationService.Instance.SetLanguage(code);
    }
}
