/*
 * Failure kinds attached to model-asset validation errors; numbering starts at 1, leaving 0
 * unnamed.
 */
namespace ValdeNo.Adapters.Onnx;

public enum YamNetModelAssetFailure
{
    ManifestMissing = 1,
    ManifestHashMismatch,
    ManifestInvalid,
    ReferencedAssetMissing,
    ReferencedAssetHashMismatch,
    ClassMapInvalid,
    ProductMappingMismatch,
    RuntimeSignatureMismatch,
    SessionInitializationFailed,
    ModelPackageInvalid
}
