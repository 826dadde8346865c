/*
 * Validates a persisted output route for one render leg and produces a SHA-256 fingerprint from
 * its fields. GetFingerprintFields supplies the values in a fixed order, and CanonicalHash.Compute
 * length-prefixes the text of each value before hashing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponsePreparedOutputRoute(
    Guid RenderLegId,
    int Ordinal,
    string RequestedOutputEndpoint,
    string FrozenOutputEndpointSnapshot,
    string? ResolvedOutputEndpoint,
    long EndpointSelectionGeneration,
    string? FallbackReason,
    string? ResolvedEndpointConfigurationFingerprint)
{
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(RenderLegId, nameof(RenderLegId));
        ArgumentOutOfRangeException.ThrowIfNegative(Ordinal);
        SoundResponseRuleRevisionRecord.Require(RequestedOutputEndpoint, nameof(RequestedOutputEndpoint));
        SoundResponseRuleRevisionRecord.Require(FrozenOutputEndpointSnapshot, nameof(FrozenOutputEndpointSnapshot));
        ArgumentOutOfRangeException.ThrowIfNegative(EndpointSelectionGeneration);
        // The resolved endpoint and its configuration fingerprint are either both null or both
        // set.
        if ((ResolvedOutputEndpoint is null) != (ResolvedEndpointConfigurationFingerprint is null))
        {
            throw new ArgumentException("A resolved output route requires both endpoint identity and configuration fingerprint.");
        }

        if (ResolvedOutputEndpoint is not null)
        {
            SoundResponseRuleRevisionRecord.Require(ResolvedOutputEndpoint, nameof(ResolvedOutputEndpoint));
            SoundResponseRuleRevisionRecord.Require(
                ResolvedEndpointConfigurationFingerprint,
                nameof(ResolvedEndpointConfigurationFingerprint));
        }
    }

    /// <summary>
    /// This order is part of the hash input, and null fields stay in as entries.
    /// </summary>
    internal object?[] GetFingerprintFields() =>
    [
        RenderLegId,
        Ordinal,
        RequestedOutputEndpoint,
        FrozenOutputEndpointSnapshot,
        ResolvedOutputEndpoint,
        EndpointSelectionGeneration,
        FallbackReason,
        ResolvedEndpointConfigurationFingerprint
    ];
}

public static class CanonicalHash
{
    public static string Compute(params object?[] values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            // Guid, int, long and similar IFormattable values use invariant culture, so the hash
            // does not depend on the current culture.
            var text = value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString();
            if (text is null)
            {
                // Null becomes "-1:", so it hashes differently from an empty string, which becomes
                // "0:".
                builder.Append("-1:");
                continue;
            }

            // The length prefix keeps value boundaries unambiguous. For example, "ab","c" gives
            // "2:ab1:c" while "a","bc" gives "1:a2:bc".
            builder.Append(text.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(text);
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
