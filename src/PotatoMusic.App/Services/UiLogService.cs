using System.Collections.ObjectModel;
using System.Windows.Threading;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Services;

/// <summary>
/// The recent log for the AirPlay tab. Messages come from any thread; the time is taken when the
/// message is logged and the line is added on the UI thread.
/// </summary>
public sealed class UiLogService : ILogSink
{
    private const int MaxLines = 500;

    private readonly Dispatcher _dispatcher;

    public UiLogService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>Newest last; the oldest lines drop off past MaxLines.</summary>
    public ObservableCollection<string> Lines { get; } = new();

    public void Info(string message) => Add("INFO", message);
    public void Warn(string message) => Add("WARN", message);
    public void Error(string message) => Add("ERROR", message);

    private void Add(string level, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [{level}] {message}";
        _dispatcher.BeginInvoke(() =>
        {
            Lines.Add(line);
            while (Lines.Count > MaxLines)
                Lines.RemoveAt(0);
        });
    }
}
