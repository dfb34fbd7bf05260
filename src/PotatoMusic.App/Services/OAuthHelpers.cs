using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PotatoMusic.App.Services;

public static class OAuthHelpers
{
    /// <summary>Random bytes as unpadded base64url.</summary>
    public static string RandomState(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// PKCE pair: a 43-character verifier and its S256 challenge (base64url of SHA-256 over the
    /// verifier's ASCII).
    /// </summary>
    public static (string Verifier, string Challenge) CreatePkce()
    {
        var verifier = RandomState(32);
        return (verifier, Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    public static string BuildUrl(string endpoint, params (string Key, string Value)[] query) =>
        endpoint + "?" + string.Join("&",
            query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>The decoded value of the first parameter with that name, or null.</summary>
    public static string? GetQueryValue(Uri uri, string name) =>
        HttpUtility.ParseQueryString(uri.Query).GetValues(name)?.FirstOrDefault();

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
