/*
 * Names the three main tabs; Library is the default value because it is the first member.
 */
namespace PotatoMusic.App.Models;

public enum MainTab
{
    Library,
    AirPlay,
    Profile
}
