// Stand-in for the sign-in service and the signing service API: the OTP it accepts (RFC 6238).
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SigningBackend;

/// <summary>TOTP of RFC 6238: HMAC-SHA-1, 30-second steps, 6 digits, base32 secret.</summary>
public static class Totp
{
    public const string DefaultSecret = "JBSWY3DPEHPK3PXP";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Compute(string base32Secret, DateTimeOffset time)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hmac = HMACSHA1.HashData(DecodeBase32(base32Secret), counter);
        var offset = hmac[^1] & 0x0F;
        var value = (BinaryPrimitives.ReadInt32BigEndian(hmac.AsSpan(offset, 4)) & 0x7FFFFFFF) % 1_000_000;
        return value.ToString("D6");
    }

    /// <summary>Accepts the code of the current and of the previous step.</summary>
    public static bool Verify(string base32Secret, string? code, DateTimeOffset now)
        => !string.IsNullOrEmpty(code)
            && (code == Compute(base32Secret, now) || code == Compute(base32Secret, now.AddSeconds(-30)));

    private static byte[] DecodeBase32(string secret)
    {
        var output = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var character in secret.ToUpperInvariant().Where(c => c != '=' && !char.IsWhiteSpace(c)))
        {
            var index = Base32Alphabet.IndexOf(character);
            if (index < 0)
            {
                throw new FormatException($"'{character}' is not a base32 character.");
            }

            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }

        return output.ToArray();
    }
}
