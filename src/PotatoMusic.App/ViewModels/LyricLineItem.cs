/*
 * One lyric line in a list: the text is fixed, and IsActive raises change notifications so the
 * view can highlight the current line.
 */
using PotatoMusic.App.Infrastructure;

namespace PotatoMusic.App.ViewModels;

public sealed class LyricLineItem : ObservableObject
{
    private bool _isActive;

    public LyricLineItem(string text)
    {
        Text = text;
    }

    public string Text { get; }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }
}
