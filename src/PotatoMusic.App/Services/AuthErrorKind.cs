/*
 * Sorts sign-in failures so callers can tell network, rejection, parse and URL errors apart.
 */
namespace PotatoMusic.App.Services;

public enum AuthErrorKind
{
    Network,
    Unauthorized,
    Unparsable,
    BadUrl
}
