/*
 * Wraps one NAS listing entry for the browser list. Folders carry no Song; files get a remote Song
 * at construction, and it is rebuilt when tags arrive. Download state moves through
 * SetDownloadProgress, SetDownloaded and SetDownloadFailed, each setting the flags together so the
 * row shows one state at a time. The current and queued markers are set from outside.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Library;

namespace PotatoMusic.App.ViewModels;

/// <summary>NAS 浏览列表中的一行：文件夹，或带远程 Song 的音频文件。</summary>
public sealed class NasBrowserItem : ObservableObject
{
    private Song? _song;
    private ImageSource? _thumbnail;
    private bool _isCurrent;
    private bool _isQueued;
    private bool _isDownloading;
    private bool _isDownloaded;
    private bool _downloadFailed;
    private double _downloadProgress;

    public NasBrowserItem(NasEntry entry, Guid siteId)
    {
        Entry = entry;
        // Files get an untagged Song at once; folders keep a null Song.
        if (!entry.IsDirectory)
            _song = CreateSong(entry, siteId, null);
    }

    public NasEntry Entry { get; }
    public string Name => Entry.Name;
    public bool IsDirectory => Entry.IsDirectory;

    /// <summary>Null for folders.</summary>
    public Song? Song => _song;

    public string DisplayTitle => _song?.DisplayTitle ?? Name;
    public string SubtitleText => _song?.SubtitleText ?? "";
    public string DurationText => _song?.DurationText ?? "";

    public ImageSource? Thumbnail => _thumbnail;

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

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetField(ref _isDownloading, value);
    }

    public bool IsDownloaded
    {
        get => _isDownloaded;
        private set => SetField(ref _isDownloaded, value);
    }

    public bool DownloadFailed
    {
        get => _downloadFailed;
        private set => SetField(ref _downloadFailed, value);
    }

    /// <summary>0..1.</summary>
    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => SetField(ref _downloadProgress, value);
    }

    public void SetDownloadProgress(double fraction)
    {
        // The fraction is clamped to 0..1 and any earlier failure is cleared, so a retry shows as
        // downloading again.
        DownloadProgress = Math.Clamp(fraction, 0, 1);
        DownloadFailed = false;
        IsDownloading = true;
    }

    public void SetDownloaded()
    {
        IsDownloading = false;
        // Forced to 1 so a finished row shows full even if the last reported progress was lower.
        DownloadProgress = 1;
        IsDownloaded = true;
    }

    public void SetDownloadFailed()
    {
        IsDownloading = false;
        // Progress resets to 0, and the failure flag stays set until the next progress report
        // clears it.
        DownloadProgress = 0;
        DownloadFailed = true;
    }

    /// <summary>
    /// Song is immutable, so the tags produce a new Song with the same Id; a queue still holding
    /// the old instance keeps matching by Id.
    /// </summary>
    public void ApplyMetadata(FlacMetadata metadata)
    {
        // Folders have no Song and return here; the site id comes from the existing Song.
        if (_song is not { RemoteSiteId: { } siteId })
            return;
        // The new Song hashes the same site and upper-cased path, so its Id matches the old one;
        // paths that differ only in letter case on one site also share an Id. The duration is
        // total samples over sample rate, so 8,820,000 samples at 44,100 Hz is 200 seconds, and it
        // is 0 without a positive rate.
        _song = CreateSong(Entry, siteId, metadata);
        OnPropertyChanged(nameof(Song));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(SubtitleText));
        OnPropertyChanged(nameof(DurationText));
    }

    public void SetThumbnail(ImageSource thumbnail)
    {
        _thumbnail = thumbnail;
        // Thumbnail has no setter, so this method raises the change notification itself.
        OnPropertyChanged(nameof(Thumbnail));
    }

    /// <summary>
    /// The Id is derived from site and path, so a reloaded listing matches the song that is
    /// playing or queued.
    /// </summary>
    private static Song CreateSong(NasEntry entry, Guid siteId, FlacMetadata? metadata) => new()
    {
        Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(
            siteId.ToString("N") + "/" + entry.RelativePath.ToUpperInvariant()))),
        RelativePath = entry.RelativePath,
        FileTime = entry.Modified,
        Title = metadata?.Title ?? "",
        Artist = metadata?.Artist ?? "",
        Album = metadata?.Album ?? "",
        Duration = metadata is { SampleRate: > 0 } ? metadata.TotalSamples / (double)metadata.SampleRate : 0,
        RemoteSiteId = siteId,
    };
}
