/*
 * Immutable login session: token, optional user details and the server's time.
 */
namespace PotatoMusic.App.Models;

public sealed record AuthSession(
    string Token,
    long? UserId,
    string? Email,
    DateTimeOffset? FirstLoginAt,
    DateTimeOffset ServerTime);
