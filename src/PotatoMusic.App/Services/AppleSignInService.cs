using PotatoMusic.App.Localization;
using Loc = PotatoMusic.App.Localization.Loc;

namespace PotatoMusic.App.Services;

public static class AppleSignInService
{
    private static readonly string AuthorizeEndpoint = AuthService.Server("https://appleid.apple.com/auth/authorize");
    public const string Scheme = "potato";
    public const string CallbackHost = "apple-login";

    public static string BuildAuthorizeUrl(string state) => OAuthHelpers.BuildUrl(
        AuthorizeEndpoint,
        ("client_id", "YOUR-APPLE-SERVICES-ID"),
        ("redirect_uri", AuthService.AppleRedirectUri),
        ("response_type", "code"),
        ("response_mode", "form_post"),
        ("scope", "name email"),
        ("state", state));

    public static string ParseCallback(Uri callback, string? expectedState)
    {
        var returnedState = OAuthHelpers.GetQueryValue(callback, "state");
        // A null or empty expected state always fails, so callbacks that arrive when no Apple
        // login is pending are rejected. The comparison is ordinal and case-sensitive.
        if (string.IsNullOrEmpty(expectedState) || !string.Equals(returnedState, expectedState, StringComparison.Ordinal))
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.state_mismatch"));

        var error = OAuthHelpers.GetQueryValue(callback, "error");
        // Any error parameter fails the login before the code is looked at, even if a code is also
        // present.
        if (error is not null)
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.apple_web_failed"));
        var code = OAuthHelpers.GetQueryValue(callback, "code");
        if (string.IsNullOrEmpty(code))
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.apple_web_failed"));
        return code;
    }
}
