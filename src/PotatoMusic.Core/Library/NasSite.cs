/*
 * Holds connection settings for one NAS share under a stable Id, and shows Host/Share as the
 * display name when Name is empty.
 */
namespace PotatoMusic.Core.Library;

/// <summary>一个 NAS 共享。密码不在这里，由 NasService 保管。</summary>
public sealed class NasSite
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Share { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>共享内作为根的文件夹（相对共享根，/ 分隔）。</summary>
    public string RootDir { get; set; } = "";

    public string DisplayName => Name.Length > 0 ? Name : $"{Host}/{Share}";
}
