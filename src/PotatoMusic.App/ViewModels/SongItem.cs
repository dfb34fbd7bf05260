/*
 * Wraps a library Song for list binding, adding current and queued flags and a thumbnail that is
 * loaded on first use. The file path is resolved once against the library root when the item is
 * built and is then reused for the artwork.
 */
using System.Text.Json;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Models;
using System.Windows.Media;
using PotatoMusic.App.Services;
using Log = PotatoMusic.Core.Support.Log;
using PotatoMusic.Core.Library;

namespace PotatoMusic.App.ViewModels;

public sealed class SongItem : ObservableObject
{
    private readonly string _path;
    private bool _isCurrent;
    private bool _isQueued;
    private ImageSource? _artwork;
    private bool _artworkLoaded;

    public SongItem(Song song, string libraryRoot)
    {
        Song = song;
        // Resolved once; Artwork reads this path instead of resolving it again.
        _path = song.ResolvePath(libraryRoot);
    }

    public Song Song { get; }
    public string DisplayTitle => Song.DisplayTitle;
    public string SubtitleText => Song.SubtitleText;
    public string DurationText => Song.DurationText;
    public IReadOnlyList<string> Categories => Song.Categories;

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetField(ref _isCurrent, value);
    }

    public bool IsQueued
    {
        get => _isQueued;
        set => SetField(ref _isQueued, value);
    }

    /// <summary>
    /// Categories hands out the Song's own list, so code that changes that list must call this to
    /// refresh bindings.
    /// </summary>
    public void NotifyCategoriesChanged() => OnPropertyChanged(nameof(Categories));

    public ImageSource? Artwork
    {
        get
        {
            if (!_artworkLoaded)
            {
                // The flag is set before loading, so a null thumbnail counts as loaded and is not
                // retried; the size passed is 72.
                _artworkLoaded = true;
                _artwork = ArtworkCache.LoadThumbnail(_path, 72);
            }
            return _artwork;
        }
    }
}
