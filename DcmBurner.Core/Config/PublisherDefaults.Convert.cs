using System.Text.Json;

namespace DcmBurner.Core.Config;

public static partial class PublisherDefaults
{
    /// <summary>The overlay value as the property's type, or null when it does not fit that type.</summary>
    private static object? Convert(Type type, JsonElement value)
    {
        try
        {
            if (type == typeof(string))
                return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (type == typeof(bool))
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
            if (type == typeof(int))
                return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null;
            if (type == typeof(long))
                return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var l) ? l : null;
            if (type == typeof(double))
                return value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
            if (type.IsEnum)
                return value.ValueKind == JsonValueKind.String && Enum.TryParse(type, value.GetString(), true, out var e)
                       && Enum.IsDefined(type, e!) ? e : null;
            return value.Deserialize(type);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }
}
