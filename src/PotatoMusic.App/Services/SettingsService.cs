using System.Text.Json;
using System.Text.Json.Serialization;
using PotatoMusic.App.Models;
using Log = PotatoMusic.Core.Support.Log;

namespace PotatoMusic.App.Services;

// settings.json：集中配置目录 %LocalAppData%\PotatoMusic 下的应用设置；account.json 与 NAS 站点也放在这里。
public sealed class SettingsService
{
    /// <summary>
    /// Named literals let the NaN window position of the desktop lyrics round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private readonly string _path;

    public SettingsService()
    {
        ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PotatoMusic");
        _path = Path.Combine(ConfigDir, "settings.json");
        Current = Load();
    }

    public string ConfigDir { get; }

    public AppSettings Current { get; }

    /// <summary>
    /// A missing or corrupt file gives the defaults.
    /// </summary>
    private AppSettings Load()
    {
        if (!File.Exists(_path)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Log.Warn($"读取设置失败，使用默认设置: {ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// A failed write is logged and the settings stay in memory for this run.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            // Written to a temp file first so an interrupted write cannot leave half a file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
            File.Move(tmp, _path, true);
        }
        catch (Exception ex)
        {
            Log.Warn($"保存设置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// OutputDir, else Music in the config folder; the folder is created.
    /// </summary>
    public string ResolveOutputDir()
    {
        var dir = string.IsNullOrWhiteSpace(Current.OutputDir)
            ? Path.Combine(ConfigDir, "Music")
            : Current.OutputDir;
        Directory.CreateDirectory(dir);
        return dir;
    }
}
