using System.Security.Cryptography;
using System.Text;

namespace ScreenTimeLimit.Core;

/// Signs the *exact* raw bytes of the body (never a parsed-then-reserialized document),
/// because a single byte of difference breaks verification.
public sealed class HmacSigner
{
    private readonly string _deviceSecret;

    public HmacSigner(string deviceSecret) => _deviceSecret = deviceSecret;

    public (string Signature, string Timestamp, string Nonce) Sign(string body)
    {
        var timestamp = DateTime.UtcNow.ToString("o");
        var nonce = Guid.NewGuid().ToString("N");
        return (Compute(_deviceSecret, body, timestamp, nonce), timestamp, nonce);
    }

    public static string Compute(string deviceSecret, string body, string timestamp, string nonce)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(deviceSecret));
        // Body, timestamp and nonce are joined with no separator, so the verifier must concatenate
        // them in exactly this order.
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(body + timestamp + nonce));
        // Lowercase hex, always 64 characters for SHA-256.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
