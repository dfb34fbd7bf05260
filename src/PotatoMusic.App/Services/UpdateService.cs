using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Loc = PotatoMusic.App.Localization.Loc;

namespace PotatoMusic.App.Services;

/// <summary>The release feed's answer: {version, notes, url}.</summary>
public sealed record UpdateInfo(string Version, string? Notes, string Url);

/// <summary>
/// Checks the release feed, downloads the installer to the temp folder and hands over to it.
/// </summary>
public sealed class UpdateService
{
    private static readonly Version AssemblyVersion = typeof(UpdateService).Assembly.GetName().Version!;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Major.minor.build of this build, e.g. 1.2.2.</summary>
    public static string CurrentVersion => AssemblyVersion.ToString(3);

    /// <summary>The latest release, or null when it is not newer than this build.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        // The feed's property names are camelCase; ReadFromJsonAsync matches them by default.
        var info = await Http.GetFromJsonAsync<UpdateInfo>(AuthService.ApiBase + "/app/latest").ConfigureAwait(false);
        return info is not null && Version.Parse(info.Version) > AssemblyVersion ? info : null;
    }

    /// <summary>Reports the downloaded fraction 0..1 when the size is known; returns the installer's path.</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var name = Path.GetFileName(Uri.UnescapeDataString(new Uri(info.Url).AbsolutePath));
        var path = Path.Combine(Path.GetTempPath(),
            string.IsNullOrEmpty(name) ? $"PotatoMusic-{info.Version}-setup.exe" : name);
        var total = response.Content.Headers.ContentLength;

        await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                done += read;
                if (total > 0)
                    progress.Report((double)done / total.Value);
            }
        }
        progress.Report(1.0);
        return path;
    }

    /// <summary>
    /// Starts the installer and shuts the app down so the installer can replace it. Closing the main
    /// window takes App's exit path, which disposes the shell before it shuts down; Shutdown alone
    /// would end the app while that disposal is still awaited.
    /// </summary>
    public async Task InstallAsync(string installerPath, IProgress<string> progress)
    {
        progress.Report(Loc.T("update.installing"));
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        await Application.Current.Dispatcher.InvokeAsync(() => Application.Current.MainWindow?.Close());
    }
}
