/*
 * Activation outcome; IsOk holds when Status equals "ok", ignoring case.
 */
namespace PotatoMusic.App.Models;

public sealed record ActivationResult(string Status, string? Message)
{
    public bool IsOk => string.Equals(Status, "ok", StringComparison.OrdinalIgnoreCase);
}
