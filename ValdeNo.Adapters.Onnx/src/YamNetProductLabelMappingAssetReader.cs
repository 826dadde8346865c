/*
 * Parses a product-label mapping from strict JSON that allows no comments, no trailing commas, no
 * nesting deeper than 8, and no unknown or duplicated properties. The root must carry schema
 * version 1, non-empty strings, an uppercase SHA-256 of the class map, an unmapped disposition of
 * UnknownHighNoise and an array of entries. Each entry needs an index from 0 to 520, a label and a
 * concrete category. JSON errors and ArgumentException are both reported as InvalidDataException,
 * so callers handle one exception type.
 */
using System.Collections.Immutable;
using System.Text.Json;
using ValdeNo.Application.Classification;

namespace ValdeNo.Adapters.Onnx;

public static class YamNetProductLabelMappingAssetReader
{
    private const int SupportedSchemaVersion = 1;
    private const int YamNetClassCount = 521;

    /// <summary>
    /// The caller keeps ownership of the stream; only the parsed document is disposed here.
    /// </summary>
    public static ProductLabelMapping Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead)
        {
            throw new ArgumentException("The product-label mapping stream must be readable.", nameof(stream));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });

            JsonElement root = document.RootElement;
            // Unknown and duplicated names are rejected first. Missing properties are caught later
            // by the Required helpers.
            EnsureObjectWithOnlyProperties(
                root,
                "schemaVersion",
                "mappingVersion",
                "sourceProvenance",
                "sourceClassMapSha256",
                "unmappedDisposition",
                "entries");

            int schemaVersion = RequiredInt32(root, "schemaVersion");
            if (schemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidDataException($"Unsupported product-label mapping schema version {schemaVersion}.");
            }

            string mappingVersion = RequiredString(root, "mappingVersion");
            string sourceProvenance = RequiredString(root, "sourceProvenance");
            string sourceClassMapSha256 = RequiredSha256(root, "sourceClassMapSha256");
            // The class-map digest is appended to the provenance, giving for example "src;
            // class-map-sha256=" followed by the 64 hex digits.
            sourceProvenance += "; class-map-sha256=" + sourceClassMapSha256;
            string disposition = RequiredString(root, "unmappedDisposition");
            // Only the exact enum name matches, compared with case.
            if (!string.Equals(disposition, nameof(ProductSoundCategory.UnknownHighNoise), StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unmapped YAMNet classes must use UnknownHighNoise; they cannot be silently discarded or relabelled as a source.");
            }

            JsonElement entriesElement = RequiredProperty(root, "entries");
            if (entriesElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The product-label mapping entries value must be an array.");
            }

            var entries = ImmutableArray.CreateBuilder<ProductLabelMappingEntry>();
            // An empty array is accepted and yields a mapping with no entries.
            foreach (JsonElement entryElement in entriesElement.EnumerateArray())
            {
                EnsureObjectWithOnlyProperties(entryElement, "sourceClassIndex", "sourceLabel", "category");
                int sourceClassIndex = RequiredInt32(entryElement, "sourceClassIndex");
                // Valid indices run from 0 to 520, matching the 521 YAMNet classes.
                if (sourceClassIndex < 0 || sourceClassIndex >= YamNetClassCount)
                {
                    throw new InvalidDataException($"YAMNet source class index {sourceClassIndex} is outside the supported 0..{YamNetClassCount - 1} range.");
                }

                string sourceLabel = RequiredString(entryElement, "sourceLabel");
                string categoryName = RequiredString(entryElement, "category");
                // TryParse alone would also accept numeric strings such as "3"; the name
                // round-trip allows only the exact declared name, and UnknownHighNoise is excluded.
                if (!Enum.TryParse<ProductSoundCategory>(categoryName, ignoreCase: false, out ProductSoundCategory category)
                    || !Enum.IsDefined(category)
                    || !string.Equals(Enum.GetName(category), categoryName, StringComparison.Ordinal)
                    || category == ProductSoundCategory.UnknownHighNoise)
                {
                    throw new InvalidDataException($"'{categoryName}' is not a concrete product sound category.");
                }

                entries.Add(new ProductLabelMappingEntry(sourceClassIndex, sourceLabel, category));
            }

            return new ProductLabelMapping(mappingVersion, sourceProvenance, entries.ToImmutable(), default);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The product-label mapping asset is not valid strict JSON.", exception);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("The product-label mapping asset violates the mapping contract.", exception);
        }
    }

    private static JsonElement RequiredProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            throw new InvalidDataException($"The product-label mapping asset is missing '{propertyName}'.");
        }

        return value;
    }

    private static string RequiredString(JsonElement element, string propertyName)
    {
        JsonElement value = RequiredProperty(element, propertyName);
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"The product-label mapping property '{propertyName}' must be a non-empty string.");
        }

        // Whitespace-only values were rejected above, and surrounding spaces are trimmed, so "  a
        // " becomes "a".
        return value.GetString()!.Trim();
    }

    private static int RequiredInt32(JsonElement element, string propertyName)
    {
        JsonElement value = RequiredProperty(element, propertyName);
        // TryGetInt32 fails for fractional values like 1.5 and for values outside the int range
        // like 3000000000.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
        {
            throw new InvalidDataException($"The product-label mapping property '{propertyName}' must be a 32-bit integer.");
        }

        return result;
    }

    private static string RequiredSha256(JsonElement element, string propertyName)
    {
        string value = RequiredString(element, propertyName);
        // The value must be exactly 64 characters drawn from 0-9 and A-F, so lowercase hex is
        // rejected.
        if (value.Length != 64 || value.Any(static character => !(character is >= '0' and <= '9' or >= 'A' and <= 'F')))
        {
            throw new InvalidDataException($"The product-label mapping property '{propertyName}' must be an uppercase SHA-256 hex digest.");
        }

        return value;
    }

    /// <summary>
    /// Walks every property, including repeated ones, so duplicates are caught. Names are matched
    /// ordinally, so "SchemaVersion" counts as unknown.
    /// </summary>
    private static void EnsureObjectWithOnlyProperties(JsonElement element, params string[] allowedProperties)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Each product-label mapping value must use the expected JSON object shape.");
        }

        var seenProperties = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!seenProperties.Add(property.Name))
            {
                throw new InvalidDataException($"The product-label mapping property '{property.Name}' is duplicated.");
            }

            if (Array.IndexOf(allowedProperties, property.Name) < 0)
            {
                throw new InvalidDataException($"Unknown product-label mapping property '{property.Name}'.");
            }
        }
    }
}
