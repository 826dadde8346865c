/*
 * Checks that YamNetModelAssetLoader loads a model folder only when the manifest's SHA-256 equals
 * the pin it is given and every file the manifest names exists and matches its recorded hash.
 * WriteFolder builds a complete folder in a per-test temporary directory and returns the
 * manifest's hash. Each case then spoils one piece, and LoadFailure pulls the failure category out
 * of the thrown YamNetModelAssetValidationException.
 */
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Adapters.Onnx;

namespace ValdeNo.Tests.Onnx;

public sealed class YamNetModelAssetLoaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valdeno-yamnet-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Convert.ToHexString produces uppercase hex, the same form the manifest records and the pins
    /// use.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Writes a model folder whose manifest pins the given files; returns the manifest SHA-256.</summary>
    private string WriteFolder(string classMapCsv)
    {
        // The same model bytes feed both sourceArchiveSha256 and modelSha256, so those two
        // recorded hashes are equal here.
        byte[] model = [1, 2, 3, 4, 5];
        byte[] classMap = Encoding.UTF8.GetBytes(classMapCsv);
        byte[] report = Encoding.UTF8.GetBytes("{\"equivalent\":true}");
        File.WriteAllBytes(Path.Combine(_folder, "yamnet.onnx"), model);
        File.WriteAllBytes(Path.Combine(_folder, "yamnet_class_map.csv"), classMap);
        File.WriteAllBytes(Path.Combine(_folder, "equivalence.json"), report);
        // Only the model, class map and report files are written beside the manifest, and their
        // hashes are computed from those exact bytes. The product mapping hash is a fixed literal.
        var manifest = Encoding.UTF8.GetBytes($$"""
            {
              "schemaVersion": 1,
              "modelVersion": "yamnet-test",
              "sourceModel": "google/yamnet/1",
              "sourceUrl": "https://example.org/yamnet.tar.gz",
              "sourceArchiveSha256": "{{Sha(model)}}",
              "sourceCodeCommit": "c14bf9ad",
              "converter": {
                "pythonVersion": "3.11", "tensorflowVersion": "2.15", "tf2onnxVersion": "1.16",
                "onnxVersion": "1.15", "onnxRuntimeVersion": "1.20.1", "opset": 17, "command": "convert"
              },
              "modelFile": "yamnet.onnx",
              "modelSha256": "{{Sha(model)}}",
              "classMapFile": "yamnet_class_map.csv",
              "classMapSha256": "{{Sha(classMap)}}",
              "productMappingVersion": "yamnet-household-product-map-v1",
              "productMappingSha256": "E435A8BA627A3D5956A7EF07AD97996F7A6D6956904B1D8928B2EE4D1418CBCD",
              "input": { "name": "waveform", "elementType": "float32", "shape": [15360] },
              "outputs": [ { "semantic": "scores", "name": "scores", "elementType": "float32", "shape": [-1, 521] } ],
              "equivalenceReportFile": "equivalence.json",
              "equivalenceReportSha256": "{{Sha(report)}}",
              "license": "Apache-2.0"
            }
            """);
        File.WriteAllBytes(Path.Combine(_folder, YamNetModelAssetLoader.ManifestFileName), manifest);
        return Sha(manifest);
    }

    /// <summary>
    /// Load must throw, and the helper returns the failure category carried by the exception.
    /// </summary>
    private YamNetModelAssetFailure LoadFailure(string manifestSha) =>
        Assert.Throws<YamNetModelAssetValidationException>(
            () => YamNetModelAssetLoader.Load(new YamNetOnnxRuntimeAdapterOptions(_folder, manifestSha, 5))).Failure;

    [Theory]
    [InlineData("manifest-pin", YamNetModelAssetFailure.ManifestHashMismatch)]
    [InlineData("manifest-lowercase-pin", YamNetModelAssetFailure.ManifestHashMismatch)]
    [InlineData("manifest-gone", YamNetModelAssetFailure.ManifestMissing)]
    [InlineData("model", YamNetModelAssetFailure.ReferencedAssetHashMismatch)]
    [InlineData("class-map", YamNetModelAssetFailure.ReferencedAssetHashMismatch)]
    [InlineData("report-gone", YamNetModelAssetFailure.ReferencedAssetMissing)]
    public void AssetThatDoesNotMatchItsPin_IsRefused(string fault, YamNetModelAssetFailure expected)
    {
        var manifestSha = WriteFolder(YamNetAssetReaderTests.ClassMapCsv());
        switch (fault)
        {
            // Sixty-four zeros form a well-formed SHA-256 pin that cannot match the manifest.
            case "manifest-pin": manifestSha = new string('0', 64); break;
            // The correct hash written in lowercase is still expected to be a
            // ManifestHashMismatch, so the pin comparison is case-sensitive.
            case "manifest-lowercase-pin": manifestSha = manifestSha.ToLowerInvariant(); break;
            case "manifest-gone": File.Delete(Path.Combine(_folder, YamNetModelAssetLoader.ManifestFileName)); break;
            // The file keeps its length but one byte changes, so only its hash differs from the
            // manifest.
            case "model": File.WriteAllBytes(Path.Combine(_folder, "yamnet.onnx"), [1, 2, 3, 4, 6]); break;
            // Appending a 522nd row changes the bytes, and the expected failure is the hash
            // mismatch, not ClassMapInvalid.
            case "class-map": File.AppendAllText(Path.Combine(_folder, "yamnet_class_map.csv"), "521,/m/extra,Extra\n"); break;
            case "report-gone": File.Delete(Path.Combine(_folder, "equivalence.json")); break;
        }

        Assert.Equal(expected, LoadFailure(manifestSha));
    }

    [Fact]
    public void PinnedClassMapThatIsShort_IsRefusedAsClassMapInvalid()
    {
        // The manifest records the correct hash of this 520-row file, so the pin check passes and
        // the content check rejects the file instead.
        var manifestSha = WriteFolder(YamNetAssetReaderTests.ClassMapCsv(rows: 520));

        Assert.Equal(YamNetModelAssetFailure.ClassMapInvalid, LoadFailure(manifestSha));
    }
}
