/*
 * Sends every message to each registered sink in the order the sinks were added.
 */
namespace PotatoMusic.Core.Support;

/// <summary>
/// 全局日志：每条消息发给所有已登记的 sink；抛异常的 sink 跳过，不影响其他 sink。
/// </summary>
public static class Log
{
    static readonly object _lock = new();
    static ILogSink[] _sinks = [];

    public static void AddSink(ILogSink sink)
    {
        // Adding builds a new array instead of changing the old one, so Emit, which reads _sinks
        // without the lock, iterates an array that no later AddSink alters.
        lock (_lock) _sinks = [.. _sinks, sink];
    }

    public static void Info(string message) => Emit(message, static (s, m) => s.Info(m));
    public static void Warn(string message) => Emit(message, static (s, m) => s.Warn(m));
    public static void Error(string message) => Emit(message, static (s, m) => s.Error(m));

    static void Emit(string message, Action<ILogSink, string> write)
    {
        foreach (var sink in _sinks)
        {
            try { write(sink, message); } catch { /* 坏 sink 不影响其他 sink */ }
        }
    }
}
