/*
 * The receiver lifecycle states; the AirPlay view model enables Start only in Idle and Stop only
 * in Running.
 */
namespace PotatoMusic.App.Services;

public enum ReceiverPhase
{
    Idle,
    Starting,
    Running,
    Stopping
}
