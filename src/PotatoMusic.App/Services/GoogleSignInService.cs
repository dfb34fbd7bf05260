/*
 * Runs Google sign-in in three steps. BuildAuthorizeUrl makes the browser URL that carries the
 * state and the PKCE challenge. ParseCallback checks the redirect and takes out the code.
 * ExchangeCodeAsync posts the code and the verifier to the token endpoint and gets back an
 * id_token. The caller must keep the state and the verifier between these calls, since the class
 * stores only its endpoints and one shared HttpClient. Every failure comes out as an AuthException
 * with a localized message.
 */
using System.Net.Http;
using System.Text.Json;
using Loc = PotatoMusic.App.Localization.Loc;

namespace PotatoMusic.App.Services;

/// <summary>
/// Google sign-in as an installed app: authorization code with PKCE, returned on the custom
/// scheme. The id_token from the exchange is what the backend verifies.
/// </summary>
public static class GoogleSignInService
{
    private static readonly string AuthorizeEndpoint = AuthService.Server("https://accounts.google.com/o/oauth2/v2/auth");
    private static readonly string TokenEndpoint = AuthService.Server("https://oauth2.googleapis.com/token");
    private const string RedirectUri = AccountService.GoogleCallbackScheme + ":/oauth2redirect";

    /// <summary>
    /// One client serves every exchange; a token request that stalls fails after 20 seconds and is
    /// reported as a Network error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string BuildAuthorizeUrl(string state, string challenge) => OAuthHelpers.BuildUrl(
        AuthorizeEndpoint,
        ("client_id", AuthService.GoogleIosClientId),
        ("redirect_uri", RedirectUri),
        ("response_type", "code"),
        ("scope", "openid email profile"),
        ("code_challenge", challenge),
        ("code_challenge_method", "S256"),
        ("state", state));

    /// <summary>Same rules as AppleSignInService.ParseCallback.</summary>
    public static string ParseCallback(Uri callback, string? expectedState)
    {
        var returnedState = OAuthHelpers.GetQueryValue(callback, "state");
        // The state is checked before anything else, so a callback with a missing or different
        // state is rejected even when it carries a code; a null or empty expected state always
        // fails.
        if (string.IsNullOrEmpty(expectedState) || !string.Equals(returnedState, expectedState, StringComparison.Ordinal))
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.state_mismatch"));

        if (OAuthHelpers.GetQueryValue(callback, "error") is not null)
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.google_web_failed"));
        var code = OAuthHelpers.GetQueryValue(callback, "code");
        if (string.IsNullOrEmpty(code))
            throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.google_web_failed"));
        return code;
    }

    public static async Task<string> ExchangeCodeAsync(string code, string verifier)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = AuthService.GoogleIosClientId,
            ["code_verifier"] = verifier,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = RedirectUri
        });

        HttpResponseMessage response;
        // Any failure to send, including the timeout, becomes a Network error that carries the
        // exception message.
        try { response = await Http.PostAsync(TokenEndpoint, form).ConfigureAwait(false); }
        catch (Exception ex) { throw new AuthException(AuthErrorKind.Network, Loc.T("error.auth.network", ex.Message)); }

        string text;
        using (response)
        {
            // Only 401 gets special handling; the body of any other status is read and parsed
            // below, where its error fields become the message.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new AuthException(AuthErrorKind.Unauthorized, Loc.T("error.auth.unauthorized"));
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        // An AuthException thrown inside this block is rethrown unchanged, while malformed JSON or
        // any other parse failure becomes a generic Unparsable error.
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("id_token", out var token) && token.ValueKind == JsonValueKind.String
                && token.GetString() is { Length: > 0 } idToken)
                return idToken;
            // Google's refusal (e.g. invalid_grant) is shown with its own description.
            var reason = new[] { "error_description", "error" }
                .Select(name => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            // Example: a body that holds both error and error_description shows the description,
            // because that name is tried first; a body with neither as a non-blank string gets the
            // generic unparsable text.
            throw new AuthException(AuthErrorKind.Unparsable,
                reason is null ? Loc.T("error.auth.unparsable") : Loc.T("error.login_failed", reason));
        }
        catch (AuthException) { throw; }
        catch (Exception) { throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable")); }
    }
}
