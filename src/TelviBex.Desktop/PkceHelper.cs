/*
 * Creates PKCE values: a random verifier and its S256 challenge, both as unpadded URL-safe base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace VirtualToken.Desktop;

internal static class PkceHelper
{
    public static string GenerateCodeVerifier()
    {
        // 64 random bytes encode to 86 characters, inside the 43–128 length PKCE allows for a
        // verifier.
        Span<byte> bytes = stackalloc byte[64];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    public static string GenerateCodeChallenge(string codeVerifier)
    {
        var bytes = Encoding.ASCII.GetBytes(codeVerifier);
        // The 32-byte hash encodes to 43 characters once the single '=' pad is trimmed.
        var hash = SHA256.HashData(bytes);
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
