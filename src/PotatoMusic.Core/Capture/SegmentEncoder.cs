/*
 * Turns a closed segment's PCM file into a FLAC in the recording library, writes its tags and an
 * optional lyrics sidecar, marks it in the music library when one is given, and deletes the PCM.
 * It returns the FLAC path, or null when the segment is skipped or fails. The PCM is deleted on
 * success, when the format is unknown and when no frames were encoded; when an exception is
 * caught, only the FLAC output is deleted.
 */
using PotatoMusic.Core.Library;
using PotatoMusic.Core.Lyrics;
using PotatoMusic.Core.Support;

namespace PotatoMusic.Core.Capture;

/// <summary>段编码器：PCM → FLAC + 标签 + 歌词 + 移动到曲库。</summary>
public sealed class SegmentEncoder
{
    readonly RecordingLibrary _library;
    readonly MusicLibrary? _musicLibrary;
    /// <summary>
    /// Asked only for a segment that carries no format of its own; each segment is encoded in the
    /// format its PCM was written in.
    /// </summary>
    readonly Func<AudioFormat?> _formatProvider;

    public SegmentEncoder(RecordingLibrary library, Func<AudioFormat?> formatProvider,
                          MusicLibrary? musicLibrary = null)
    {
        _library = library;
        _formatProvider = formatProvider;
        _musicLibrary = musicLibrary;
    }

    /// <returns>输出路径，或 null</returns>
    public string? Encode(ClosedSegment segment)
    {
        var pcm = segment.PcmPath;
        // A missing PCM file means null, with nothing else touched.
        if (!File.Exists(pcm)) return null;
        var format = segment.Format ?? _formatProvider();
        if (format == null)
        {
            Log.Warn($"跳过 {Path.GetFileName(pcm)}：音频格式未知");
            TryDelete(pcm);
            return null;
        }
        _library.EnsureOutputDir();
        // The destination is derived from the segment's track and its PCM path; EnsureOutputDir
        // runs first.
        var dest = _library.DestinationPath(segment.Track, pcm);
        try
        {
            var frames = FlacEncoder.EncodeFile(pcm, dest, format);
            // The encoder returns a frame count. Zero or fewer means no usable audio, so both
            // files are removed.
            if (frames <= 0)
            {
                Log.Warn($"跳过 {Path.GetFileName(pcm)}：无有效音频帧");
                TryDelete(dest);
                TryDelete(pcm);
                return null;
            }
            FlacTagger.Write(segment.Track, dest);
            if (!string.IsNullOrWhiteSpace(segment.Lyrics))
                LyricsStore.Write(segment.Lyrics!, LyricsStore.SidecarPath(dest));
            // The PCM is deleted only after the FLAC, tags and lyrics sidecar are written.
            TryDelete(pcm);
            // 记录本程序录制的文件
            if (_musicLibrary != null)
            {
                // The library stores paths relative to its root and is saved after each recorded
                // file.
                var rel = Path.GetRelativePath(_musicLibrary.Root, dest);
                _musicLibrary.MarkRecorded(rel);
                _musicLibrary.Save();
            }
            // For example, 441000 frames at 44100 Hz gives 10 s.
            var seconds = frames / (double)format.SampleRate;
            Log.Info($"✔ 已保存 {Path.GetFileName(dest)}（{seconds:0.#}s，{format}）");
            return dest;
        }
        catch (Exception e)
        {
            // Catches exceptions from encoding, tagging, the sidecar and the library update; the
            // partial FLAC is removed.
            Log.Error($"编码失败 {Path.GetFileName(pcm)}: {e.Message}");
            TryDelete(dest);
            return null;
        }
    }

    static void TryDelete(string path)
    {
        // Delete failures are swallowed so cleanup never replaces the original outcome.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* 忽略 */ }
    }
}
