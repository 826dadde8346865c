using System.IO;
using Microsoft.Win32;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Lets the user choose one local WAV file with the Windows open-file dialog; null when cancelled.
/// </summary>
internal sealed class WpfSoundResponseLocalAssetPicker : ISoundResponseLocalAssetPicker
{
    public ValueTask<SoundResponseLocalAssetSelection> SelectPcmWaveAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new OpenFileDialog
        {
            Title = "选择响应音频（PCM WAV）",
            Filter = "WAV 音频 (*.wav)|*.wav",
            CheckFileExists = true,
            Multiselect = false
        };
        return ValueTask.FromResult<SoundResponseLocalAssetSelection>(dialog.ShowDialog() == true
            ? new SoundResponseLocalAssetSelection(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName))
            : null!);
    }
}
