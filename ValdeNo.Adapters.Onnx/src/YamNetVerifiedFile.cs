/*
 * Pairs a byte array, held by reference, with a Sha256 string.
 */
namespace ValdeNo.Adapters.Onnx;

internal sealed record YamNetVerifiedFile(byte[] Bytes, string Sha256);
