/*
 * The three repeat settings for playback, named Off, All and One.
 */
namespace PotatoMusic.App.ViewModels;

public enum PlaybackRepeatMode
{
    Off,
    All,
    One
}
