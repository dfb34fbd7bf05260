/*
 * Receives log messages at three levels: info, warning and error.
 */
namespace PotatoMusic.Core.Support;

public interface ILogSink
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}
