using System.Text;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Lightweight helpers for text extracted from evidence — kept out of the Core domain on purpose.
/// </summary>
public static class LocalEvidenceContent
{
    /// <summary>Safe UTF-8 preview of leading bytes (best-effort decode).</summary>
    public static string PreviewPlainText(ReadOnlyMemory<byte> leadingBytes, int maxChars = 512)
    {
        // Returns empty rather than throwing when there is nothing to decode or the limit is zero
        // or negative.
        if (leadingBytes.IsEmpty || maxChars <= 0)
            return string.Empty;
        var span = leadingBytes.Span;
        try
        {
            // Encoding.UTF8 replaces invalid sequences instead of throwing, so a cut-off multibyte
            // character at the buffer end becomes a replacement character.
            var decoded = Encoding.UTF8.GetString(span);
            return decoded.Length <= maxChars ? decoded : decoded[..maxChars];
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }
}
