/*
 * Reads and validates a YAMNet ONNX model manifest. The reader parses a stream as strict JSON and
 * rejects unknown or duplicated properties, missing properties and wrong JSON value kinds. It then
 * passes every field to the record's constructor, which enforces the content rules: schema version
 * 1, no surrounding whitespace, uppercase SHA-256 digests, an HTTPS source URL, bare file names,
 * and fixed input and scores tensor shapes. A JsonException or ArgumentException raised along the
 * way reaches the caller as InvalidDataException, the same type the reader's own checks throw.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

namespace ValdeNo.Adapters.Onnx;

/// <summary>
/// All validation runs in the constructor and every property is get-only, so an instance that
/// exists has passed every check below. The reader builds instances only through this constructor.
/// </summary>
public sealed record YamNetOnnxModelManifest
{
    public YamNetOnnxModelManifest(
        int schemaVersion,
        string modelVersion,
        string sourceModel,
        string sourceUrl,
        string sourceArchiveSha256,
        string sourceCodeCommit,
        YamNetOnnxConverterProvenance converter,
        string modelFile,
        string modelSha256,
        string classMapFile,
        string classMapSha256,
        string productMappingVersion,
        string productMappingSha256,
        YamNetOnnxTensorContract input,
        ImmutableArray<YamNetOnnxOutputContract> outputs,
        string equivalenceReportFile,
        string equivalenceReportSha256,
        string license)
    {
        // The version is checked before any other field, so a manifest of another schema fails
        // with this error rather than with whichever field rule it breaks first.
        if (schemaVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(schemaVersion),
                schemaVersion,
                "Only YAMNet ONNX manifest schema version 1 is supported.");
        }

        SchemaVersion = schemaVersion;
        ModelVersion = RequireCanonicalString(modelVersion, nameof(modelVersion));
        SourceModel = RequireCanonicalString(sourceModel, nameof(sourceModel));
        SourceUrl = RequireHttpsUrl(sourceUrl, nameof(sourceUrl));
        SourceArchiveSha256 = RequireUppercaseSha256(sourceArchiveSha256, nameof(sourceArchiveSha256));
        SourceCodeCommit = RequireCanonicalString(sourceCodeCommit, nameof(sourceCodeCommit));
        // Only null is rejected here; the provenance values themselves are not checked by this
        // record.
        Converter = converter ?? throw new ArgumentNullException(nameof(converter));
        ModelFile = RequireSafeFileName(modelFile, nameof(modelFile));
        ModelSha256 = RequireUppercaseSha256(modelSha256, nameof(modelSha256));
        ClassMapFile = RequireSafeFileName(classMapFile, nameof(classMapFile));
        ClassMapSha256 = RequireUppercaseSha256(classMapSha256, nameof(classMapSha256));
        ProductMappingVersion = RequireCanonicalString(productMappingVersion, nameof(productMappingVersion));
        ProductMappingSha256 = RequireUppercaseSha256(productMappingSha256, nameof(productMappingSha256));
        // The null check must come before ValidateFixedWaveformInput, which reads input.Shape.
        Input = input ?? throw new ArgumentNullException(nameof(input));
        ValidateFixedWaveformInput(input);
        // A default ImmutableArray has no backing array, so IsEmpty or enumeration on it would
        // throw NullReferenceException. Normalising it to Empty lets ValidateOutputs report the
        // missing outputs as an ArgumentException instead.
        var declaredOutputs = outputs.IsDefault ? ImmutableArray<YamNetOnnxOutputContract>.Empty : outputs;
        ValidateOutputs(declaredOutputs);
        // Outputs is stored only after validation has confirmed exactly one "scores" entry, which
        // is what lets ScoresOutput call Single without it throwing.
        Outputs = declaredOutputs;
        EquivalenceReportFile = RequireSafeFileName(equivalenceReportFile, nameof(equivalenceReportFile));
        EquivalenceReportSha256 = RequireUppercaseSha256(equivalenceReportSha256, nameof(equivalenceReportSha256));
        License = RequireCanonicalString(license, nameof(license));
    }

    public int SchemaVersion { get; }

    public string ModelVersion { get; }

    public string SourceModel { get; }

    public string SourceUrl { get; }

    public string SourceArchiveSha256 { get; }

    public string SourceCodeCommit { get; }

    public YamNetOnnxConverterProvenance Converter { get; }

    public string ModelFile { get; }

    public string ModelSha256 { get; }

    public string ClassMapFile { get; }

    public string ClassMapSha256 { get; }

    public string ProductMappingVersion { get; }

    public string ProductMappingSha256 { get; }

    public YamNetOnnxTensorContract Input { get; }

    public ImmutableArray<YamNetOnnxOutputContract> Outputs { get; }

    /// <summary>The single output declared with the "scores" semantic.</summary>
    public YamNetOnnxOutputContract ScoresOutput => Outputs.Single(output =>
        string.Equals(output.Semantic, "scores", StringComparison.Ordinal));

    public string EquivalenceReportFile { get; }

    public string EquivalenceReportSha256 { get; }

    public string License { get; }

    /// <summary>
    /// Rejects null or whitespace first, then requires exactly 64 characters, each in 0-9 or A-F. A
    /// lowercase digest such as one starting "ab" fails, and so does one of 63 characters. On
    /// success the input is returned unchanged.
    /// </summary>
    internal static string RequireUppercaseSha256(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length != 64 || value.Any(character => character is not (
                >= 'A' and <= 'F' or
                >= '0' and <= '9')))
        {
            throw new ArgumentException(
                "A SHA-256 must be exactly 64 uppercase hexadecimal characters.",
                parameterName);
        }

        return value;
    }

    private static void ValidateFixedWaveformInput(YamNetOnnxTensorContract input)
    {
        // Accepted shapes are rank 1 with 15360 or the dynamic -1, or rank 2 with batch -1 or 1
        // and exactly 15360 samples. For example, [2,15360] fails on the batch, [-1,-1] fails on
        // the sample count, and [] or any rank-3 shape falls to the discard arm.
        bool valid = input.Shape switch
        {
            [var sampleCount] => sampleCount is 15360 or -1,
            [var batchSize, var sampleCount] => batchSize is -1 or 1 &&
                sampleCount is 15360,
            _ => false,
        };

        if (!valid)
        {
            throw new ArgumentException(
                "The YAMNet input shape must be [15360], [-1], [1,15360], or [-1,15360].",
                nameof(input));
        }
    }

    private static void ValidateOutputs(ImmutableArray<YamNetOnnxOutputContract> outputs)
    {
        // An empty list arrives here both from an empty JSON array and from a default array
        // normalised in the constructor.
        if (outputs.IsEmpty)
        {
            throw new ArgumentException("The YAMNet ONNX manifest must declare outputs.", nameof(outputs));
        }

        // Ordinal comparison means "Scores" and "scores" count as different semantics, and only
        // the exact lowercase "scores" is treated as the scores output.
        var semantics = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var scoresOutputCount = 0;
        foreach (var output in outputs)
        {
            // The null element check must run before Semantic and Tensor are read; the error names
            // the whole outputs argument.
            ArgumentNullException.ThrowIfNull(output, nameof(outputs));
            // A repeated semantic or a repeated tensor name throws. Because of the short-circuit,
            // the name is not added when the semantic is already a duplicate, which does not
            // matter since the method throws either way.
            if (!semantics.Add(output.Semantic) || !names.Add(output.Tensor.Name))
            {
                throw new ArgumentException(
                    "YAMNet ONNX output semantics and names must be unique.",
                    nameof(outputs));
            }

            if (string.Equals(
                output.Semantic,
                "scores",
                StringComparison.Ordinal))
            {
                scoresOutputCount++;
                // The shape is checked as soon as the scores output is found, so a bad shape is
                // reported even if later outputs are also invalid.
                ValidateScoresShape(output.Tensor.Shape);
            }
        }

        // A second "scores" entry already throws above as a duplicate semantic, so this check in
        // practice catches a manifest with no scores output.
        if (scoresOutputCount != 1)
        {
            throw new ArgumentException(
                "The YAMNet ONNX manifest must declare exactly one scores output.",
                nameof(outputs));
        }
    }

    private static void ValidateScoresShape(ImmutableArray<int> shape)
    {
        // Mirrors the input rule with 521 in place of 15360. [521] and [-1] pass, [1,521] and
        // [-1,521] pass, and [1,-1] fails because a rank-2 class dimension must be exactly 521.
        bool valid = shape switch
        {
            [var classCount] => classCount is 521 or -1,
            [var batchSize, var classCount] => batchSize is -1 or 1 &&
                classCount is 521,
            _ => false,
        };

        if (!valid)
        {
            throw new ArgumentException(
                "The YAMNet scores output shape must be [521], [-1], [1,521], or [-1,521].",
                nameof(shape));
        }
    }

    /// <summary>
    /// Rejects null or whitespace-only values, then any value that differs from its trimmed form.
    /// For example, " v1" or "v1\n" throws, while "v 1" with an inner space passes. On success the
    /// value is returned unchanged.
    /// </summary>
    private static string RequireCanonicalString(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("Manifest strings cannot have leading or trailing whitespace.", parameterName);
        }

        return value;
    }

    private static string RequireHttpsUrl(string value, string parameterName)
    {
        // The canonical-string rule runs first, so surrounding whitespace is reported with that
        // message rather than as a URL error.
        value = RequireCanonicalString(value, parameterName);
        // The value must parse as an absolute URI, be well formed as written (with no characters
        // that would need escaping), and have the https scheme. A relative path or an http URL
        // fails.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.IsWellFormedOriginalString() ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new ArgumentException("The YAMNet source URL must be an absolute HTTPS URL.", parameterName);
        }

        return value;
    }

    private static string RequireSafeFileName(string value, string parameterName)
    {
        value = RequireCanonicalString(value, parameterName);
        // Path.GetFileName strips any directory part that uses the current platform's separators,
        // so a path like "dir/model.onnx" no longer equals itself. The explicit character list
        // also rejects backslashes and other reserved characters on every platform. For example,
        // "a\b" survives GetFileName on Linux but is caught here. "." and ".." are leaves but are
        // excluded by name.
        if (!string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal) ||
            value is "." or ".." ||
            value.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            throw new ArgumentException("A manifest asset reference must be a safe file-name leaf.", parameterName);
        }

        return value;
    }
}

/// <summary>Strict, deterministic reader for the local YAMNet ONNX trust manifest.</summary>
public static class YamNetOnnxModelManifestReader
{
    /// <summary>
    /// The stream must be non-null and readable. Only the JsonDocument is disposed here; the stream
    /// stays with the caller.
    /// </summary>
    public static YamNetOnnxModelManifest Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead)
        {
            throw new ArgumentException("The YAMNet model-manifest stream must be readable.", nameof(stream));
        }

        try
        {
            // Trailing commas and comments make the parse throw JsonException, which is mapped to
            // InvalidDataException below. Nesting deeper than 12 levels is rejected the same way.
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 12,
            });
            var root = document.RootElement;

            // This check only rejects unknown or repeated names at the root. Missing names are
            // caught by RequiredProperty as each argument is read.
            EnsureObjectWithOnlyProperties(root,
            [
                "schemaVersion", "modelVersion", "sourceModel", "sourceUrl", "sourceArchiveSha256",
                "sourceCodeCommit", "converter", "modelFile", "modelSha256", "classMapFile", "classMapSha256",
                "productMappingVersion", "productMappingSha256", "input", "outputs",
                "equivalenceReportFile", "equivalenceReportSha256", "license",
            ]);

            // Arguments are evaluated left to right, so the first missing or mistyped property in
            // this order is the one reported. The reader checks only JSON kinds; content rules
            // such as digest format and shapes come from the constructor, and their
            // ArgumentException is wrapped below.
            return new YamNetOnnxModelManifest(
                RequiredInt32(root, "schemaVersion"),
                RequiredString(root, "modelVersion"),
                RequiredString(root, "sourceModel"),
                RequiredString(root, "sourceUrl"),
                RequiredString(root, "sourceArchiveSha256"),
                RequiredString(root, "sourceCodeCommit"),
                ReadConverter(RequiredProperty(root, "converter")),
                RequiredString(root, "modelFile"),
                RequiredString(root, "modelSha256"),
                RequiredString(root, "classMapFile"),
                RequiredString(root, "classMapSha256"),
                RequiredString(root, "productMappingVersion"),
                RequiredString(root, "productMappingSha256"),
                ReadTensor(RequiredProperty(root, "input")),
                ReadOutputs(RequiredProperty(root, "outputs")),
                RequiredString(root, "equivalenceReportFile"),
                RequiredString(root, "equivalenceReportSha256"),
                RequiredString(root, "license"));
        }
        catch (JsonException jsonException)
        {
            // InvalidDataException thrown by the helper methods is not caught by either clause and
            // reaches the caller unwrapped.
            throw new InvalidDataException(
                "The YAMNet model manifest is not valid strict JSON.", jsonException);
        }
        catch (ArgumentException argumentException)
        {
            throw new InvalidDataException(
                "The YAMNet model manifest violates the V1 contract.", argumentException);
        }
    }

    /// <summary>
    /// Applies the same allowlist rule to the nested object. opset must be an integer, and the
    /// other six provenance fields must be non-empty strings.
    /// </summary>
    private static YamNetOnnxConverterProvenance ReadConverter(JsonElement element)
    {
        EnsureObjectWithOnlyProperties(
            element,
            ["pythonVersion", "tensorflowVersion", "tf2onnxVersion", "onnxVersion", "onnxRuntimeVersion", "opset", "command"]);
        return new(
            RequiredString(element, "pythonVersion"),
            RequiredString(element, "tensorflowVersion"),
            RequiredString(element, "tf2onnxVersion"),
            RequiredString(element, "onnxVersion"),
            RequiredString(element, "onnxRuntimeVersion"),
            RequiredInt32(element, "opset"),
            RequiredString(element, "command"));
    }

    private static YamNetOnnxTensorContract ReadTensor(JsonElement element)
    {
        EnsureObjectWithOnlyProperties(element, ["name", "elementType", "shape"]);
        // The shape is parsed before name and elementType, so a malformed shape is reported before
        // a missing name.
        var shapeElement = RequiredProperty(element, "shape");
        if (shapeElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("An ONNX tensor shape must be a JSON array.");
        }

        var shape = ImmutableArray.CreateBuilder<int>();
        foreach (var dimension in shapeElement.EnumerateArray())
        {
            // Each dimension must be a JSON number that fits Int32 exactly, so 1.5 or 3e10 fails.
            // Negative values pass here, and the constructor's shape rules decide whether they are
            // allowed.
            if (dimension.ValueKind != JsonValueKind.Number || !dimension.TryGetInt32(out var value))
            {
                throw new InvalidDataException("An ONNX tensor dimension must be a 32-bit integer.");
            }

            shape.Add(value);
        }

        return new(RequiredString(element, "name"), RequiredString(element, "elementType"), shape.ToImmutable());
    }

    /// <summary>
    /// Element order is preserved. An empty array is accepted here and rejected later by the
    /// constructor, surfacing as the V1-contract InvalidDataException.
    /// </summary>
    private static ImmutableArray<YamNetOnnxOutputContract> ReadOutputs(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The YAMNet ONNX outputs value must be a JSON array.");
        }

        var outputs = ImmutableArray.CreateBuilder<YamNetOnnxOutputContract>();
        foreach (var outputElement in element.EnumerateArray())
        {
            // Each element must be an object carrying only these four keys; a non-object element
            // fails with the generic shape message.
            EnsureObjectWithOnlyProperties(outputElement, ["semantic", "name", "elementType", "shape"]);
            var tensor = new YamNetOnnxTensorContract(
                RequiredString(outputElement, "name"),
                RequiredString(outputElement, "elementType"),
                ReadShape(outputElement));
            outputs.Add(new YamNetOnnxOutputContract(
                RequiredString(outputElement, "semantic"),
                tensor));
        }

        return outputs.ToImmutable();
    }

    /// <summary>
    /// Applies the same dimension rules as ReadTensor to an output element's shape property.
    /// </summary>
    private static ImmutableArray<int> ReadShape(JsonElement element)
    {
        var shapeElement = RequiredProperty(element, "shape");
        if (shapeElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("An ONNX tensor shape must be a JSON array.");
        }

        var shape = ImmutableArray.CreateBuilder<int>();
        foreach (var dimension in shapeElement.EnumerateArray())
        {
            if (dimension.ValueKind != JsonValueKind.Number || !dimension.TryGetInt32(out var value))
            {
                throw new InvalidDataException("An ONNX tensor dimension must be a 32-bit integer.");
            }

            shape.Add(value);
        }

        return shape.ToImmutable();
    }

    /// <summary>
    /// Lookup is by exact, case-sensitive name. Every caller has already confirmed the element is
    /// an object, which TryGetProperty requires.
    /// </summary>
    private static JsonElement RequiredProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            throw new InvalidDataException($"The YAMNet model manifest is missing '{propertyName}'.");
        }

        return value;
    }

    private static string RequiredString(JsonElement element, string propertyName)
    {
        var value = RequiredProperty(element, propertyName);
        // A JSON null, number or whitespace-only string fails here. Surrounding whitespace around
        // real text passes and is rejected later by the constructor.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException(
                $"The YAMNet model manifest property '{propertyName}' must be a non-empty string.");
        }

        return value.GetString()!;
    }

    private static int RequiredInt32(JsonElement element, string propertyName)
    {
        var value = RequiredProperty(element, propertyName);
        // Strings such as "1" are rejected by kind, and numbers outside the Int32 range or with a
        // fraction like 1.5 fail TryGetInt32.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var integer))
        {
            throw new InvalidDataException(
                $"The YAMNet model manifest property '{propertyName}' must be a 32-bit integer.");
        }

        return integer;
    }

    /// <summary>
    /// Only checks that the value is an object, that no name repeats, and that every name is
    /// allowed. It does not check that required names are present.
    /// </summary>
    private static void EnsureObjectWithOnlyProperties(JsonElement element, params string[] allowedProperties)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The YAMNet model manifest contains an unexpected JSON value shape.");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Enumerating the object yields every occurrence of a repeated name, so a name seen
            // twice is caught here with ordinal comparison.
            if (!seen.Add(property.Name))
            {
                throw new InvalidDataException(
                    $"The YAMNet model manifest property '{property.Name}' is duplicated.");
            }

            if (!allowedProperties.Contains(property.Name, StringComparer.Ordinal))
            {
                throw new InvalidDataException($"Unknown YAMNet model-manifest property '{property.Name}'.");
            }
        }
    }
}
