/*
 * Tests RetentionSettingsViewModel against a recording store that never finds saved settings and
 * collects every save. A valid edit saved through SaveCommand is passed to the store and clears
 * HasUnsavedChanges. Cross-field rules disable the command and keep TrySave from writing.
 */
using ValdeNo.Presentation.Settings;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Tests.Presentation;

public sealed class RetentionSettingsViewModelTests
{
    /// <summary>
    /// Load always reports NotFound, so the view model starts from its default values.
    /// </summary>
    private sealed class RecordingStore : IRetentionSettingsStore
    {
        public List<RetentionSettings> Saved { get; } = [];

        public RetentionSettingsLoadResult Load() => RetentionSettingsLoadResult.NotFound();

        public void Save(RetentionSettings settings) => Saved.Add(settings);
    }

    [Fact]
    public void Valid_change_is_saved_through_the_save_command()
    {
        var store = new RecordingStore();
        var viewModel = new RetentionSettingsViewModel(store);

        // Lowering the retention period by one day makes the settings differ from what was loaded,
        // so there is an unsaved change to save.
        viewModel.RetentionDays = viewModel.RetentionDays - 1;
        Assert.True(viewModel.SaveCommand.CanExecute(null));
        viewModel.SaveCommand.Execute(null);

        var saved = Assert.Single(store.Saved);
        Assert.Equal(viewModel.RetentionDays, saved.RetentionDays);
        Assert.False(viewModel.HasUnsavedChanges);
    }

    [Fact]
    public void Recycle_bin_longer_than_retention_is_rejected_and_never_saved()
    {
        var store = new RecordingStore();
        var viewModel = new RetentionSettingsViewModel(store);

        // The recycle bin period may not exceed the retention period, so a single extra day is
        // enough to set the validation error.
        viewModel.RecycleBinRetentionDays = viewModel.RetentionDays + 1;

        Assert.True(viewModel.HasValidationError);
        Assert.False(viewModel.SaveCommand.CanExecute(null));
        Assert.False(viewModel.TrySave());
        Assert.Empty(store.Saved);
    }

    [Fact]
    public void Early_warning_at_or_above_the_capacity_cap_is_rejected()
    {
        var viewModel = new RetentionSettingsViewModel(new RecordingStore());

        // The early warning must stay strictly below the capacity cap, so a value equal to the cap
        // is already rejected.
        viewModel.EarlyWarningEvidenceBytes = viewModel.MaximumEvidenceBytes;

        Assert.True(viewModel.HasValidationError);
        Assert.Contains("预警阈值", viewModel.ValidationErrorText);
    }
}
