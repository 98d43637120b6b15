using System.Globalization;
using System.Text.Json;

namespace PridaLia.Desktop;

/// <summary>The server no longer knows the session; the user has to sign in again.</summary>
public sealed class SessionExpiredException(string message) : Exception(message);

/// <summary>Tolerant readers for the server's JSON.</summary>
public static class ApiExtensions
{
    private static bool TryProp(JsonElement e, string name, out JsonElement v)
    {
        v = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out v);
    }

    /// <summary>A number, or a string holding one (invariant culture); null otherwise.</summary>
    private static double? Number(JsonElement e, string name)
    {
        if (!TryProp(e, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        return null;
    }

    /// <summary>A string's value, or the raw text of a number or bool; the fallback otherwise.</summary>
    public static string Str(this JsonElement e, string name, string fallback)
    {
        if (!TryProp(e, name, out var v)) return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? fallback,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => fallback,
        };
    }

    public static int Int(this JsonElement e, string name, int fallback) => Number(e, name) is double d ? (int)d : fallback;

    public static double Dbl(this JsonElement e, string name, double fallback) => Number(e, name) ?? fallback;

    public static double? NullableDouble(this JsonElement e, string name) => Number(e, name);

    public static long LongId(this JsonElement e, string name) => Number(e, name) is double d ? (long)d : 0;

    /// <summary>True/false, or a number where non-zero is true; the fallback otherwise.</summary>
    public static bool Bool(this JsonElement e, string name, bool fallback)
    {
        if (!TryProp(e, name, out var v)) return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.GetDouble() != 0,
            _ => fallback,
        };
    }

    /// <summary>A string id as it is, a numeric id as its text; "" otherwise.</summary>
    public static string IdString(this JsonElement e, string name)
    {
        if (!TryProp(e, name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }
}
