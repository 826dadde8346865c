/*
 * Loads the YAMNet assets from one configured directory and checks each asset before use. It
 * resolves the root and reads the manifest, comparing it with a SHA-256 supplied in options, and
 * then parses it. The model comes from an encrypted package when one exists, and is hashed against
 * the manifest after unpacking; otherwise the plain ONNX file is read and hashed. The class map
 * and the equivalence report are then hash-checked, the class map is parsed, and the compiled
 * product mapping is matched against both the manifest and the class map. Asset paths must stay
 * inside the root and open as non-empty regular files. Failures are raised as validation
 * exceptions carrying a failure kind.
 */
using System.Security.Cryptography;
using ValdeNo.Application.Classification;

namespace ValdeNo.Adapters.Onnx;

internal static class YamNetModelAssetLoader
{
    internal const string ManifestFileName = "model-manifest.json";

    public static YamNetVerifiedModelBundle Load(YamNetOnnxRuntimeAdapterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        string rootDirectory = ResolveRootDirectory(options.ModelDirectory);
        // The manifest hash comes from options rather than from the directory. Every later digest
        // is read from the manifest only after this check passes.
        YamNetVerifiedFile manifestAsset = ReadAndVerifyAsset(
            ResolveAssetPath(rootDirectory, ManifestFileName, YamNetModelAssetFailure.ManifestMissing, "model manifest"),
            options.ExpectedManifestSha256,
            YamNetModelAssetFailure.ManifestMissing,
            YamNetModelAssetFailure.ManifestHashMismatch,
            "model manifest");

        YamNetOnnxModelManifest manifest;
        try
        {
            using var manifestStream = new MemoryStream(manifestAsset.Bytes, writable: false);
            manifest = YamNetOnnxModelManifestReader.Read(manifestStream);
        }
        catch (YamNetModelAssetValidationException)
        {
            throw;
        }
        catch (InvalidDataException exception)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ManifestInvalid,
                "The externally pinned YAMNet model manifest is invalid.",
                exception);
        }

        // The names are checked for duplicates before any of them is resolved or read.
        EnsureDistinctAssetNames(manifest);
        // The package name is the manifest's model file with its extension swapped, so "a.onnx"
        // becomes "a.model". Resolving it also confines it to the root, even when the file does
        // not exist.
        string encryptedModelPath = ResolveAssetPath(
            rootDirectory,
            Path.ChangeExtension(manifest.ModelFile, ".model"),
            YamNetModelAssetFailure.ReferencedAssetMissing,
            "encrypted ONNX model package");
        // The plain model path is resolved, and so confined to the root, only when no package file
        // exists; otherwise it stays null.
        string? legacyModelPath = File.Exists(encryptedModelPath) ? null :
            ResolveAssetPath(
            rootDirectory,
            manifest.ModelFile,
            YamNetModelAssetFailure.ReferencedAssetMissing,
            "ONNX model");

        byte[] modelBytes;
        if (File.Exists(encryptedModelPath))
        {
            try
            {
                // The stream is opened and closed at once only to apply the regular-file,
                // non-empty and reparse-point checks before unpacking.
                using (OpenVerifiedAsset(
                    encryptedModelPath,
                    YamNetModelAssetFailure.ReferencedAssetMissing,
                    "encrypted ONNX model package"))
                {
                }

                // The unpacker is given a fixed assembly path inside the root along with the
                // package path.
                string assemblyPath = Path.Combine(rootDirectory, "Lanlemex.ModelVault.dll");
                modelBytes = YamNetAuthenticatedModelPackage.UnpackFile(encryptedModelPath, assemblyPath);
                // ToHexString yields uppercase hex and the comparison is ordinal, so the manifest
                // digest must be uppercase to match.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(modelBytes)), manifest.ModelSha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The authenticated model does not match the pinned model manifest.");
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                throw new YamNetModelAssetValidationException(
                    YamNetModelAssetFailure.ModelPackageInvalid,
                    "The encrypted YAMNet model package is damaged or cannot be authenticated. Reinstall or restore the model package.",
                    exception);
            }
        }
        else
        {
            // legacyModelPath is non-null on this branch because it was resolved when the package
            // file was absent.
            modelBytes = ReadAndVerifyAsset(
                legacyModelPath!,
                manifest.ModelSha256,
                YamNetModelAssetFailure.ReferencedAssetMissing,
                YamNetModelAssetFailure.ReferencedAssetHashMismatch,
                "ONNX model").Bytes;
        }

        YamNetVerifiedFile classMapAsset = ReadAndVerifyAsset(
            ResolveAssetPath(rootDirectory, manifest.ClassMapFile, YamNetModelAssetFailure.ReferencedAssetMissing, "YAMNet class map"),
            manifest.ClassMapSha256,
            YamNetModelAssetFailure.ReferencedAssetMissing,
            YamNetModelAssetFailure.ReferencedAssetHashMismatch,
            "YAMNet class map");
        // The equivalence report is only hash-checked; its bytes are discarded.
        _ = ReadAndVerifyAsset(
            ResolveAssetPath(rootDirectory, manifest.EquivalenceReportFile, YamNetModelAssetFailure.ReferencedAssetMissing, "YAMNet equivalence report"),
            manifest.EquivalenceReportSha256,
            YamNetModelAssetFailure.ReferencedAssetMissing,
            YamNetModelAssetFailure.ReferencedAssetHashMismatch,
            "YAMNet equivalence report");

        YamNetClassMap classMap;
        try
        {
            using var classMapStream = new MemoryStream(classMapAsset.Bytes, writable: false);
            // The class map is parsed from the exact bytes that were hashed, not reread from disk.
            classMap = YamNetClassMapAssetReader.Read(classMapStream);
        }
        catch (YamNetModelAssetValidationException)
        {
            throw;
        }
        catch (InvalidDataException exception)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ClassMapInvalid,
                "The verified YAMNet class-map asset is not a complete canonical 521-class map.",
                exception);
        }

        // The product mapping is checked last because it needs both the parsed manifest and the
        // class map.
        ProductLabelMapping productLabelMapping = VerifyProductMapping(manifest, classMap);
        return new YamNetVerifiedModelBundle(
            new YamNetLoadedModelAssets(
                manifest,
                manifestAsset.Sha256,
                classMap,
                productLabelMapping,
                options.TopK),
            modelBytes);
    }

    /// <summary>
    /// GetFullPath expands relative input against the current directory. Trimming the trailing
    /// separator lets ResolveAssetPath add exactly one. Every failure here is reported as
    /// ManifestMissing.
    /// </summary>
    private static string ResolveRootDirectory(string configuredPath)
    {
        string fullPath;
        try
        {
            fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuredPath));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ManifestMissing,
                "The configured YAMNet model directory is not a valid absolute path.",
                exception);
        }

        if (!Directory.Exists(fullPath))
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ManifestMissing,
                "The configured YAMNet model directory does not exist.");
        }

        try
        {
            // A root that is a reparse point is rejected, so the directory cannot redirect to
            // another location.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new YamNetModelAssetValidationException(
                    YamNetModelAssetFailure.ManifestMissing,
                    "The configured YAMNet model directory cannot be a filesystem reparse point.");
            }
        }
        catch (YamNetModelAssetValidationException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ManifestMissing,
                "The configured YAMNet model directory cannot be inspected safely.",
                exception);
        }

        return fullPath;
    }

    private static string ResolveAssetPath(
        string root,
        string fileName,
        YamNetModelAssetFailure missingFailure,
        string assetDescription)
    {
        // GetFullPath collapses ".." segments, and Combine returns fileName unchanged when it is
        // rooted. With root "/m", "../x" resolves to "/x", which fails the prefix test below.
        string fullPath = Path.GetFullPath(Path.Combine(root, fileName));
        // Comparing against the root plus a separator stops a sibling such as "/m2" from matching
        // root "/m". A filesystem root like "/" already ends with a separator and is used as it
        // is.
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // Windows paths are compared without regard to case, and others are compared exactly.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!fullPath.StartsWith(rootWithSeparator, comparison))
        {
            throw new YamNetModelAssetValidationException(
                missingFailure,
                $"The {assetDescription} path escapes the configured YAMNet model directory.");
        }

        return fullPath;
    }

    /// <summary>
    /// Reads the whole file into memory and then hashes it. The returned bytes are exactly the
    /// bytes that were hashed, so callers parse them without touching the file again.
    /// </summary>
    private static YamNetVerifiedFile ReadAndVerifyAsset(
        string path,
        string expectedSha256,
        YamNetModelAssetFailure missingFailure,
        YamNetModelAssetFailure mismatchFailure,
        string assetDescription)
    {
        byte[] bytes;
        try
        {
            using FileStream file = OpenVerifiedAsset(path, missingFailure, assetDescription);
            using var memory = new MemoryStream();
            file.CopyTo(memory);
            bytes = memory.ToArray();
        }
        catch (YamNetModelAssetValidationException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new YamNetModelAssetValidationException(
                missingFailure,
                $"The {assetDescription} could not be read into the verified model bundle.",
                exception);
        }

        // The digest is uppercase hex compared ordinally, so a lowercase expected value never
        // matches.
        string actualSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(actualSha256, expectedSha256, StringComparison.Ordinal))
        {
            throw new YamNetModelAssetValidationException(
                mismatchFailure,
                $"The {assetDescription} SHA-256 does not match its verified manifest value.");
        }

        return new YamNetVerifiedFile(bytes, actualSha256);
    }

    private static FileStream OpenVerifiedAsset(
        string path,
        YamNetModelAssetFailure missingFailure,
        string assetDescription)
    {
        try
        {
            // File.Exists is false for a directory, so a directory with the asset's name counts as
            // missing, and so does a reparse point.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new YamNetModelAssetValidationException(
                    missingFailure,
                    $"The {assetDescription} is missing or is not a regular file.");
            }

            var fileInfo = new FileInfo(path);
            // A zero-length file is rejected before any stream is opened.
            if (fileInfo.Length <= 0)
            {
                throw new YamNetModelAssetValidationException(
                    missingFailure,
                    $"The {assetDescription} cannot be empty.");
            }

            // FileShare.Read lets other readers open the file but not writers while this stream is
            // open.
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);
        }
        catch (YamNetModelAssetValidationException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new YamNetModelAssetValidationException(
                missingFailure,
                $"The {assetDescription} cannot be read safely.",
                exception);
        }
    }

    private static ProductLabelMapping VerifyProductMapping(
        YamNetOnnxModelManifest manifest,
        YamNetClassMap classMap)
    {
        ProductLabelMapping mapping;
        try
        {
            // If getting the compiled mapping instance throws InvalidDataException or
            // InvalidOperationException, that is reported as ProductMappingMismatch.
            mapping = YamNetHouseholdProductMapping.Instance;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ProductMappingMismatch,
                "The built-in household product mapping could not be verified.",
                exception);
        }

        // The manifest must name the compiled mapping's version and carry the fixed digest written
        // in this comparison; both are compared ordinally.
        if (!string.Equals(manifest.ProductMappingVersion, mapping.MappingVersion, StringComparison.Ordinal)
            || !string.Equals(
                manifest.ProductMappingSha256,
                "E435A8BA627A3D5956A7EF07AD97996F7A6D6956904B1D8928B2EE4D1418CBCD",
                StringComparison.Ordinal))
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ProductMappingMismatch,
                "The YAMNet model manifest does not bind the compiled household product mapping identity.");
        }

        // Each mapping entry's label must equal the class map's display name at its index,
        // ordinally, so a difference in case fails.
        foreach (ProductLabelMappingEntry entry in mapping.Entries)
        {
            if (!string.Equals(
                classMap[entry.SourceClassIndex].DisplayName,
                entry.SourceLabel,
                StringComparison.Ordinal))
            {
                throw new YamNetModelAssetValidationException(
                    YamNetModelAssetFailure.ProductMappingMismatch,
                    "The verified YAMNet class map does not match the compiled household product mapping labels.");
            }
        }

        return mapping;
    }

    private static void EnsureDistinctAssetNames(YamNetOnnxModelManifest manifest)
    {
        HashSet<string> names = new(StringComparer.Ordinal)
        {
            manifest.ModelFile,
            manifest.ClassMapFile,
            manifest.EquivalenceReportFile,
        };

        // A count below 3 means at least two names are equal under ordinal comparison.
        if (names.Count != 3)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.ManifestInvalid,
                "The YAMNet manifest must use distinct model, class-map, and equivalence-report file names.");
        }
    }
}
