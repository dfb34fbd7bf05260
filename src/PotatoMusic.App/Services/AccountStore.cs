/*
 * Keeps the session token and user id in memory and mirrors them to a JSON file at the given path.
 * Load fills the properties from the file, Save sets memory first and then writes the file, and
 * Clear empties both. File errors are logged and never thrown, so memory can hold values the file
 * lacks.
 */
using System.IO;
using System.Text.Json;
using Log = PotatoMusic.Core.Support.Log;

namespace PotatoMusic.App.Services;

// account.json：账号系统的本地持久化，保存服务端返回的 token + userId。
public sealed class AccountStore(string path)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string? Token { get; private set; }
    public long? UserId { get; private set; }

    public void Load()
    {
        if (!File.Exists(path)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Each field is read only if it has the expected JSON kind; a wrong kind leaves that
            // property unchanged instead of failing the load.
            if (root.TryGetProperty("authToken", out var token) && token.ValueKind == JsonValueKind.String)
            {
                Token = token.GetString();
            }
            if (root.TryGetProperty("userId", out var uid) && uid.ValueKind == JsonValueKind.Number && uid.TryGetInt64(out var parsed))
            {
                UserId = parsed;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"读取账号信息失败，按未登录处理: {ex.Message}");
            // Unreadable or malformed content resets both values, so the app starts logged out.
            Token = null;
            UserId = null;
        }
    }

    public void Save(string token, long? userId)
    {
        Token = token;
        UserId = userId;
        try
        {
            // 配置落在集中目录，首次保存前确保它存在。
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var payload = new Dictionary<string, object?>
            {
                ["authToken"] = token,
                ["userId"] = userId
            };
            // The file is written to a sibling .tmp file and then moved over the target, so a
            // failure during the write leaves the previous file intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(payload, Options));
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            Log.Warn($"保存账号信息失败: {ex.Message}");
        }
    }

    public void Clear()
    {
        Token = null;
        UserId = null;
        try
        {
            // A missing file is not an error.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warn($"清除账号信息失败: {ex.Message}");
        }
    }
}
