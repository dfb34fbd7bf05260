/*
 * Names the four license states; Unverified is the default value because it is the first member.
 */
namespace PotatoMusic.App.Models;

public enum LicenseStatusKind
{
    Unverified,
    Trial,
    Licensed,
    Expired
}
