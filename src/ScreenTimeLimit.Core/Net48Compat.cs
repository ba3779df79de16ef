#if NETFRAMEWORK
// net48 only: what the .NET 10 build of Core uses and .NET Framework lacks, and Polyfill does not add.
// The tray runs this build under Mono; the agent never does.
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>net48 has no regex source generator: the attribute only carries the pattern, and
    /// <see cref="ScreenTimeLimit.Core.GeneratedRegexes"/> builds the regex from it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace ScreenTimeLimit.Core
{
    internal static class GeneratedRegexes
    {
        private static readonly Dictionary<MethodBase, Regex> Built = new();

        /// <summary>The regex the attribute on <paramref name="method"/> of <paramref name="owner"/> names.</summary>
        public static Regex Of(Type owner, [CallerMemberName] string method = "")
        {
            var info = owner.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!;
            lock (Built)
            {
                if (!Built.TryGetValue(info, out var regex))
                {
                    var attribute = info.GetCustomAttribute<GeneratedRegexAttribute>()!;
                    Built[info] = regex = new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
                }
                return regex;
            }
        }
    }

    public static partial class LogRedactor
    {
        private static partial Regex Secret() => GeneratedRegexes.Of(typeof(LogRedactor));
    }

    public static partial class AgentErrorReporting
    {
        private static partial Regex UserProfilePath() => GeneratedRegexes.Of(typeof(AgentErrorReporting));
        private static partial Regex Email() => GeneratedRegexes.Of(typeof(AgentErrorReporting));
    }

    /// <summary>Members net48 lacks, as C# 14 extension members, so the shared code reads the same.</summary>
    internal static class Net48Extensions
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }

        extension(Guid guid)
        {
            public bool TryWriteBytes(Span<byte> destination, bool bigEndian, out int bytesWritten)
            {
                bytesWritten = 0;
                if (destination.Length < 16) return false;
                var bytes = guid.ToByteArray();
                if (bigEndian)
                {
                    // ToByteArray writes the first three fields little-endian.
                    Array.Reverse(bytes, 0, 4);
                    Array.Reverse(bytes, 4, 2);
                    Array.Reverse(bytes, 6, 2);
                }
                bytes.CopyTo(destination);
                bytesWritten = 16;
                return true;
            }
        }

        extension(TimeSpan)
        {
            public static double operator /(TimeSpan dividend, TimeSpan divisor) => (double)dividend.Ticks / divisor.Ticks;
        }

        extension(HttpRequestException exception)
        {
            /// <summary>net48's exception carries no status code.</summary>
            public HttpStatusCode? StatusCode => null;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler slices an array (<c>array[..8]</c>) through this member, which net48's
    /// RuntimeHelpers lacks; Core's own declaration is the one it binds to.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
#endif
