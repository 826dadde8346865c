/*
 * Extends the monitoring view model with an optional sound-response presentation and a
 * playback-device configuration error state. The sound response can be set once: the same instance
 * again does nothing and a different one throws. Device state is an error text plus a
 * retry-in-progress flag; beginning a retry sets the flag, a reported failure stores trimmed text
 * and ends the retry, and clearing resets both, each change raising the three dependent properties
 * together. The store-taking constructors start from the live-input initial snapshot.
 */
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Settings;
using System;

namespace ValdeNo.Presentation.ViewModels;

public sealed class RealtimeMonitoringViewModel : MonitoringViewModel
{
    private SoundResponseViewModel? _soundResponse;
    private string? _playbackDeviceConfigurationErrorText;
    private bool _isPlaybackDeviceConfigurationRetryInProgress;

    public SoundResponseViewModel? SoundResponse => _soundResponse;

    public bool HasSoundResponse => _soundResponse is not null;

    /// <summary>
    /// Any stored error text counts; whitespace-only text can never be stored because the report
    /// method rejects it.
    /// </summary>
    public bool IsPlaybackDeviceConfigurationUnavailable =>
        !string.IsNullOrWhiteSpace(_playbackDeviceConfigurationErrorText);

    /// <summary>
    /// Retry is offered only with an error stored and no retry running, so it cannot be started
    /// twice.
    /// </summary>
    public bool CanRetryPlaybackDeviceConfiguration =>
        IsPlaybackDeviceConfigurationUnavailable &&
        !_isPlaybackDeviceConfigurationRetryInProgress;

    /// <summary>
    /// During a retry the fixed progress text wins over a stored error; with neither, the text is
    /// empty.
    /// </summary>
    public string PlaybackDeviceConfigurationStatusText =>
        _isPlaybackDeviceConfigurationRetryInProgress
            ? "正在重新连接播放设备…"
            : _playbackDeviceConfigurationErrorText ?? string.Empty;

    public void ConfigureSoundResponse(SoundResponseViewModel soundResponse)
    {
        ArgumentNullException.ThrowIfNull(soundResponse);

        // Configuring the same instance again is a no-op.
        if (ReferenceEquals(_soundResponse, soundResponse))
        {
            return;
        }

        if (_soundResponse is not null)
        {
            throw new InvalidOperationException(
                "The sound-response presentation is already configured.");
        }

        _soundResponse = soundResponse;
        OnPropertyChanged(nameof(SoundResponse));
        OnPropertyChanged(nameof(HasSoundResponse));
    }

    public void BeginPlaybackDeviceConfigurationRetry()
    {
        // A retry already running leaves state and notifications unchanged; a retry begun with no
        // stored error still shows the progress text.
        if (_isPlaybackDeviceConfigurationRetryInProgress)
        {
            return;
        }

        _isPlaybackDeviceConfigurationRetryInProgress = true;
        NotifyPlaybackDeviceConfigurationStateChanged();
    }

    public void ReportPlaybackDeviceConfigurationFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // A failure also ends any running retry, which makes retry available again.
        _playbackDeviceConfigurationErrorText = message.Trim();
        _isPlaybackDeviceConfigurationRetryInProgress = false;
        NotifyPlaybackDeviceConfigurationStateChanged();
    }

    public void ClearPlaybackDeviceConfigurationFailure()
    {
        // Nothing is raised when neither an error nor a retry is pending.
        if (!IsPlaybackDeviceConfigurationUnavailable &&
            !_isPlaybackDeviceConfigurationRetryInProgress)
        {
            return;
        }

        _playbackDeviceConfigurationErrorText = null;
        _isPlaybackDeviceConfigurationRetryInProgress = false;
        NotifyPlaybackDeviceConfigurationStateChanged();
    }

    private void NotifyPlaybackDeviceConfigurationStateChanged()
    {
        OnPropertyChanged(nameof(IsPlaybackDeviceConfigurationUnavailable));
        OnPropertyChanged(nameof(CanRetryPlaybackDeviceConfiguration));
        OnPropertyChanged(nameof(PlaybackDeviceConfigurationStatusText));
    }

    public RealtimeMonitoringViewModel()
    {
    }

    public RealtimeMonitoringViewModel(MonitoringSnapshot snapshot)
        : base(snapshot)
    {
    }

    public RealtimeMonitoringViewModel(IUserThresholdSettingsStore userThresholdSettingsStore)
        : base(LiveInputSnapshotMapper.CreateInitialSnapshot(), userThresholdSettingsStore)
    {
        // The check runs only after the base constructor has already received the store.
        ArgumentNullException.ThrowIfNull(userThresholdSettingsStore);
    }

    public RealtimeMonitoringViewModel(
        IUserThresholdSettingsStore userThresholdSettingsStore,
        IRetentionSettingsStore retentionSettingsStore)
        : base(
            LiveInputSnapshotMapper.CreateInitialSnapshot(),
            userThresholdSettingsStore,
            retentionSettingsStore)
    {
        ArgumentNullException.ThrowIfNull(userThresholdSettingsStore);
        ArgumentNullException.ThrowIfNull(retentionSettingsStore);
    }
}
