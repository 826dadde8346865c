/*
 * Runs reference calibration end to end through CalibrationProfileService and a
 * CalibrationProfileStore that writes a JSON file in a temporary folder. A save maps an observed
 * A-weighted dBFS to a reference dBA and stores the offset. A later service built over the same
 * path must read it back and apply it. Edited files, a changed device chain, invalid reference
 * input and ineligible devices must be refused. Each refusal is checked by its reported reason and
 * by whether the profile file was written or left alone.
 */
using ValdeNo.Application.Calibration;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Dsp;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.Tests.Application;

public sealed class CalibrationJobTests : IDisposable
{
    /// <summary>
    /// Zero offset, so the default request time is UTC; the validator refuses calibration times
    /// that carry a local offset.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A new Guid per test-class instance gives each test its own folder. Nothing is created here,
    /// so the folder appears only once a profile is saved.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "valdeno-calibration-" + Guid.NewGuid().ToString("N"));

    private string ProfilesPath => Path.Combine(_directory, "calibration-profiles.json");

    /// <summary>
    /// The folder may never exist, because tests that refuse input or devices never write the
    /// store; hence the existence check before the recursive delete.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// The defaults describe an eligible chain: USB, gain 80, 48 kHz mono 16-bit, raw capture
    /// active. The ineligible-device theory changes only one of gain, kind or sample rate per row.
    /// </summary>
    private static AudioDeviceSnapshot Device(
        decimal? gain = 80, AudioDeviceKind kind = AudioDeviceKind.Usb, int sampleRate = 48_000) => new(
        "endpoint-1", "container-1", null, "USB Microphone", kind,
        new AudioFormat(sampleRate, 1, AudioSampleFormat.Pcm16), gain,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.Active, Now);

    /// <summary>
    /// The defaults form a valid request: 94 dBA reference, −40 dBFS observed, A weighting, a 30 s
    /// window, the UTC time Now and a named meter. Each validation row breaks only one of these.
    /// </summary>
    private static ReferenceCalibrationRequest Request(
        double referenceDba = 94, double observedDbfs = -40, double windowSeconds = 30,
        string source = "Class 1 meter", DateTimeOffset? at = null) => new(
        referenceDba, observedDbfs, ReferenceCalibrationWeighting.A, TimeSpan.FromSeconds(windowSeconds),
        at ?? Now, source);

    /// <summary>
    /// Every call builds a new store over the same path, so a second Service() sees only what an
    /// earlier one put on disk, never state held in memory.
    /// </summary>
    private CalibrationProfileService Service() => new(new CalibrationProfileStore(ProfilesPath));

    [Fact]
    public void Reference_calibration_maps_the_observed_dbfs_to_the_reference_dba_and_survives_reload()
    {
        var saved = Service().SaveReference(Device(), Request(referenceDba: 94, observedDbfs: -40));

        Assert.True(saved.IsSaved, saved.UserVisibleMessage);
        // The offset is reference minus observed: 94 − (−40) = 134 dB.
        Assert.Equal(134, saved.Profile!.Record.OffsetDecibels);

        // A fresh store and service, as at the next program start, read the profile back from disk.
        var resolution = Service().Resolve(Device());

        Assert.True(resolution.IsCalibrated);
        Assert.Equal(CalibrationStatus.Reference, resolution.Calibration.Status);
        Assert.Equal(saved.Profile.Id, resolution.Profile!.Id);
        // The reloaded offset applied to the same reading gives −40 + 134 = 94 dBA, the reference
        // level the profile was made from.
        var measurement = MeasurementEstimate.FromAWeightedDbfs(
            -40, new MeasurementProfile(resolution.Calibration.Record!.OffsetDecibels, CalibrationMode.Reference));
        Assert.Equal(94, measurement.CenterDba);
    }

    [Fact]
    public void A_tampered_profile_file_is_ignored_on_load_and_never_overwritten()
    {
        Assert.True(Service().SaveReference(Device(), Request()).IsSaved);
        // Only the meter name changes and the JSON stays well-formed, yet the load below still
        // rejects the file.
        var tampered = File.ReadAllText(ProfilesPath).Replace("Class 1 meter", "Class 2 meter");
        File.WriteAllText(ProfilesPath, tampered);

        var load = new CalibrationProfileStore(ProfilesPath).Load();
        var resolution = Service().Resolve(Device());
        // The save is attempted against the rejected file; it must report the store as invalid
        // instead of replacing the file with a fresh one.
        var resave = Service().SaveReference(Device(), Request());

        Assert.Equal(CalibrationProfileStoreLoadStatus.InvalidOrUnsupported, load.Status);
        Assert.Empty(load.Profiles);
        Assert.False(resolution.IsCalibrated);
        Assert.Equal(CalibrationProfileAvailabilityReason.StoreInvalidOrUnsupported, resolution.Availability.Reason);
        Assert.Equal(CalibrationProfileSaveStatus.StoreInvalidOrUnsupported, resave.Status);
        // The file is byte-for-byte what the test wrote, so the refused save left it untouched.
        Assert.Equal(tampered, File.ReadAllText(ProfilesPath));
    }

    [Fact]
    public void A_profile_no_longer_applies_once_the_device_chain_changes()
    {
        Assert.True(Service().SaveReference(Device(gain: 80), Request()).IsSaved);

        // Only the input gain differs from the saved chain (80 versus 50), and that is enough to
        // invalidate the profile.
        var resolution = Service().Resolve(Device(gain: 50));

        Assert.False(resolution.IsCalibrated);
        Assert.Equal(CalibrationProfileAvailabilityReason.DeviceChainChanged, resolution.Availability.Reason);
        Assert.Equal(CalibrationInvalidationReason.DeviceChainChanged, resolution.Calibration.InvalidationReason);
    }

    /// <summary>
    /// Each row breaks exactly one input. A 19.9 or 140.1 dBA reference, a positive observed dBFS,
    /// a 4.9 s or 301 s window and a whitespace-only source are all refused.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, -40, 30, "meter", ReferenceCalibrationValidationFailure.ReferenceLevelNotFinite)]
    [InlineData(19.9, -40, 30, "meter", ReferenceCalibrationValidationFailure.ReferenceLevelOutsideSupportedRange)]
    [InlineData(140.1, -40, 30, "meter", ReferenceCalibrationValidationFailure.ReferenceLevelOutsideSupportedRange)]
    [InlineData(94, 0.1, 30, "meter", ReferenceCalibrationValidationFailure.ObservedAWeightedDbfsOutsideSupportedRange)]
    [InlineData(94, -40, 4.9, "meter", ReferenceCalibrationValidationFailure.AveragingWindowTooShort)]
    [InlineData(94, -40, 301, "meter", ReferenceCalibrationValidationFailure.AveragingWindowTooLong)]
    [InlineData(94, -40, 30, "  ", ReferenceCalibrationValidationFailure.ReferenceSourceMissing)]
    public void Invalid_reference_input_is_refused_before_anything_is_written(
        double referenceDba, double observedDbfs, double windowSeconds, string source,
        ReferenceCalibrationValidationFailure expected)
    {
        var result = Service().SaveReference(Device(), Request(referenceDba, observedDbfs, windowSeconds, source));

        Assert.Equal(CalibrationProfileSaveStatus.InvalidReferenceInput, result.Status);
        Assert.Equal(expected, result.ReferenceValidation!.Failure);
        Assert.False(string.IsNullOrWhiteSpace(result.UserVisibleMessage));
        // Validation runs before anything touches the disk, so a refused request leaves no store
        // file, not even an empty one.
        Assert.False(File.Exists(ProfilesPath));
    }

    [Fact]
    public void A_calibration_time_with_a_local_offset_is_refused()
    {
        // 10:00 at +02:00 is the same instant as Now (08:00 UTC), so the non-zero offset alone
        // causes the refusal.
        var local = new DateTimeOffset(2025, 6, 1, 10, 0, 0, TimeSpan.FromHours(2));

        var validation = ReferenceCalibrationInputValidator.Validate(Request(at: local));

        Assert.Equal(ReferenceCalibrationValidationFailure.EstablishedAtNotUtc, validation.Failure);
    }

    /// <summary>
    /// The int? gain from the attribute converts to the helper's decimal? parameter. The rows are:
    /// no gain reading, a Bluetooth chain, a virtual device, and an 8 kHz capture, each otherwise
    /// eligible.
    /// </summary>
    [Theory]
    [InlineData(null, AudioDeviceKind.Usb, 48_000, CalibrationProfileAvailabilityReason.InputGainUnavailable)]
    [InlineData(80, AudioDeviceKind.Bluetooth, 48_000, CalibrationProfileAvailabilityReason.BluetoothCapturePath)]
    [InlineData(80, AudioDeviceKind.Virtual, 48_000, CalibrationProfileAvailabilityReason.VirtualCapturePath)]
    [InlineData(80, AudioDeviceKind.Usb, 8_000, CalibrationProfileAvailabilityReason.SampleRateTooLow)]
    public void An_ineligible_device_chain_cannot_be_reference_calibrated(
        int? gain, AudioDeviceKind kind, int sampleRate, CalibrationProfileAvailabilityReason expected)
    {
        var result = Service().SaveReference(Device(gain, kind, sampleRate), Request());

        Assert.Equal(CalibrationProfileSaveStatus.DeviceIneligible, result.Status);
        // The availability result names which property of the chain made it ineligible.
        Assert.Equal(expected, result.Availability!.Reason);
        Assert.False(File.Exists(ProfilesPath));
    }
}
