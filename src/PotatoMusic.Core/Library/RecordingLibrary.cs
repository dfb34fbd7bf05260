/*
 * Chooses the output .flac path for each recording segment inside one directory. The name comes
 * from the track, or from the PCM file's creation time when there is no track name. A counter is
 * added whenever that name is already taken on disk.
 */
using PotatoMusic.Core.Capture;

namespace PotatoMusic.Core.Library;

/// <summary>录音输出目录：为每段录音挑一个不与已有文件重名的 .flac 路径。</summary>
public sealed class RecordingLibrary
{
    readonly string _outputDir;

    public RecordingLibrary(string outputDir) => _outputDir = outputDir;

    public void EnsureOutputDir() => Directory.CreateDirectory(_outputDir);

    /// <summary>以曲目名命名（非法字符替换为 _），没有曲目名时用录音时间；重名时加 " (2)"、" (3)"…</summary>
    public string DestinationPath(TrackInfo? track, string pcmPath)
    {
        // Characters are mapped one by one, so a display name "AC/DC - T.N.T?" becomes "AC_DC -
        // T.N.T_".
        var name = track?.DisplayName is { Length: > 0 } display
            ? string.Concat(display.Select(c => InvalidChars.Contains(c) ? '_' : c)).Trim()
            : File.GetCreationTime(pcmPath).ToString("yyyy-MM-dd HH-mm-ss");
        var path = Path.Combine(_outputDir, name + ".flac");
        // The counter starts at 2, so the first clash gives "name (2).flac", the next "name
        // (3).flac", and so on until a free name is found.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(_outputDir, $"{name} ({n}).flac");
        return path;
    }

    /// <summary>Windows 文件名不允许的字符，在任何系统上都替换，文件拷到 Windows 也能用。</summary>
    static readonly HashSet<char> InvalidChars = [.. Path.GetInvalidFileNameChars(), .. "<>:\"/\\|?*"];
}
