/*
 * Groups the loaded manifest, its Sha256 string, class map, product label mapping and TopK, then
 * bundles those assets with the raw model bytes.
 */
using ValdeNo.Application.Classification;

namespace ValdeNo.Adapters.Onnx;

internal sealed record YamNetLoadedModelAssets(
    YamNetOnnxModelManifest Manifest,
    string ManifestSha256,
    YamNetClassMap ClassMap,
    ProductLabelMapping ProductMapping,
    int TopK);

internal sealed record YamNetVerifiedModelBundle(
    YamNetLoadedModelAssets Assets,
    byte[] ModelBytes);
