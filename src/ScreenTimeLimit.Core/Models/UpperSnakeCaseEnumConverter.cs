/*
 * Enum converter that writes values as upper snake-case strings and also accepts integer values
 * when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenTimeLimit.Core.Models;

public sealed class UpperSnakeCaseEnumConverter<T> : JsonStringEnumConverter<T>
    where T : struct, Enum
{
    public UpperSnakeCaseEnumConverter()
        : base(JsonNamingPolicy.SnakeCaseUpper, allowIntegerValues: true)
    {
    }
}
