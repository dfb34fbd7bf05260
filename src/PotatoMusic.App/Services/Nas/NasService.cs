using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Services.Nas;

public sealed class NasException : Exception
{
    public NasException(string message) : base(message) { }
    public NasException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// NAS 站点（nas-sites.json，密码经 DPAPI 按当前用户加密）与 SMB 访问。所有远程访问都走 UNC 路径，
/// 先由 NetworkShare 建立会话；出错统一经 NetworkShare.Translate 转成 NasException。
/// </summary>
public sealed class NasService : IDisposable
{
    private readonly string _path;
    /// <summary>Replaced as a whole on every change, so readers on pool threads need no lock.</summary>
    private List<StoredSite> _stored = [];
    /// <summary>
    /// Cancelled (not disposed) on Dispose, so running work stops with the app and a late call sees
    /// a cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>Password holds the DPAPI-protected bytes in base64, or "" for none.</summary>
    private sealed record StoredSite(NasSite Site, string Password);

    public NasService(SettingsService settings)
    {
        _path = Path.Combine(settings.ConfigDir, "nas-sites.json");
        try
        {
            if (File.Exists(_path))
                _stored = JsonSerializer.Deserialize<List<StoredSite>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn("读取 NAS 站点失败: " + ex.Message);
        }
    }

    public IReadOnlyList<NasSite> Sites => _stored.Select(s => s.Site).ToList();

    public NasSite? FindSite(Guid id) => _stored.FirstOrDefault(s => s.Site.Id == id)?.Site;

    /// <summary>Adds the site, or replaces the one with the same Id.</summary>
    public void SaveSite(NasSite site, string password)
    {
        var protectedPassword = password.Length == 0 ? "" : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        var sites = _stored.ToList();
        var index = sites.FindIndex(s => s.Site.Id == site.Id);
        // An edit with the password left empty keeps the stored one.
        if (index >= 0) sites[index] = new StoredSite(site, password.Length == 0 ? sites[index].Password : protectedPassword);
        else sites.Add(new StoredSite(site, protectedPassword));
        Store(sites);
    }

    public void RemoveSite(Guid id) => Store(_stored.Where(s => s.Site.Id != id).ToList());

    public Task<List<string>> ListSharesAsync(string host, string username, string password) =>
        Run(_ => NetworkShare.ListShares(host, username, password), "nas.error.shares_failed",
            CancellationToken.None);

    /// <summary>Folders and audio files directly under the path (relative to the share root).</summary>
    public Task<List<NasEntry>> ListDirectoryAsync(Guid siteId, string relativePath, CancellationToken ct) =>
        Run(token =>
        {
            var site = Connect(siteId);
            var folder = NasPath.NormalizeRelative(relativePath);
            var entries = new List<NasEntry>();
            foreach (var info in new DirectoryInfo(UncPath(site, folder)).EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                var isDirectory = info is DirectoryInfo;
                if (!isDirectory && !MusicLibrary.AudioExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase))
                    continue;
                entries.Add(new NasEntry
                {
                    Name = info.Name,
                    RelativePath = NasPath.Combine(folder, info.Name),
                    IsDirectory = isDirectory,
                    Size = info is FileInfo file ? file.Length : 0,
                    Modified = info.LastWriteTime,
                });
            }
            return entries;
        }, "nas.error.list_failed", ct);

    /// <summary>Tags and stream info without the picture; null when the file is not FLAC.</summary>
    public Task<FlacMetadata?> ReadMetadataAsync(Guid siteId, NasEntry entry, CancellationToken ct) =>
        Run(_ =>
        {
            using var stream = OpenRead(siteId, entry);
            return FlacMetadataReader.ReadBasic(stream);
        }, "nas.error.read_failed", ct);

    public Task<byte[]?> ReadArtworkAsync(Guid siteId, NasEntry entry, CancellationToken ct) =>
        Run(_ =>
        {
            using var stream = OpenRead(siteId, entry);
            return FlacMetadataReader.Read(stream)?.Artwork;
        }, "nas.error.read_failed", ct);

    /// <summary>
    /// Copies the file into the library root under its own name (" (2)", " (3)"… when taken) and
    /// returns the local path. Progress is the fraction copied, 0..1; a cancelled or failed copy
    /// leaves no partial file behind.
    /// </summary>
    public Task<string> DownloadAsync(Guid siteId, NasEntry entry, string libraryRoot,
        IProgress<double>? progress, CancellationToken ct) =>
        Run(token =>
        {
            using var source = OpenRead(siteId, entry);
            Directory.CreateDirectory(libraryRoot);
            var name = Path.GetFileNameWithoutExtension(entry.Name);
            var extension = Path.GetExtension(entry.Name);
            var target = Path.Combine(libraryRoot, entry.Name);
            for (var n = 2; File.Exists(target); n++)
                target = Path.Combine(libraryRoot, $"{name} ({n}){extension}");

            try
            {
                using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                var buffer = new byte[256 * 1024];
                var total = source.Length;
                long copied = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    destination.Write(buffer, 0, read);
                    copied += read;
                    if (total > 0) progress?.Report((double)copied / total);
                }
            }
            catch
            {
                try { File.Delete(target); } catch (IOException) { }
                throw;
            }
            progress?.Report(1);
            return target;
        }, "nas.error.download_failed", ct);

    /// <summary>UNC path of a remote song, with the site's session opened first.</summary>
    public string ResolveAudioPath(Song song)
    {
        try
        {
            var site = Connect(song.RemoteSiteId ?? Guid.Empty);
            return UncPath(site, song.RelativePath);
        }
        catch (Exception ex)
        {
            throw NetworkShare.Translate(ex, "nas.error.open_failed");
        }
    }

    public void Dispose() => _shutdown.Cancel();

    private void Store(List<StoredSite> sites)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(sites));
        _stored = sites;
    }

    private NasSite Connect(Guid siteId)
    {
        var stored = _stored.FirstOrDefault(s => s.Site.Id == siteId)
            ?? throw new NasException(Localization.Loc.T("nas.error.site_missing"));
        var password = stored.Password.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(stored.Password), null, DataProtectionScope.CurrentUser));
        NetworkShare.EnsureConnected(stored.Site, password);
        return stored.Site;
    }

    private FileStream OpenRead(Guid siteId, NasEntry entry)
    {
        var site = Connect(siteId);
        return new FileStream(UncPath(site, entry.RelativePath), FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>Host and share are trimmed the way NetworkShare trims them for the session.</summary>
    private static string UncPath(NasSite site, string relativePath)
    {
        var path = $@"\\{site.Host.Trim()}\{site.Share.Trim().Trim('/')}";
        var relative = NasPath.NormalizeRelative(relativePath);
        return relative.Length == 0 ? path : path + @"\" + relative.Replace('/', '\\');
    }

    /// <summary>
    /// Runs blocking SMB work on the pool with the caller's token joined to shutdown; cancellation
    /// passes through as is, anything else becomes a NasException with the given prefix.
    /// </summary>
    private async Task<T> Run<T>(Func<CancellationToken, T> work, string prefixKey, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        var token = linked.Token;
        return await Task.Run(() =>
        {
            try
            {
                return work(token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw NetworkShare.Translate(ex, prefixKey);
            }
        }, token).ConfigureAwait(false);
    }
}
