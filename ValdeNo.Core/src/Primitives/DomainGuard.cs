/*
 * Shared argument guards: each one either returns a normalized value or throws an exception that
 * names the parameter.
 */
namespace ValdeNo.Core.Primitives;

internal static class DomainGuard
{
    public static string Required(string? value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // After the throw helper the value is non-null, and it is trimmed, so " a " becomes "a".
        return value.Trim();
    }

    /// <summary>
    /// Whitespace-only input collapses to null rather than to an empty string.
    /// </summary>
    public static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public static void Finite(double value, string parameterName)
    {
        // Rejects NaN and both infinities.
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "The value must be finite.");
        }
    }

    public static DateTimeOffset Utc(DateTimeOffset value, string parameterName)
    {
        // Only the offset is checked, so the same instant given with a +02:00 offset is rejected,
        // not converted.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The timestamp must use a UTC offset.", parameterName);
        }

        return value;
    }
}
