/*
 * Turns an exception into a WasapiFailure holding an adapter kind, the reader-facing reason
 * derived from that kind, and the exception's message. Map first returns an already wrapped
 * failure unchanged, then tests two .NET exception types, then the HResult against the named Core
 * Audio codes, and falls back to Unknown. Every factory here takes the reason from
 * ToUnavailableReason, so a failure's kind and reason always agree. WasapiCaptureException carries
 * such a failure through code that can only throw.
 */
using ValdeNo.Core.Levels;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// A classified WASAPI failure: the adapter's own kind and the reason handed to input readers.
/// </summary>
public sealed record WasapiFailure(WasapiFailureKind Kind, InputUnavailableReason UnavailableReason, string Message);

/// <summary>
/// Carries a classified failure out of the capture backend, factory or ingress.
/// </summary>
public sealed class WasapiCaptureException : Exception
{
    /// <summary>
    /// The null check runs inside the base-constructor argument, so a null failure raises
    /// ArgumentNullException before its Message is read.
    /// </summary>
    public WasapiCaptureException(WasapiFailure failure, Exception? innerException = null)
        : base((failure ?? throw new ArgumentNullException(nameof(failure))).Message, innerException)
    {
        Failure = failure;
    }

    public WasapiFailure Failure { get; }
}

/// <summary>
/// Maps exceptions from NAudio and Core Audio (COM HRESULTs) to a WasapiFailure.
/// </summary>
public static class WasapiFailureMapper
{
    /// <summary>
    /// HResult is a signed int, so each code above int.MaxValue is cast unchecked to the negative
    /// value that Exception.HResult holds.
    /// </summary>
    private const int EAccessDenied = unchecked((int)0x80070005);
    private const int ENotFound = unchecked((int)0x80070490);
    private const int AudclntEDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudclntEUnsupportedFormat = unchecked((int)0x88890008);
    private const int AudclntEDeviceInUse = unchecked((int)0x8889000A);
    private const int AudclntEServiceNotRunning = unchecked((int)0x88890010);
    private const int AudclntEExclusiveModeNotAllowed = unchecked((int)0x8889000E);
    private const int AudclntEResourcesInvalidated = unchecked((int)0x88890026);

    public static WasapiFailure Map(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        switch (exception)
        {
            // A failure classified earlier keeps its kind instead of being classified again from
            // the wrapper's own HResult.
            case WasapiCaptureException captureException:
                return captureException.Failure;
            // The type tests win over the HResult: these two exception types are classified
            // whatever code they carry.
            case UnauthorizedAccessException:
                return Create(WasapiFailureKind.PermissionDenied, exception);
            case NotSupportedException:
                return UnsupportedFormat(exception);
        }

        // Both the in-use and the exclusive-mode codes count as DeviceBusy; a code not listed
        // becomes Unknown.
        return exception.HResult switch
        {
            EAccessDenied => Create(WasapiFailureKind.PermissionDenied, exception),
            ENotFound => Create(WasapiFailureKind.NoInput, exception),
            AudclntEDeviceInvalidated => Create(WasapiFailureKind.DeviceDisconnected, exception),
            AudclntEUnsupportedFormat => Create(WasapiFailureKind.UnsupportedFormat, exception),
            AudclntEDeviceInUse or AudclntEExclusiveModeNotAllowed => Create(WasapiFailureKind.DeviceBusy, exception),
            AudclntEServiceNotRunning => Create(WasapiFailureKind.ServiceUnavailable, exception),
            AudclntEResourcesInvalidated => Create(WasapiFailureKind.SystemSuspended, exception),
            _ => Create(WasapiFailureKind.Unknown, exception)
        };
    }

    public static WasapiFailure UnsupportedFormat(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return Create(WasapiFailureKind.UnsupportedFormat, exception);
    }

    /// <summary>
    /// An overflow has no exception behind it, so the message is fixed; its reason comes out as
    /// DroppedFrames.
    /// </summary>
    public static WasapiFailure CaptureOverflow() =>
        new(
            WasapiFailureKind.CaptureOverflow,
            ToUnavailableReason(WasapiFailureKind.CaptureOverflow),
            "Captured audio was not consumed in time and the capture ingress overflowed.");

    /// <summary>
    /// Kinds with no reason of their own, such as UnsupportedFormat, DeviceBusy, ServiceUnavailable
    /// and Unknown, all become StreamFault.
    /// </summary>
    public static InputUnavailableReason ToUnavailableReason(WasapiFailureKind kind) => kind switch
    {
        WasapiFailureKind.NoInput => InputUnavailableReason.NoInput,
        WasapiFailureKind.PermissionDenied => InputUnavailableReason.CapturePermissionDenied,
        WasapiFailureKind.DeviceDisconnected => InputUnavailableReason.DeviceDisconnected,
        WasapiFailureKind.SystemSuspended => InputUnavailableReason.SystemSleeping,
        WasapiFailureKind.CaptureOverflow => InputUnavailableReason.DroppedFrames,
        _ => InputUnavailableReason.StreamFault
    };

    private static WasapiFailure Create(WasapiFailureKind kind, Exception exception) =>
        new(kind, ToUnavailableReason(kind), exception.Message);
}
