/*
 * Starts from a valid rule draft and changes one field at a time. This shows that the editor
 * refuses to build a draft, reports why, and disables saving when the name is blank or the
 * response sound asset is empty.
 */
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Tests.Presentation;

public sealed class SoundResponseRuleEditorViewModelTests
{
    /// <summary>
    /// The baseline is valid: an enabled rule with a fast-DSP single-impact trigger at 70 dBA and a
    /// response asset played once at half volume. Any refusal below therefore comes from the edited
    /// field.
    /// </summary>
    private static SoundResponseRuleEditorViewModel Editor() =>
        new(new SoundResponseRuleDraft(
            "loud", true, 1, "v2",
            new SoundResponseTriggerDefinition(
                new HashSet<SoundResponseTriggerPath> { SoundResponseTriggerPath.FastDsp },
                MinimumLoudnessDba: 70)
            {
                FastDspCondition = new SoundResponseFastDspCondition(
                    new HashSet<SoundResponseFastEventKind> { SoundResponseFastEventKind.SingleImpact })
            },
            new SoundResponseActionDefinition(
                "asset", "endpoint", 0.5, SoundResponsePlaybackMode.Once, null, null,
                TimeSpan.Zero, TimeSpan.FromSeconds(5),
                SoundResponseMonitoringPolicy.ContinueAndMark, SoundResponseConcurrencyPolicy.SingleByPriority)));

    [Fact]
    public void Empty_name_blocks_saving()
    {
        var editor = Editor();

        // A whitespace-only name counts as empty, so the name is checked after trimming.
        editor.Name = "  ";

        Assert.False(editor.TryBuildDraft(out var draft, out var validationText));
        Assert.Null(draft);
        Assert.Contains("规则名称不能为空", validationText);
        Assert.False(editor.CanSave);
    }

    [Fact]
    public void Missing_asset_blocks_saving()
    {
        var editor = Editor();

        // Clearing the asset alone must block saving, with a message that mentions the response
        // sound.
        editor.AssetIdentity = string.Empty;

        Assert.False(editor.TryBuildDraft(out _, out var validationText));
        Assert.Contains("响应声音", validationText);
        Assert.False(editor.CanSave);
    }
}
