namespace ValdeNo.Application.Storage;

/// <summary>
/// Exposes the application coordinator's current admission without coupling
/// an inversion-of-control host to a concrete site lifecycle class.
/// </summary>
public interface IStorageAdmissionRefreshTarget
{
    /// <summary>
    /// Recomputes and returns the coordinator's current admission.
    /// </summary>
    ValueTask<StorageWriteAdmissionResult> RefreshStorageAdmissionAsync(
        CancellationToken cancellationToken = default);
}
