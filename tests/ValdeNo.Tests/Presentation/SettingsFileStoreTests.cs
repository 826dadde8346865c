/*
 * Round-trips four JSON-backed settings stores through files in a per-test temporary directory:
 * retention settings with their pending configuration audit, the user threshold, capture endpoint
 * selections, and calibration profiles. Each test saves through a store and loads the data back.
 * It then checks how a missing, unparsable, unsupported, out-of-range or edited file is reported.
 */
using ValdeNo.Application.Calibration;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.Tests.Presentation;

public sealed class SettingsFileStoreTests : IDisposable
{
    /// <summary>
    /// The directory is not created here, and Dispose checks that it exists before deleting it,
    /// because a test may finish without any file being written.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "valdeno-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }
    }

    private string PathOf(string name) => Path.Combine(_directory, name);

    [Fact]
    public void RetentionSettings_SaveKeepsAuditPendingUntilItsOwnStampCompletes()
    {
        var store = new RetentionSettingsStore(PathOf("retention-settings.json"));
        // The byte values are 2 GiB, 1.5 GiB, 2 GiB and 1 GiB, so the 1.5 GiB early-warning value
        // sits below the 2 GiB cap.
        var settings = new RetentionSettings(10, 2_147_483_648L, 5, 1_610_612_736L, 2_147_483_648L, 1_073_741_824L, true, RetentionCloseWindowBehavior.RequestBackgroundMonitoring, false);
        store.Save(settings);

        // Saving stores a pending configuration audit stamp together with the settings.
        var loaded = store.Load();
        Assert.Equal(RetentionSettingsLoadStatus.Loaded, loaded.Status);
        Assert.Equal(settings, loaded.Settings);
        var stamp = Assert.IsType<ValdeNo.Application.Storage.ConfigurationChangeAuditStamp>(loaded.PendingConfigurationAudit);

        // Completing with a different operation id leaves the pending stamp in place. Only the
        // stamp that was loaded clears it, and the settings stay intact after that.
        store.CompletePendingConfigurationAudit(new(Guid.NewGuid(), DateTimeOffset.UtcNow));
        Assert.Equal(stamp.OperationId, store.Load().PendingConfigurationAudit?.OperationId);

        store.CompletePendingConfigurationAudit(stamp);
        Assert.Null(store.Load().PendingConfigurationAudit);
        Assert.Equal(settings, store.Load().Settings);
    }

    /// <summary>
    /// The cases are: no file, unparsable JSON, SchemaVersion 2, and RetentionDays 400 in an
    /// otherwise complete version-1 file.
    /// </summary>
    [Theory]
    [InlineData(null, RetentionSettingsLoadStatus.NotFound)]
    [InlineData("{ not json", RetentionSettingsLoadStatus.InvalidOrUnsupported)]
    [InlineData("""{"SchemaVersion":2,"RetentionDays":30,"MaximumEvidenceBytes":5368709120,"RecycleBinRetentionDays":7,"EarlyWarningEvidenceBytes":4294967296,"EarlyWarningFreeDiskBytes":2147483648,"MinimumFreeDiskBytes":1073741824,"CloseWindowBehavior":0}""", RetentionSettingsLoadStatus.InvalidOrUnsupported)]
    [InlineData("""{"SchemaVersion":1,"RetentionDays":400,"MaximumEvidenceBytes":5368709120,"RecycleBinRetentionDays":7,"EarlyWarningEvidenceBytes":4294967296,"EarlyWarningFreeDiskBytes":2147483648,"MinimumFreeDiskBytes":1073741824,"CloseWindowBehavior":0}""", RetentionSettingsLoadStatus.InvalidOrUnsupported)]
    public void RetentionSettings_MissingOrUnusableFileFallsBackToDefaults(string? content, RetentionSettingsLoadStatus expected)
    {
        var path = PathOf("retention-settings.json");
        if (content is not null)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(path, content);
        }

        var loaded = new RetentionSettingsStore(path).Load();

        Assert.Equal(expected, loaded.Status);
        // Assert.Same checks that every fallback returns the shared Default instance itself, not
        // an equal copy.
        Assert.Same(RetentionSettings.Default, loaded.Settings);
    }

    [Fact]
    public void UserThreshold_RoundTripsAndRejectsOutOfRangeValues()
    {
        var path = PathOf("user-threshold-settings.json");
        var store = new UserThresholdSettingsStore(path);
        Assert.Equal(UserThresholdSettingsLoadStatus.NotFound, store.Load().Status);

        store.SaveConfirmedThreshold(65.5);
        var loaded = store.Load();
        Assert.Equal(UserThresholdSettingsLoadStatus.Loaded, loaded.Status);
        Assert.Equal(65.5, loaded.ConfirmedThresholdDba);
        Assert.NotNull(loaded.PendingConfigurationAudit);

        // A threshold of 500 dBA is refused in both directions: saving it throws, and reading it
        // from an edited file gives InvalidOrUnsupported.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SaveConfirmedThreshold(500));
        File.WriteAllText(path, """{"SchemaVersion":1,"ConfirmedThresholdDba":500}""");
        Assert.Equal(UserThresholdSettingsLoadStatus.InvalidOrUnsupported, store.Load().Status);
    }

    [Fact]
    public void CaptureEndpoints_ResolveKeepsAvailableSavedDevicesAndFallsBackToDefault()
    {
        var store = new CaptureEndpointSettingsStore(PathOf("capture-endpoints.json"));
        AudioDeviceSnapshot a = Device("a"), b = Device("b"), c = Device("c");
        // The saved selection is devices a and b, with b as the primary device.
        store.Save(CaptureEndpointSelectionSet.ForEndpoints([a, b], "b"));

        var loaded = store.Load();
        Assert.Equal(CaptureEndpointSettingsLoadStatus.Loaded, loaded.Status);

        // Device a has disappeared and c is new. Only saved devices that are still present are
        // kept, so b stays selected and primary and c is not added. When none of the saved devices
        // remain, the selection follows the system default instead.
        var resolved = loaded.Resolve([b, c]);
        Assert.Equal(["b"], resolved.SelectedDevices.Select(device => device.EndpointId));
        Assert.Equal("b", resolved.PrimaryEndpointIdentity);
        Assert.True(loaded.Resolve([c]).FollowsSystemDefault);
    }

    [Fact]
    public void CalibrationProfiles_RoundTripAndIgnoreAnEditedFile()
    {
        var path = PathOf("calibration-profiles.json");
        var store = new CalibrationProfileStore(path);
        // The automatic profile is built from the device's reported sensitivity of -38.
        var profile = CalibrationProfile.CreateAutomatic(
            AutomaticCalibrationProfileDefinition.FromWindowsSensitivityMetadata(
                Device("mic", sensitivity: -38),
                "windows-sensitivity-metadata-v1",
                new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero)));
        store.Save([profile]);

        var loaded = store.Load();
        Assert.Equal(CalibrationProfileStoreLoadStatus.Loaded, loaded.Status);
        var restored = Assert.Single(loaded.Profiles);
        Assert.Equal(profile.CanonicalPayloadSha256, restored.CanonicalPayloadSha256);

        // Changing the stored offset by one decibel makes the load report InvalidOrUnsupported
        // instead of returning the altered profile. The replacement relies on the exact text with
        // a space after the colon; if that text is not found, the file is unchanged and the
        // assertion fails.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"OffsetDecibels\": 132", "\"OffsetDecibels\": 133"));
        Assert.Equal(CalibrationProfileStoreLoadStatus.InvalidOrUnsupported, store.Load().Status);
    }

    private static AudioDeviceSnapshot Device(string endpointId, double? sensitivity = null) => new(
        endpointId,
        null,
        null,
        "Microphone " + endpointId,
        AudioDeviceKind.Unknown,
        new AudioFormat(48_000, 1, AudioSampleFormat.Pcm16),
        null,
        BluetoothAudioMode.NotApplicable,
        DeviceProcessingState.Unknown,
        RawCaptureState.Unknown,
        new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero),
        sensitivity);
}
