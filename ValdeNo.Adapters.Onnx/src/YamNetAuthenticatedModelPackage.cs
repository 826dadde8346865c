/*
 * Loads a native vault library at run time, asks one of its exports to authenticate and decrypt a
 * model package into a native buffer, copies that buffer into a managed array, and then hands the
 * buffer back to the library's free export. Failures to find, load or bind the library, a nonzero
 * unseal code and an out-of-range size all surface as InvalidDataException. The caller owns the
 * returned array and can wipe it with Clear once it is no longer needed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ValdeNo.Adapters.Onnx;

/// <summary>Unseals the authenticated YAMNet model package through the native model vault.</summary>
internal static class YamNetAuthenticatedModelPackage
{
    internal const string VaultLibraryName = "Lanlemex.ModelVault.dll";
    internal const uint AssetVersion = 1;

    // Reject oversized authenticated plaintext before allocation.
    private const int MaximumModelBytes = 256 * 1024 * 1024;

    /// <summary>16-byte public model asset identity.</summary>
    internal static ReadOnlySpan<byte> AssetId => [
        0xF8, 0x16, 0x96, 0x4C, 0x08, 0x71, 0x18, 0x63,
        0x89, 0xDD, 0xFD, 0xA8, 0x0D, 0x34, 0xC6, 0x28
    ];

    internal static byte[] UnpackFile(string packagePath, string vaultLibraryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultLibraryPath);
        // This is checked before loading so that a missing file gets the reinstall message instead
        // of the generic load failure below.
        if (!File.Exists(vaultLibraryPath))
        {
            throw new InvalidDataException(
                $"The YAMNet model runtime library is missing. Reinstall the application.");
        }

        nint library;
        try
        {
            library = NativeLibrary.Load(vaultLibraryPath);
        }
        catch (Exception exception)
            when (exception is DllNotFoundException or BadImageFormatException)
        {
            throw new InvalidDataException(
                $"The YAMNet model runtime library could not be loaded.",
                exception);
        }

        try
        {
            var unseal = Marshal.GetDelegateForFunctionPointer<UnsealToBuffer>(
                NativeLibrary.GetExport(library, "LanlemexModelUnsealToBuffer"));
            var free = Marshal.GetDelegateForFunctionPointer<FreeBuffer>(
                NativeLibrary.GetExport(library, "LanlemexFreeBuffer"));
            // The full path is marshalled as a UTF-16 string. AssetId is copied into an array
            // because the delegate takes a byte[].
            var code = unseal(Path.GetFullPath(packagePath), AssetVersion, AssetId.ToArray(),
                out var data, out var bytes);
            if (code != 0)
            {
                throw new InvalidDataException(
                    $"The encrypted YAMNet model package could not be authenticated (code {code}).");
            }

            try
            {
                // This limits the size to 1 through 268,435,456 bytes (256 * 1024 * 1024), so the
                // checked int cast below cannot overflow and no oversized array is allocated.
                if (bytes is 0 or > MaximumModelBytes)
                {
                    throw new InvalidDataException("The authenticated YAMNet model has an invalid size.");
                }

                var plaintext = new byte[checked((int)bytes)];
                Marshal.Copy(data, plaintext, 0, plaintext.Length);
                return plaintext;
            }
            finally
            {
                // This runs before the outer finally unloads the library, because the free export
                // lives in that library. It also runs when the size check throws.
                free(data, bytes);
            }
        }
        catch (EntryPointNotFoundException exception)
        {
            // GetExport throws EntryPointNotFoundException when either export is absent from the
            // loaded library.
            throw new InvalidDataException(
                "The YAMNet model runtime library is outdated. Reinstall the application.",
                exception);
        }
        finally
        {
            NativeLibrary.Free(library);
        }
    }

    internal static void Clear(byte[] plaintext)
    {
        // ZeroMemory overwrites every byte of the array in place. A null array converts to an
        // empty span, so nothing is written.
        CryptographicOperations.ZeroMemory(plaintext);
    }

    /// <summary>
    /// This is the Cdecl signature of the unseal export. A nonzero return is treated as failure,
    /// and on success the out parameters carry a native buffer pointer and its byte length.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UnsealToBuffer(
        [MarshalAs(UnmanagedType.LPWStr)] string source,
        uint version,
        byte[] id,
        out nint data,
        out ulong bytes);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeBuffer(nint data, ulong bytes);
}
