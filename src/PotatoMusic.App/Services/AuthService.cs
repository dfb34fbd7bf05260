/*
 * Talks to the purchase backend in JSON: it exchanges Apple or Google sign-in results for
 * sessions, checks a session, reads Pro status, creates a checkout and activates a purchase, and
 * reports failures as AuthException. Each public call builds its body and hands it to SendAsync,
 * which adds the version headers and an optional bearer token, sends on the shared HttpClient and
 * returns the raw body for any status other than 401. The caller then parses that body itself;
 * session responses go through DecodeSession, which falls back to the server's own error text
 * through Unparsable. ApiBase is computed once, when the class is first used, so POTATO_SERVER has
 * to be set before then.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Models;

namespace PotatoMusic.App.Services;

/// <summary>
/// Carries an AuthErrorKind next to a message that is already localized, so callers can branch on
/// the kind and show the message as it is.
/// </summary>
public sealed class AuthException : Exception
{
    public AuthException(AuthErrorKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    public AuthErrorKind Kind { get; }
}

/// <summary>
/// Wire contract for the purchase backend. Everything lives under one base URL and every endpoint
/// speaks JSON. Requests never block the UI: callers await these off the main thread.
/// </summary>
public static class AuthService
{
    public static readonly string ApiBase = Server("https://potato-store.example/purchase/api");
    public const string ProProductId = "com.example.potatomusic.pro";
    public const string AppleClientId = "YOUR_APPLE_CLIENT_ID";
    public const string GoogleIosClientId = "YOUR_GOOGLE_IOS_CLIENT_ID.apps.googleusercontent.com";
    public const string GoogleServerClientId = "YOUR_GOOGLE_SERVER_CLIENT_ID.apps.googleusercontent.com";
    public const string BundleId = "com.example.potatomusic";
    private const string ApiVersion = "2.0";
    private const string ClientVersion = "1.2.2 (build 6)";

    /// <summary>
    /// With POTATO_SERVER set (e.g. http://127.0.0.1:5080) the URL keeps its path and takes that
    /// scheme, host and port instead; unset, the URL is returned as it is.
    /// </summary>
    public static string Server(string url) =>
        Environment.GetEnvironmentVariable("POTATO_SERVER") is { Length: > 0 } server
            ? server.TrimEnd('/') + new Uri(url).PathAndQuery
            : url;

    // Keeps one connection alive across status polls. A fresh client per request would reopen TLS
    // every two seconds while waiting in the browser, which burns battery and gets throttled.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Read on every access, so each request carries the UI language in force at the moment the
    /// body is built.
    /// </summary>
    public static string Language => LocalizationService.Instance.CurrentLanguageCode;

    /// <summary>The callback URL registered with Apple. Apple redirects this page together with the authorization code.</summary>
    public static string AppleRedirectUri => ApiBase + "/auth/apple/callback";

    public static async Task<AuthSession> ExchangeAppleAsync(string code)
    {
        // Apple exchange sends no bearer token; the one-time code in the body is the only
        // credential.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["code"] = code,
            ["language"] = Language,
            ["country"] = Country
        });
        var text = await SendAsync("/auth/apple/exchange", HttpMethod.Post, body, token: null).ConfigureAwait(false);
        return DecodeSession(text);
    }

    public static async Task<AuthSession> CheckAsync(string token)
    {
        var text = await SendAsync("/auth/check", HttpMethod.Get, null, token).ConfigureAwait(false);
        return DecodeSession(text);
    }

    public static async Task<AuthSession> ExchangeGoogleAsync(string idToken)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["identityToken"] = idToken,
            ["bundleId"] = BundleId,
            ["language"] = Language,
            ["country"] = Country
        });
        var text = await SendAsync("/auth/google", HttpMethod.Post, body, token: null).ConfigureAwait(false);
        return DecodeSession(text);
    }

    public static async Task<bool> FetchProAsync(string token)
    {
        // Only a 401 is rejected by SendAsync, so any other error status reaches the parser below
        // and fails there as Unparsable unless its body has isPro.
        var text = await SendAsync("/user/pro-status?productId=" + ProProductId, HttpMethod.Get, null, token).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A missing isPro is a parse failure, but a present non-true value (false, null, a
            // string) reads as not Pro.
            if (!doc.RootElement.TryGetProperty("isPro", out var isPro))
                throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable"));
            return isPro.ValueKind == JsonValueKind.True;
        }
        catch (AuthException) { throw; }
        catch (Exception) { throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable")); }
    }

    public static async Task<string> CreateCheckoutAsync(string email)
    {
        // A blank or whitespace email sends an empty JSON object, not an empty email field.
        var body = string.IsNullOrWhiteSpace(email) ? "{}" : JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["email"] = email
        });
        var text = await SendAsync("/purchase/checkout", HttpMethod.Post, body, token: null).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var url = root.TryGetProperty("checkoutUrl", out var urlElement) ? urlElement.GetString() : null;
            // No usable checkoutUrl means the server refused; its message, if it is a non-blank
            // string, is shown instead of the generic text.
            if (string.IsNullOrWhiteSpace(url))
            {
                var serverMessage = root.TryGetProperty("message", out var messageElement)
                    && messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString() : null;
                throw new AuthException(AuthErrorKind.Unparsable,
                    string.IsNullOrWhiteSpace(serverMessage) ? Loc.T("error.auth.unparsable") : serverMessage);
            }
            return url;
        }
        catch (AuthException) { throw; }
        catch (Exception) { throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable")); }
    }

    public static async Task<ActivationResult> ActivateAsync(string token, string jwt)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["token"] = token
        });
        var text = await SendAsync("/purchase/activate", HttpMethod.Post, body, jwt).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // GetProperty throws when status is absent, which the catch below turns into
            // Unparsable; a JSON null status becomes "".
            var status = root.GetProperty("status").GetString() ?? "";
            var message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString() ?? "" : "";
            return new ActivationResult(status, message);
        }
        catch (Exception) { throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable")); }
    }

    private static async Task<string> SendAsync(string path, HttpMethod method, string? jsonBody, string? token)
    {
        Uri uri;
        // A malformed base, for example a POTATO_SERVER value without a scheme, fails here as
        // BadUrl before any request is built.
        try { uri = new Uri(ApiBase + path); }
        catch (Exception) { throw new AuthException(AuthErrorKind.BadUrl, Loc.T("error.auth.bad_url")); }

        using var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("X-Api-Version", ApiVersion);
        request.Headers.TryAddWithoutValidation("Client-Version", ClientVersion);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
        // Null or empty token means an unauthenticated call, so no Authorization header is sent at
        // all.
        if (!string.IsNullOrEmpty(token))
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

        HttpResponseMessage response;
        // The 20-second client timeout surfaces here as a cancellation exception, so a timeout is
        // reported as Network with the exception text.
        try { response = await Http.SendAsync(request).ConfigureAwait(false); }
        catch (Exception ex) { throw new AuthException(AuthErrorKind.Network, Loc.T("error.auth.network", ex.Message)); }

        using (response)
        {
            // Only 401 is turned into an error here; every other status, including 4xx and 5xx,
            // returns its body for the caller to parse.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new AuthException(AuthErrorKind.Unauthorized, Loc.T("error.auth.unauthorized"));
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An exchange response without a token is a refusal, not a session. The server's own message is
    /// surfaced rather than a generic parse failure so the user sees the actual reason.
    /// </summary>
    private static AuthSession DecodeSession(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var token = root.TryGetProperty("token", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.String
                ? tokenElement.GetString() : null;
            // A missing, non-string or empty token is treated as a refusal and routed through
            // Unparsable to pick up the server's reason.
            if (string.IsNullOrEmpty(token))
                throw Unparsable(root);

            // userId is kept only when it is a JSON number that fits in a long; a string or
            // fractional value becomes null rather than failing.
            long? userId = root.TryGetProperty("userId", out var idElement)
                && idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt64(out var idValue) ? idValue : null;
            var email = root.TryGetProperty("email", out var emailElement) && emailElement.ValueKind == JsonValueKind.String ? emailElement.GetString() : null;
            var firstLogin = ParseDate(root, "firstLoginAt");
            // serverTime is required, unlike firstLoginAt; a session whose serverTime is absent or
            // unreadable is rejected.
            var server = ParseDate(root, "serverTime") ?? throw Unparsable(root);
            return new AuthSession(token, userId, email, firstLogin, server);
        }
        catch (AuthException) { throw; }
        catch (Exception) { throw new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable")); }
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw Unparsable(root)" and can use it inside
    /// a ?? expression.
    /// </summary>
    private static AuthException Unparsable(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            // Checked in this order and the first non-blank string wins: a body with both "error"
            // and "message" shows "message".
            foreach (var name in new[] { "message", "error_description", "error" })
            {
                if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return new AuthException(AuthErrorKind.Unparsable, Loc.T("error.login_failed", value.GetString()));
            }
        }
        return new AuthException(AuthErrorKind.Unparsable, Loc.T("error.auth.unparsable"));
    }

    /// <summary>Timestamps carry a numeric offset (+08:00), which the invariant culture parses directly.</summary>
    private static DateTimeOffset? ParseDate(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Tried first; it accepts ISO 8601 forms such as "2024-01-02T03:04:05Z" as well as offset
        // forms.
        if (DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            return parsed;
        // Fallback for millisecond timestamps with an offset, such as "...T10:00:00.123+08:00";
        // anything matching neither format yields null.
        if (DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.fffzzz",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            return parsed;
        return null;
    }

    private static string Country
    {
        get
        {
            // Falls back to an empty country when the current region can't be resolved, so the
            // request still goes out.
            try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch (Exception) { return ""; }
        }
    }
}
