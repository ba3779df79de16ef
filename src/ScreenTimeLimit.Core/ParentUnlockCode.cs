using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ScreenTimeLimit.Core;

/// <summary>
/// The parent unlock code, v2: eight digits from an HMAC over the time
/// window, the granted minutes and the child.
/// </summary>
public static class ParentUnlockCode
{
    /// <summary>A code is good for the 10-minute window it was computed in,
    /// plus the previous window to tolerate clock skew.</summary>
    public const int WindowSeconds = 600;

    public const int Digits = 8;

    /// <summary>Minutes a code can grant.</summary>
    public const int MinMinutes = 5;
    public const int MaxMinutes = 480;
    public const int StepMinutes = 5;

    private const string Domain = "unlock-v2";

    public static long Window(DateTimeOffset at)
        => at.ToUnixTimeSeconds() / WindowSeconds;

    public static string Compute(byte[] key, long counter, int minutes, Guid childId)
    {
        if (!IsValidMinutes(minutes))
        {
            throw new ArgumentOutOfRangeException(nameof(minutes), minutes,
                $"{MinMinutes}..{MaxMinutes} in steps of {StepMinutes}");
        }
        // domain | 0 | window BE64 | minutes BE16 | child GUID big-endian bytes
        var domain = Encoding.ASCII.GetBytes(Domain);
        // The byte at index domain.Length is never written, so the new array's zero serves as the
        // separator between the domain and the window.
        var message = new byte[domain.Length + 1 + 8 + 2 + 16];
        domain.CopyTo(message, 0);
        BinaryPrimitives.WriteInt64BigEndian(message.AsSpan(domain.Length + 1), counter);
        // IsValidMinutes caps minutes at 480, so the cast to ushort never truncates.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(domain.Length + 9), (ushort)minutes);
        childId.TryWriteBytes(message.AsSpan(domain.Length + 11), bigEndian: true, out _);

        var mac = HMACSHA256.HashData(key, message);
        // The low nibble gives an offset of 0..15, so offset + 4 always stays within the 32-byte
        // MAC.
        int offset = mac[^1] & 0x0F;
        // Clearing the top bit keeps the value non-negative; mod 10^8 with D8 keeps leading zeros,
        // e.g. 42 becomes "00000042".
        uint value = BinaryPrimitives.ReadUInt32BigEndian(mac.AsSpan(offset, 4)) & 0x7FFF_FFFF;
        return (value % 100_000_000).ToString("D8");
    }

    /// <summary>The minutes the code grants, or null when it does not match.
    /// Compares every candidate so the time taken does not depend on the
    /// user's input.</summary>
    public static int? Match(byte[] key, long counter, Guid childId, string code)
    {
        int? matched = null;
        // There are 96 candidates, 5 to 480. If two minute values yield the same code, the larger
        // one is returned.
        for (int minutes = MinMinutes; minutes <= MaxMinutes; minutes += StepMinutes)
        {
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Compute(key, counter, minutes, childId)),
                    Encoding.ASCII.GetBytes(code)))
            {
                matched = minutes;
            }
        }
        return matched;
    }

    public static bool IsValidMinutes(int minutes) =>
        minutes is >= MinMinutes and <= MaxMinutes && minutes % StepMinutes == 0;

    /// <summary>
    /// The input after spaces and dashes are removed, or null when what
    /// remains is not exactly eight digits.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        if (typed is null)
        {
            return null;
        }
        var digits = typed.Where(c => c is not (' ' or '-')).ToArray();
        return digits is { Length: Digits } && digits.All(char.IsAsciiDigit)
            ? new string(digits)
            : null;
    }

    /// <summary>
    /// Expects at least four characters, e.g. "12345678" becomes "1234-5678".
    /// </summary>
    public static string Format(string code) => code[..4] + "-" + code[4..];
}
