/*
 * Reports free space on the volume that holds the evidence root. The constructor resolves that
 * root to its volume root once. Each call to GetAvailableDiskBytesAsync then runs the measuring
 * delegate against the stored volume. The default delegate uses DriveInfo, and the internal
 * constructor accepts any other delegate.
 */
namespace ValdeNo.Adapters.Evidence;

using ValdeNo.Application.Storage;

/// <summary>
/// Evidence-storage volume available-space probe backed by <see cref="System.IO.DriveInfo"/>.
/// </summary>
public sealed class DriveInfoStorageSpaceProbe : IStorageSpaceProbe
{
    readonly string _volumeRoot;
    readonly Func<string, long> _measureAvailableBytes;

    /// <summary>
    /// Initializes a probe for the volume containing <paramref name="evidenceRoot"/>.
    /// </summary>
    /// <param name="evidenceRoot">The evidence root whose containing volume the probe measures.</param>
    public DriveInfoStorageSpaceProbe(string evidenceRoot)
        : this(evidenceRoot, MeasureAvailableBytes)
    {
    }

    internal DriveInfoStorageSpaceProbe(string evidenceRoot, Func<string, long> measureAvailableBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidenceRoot);
        ArgumentNullException.ThrowIfNull(measureAvailableBytes);

        // GetFullPath first resolves a relative root against the current directory, so the volume
        // follows the process's working directory.
        var volumeRoot = Path.GetPathRoot(Path.GetFullPath(evidenceRoot));
        if (String.IsNullOrWhiteSpace(volumeRoot))
        {
            throw new ArgumentException(
                "The evidence root must resolve to a physical volume.",
                nameof(evidenceRoot));
        }

        _volumeRoot = volumeRoot;
        _measureAvailableBytes = measureAvailableBytes;
    }

    /// <inheritdoc />
    public ValueTask<long> GetAvailableDiskBytesAsync(CancellationToken cancellationToken = default)
    {
        // The token is checked only before the synchronous measurement starts.
        cancellationToken.ThrowIfCancellationRequested();

        var availableBytes = _measureAvailableBytes(_volumeRoot);
        // A negative measurement throws rather than being returned as available space.
        ArgumentOutOfRangeException.ThrowIfNegative(availableBytes);

        return ValueTask.FromResult(availableBytes);
    }

    static long MeasureAvailableBytes(string volumeRoot)
    {
        var drive = new System.IO.DriveInfo(volumeRoot);
        // An unready volume surfaces as an IOException naming its root.
        if (!drive.IsReady)
        {
            throw new IOException($"The evidence-storage volume '{volumeRoot}' is not ready.");
        }

        return drive.AvailableFreeSpace;
    }
}
